/*
 * Builds request paths for a brain graph endpoint and turns its JSON response into a typed
 * payload. It can also write that payload back out as normalized JSON for a page. Parse is
 * tolerant: empty, malformed or non-object input yields null, and individual entries without ids,
 * with repeated ids, or with edges pointing outside the node set are dropped. Missing fields get
 * defaults. ToPageJson writes the same snake_case names Parse reads, so parsing and then writing
 * yields a cleaned document. The Str and Num helpers accept either JSON numbers or strings.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace SolviDor.Core.Studio;

public sealed class BrainGraphCluster
{
    public string Id { get; set; }
    public string Label { get; set; }
    public int NodeCount { get; set; }
}

public sealed class BrainGraphEdge
{
    public string SrcId { get; set; }
    public string DstId { get; set; }
    public string EdgeType { get; set; }
    public double Weight { get; set; }
    public string Label { get; set; }
}

public sealed class BrainGraphPayload
{
    public bool Ok { get; set; } = true;
    public string? Scope { get; set; }
    public string? CorpusId { get; set; }
    public List<BrainGraphCluster> Clusters { get; } = new();
    public List<BrainGraphNode> Nodes { get; } = new();
    public List<BrainGraphEdge> Edges { get; } = new();
    public string? Error { get; set; }
    public int? StatsNodeCount { get; set; }
    public int? StatsEdgeCount { get; set; }
    public string? RebuiltAt { get; set; }
}

public static class BrainGraphLogic
{
    /// <summary>
    /// Default cap sent as max_nodes when the caller gives none.
    /// </summary>
    public const int DefaultMaxNodes = 140;

    /// <summary>
    /// For example, corpusId " my docs " with defaults gives
    /// "v1/brain/corpora/my%20docs/graph?max_nodes=140&amp;min_edge_weight=1"; a blank corpus id
    /// targets "v1/brain/graph", and maxNodes of 0 or less is sent as 1.
    /// </summary>
    public static string BuildGraphPath(string? corpusId, bool rebuild, int maxNodes = DefaultMaxNodes, double minEdgeWeight = 1.0)
    {
        var cid = (corpusId ?? "").Trim();
        var sb = new StringBuilder();
        sb.Append(cid.Length > 0
            ? "v1/brain/corpora/" + Uri.EscapeDataString(cid) + "/graph"
            : "v1/brain/graph");
        sb.Append("?max_nodes=").Append(Math.Max(1, maxNodes).ToString(CultureInfo.InvariantCulture));
        // Invariant culture keeps '.' as the decimal point, and "0.###" rounds to three places and
        // drops trailing zeros, e.g. 1.23456 gives "1.235" and 1.0 gives "1".
        sb.Append("&min_edge_weight=").Append(minEdgeWeight.ToString("0.###", CultureInfo.InvariantCulture));
        if (rebuild) sb.Append("&rebuild=1");
        return sb.ToString();
    }

    public static BrainGraphPayload? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A root array or scalar is treated like unreadable input.
            if (root.ValueKind != JsonValueKind.Object) return null;

            var payload = new BrainGraphPayload
            {
                Ok = !root.TryGetProperty("ok", out var okEl) || okEl.ValueKind != JsonValueKind.False,
                Scope = Str(root, "scope"),
                CorpusId = Str(root, "corpus_id"),
                Error = Str(root, "message") ?? Str(root, "error")
            };

            // When "error" is an object, Str on it returned null above, so its message or code
            // replaces the top-level "message"; the earlier value is kept only if both are absent.
            if (root.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.Object)
                payload.Error = Str(errEl, "message") ?? Str(errEl, "code") ?? payload.Error;

            var clusterIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var c in Items(root, "clusters"))
            {
                var id = Str(c, "id");
                // Clusters without an id are skipped, and for a repeated id the first entry wins.
                if (string.IsNullOrEmpty(id) || !clusterIds.Add(id)) continue;
                payload.Clusters.Add(new BrainGraphCluster
                {
                    Id = id,
                    Label = Str(c, "label") ?? id,
                    NodeCount = (int)Num(c, "node_count", 0)
                });
            }

            // The accepted node ids are kept so edges can be checked against them, which is why
            // nodes must be parsed before edges.
            var nodeIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var n in Items(root, "nodes"))
            {
                var id = Str(n, "id");
                if (string.IsNullOrEmpty(id) || !nodeIds.Add(id)) continue;
                payload.Nodes.Add(new BrainGraphNode
                {
                    Id = id,
                    NodeType = Str(n, "node_type") ?? "file",
                    Label = Str(n, "label") ?? id,
                    Path = Str(n, "path"),
                    Bucket = Str(n, "bucket"),
                    ClusterId = Str(n, "cluster_id"),
                    Weight = Num(n, "weight", 1),
                    FileCount = (int)Num(n, "file_count", 0)
                });
            }

            foreach (var e in Items(root, "edges"))
            {
                var src = Str(e, "src_id");
                var dst = Str(e, "dst_id");
                // Self-loops and edges missing either endpoint are skipped; duplicate edges are
                // not collapsed.
                if (string.IsNullOrEmpty(src) || string.IsNullOrEmpty(dst) || src == dst) continue;
                // An edge to a node that was absent, lacked an id or was dropped as a duplicate is
                // discarded, so every kept edge joins two kept nodes.
                if (!nodeIds.Contains(src) || !nodeIds.Contains(dst)) continue;
                payload.Edges.Add(new BrainGraphEdge
                {
                    SrcId = src,
                    DstId = dst,
                    EdgeType = Str(e, "edge_type") ?? "reference",
                    Weight = Num(e, "weight", 1),
                    Label = Str(e, "label") ?? ""
                });
            }

            // Stats are the server's own counts and stay separate from the list sizes; only JSON
            // numbers are read here, truncated to int, and string counts are ignored.
            if (root.TryGetProperty("stats", out var stats) && stats.ValueKind == JsonValueKind.Object)
            {
                if (stats.TryGetProperty("node_count", out var nc) && nc.ValueKind == JsonValueKind.Number)
                    payload.StatsNodeCount = (int)nc.GetDouble();
                if (stats.TryGetProperty("edge_count", out var ec) && ec.ValueKind == JsonValueKind.Number)
                    payload.StatsEdgeCount = (int)ec.GetDouble();
                payload.RebuiltAt = Str(stats, "rebuilt_at");
            }

            return payload;
        }
        catch (JsonException)
        {
            // Any JSON syntax error anywhere yields null rather than a partial payload.
            return null;
        }
    }

    /// <summary>
    /// Optional strings are omitted when null; stats counts fall back to the actual node and edge
    /// list sizes when the server sent none.
    /// </summary>
    public static string? ToPageJson(BrainGraphPayload? p)
    {
        if (p is null) return null;
        using var ms = new MemoryStream();
        // The writer lives in an inner block so disposing it flushes its buffered output into the
        // stream before ms.ToArray reads the bytes.
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteBoolean("ok", p.Ok);
            if (p.Scope is not null) w.WriteString("scope", p.Scope);
            if (p.CorpusId is not null) w.WriteString("corpus_id", p.CorpusId);
            w.WriteStartArray("clusters");
            foreach (var c in p.Clusters)
            {
                w.WriteStartObject();
                w.WriteString("id", c.Id);
                w.WriteString("label", c.Label);
                w.WriteNumber("node_count", c.NodeCount);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteStartArray("nodes");
            foreach (var n in p.Nodes)
            {
                w.WriteStartObject();
                w.WriteString("id", n.Id);
                w.WriteString("node_type", n.NodeType);
                w.WriteString("label", n.Label);
                if (n.Path is not null) w.WriteString("path", n.Path);
                if (n.Bucket is not null) w.WriteString("bucket", n.Bucket);
                if (n.ClusterId is not null) w.WriteString("cluster_id", n.ClusterId);
                w.WriteNumber("weight", n.Weight);
                w.WriteNumber("file_count", n.FileCount);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteStartArray("edges");
            foreach (var e in p.Edges)
            {
                w.WriteStartObject();
                w.WriteString("src_id", e.SrcId);
                w.WriteString("dst_id", e.DstId);
                w.WriteString("edge_type", e.EdgeType);
                w.WriteNumber("weight", e.Weight);
                w.WriteString("label", e.Label);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteStartObject("stats");
            w.WriteNumber("node_count", p.StatsNodeCount ?? p.Nodes.Count);
            w.WriteNumber("edge_count", p.StatsEdgeCount ?? p.Edges.Count);
            if (p.RebuiltAt is not null) w.WriteString("rebuilt_at", p.RebuiltAt);
            w.WriteEndObject();
            w.WriteEndObject();
        }

        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Only object elements are yielded; a missing or non-array property yields nothing, so absent
    /// lists parse as empty collections.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement obj, string name)
    {
        if (obj.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in arr.EnumerateArray())
            {
                if (el.ValueKind == JsonValueKind.Object)
                    yield return el;
            }
        }
    }

    private static string? Str(JsonElement obj, string name)
    {
        // Numbers are returned as their raw JSON text, e.g. id 42 gives "42" and 1.50 stays
        // "1.50"; booleans, null, arrays and objects give null.
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var p)) return null;
        if (p.ValueKind == JsonValueKind.String) return p.GetString();
        if (p.ValueKind == JsonValueKind.Number) return p.GetRawText();
        return null;
    }

    /// <summary>
    /// A numeric string such as "2.5" is accepted as well as a number. The NaN and Infinity checks
    /// matter because invariant parsing with NumberStyles.Float accepts strings like "NaN"; such
    /// values, like missing or unparsable ones, return the fallback.
    /// </summary>
    private static double Num(JsonElement obj, string name, double fallback)
    {
        if (!obj.TryGetProperty(name, out var p)) return fallback;
        if (p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out var d) && !double.IsNaN(d) && !double.IsInfinity(d))
            return d;
        if (p.ValueKind == JsonValueKind.String && double.TryParse(p.GetString(), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && !double.IsNaN(parsed) && !double.IsInfinity(parsed))
            return parsed;
        return fallback;
    }
}
