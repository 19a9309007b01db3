/*
 * Turns setup's bridge entries into calls on the Actions of the SetupWindow that made the call.
 * Each handler does nothing when the call's window is not a SetupWindow or has no Actions. Only
 * setup_install reads data from the call: its choice text, which TryChoice must accept first.
 */
using SolviDor.App.Host;

namespace SolviDor.App.Setup
{
    // Setup's bridge entries: the install choices, keep, open app and try again, each passed
    // on to the SetupWindow the call came from.
    internal sealed class SetupHandlers
    {
        [BridgeHandler("setup_install", "setup")]
        internal void Install(BridgeCall call)
        {
            SetupWindow window = call.Window as SetupWindow;
            InstallChoice choice;
            // A missing or unknown choice stops here too, so Install is never called without one
            // of the three choices.
            if (window == null || window.Actions == null || !TryChoice(call.Choice, out choice))
            {
                return;
            }
            window.Actions.Install(choice);
        }

        [BridgeHandler("setup_keep", "setup")]
        internal void Keep(BridgeCall call)
        {
            SetupWindow window = call.Window as SetupWindow;
            if (window != null && window.Actions != null)
            {
                window.Actions.Keep();
            }
        }

        [BridgeHandler("setup_open_app", "setup")]
        internal void OpenApp(BridgeCall call)
        {
            SetupWindow window = call.Window as SetupWindow;
            if (window != null && window.Actions != null)
            {
                window.Actions.OpenApp();
            }
        }

        [BridgeHandler("try_again", "setup")]
        internal void TryAgain(BridgeCall call)
        {
            SetupWindow window = call.Window as SetupWindow;
            if (window != null && window.Actions != null)
            {
                window.Actions.TryAgain();
            }
        }

        private static bool TryChoice(string text, out InstallChoice choice)
        {
            // Exact, case-sensitive match, so Same or null fall to the default branch.
            switch (text)
            {
                case "same":
                    choice = InstallChoice.Same;
                    return true;
                case "other":
                    choice = InstallChoice.Other;
                    return true;
                case "older":
                    choice = InstallChoice.Older;
                    return true;
                default:
                    // Without a valid choice nothing changes.
                    choice = InstallChoice.Same;
                    return false;
            }
        }
    }
}
