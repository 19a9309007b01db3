using System.Reflection;

namespace SolviDor.App;

/// <summary>
/// One mode (setup, the host, ...) - a single executable behaves
/// differently depending on which switch launched it, and this type is
/// what each switch maps to.
/// </summary>
public interface IAppMode
{
    int Run(string[] args, AppIdentity identity);
}

/// <summary>Names the command-line switch an IAppMode implementation handles.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class AppModeAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

public static class ModeCatalog
{
    /// <summary>
    /// The reflection scan runs once, on first use of Names or Find.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, Type>> Registered = new(Discover);

    private static IReadOnlyDictionary<string, Type> Discover()
    {
        var registered = new Dictionary<string, Type>(StringComparer.Ordinal);
        foreach (var type in typeof(ModeCatalog).Assembly.GetTypes())
        {
            var attribute = type.GetCustomAttribute<AppModeAttribute>();
            // Interfaces and abstract classes are skipped, and so is any attributed type that
            // doesn't implement IAppMode.
            if (attribute is not null && typeof(IAppMode).IsAssignableFrom(type) && !type.IsAbstract)
            {
                // If two types share a switch name, the one scanned last replaces the earlier one.
                registered[attribute.Name] = type;
            }
        }
        return registered;
    }

    public static IReadOnlyCollection<string> Names => [.. Registered.Value.Keys];

    public static IAppMode Find(string[] args)
    {
        // Arguments are tried in command-line order, ordinal and case-sensitive. The first
        // registered name wins, even if it stands in the value slot of another switch.
        foreach (var a in args)
        {
            if (Registered.Value.TryGetValue(a, out var t))
            {
                // Each mode needs a public parameterless constructor for this call.
                return (IAppMode)Activator.CreateInstance(t)!;
            }
        }
        // DefaultMode carries no attribute, so it is reached only when no switch matches.
        return new DefaultMode();
    }
}

/// <summary>
/// The mode a launch without a registered switch resolves to - setup
/// when running outside the install folder or when asked for a silent
/// run or an update; the host otherwise, also when staged move paths
/// are handed over.
/// </summary>
internal sealed class DefaultMode : IAppMode
{
    public int Run(string[] args, AppIdentity identity)
    {
        // --update counts as silent, and a silent run ignores any staged move paths.
        var silent = Switches.Has(args, "--silent") || Switches.Has(args, "--update");
        var handoff = !silent &&
            SolviDor.Core.Studio.LaunchCommandParser.ExtractStageMovePaths(args).Count > 0;
        // A handoff forces the host even when running outside the install folder.
        if (silent || (!handoff && !IsInsideInstallFolder(identity)))
        {
            return new SolviDor.App.Setup.SetupMode().Run(args, identity);
        }
        return new SolviDor.App.Host.AppHost().Run(args, identity);
    }

    /// <summary>
    /// Whether this running image lies inside the product's install folder.
    /// </summary>
    internal static bool IsInsideInstallFolder(AppIdentity identity)
    {
        try
        {
            // A null process path becomes "", and GetFullPath throws on that. The catch then
            // returns false, which routes to setup.
            var image = Path.GetFullPath(Environment.ProcessPath ?? "");
            // The trailing separator stops "Programs\SolviDor\" from matching an image under
            // "Programs\SolviDor-5m\".
            var folder = Path.GetFullPath(identity.InstallFolder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            return image.StartsWith(folder, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }
}

/// <summary>
/// The mode for the --stage-move switch - it runs the full host.
/// </summary>
[AppMode("--stage-move")]
internal sealed class StageMoveMode : IAppMode
{
    public int Run(string[] args, AppIdentity identity) =>
        new SolviDor.App.Host.AppHost().Run(args, identity);
}
