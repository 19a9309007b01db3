/*
 * Data classes for chat transcripts, stored conversation threads and disk-reclaim previews, plus
 * per-turn streaming state. Threads own messages, and each message nests transcript blocks and an
 * optional preview with its items. Only the preview total and the tool-block dictionary carry
 * logic; every other member is a settable property left at its default.
 */
using System;
using System.Collections.Generic;

namespace SolviDor.Core.Studio
{
    /// <summary>Normalized assistant transcript block.</summary>
    public sealed class AiChatBlock
    {
        public string Kind { get; set; }
        public string Title { get; set; }
        public string ToolName { get; set; }
        public string Content { get; set; }
        public string ToolInput { get; set; }
        public string ToolOutput { get; set; }
        public bool Finished { get; set; }
        public bool IsError { get; set; }
        public string StartedUtc { get; set; }
        public string EndedUtc { get; set; }
    }
    public sealed class AiOptimizationPreviewItem
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Category { get; set; }
        public string ActionKind { get; set; }
        public List<string> Paths { get; set; }
        public string Destination { get; set; }
        public string PreserveFrom { get; set; }
        public long ReclaimableBytes { get; set; }
        /// <summary>
        /// New items count as recommended unless a caller or deserialized value sets false.
        /// </summary>
        public bool Recommended { get; set; } = true;
        public string SafetyNote { get; set; }
        public string SettingKey { get; set; }
        public string SettingValue { get; set; }
        public string CommandHint { get; set; }
    }
    public sealed class AiOptimizationPreview
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Summary { get; set; }
        public long CurrentFreeBytes { get; set; }
        public long VolumeTotalBytes { get; set; }
        public List<AiOptimizationPreviewItem> Items { get; set; }
        /// <summary>
        /// Computed on each read rather than stored, so it follows edits to Items.
        /// </summary>
        public long TotalReclaimableBytes
        {
            get
            {
                // Null Items gives 0; null items and non-positive sizes are skipped, e.g. 100, -1,
                // null and 50 sum to 150.
                if (Items == null) return 0;
                long sum = 0;
                foreach (var it in Items)
                {
                    if (it != null && it.ReclaimableBytes > 0)
                        sum += it.ReclaimableBytes;
                }
                return sum;
            }
        }
    }

    public sealed class AiChatMessage
    {
        public string Id { get; set; }
        public string Role { get; set; }
        public string Text { get; set; }
        public string Provider { get; set; }
        public string Model { get; set; }
        public string ModelLabel { get; set; }
        public string Mode { get; set; }
        public string Effort { get; set; }
        public string CreatedUtc { get; set; }
        public double DurationSec { get; set; }
        public long DurationMs { get; set; }
        public string UsageSummary { get; set; }
        public string ErrorMessage { get; set; }
        public List<string> Attachments { get; set; }
        public List<AiChatBlock> Blocks { get; set; }
        public AiOptimizationPreview Preview { get; set; }
    }
    public sealed class AiConversationThread
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Provider { get; set; }
        public string ModelId { get; set; }
        public string ProviderSessionId { get; set; }
        public string UpdatedUtc { get; set; }
        public List<AiChatMessage> Messages { get; set; }
    }

    /// <summary>
    /// Transient per-turn state used while assembling a streaming assistant turn. Tracks the active
    /// provider session, the in-flight step label, and the dictionary of tool blocks being upserted
    /// by id so each tool call's start/end events update one stable block.
    /// </summary>
    public sealed class AiStreamTurnState
    {
        public string SessionId { get; set; }
        public string StepLabel { get; set; }
        public bool SawStreamTextInStep { get; set; }
        public bool SawStreamThinkingInStep { get; set; }
        /// <summary>
        /// Get-only and created per instance, so the same dictionary lives for the whole turn;
        /// ordinal keys make ids differing only in case separate blocks.
        /// </summary>
        public Dictionary<string, AiChatBlock> ToolBlocksById { get; } =
            new Dictionary<string, AiChatBlock>(StringComparer.Ordinal);
    }
}
