namespace SolviDor.Core.Studio;

/// <summary>
/// The single OS-specific capability slot for Studio.
///
/// This interface lives in pure .NET Core so the smart-move planner,
/// the AI advisor, and the UI can use it without referencing any
/// Windows- or macOS-specific code. Each platform implements it using the
/// matching platform details.
///
/// Everything else in the Studio engine is portable on top of this.
/// </summary>
public interface IStudioPlatform
{
    // ── Read-only environment facts ──────────────────────────────────────

    /// <summary>The local root SolviDor provides for syncing.</summary>
    string SyncRootPath { get; }

    /// <summary>The device's display name.</summary>
    string MachineName { get; }

    /// <summary>
    /// The server-issued id this device is registered under, if it has one.
    /// Empty until device setup has run. This is NOT the display name: two
    /// devices can share a name, only this is theirs.
    /// </summary>
    string MachineId { get; }

    /// <summary>
    /// The local workspace folder the agent is told about and watches.
    /// Guaranteed to exist once SyncAgentWorkspace has run.
    /// </summary>
    string AgentWorkspaceFolder { get; }

    // ── Inspect ──────────────────────────────────────────────────────────

    /// <summary>The device's real drives. Never expands over a network share.</summary>
    IReadOnlyList<LocalDriveSnapshot> GetDrives();

    /// <summary>The advisor's scan roots that actually exist on this device.</summary>
    IReadOnlyList<LocalScanFolderRoot> GetAdvisorRoots();

    /// <summary>
    /// Resolve a user-chosen file or folder path into the files a move would
    /// move. Rejects roots, traversal, hard links, and directory junction ways
    /// out. Never follows links inside the source; excludes them from
    /// candidates. Counts anything undecided and still in the cloud as skipped.
    /// </summary>
    IReadOnlyList<LocalCandidateFile> InspectSourcePath(
        string sourcePath,
        bool skipVcs,
        bool skipConfigs,
        bool skipEnvKeys,
        out int skippedStubs,
        out bool sourceIsDirectory);

    // ── Execute ──────────────────────────────────────────────────────────

    /// <summary>
    /// A local file's content for upload. The caller uploads and verifies
    /// before it deletes anything.
    /// </summary>
    Stream OpenLocalRead(string fullPath);

    /// <summary>
    /// Delete a local file whose upload has been verified by size.
    /// Returns whether it is gone, even if it was already missing.
    /// </summary>
    bool DeleteVerifiedLocalFile(string fullPath, long verifiedSize);

    /// <summary>
    /// Remove a folder the move fully emptied, best effort.
    /// </summary>
    bool TryDeleteEmptyOrJunkFolder(string folderPath);

    /// <summary>
    /// Make a shortcut pointing at the destination, best effort.
    /// </summary>
    bool CreateShortcut(string shortcutFilePath, string targetPath);

    // ── State ─────────────────────────────────────────────────────────────
    //
    // State names are device-safe relative names such as
    // "resume-move.json" or "advisor-snapshot.json". The platform decides
    // where the bytes live. Keeping names instead of paths means the same
    // call works on every device.

    /// <summary>Read a saved state file, empty when it is missing or unreadable.</summary>
    string ReadJsonState(string stateName);

    /// <summary>Write a saved state file. Atomic on every device.</summary>
    void WriteJsonState(string stateName, string jsonContent);

    /// <summary>
    /// Read a discovery file the desktop writes into its config folder, keyed by
    /// the agent's file key. Empty when it is missing.
    /// </summary>
    string ReadAiDiscoveryFile(string configKey);

    /// <summary>
    /// Keep the local agent workspace in step with the bundled templates: write
    /// each file, retire a renamed one to agent/history, and update the
    /// connection file to the current bridge pipe and key. Idempotent.
    /// </summary>
    void SyncAgentWorkspace(
        IReadOnlyDictionary<string, string> bundledFiles,
        string bridgePipeName,
        string bridgeKey);

    /// <summary>Which agent CLIs are installed. Best effort.</summary>
    AgentCliPresence ProbeAgentClis();

    /// <summary>
    /// Save this device's own provider API key on its disk and clear the signed-in
    /// copy, or, with an empty value, clear both. Only desktop supports own keys.
    /// Returns false on a shared device.
    /// </summary>
    bool SaveByoProviderKey(string providerName, string keyText);

    /// <summary>
    /// Clear this device's own API key for the provider and go back to the signed-in
    /// agent.
    /// </summary>
    bool ClearByoProviderKey(string providerName);

    /// <summary>
    /// Send one chat turn to a local agent CLI and stream its output back. Desktop
    /// runs the process here in the background from its runtime location. Returns
    /// the process exit code, or -1 when the process could not start.
    /// </summary>
    Task<int> RunAgentTurnAsync(
        AgentRunOptions options,
        Action<string> onStdoutLine,
        Action<string> onStderrLine,
        CancellationToken ct);
}
