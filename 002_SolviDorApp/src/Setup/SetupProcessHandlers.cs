using SolviDor.App.Host;

namespace SolviDor.App.Setup;

// The bridge entries setup shares with every window: the page's "ready", the log folder and
// closing the window, each on the SetupWindow the call came from.
internal sealed class SetupProcessHandlers
{
    [BridgeHandler("ready")]
    internal void Ready(BridgeCall call) => call.Window?.MarkReady();

    [BridgeHandler("open_logs")]
    internal void OpenLogs(BridgeCall call) => (call.Window as SetupWindow)?.Actions?.OpenLogs();

    // A user's close: the window itself refuses it while an install runs.
    [BridgeHandler("close_window")]
    internal void CloseWindow(BridgeCall call) => call.Window?.Close();
}
