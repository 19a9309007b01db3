using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SolviDor.Core.Studio;

/// <summary>
/// One saved chat, read and written as JSON. The initialisers on the optional settings supply
/// defaults when a stored conversation lacks those keys.
/// </summary>
public sealed class BrainConversation
{
    [JsonPropertyName("id")] public string Id { get; set; }
    [JsonPropertyName("title")] public string Title { get; set; }
    /// <summary>
    /// Timestamps are kept as strings, so they round-trip exactly as stored with no date parsing.
    /// </summary>
    [JsonPropertyName("createdAt")] public string CreatedAt { get; set; }
    [JsonPropertyName("updatedAt")] public string UpdatedAt { get; set; }
    /// <summary>
    /// Off unless the stored JSON sets it, since a missing bool reads as false.
    /// </summary>
    [JsonPropertyName("deepResearch")] public bool DeepResearch { get; set; }
    /// <summary>
    /// Per-conversation model override.
    /// </summary>
    [JsonPropertyName("modelId")] public string ModelId { get; set; }
    /// <summary>
    /// Provider-side conversation handle.
    /// </summary>
    [JsonPropertyName("providerSessionId")] public string ProviderSessionId { get; set; }
    /// <summary>
    /// Corpora the brain retrieves grounding chunks from for this chat.
    /// Defaults to an empty list, so conversations persisted without it
    /// deserialise cleanly.
    /// </summary>
    [JsonPropertyName("selectedCorpusIds")] public List<string> SelectedCorpusIds { get; set; } = new();
    /// <summary>
    /// Whether the answer may fall back to public web knowledge for facts the
    /// selected corpora don't contain. On by default. Optional on the wire.
    /// </summary>
    [JsonPropertyName("webFallback")] public bool WebFallback { get; set; } = true;
    /// <summary>
    /// Which model provider answers this conversation's turns, e.g. "claude" or
    /// "copilot". Optional on the wire: conversations persisted without it
    /// deserialise to claude.
    /// </summary>
    [JsonPropertyName("provider")] public string Provider { get; set; } = "claude";
    /// <summary>
    /// Defaults to an empty list, so a conversation stored without messages still deserialises with
    /// a usable list rather than null.
    /// </summary>
    [JsonPropertyName("messages")] public List<BrainChatMessage> Messages { get; set; } = new();
}
