/*
 * Holds one view of the update state and converts it to the forms other code uses. ToStatus copies
 * a subset into an UpdateStatus. Key folds the shown fields into one string so that changes can be
 * detected by comparing keys. ToJson writes every field, and WriteNotes emits the note lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolviDor.Core.Engine;
using SolviDor.Core.Setup;
using SolviDor.Core.State;

namespace SolviDor.Core.Update {
    public sealed class UpdateSnapshot
    {
        public string State { get; set; }
        public string Version { get; set; }
        public string Current { get; set; }
        public string Previous { get; set; }
        public long? SizeBytes { get; set; }
        public int? Percent { get; set; }
        public int PendingChanges { get; set; }

        /// <summary>The release notes for <see cref="Version"/>.</summary>
        public IReadOnlyList<ReleaseNote> Notes { get; set; }

        /// <summary>The release notes of earlier releases.</summary>
        public IReadOnlyList<ReleaseNote> EarlierNotes { get; set; }

        /// <summary>
        /// Current, Previous, PendingChanges and both note lists are left out.
        /// </summary>
        public UpdateStatus ToStatus()
        {
            return new UpdateStatus { State = State, Version = Version, SizeBytes = SizeBytes, Percent = Percent };
        }

        /// <summary>A key that changes whenever something shown changes.</summary>
        public string Key()
        {
            // Null parts become empty text and note lists count only by length. With State
            // downloading, Percent 40 and nothing else set, the key is downloading||40|0||0|0. A
            // change to Current, SizeBytes or note wording alone leaves it unchanged.
            return State + "|" + Version + "|" + Percent + "|" + PendingChanges + "|" + Previous
                   + "|" + (Notes == null ? 0 : Notes.Count) + "|" + (EarlierNotes == null ? 0 : EarlierNotes.Count);
        }

        public string ToJson()
        {
            using (var ms = new MemoryStream())
            {
                // The output is compact, and the relaxed encoder writes non-ASCII letters as they
                // are instead of as escapes.
                var options = new JsonWriterOptions { Indented = false, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
                using (var w = new Utf8JsonWriter(ms, options))
                {
                    w.WriteStartObject();
                    w.WriteString("state", State);
                    // Nulls are written as JSON null, so these keys appear in every object.
                    if (Version == null) w.WriteNull("version"); else w.WriteString("version", Version);
                    if (Current == null) w.WriteNull("current"); else w.WriteString("current", Current);
                    if (Previous == null) w.WriteNull("previous"); else w.WriteString("previous", Previous);
                    if (SizeBytes.HasValue) w.WriteNumber("size_bytes", SizeBytes.Value);
                    else w.WriteNull("size_bytes");
                    if (Percent.HasValue) w.WriteNumber("percent", Percent.Value);
                    else w.WriteNull("percent");
                    // notes is always an array, empty when Notes is null; earlier_notes appears
                    // only when it is non-empty.
                    WriteNotes(w, "notes", Notes);
                    if (EarlierNotes != null && EarlierNotes.Count > 0)
                        WriteNotes(w, "earlier_notes", EarlierNotes);
                    w.WriteNumber("pending_changes", PendingChanges);
                    w.WriteEndObject();
                }
                // This reads the stream after the writer is disposed, since disposing flushes its
                // buffered bytes.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// A null title is written as an empty string.
        /// </summary>
        static void WriteNotes(Utf8JsonWriter w, string property, IReadOnlyList<ReleaseNote> list)
        {
            w.WriteStartArray(property);
            if (list != null)
                foreach (var note in list)
                {
                    w.WriteStartObject();
                    w.WriteString("version", note.Version);
                    w.WriteString("title", note.Title ?? "");
                    w.WriteStartArray("lines");
                    foreach (var line in note.Lines) w.WriteStringValue(line);
                    w.WriteEndArray();
                    w.WriteEndObject();
                }
            w.WriteEndArray();
        }
    }
}
