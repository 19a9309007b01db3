/*
 * Persists conversations as one JSON text through the platform's state read and write calls,
 * keeping only the newest hundred by UpdatedAt. Load repairs what it reads: a null message list
 * becomes empty, and every unfinished research step is marked finished, using the message
 * timestamp as its end when it has none. Empty state or malformed JSON yields an empty list
 * instead of an exception. AutoTitle is a standalone helper that turns a prompt into a short
 * single-line title.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace SolviDor.Core.Studio
{
    public sealed class BrainConversationStore
    {
        public const int MaxConversations = 100;
        private const string StateFileName = "brain-conversations.json";
        private readonly IStudioPlatform _platform;

        public BrainConversationStore(IStudioPlatform platform)
        {
            _platform = platform ?? throw new System.ArgumentNullException(nameof(platform));
        }

        public List<BrainConversation> Load()
        {
            var raw = _platform.ReadJsonState(StateFileName);
            if (string.IsNullOrWhiteSpace(raw))
                return new List<BrainConversation>();
            try
            {
                var list = JsonSerializer.Deserialize<List<BrainConversation>>(raw) ?? new List<BrainConversation>();
                foreach (var c in list)
                {
                    if (c.Messages == null)
                        c.Messages = new List<BrainChatMessage>();
                    foreach (var msg in c.Messages)
                    {
                        if (msg.ResearchSteps == null)
                            continue;
                        foreach (var step in msg.ResearchSteps)
                        {
                            if (!step.IsFinished)
                            {
                                step.IsFinished = true;
                                if (string.IsNullOrWhiteSpace(step.EndedAt))
                                    step.EndedAt = msg.Timestamp;
                            }
                        }
                    }
                }
                // The sort is ordinal on the UpdatedAt string, so newest-first holds only for
                // timestamps in a fixed sortable format. A null UpdatedAt counts as empty and
                // sinks to the end.
                return list
                    .OrderByDescending(c => c.UpdatedAt ?? "", System.StringComparer.Ordinal)
                    .Take(MaxConversations)
                    .ToList();
            }
            catch (JsonException)
            {
                return new List<BrainConversation>();
            }
        }

        public void Save(IReadOnlyList<BrainConversation> conversations)
        {
            var trimmed = (conversations ?? new BrainConversation[0])
                .OrderByDescending(c => c.UpdatedAt ?? "", System.StringComparer.Ordinal)
                .Take(MaxConversations)
                .ToList();
            _platform.WriteJsonState(StateFileName, JsonSerializer.Serialize(trimmed));
        }

        public static string AutoTitle(string prompt)
        {
            var clean = (prompt ?? "")
                .Replace('\r', ' ')
                .Replace('\n', ' ')
                .Trim();
            // A single Replace turns four spaces into two, so this loop repeats until no double
            // space remains.
            while (clean.Contains("  ", System.StringComparison.Ordinal))
                clean = clean.Replace("  ", " ", System.StringComparison.Ordinal);
            if (string.IsNullOrEmpty(clean))
                return "Ask Brain";
            // Example: a 60-character title keeps its first 44 characters, drops trailing spaces
            // from that cut, then gains "...".
            return clean.Length <= 44
                ? clean
                : clean.Substring(0, 44).TrimEnd() + "...";
        }
    }
}
