using System.Text.Json.Serialization;

namespace SolviDor.Core.Studio;

/// <summary>One file or folder of a Space Lens scan.</summary>
public sealed class SpaceLensNode
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public long SizeBytes { get; set; }
    public bool IsDir { get; set; }
    public bool IsCloudStub { get; set; }
    public string Category { get; set; } = "";
    public int ChildCount { get; set; }
    public string ModifiedIso { get; set; } = "";
}

/// <summary>A Space Lens node placed as a circle on the canvas.</summary>
public sealed class PackedBubbleItem
{
    public string Id { get; set; } = "";
    public SpaceLensNode Node { get; set; }
    public double CenterX { get; set; }
    public double CenterY { get; set; }
    public double Radius { get; set; }
}

/// <summary>One top-level source of a staged transfer, as the confirm dialog lists it.</summary>
public sealed class StagedTransferItemPreview
{
    public string SourcePath { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string DestinationVaultPath { get; set; } = "";
    public int FileCount { get; set; }
    public long Bytes { get; set; }
    public bool IsFolder { get; set; }
}

/// <summary>One file of the agent workspace, with its bundled default.</summary>
public sealed class AgentWorkspaceEntry
{
    public string Id { get; set; } = "";
    public string RelPath { get; set; } = "";
    public string Title { get; set; } = "";
    public string Kind { get; set; } = "";
    public bool Modified { get; set; }
    public bool HasUpdate { get; set; }
    public string Content { get; set; } = "";
    public string BundledContent { get; set; } = "";
}

/// <summary>One step of a brain answer's research, shown under the message.</summary>
public sealed class BrainResearchStep
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("detail")] public string Detail { get; set; } = "";
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("outputPreview")] public string? OutputPreview { get; set; }
    [JsonPropertyName("isError")] public bool IsError { get; set; }
    [JsonPropertyName("isFinished")] public bool IsFinished { get; set; }
    [JsonPropertyName("startedAt")] public string? StartedAt { get; set; }
    [JsonPropertyName("endedAt")] public string? EndedAt { get; set; }
    [JsonPropertyName("durationSeconds")] public double DurationSeconds { get; set; }
}

/// <summary>One message of a brain conversation, as brain-conversations.json keeps it.</summary>
public sealed class BrainChatMessage
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("role")] public string Role { get; set; } = "";
    [JsonPropertyName("text")] public string Text { get; set; } = "";
    [JsonPropertyName("timestamp")] public string Timestamp { get; set; } = "";
    [JsonPropertyName("corpusIds")] public List<string> CorpusIds { get; set; } = new();
    [JsonPropertyName("webFallbackUsed")] public bool WebFallbackUsed { get; set; }
    [JsonPropertyName("deepResearch")] public bool DeepResearch { get; set; }
    [JsonPropertyName("modelLabel")] public string? ModelLabel { get; set; }
    [JsonPropertyName("thinkingText")] public string? ThinkingText { get; set; }
    [JsonPropertyName("researchSteps")] public List<BrainResearchStep> ResearchSteps { get; set; } = new();
    [JsonPropertyName("sources")] public List<BrainHybridSource> Sources { get; set; } = new();
    [JsonPropertyName("errorMessage")] public string? ErrorMessage { get; set; }
    [JsonPropertyName("durationMs")] public long DurationMs { get; set; }
}

/// <summary>A node of the brain graph.</summary>
public sealed class BrainGraphNode
{
    public string Id { get; set; } = "";
    public string NodeType { get; set; } = "file";
    public string Label { get; set; } = "";
    public string? Path { get; set; }
    public string? Bucket { get; set; }
    public string? ClusterId { get; set; }
    public double Weight { get; set; }
    public int FileCount { get; set; }
}

/// <summary>How the local custom skills and the sorting routes stand against the cloud's.</summary>
public sealed class SkillsAndRoutingReport
{
    public int LocalCustomSkillsCount { get; set; }
    public int CloudSkillsCount { get; set; }
    public List<string> UnsyncedToCloudNames { get; set; } = new();
    public List<string> UnsyncedToLocalNames { get; set; } = new();
    public int SortIntakeCount { get; set; }
    public List<string> BrokenRouterLinks { get; set; } = new();
}

/// <summary>A routine the user can start from.</summary>
public sealed class RoutineTemplateItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Trigger { get; set; } = "";
    public string DestinationSubfolder { get; set; } = "";
}

/// <summary>Another SolviDor account linked beside the signed-in one.</summary>
public sealed class SecondarySolviDorAccount
{
    public string Id { get; set; } = "";
    public string AccessKeyId { get; set; } = "";
    public string? Endpoint { get; set; }
    public string BucketAndPrefix { get; set; } = "";
    public string? Email { get; set; }
    public string? PlanName { get; set; }
    public string Label { get; set; } = "";
    /// <summary>The folder name this account gets under the sync root, unique among the linked ones.</summary>
    public string? ResolvedFolderName { get; set; }
    /// <summary>When the account was (re)linked, round-trip ("o") UTC.</summary>
    public string? AddedAt { get; set; }
}

/// <summary>One indexed passage of a connected local source.</summary>
public sealed class ShadowIndexPassage
{
    public string Id { get; set; } = "";
    public string SourceId { get; set; } = "";
    public string SourceLabel { get; set; } = "";
    public string Title { get; set; } = "";
    public string PathOrUrl { get; set; } = "";
    public string Snippet { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
}
