/*
 * Collects what UninstallPlan.Inspect or Run found and did. ExitCode is 64 for an incomplete
 * request, 1 when a step failed or the app would not close, and 0 otherwise, and FailureLine picks
 * its message from that. FailedThing is the first failure, Failed keeps all of them, and
 * PendingFromApp stays null when the running app gave no count.
 */
using System.Collections.Generic;

namespace SolviDor.Core.Uninstall;

/// What an uninstall found and did.
public sealed class UninstallResult
{
    public const string NothingRemainsLine = "Nothing of SolviDor remains on this PC.";

    public int ExitCode;
    public string FailedThing;
    public int? PendingFromApp;
    public int UnsavedChanges;
    public bool ScanFailed;
    public bool NeedsConfirmation;
    public bool NothingRemains;
    public bool KeptUninstallEntry;
    public List<string> Removed = new List<string>();
    public List<string> Failed = new List<string>();
    public List<string> Warnings = new List<string>();

    public bool Succeeded => ExitCode == 0;

    public string FailureLine
    {
        get
        {
            if (ExitCode == 64)
            {
                return "SolviDor uninstall failed: the request is incomplete.";
            }
            return "SolviDor could not be fully removed. Windows would not remove " + (FailedThing ?? "something") +
                   ". Close any program using it, then run Uninstall again.";
        }
    }
}
