/*
 * Reads switches from a command-line array by exact, case-sensitive matching.
 */
namespace SolviDor.App;

/// <summary>
/// Plain value-lookups over the command line.
/// </summary>
public static class Switches
{
    public static string? Value(string[] args, string name)
    {
        // Ordinal, exactly - never OrdinalIgnoreCase.
        for (var i = 0; i < args.Length - 1; i++)
        {
            // The first match wins; a name given as the last argument has no value after it, so
            // the result is null.
            if (string.Equals(args[i], name, StringComparison.Ordinal))
            {
                return args[i + 1];
            }
        }
        return null;
    }

    public static bool Has(string[] args, string name) =>
        args.Any(a => string.Equals(a, name, StringComparison.Ordinal));

    public static int IntValue(string[] args, string name, int fallback)
    {
        var v = Value(args, name);
        // A missing switch, non-integer text, zero or a negative number all give the fallback, so
        // "--n 0" with fallback 5 returns 5.
        return v is not null && int.TryParse(v, out var n) && n > 0 ? n : fallback;
    }
}
