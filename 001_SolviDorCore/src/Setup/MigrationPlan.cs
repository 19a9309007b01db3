namespace SolviDor.Core.Setup;

/// <summary>What a migration would stop and remove, decided without doing it.</summary>
public sealed class MigrationPlan
{
    public List<int> ProcessIds = new();
    public string TaskName;
    public string KeyName;

    /// <summary>
    /// Null task and key names mean there is nothing of that kind to remove.
    /// </summary>
    public bool HasWork => ProcessIds.Count > 0 || TaskName != null || KeyName != null;
}
