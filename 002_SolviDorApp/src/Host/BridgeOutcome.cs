using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;

namespace SolviDor.App.Host;

/// <summary>What the bridge did with one frame.</summary>
internal enum BridgeOutcome
{
    /// <summary>
    /// Each Refused value names the check that rejected the frame.
    /// </summary>
    Handled,
    RefusedSource,
    RefusedMalformed,
    RefusedName,
    RefusedField,
    NoHandler,
}
