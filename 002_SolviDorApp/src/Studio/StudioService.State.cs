using System.Text.Encodings.Web;
using System.Text.Json;
using SolviDor.App.Host;
using SolviDor.Core.Api;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio;

/// <summary>
/// The Studio's state, area by area: its locks, the vault cache and dashboard, AI chat, the Brain,
/// account and settings, the checkup, smart care and brokered clouds, routines and installed apps,
/// nodes and the workspace.
/// </summary>
internal sealed partial class StudioService : IHostService
{
    /// <summary>The writer options of every studio_state message.</summary>
    private static readonly JsonWriterOptions JsonOpts = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>The hosts a Brain chat turn's CLI may reach: the model vendor and the vault's API.</summary>
    private static readonly string[] BrainClaudeNetworkAllowlist = ["api.anthropic.com", "statsig.anthropic.com", "sentry.io"];
    private static readonly string[] BrainCodexNetworkAllowlist = ["api.openai.com", "chatgpt.com", "auth.openai.com"];

    private readonly CancellationTokenSource _stop = new();

    // Locks, one per area of state.
    private readonly object _aiLock = new();
    private readonly object _brainLock = new();
    private readonly object _brainV2Lock = new();
    private readonly object _brainGraphLock = new();
    private readonly object _parityLock = new();
    private readonly object _rcLock = new();
    private readonly object _acctSetLock = new();
    private readonly object _workspaceLock = new();
    private readonly object _vaultCacheLock = new();
    private readonly object _telemetryIoLock = new();

    // Vault cache and dashboard.
    private List<VaultEntry> _vaultEntries = new();
    private string _dashKind = "all";
    private string _dashFolder = "";
    private List<string> _openStagedPaths = new();
    private DateTime _lastLocalTelemetryWriteUtc;

    // AI chat.
    private string? _aiStepLabel;
    private List<AiModelOption>? _aiModels;
    private List<AiMcpConnectionInfo>? _aiConnections;
    private string? _askBrainScope;
    private bool _askBrainWebFallback;

    // Brain v1 and white-label brains.
    private string? _brainError;
    private string? _brainNotice;
    private string? _brainBrainsError;
    private string? _brainCreatedBrainName;
    private string? _brainCreatedClientName;
    private string? _brainCreatedAccessKey;
    private string? _brainCreatedMcpUrl;
    private List<string> _brainCreatedCustomDomains = new();
    private string? _brainCreatedSetupKit;
    private List<ShadowIndexPassage>? _brainShadowMatches;

    // Brain v2: corpora, chat, graph, pickers, RunItBack.
    private List<BrainCorpus> _corporaList = new();
    private List<BrainCorpus> _corporaStarters = new();
    private int _corporaEmbeddingCap;
    private string? _corporaEmbeddingId;
    private string? _corporaError;
    private string? _corporaNotice;
    private List<BrainConversation> _brainConversations = new();
    private string? _brainActiveConvId;
    private List<string> _brainSelectedCorpusIds = new();
    private bool _brainWebFallback;
    private string? _brainChatProvider;
    private string? _brainChatModelId;
    private string? _brainChatStepLabel;
    private string? _brainChatError;
    private System.Diagnostics.Process? _brainChatProc;
    private string? _brainGraphCorpusId;
    private string? _brainGraphError;
    private string? _brainPickedFolder;
    private string? _brainPickedFolderTarget;
    private string? _brainPickedFilePath;
    private string? _brainPickedFileTarget;
    private string? _runItBackSummary;

    // Account, licence keys and settings.
    private StudioStorageSettings _storageSettings = new();
    private string? _settingsFeedback;
    private string? _upgradeCheckFeedback;
    private string? _cliInstallDir;
    private List<ManagedLicenseKeyItem> _managedLicenseKeys = new();
    private string? _licenseKeysError;
    private string? _licenseKeysFeedback;
    private string? _newlyIssuedLicenseKey;
    private string? _newlyIssuedLicenseEmail;
    private string? _newlyIssuedLicenseTier;

    // Checkup, smart care and brokered clouds.
    private List<RunningAppMatch> _runningAppsPrompt = new();
    private string? _parityNotice;
    private string? _cloudOauthPending;
    private string? _cloudActiveConnId;
    private string? _cloudActiveProvider;
    private string? _cloudActiveTitle;
    private string? _cloudCurrentFolderId;
    private List<Tuple<string, string>> _cloudBreadcrumbs = new();
    private string? _cloudError;

    // Routines, installed apps, named drives, direct nodes.
    private List<RoutineReviewBatch> _reviewQueue = new();
    private List<InstalledWindowsApp> _installedApps = new();
    private List<CloudDriveItem> _cloudDrives = new();
    private List<DirectServerNodeConfig> _directNodes = new();
    private string? _customDeviceName;
    private string? _pairingError;
    private string? _nodeActionFeedback;

    // Workspace: devices, search, queue, advisor clouds.
    private IReadOnlyList<ConnectedNodeItem> _nodes = Array.Empty<ConnectedNodeItem>();
    private Dictionary<string, string> _nodeCustomNames = new(StringComparer.OrdinalIgnoreCase);
    private string? _workspaceNotice;
    private string? _lastSearchQuery;
    private string? _lastSearchScope;
    private SearchFilterOptions? _lastSearchOptions;
    private List<QueuedTransferEntry> _transferQueue = new();
    private bool _advisorUseCloudImports = true;
    private bool _advisorKeepCloudStructure = true;
    private string? _advisorCloudDest;
}
