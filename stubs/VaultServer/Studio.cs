// Stands in for the SolviDor API server: its Studio, brain, node, cloud and MCP endpoints, over the same vault folder.
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace VaultServer;

public sealed partial class Server
{
  sealed class Scan { public string Id = "", Path = ""; public int Hashed; public List<JsonObject> Groups = new(); }
  readonly Dictionary<string, Scan> _scans = new();
  string? _lastScan;

  static JsonArray A<T>(IEnumerable<T> xs) where T : JsonNode? => new(xs.Cast<JsonNode?>().ToArray());
  static bool True(JsonNode? o, string k) => (o as JsonObject)?[k]?.ToJsonString() is "true" or "1";
  static bool InSystem(string rel) => rel.Equals("_SYSTEM", StringComparison.OrdinalIgnoreCase) || rel.StartsWith("_SYSTEM/", StringComparison.OrdinalIgnoreCase);
  static string Now => Iso(DateTime.UtcNow);
  static JsonObject Find(JsonArray arr, string key, string? val) => arr.OfType<JsonObject>().FirstOrDefault(x => S(x, key) == val) ?? throw NotFound("unknown id " + val);
  static JsonObject Clone(JsonObject o) => (JsonObject)o.DeepClone();
  static void Merge(JsonObject into, JsonObject from) { foreach (var kv in from.ToList()) if (kv.Key is not ("id" or "owner_token")) into[kv.Key] = kv.Value?.DeepClone(); }
  IEnumerable<(string Rel, FileSystemInfo Info)> TopFolders() => Walk("").Where(x => x.Info is DirectoryInfo && !x.Rel.Contains('/') && !InSystem(x.Rel));

  JsonNode Studio(Call c)
  {
    string m = c.Method, sub = string.Join("/", c.Seg.Skip(1));
    var s = c.Seg.Skip(1).ToArray();
    switch (m + " " + sub)
    {
      case "GET files": return CliFiles(c);
      case "POST files/mkdir":
        Writable();
        var dir = Rel(c.B("path"));
        if (File.Exists(Full(dir))) throw new HttpError(409, "conflict", "a file has that name");
        if (!Directory.Exists(Full(dir))) { Directory.CreateDirectory(Full(dir)); Emit("created", dir, 0, DateTime.UtcNow); }
        return Entry(dir, new DirectoryInfo(Full(dir)));
      case "GET search":
        var q = c.Arg("query") ?? c.Arg("q") ?? "";
        return new JsonObject
        {
          ["results"] = A(Walk(Rel(c.Arg("path"), true)).Where(x => q.Length > 0 && x.Info.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).Take(500)
            .Select(x => { var e = Entry(x.Rel, x.Info); e["mime_type"] = Mime(x.Info); return e; }))
        };
      case "POST search/reindex":
        int n = Files().Count(f => TextOf(f.Info) != null);
        lock (_gate) { Obj("brain")["indexed_files"] = n; Obj("brain")["indexed_utc"] = Now; Save(); }
        return new JsonObject { ["ok"] = true, ["done"] = true, ["backfill_state"] = "done", ["indexed_files"] = n, ["indexed_passages"] = n };
      case "POST query": return Query(c, null);
    }
    switch (s[0])
    {
      case "vault-map": return VaultMap();
      case "duplicates": return Duplicates(c, sub);
      case "nodes": lock (_gate) return Nodes(c, s);
      case "brain": lock (_gate) return Brain(c, s);
      case "brains": lock (_gate) return Brains(c, s);
      case "clouds": return Clouds(c, s);
      case "admin": throw new HttpError(403, "forbidden", "plans are only set by the test harness on this server");
    }
    throw NotFound();
  }

  // ---------- files, search, map ----------

  JsonObject CliFiles(Call c)
  {
    var rel = Rel(c.Arg("path"), true);
    if (!Directory.Exists(Full(rel))) throw NotFound("no such folder");
    bool deep = c.Arg("recursive") is "true" or "1";
    var items = Walk(rel).Where(x => deep || Parent(x.Rel) == rel).Take(int.TryParse(c.Arg("limit"), out var l) && l > 0 ? l : 1000).ToList();
    return new JsonObject
    {
      ["directories"] = A(items.Where(x => x.Info is DirectoryInfo).Select(x => new JsonObject { ["path"] = x.Rel })),
      ["files"] = A(items.Where(x => x.Info is FileInfo).Select(x => new JsonObject { ["path"] = x.Rel, ["size"] = ((FileInfo)x.Info).Length, ["modified_utc"] = Iso(x.Info.LastWriteTimeUtc) }))
    };
  }

  static string Mime(FileSystemInfo fi) => fi is DirectoryInfo ? "inode/directory" : fi.Extension.ToLowerInvariant() switch
  {
    ".txt" => "text/plain", ".md" => "text/markdown", ".csv" => "text/csv", ".json" => "application/json", ".pdf" => "application/pdf",
    ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".mp3" => "audio/mpeg", ".mp4" => "video/mp4", _ => "application/octet-stream"
  };

  static string Category(string ext) => ext.ToLowerInvariant().TrimStart('.') switch
  {
    "pdf" or "doc" or "docx" or "txt" or "md" or "rtf" or "xlsx" or "pptx" or "csv" => "documents",
    "png" or "jpg" or "jpeg" or "gif" or "webp" or "heic" or "svg" => "images",
    "mp3" or "wav" or "flac" or "m4a" => "audio",
    "mp4" or "mov" or "mkv" or "webm" => "video",
    "cs" or "js" or "py" or "c" or "json" or "xml" or "html" or "sh" => "code",
    _ => "other"
  };

  static JsonArray Totals(IEnumerable<(string Rel, FileInfo Info)> files, Func<(string Rel, FileInfo Info), string> key, string name) =>
    A(files.GroupBy(key).OrderByDescending(g => g.Sum(x => x.Info.Length)).Select(g => new JsonObject { [name] = g.Key, ["files"] = g.Count(), ["bytes"] = g.Sum(x => x.Info.Length) }));

