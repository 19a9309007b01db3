namespace SolviDor.App;

/// <summary>
/// The app's entry. <c>Main</c> is thin: it hands the command line to <c>Run</c>, which builds the
/// identity and asks the mode catalog for one handler to run. <c>Run</c> stays the testable seam — it
/// returns the exit code rather than calling Environment.Exit.
/// </summary>
public static class Program
{
    /// <summary>POSIX: the command line is usage wrong.</summary>
    public const int ExitUsage = 64;

    /// <summary>
    /// The switches that are for tests only; each works only together with <c>--test-prefix</c>.
    /// </summary>
    public static readonly string[] TestSwitches =
    [
        "--api-base", "--state-out", "--stop-file", "--control-file",
        "--test-follow-handoff", "--test-signin-timeout", "--duration", "--headless",
        "--headless-signin", "--test-no-webview", "--install-source", "--expect-state-seconds",
        "--migration-dry-run",
        "--print-identity",
        "--setup-control-file",
        "--test-update-first-check-seconds",
        "--test-update-interval-seconds", "--verify-auto-update", "--simulate-bad-sha",
        "--simulate-bad-sig",
    ];

    /// <summary>Plain switches — presence means on. A value given to one is a mistake, not a value.</summary>
    public static readonly string[] PlainSwitches = ["--background", "--version"];

    /// <param name="args">The command line.</param>
    /// <returns>The process exit code.</returns>
    [STAThread]
    public static int Main(string[] args) => Run(args);

    /// <summary>
    /// The whole app, as a value: translate the argument vector into an identity, and run the mode the
    /// command line asks for. <c>Main</c> only passes the real command line and returns the result.
    /// </summary>
    /// <param name="args">The command line.</param>
    /// <returns>The process exit code.</returns>
    public static int Run(string[] args)
    {
        // --version answers before any identity check, so it works even next to loose test
        // switches; under --cli or --mcp it is left to the mode.
        if (args.Contains("--version") && !args.Contains("--cli") && !args.Contains("--mcp"))
        {
            Console.Out.WriteLine("3.8.0");
            return 0;
        }

        string prefix = Switches.Value(args, "--test-prefix");
        AppIdentity identity;
        // The presence of --test-prefix is checked, not its value, so "--test-prefix" with no or a
        // bad value fails as usage rather than falling back to the default identity.
        if (Switches.Has(args, "--test-prefix"))
        {
            if (!AppIdentity.IsValidPrefix(prefix))
            {
                Console.Error.WriteLine("The test prefix must be 1 to 16 lower-case letters or digits.");
                return ExitUsage;
            }
            identity = AppIdentity.WithPrefix(prefix);
        }
        else
        {
            // Without a prefix any test-only switch stops the run; ordinal match, so only the
            // exact spelling counts.
            string loose = args.FirstOrDefault(a => TestSwitches.Contains(a, StringComparer.Ordinal));
            if (loose != null)
            {
                Console.Error.WriteLine("The switch " + loose + " is for tests and works only together with --test-prefix.");
                return ExitUsage;
            }
            identity = AppIdentity.Default;
        }
        string apiBase = Switches.Value(args, "--api-base");
        if (apiBase != null)
        {
            // Plain http is accepted only for a loopback host; anything else must be https, so a
            // test server never needs a certificate.
            bool localTest = Uri.TryCreate(apiBase, UriKind.Absolute, out var api)
                && api.Scheme == Uri.UriSchemeHttp && (api.Host == "127.0.0.1" || api.Host == "localhost");
            bool secure = Uri.TryCreate(apiBase, UriKind.Absolute, out var api2) && api2.Scheme == Uri.UriSchemeHttps;
            if (!localTest && !secure)
            {
                Console.Error.WriteLine("The API address must be an https URL (http is allowed only for 127.0.0.1 or localhost).");
                return ExitUsage;
            }
            identity = identity.WithApiBase(apiBase);
        }

        // Identity, prefix and API base are settled before any mode runs, so every mode sees one
        // consistent identity.
        return ModeCatalog.Find(args).Run(args, identity);
    }
}
