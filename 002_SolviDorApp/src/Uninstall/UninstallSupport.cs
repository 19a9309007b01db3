/*
 * UninstallGate reads an embedded JSON resource into a pass flag and an optional sentence key.
 * UninstallLog appends timestamped lines to uninstall.log in a given folder. Both fall back
 * quietly instead of throwing.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using SolviDor.Core;

namespace SolviDor.App.Uninstall
{
    internal sealed class UninstallGate
    {
        public bool Passed;
        public string SentenceKey;

        /// <summary>
        /// A missing resource, bad JSON or unexpected value all yield the default gate: Passed
        /// false and SentenceKey null. SentenceKey is set only when verdict is exactly "pass" and
        /// sentence is stay, removed or none.
        /// </summary>
        public static UninstallGate Read()
        {
            UninstallGate gate = new UninstallGate();
            try
            {
                using (Stream stream = typeof(UninstallGate).Assembly.GetManifestResourceStream("gates/PROOF-UNINSTALL.json"))
                {
                    if (stream == null) return gate;
                    using (JsonDocument document = JsonDocument.Parse(stream))
                    {
                        JsonElement root = document.RootElement;
                        gate.Passed = root.TryGetProperty("verdict", out JsonElement verdict) && verdict.ValueKind == JsonValueKind.String && verdict.GetString() == "pass";
                        string sentence = root.TryGetProperty("sentence", out JsonElement field) && field.ValueKind == JsonValueKind.String ? field.GetString() : null;
                        if (gate.Passed && (sentence == "stay" || sentence == "removed" || sentence == "none")) gate.SentenceKey = sentence;
                    }
                }
            }
            catch (Exception)
            {
                return new UninstallGate();
            }
            return gate;
        }
    }

    internal sealed class UninstallLog : ILog
    {
        private readonly string _file;
        private readonly object _lock = new object();

        public UninstallLog(string folder)
        {
            // A null folder makes every write a no-op and Folder null.
            _file = folder == null ? null : Path.Combine(folder, "uninstall.log");
        }

        public string Folder { get { return _file == null ? null : Path.GetDirectoryName(_file); } }

        private void Write(string level, string message)
        {
            if (_file == null) return;
            lock (_lock)
            {
                // Each line is the UTC time in round-trip ISO 8601 form, the level and the
                // message, ended with CRLF and written as UTF-8 without a BOM. The lock keeps
                // lines from this instance whole, and write failures are dropped.
                try { File.AppendAllText(_file, DateTime.UtcNow.ToString("o") + " " + level + " " + message + "\r\n", new UTF8Encoding(false)); }
                catch (Exception) { }
            }
        }

        public void Info(string message) { Write("info", message); }
        public void Warn(string message) { Write("warn", message); }
        public void Error(string message) { Write("error", message); }
    }
}
