using System.Text.Json;

namespace SolviDor.Core.Api;

/// <summary>
/// The Studio verbs, spoken against StudioController.cs. The paths here are
/// identically named to the ones in that controller.
/// </summary>
public interface IStudioVaultApi
{
    /// <summary>
    /// A null path searches without a folder scope.
    /// </summary>
    Task<ApiResult<IReadOnlyList<SearchMatchItem>>> SearchAsync(string query, string? path, CancellationToken ct);
    /// <summary>
    /// With forceRefresh false a stored map may come back.
    /// </summary>
    Task<ApiResult<VaultMapSummary>> GetVaultMapAsync(bool forceRefresh, CancellationToken ct);
    Task<ApiResult<VaultMapSummary>> RefreshVaultMapAsync(CancellationToken ct);

    // Contract choice: the scan is driven in steps with a continuation token
    // rather than held open as one long request. A scan over a whole vault can
    // take far longer than a sane per-request timeout, so the client asks for
    // the next step, shows that step's results right away, and starts the next
    // one itself, until the server reports the scan done. This keeps the first
    // results on screen quickly and lets a slow scan be cancelled between steps.
    Task<ApiResult<DuplicateScanSummary>> DuplicateScanStepAsync(string path, string? scanId, CancellationToken ct);
    /// <summary>
    /// Reads one page of a finished scan's results by offset and limit.
    /// </summary>
    Task<ApiResult<DuplicateScanSummary>> GetDuplicatesAsync(string scanId, int offset, int limit, CancellationToken ct);

    // The same confirm-word pattern the desktop uses for its other deletions:
    // the one shared word, and the backend's own permission list still decides.
    Task<ApiResult<DuplicateRemovalOutcome>> RemoveDuplicatesAsync(
        string scanId,
        IReadOnlyList<DuplicateRemovalChoice> choices,
        string confirmWord,
        CancellationToken ct);

    // Devices: the web app's device-register list, and the calls a device's own
    // background keeps-alive makes. No client secret here: the bearer token is the
    // whole credential the backend checks.
    Task<ApiResult<IReadOnlyList<ConnectedNodeItem>>> ListNodesAsync(CancellationToken ct);
    /// <summary>
    /// Returns the id the server gives this device, which becomes MachineId.
    /// </summary>
    Task<ApiResult<string?>> RegisterDesktopNodeAsync(DesktopNodeRegistration registration, CancellationToken ct);
    /// <summary>
    /// Sends the same registration fields on each beat, so the server keeps this device's details
    /// current.
    /// </summary>
    Task<ApiResult> SendNodeHeartbeatAsync(string nodeId, DesktopNodeRegistration registration, CancellationToken ct);
    /// <summary>
    /// The label is optional and null sends none.
    /// </summary>
    Task<ApiResult<PairingCodeInfo?>> CreatePairingCodeAsync(string? label, CancellationToken ct);
    /// <summary>
    /// Returns the queued command's id when the server gives one.
    /// </summary>
    Task<ApiResult<string?>> QueueNodeCommandAsync(string nodeId, string commandType, CancellationToken ct);
    /// <summary>
    /// Takes the server-issued id, never the display name, since two devices can share a name.
    /// </summary>
    Task<ApiResult> RemoveNodeAsync(string nodeId, CancellationToken ct);

    /// <summary>
    /// A raw JSON call to a Studio endpoint. Kept separate from IVaultApi
    /// because studio verbs belong here, not in the folder and file verbs.
    /// </summary>
    Task<ApiResult<string>> SendStudioJsonAsync(string method, string relativePath, string? jsonBody, CancellationToken ct);
}
