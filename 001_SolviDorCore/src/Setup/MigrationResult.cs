namespace SolviDor.Core.Setup;

/// <summary>What a migration actually did.</summary>
public sealed class MigrationResult
{
    public List<int> StoppedProcessIds = new();
    public bool RemovedTask;
    public bool RemovedKey;
    /// <summary>The exported startup task.</summary>
    public string TaskXmlFile;
    /// <summary>The exported run value.</summary>
    public string KeyRegFile;
    /// <summary>
    /// Set alongside the exported task and key files.
    /// </summary>
    public string RestoreFile;
    /// <summary>
    /// Collects problems that did not stop the migration.
    /// </summary>
    public List<string> Warnings = new();
}
