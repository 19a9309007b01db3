/*
 * Maps uninstall-page bridge messages onto UninstallSession. Each handler forwards to one session
 * method, and only ready passes anything on, namely the calling window.
 */
using SolviDor.App.Host;

namespace SolviDor.App.Uninstall
{
    internal sealed class UninstallHandlers
    {
        private readonly UninstallSession _session;

        public UninstallHandlers(UninstallSession session)
        {
            _session = session;
        }

        [BridgeHandler("ready")]
        internal void Ready(BridgeCall call)
        {
            _session.OnPageReady(call.Window);
        }

        [BridgeHandler("uninstall_keep", "uninstall")]
        internal void Keep(BridgeCall call)
        {
            _session.Keep();
        }

        [BridgeHandler("uninstall_remove", "uninstall")]
        internal void Remove(BridgeCall call)
        {
            _session.StartRemoval();
        }

        [BridgeHandler("uninstall_close", "uninstall")]
        internal void Close(BridgeCall call)
        {
            _session.CloseWindow();
        }

        /// <summary>
        /// A retry after failure takes the same StartRemoval path as the first remove request.
        /// </summary>
        [BridgeHandler("try_again", "uninstall")]
        internal void TryAgain(BridgeCall call)
        {
            _session.StartRemoval();
        }

        [BridgeHandler("open_logs")]
        internal void OpenLogs(BridgeCall call)
        {
            _session.OpenLogs();
        }

        /// <summary>
        /// Same effect as uninstall_close.
        /// </summary>
        [BridgeHandler("close_window")]
        internal void CloseWindow(BridgeCall call)
        {
            _session.CloseWindow();
        }
    }
}
