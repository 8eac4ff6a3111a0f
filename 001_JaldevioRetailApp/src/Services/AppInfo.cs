/*
 * Reports the running assembly's version, as three parts, to code asking through IAppVersion.
 */
using Jaldevio.Retail.Sync;

namespace Jaldevio.Retail.App.Services;

public static class AppInfo
{
    public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}

public sealed class AppVersionProvider : IAppVersion
{
    public string Version => AppInfo.Version;
}
