using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SolviDor.App;

/// <summary>
/// Every name Windows sees for one SolviDor product - the mutex, the
/// pipe, the credential, the folders, the task, the sync root id, the
/// Start Menu entries.
/// </summary>
public sealed class AppIdentity
{
    /// <summary>The product name in every path, registry key and mutex.</summary>
    public const string ProductName = "SolviDor";

    /// <summary>
    /// Beta's ProviderId and NavigationPaneClsid both return this value, so changing it gives the
    /// beta a different sync root and shell registration.
    /// </summary>
    public static readonly Guid BetaProviderId = new("A4644062-094D-4A23-86B6-C9E62C88998D");
    public const string ProductionApiBase = "https://api.solvidor.example";

    /// <summary>
    /// The drive folder's name under a product's sync root folder.
    /// </summary>
    public const string DriveFolderNameValue = "Primary Drive";

    /// <summary>
    /// The hyphenated test suffix, such as "-5m". Beta runs with no
    /// suffix at all.
    /// </summary>
    private readonly string _suffix;
    /// <summary>
    /// Set only by the constructor; WithApiBase passes it with trailing slashes removed.
    /// </summary>
    private readonly string _apiBase;

    private const string BetaDaemonScriptFileName = "sync-daemon.ps1";

    /// <summary>
    /// The suffix is "" for beta and "-" plus the prefix otherwise, e.g. "5m" gives "-5m", which
    /// every suffixed name below appends.
    /// </summary>
    private AppIdentity(string? prefix, string apiBase)
    {
        Prefix = prefix;
        _suffix = prefix is null ? "" : "-" + prefix;
        _apiBase = apiBase;
    }

    /// <summary>Beta - no prefix at all.</summary>
    public static AppIdentity Default => new(prefix: null, apiBase: ProductionApiBase);

    /// <summary>
    /// Whether a test prefix has the required shape: 1 to 16 characters
    /// of lower-case letters and digits.
    /// </summary>
    public static bool IsValidPrefix(string? name) =>
        name is not null && PrefixShape.IsMatch(name);

    /// <summary>
    /// A test product. A prefix without the required shape is rejected.
    /// </summary>
    public static AppIdentity WithPrefix(string name)
    {
        // Checked before any name is built, so every derived name, path and pipe holds only
        // "SolviDor", a hyphen and lower-case letters or digits.
        if (!IsValidPrefix(name))
        {
            throw new ArgumentException("the test prefix must be 1 to 16 lower-case letters or digits");
        }
        return new AppIdentity(name, ProductionApiBase);
    }

    public AppIdentity WithApiBase(string apiBase)
    {
        // Beta always talks to ProductionApiBase; only a test product can be pointed elsewhere.
        if (Prefix is null)
        {
            throw new InvalidOperationException("--api-base is accepted only together with --test-prefix");
        }
        return new AppIdentity(Prefix, apiBase.TrimEnd('/'));
    }

    /// <summary>The bare prefix, or null for the BETA product.</summary>
    public string? Prefix { get; }
    public bool IsTest => Prefix is not null;
    public string ApiBase => _apiBase;

    /// <summary>The sync provider's name - BETA "SolviDor", test "SolviDor-5m".</summary>
    public string ProviderName => ProductName + _suffix;