  JsonObject VaultMap()
  {
    var all = Walk("").ToList();
    var files = Files().ToList();
    return new JsonObject
    {
      ["total_files"] = files.Count, ["total_folders"] = all.Count - files.Count, ["total_bytes"] = files.Sum(x => x.Info.Length),
      ["root_files"] = files.Count(x => !x.Rel.Contains('/')),
      ["top_folders"] = Totals(files.Where(x => x.Rel.Contains('/')), x => x.Rel.Split('/')[0], "path"),
      ["categories"] = Totals(files, x => Category(x.Info.Extension), "category"),
      ["generated_utc"] = Now
    };
  }

  // ---------- duplicates (grouped by size, then SHA-256) ----------

  JsonObject Duplicates(Call c, string sub)
  {
    switch (c.Method + " " + sub)
    {
      case "POST duplicates/scan":
        Scan? known = null;
        if (c.B("scan_id") is { Length: > 0 } id) lock (_gate) _scans.TryGetValue(id, out known);
        return Summary(known ?? RunScan(Rel(c.B("path"), true)), 0, 100);
      case "GET duplicates":
        return Summary(FindScan(c.Arg("scan_id")), int.TryParse(c.Arg("offset"), out var o) ? Math.Max(0, o) : 0,
          int.TryParse(c.Arg("limit"), out var l) && l > 0 ? Math.Min(l, 500) : 50);
      case "POST duplicates/remove": return RemoveDuplicates(c);
    }
    throw NotFound();
  }

  Scan FindScan(string? id)
  {
    lock (_gate) return _scans.TryGetValue(string.IsNullOrEmpty(id) ? _lastScan ?? "" : id!, out var s) ? s : throw NotFound("unknown scan");
  }

  Scan RunScan(string rel)
  {
    var scan = new Scan { Id = "scan_" + NewId(9), Path = rel };
    foreach (var bySize in Files(rel).Where(f => f.Info.Length > 0 && !InSystem(f.Rel)).GroupBy(f => f.Info.Length).Where(g => g.Count() > 1))
    foreach (var byHash in bySize.GroupBy(f => { scan.Hashed++; using var fs = f.Info.OpenRead(); return Sha256Hex(fs); }).Where(g => g.Count() > 1))
    {
      var paths = byHash.Select(f => f.Rel).OrderBy(p => p.Length).ThenBy(p => p, StringComparer.Ordinal).ToList();
      scan.Groups.Add(new JsonObject
      {
        ["key"] = byHash.Key, ["size"] = bySize.Key, ["wasted"] = bySize.Key * (paths.Count - 1),
        ["files"] = A(paths.Select((p, i) => new JsonObject { ["path"] = p, ["suggested_keep"] = i == 0 }))
      });
    }
    scan.Groups.Sort((a, b) => L(b, "wasted", 0).CompareTo(L(a, "wasted", 0)));
    lock (_gate) { _scans[scan.Id] = scan; _lastScan = scan.Id; }
    return scan;
  }

  static JsonObject Summary(Scan s, int offset, int limit) => new()
  {
    ["scan_id"] = s.Id, ["path"] = s.Path, ["done"] = true, ["busy"] = false, ["next_offset"] = null, ["total_groups"] = s.Groups.Count,
    ["to_hash"] = s.Hashed, ["hashed"] = s.Hashed,
    ["groups"] = A(s.Groups.Skip(offset).Take(limit).Select(g => g.DeepClone())),
    ["wasted_bytes"] = s.Groups.Sum(g => L(g, "wasted", 0)), ["duplicate_groups"] = s.Groups.Count,
    ["duplicate_files"] = s.Groups.Sum(g => ((JsonArray)g["files"]!).Count - 1)
  };

