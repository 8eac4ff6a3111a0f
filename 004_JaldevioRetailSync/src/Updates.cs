using Jaldevio.Retail.Core.Hardening;

namespace Jaldevio.Retail.Sync;

public interface IAppVersion
{
    string Version { get; }
}

public sealed class UpdateCheckService(IBooksApi api, IAppVersion app)
{
    private int _started;

    public UpdateStatus Latest { get; private set; } = new(UpdateState.Unknown, null, null);
    public event Action<UpdateStatus>? Changed;

    /// <summary>Checks now and every 6 hours; calling it again does nothing.</summary>
    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) == 0)
            _ = Task.Run(async () =>
            {
                using var timer = new PeriodicTimer(TimeSpan.FromHours(6));
                do await CheckAsync(); while (await timer.WaitForNextTickAsync());
            });
    }

    private async Task CheckAsync()
    {
        try
        {
            var v = await api.VersionAsync();
            var mine = Version.Parse(app.Version);
            Latest = new(mine < Version.Parse(v.Minimum) ? UpdateState.Required
                : mine < Version.Parse(v.Latest) ? UpdateState.Available : UpdateState.UpToDate, v.Latest, v.DownloadUrl);
            Changed?.Invoke(Latest);
        }
        catch (Exception)
        {
            // Unknown until Jaldevio Books answers.
        }
    }
}
