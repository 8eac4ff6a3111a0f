// Stands in for a network receipt printer: takes ESC/POS jobs on 127.0.0.1:9100 and appends their text,
// control codes stripped, to printed.txt.
using System.Net;
using System.Net.Sockets;
using System.Text;

sealed class Printer(IHostEnvironment env) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var listener = new TcpListener(IPAddress.Loopback, 9100);
        listener.Start();
        try
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync(ct);
                var job = new MemoryStream();
                await client.GetStream().CopyToAsync(job, ct);
                await File.AppendAllTextAsync(Path.Combine(env.ContentRootPath, "printed.txt"), Strip(job.ToArray()) + "\n", ct);
            }
        }
        finally
        {
            listener.Stop();
        }
    }

    // ESC @ takes no argument, GS V 65/66 two, every other ESC or GS command one.
    static string Strip(byte[] b)
    {
        var text = new StringBuilder();
        for (var i = 0; i < b.Length; i++)
        {
            if (b[i] == 0x1B)
                i += b.ElementAtOrDefault(i + 1) == '@' ? 1 : 2;
            else if (b[i] == 0x1D)
                i += b.ElementAtOrDefault(i + 1) == 'V' && b.ElementAtOrDefault(i + 2) is 65 or 66 ? 3 : 2;
            else if (b[i] == '\n' || b[i] >= 0x20)
                text.Append((char)b[i]);
        }
        return text.ToString();
    }
}
