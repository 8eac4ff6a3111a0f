/*
 * Decides from an update check whether to show a notice, what it says and whether its download
 * address may be opened.
 */
namespace Jaldevio.Retail.Core.Hardening;

public enum UpdateState { Unknown, UpToDate, Available, Required }

public sealed record UpdateStatus(UpdateState State, string? Latest, string? DownloadUrl)
{
    public bool ShowNotice => State is UpdateState.Available or UpdateState.Required;
    /// <summary>
    /// Needs both a notice to show and an absolute https address; an http address or a relative
    /// path turns download off.
    /// </summary>
    public bool CanDownload => ShowNotice && UpdateRules.IsSafeLink(DownloadUrl);
}

public static class UpdateRules
{
    /// <summary>Only an absolute https address is ever opened.</summary>
    public static bool IsSafeLink(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// Unknown gives empty text, so nothing is shown.
    /// </summary>
    public static string Text(UpdateStatus status) => status.State switch
    {
        UpdateState.Required => $"Version {status.Latest} must be installed: this version is no longer supported.",
        UpdateState.Available => $"Version {status.Latest} is available.",
        UpdateState.UpToDate => "This till is up to date.",
        _ => "",
    };
}