  JsonObject RemoveDuplicates(Call c)
  {
    Writable();
    var scan = FindScan(c.B("scan_id"));
    var word = c.B("confirm_word");
    if (word != null && word != "DELETE") throw new HttpError(400, "bad_confirm_word", "confirm_word must be \"DELETE\" to delete, or absent to move to the trash");
    bool delete = word == "DELETE";
    int removed = 0;
    foreach (var ch in (c.Body()["choices"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
    {
      var group = scan.Groups.FirstOrDefault(g => S(g, "key") == S(ch, "group_key")) ?? throw new HttpError(400, "bad_request", "unknown group_key");
      var files = (JsonArray)group["files"]!;
      var keep = S(ch, "keep_path");
      if (!files.Any(f => S(f, "path") == keep) || !File.Exists(Full(Rel(keep)))) throw new HttpError(400, "bad_request", "keep_path must be an existing file of the group");
      foreach (var rp in (ch["remove_paths"] as JsonArray ?? new JsonArray()).Select(x => x?.ToString()))
      {
        var member = files.FirstOrDefault(f => S(f, "path") == rp);
        if (rp == keep || member == null) throw new HttpError(400, "bad_request", "remove_paths must be other files of the group");
        var rel = Rel(rp);
        if (!File.Exists(Full(rel))) continue;
        if (delete) { var len = new FileInfo(Full(rel)).Length; File.Delete(Full(rel)); Emit("deleted", rel, len, DateTime.UtcNow); }
        else Move(rel, Stat("_SYSTEM/trash/" + rel) == null ? "_SYSTEM/trash/" + rel : $"_SYSTEM/trash/{DateTime.UtcNow:yyyyMMdd-HHmmss}-{NewId(4)}/{rel}");
        removed++;
        files.Remove(member);
      }
      if (files.Count < 2) scan.Groups.Remove(group); else group["wasted"] = L(group, "size", 0) * (files.Count - 1);
    }
    return new JsonObject
    {
      ["done"] = true, ["mode"] = delete ? "delete" : "trash", ["removed"] = removed, ["shared_removed"] = 0,
      ["message"] = delete ? $"Deleted {removed} duplicate file(s)." : $"Moved {removed} duplicate file(s) to _SYSTEM/trash."
    };
  }

  // ---------- nodes ----------

  JsonObject NodeOut(JsonObject n, Call c)
  {
    var o = Clone(n);
    long seen = L(n, "last_seen_unix", 0);
    o["is_online"] = Unix(DateTime.UtcNow) - seen < 120;
    o["is_current_pc"] = S(n, "owner_token") == c.Token;
    o["last_seen"] = Iso(DateTime.SpecifyKind(new DateTime(1970, 1, 1), DateTimeKind.Utc).AddSeconds(seen));
    o.Remove("owner_token");
    o.Remove("commands");
    return o;
  }

  JsonObject Nodes(Call c, string[] s)
  {
    var nodes = Arr("nodes");
    var node = s.Length > 1 && s[1] != "pairing-codes" ? Find(nodes, "id", s[1]) : null;
    var b = c.Method is "GET" or "DELETE" ? new JsonObject() : c.Body();
    JsonObject Saved(JsonObject r) { Save(); return r; }
    switch (c.Method, s.Length > 2 ? s[2] : s.Length > 1 ? s[1] : "")
    {
      case ("GET", ""): return new JsonObject { ["nodes"] = A(nodes.OfType<JsonObject>().Select(x => NodeOut(x, c))) };
      case ("POST", ""):
        var wanted = S(b, "id") ?? S(b, "node_id") ?? S(b, "machine_id");
        node = nodes.OfType<JsonObject>().FirstOrDefault(x => wanted != null && (S(x, "id") == wanted || S(x, "machine_id") == wanted));
        if (node == null)
        {
          nodes.Add(node = new JsonObject { ["id"] = "node_" + NewId(9), ["name"] = "Desktop", ["os"] = "windows", ["kind"] = "desktop", ["mount_status"] = "unknown", ["transfer_telemetry_json"] = null });
        }
        Merge(node, b);
        node["owner_token"] = c.Token;
        node["last_seen_unix"] = Unix(DateTime.UtcNow);
        return Saved(new JsonObject { ["id"] = S(node, "id"), ["node"] = NodeOut(node, c) });
      case ("POST", "pairing-codes"):
        const string abc = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var code = new string(RandomBytes(8).Select(x => abc[x % abc.Length]).ToArray());
        var p = new JsonObject { ["code"] = code, ["expires_at"] = Iso(DateTime.UtcNow.AddMinutes(10)), ["label"] = S(b, "label") };
        Arr("pairing_codes").Add(p.DeepClone());
        return Saved(p);
      case ("POST", "heartbeat"):
        Merge(node!, b);
        node!["last_seen_unix"] = Unix(DateTime.UtcNow);
        return Saved(new JsonObject { ["ok"] = true, ["id"] = s[1] });
      case ("PATCH", _) when s.Length == 2: Merge(node!, b); return Saved(NodeOut(node!, c));
      case ("DELETE", _) when s.Length == 2: nodes.Remove(node); return Saved(Clone(Ok));
      case ("POST", "commands"):
        if (string.IsNullOrEmpty(S(b, "command_type"))) throw new HttpError(400, "bad_request", "command_type is required");
        var cmd = new JsonObject { ["id"] = "cmd_" + NewId(9), ["command_type"] = S(b, "command_type"), ["payload"] = b["payload"]?.DeepClone(), ["status"] = "queued", ["created_utc"] = Now };
        (node!["commands"] as JsonArray ?? (JsonArray)(node["commands"] = new JsonArray())).Add(cmd);
        return Saved(Clone(cmd));
    }
    throw NotFound();
  }

  // ---------- brain ----------

  static string? TextOf(FileInfo f)
  {
    if (f.Length >= 1 << 20) return null;
    var b = File.ReadAllBytes(f.FullName);
    return Array.IndexOf(b, (byte)0, 0, Math.Min(b.Length, 8000)) >= 0 ? null : Encoding.UTF8.GetString(b);
  }

  /// <summary>The files a corpus or brain covers: its include_paths, or the whole vault.</summary>
  IEnumerable<(string Rel, FileInfo Info)> Scope(JsonNode? include)
  {
    var roots = (include as JsonArray)?.Select(n => n?.ToString()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => Rel(x, true)).ToList();
    var all = Files().Where(f => !InSystem(f.Rel));
    return roots is not { Count: > 0 } ? all : all.Where(f => roots.Any(r => r.Length == 0 || f.Rel == r || f.Rel.StartsWith(r + "/", StringComparison.Ordinal)));
  }

  JsonObject Query(Call c, JsonNode? include)
  {
    var q = c.B("query") ?? c.B("q") ?? "";
    var words = q.ToLowerInvariant().Split(q.Where(ch => !char.IsLetterOrDigit(ch)).Distinct().ToArray(), StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length > 1).Distinct().ToList();
    if (words.Count == 0) throw new HttpError(400, "bad_request", "query is required");
    var hits = new List<(string Rel, int Score, string Excerpt)>();
    foreach (var f in Scope(include))
    {
      int score = words.Count(w => f.Rel.ToLowerInvariant().Contains(w)) * 5;
      var text = TextOf(f.Info);
      string excerpt = "";
      if (text != null)
      {
        var low = text.ToLowerInvariant();
        score += words.Sum(w => Regex.Matches(low, Regex.Escape(w)).Count);
        int at = Math.Max(0, words.Select(w => low.IndexOf(w, StringComparison.Ordinal)).Where(i => i >= 0).DefaultIfEmpty(0).Min() - 60);
        excerpt = Regex.Replace(text.Substring(at, Math.Min(200, text.Length - at)), @"\s+", " ").Trim();
      }
      if (score > 0) hits.Add((f.Rel, score, excerpt));
    }
    var top = hits.OrderByDescending(h => h.Score).ThenBy(h => h.Rel, StringComparer.Ordinal).Take((int)Math.Max(1, L(c.Body(), "max_sources", 8))).ToList();
    var md = new StringBuilder(top.Count == 0 ? $"No files in the vault match \"{q}\"." : $"{hits.Count} file(s) match \"{q}\":\n\n");
    for (int i = 0; i < top.Count; i++) md.Append($"- [{i + 1}] `{top[i].Rel}`" + (top[i].Excerpt.Length > 0 ? " — " + top[i].Excerpt : "") + "\n");
    return new JsonObject
    {
      ["query"] = q, ["markdown"] = md.ToString(), ["advisor_rules"] = File.Exists(Full(AdvisorFile)) ? AdvisorRules() : null,
      ["sources"] = A(top.Select((h, i) => new JsonObject { ["path"] = h.Rel, ["citation"] = $"[{i + 1}]", ["excerpt"] = h.Excerpt, ["score"] = h.Score }))
    };
  }

  const string AdvisorFile = "_SYSTEM/advisor-rules.md";
  JsonObject AdvisorRules() => new() { ["path"] = AdvisorFile, ["text"] = File.Exists(Full(AdvisorFile)) ? File.ReadAllText(Full(AdvisorFile)) : "" };

  /// <summary>The folder rules, [{prefix, bucket, client_id?}].</summary>
  static JsonArray Rules(JsonObject brain) => brain["folder_rules"] as JsonArray ?? (JsonArray)(brain["folder_rules"] = new JsonArray());

  /// <summary>A bucket for each top folder that has files and no folder rule, from its commonest kind of file.</summary>
  JsonArray Suggestions(JsonObject brain)
  {
    var result = new JsonArray();
    var ruled = new HashSet<string>(Rules(brain).Select(r => S(r, "prefix") ?? ""), StringComparer.OrdinalIgnoreCase);
    foreach (var d in TopFolders().Where(d => !ruled.Contains(d.Rel)))
    {
      var files = Files(d.Rel).ToList();
      if (files.Count == 0) continue;
      var top = files.GroupBy(f => Category(f.Info.Extension)).OrderByDescending(g => g.Count()).First();
      var bucket = top.Key switch { "code" => "code", "audio" or "video" => "calls", _ => "knowledge" };
      result.Add(new JsonObject { ["prefix"] = d.Rel, ["bucket"] = bucket, ["file_count"] = files.Count, ["reason"] = $"{top.Count()} of {files.Count} files are {top.Key}" });
    }
    return result;
  }

  JsonObject Graph(Call c, JsonNode? include)
  {
    double minW = double.TryParse(c.Arg("min_edge_weight"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var mw) ? mw : 0;
    var files = Scope(include).Take(int.TryParse(c.Arg("max_nodes"), out var mx) && mx > 0 ? mx : 200).ToList();
    JsonArray nodes = new(), edges = new(), clusters = new();
    foreach (var g in files.GroupBy(f => Parent(f.Rel)))
    {
      string cid = "folder:" + g.Key, label = g.Key.Length == 0 ? "(vault root)" : g.Key;
      var list = g.ToList();
      clusters.Add(new JsonObject { ["id"] = cid, ["label"] = label, ["node_count"] = list.Count });
      nodes.Add(new JsonObject { ["id"] = cid, ["node_type"] = "folder", ["label"] = label, ["path"] = g.Key, ["cluster_id"] = cid, ["weight"] = list.Count, ["file_count"] = list.Count });
      for (int i = 0; i < list.Count; i++)
      {
        var cat = Category(list[i].Info.Extension);
        nodes.Add(new JsonObject { ["id"] = "file:" + list[i].Rel, ["node_type"] = "file", ["label"] = list[i].Info.Name, ["path"] = list[i].Rel, ["bucket"] = cat, ["cluster_id"] = cid, ["weight"] = 1, ["file_count"] = 1 });
        for (int j = i + 1; j < list.Count && edges.Count < 2000; j++)
        {
          var w = cat == Category(list[j].Info.Extension) ? 1.0m : 0.5m;
          if ((double)w >= minW) edges.Add(new JsonObject { ["src_id"] = "file:" + list[i].Rel, ["dst_id"] = "file:" + list[j].Rel, ["edge_type"] = "same_folder", ["weight"] = w, ["label"] = "same folder" });
        }
      }
    }
    return new JsonObject { ["ok"] = true, ["clusters"] = clusters, ["nodes"] = nodes, ["edges"] = edges, ["stats"] = new JsonObject { ["node_count"] = nodes.Count, ["edge_count"] = edges.Count, ["cluster_count"] = clusters.Count } };
  }

  JsonObject CorpusOut(JsonObject corpus)
  {
    var o = Clone(corpus);
    var files = Scope(corpus["include_paths"]).ToList();
    o["stats"] = new JsonObject { ["file_count"] = files.Count, ["passage_count"] = files.Count(f => TextOf(f.Info) != null), ["embedded_count"] = L(corpus, "embedded_count", 0) };
    return o;
  }

  JsonObject Brain(Call c, string[] s)
  {
    var brain = Obj("brain");
    JsonArray corpora = Arr("corpora"), links = Arr("media_links");
    var b = c.Method is "GET" or "DELETE" ? new JsonObject() : c.Body();
    JsonObject Saved(JsonObject r) { Save(); return r; }
    switch (c.Method + " " + string.Join("/", s.Skip(1)))
    {
      case "GET overview":
        var files = Scope(null).ToList();
        return new JsonObject
        {
          ["files"] = files.Count, ["folders"] = Walk("").Count(x => x.Info is DirectoryInfo && !InSystem(x.Rel)), ["bytes"] = files.Sum(f => f.Info.Length),
          ["categories"] = Totals(files, x => Category(x.Info.Extension), "category"),
          ["rules"] = new JsonObject { ["folder_rules"] = Rules(brain).DeepClone(), ["advisor_rules"] = AdvisorRules() },
          ["indexed_files"] = L(brain, "indexed_files", 0), ["indexed_utc"] = S(brain, "indexed_utc"), ["corpora"] = corpora.Count, ["media_links"] = links.Count
        };
      case "PUT rules":
        brain["folder_rules"] = b["folder_rules"] is JsonArray fr ? fr.DeepClone() : new JsonArray();
        return Saved(new JsonObject { ["ok"] = true, ["folder_rules"] = brain["folder_rules"]!.DeepClone() });
      case "GET advisor-rules": return AdvisorRules();
      case "PUT advisor-rules":
        Directory.CreateDirectory(Full("_SYSTEM"));
        bool had = File.Exists(Full(AdvisorFile));
        File.WriteAllText(Full(AdvisorFile), S(b, "text") ?? "");
        Emit(had ? "written" : "created", AdvisorFile, new FileInfo(Full(AdvisorFile)).Length, DateTime.UtcNow);
        return AdvisorRules();
      case "POST classify":
        var sug = b["suggestions"] as JsonArray ?? Suggestions(brain);
        bool apply = True(b, "apply");
        if (apply)
        {
          var rules = Rules(brain);
          foreach (var x in sug.OfType<JsonObject>())
            if (S(x, "prefix") is { } pre && S(x, "bucket") is { } bucket)
            {
              foreach (var old in rules.OfType<JsonObject>().Where(r => string.Equals(S(r, "prefix"), pre, StringComparison.OrdinalIgnoreCase)).ToList()) rules.Remove(old);
              rules.Add(new JsonObject { ["prefix"] = pre, ["bucket"] = bucket });
            }
          Save();
        }
        return new JsonObject { ["suggestions"] = sug.DeepClone(), ["used_llm"] = false, ["applied"] = apply ? sug.Count : 0 };
      case "GET graph": return Graph(c, null);
      case "GET corpora":
        return new JsonObject
        {
          ["corpora"] = A(corpora.OfType<JsonObject>().Select(CorpusOut)),
          ["starter_templates"] = c.Arg("include_starters") is "1" or "true"
            ? A(TopFolders().Select(x => new JsonObject { ["id"] = "starter:" + x.Rel, ["name"] = x.Rel, ["description"] = "Everything under " + x.Rel, ["include_paths"] = new JsonArray(x.Rel) }))
            : new JsonArray(),
          ["embedding_cap"] = 5000
        };
      case "POST corpora":
        if (string.IsNullOrWhiteSpace(S(b, "name"))) throw new HttpError(400, "bad_request", "name is required");
        var corpus = new JsonObject { ["id"] = "corpus_" + NewId(9), ["created_at"] = Now };
        Merge(corpus, b);
        corpus["updated_at"] = Now;
        corpora.Add(corpus);
        return Saved(new JsonObject { ["corpus"] = CorpusOut(corpus) });
      case "GET media-links": return new JsonObject { ["links"] = links.DeepClone(), ["unlinked_media_count"] = MediaSuggestions().Count };
      case "POST media-links": var link = NewLink(b); links.Add(link); return Saved(new JsonObject { ["link"] = link.DeepClone() });
      case "POST media-links/suggest": return new JsonObject { ["suggestions"] = MediaSuggestions() };
      case "POST media-links/approve":
        foreach (var x in (b["pairs"] as JsonArray ?? b["suggestions"] as JsonArray ?? b["links"] as JsonArray ?? MediaSuggestions()).OfType<JsonObject>().ToList()) links.Add(NewLink(x));
        return Saved(new JsonObject { ["ok"] = true, ["links"] = links.DeepClone() });
    }
    if (s.Length >= 2 && s[1] == "media-links" && c.Method == "DELETE")
    {
      // By id (in the path, query or body), or by the {media_path, transcript_path} pair in the body.
      var id = s.Length == 3 ? s[2] : c.Arg("id") ?? c.B("id");
      string? pair = id == null ? Rel(c.B("media_path")) + "|" + Rel(c.B("transcript_path")) : null;
      var gone = links.OfType<JsonObject>().Where(l => id != null ? S(l, "id") == id : S(l, "media_path") + "|" + S(l, "transcript_path") == pair).ToList();
      if (gone.Count == 0) throw NotFound("no such media link");
      foreach (var l in gone) links.Remove(l);
      return Saved(new JsonObject { ["ok"] = true, ["deleted"] = gone.Count });
    }
    if (s.Length >= 3 && s[1] == "corpora")
    {
      var corpus = Find(corpora, "id", s[2]);
      switch (c.Method + " " + (s.Length == 4 ? s[3] : ""))
      {
        case "GET ": return new JsonObject { ["corpus"] = CorpusOut(corpus) };
        case "PUT ":
        case "PATCH ": Merge(corpus, b); corpus["updated_at"] = Now; return Saved(new JsonObject { ["corpus"] = CorpusOut(corpus) });
        case "DELETE ": corpora.Remove(corpus); return Saved(new JsonObject { ["ok"] = true, ["deleted"] = s[2] });
        case "POST embed":
          // Passages are the corpus's text files; each run embeds up to max_passages more of them.
          long passages = Scope(corpus["include_paths"]).Count(f => TextOf(f.Info) != null), before = True(b, "reset") ? 0 : L(corpus, "embedded_count", 0);
          long after = Math.Min(Math.Min(passages, 5000), before + Math.Max(1, L(b, "max_passages", 200)));
          corpus["embedded_count"] = after;
          corpus["embedded_at"] = Now;
          return Saved(new JsonObject { ["ok"] = true, ["done"] = after >= passages, ["added_this_run"] = Math.Max(0, after - before), ["embedded_total"] = after,
            ["pending_passages"] = passages - after, ["capped"] = after < passages && after >= 5000, ["corpus"] = CorpusOut(corpus) });
        case "POST query": return Query(c, corpus["include_paths"]);
        case "GET graph": return Graph(c, corpus["include_paths"]);
      }
    }
    throw NotFound();
  }

  JsonObject NewLink(JsonObject b)
  {
    string? media = S(b, "media_path"), doc = S(b, "transcript_path") ?? S(b, "doc_path");
    if (media == null || doc == null || Stat(Rel(media)) == null || Stat(Rel(doc)) == null) throw new HttpError(400, "bad_request", "media_path and transcript_path must be existing vault paths");
    return new JsonObject { ["id"] = "link_" + NewId(9), ["media_path"] = Rel(media), ["transcript_path"] = Rel(doc), ["source"] = S(b, "source") ?? "suggested", ["status"] = "approved", ["created_utc"] = Now };
  }

  /// <summary>Pairs each image/audio/video file with the document of the same name (or the only document) in its folder.</summary>
  JsonArray MediaSuggestions()
  {
    var files = Scope(null).ToList();
    var linked = new HashSet<string>(Arr("media_links").Select(l => S(l, "media_path") + "|" + S(l, "transcript_path")));
    bool IsMedia(FileInfo f) => Category(f.Extension) is "images" or "audio" or "video";
    var result = new JsonArray();
    foreach (var media in files.Where(f => IsMedia(f.Info)))
    {
      var docs = files.Where(f => !IsMedia(f.Info) && Parent(f.Rel) == Parent(media.Rel)).ToList();
      var same = docs.FirstOrDefault(d => Path.GetFileNameWithoutExtension(d.Info.Name).Equals(Path.GetFileNameWithoutExtension(media.Info.Name), StringComparison.OrdinalIgnoreCase)).Rel;
      var pick = same ?? (docs.Count == 1 ? docs[0].Rel : null);
      if (pick != null && !linked.Contains(media.Rel + "|" + pick))
        result.Add(new JsonObject { ["media_path"] = media.Rel, ["transcript_path"] = pick, ["reason"] = same != null ? "same name" : "only document in the folder", ["confidence"] = same != null ? 0.9m : 0.5m });
    }
    return result;
  }

  // ---------- white-label brains ----------

  JsonObject Brains(Call c, string[] s)
  {
    var brains = Arr("brains");
    var brain = s.Length > 1 ? Find(brains, "slug", s[1]) : null;
    var clients = brain == null ? null : brain["clients"] as JsonArray ?? (JsonArray)(brain["clients"] = new JsonArray());
    var b = c.Method is "GET" or "DELETE" ? new JsonObject() : c.Body();
    JsonObject Saved(JsonObject r) { Save(); return r; }
    switch (c.Method, s.Length, s.Length > 2 ? s[2] : "", s.Length > 4 ? s[4] : "")
    {
      case ("GET", 1, _, _): return new JsonObject { ["brains"] = brains.DeepClone() };
      case ("POST", 1, _, _):
        var name = S(b, "name") ?? S(b, "brand_name");
        if (string.IsNullOrWhiteSpace(name)) throw new HttpError(400, "bad_request", "name is required");
        var slug = S(b, "slug") ?? Regex.Replace(name!.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        if (brains.OfType<JsonObject>().Any(x => S(x, "slug") == slug)) throw new HttpError(409, "conflict", "a brain with that slug exists");
        brain = new JsonObject { ["created_utc"] = Now };
        Merge(brain, b);
        brain["slug"] = slug;
        brain["clients"] = new JsonArray();
        brains.Add(brain);
        return Saved(new JsonObject { ["brain"] = brain.DeepClone() });
      case ("PATCH", 2, _, _): Merge(brain!, b); brain!["slug"] = s[1]; return Saved(new JsonObject { ["brain"] = brain.DeepClone() });
      case ("DELETE", 2, _, _): brains.Remove(brain); return Saved(Clone(Ok));
      case ("POST", 3, "query", _): return Query(c, brain!["library_paths"] ?? brain["include_paths"]);
      case ("POST", 3, "clients", _):
        var client = new JsonObject { ["id"] = "client_" + NewId(9), ["name"] = S(b, "name") ?? "Client", ["keys"] = new JsonArray(), ["created_utc"] = Now };
        clients!.Add(client);
        return Saved(new JsonObject { ["client"] = client.DeepClone() });
      case ("DELETE", 4, "clients", _): clients!.Remove(Find(clients, "id", s[3])); return Saved(Clone(Ok));
      case ("POST", 5, "clients", "keys"):
        var key = "sdk_" + NewId(24);
        var rec = new JsonObject { ["id"] = "key_" + NewId(6), ["key_prefix"] = key.Substring(0, 10), ["created_utc"] = Now };
        ((JsonArray)Find(clients!, "id", s[3])["keys"]!).Add(rec);
        var shown = Clone(rec);
        shown["key"] = key;
        return Saved(shown);
    }
    throw NotFound();
  }

  // ---------- connected clouds: each connection is a folder under .clouds/<id>; item ids are paths in it ----------

  string CloudRoot(string conn) => Path.Combine(DataFolder, ".clouds", conn);

  JsonObject CloudItem(string root, FileSystemInfo fi)
  {
    var id = fi.FullName.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
    return new JsonObject { ["id"] = id, ["name"] = fi.Name, ["kind"] = fi is DirectoryInfo ? "folder" : "file", ["size_bytes"] = fi is FileInfo f ? f.Length : 0, ["modified_utc"] = Iso(fi.LastWriteTimeUtc), ["mime_type"] = Mime(fi) };
  }

  IEnumerable<FileSystemInfo> CloudWalk(DirectoryInfo d, int depth = int.MaxValue) =>
    d.EnumerateFileSystemInfos().Where(x => x.Name != ".trash").OrderBy(x => x.Name, StringComparer.Ordinal)
      .SelectMany(x => x is DirectoryInfo sub && depth > 1 ? new[] { x }.Concat(CloudWalk(sub, depth - 1)) : new[] { x });

  /// <summary>The browser step of a provider sign-in: the pending start becomes a connection.</summary>
  JsonNode CloudConsent(Call c)
  {
    lock (_gate)
    {
      if (Obj("cloud_oauth")[c.Arg("state") ?? ""] is not JsonObject pending) throw NotFound("unknown or expired cloud sign-in");
      Obj("cloud_oauth").Remove(c.Arg("state")!);
      var conn = new JsonObject { ["id"] = "conn_" + NewId(9), ["provider"] = S(pending, "provider"), ["external_email"] = S(pending, "email"), ["workspace_name"] = S(pending, "provider"), ["status"] = "active", ["created_utc"] = Now };
      Arr("cloud_connections").Add(conn);
      Directory.CreateDirectory(CloudRoot(S(conn, "id")!));
      Save();
      return new JsonObject { ["ok"] = true, ["connection"] = conn.DeepClone() };
    }
  }

  JsonObject Clouds(Call c, string[] s)
  {
    switch (c.Method + " " + string.Join("/", s.Skip(1)))
    {
      case "GET providers":
        return new JsonObject { ["providers"] = A(new[] { "google_drive:Google Drive", "dropbox:Dropbox", "notion:Notion", "onedrive:OneDrive" }
          .Select(p => new JsonObject { ["id"] = p.Split(':')[0], ["name"] = p.Split(':')[1], ["configured"] = true })) };
      case "GET connections": return new JsonObject { ["connections"] = Arr("cloud_connections").DeepClone() };
    }
    if (c.Method == "POST" && s.Length == 4 && s[2] == "oauth" && s[3] == "start")
    {
      var state = NewId();
      lock (_gate) { Obj("cloud_oauth")[state] = new JsonObject { ["provider"] = s[1], ["email"] = c.Email, ["source"] = c.B("source") }; Save(); }
      // The consent address is https (the clients open no other); here its page is served over http.
      return new JsonObject { ["auth_url"] = "https://" + new Uri(BaseUrl).Authority + "/clouds/oauth?state=" + Uri.EscapeDataString(state), ["provider"] = s[1] };
    }
    if (s.Length < 3 || s[1] != "connections") throw NotFound();
    var conn = Find(Arr("cloud_connections"), "id", s[2]);
    var root = CloudRoot(s[2]);
    Directory.CreateDirectory(root);
    var b = c.Method is "GET" or "DELETE" ? new JsonObject() : c.Body();
    string At(string? id) => id is null or "" or "root" ? root : Path.Combine(root, Rel(id).Replace('/', Path.DirectorySeparatorChar));
    FileSystemInfo Item(string? id) { var p = At(id); return File.Exists(p) ? new FileInfo(p) : Directory.Exists(p) ? new DirectoryInfo(p) : throw NotFound("no such cloud item"); }
    string Free(string dir, string name) { Directory.CreateDirectory(dir); return Path.Combine(dir, Path.GetFileName(name.Replace('\\', '/').TrimEnd('/'))); }
    JsonObject Done(FileSystemInfo fi) { fi.Refresh(); return new JsonObject { ["ok"] = true, ["item"] = CloudItem(root, fi) }; }
    int Cap(int d) => int.TryParse(c.Arg("limit"), out var n) && n > 0 ? n : d;
    switch (c.Method + " " + (s.Length > 3 ? s[3] : ""))
    {
      case "DELETE ":
        lock (_gate) { Arr("cloud_connections").Remove(conn); Save(); }
        Directory.Delete(root, true);
        return Clone(Ok);
      case "GET list":
        var dir = (DirectoryInfo)Item(c.Arg("folder_id"));
        return new JsonObject { ["folder_id"] = c.Arg("folder_id") ?? "root", ["items"] = A(CloudWalk(dir, 1).Take(Cap(100)).Select(x => CloudItem(root, x))) };
      case "GET search":
        var q = (c.Arg("q") ?? "").ToLowerInvariant();
        return new JsonObject { ["query"] = q, ["items"] = A(CloudWalk(new DirectoryInfo(root)).Where(x => x.Name.ToLowerInvariant().Contains(q)).Take(Cap(50)).Select(x => CloudItem(root, x))) };
      case "POST scan":
        var all = CloudWalk((DirectoryInfo)Item(S(b, "folder_id")), (int)L(b, "max_depth", 4)).Take((int)L(b, "max_items", 500)).ToList();
        var files = all.OfType<FileInfo>().ToList();
        return new JsonObject
        {
          ["folder_id"] = S(b, "folder_id") ?? "root", ["total_items"] = all.Count, ["folders"] = all.Count - files.Count, ["files"] = files.Count, ["total_bytes"] = files.Sum(f => f.Length),
          ["largest"] = A(files.OrderByDescending(f => f.Length).Take(10).Select(f => CloudItem(root, f)))
        };
      case "GET read":
        var doc = (FileInfo)Item(c.Arg("item_id"));
        var text = File.ReadAllText(doc.FullName);
        return new JsonObject { ["item"] = CloudItem(root, doc), ["content"] = text.Length > 200_000 ? text.Substring(0, 200_000) : text, ["truncated"] = text.Length > 200_000 };
      case "POST write":
        var target = S(b, "mode") == "update" ? Item(S(b, "item_id")).FullName : Free(At(S(b, "parent_id")), S(b, "name") ?? "Untitled.md");
        File.WriteAllText(target, S(b, "content") ?? "");
        return Done(new FileInfo(target));
      case "POST folder":
        return Done(Directory.CreateDirectory(Free(At(S(b, "parent_id")), S(b, "name") ?? throw new HttpError(400, "bad_request", "name is required"))));
      case "POST rename":
      case "POST move":
        var src = Item(S(b, "item_id"));
        var to = Free(s[3] == "rename" ? Path.GetDirectoryName(src.FullName)! : At(S(b, "destination_folder_id")), s[3] == "rename" ? S(b, "new_name") ?? "" : src.Name);
        if (File.Exists(to) || Directory.Exists(to)) throw new HttpError(409, "conflict", "an item has that name");
        if (src is FileInfo sf) { if (True(b, "copy_and_archive")) sf.CopyTo(to); else sf.MoveTo(to); return Done(new FileInfo(to)); }
        ((DirectoryInfo)src).MoveTo(to);
        return Done(new DirectoryInfo(to));
      case "POST delete":
        var gone = Item(S(b, "item_id"));
        if (True(b, "permanent")) { if (gone is DirectoryInfo gd) gd.Delete(true); else gone.Delete(); }
        else { var bin = Free(Path.Combine(root, ".trash"), NewId(6) + "-" + gone.Name); if (gone is FileInfo gf) gf.MoveTo(bin); else ((DirectoryInfo)gone).MoveTo(bin); }
        return new JsonObject { ["ok"] = true, ["deleted"] = S(b, "item_id"), ["permanent"] = True(b, "permanent") };
      case "POST import":
        Writable();
        var from = Item(S(b, "item_id"));
        var dest = Rel(S(b, "target_path"), allowRoot: true);
        var imported = new JsonArray();
        foreach (var f in from is FileInfo one ? new[] { one } : CloudWalk((DirectoryInfo)from).OfType<FileInfo>())
        {
          var rel = (dest.Length == 0 ? "" : dest + "/") + (from is FileInfo ? f.Name : from.Name + "/" + f.FullName.Substring(from.FullName.Length + 1).Replace(Path.DirectorySeparatorChar, '/'));
          Directory.CreateDirectory(Path.GetDirectoryName(Full(rel))!);
          bool existed = File.Exists(Full(rel));
          f.CopyTo(Full(rel), true);
          Emit(existed ? "written" : "created", rel, f.Length, DateTime.UtcNow);
          imported.Add(JsonValue.Create(rel));
        }
        return new JsonObject { ["ok"] = true, ["imported"] = imported };
      case "POST export":
        var vf = Stat(Rel(S(b, "source_path"))) as FileInfo ?? throw NotFound("no such vault file");
        var copy = Free(At(S(b, "parent_id")), S(b, "name") ?? vf.Name);
        vf.CopyTo(copy, true);
        return Done(new FileInfo(copy));
    }
    throw NotFound();
  }

  // ---------- MCP: JSON-RPC 2.0 over HTTP ----------

  void Mcp(Call c)
  {
    var b = c.Body();
    var method = S(b, "method") ?? "";
    var session = c.Ctx.Request.Headers["Mcp-Session-Id"] ?? (method == "initialize" ? "mcp_" + NewId(12) : null);
    if (session != null) c.Ctx.Response.AddHeader("Mcp-Session-Id", session);
    if (b["id"] == null) { Send(c.Ctx, 202, null); return; }
    var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = b["id"]!.DeepClone() };
    var p = b["params"] as JsonObject ?? new JsonObject();
    JsonObject Tool(string name, string desc, string props, string required) => new()
    {
      ["name"] = name, ["description"] = desc,
      ["inputSchema"] = new JsonObject
      {
        ["type"] = "object",
        ["properties"] = new JsonObject(props.Split(',').Select(x => new KeyValuePair<string, JsonNode?>(x, new JsonObject { ["type"] = "string" }))),
        ["required"] = A(required.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => JsonValue.Create(x)))
      }
    };
    switch (method)
    {
      case "initialize":
        reply["result"] = new JsonObject
        {
          ["protocolVersion"] = S(p, "protocolVersion") ?? "2025-03-26", ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
          ["serverInfo"] = new JsonObject { ["name"] = "solvidor-vault", ["version"] = "1.0.0" }
        };
        break;
      case "tools/list":
        reply["result"] = new JsonObject
        {
          ["tools"] = new JsonArray(
            Tool("list_files", "List the vault's folders and files (recursive) under an optional folder.", "path", ""),
            Tool("search_files", "Find vault files and folders whose name contains the query.", "query,path", "query"),
            Tool("read_file", "Read a text file from the vault.", "path", "path"))
        };
        break;
      case "tools/call":
        string text; bool err = false;
        try { text = McpTool(S(p, "name") ?? "", p["arguments"] as JsonObject ?? new JsonObject()); }
        catch (HttpError e) { text = e.Message; err = true; }
        reply["result"] = new JsonObject { ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }), ["isError"] = err };
        break;
      default: reply["error"] = new JsonObject { ["code"] = -32601, ["message"] = "Method not found: " + method }; break;
    }
    Send(c.Ctx, 200, reply);
  }

  string McpTool(string name, JsonObject args)
  {
    string Lines(IEnumerable<(string Rel, FileSystemInfo Info)> xs, string none)
    {
      var l = xs.Take(1000).Select(x => x.Info is FileInfo f ? $"{x.Rel}\t{f.Length}" : x.Rel + "/").ToList();
      return l.Count == 0 ? none : string.Join("\n", l);
    }
    var rel = Rel(S(args, "path"), name != "read_file");
    switch (name)
    {
      case "list_files":
        if (!Directory.Exists(Full(rel))) throw NotFound("no such folder: " + rel);
        return Lines(Walk(rel), "(empty)");
      case "search_files":
        var q = S(args, "query") ?? "";
        if (q.Length == 0) throw new HttpError(400, "bad_request", "query is required");
        return Lines(Walk(rel).Where(x => x.Info.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0), $"No files match \"{q}\".");
      case "read_file":
        var fi = new FileInfo(Full(rel));
        if (!fi.Exists) throw NotFound("no such file: " + rel);
        return TextOf(fi) ?? $"({rel} is a binary or large file of {fi.Length} bytes)";
    }
    throw new HttpError(400, "bad_request", "unknown tool: " + name);
  }
}
