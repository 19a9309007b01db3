/*
 * Reads each gate's result from an embedded JSON resource and returns all five together as a
 * GateStatus; a gate counts as passed only when its resource exists, parses, and has a "verdict"
 * of exactly "pass".
 */
using System;
using System.Reflection;
using System.Text.Json;
using SolviDor.Core;
using SolviDor.Core.State;

namespace SolviDor.App.Host;

// The five proof gates, read from the pass files embedded in the build.
internal static class GateFiles
{
    public static GateStatus Read() => new()
    {
        CloudFiles = Passed("PROOF-CF"),
        Install = Passed("PROOF-INSTALL"),
        Rollback = Passed("PROOF-ROLLBACK"),
        Uninstall = Passed("PROOF-UNINSTALL"),
        Roundtrip = Passed("PROOF-ROUNDTRIP"),
    };

    private static bool Passed(string name)
    {
        try
        {
            using var stream = typeof(GateFiles).Assembly.GetManifestResourceStream("gates/" + name + ".json");
            if (stream is null) return false;
            using var document = JsonDocument.Parse(stream);
            // A verdict that is null compares false, and one that is not a string makes GetString
            // throw; that throw is caught below and also yields false.
            return document.RootElement.TryGetProperty("verdict", out var v) && v.GetString() == "pass";
        }
        catch (Exception)
        {
            return false;
        }
    }
}