    /// <summary>
    /// The Cloud Files sync root provider id. BETA uses the fixed
    /// provider id, and a test product derives its own from a hash of
    /// its prefix, so it can never collide with that registration.
    /// </summary>
    public Guid ProviderId
    {
        get
        {
            // Beta must keep its fixed id so an existing registration stays valid.
            if (Prefix is null) return BetaProviderId;
            // The fixed tag plus the prefix is hashed, so the same prefix gives the same id on
            // every run and machine. The first 16 of the 32 hash bytes become the GUID.
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes("solvidor-test-provider:" + Prefix));
            var bytes = new byte[16];
            Array.Copy(hash, bytes, 16);
            return new Guid(bytes);
        }
    }

    /// <summary>
    /// The sync root folder under the user profile; a test product puts
    /// its own name in it, so a test run can never touch the beta's
    /// placeholders.
    /// </summary>
    public string SyncRootFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ProductName + _suffix);

    /// <summary>
    /// The drive folder's name under a product's sync root folder.
    /// </summary>
    public string DriveFolderName => DriveFolderNameValue;

    /// <summary>The user's SID; where the runtime cannot tell it (Mono), the user name stands in.</summary>
    public static string CurrentUserSid()
    {
        try { return System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName; }
        catch (NotImplementedException) { return Environment.UserName; }
    }

    /// <summary>
    /// The sync root id, ProviderName!SID!Primary, limited to 174
    /// characters.
    /// </summary>
    public string SyncRootId(string sid)
    {
        // Worked limit: "SolviDor" is 8 characters and "!" plus "!Primary" add 9. That leaves 157
        // for a beta SID. A 16-character prefix adds 17 more, leaving 140.
        var id = ProviderName + "!" + sid + "!Primary";
        if (id.Length > 174)
        {
            throw new InvalidOperationException("the sync root id is longer than 174 characters");
        }
        return id;
    }

    // Credential Manager generic-credential TargetName - BETA keeps
    // "SolviDor", a test product its own name.
    public string CredentialTarget => ProductName + _suffix;

    /// <summary>
    /// Where the app is installed - LOCALAPPDATA\Programs\SolviDor for beta.
    /// </summary>
    public string InstallFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", ProductName + _suffix);

    /// <summary>
    /// Per-user data - beta keeps LOCALAPPDATA\SolviDor.
    /// </summary>
    public string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        ProductName + _suffix);

    /// <summary>
    /// Logs live inside the product's own data folder, so beta and test logs never mix.
    /// </summary>
    public string LogFolder => Path.Combine(DataFolder, "logs");

    // Run key value name and the Add/Remove Programs key -
    // beta keeps "SolviDor", a test product its own name.
    public string RunValueName => ProductName + _suffix;
    public string UninstallKeyName => ProductName + _suffix;

    /// <summary>
    /// The Start Menu shortcut's file name - beta keeps "SolviDor.lnk",
    /// a test product its name, so neither can ever overwrite the other's
    /// shortcut.
    /// </summary>
    public string ShortcutFileName => ProductName + _suffix + ".lnk";

    /// <summary>
    /// The single-instance mutex - Local\SolviDor-app for beta,
    /// Local\SolviDor-5m-app for a test product, so one product never
    /// runs twice against itself.
    /// </summary>
    public string MutexName => "Local\\SolviDor" + _suffix + "-app";

    /// <summary>
    /// The control channel's pipe name - solvidor-pipe /
    /// solvidor-5m-pipe, over the lower-cased product name.
    /// </summary>
    public string PipeName => ProductName.ToLowerInvariant() + _suffix + "-pipe";

    /// <summary>
    /// The executable's file name under InstallFolder - SolviDor.exe
    /// for both products.
    /// </summary>
    public string ExecutableName => ProductName + ".exe";

    /// <summary>
    /// The Start Menu shortcut for a product, under the current user's
    /// Programs folder.
    /// </summary>
    public string StartMenuShortcutPath => Path.Combine(
        // Mono knows no Programs folder: the roaming profile's Start Menu path stands in.
        Environment.GetFolderPath(Environment.SpecialFolder.Programs) is { Length: > 0 } programs ? programs
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs"),
        ShortcutFileName);

    /// <summary>
    /// The shell namespace extension's CLSID - the product's provider id.
    /// </summary>
    public Guid NavigationPaneClsid => ProviderId;

    /// <summary>
    /// A product's setup pipe name - solvidor-setup for beta,
    /// solvidor-5m-setup for a test product - over the same lower-cased
    /// product name as the instance pipe, so the two can never be the
    /// same channel.
    /// </summary>
    public string SetupPipePrefix => ProductName.ToLowerInvariant() + _suffix + "-setup";

    /// <summary>
    /// The beta installation's per-user logon task - "SolviDorSync".
    /// A test product gets its own name so it can never touch the beta's
    /// task.
    /// </summary>
    public string BetaTaskName => "SolviDorSync" + _suffix;

    /// <summary>The installed script path.</summary>
    public string BetaDaemonScriptPath => Path.Combine(DataFolder, BetaDaemonScriptFileName);

    /// <summary>
    /// The beta sync root's registry key name - the provider name and
    /// the Windows user name.
    /// </summary>
    public string BetaSyncRootKeyName => ProviderName + "!" + Environment.UserName;

    /// <summary>
    /// Where the migration staging area lives, under the product's data
    /// folder.
    /// </summary>
    public string MigrationRoot => Path.Combine(DataFolder, "migration");

    /// <summary>
    /// Fixed invariant format of 15 digits and a hyphen, so folder names sort in time order
    /// whatever the user's culture. Two calls within the same second give the same folder.
    /// </summary>
    public string MigrationFolderAt(DateTime when) =>
        Path.Combine(MigrationRoot, when.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));

    /// <summary>
    /// The test prefix's shape - 1 to 16 lower-case letters and digits.
    /// </summary>
    private static readonly Regex PrefixShape = new(@"^[a-z0-9]{1,16}$", RegexOptions.CultureInvariant);
}
