/*
 * Mutable set of inputs for a single run: provider, mode, model, effort, session, prompt,
 * attachment and server lists, a config path and a working directory. No defaults or checks are
 * applied here.
 */
using System.Collections.Generic;

namespace SolviDor.Core.Studio
{
    /// <summary>One local agent headless run.</summary>
    public sealed class AgentRunOptions
    {
        public string Provider { get; set; }
        public string Mode { get; set; }
        public string Model { get; set; }
        public string Effort { get; set; }
        public string SessionId { get; set; }
        public string Prompt { get; set; }
        public IReadOnlyList<string> Attachments { get; set; }
        public IReadOnlyList<string> EnabledMcpServers { get; set; }
        public string McpConfigPath { get; set; }
        public string WorkingDirectory { get; set; }
    }
}
