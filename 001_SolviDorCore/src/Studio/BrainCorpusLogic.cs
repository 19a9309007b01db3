/*
 * Static helpers that turn JSON from the corpus service and tool calls into BrainCorpus and
 * BrainHybridSource objects, and that build the text and config files for a research run. Corpus
 * listings go through ParseBrainCorporaList and ParseSingleCorpus, and edits go back out through
 * BuildCorpusPayloadJson using the same snake_case keys. Search hits come from ParseHybridSources.
 * MergeAndRenumberSources or AppendUniqueSources then remove duplicates by location key and number
 * citations as [1]..[n]. BuildAgenticResearchPrompt puts corpora, the merged passages and advisor
 * rules into one markdown prompt, and BuildProviderPrompt may add a prefix to it. Each method that
 * parses a JSON string catches JsonException and returns its defaults, so bad input gives empty or
 * default results rather than an exception.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace SolviDor.Core.Studio;

/// <summary>Pure, testable helpers for the Ask Brain research workspace (parsing, merging, payloads, workspace files).</summary>
public static class BrainCorpusLogic
{
    private static readonly JsonWriterOptions JsonOpts = new()
    {
        Indented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Folder names that four of the five starter templates copy into their own new lists. Editing
    /// a template's list therefore leaves this array as it is.
    /// </summary>
    public static readonly string[] DefaultExcludePaths =
    {
        "_archive", "_ARCHIVE-VAULT", "_control", "_SORT", "_Retakes", "evaluations", "audits",
    };

    /// <summary>
    /// Extensions are stored without a leading dot, and some have two parts, such as "min.js". The
    /// conversation-log template leaves out "jsonl" from its own copy of this list.
    /// </summary>
    public static readonly string[] DefaultIgnoreExtensions =
    {
        "jsonl", "log", "lock", "map", "min.js", "min.css",
    };

    /// <summary>
    /// Ten bucket ids. Every BucketFilters entry in the starter templates is taken from this set.
    /// </summary>
    public static readonly string[] CanonicalBucketIds =
    {
        "knowledge", "playbooks", "swipes", "calls", "business", "content", "personal", "code", "skills", "system",
    };

    /// <summary>
    /// Builds a fresh list on each call, so callers may change the result freely.
    /// ParseBrainCorporaList returns it when the service sends no usable templates. The
    /// conversation-log template differs from the others: it drops "jsonl" from its ignore list,
    /// adds it to IncludeExtensions, and excludes only the two archive folders.
    /// </summary>
    public static List<BrainCorpus> FallbackStarterTemplates() => new()
    {
        new BrainCorpus
        {
            // Ids are lowercase slugs. Only this template and the clean-vault one use WebFallback
            // "auto", and this is the only template with LocalOcr on.
            Id = "marketing-copy",
            Name = "Marketing & Copy",
            Description = "Ad swipes, offers, books, positioning, voice samples, and creative references.",
            Icon = "megaphone",
            ExcludePaths = new List<string>(DefaultExcludePaths),
            IgnoreExtensions = new List<string>(DefaultIgnoreExtensions),
            BucketFilters = new List<string> { "knowledge", "playbooks", "swipes", "content", "business" },
            Instructions = "Cite exact swipe files, frameworks, offers, and proof points using numbered citations.",
            WebFallback = "auto",
            LocalOcr = true,
            LocalTranscribe = false,
        },
        new BrainCorpus
        {
            Id = "calls-clients",
            Name = "Calls & Clients",
            Description = "Client folders, meeting transcripts, call recordings, and account deliverables.",
            Icon = "phone.bubble.left",
            ExcludePaths = new List<string>(DefaultExcludePaths),
            IgnoreExtensions = new List<string>(DefaultIgnoreExtensions),
            BucketFilters = new List<string> { "calls", "business" },
            Instructions = "Separate client context strictly and cite speaker, timestamp, or document path on every claim.",
            WebFallback = "off",
            LocalOcr = false,
            LocalTranscribe = true,
        },
        new BrainCorpus
        {
            Id = "leads-pipeline",
            Name = "Leads & Pipeline",
            Description = "Lead trackers, CRM CSV exports, prospect notes, and outreach metrics.",
            Icon = "tablecells",
            ExcludePaths = new List<string>(DefaultExcludePaths),
            IgnoreExtensions = new List<string>(DefaultIgnoreExtensions),
            BucketFilters = new List<string> { "business" },
            Instructions = "Prefer structured table queries for CSV/TSV sheets and cite exact row filters or columns.",
            WebFallback = "off",
            LocalOcr = false,
            LocalTranscribe = false,
        },
        new BrainCorpus
        {
            Id = "past-ai-conversations",
            Name = "Past AI Conversations",
            Description = "Claude Code, Codex, and exported AI session logs for recalling prior decisions.",
            Icon = "bubble.left.and.bubble.right",
            ExcludePaths = new List<string> { "_archive", "_ARCHIVE-VAULT" },
            IgnoreExtensions = new List<string> { "log", "lock", "map", "min.js", "min.css" },
            IncludeExtensions = new List<string> { "jsonl" },
            Instructions = "Surface prior prompts, architecture decisions, and timestamps from AI session logs.",
            WebFallback = "off",
            LocalOcr = false,
            LocalTranscribe = false,
        },
        new BrainCorpus
        {
            Id = "all-vault-clean",
            Name = "All Vault (Clean)",
            Description = "Full clean vault excluding archives, scratch outputs, logs, and system internals.",
            Icon = "books.vertical",
            ExcludePaths = new List<string>(DefaultExcludePaths),
            IgnoreExtensions = new List<string>(DefaultIgnoreExtensions),
            Instructions = "",
            WebFallback = "auto",
            LocalOcr = false,
            LocalTranscribe = false,
        },
    };

    /// <summary>
    /// Produces a vault-relative path with forward slashes, no leading or trailing slash, and no
    /// leading "My Drive" segment. Example: " /My Drive//Clients/Acme/ " is trimmed, its slashes
    /// are collapsed to "/My Drive/Clients/Acme/", the outer slashes are removed and the prefix is
    /// stripped, giving "Clients/Acme".
    /// </summary>
    public static string NormalizeVaultRelativePath(string? raw)
    {
        // Blank input gives "" rather than null. Callers test the result with IsNullOrEmpty.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "";
        }

        string t = raw.Replace('\\', '/').Trim();
        // The loop is needed because one Replace pass is not enough: "a///b" becomes "a//b" after
        // the first pass and only "a/b" after the second.
        while (t.Contains("//", StringComparison.Ordinal))
        {
            t = t.Replace("//", "/", StringComparison.Ordinal);
        }

        t = t.Trim('/');
        // Only one leading "My Drive/" is removed, case-insensitively. "My Drive/My Drive/x"
        // therefore becomes "My Drive/x".
        if (t.StartsWith("My Drive/", StringComparison.OrdinalIgnoreCase))
        {
            t = t["My Drive/".Length..].Trim('/');
        }

        // The drive root on its own maps to the vault root, which is "".
        if (string.Equals(t, "My Drive", StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }

        return t;
    }

    /// <summary>
    /// Maps a local file path to a vault-relative path. Mount roots are tried in list order and the
    /// first match wins. The result is null when no root matches, "" when the path is the root
    /// itself, and otherwise the normalized remainder. Example: root "C:\Drive\" and path
    /// "c:\drive\My Drive\Notes" give prefix "C:/Drive/", remainder "My Drive/Notes", and result
    /// "Notes".
    /// </summary>
    public static string? RelativeVaultPathFromLocal(string? localPath, IReadOnlyList<string>? mountRoots)
    {
        if (string.IsNullOrWhiteSpace(localPath) || mountRoots == null || mountRoots.Count == 0)
        {
            return null;
        }

        // Trailing slashes are trimmed from both sides so that "root/" and "root" compare equal.
        string rawNorm = localPath.Replace('\\', '/').TrimEnd('/');
        foreach (string? rootRaw in mountRoots)
        {
            if (string.IsNullOrWhiteSpace(rootRaw))
            {
                continue;
            }

            string root = rootRaw.Replace('\\', '/').TrimEnd('/');
            if (string.Equals(rawNorm, root, StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }

            // Requiring a "/" after the root stops a root "/mnt/vault" from matching
            // "/mnt/vault2/x".
            string prefix = root + "/";
            if (rawNorm.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return NormalizeVaultRelativePath(rawNorm[prefix.Length..]);
            }
        }

        return null;
    }

    public static string FormatLocationSummary(BrainHybridSource? src)
    {
        if (src == null)
        {
            return "";
        }

        var parts = new List<string>();
        if (src.Page.HasValue && src.Page.Value > 0)
        {
            if (src.PageCount.HasValue && src.PageCount.Value > 0)
            {
                parts.Add($"p. {src.Page.Value}/{src.PageCount.Value}");
            }
            else
            {
                parts.Add($"p. {src.Page.Value}");
            }
        }

        if (src.StartLine.HasValue && src.StartLine.Value > 0)
        {
            if (src.EndLine.HasValue && src.EndLine.Value >= src.StartLine.Value)
            {
                parts.Add($"lines {src.StartLine.Value}-{src.EndLine.Value}");
            }
            else
            {
                parts.Add($"line {src.StartLine.Value}");
            }
        }

        if (!string.IsNullOrWhiteSpace(src.Timestamp))
        {
            // The "@ " prefix written here is the same one that ParseTimestampSeconds strips.
            parts.Add("@ " + src.Timestamp!.Trim());
        }

        if (!string.IsNullOrWhiteSpace(src.Speaker))
        {
            parts.Add(src.Speaker!.Trim());
        }

        if (src.CsvRow.HasValue && src.CsvRow.Value > 0)
        {
            parts.Add($"row {src.CsvRow.Value}");
        }

        if (!string.IsNullOrWhiteSpace(src.Heading))
        {
            parts.Add(src.Heading!.Trim());
        }

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Converts "mm:ss" or "hh:mm:ss", optionally with a leading "@" and a trailing range, to
    /// seconds. Example: "@ 01:02:03 - 01:05:00" is cut at the dash to "01:02:03", which gives
    /// 3600+120+3 = 3723. "14:22" gives 862, fractional seconds are allowed ("1:02.5" gives 62.5),
    /// and a bare "90" or any other number of parts gives null.
    /// </summary>
    public static double? ParseTimestampSeconds(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        string t = raw.Trim().TrimStart('@').Trim();
        // A dash at index 0 is not treated as a range separator, so "-1:00" is parsed as -60 and
        // then clamped to 0.
        int dash = t.IndexOf('-');
        if (dash > 0)
        {
            t = t[..dash].Trim();
        }

        string[] parts = t.Split(':');
        if (parts.Length == 2
            && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double m)
            && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double s))
        {
            // Negative totals are clamped to zero.
            return Math.Max(0d, (m * 60d) + s);
        }

        if (parts.Length == 3
            && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double h)
            && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double m2)
            && double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double s2))
        {
            return Math.Max(0d, (h * 3600d) + (m2 * 60d) + s2);
        }

        return null;
    }

    /// <summary>
    /// Flattens the per-corpus lists in order. Null entries, null lists and null items are skipped.
    /// Duplicates are removed across all corpora, and the first occurrence wins, so earlier corpora
    /// take precedence. Example: corpus A gives p1 and p2, and corpus B gives p3 plus a copy of p2.
    /// The result is [1] A p1, [2] A p2, [3] B p3. The callers' objects are never changed because
    /// each kept item is cloned.
    /// </summary>
    public static List<BrainHybridSource> MergeAndRenumberSources(IEnumerable<Tuple<string, List<BrainHybridSource>?>?>? perCorpus)
    {
        var list = new List<BrainHybridSource>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (perCorpus == null)
        {
            return list;
        }

        foreach (Tuple<string, List<BrainHybridSource>?>? entry in perCorpus)
        {
            if (entry == null || entry.Item2 == null)
            {
                continue;
            }

            string corpusId = entry.Item1;
            foreach (BrainHybridSource raw in entry.Item2)
            {
                if (raw == null)
                {
                    continue;
                }

                string dedupeKey = BuildSourceDedupeKey(raw);
                if (!seen.Add(dedupeKey))
                {
                    continue;
                }

                var clone = CloneSource(raw);
                // A corpus id that the source already carries is kept. The tuple's Item1 only
                // fills a blank one.
                if (string.IsNullOrWhiteSpace(clone.CorpusId))
                {
                    clone.CorpusId = corpusId;
                }

                // Any incoming citation is overwritten. Numbers are taken after duplicates are
                // removed, so they run from [1] with no gaps.
                clone.Citation = $"[{list.Count + 1}]";
                list.Add(clone);
            }
        }

        return list;
    }

    /// <summary>
    /// Keeps the existing items as the same object references with their citations unchanged. It
    /// seeds the seen keys from them, so incoming copies of earlier sources, and repeats within the
    /// incoming batch, are dropped. New items are cloned and numbered from the current count.
    /// Example: with 3 existing items and 2 incoming, one a duplicate, a single item is added as
    /// [4]. Unlike MergeAndRenumberSources, this method never fills CorpusId.
    /// </summary>
    public static List<BrainHybridSource> AppendUniqueSources(List<BrainHybridSource>? existing, IEnumerable<BrainHybridSource>? incoming)
    {
        var merged = existing != null ? new List<BrainHybridSource>(existing) : new List<BrainHybridSource>();
        var seen = new HashSet<string>(merged.Select(BuildSourceDedupeKey), StringComparer.Ordinal);
        if (incoming == null)
        {
            return merged;
        }

        foreach (BrainHybridSource raw in incoming)
        {
            if (raw == null)
            {
                continue;
            }

            string dedupeKey = BuildSourceDedupeKey(raw);
            if (!seen.Add(dedupeKey))
            {
                continue;
            }

            var clone = CloneSource(raw);
            clone.Citation = $"[{merged.Count + 1}]";
            merged.Add(clone);
        }

        return merged;
    }

    /// <summary>
    /// Tool output uses the same "sources" shape. With a null fallback, CorpusId stays null unless
    /// an item carries corpus_id.
    /// </summary>
    public static List<BrainHybridSource> ExtractSourcesFromToolOutput(string? outputJson)
    {
        return ParseHybridSources(outputJson, null);
    }

    /// <summary>
    /// Expects a root object with a "sources" array. Non-object entries are skipped.
    /// JsonDocument.Parse reads the whole text before the loop starts, so malformed JSON gives an
    /// empty list, never a partial one.
    /// </summary>
    public static List<BrainHybridSource> ParseHybridSources(string? responseJson, string? fallbackCorpusId)
    {
        var result = new List<BrainHybridSource>();
        if (string.IsNullOrWhiteSpace(responseJson))
        {
            return result;
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(responseJson);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("sources", out JsonElement src) || src.ValueKind != JsonValueKind.Array)
            {
                return result;
            }

            foreach (JsonElement el in src.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // Numeric fields go through ReadInt, so both 12 and "12" are accepted. A missing
                // path becomes "" so that the filter below can drop the item.
                var item = new BrainHybridSource
                {
                    Citation = ReadStr(el, "citation"),
                    Path = ReadStr(el, "path") ?? "",
                    DocTitle = ReadStr(el, "doc_title"),
                    SourceTitle = ReadStr(el, "source_title"),
                    DocKind = ReadStr(el, "doc_kind"),
                    Bucket = ReadStr(el, "bucket"),
                    ClientId = ReadStr(el, "client_id"),
                    Page = ReadInt(el, "page"),
                    PageCount = ReadInt(el, "page_count"),
                    StartLine = ReadInt(el, "start_line"),
                    EndLine = ReadInt(el, "end_line"),
                    Timestamp = ReadStr(el, "timestamp"),
                    Speaker = ReadStr(el, "speaker"),
                    CsvRow = ReadInt(el, "csv_row"),
                    MediaPath = ReadStr(el, "media_path"),
                    TranscriptPath = ReadStr(el, "transcript_path"),
                    OcrSourcePath = ReadStr(el, "ocr_source_path"),
                    Heading = ReadStr(el, "heading"),
                    Excerpt = ReadStr(el, "excerpt"),
                    Snippet = ReadStr(el, "snippet"),
                    Score = ReadDouble(el, "score"),
                    Pass = ReadInt(el, "pass"),
                    CorpusId = ReadStr(el, "corpus_id") ?? fallbackCorpusId,
                };

                // MatchSignals is assigned only when the key holds an array. Non-string and blank
                // entries are skipped, and a missing key leaves the property at its default.
                if (el.TryGetProperty("match_signals", out JsonElement sig) && sig.ValueKind == JsonValueKind.Array)
                {
                    item.MatchSignals = new List<string>();
                    foreach (JsonElement x in sig.EnumerateArray())
                    {
                        if (x.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(x.GetString()))
                        {
                            item.MatchSignals.Add(x.GetString()!);
                        }
                    }
                }

                // Sources without a path are discarded, even if they have an excerpt.
                if (!string.IsNullOrWhiteSpace(item.Path))
                {
                    result.Add(item);
                }
            }
        }
        catch (JsonException)
        {
        }

        return result;
    }

    /// <summary>
    /// The out path is set to the default before anything can fail, so callers always have a label.
    /// A non-blank advisor_rules.path replaces it even when no text is present. The method returns
    /// the trimmed text, or null when the text is missing, blank or the JSON is malformed.
    /// </summary>
    public static string? ExtractAdvisorRulesFromQueryResponse(string? responseJson, out string path)
    {
        path = "_SYSTEM/advisor-rules.md";
        if (string.IsNullOrWhiteSpace(responseJson))
        {
            return null;
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(responseJson);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("advisor_rules", out JsonElement ar)
                && ar.ValueKind == JsonValueKind.Object)
            {
                string? p = ReadStr(ar, "path");
                if (!string.IsNullOrWhiteSpace(p))
                {
                    path = p!;
                }

                string? text = ReadStr(ar, "text");
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text.Trim();
                }
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }

    /// <summary>
    /// All three outputs get their defaults before parsing, so every return path, including
    /// malformed JSON, yields the fallback templates and a cap of 25000. Corpora keep their order,
    /// and entries that ParseSingleCorpus rejects are skipped.
    /// </summary>
    public static List<BrainCorpus> ParseBrainCorporaList(string? json, out List<BrainCorpus>? starterTemplates, out int embeddingCap)
    {
        starterTemplates = FallbackStarterTemplates();
        embeddingCap = 25000;
        var corpora = new List<BrainCorpus>();
        if (string.IsNullOrWhiteSpace(json))
        {
            return corpora;
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return corpora;
            }

            int? embeddingCapValue = ReadInt(root, "embedding_cap");
            // The pattern rejects null, zero and negative values, so only a positive cap, given as
            // a number or a numeric string, replaces the default.
            if (embeddingCapValue is > 0)
            {
                embeddingCap = embeddingCapValue.Value;
            }

            if (root.TryGetProperty("corpora", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement el in arr.EnumerateArray())
                {
                    BrainCorpus? c = ParseSingleCorpus(el);
                    if (c != null)
                    {
                        corpora.Add(c);
                    }
                }
            }

            if (root.TryGetProperty("starter_templates", out JsonElement tpl) && tpl.ValueKind == JsonValueKind.Array)
            {
                var parsedTemplates = new List<BrainCorpus>();
                foreach (JsonElement el in tpl.EnumerateArray())
                {
                    BrainCorpus? t = ParseSingleCorpus(el);
                    if (t != null)
                    {
                        parsedTemplates.Add(t);
                    }
                }

                // An empty or all-invalid template array keeps the built-in fallback templates.
                if (parsedTemplates.Count > 0)
                {
                    starterTemplates = parsedTemplates;
                }
            }
        }
        catch (JsonException)
        {
        }

        return corpora;
    }

    /// <summary>
    /// Returns null for non-objects and for entries with neither an id nor a name. Every list
    /// property comes back as a non-null list, empty when the key is absent. Booleans default to
    /// false.
    /// </summary>
    public static BrainCorpus? ParseSingleCorpus(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        string id = ReadStr(el, "id") ?? "";
        // Name falls back to id only when the key is absent. A name present as "" stays "" as long
        // as the id is non-blank. A name with no id gives Id "".
        string name = ReadStr(el, "name") ?? id;
        if (string.IsNullOrWhiteSpace(id) && string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // Case and whitespace are normalized, and any value other than always or off becomes auto.
        // Example: "ALWAYS " gives "always", and "never" gives "auto".
        string webFallback = (ReadStr(el, "web_fallback") ?? "auto").Trim().ToLowerInvariant();
        if (webFallback != "always" && webFallback != "off")
        {
            webFallback = "auto";
        }

        var corpus = new BrainCorpus
        {
            Id = id,
            Name = name,
            Description = ReadStr(el, "description") ?? "",
            Icon = string.IsNullOrWhiteSpace(ReadStr(el, "icon")) ? "books.vertical" : ReadStr(el, "icon")!.Trim(),
            IncludePaths = ReadStrList(el, "include_paths"),
            ExcludePaths = ReadStrList(el, "exclude_paths"),
            IgnoreExtensions = ReadStrList(el, "ignore_extensions"),
            IncludeExtensions = ReadStrList(el, "include_extensions"),
            OnlyExtensions = ReadStrList(el, "only_extensions"),
            IncludeHiddenDirs = ReadBool(el, "include_hidden_dirs", false),
            BucketFilters = ReadStrList(el, "bucket_filters"),
            Instructions = ReadStr(el, "instructions") ?? "",
            WebFallback = webFallback,
            LocalOcr = ReadBool(el, "local_ocr", false),
            LocalTranscribe = ReadBool(el, "local_transcribe", false),
            CreatedAt = ReadStr(el, "created_at"),
            UpdatedAt = ReadStr(el, "updated_at"),
        };

        // Stats is set only when "stats" is an object. Each count stays null when its key is
        // missing or is not an integer.
        if (el.TryGetProperty("stats", out JsonElement st) && st.ValueKind == JsonValueKind.Object)
        {
            corpus.Stats = new BrainCorpusStats
            {
                FileCount = ReadInt(st, "file_count"),
                PassageCount = ReadInt(st, "passage_count"),
                EmbeddedCount = ReadInt(st, "embedded_count"),
                OcrPendingCount = ReadInt(st, "ocr_pending_count"),
                TranscribePendingCount = ReadInt(st, "transcribe_pending_count"),
                CsvTableCount = ReadInt(st, "csv_table_count"),
            };
        }

        return corpus;
    }

    /// <summary>
    /// Writes the editable corpus fields with the same keys that ParseSingleCorpus reads. Stats and
    /// the timestamps are left out. The id is written only when includeId is set and the id is
    /// non-blank. Name is trimmed, but description and instructions are written as they are. List
    /// fields are always written as arrays, empty when null.
    /// </summary>
    public static string BuildCorpusPayloadJson(BrainCorpus corpus, bool includeId)
    {
        using var stream = new MemoryStream();
        // The writer is disposed in this inner block, which flushes its buffer before
        // stream.ToArray reads the bytes. Without it the JSON could be cut short.
        using (var w = new Utf8JsonWriter(stream, JsonOpts))
        {
            w.WriteStartObject();
            if (includeId && !string.IsNullOrWhiteSpace(corpus.Id))
            {
                w.WriteString("id", corpus.Id.Trim());
            }

            w.WriteString("name", (corpus.Name ?? "").Trim());
            w.WriteString("description", corpus.Description ?? "");
            w.WriteString("icon", string.IsNullOrWhiteSpace(corpus.Icon) ? "books.vertical" : corpus.Icon.Trim());
            WriteStrArray(w, "include_paths", corpus.IncludePaths);
            WriteStrArray(w, "exclude_paths", corpus.ExcludePaths);
            WriteStrArray(w, "ignore_extensions", corpus.IgnoreExtensions);
            WriteStrArray(w, "include_extensions", corpus.IncludeExtensions);
            WriteStrArray(w, "only_extensions", corpus.OnlyExtensions);
            w.WriteBoolean("include_hidden_dirs", corpus.IncludeHiddenDirs);
            WriteStrArray(w, "bucket_filters", corpus.BucketFilters);
            w.WriteString("instructions", corpus.Instructions ?? "");
            string wf = (corpus.WebFallback ?? "auto").Trim().ToLowerInvariant();
            // Uses the same always/off/auto normalization as the parser, so any unknown value is
            // sent as "auto".
            w.WriteString("web_fallback", wf == "always" || wf == "off" ? wf : "auto");
            w.WriteBoolean("local_ocr", corpus.LocalOcr);
            w.WriteBoolean("local_transcribe", corpus.LocalTranscribe);
            w.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Turns a tool call into a short progress label. It strips three server prefixes, takes the
    /// file name after the last / or \ of input "path", and reads "corpus_id". Example:
    /// "mcp__solvidor-cloud__read_corpus_doc" with path "Clients/Acme/brief.pdf" gives "Read
    /// brief.pdf...". Bad input JSON only loses the path and corpus details.
    /// </summary>
    public static string FriendlyBrainStepTitle(string? rawName, string? inputJson, string? detail)
    {
        string t = (rawName ?? "").Replace("mcp__solvidor-cloud__", "").Replace("mcp__solvidor-app__", "").Replace("mcp__solvidor-local__", "").Trim();
        string? path = null;
        string? corpusArg = null;
        if (!string.IsNullOrWhiteSpace(inputJson))
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(inputJson);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    string? p = ReadStr(doc.RootElement, "path");
                    if (!string.IsNullOrWhiteSpace(p))
                    {
                        // Taking the larger of the two LastIndexOf values handles mixed
                        // separators. With a trailing slash, such as "a/b/", the slash is the last
                        // character, so the whole path is kept.
                        int slash = Math.Max((p ?? "").LastIndexOf('/'), (p ?? "").LastIndexOf('\\'));
                        path = slash >= 0 && slash + 1 < p!.Length ? p[(slash + 1)..] : p;
                    }

                    corpusArg = ReadStr(doc.RootElement, "corpus_id");
                }
            }
            catch (JsonException) { }
        }

        // Names are matched exactly and case-sensitively after the prefixes are removed. An
        // unknown name shows detail when it is non-blank and at most 48 characters after trimming.
        // Otherwise it shows the stripped name, or "Searched Vault..." when that is empty.
        return t switch
        {
            "query_corpus" => string.IsNullOrWhiteSpace(corpusArg) ? "Searched Brain corpus..." : $"Searched {corpusArg}...",
            "read_corpus_doc" or "read_file" => string.IsNullOrWhiteSpace(path) ? "Read document..." : $"Read {path}...",
            "query_csv_table" => string.IsNullOrWhiteSpace(path) ? "Queried structured CSV..." : $"Queried {path}...",
            "scan_conversations" => "Scanned past AI conversations...",
            "get_brain_graph" => "Inspected Knowledge Graph...",
            "list_corpora" => "Checked active corpora...",
            "search_vault" or "query_vault" => "Searched Knowledge Brain...",
            "grep_vault" => "Searched exact text in vault...",
            "WebSearch" => "Searched the web...",
            "WebFetch" => "Read web page...",
            _ => string.IsNullOrWhiteSpace(detail) == false && (detail ?? "").Trim().Length <= 48
                ? (detail ?? "").Trim()
                : string.IsNullOrWhiteSpace(t) == false ? t : "Searched Vault...",
        };
    }

    /// <summary>
    /// Sections come in a fixed order: header, active corpora (only when there are any),
    /// pre-fetched passages (always present), advisor rules (only when non-blank), guidelines, and
    /// then the question. The deepResearch and webFallback flags choose the wording of the
    /// guideline lines.
    /// </summary>
    public static string BuildAgenticResearchPrompt(string question, IReadOnlyList<BrainCorpus>? corpora,
        IReadOnlyList<BrainHybridSource>? mergedSources, string? advisorRulesText, string? advisorRulesPath,
        bool webFallback, bool deepResearch)
    {
        var lines = new List<string>
        {
            "[ASK BRAIN — AGENTIC VAULT RESEARCH]",
            "",
        };

        if (corpora != null && corpora.Count > 0)
        {
            lines.Add($"## Active Corpora ({corpora.Count})");
            foreach (BrainCorpus corpus in corpora)
            {
                // The corpus WebFallback is printed as stored, without normalization. The
                // webFallback parameter alone chooses the web policy line below.
                string line = $"- **{corpus.Name}** (`id: {corpus.Id}` · web_fallback: `{corpus.WebFallback ?? "auto"}`)";
                if (!string.IsNullOrWhiteSpace(corpus.Description))
                {
                    line += " — " + corpus.Description!.Trim();
                }

                lines.Add(line);
                if (!string.IsNullOrWhiteSpace(corpus.Instructions))
                {
                    lines.Add("  Corpus instructions: " + corpus.Instructions!.Trim());
                }
            }

            lines.Add("");
        }

        // The heading shows the total count even though at most 16 passages are listed. With 20
        // merged sources the heading says 20 and 16 entries follow.
        int mergedCount = mergedSources?.Count ?? 0;
        lines.Add($"## Pre-Fetched Hybrid Search Passages ({mergedCount})");
        if (mergedCount == 0)
        {
            lines.Add("(No passages returned on the initial pass. Run targeted `query_corpus`, `query_csv_table`, `scan_conversations`, or `get_brain_graph` calls now.)");
        }
        else
        {
            int idx = 0;
            foreach (BrainHybridSource src in mergedSources!.Take(16))
            {
                idx++;
                // A blank citation falls back to the passage's position in this listing, starting
                // at [1].
                string tag = !string.IsNullOrWhiteSpace(src.Citation) ? src.Citation! : $"[{idx}]";
                // The metadata always starts with the path, even an empty one, so the parentheses
                // are never empty of slots.
                var meta = new List<string> { src.Path ?? "" };
                string loc = src.LocationSummary;
                if (!string.IsNullOrWhiteSpace(loc))
                {
                    meta.Add(loc);
                }

                if (!string.IsNullOrWhiteSpace(src.ClientId))
                {
                    meta.Add("client: " + src.ClientId!.Trim());
                }

                if (!string.IsNullOrWhiteSpace(src.MediaPath))
                {
                    meta.Add("media: " + src.MediaPath!.Trim());
                }

                if (!string.IsNullOrWhiteSpace(src.OcrSourcePath))
                {
                    meta.Add("ocr_source: " + src.OcrSourcePath!.Trim());
                }

                lines.Add($"{tag} **{src.DisplayTitle}** ({string.Join(" · ", meta)})");
                string body = src.BestExcerpt;
                if (!string.IsNullOrWhiteSpace(body))
                {
                    // Long excerpts keep their first 700 characters followed by "...". A
                    // 1000-character excerpt shows 700 characters plus the marker.
                    string snippet = body.Length > 700 ? body[..700] + "..." : body;
                    lines.Add(snippet);
                }

                lines.Add("");
            }
        }

        if (!string.IsNullOrWhiteSpace(advisorRulesText))
        {
            // The default label matches the default path set by
            // ExtractAdvisorRulesFromQueryResponse.
            string ruleLabel = string.IsNullOrWhiteSpace(advisorRulesPath) ? "_SYSTEM/advisor-rules.md" : advisorRulesPath!;
            lines.Add("## Advisor Rules (" + ruleLabel + ")");
            lines.Add(advisorRulesText!.Trim());
            lines.Add("");
        }

        lines.Add("## Research Loop & Answer Guidelines");
        lines.Add(deepResearch
            ? "- Deep research mode: ON (run 3-4 multi-angle `query_corpus` / `query_csv_table` / `scan_conversations` / `get_brain_graph` calls and read top 3-5 full docs with `read_corpus_doc` before answering)."
            : "- Deep research mode: STANDARD (run follow-up `query_corpus` / `read_corpus_doc` calls on top 3-5 docs whenever passages above are partial or need full context).");
        if (webFallback)
        {
            lines.Add("- Web fallback: **ALLOWED** — Only search the web (`WebSearch` / `WebFetch`) if external facts beyond the vault are genuinely needed to answer well.");
        }
        else
        {
            lines.Add("- Web fallback: **OFF (Vault only)** — Do NOT search the web. Ground your entire answer in the vault; if something isn't in these corpora, state that gap clearly.");
        }

        lines.Add("- Deliver the final answer directly and naturally. **Do NOT use forced `## From Your Vault` or `## From Web & Broader Knowledge` headings.**");
        lines.Add("- Use inline numbered citations `[1]`, `[2]` and conclude with a compact **Sources** list with exact location details (e.g., `book.pdf, p. 10, lines 30-57`, `call.mp4 @ 14:22`, `leads.csv row 48`).");
        lines.Add("");
        lines.Add("User question:");
        lines.Add(question ?? "");
        // Lines are joined with "\n" rather than the platform newline, so the prompt text is the
        // same on every OS.
        return string.Join("\n", lines);
    }

    /// <summary>
    /// The prompt sent to the provider CLI for one run: the agentic prompt, with a note in front
    /// when the run resumes an earlier provider session. Null when there is nothing to ask.
    /// </summary>
    public static string? BuildProviderPrompt(string? agenticPrompt, string? resumeSessionId)
    {
        var body = (agenticPrompt ?? "").Trim();
        if (body.Length == 0) return null;
        // The trimmed body is returned. Any non-blank session id, whatever its value, adds the
        // follow-up marker with a blank line after it.
        return string.IsNullOrWhiteSpace(resumeSessionId)
            ? body
            : "[FOLLOW-UP IN THE SAME RESEARCH CONVERSATION — earlier turns are in this session]\n\n" + body;
    }

    /// <summary>
    /// Raw string literal: the indentation up to the closing quotes is removed, and the text ends
    /// with a single trailing newline.
    /// </summary>
    public static string BuildBrainWorkspaceInstructions() =>
        """
        # SolviDor Ask Brain — Research Workspace

        You are answering questions grounded in the user's selected SolviDor Knowledge Brain corpora.
        This workspace (`~/.solvidor-brain/`) is strictly isolated for read-only vault research and synthesis.
        Never modify vault files, local files, or system settings.

        ## Agentic Research Loop

        Follow this sequence on every research question unless pre-fetched sources already give complete verified coverage:

        1. **Orient**: Review the active corpus instructions included in the prompt and read `ROUTER.md` (via `read_file` or `read_corpus_doc`) if folder routing or terminology needs clarity.
        2. **Targeted Retrieval**: Run 2-4 focused searches using `solvidor-cloud` tools:
           - `query_corpus` for semantic + keyword passage retrieval inside each selected corpus
           - `query_csv_table` when the question asks about spreadsheets, leads, CRM rows, metrics, or tabular exports
           - `scan_conversations` when recalling prior AI coding/strategy sessions (`.jsonl`, `.md`, `.json`)
           - `get_brain_graph` when tracing relationships across clients, topics, folders, or documents
        3. **Deep Read**: Call `read_corpus_doc` (or `read_file`) on the top 3-5 most relevant documents so you synthesize from full context rather than isolated snippets.
        4. **Web Search Policy**:
           - Only use web search (`WebSearch` / `WebFetch`) when the prompt indicates `web_fallback` is enabled AND external facts, current benchmarks, or missing public context are genuinely needed.
           - When `web_fallback` is disabled (`Vault only`), never run web searches; rely strictly on vault sources and note any gaps clearly.

        ## Output Style & Citations

        - Deliver a natural, direct, well-structured answer tailored to the question.
        - **Strictly NO forced `## From Your Vault` or `## From Web & Broader Knowledge` template headings.** Write the synthesis cleanly as the answer calls for.
        - Cite claims inline using numbered brackets `[1]`, `[2]`, `[3]` matching the Sources list.
        - End with a compact **Sources** list naming the exact document and location for each cited item.
        - Never fabricate numbers, quotes, timestamps, row numbers, or file paths.

        """;

    /// <summary>
    /// The allow list grants every tool from the solvidor-cloud server through the namespace
    /// wildcard, plus the two web tools.
    /// </summary>
    public static string BuildBrainClaudeSettingsJson() =>
        """
        {
          "showThinkingSummaries": true,
          "permissions": {
            "allow": [
              "mcp__solvidor-cloud__*",
              "WebSearch",
              "WebFetch"
            ],
            "deny": [
              "Bash(rm -rf *)",
              "Bash(rm -r *)"
            ]
          }
        }

        """;

    /// <summary>
    /// Writes an indented MCP config with a single "solvidor-cloud" server. A null command falls
    /// back to "solvidor-mcp", and a null args list gives an empty array.
    /// </summary>
    public static string BuildBrainMcpJson(string mcpCommand, IReadOnlyList<string>? mcpArgs)
    {
        using var stream = new MemoryStream();
        // Uses its own indented options instead of the compact JsonOpts, so the output spans
        // several lines.
        using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            w.WriteStartObject();
            w.WriteStartObject("mcpServers");
            w.WriteStartObject("solvidor-cloud");
            w.WriteString("command", mcpCommand ?? "solvidor-mcp");
            w.WriteStartArray("args");
            if (mcpArgs != null)
            {
                foreach (string? e in mcpArgs)
                {
                    // A null element in the list is written as a JSON null value.
                    w.WriteStringValue(e);
                }
            }

            // The closing calls undo the nesting in reverse order: args, solvidor-cloud,
            // mcpServers, and then the root object.
            w.WriteEndArray();
            w.WriteEndObject();
            w.WriteEndObject();
            w.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public static string BuildBrainCodexToml(string mcpCommand, IReadOnlyList<string>? mcpArgs)
    {
        // System.Text.Json string serialization produces JSON-style double quotes and escaping that match TOML basic strings.
        string cmd = System.Text.Json.JsonSerializer.Serialize(mcpCommand ?? "solvidor-mcp");
        // Each argument becomes a quoted, escaped string joined with ", ". Null or empty args give
        // "args = []". Example: ["server.js","--port"] gives args = ["server.js", "--port"].
        string args = mcpArgs != null && mcpArgs.Count > 0
            ? string.Join(", ", mcpArgs.Select(a => System.Text.Json.JsonSerializer.Serialize(a)))
            : "";
        // The output is a comment line, the table header, and then the command and args keys, each
        // ending with "\n".
        return "# Managed by SolviDor Ask Brain (isolated from ~/.solvidor-agent)\n" +
               "[mcp_servers.solvidor-cloud]\ncommand = " + cmd + "\nargs = [" + args + "]\n";
    }

    /// <summary>
    /// Rebuilds the folder_rules list with one prefix changed. All other existing rules are kept,
    /// and the rule for this prefix is replaced or, when no bucket can be chosen, removed. It
    /// returns false with only errorMessage set when the prefix is blank. Otherwise it returns true
    /// with the new JSON body and a status message.
    /// </summary>
    public static bool BuildFolderRuleUpdate(string? existingOverviewJson, string? rawPrefix, string? rawBucket, string? rawClientId, string? rawFallbackBucket,
        out string? updatedRulesBodyJson, out string? statusMessage, out string? errorMessage)
    {
        // All out parameters are cleared first so that the early error return leaves them defined.
        updatedRulesBodyJson = null;
        statusMessage = null;
        errorMessage = null;

        // The prefix is normalized the same way as stored prefixes, so "My Drive/Clients/" and
        // "Clients" both refer to "Clients".
        string prefix = NormalizeVaultRelativePath(rawPrefix);
        if (string.IsNullOrEmpty(prefix))
        {
            errorMessage = "Enter a folder path relative to My Drive.";
            return false;
        }

        // New client ids and buckets are lowercased. Existing rules keep their stored case.
        string clientId = (rawClientId ?? "").Trim().ToLowerInvariant();
        string chosenBucket = (rawBucket ?? "").Trim().ToLowerInvariant();
        string fallbackBucket = (rawFallbackBucket ?? "").Trim().ToLowerInvariant();
        // An explicit bucket wins. Otherwise the fallback bucket applies only when a client id is
        // given, and if neither applies the result is null, which means remove. Example: bucket
        // "", client "Acme", fallback "Calls" give bucket "calls" and client "acme".
        string? finalBucket = !string.IsNullOrEmpty(chosenBucket)
            ? chosenBucket
            : (!string.IsNullOrEmpty(clientId) && !string.IsNullOrEmpty(fallbackBucket) ? fallbackBucket : null);

        var rows = new List<Dictionary<string, string>>();
        // Missing or malformed overview JSON counts as having no existing rules. The output then
        // holds only the new rule, or an empty array.
        if (!string.IsNullOrWhiteSpace(existingOverviewJson))
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(existingOverviewJson);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("rules", out JsonElement rules)
                    && rules.ValueKind == JsonValueKind.Object
                    && rules.TryGetProperty("folder_rules", out JsonElement folder)
                    && folder.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement item in folder.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.Object)
                        {
                            continue;
                        }

                        // Stored prefixes are normalized before comparison. Blank ones, and the
                        // one matching the target prefix case-insensitively, are dropped.
                        string? pr = NormalizeVaultRelativePath(ReadStr(item, "prefix"));
                        if (string.IsNullOrEmpty(pr) || string.Equals(pr, prefix, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Only prefix, bucket, client_id, type and source are copied. Any other
                        // fields on an existing rule are lost.
                        var entry = new Dictionary<string, string>(StringComparer.Ordinal)
                        {
                            ["prefix"] = pr!,
                            ["bucket"] = (ReadStr(item, "bucket") ?? "knowledge").Trim(),
                        };
                        string? client = ReadStr(item, "client_id");
                        if (!string.IsNullOrWhiteSpace(client))
                        {
                            entry["client_id"] = client!.Trim();
                        }

                        string? ty = ReadStr(item, "type");
                        if (!string.IsNullOrWhiteSpace(ty))
                        {
                            entry["type"] = ty!.Trim();
                        }

                        string? src = ReadStr(item, "source");
                        if (!string.IsNullOrWhiteSpace(src))
                        {
                            entry["source"] = src!.Trim();
                        }

                        rows.Add(entry);
                    }
                }
            }
            catch (JsonException)
            {
            }
        }

        if (!string.IsNullOrEmpty(finalBucket))
        {
            var newEntry = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["prefix"] = prefix,
                ["bucket"] = finalBucket!,
                ["source"] = "manual",
            };
            if (!string.IsNullOrEmpty(clientId))
            {
                newEntry["client_id"] = clientId;
            }

            rows.Add(newEntry);
            string extra = !string.IsNullOrEmpty(clientId) ? " · client " + clientId : "";
            statusMessage = $"Saved rule for {prefix} -> {finalBucket}{extra}.";
        }
        else
        {
            // The removal message appears even when no rule existed for this prefix.
            statusMessage = "Removed folder override for " + prefix + ".";
        }

        using var stream = new MemoryStream();
        // The disposal of this inner using block flushes the writer before the bytes are read out.
        using (var w = new Utf8JsonWriter(stream, JsonOpts))
        {
            w.WriteStartObject();
            w.WriteStartArray("folder_rules");
            foreach (Dictionary<string, string> r in rows)
            {
                w.WriteStartObject();
                foreach (KeyValuePair<string, string> kv in r)
                {
                    w.WriteString(kv.Key, kv.Value);
                }

                w.WriteEndObject();
            }

            w.WriteEndArray();
            w.WriteEndObject();
        }

        updatedRulesBodyJson = Encoding.UTF8.GetString(stream.ToArray());
        return true;
    }

    /// <summary>
    /// Two sources count as the same when their path, page, start line, CSV row and timestamp
    /// match. Null numbers become 0 and null strings become "", so Page null equals Page 0. The
    /// path is compared case-sensitively. Example key: "a.pdf|10|30|0|". Corpus and excerpt are not
    /// part of the key, so the same passage found in two corpora is kept once.
    /// </summary>
    private static string BuildSourceDedupeKey(BrainHybridSource src) =>
        $"{src.Path ?? ""}|{src.Page ?? 0}|{src.StartLine ?? 0}|{src.CsvRow ?? 0}|{src.Timestamp ?? ""}";

    /// <summary>
    /// Copies every property. MatchSignals is given its own new list, so changing the clone's
    /// signals leaves the source's list as it is.
    /// </summary>
    private static BrainHybridSource CloneSource(BrainHybridSource s) => new()
    {
        Citation = s.Citation,
        Path = s.Path,
        DocTitle = s.DocTitle,
        SourceTitle = s.SourceTitle,
        DocKind = s.DocKind,
        Bucket = s.Bucket,
        ClientId = s.ClientId,
        Page = s.Page,
        PageCount = s.PageCount,
        StartLine = s.StartLine,
        EndLine = s.EndLine,
        Timestamp = s.Timestamp,
        Speaker = s.Speaker,
        CsvRow = s.CsvRow,
        MediaPath = s.MediaPath,
        TranscriptPath = s.TranscriptPath,
        OcrSourcePath = s.OcrSourcePath,
        Heading = s.Heading,
        Excerpt = s.Excerpt,
        Snippet = s.Snippet,
        Score = s.Score,
        MatchSignals = s.MatchSignals != null ? new List<string>(s.MatchSignals) : null,
        Pass = s.Pass,
        CorpusId = s.CorpusId,
    };

    /// <summary>
    /// Always writes the array, empty when items is null. Blank entries are skipped and the others
    /// are trimmed.
    /// </summary>
    private static void WriteStrArray(Utf8JsonWriter w, string name, IReadOnlyList<string>? items)
    {
        w.WriteStartArray(name);
        if (items != null)
        {
            foreach (string x in items)
            {
                if (!string.IsNullOrWhiteSpace(x))
                {
                    w.WriteStringValue(x.Trim());
                }
            }
        }

        w.WriteEndArray();
    }

    /// <summary>
    /// Returns the value only for JSON strings, so numbers, booleans and null give null. An empty
    /// string is returned as "".
    /// </summary>
    private static string? ReadStr(JsonElement obj, string prop)
    {
        if (obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(prop, out JsonElement v) && v.ValueKind == JsonValueKind.String)
        {
            return v.GetString();
        }

        return null;
    }

    /// <summary>
    /// Only the JSON literals true and false count. A string "true" or the number 1 gives the
    /// fallback.
    /// </summary>
    private static bool ReadBool(JsonElement obj, string prop, bool fallback)
    {
        if (obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(prop, out JsonElement v))
        {
            if (v.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            if (v.ValueKind == JsonValueKind.False)
            {
                return false;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Accepts a number that fits in Int32, or a string holding an integer in invariant culture.
    /// Examples: 12 and " -4 " give 12 and -4, while 1.5, "1.5" and 3000000000 give null.
    /// </summary>
    private static int? ReadInt(JsonElement obj, string prop)
    {
        if (obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(prop, out JsonElement v))
        {
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i))
            {
                return i;
            }

            if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int i2))
            {
                return i2;
            }
        }

        return null;
    }

    /// <summary>
    /// Unlike ReadInt, this accepts only JSON numbers. A numeric string such as "0.8" gives null.
    /// </summary>
    private static double? ReadDouble(JsonElement obj, string prop)
    {
        if (obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(prop, out JsonElement v))
        {
            if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double d))
            {
                return d;
            }
        }

        return null;
    }

    /// <summary>
    /// Never returns null. Non-string and blank entries are skipped, the others are trimmed, and
    /// duplicates are kept.
    /// </summary>
    private static List<string> ReadStrList(JsonElement obj, string prop)
    {
        var list = new List<string>();
        if (obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(prop, out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement x in arr.EnumerateArray())
            {
                if (x.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(x.GetString()))
                {
                    list.Add(x.GetString()!.Trim());
                }
            }
        }

        return list;
    }
}
