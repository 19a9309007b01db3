namespace SolviDor.Core.State;

/// <summary>
/// The tray icon's mark and its tooltip, both decided here so the decision is testable
/// without a tray icon existing.
///
/// The states that raise the attention mark are a closed list, enumerated in
/// <see cref="OverlayFor"/>, so a new state falls through to "no mark".
/// </summary>
public static class TrayModel
{
    public const int MaxTooltipLength = 127;

    /// <summary>
    /// A past-due plan raises attention only while the state is connected or transferring.
    /// </summary>
    private static bool IsPastDue(StateSnapshot s) =>
        s.Plan?.Status == "past_due" && (s.State == "connected" || s.State == "transferring");

    private static bool UpdateIs(StateSnapshot s, string state) => s.Update?.State == state;

    /// <summary>
    /// Attention outranks everything. Paused outranks working, because pausing is that
    /// user's own decision and the icon has to show it is still holding. Offline and past
    /// due both mean "changes are waiting", but offline has the worse cause.
    /// </summary>
    public static string OverlayFor(StateSnapshot s) => s.State switch
    {
        "needs_sign_in" or "not_signed_in"
            or "no_plan" or "read_only" or "storage_full"
            or "could_not_start" or "cloud_files_unavailable" => TrayOverlay.Attention,

        "offline" or "cannot_reach" => TrayOverlay.Offline,

        _ when IsPastDue(s) => TrayOverlay.Attention,

        "paused" => TrayOverlay.Paused,

        _ when s.State == "reading"
            || s.State == "transferring" || UpdateIs(s, "installing") => TrayOverlay.Working,

        _ when UpdateIs(s, "available") => TrayOverlay.Update,

        _ => TrayOverlay.None,
    };

    public static string Tooltip(StateSnapshot s)
    {
        var mark = OverlayFor(s);

        // These states return fixed text before the count logic below, so their tooltip never
        // shows counts.
        switch (s.State)
        {
            case "reading":
                return "SolviDor: Reading your drive";
            case "paused":
                return "SolviDor: Paused";
            case "offline":
                return "SolviDor: Offline. Changes will wait.";
            case "cannot_reach":
                return "SolviDor: Can't reach your drive";
            case "needs_sign_in":
                return "SolviDor: Sign in again to continue uploads";
            case "not_signed_in":
                return "SolviDor: Not signed in";
            case "no_plan":
                return "SolviDor: Signed in. No active plan.";
            case "read_only":
                return "SolviDor: Needs attention. Your plan is read-only.";
            case "storage_full":
                return "SolviDor: Storage full";
            case "could_not_start":
                return "SolviDor: Couldn't start";
            case "cloud_files_unavailable":
                return "SolviDor: Can't show your drive in File Explorer";
        }

        // This is checked after the switch, so a paused or offline state with a past-due plan
        // still shows its own text.
        if (IsPastDue(s)) return "SolviDor: Payment past due";

        if (s.State == "transferring")
        {
            // Waiting files count as uploads in the tooltip text.
            var up = s.Transfers.Uploading + s.Transfers.Waiting;
            var down = s.Transfers.Downloading;
            if (up > 0 && down > 0) return $"SolviDor: Uploading {Files(up)}, downloading {down}";
            if (up > 0) return $"SolviDor: Uploading {Files(up)}";
            // A transferring state with all counts at zero falls through to the text below.
            if (down > 0) return $"SolviDor: Downloading {Files(down)}";
        }

        if (mark == TrayOverlay.Update)
        {
            // The update mark is set only when Update.State is "available", so Update is not null
            // here.
            var shown = $"SolviDor: Version {s.Update!.Version} is ready to install.";
            // The versioned text is kept only if it fits within 127 characters; otherwise a
            // generic text is used.
            return shown.Length <= MaxTooltipLength ? shown : "SolviDor: An update is ready to install.";
        }

        return "SolviDor: Connected. No uploads are waiting.";
    }

    private static string Files(int count) => count == 1 ? "1 file" : $"{count} files";
}
