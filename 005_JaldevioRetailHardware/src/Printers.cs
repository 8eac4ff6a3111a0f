using System.ComponentModel;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Jaldevio.Retail.Core.Printing;

namespace Jaldevio.Retail.Hardware;

public static class EscPos
{
    public static byte[] Encode(IReadOnlyList<ReceiptLine> lines)
    {
        List<byte> b = [0x1B, 0x40];
        foreach (var line in lines) // ESC a n (LineAlign's values are n), ESC E n, text, LF
            b.AddRange([0x1B, 0x61, (byte)line.Align, 0x1B, 0x45, (byte)(line.Bold ? 1 : 0), .. Encoding.Latin1.GetBytes(line.Text), 0x0A]);
        b.AddRange([0x1B, 0x64, 4, 0x1D, 0x56, 1]); // feed 4 lines, partial cut
        return [.. b];
    }
}

/// <summary><c>tcp:HOST:PORT</c>: a network printer on a raw socket; anything else: a Windows printer.</summary>
public sealed class PrintTransportFactory : IPrintTransportFactory
{
    public IPrintTransport Create(string printer)
    {
        if (!printer.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase))
            return new QueueTransport(printer);
        var i = printer.LastIndexOf(':');
        return i > 4 && int.TryParse(printer[(i + 1)..], out var port)
            ? new TcpTransport(printer[4..i], port)
            : throw new ArgumentException($"Printer '{printer}' is not in the form tcp:HOST:PORT.");
    }
}

sealed class TcpTransport(string host, int port) : IPrintTransport
{
    public async Task PrintAsync(IReadOnlyList<ReceiptLine> lines, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(5000);
        try
        {
            await tcp.ConnectAsync(host, port, cts.Token);
            await tcp.GetStream().WriteAsync(EscPos.Encode(lines), cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"the printer at {host}:{port} did not answer");
        }
    }
}

sealed class QueueTransport(string name) : IPrintTransport
{
    public Task PrintAsync(IReadOnlyList<ReceiptLine> lines, CancellationToken ct) => Task.Run(() =>
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Windows printers print only on Windows");
        var bytes = EscPos.Encode(lines);
        Check(OpenPrinter(name, out var h, 0), "OpenPrinter");
        try
        {
            Check(StartDocPrinter(h, 1, new()) != 0, "StartDocPrinter");
            Check(StartPagePrinter(h), "StartPagePrinter");
            Check(WritePrinter(h, bytes, bytes.Length, out var n) && n == bytes.Length, "WritePrinter");
            Check(EndPagePrinter(h), "EndPagePrinter");
        }
        finally
        {
            EndDocPrinter(h);
            ClosePrinter(h);
        }
    }, ct);

    void Check(bool ok, string call)
    {
        if (!ok)
            throw new IOException($"Windows printer '{name}': {call} failed: {new Win32Exception(Marshal.GetLastPInvokeError()).Message}");
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    sealed class DocInfo1 { public string Doc = "Receipt"; public string? File; public string Type = "RAW"; }

    const string W = "winspool.drv";
    [DllImport(W, CharSet = CharSet.Unicode, SetLastError = true)] static extern bool OpenPrinter(string name, out nint h, nint defaults);
    [DllImport(W, CharSet = CharSet.Unicode, SetLastError = true)] static extern int StartDocPrinter(nint h, int level, DocInfo1 info);
    [DllImport(W, SetLastError = true)] static extern bool StartPagePrinter(nint h);
    [DllImport(W, SetLastError = true)] static extern bool WritePrinter(nint h, byte[] data, int count, out int written);
    [DllImport(W, SetLastError = true)] static extern bool EndPagePrinter(nint h);
    [DllImport(W, SetLastError = true)] static extern bool EndDocPrinter(nint h);
    [DllImport(W, SetLastError = true)] static extern bool ClosePrinter(nint h);
}

public sealed class PrinterDiscovery : IPrinterDiscovery
{
    /// <summary>Local and connected Windows printers; none elsewhere or when Windows will not list them.</summary>
    public IReadOnlyList<string> List()
    {
        if (!OperatingSystem.IsWindows() || EnumPrinters(6, null, 4, 0, 0, out var need, out _) || need <= 0)
            return [];
        var buf = Marshal.AllocHGlobal(need);
        try
        {
            // PRINTER_INFO_4: name, server, attributes; three pointers long
            return EnumPrinters(6, null, 4, buf, need, out _, out var count)
                ? [.. Enumerable.Range(0, count).Select(i => Marshal.PtrToStringUni(Marshal.ReadIntPtr(buf, i * 3 * nint.Size))!)]
                : [];
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
    static extern bool EnumPrinters(int flags, string? name, int level, nint buf, int size, out int need, out int count);
}
