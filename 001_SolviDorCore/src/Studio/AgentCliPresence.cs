/*
 * Settable record of installed flags, paths and detail text for two command-line agents, plus
 * workspace readiness and two key-present flags; it holds no logic, so callers fill and read every
 * field.
 */
namespace SolviDor.Core.Studio
{
    /// <summary>Local Claude Code / Codex CLI probe result.</summary>
    public sealed class AgentCliPresence
    {
        public bool ClaudeInstalled { get; set; }
        public string ClaudePath { get; set; }
        public string ClaudeDetail { get; set; }

        public bool CodexInstalled { get; set; }
        public string CodexPath { get; set; }
        public string CodexDetail { get; set; }

        public bool WorkspaceReady { get; set; }
        public string WorkspaceFolder { get; set; }

        public bool HasAnthropicByoKey { get; set; }
        public bool HasOpenAiByoKey { get; set; }
    }
}
