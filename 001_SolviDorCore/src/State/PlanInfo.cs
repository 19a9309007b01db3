namespace SolviDor.Core.State;

/// <summary>The storage plan the signed-in account is on.</summary>
public sealed class PlanInfo
{
    /// <summary>The name the server returns when it has no plan-specific name to send.</summary>
    public const string ServerFallbackName = "SolviDor plan";

    /// <summary>
    /// The name the apps show for a plan: null when the server sent none, or only its
    /// fallback name.
    /// </summary>
    public static string? NameToShow(string? serverName)
    {
        // Null, empty and whitespace-only names all yield null, so callers need test for null
        // only.
        if (string.IsNullOrWhiteSpace(serverName)) return null;
        // The match ignores case and surrounding spaces, but a name that is not the fallback is
        // returned untrimmed.
        return string.Equals(serverName.Trim(), ServerFallbackName, StringComparison.OrdinalIgnoreCase)
            ? null
            : serverName;
    }

    /// <summary>
    /// Each of these three is written as JSON null when unset, inside the "plan" object.
    /// </summary>
    public string? Name { get; set; }
    public string? Status { get; set; }
    public string? Access { get; set; }
}
