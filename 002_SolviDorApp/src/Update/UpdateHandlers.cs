using SolviDor.App.Host;

namespace SolviDor.App.Update;

/// <summary>
/// The bridge half of the update surface: the verbs the page's prompt sends. The
/// <see cref="UpdateService"/> owns what the verbs act on; this file only maps a verb to its request.
/// </summary>
internal sealed class UpdateHandlers(UpdateService service)
{
    /// <summary>About's "check now".</summary>
    [BridgeHandler("check_updates")]
    internal void CheckUpdates(BridgeCall call) => service.RequestCheck();

    /// <summary>The prompt's install button, and About's "Update and restart"; the service is told
    /// whether the request came from the update window.</summary>
    [BridgeHandler("install_update")]
    internal void InstallUpdate(BridgeCall call) => service.RequestInstall(call.Window is UpdateWindow);

    /// <summary>The prompt's Later.</summary>
    [BridgeHandler("later")]
    internal void Later(BridgeCall call) => service.RequestLater(call.Window);

    /// <summary>Pauses the transfer.</summary>
    [BridgeHandler("pause_download")]
    internal void PauseDownload(BridgeCall call) => service.RequestPauseDownload();

    /// <summary>The prompt's Cancel: stops the transfer.</summary>
    [BridgeHandler("cancel_download")]
    internal void CancelDownload(BridgeCall call) => service.RequestCancelDownload();

    /// <summary>About's "Read what's new".</summary>
    [BridgeHandler("whats_new")]
    internal void WhatsNew(BridgeCall call) => service.RequestWhatsNew();

    /// <summary>The manual "Try again" link on the failure page; only the update window may send it.</summary>
    [BridgeHandler("try_again", "update")]
    internal void TryAgain(BridgeCall call) => service.RequestTryAgain();

    /// <summary>The failure page's report: the page's detail goes to the log.</summary>
    [BridgeHandler("report")]
    internal void Report(BridgeCall call) => service.LogPageReport(call.Detail);
}
