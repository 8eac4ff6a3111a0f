using Jaldevio.Retail.Core;
using Jaldevio.Retail.Data;
using Microsoft.Extensions.DependencyInjection;

/// <summary>Stands in for DPAPI: the secret is kept as it is.</summary>
public sealed class PlainProtector : ISecretProtector
{
    public byte[] Protect(byte[] data) => data;
    public byte[] Unprotect(byte[] data) => data;
}

/// <summary>A fresh, initialised till database in a temp folder, wired through AddRetailData.</summary>
public sealed class TestDb : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("till-").FullName;
    public RetailDatabaseOptions Options { get; }
    public ServiceProvider Services { get; }

    public TestDb()
    {
        Options = new(Path.Combine(Folder, "till.db"), Path.Combine(Folder, "till.key"));
        Services = new ServiceCollection().AddSingleton<ISecretProtector, PlainProtector>().AddRetailData(Options).BuildServiceProvider();
        GetRequiredService<RetailDatabase>().Initialize();
    }

    public T GetRequiredService<T>() where T : notnull => Services.GetRequiredService<T>();

    public void Dispose()
    {
        Services.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }
}
