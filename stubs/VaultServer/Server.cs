// Stands in for the SolviDor API server: a small HTTP server on 127.0.0.1 over one data folder (the vault),
// doing the real work behind every endpoint the code calls (the README says what it serves).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace VaultServer;

internal static class Program
{
  static int Main(string[] args)
  {
    int port = 0; string data = ".";
    for (int i = 0; i + 1 < args.Length; i++)
    {
      if (args[i] == "--port") port = int.Parse(args[++i]);
      else if (args[i] == "--data") data = args[++i];
    }
    var server = Server.Start(data, port);
    Console.Out.WriteLine("listening " + server.BaseUrl);
    Console.Out.Flush();
    Console.CancelKeyPress += (_, _) => { server.Dispose(); Environment.Exit(0); };
    Thread.Sleep(Timeout.Infinite);
    return 0;
  }
}

internal sealed class HttpError(int status, string error, string? message = null) : Exception(message ?? error)
{
  public int Status { get; } = status;
  public string Error { get; } = error;
}

/// <summary>One request: its method, path, query and lazily read JSON body.</summary>
internal sealed class Call
{
  public readonly HttpListenerContext Ctx;
  public readonly string Method, Path;
  public readonly string[] Seg;
  public readonly Dictionary<string, string> Q = new(StringComparer.Ordinal);
  public string? Token, Email;
  JsonObject? _body;

  public Call(HttpListenerContext ctx)
  {
    Ctx = ctx;
    Method = ctx.Request.HttpMethod.ToUpperInvariant();
    var raw = ctx.Request.Url!.AbsolutePath;
    Path = raw.Length > 1 ? raw.TrimEnd('/') : raw;
    Seg = Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
    foreach (var kv in ctx.Request.Url.Query.TrimStart('?').Split('&'))
    {
      if (kv.Length == 0) continue;
      int eq = kv.IndexOf('=');
      string k = eq < 0 ? kv : kv.Substring(0, eq), v = eq < 0 ? "" : kv.Substring(eq + 1);
      Q[Uri.UnescapeDataString(k.Replace('+', ' '))] = Uri.UnescapeDataString(v.Replace('+', ' '));
    }
  }

  public string? Arg(string k) => Q.TryGetValue(k, out var v) ? v : null;

  public JsonObject Body()
  {
    if (_body != null) return _body;
    string text;
    using (var r = new StreamReader(Ctx.Request.InputStream, Encoding.UTF8)) text = r.ReadToEnd();
    if (string.IsNullOrWhiteSpace(text)) return _body = new JsonObject();
    try { return _body = JsonNode.Parse(text) as JsonObject ?? throw new HttpError(400, "bad_request", "a JSON object is expected"); }
    catch (JsonException) { throw new HttpError(400, "bad_request", "the body is not valid JSON"); }
  }

  public string? B(string k) => Server.S(Body(), k);
}

public sealed partial class Server : IDisposable
{
  HttpListener _http = new();
  readonly object _gate = new();
  readonly CancellationTokenSource _stop = new();
  readonly JsonObject _state;
  readonly List<JsonObject> _events = new();
  readonly List<BlockingCollection<string>> _subs = new();
  readonly Dictionary<string, List<JsonObject>> _cursors = new();
  static readonly JsonSerializerOptions Jso = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
  const long GiB = 1L << 30;
  const string DefaultEmail = "user@solvidor.test";

  public string BaseUrl { get; private set; } = "";
  public string DataFolder { get; }
  string StateDir => Path.Combine(DataFolder, ".server");
  string StateFile => Path.Combine(StateDir, "state.json");
  string ReleaseDir => Path.Combine(DataFolder, ".releases");

  Server(string dataFolder)
  {
    DataFolder = Path.GetFullPath(dataFolder).TrimEnd(Path.DirectorySeparatorChar);
    Directory.CreateDirectory(StateDir);
    JsonObject? st = null;
    try { if (File.Exists(StateFile)) st = JsonNode.Parse(File.ReadAllText(StateFile)) as JsonObject; } catch (JsonException) { }
    _state = st ?? new JsonObject();
    if (Obj("plan")["plan_status"] == null) { Obj("plan")["plan_status"] = "none"; Obj("plan")["plan_name"] = null; }
  }

  public static Server Start(string dataFolder, int port = 0)
  {
    var s = new Server(dataFolder);
    for (int attempt = 0; ; attempt++)
    {
      int p = port != 0 ? port : FreePort();
      var l = new HttpListener();
      l.Prefixes.Add($"http://127.0.0.1:{p}/");
      try { l.Start(); s._http = l; s.BaseUrl = $"http://127.0.0.1:{p}"; break; }
      catch (HttpListenerException) when (port == 0 && attempt < 8) { try { l.Close(); } catch { } }
    }
    new Thread(s.Loop) { IsBackground = true, Name = "VaultServer" }.Start();
    new Thread(s.Announce) { IsBackground = true, Name = "VaultServer feed" }.Start();
    return s;
  }

  static int FreePort()
  {
    var t = new TcpListener(IPAddress.Loopback, 0);
    t.Start();
    int p = ((IPEndPoint)t.LocalEndpoint).Port;
    t.Stop();
    return p;
  }

  public void Dispose()
  {
    if (_stop.IsCancellationRequested) return;
    _stop.Cancel();
    _feed.CompleteAdding();
    lock (_gate) foreach (var q in _subs) q.CompleteAdding();
    try { _http.Stop(); _http.Close(); } catch { }
  }

  void Loop()
  {
    while (!_stop.IsCancellationRequested && _http.IsListening)
    {
      HttpListenerContext ctx;
      try { ctx = _http.GetContext(); } catch { continue; }
      new Thread(() => Handle(ctx)) { IsBackground = true }.Start();
    }
  }

  /// <summary>The changes a request made (each request has a thread of its own).</summary>
  [ThreadStatic] static List<Action>? _unannounced;
  /// <summary>
  /// Changes go to the event stream and the activity feed in order, half a second after the answer
  /// to the request that made them, as a feed that follows the store's writes.
  /// </summary>
  readonly BlockingCollection<(DateTime Due, Action Announce)> _feed = new();
  const int FeedDelayMs = 500;

  void Announce()
  {
    foreach (var (due, announce) in _feed.GetConsumingEnumerable())
    {
      var wait = due - DateTime.UtcNow;
      if (wait > TimeSpan.Zero) Thread.Sleep(wait);
      announce();
    }
  }

  void Handle(HttpListenerContext ctx)
  {
    Call? c = null;
    var changes = _unannounced = new List<Action>();
    try { c = new Call(ctx); if (Route(c) is { } body) Send(ctx, 200, body); }
    catch (HttpError e) { TrySend(ctx, e.Status, new JsonObject { ["error"] = e.Error, ["message"] = e.Message }); }
    catch (Exception e) { TrySend(ctx, 500, new JsonObject { ["error"] = "server_error", ["message"] = e.Message }); }
    finally { try { ctx.Response.Close(); } catch { } }
    _unannounced = null;
    try { foreach (var announce in changes) _feed.Add((DateTime.UtcNow.AddMilliseconds(FeedDelayMs), announce)); }
    catch (InvalidOperationException) { /* the server has stopped */ }
  }

  static void TrySend(HttpListenerContext ctx, int status, JsonNode body) { try { Send(ctx, status, body); } catch { } }

  static void Send(HttpListenerContext ctx, int status, JsonNode? body)
  {
    var r = ctx.Response;
    r.StatusCode = status;
    var b = body == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(body.ToJsonString(Jso));
    if (body != null) r.ContentType = "application/json; charset=utf-8";
    r.ContentLength64 = b.Length;
    if (b.Length > 0) r.OutputStream.Write(b, 0, b.Length);
  }

  static HttpError NotFound(string what = "not found") => new(404, "not_found", what);
  static readonly JsonObject Ok = new() { ["ok"] = true };

  /// <summary>Answers one request: the JSON to send with 200, or null when the handler wrote the response itself.</summary>
  JsonNode? Route(Call c)
  {
    string p = c.Path, m = c.Method;
    bool Under(string prefix) => p.StartsWith(prefix, StringComparison.Ordinal);
    if (Under("/test/")) return TestRoute(c);
    if (Under("/download/") && c.Seg.Length == 2 && !c.Seg[1].Contains('/') && !c.Seg[1].Contains('\\') && !c.Seg[1].StartsWith("."))
      return ServeFile(c, Path.Combine(ReleaseDir, c.Seg[1]));
    if (p == "/v1/releases/latest") return Feed(c);
    if (p == "/v1/auth/handoff/start" && m == "POST") return HandoffStart(c);
    if (p == "/v1/auth/handoff/exchange" && m == "POST") return HandoffExchange(c);
    if (p == "/auth/google") return HandoffBrowser(c);
    if (p == "/clouds/oauth") return CloudConsent(c);
    if (Under("/v1/license/")) throw new HttpError(403, "licence keys are not available");
    Authenticate(c);
    if (Under("/v1/me/") || p == "/api/v1/usage") return Me(c);
    if (!Paid) throw new HttpError(402, "plan_required", "A paid plan is required.");
    if (Under("/api/v1/")) return Vault(c);
    if (p == "/mcp" && m == "POST") { Mcp(c); return null; }
    if (Under("/v1/")) return Studio(c);
    throw NotFound();
  }

  // ---------- state ----------

  JsonObject Obj(string k) { lock (_gate) return _state[k] as JsonObject ?? (JsonObject)(_state[k] = new JsonObject()); }
  JsonArray Arr(string k) { lock (_gate) return _state[k] as JsonArray ?? (JsonArray)(_state[k] = new JsonArray()); }

  void Save()
  {
    lock (_gate)
    {
      var tmp = StateFile + ".tmp";
      File.WriteAllText(tmp, _state.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = Jso.Encoder }));
      File.Copy(tmp, StateFile, true);
      File.Delete(tmp);
    }
  }

  internal static string? S(JsonNode? o, string k)
  {
    var n = o is JsonObject j ? j[k] : null;
    if (n is JsonValue v) { if (v.TryGetValue<string>(out var s)) return s; return v.ToJsonString(); }
    return null;
  }

  static long L(JsonNode? o, string k, long def)
  {
    var n = o is JsonObject j ? j[k] : null;
    if (n is JsonValue v)
    {
      if (v.TryGetValue<long>(out var l)) return l;
      if (v.TryGetValue<double>(out var d)) return (long)d;
      if (v.TryGetValue<string>(out var s) && long.TryParse(s, out l)) return l;
    }
    return def;
  }

  static byte[] RandomBytes(int n)
  {
    var b = new byte[n];
    using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
    return b;
  }

  internal static string NewId(int bytes = 16) => B64Url(RandomBytes(bytes));

  static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
  static string Iso(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
  static long Unix(DateTime t) => (long)(t.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

  static string Sha256Hex(Stream s)
  {
    using var sha = SHA256.Create();
    return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
  }

  // ---------- account, tokens, plan ----------

  JsonObject Plan => Obj("plan");
  bool Paid => S(Plan, "plan_status") is "active" or "trialing";
  string Access => S(Plan, "access") ?? (Paid ? "rw" : "none");
  long Limit => L(Plan, "limit_bytes", Paid ? 100 * GiB : 0);
  void Writable() { if (Access == "ro") throw new HttpError(403, "read_only", "The account is read-only."); }

  string IssueToken(string email)
  {
    var t = "sdt_" + NewId(24);
    lock (_gate)
    {
      Obj("tokens")[t] = new JsonObject { ["email"] = email, ["revoked"] = false, ["issued_utc"] = Iso(DateTime.UtcNow) };
      Account(email);
      Save();
    }
    return t;
  }

  JsonObject Account(string email)
  {
    lock (_gate)
    {
      if (Obj("accounts")[email] is JsonObject a) return a;
      var id = "acct_" + NewId(9);
      a = new JsonObject
      {
        ["account_id"] = id,
        ["access_key_id"] = "SDAK" + NewId(12).ToUpperInvariant().Replace("-", "X").Replace("_", "Y"),
        ["secret_access_key"] = NewId(30),
        ["bucket"] = "solvidor-vault",
        ["prefix"] = "accounts/" + id + "/"
      };
      Obj("accounts")[email] = a;
      Save();
      return a;
    }
  }

  void Authenticate(Call c)
  {
    var h = c.Ctx.Request.Headers["Authorization"] ?? "";
    var tok = h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h.Substring(7).Trim() : "";
    lock (_gate)
    {
      if (tok.Length > 0 && Obj("tokens")[tok] is JsonObject t && t["revoked"]?.ToJsonString() != "true")
      { c.Token = tok; c.Email = S(t, "email") ?? DefaultEmail; return; }
    }
    throw new HttpError(401, "unauthorized", "A valid device token is required.");
  }

  JsonNode TestRoute(Call c)
  {
    var b = c.Method == "POST" ? c.Body() : throw NotFound();
    switch (c.Path)
    {
      case "/test/plan":
        lock (_gate)
        {
          _state["plan"] = new JsonObject
          {
            ["plan_name"] = S(b, "plan_name"), ["plan_status"] = S(b, "plan_status") ?? "none",
            ["access"] = S(b, "access"), ["limit_bytes"] = b["limit_bytes"] == null ? null : L(b, "limit_bytes", 0)
          };
          Save();
          return Plan.DeepClone();
        }
      case "/test/token":
        var email = S(b, "email") ?? DefaultEmail;
        return new JsonObject { ["device_token"] = IssueToken(email), ["email"] = email };
    }
    throw NotFound();
  }

  JsonNode Me(Call c)
  {
    switch (c.Method + " " + c.Path)
    {
      case "GET /v1/me/usage":
      case "GET /api/v1/usage":
        return new JsonObject
        {
          ["email"] = c.Email, ["plan_name"] = S(Plan, "plan_name"), ["plan_status"] = S(Plan, "plan_status"),
          ["access"] = Access, ["used_bytes"] = UsedBytes(), ["limit_bytes"] = Limit
        };
      case "GET /v1/me/credentials":
        if (!Paid) throw new HttpError(402, "plan_required", "A paid plan is required.");
        var a = (JsonObject)Account(c.Email!).DeepClone();
        // Storage endpoints are https (the clients check it); none is served here.
        a["endpoint"] = "https://" + new Uri(BaseUrl).Authority + "/s3";
        return a;
      case "POST /v1/me/tokens/revoke":
        lock (_gate) { Obj("tokens")[c.Token!]!["revoked"] = true; Save(); }
        return new JsonObject { ["ok"] = true, ["revoked"] = true };
    }
    throw NotFound();
  }

  // ---------- PKCE hand-off sign-in ----------

  JsonObject HandoffStart(Call c)
  {
    var challenge = c.B("code_challenge");
    var redirect = c.B("redirect_uri");
    if (string.IsNullOrEmpty(challenge) || !Uri.TryCreate(redirect, UriKind.Absolute, out var ru) || (ru.Scheme != "http" && ru.Scheme != "https"))
      throw new HttpError(400, "bad_request", "code_challenge and an absolute http redirect_uri are required");
    var id = NewId();
    lock (_gate)
    {
      var hs = Obj("handoffs");
      long now = Unix(DateTime.UtcNow);
      foreach (var old in hs.Where(kv => L(kv.Value, "created_unix", 0) < now - 600).Select(kv => kv.Key).ToList()) hs.Remove(old);
      if (hs.Count >= 100) throw new HttpError(429, "too_many_requests", "too many sign-ins pending");
      hs[id] = new JsonObject { ["code_challenge"] = challenge, ["redirect_uri"] = redirect, ["created_unix"] = now };
      Save();
    }
    return new JsonObject { ["handoff_id"] = id, ["auth_url"] = BaseUrl + "/auth/google?handoff=" + Uri.EscapeDataString(id), ["expires_in"] = 600 };
  }

  /// <summary>The sign-in page: the one signing in chooses the account (?email=), the default one when none is chosen.</summary>
  JsonNode? HandoffBrowser(Call c)
  {
    var id = c.Arg("handoff") ?? "";
    string redirect, code = NewId();
    lock (_gate)
    {
      if (Obj("handoffs")[id] is not JsonObject h) throw NotFound("unknown or expired hand-off");
      h["code"] = code;
      h["email"] = string.IsNullOrWhiteSpace(c.Arg("email")) ? DefaultEmail : c.Arg("email")!.Trim();
      redirect = S(h, "redirect_uri")!;
      Save();
    }
    var r = c.Ctx.Response;
    r.StatusCode = 302;
    r.RedirectLocation = redirect + (redirect.Contains('?') ? "&" : "?") + "handoff=" + Uri.EscapeDataString(id) + "&code=" + Uri.EscapeDataString(code);
    r.ContentLength64 = 0;
    return null;
  }

  JsonObject HandoffExchange(Call c)
  {
    var id = c.B("handoff_id") ?? c.B("request_id") ?? "";
    var code = c.B("code");
    var verifier = c.B("code_verifier") ?? "";
    string email;
    lock (_gate)
    {
      if (Obj("handoffs")[id] is not JsonObject h) throw new HttpError(400, "invalid_grant", "unknown or expired hand-off");
      if (string.IsNullOrEmpty(code) || S(h, "code") != code) throw new HttpError(400, "invalid_grant", "the code does not match this hand-off");
      string hashed;
      using (var sha = SHA256.Create()) hashed = B64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
      if (hashed != S(h, "code_challenge")) throw new HttpError(400, "invalid_grant", "code_verifier does not match code_challenge");
      email = S(h, "email")!;
      Obj("handoffs").Remove(id);
      Save();
    }
    return new JsonObject { ["device_token"] = IssueToken(email), ["email"] = email };
  }

  // ---------- vault files ----------

  static bool Reserved(string top) => top.Equals(".server", StringComparison.OrdinalIgnoreCase) || top.Equals(".releases", StringComparison.OrdinalIgnoreCase) || top.Equals(".clouds", StringComparison.OrdinalIgnoreCase);

  internal static string Rel(string? p, bool allowRoot = false)
  {
    var parts = (p ?? "").Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Where(s => s != ".").ToArray();
    if (parts.Contains("..")) throw new HttpError(400, "bad_path", "'..' is not allowed in a path");
    if (parts.Length > 0 && Reserved(parts[0])) throw new HttpError(400, "bad_path", "reserved path");
    if (parts.Length == 0 && !allowRoot) throw new HttpError(400, "bad_path", "a path is required");
    return string.Join("/", parts);
  }

  string Full(string rel) => rel.Length == 0 ? DataFolder : Path.Combine(DataFolder, rel.Replace('/', Path.DirectorySeparatorChar));

  /// <summary>Every folder and file under rel (recursive, sorted), without the server's own folders or keep files.</summary>
  IEnumerable<(string Rel, FileSystemInfo Info)> Walk(string rel)
  {
    var dir = new DirectoryInfo(Full(rel));
    if (!dir.Exists) yield break;
    foreach (var fi in dir.EnumerateFileSystemInfos().OrderBy(f => f.Name, StringComparer.Ordinal))
    {
      if (rel.Length == 0 && Reserved(fi.Name)) continue;
      var r = rel.Length == 0 ? fi.Name : rel + "/" + fi.Name;
      if (fi is DirectoryInfo) { yield return (r, fi); foreach (var x in Walk(r)) yield return x; }
      else if (fi.Name != ".solvidor_keep") yield return (r, fi);
    }
  }

  IEnumerable<(string Rel, FileInfo Info)> Files(string rel = "") => Walk(rel).Where(x => x.Info is FileInfo).Select(x => (x.Rel, (FileInfo)x.Info));
  long UsedBytes() => Files().Sum(f => f.Info.Length);

  static JsonObject Entry(string rel, FileSystemInfo fi) => new()
  {
    ["path"] = rel, ["is_folder"] = fi is DirectoryInfo, ["size"] = fi is FileInfo f ? f.Length : 0, ["modified_utc"] = Iso(fi.LastWriteTimeUtc)
  };

  FileSystemInfo? Stat(string rel)
  {
    var full = Full(rel);
    if (File.Exists(full)) return new FileInfo(full);
    return Directory.Exists(full) ? new DirectoryInfo(full) : null;
  }

  static string Parent(string rel) => rel.Contains('/') ? rel.Substring(0, rel.LastIndexOf('/')) : "";

  void Emit(string kind, string rel, long size, DateTime when)
  {
    if (_unannounced is { } later) { later.Add(() => Emit(kind, rel, size, when)); return; }
    lock (_gate)
    {
      long id = L(_state, "last_event_id", 0) + 1;
      _state["last_event_id"] = id;
      var ev = new JsonObject { ["id"] = id.ToString(), ["kind"] = kind, ["path"] = rel, ["size"] = size, ["modified"] = Iso(when) };
      _events.Add(ev);
      if (_events.Count > 1000) _events.RemoveAt(0);
      var line = "data: " + ev.ToJsonString(Jso) + "\n\n";
      foreach (var q in _subs) q.TryAdd(line);
      Save();
    }
  }

  JsonNode? Vault(Call c)
  {
    switch (c.Method + " " + c.Path.Substring("/api/v1".Length))
    {
      case "GET /folders/list": return List(c);
      case "GET /download": return ServeFile(c, Full(Rel(c.Arg("path"))));
      case "GET /content":
        var st = Rel(c.Arg("path"), true);
        return Entry(st, Stat(st) ?? throw NotFound());
      case "PUT /content": Writable(); return Upload(c);
      case "POST /delete":
        Writable();
        var rel = Rel(c.B("path"));
        var fi = Stat(rel) ?? throw NotFound();
        var size = fi is FileInfo f ? f.Length : -1;
        if (fi is DirectoryInfo d) d.Delete(true); else fi.Delete();
        Emit("deleted", rel, size, DateTime.UtcNow);
        return Ok.DeepClone();
      case "POST /move": Writable(); return Move(c.B("from"), c.B("to"));
      case "GET /events": Events(c); return null;
      case "GET /activity/pull":
        long since = long.TryParse(c.Arg("since"), out var s) ? s : -1;
        lock (_gate)
          return new JsonObject
          {
            ["events"] = new JsonArray(_events.Where(e => long.Parse(S(e, "id")!) > since).Select(e => (JsonNode?)e.DeepClone()).ToArray()),
            ["last_id"] = L(_state, "last_event_id", 0).ToString()
          };
    }
    throw NotFound();
  }

  JsonObject List(Call c)
  {
    var cur = c.Arg("cursor");
    List<JsonObject>? rest;
    if (!string.IsNullOrEmpty(cur))
    {
      lock (_gate)
      {
        if (!_cursors.TryGetValue(cur!, out rest)) throw new HttpError(500, "bad_cursor", "unknown or already used cursor");
        _cursors.Remove(cur!);
      }
    }
    else
    {
      var folder = Rel(c.Arg("folder"), true);
      if (!Directory.Exists(Full(folder))) throw NotFound("no such folder");
      rest = Walk(folder).Select(x => Entry(x.Rel, x.Info)).ToList();
    }
    string next = "";
    if (rest.Count > 500) { next = NewId(); lock (_gate) _cursors[next] = rest.Skip(500).ToList(); }
    return new JsonObject { ["entries"] = new JsonArray(rest.Take(500).Select(e => (JsonNode?)e).ToArray()), ["next_cursor"] = next };
  }

  JsonObject Upload(Call c)
  {
    var rel = Rel(c.Arg("path"));
    var full = Full(rel);
    long len = c.Ctx.Request.ContentLength64;
    if (rel.Split('/').Last() == ".solvidor_keep" && len <= 0)
    {
      var folder = Parent(rel);
      if (File.Exists(Full(folder))) throw new HttpError(409, "conflict", "a file has that name");
      bool isNew = !Directory.Exists(Full(folder));
      Directory.CreateDirectory(Full(folder));
      File.WriteAllBytes(full, Array.Empty<byte>());
      if (isNew && folder.Length > 0) Emit("created", folder, 0, DateTime.UtcNow);
      return Entry(folder, new DirectoryInfo(Full(folder)));
    }
    if (Directory.Exists(full)) throw new HttpError(409, "conflict", "a folder has that name");
    for (var p = Parent(rel); p.Length > 0; p = Parent(p))
      if (File.Exists(Full(p))) throw new HttpError(409, "conflict", "a parent is a file: " + p);
    bool existed = File.Exists(full);
    if (len > 0 && UsedBytes() - (existed ? new FileInfo(full).Length : 0) + len > Limit)
      throw new HttpError(507, "quota_exceeded", "The upload would exceed the storage limit.");
    Directory.CreateDirectory(Path.GetDirectoryName(full)!);
    var tmp = Path.Combine(StateDir, "upload-" + NewId(8));
    try
    {
      using (var fs = File.Create(tmp)) c.Ctx.Request.InputStream.CopyTo(fs, 1 << 16);
      if (File.Exists(full)) File.Delete(full);
      File.Move(tmp, full);
    }
    finally { if (File.Exists(tmp)) File.Delete(tmp); }
    var fi = new FileInfo(full);
    Emit(existed ? "written" : "created", rel, fi.Length, fi.LastWriteTimeUtc);
    return Entry(rel, fi);
  }

  JsonObject Move(string? fromArg, string? toArg)
  {
    var from = Rel(fromArg);
    var to = Rel(toArg);
    var src = Stat(from) ?? throw NotFound();
    if (Stat(to) != null) throw new HttpError(409, "conflict", "the destination exists");
    if (to.StartsWith(from + "/", StringComparison.Ordinal)) throw new HttpError(400, "bad_path", "cannot move a folder into itself");
    Directory.CreateDirectory(Path.GetDirectoryName(Full(to))!);
    if (src is DirectoryInfo) Directory.Move(Full(from), Full(to)); else File.Move(Full(from), Full(to));
    var dst = Stat(to)!;
    long size = dst is FileInfo f ? f.Length : -1;
    Emit("deleted", from, size, DateTime.UtcNow);
    Emit("created", to, size, dst.LastWriteTimeUtc);
    return Entry(to, dst);
  }

  void Events(Call c)
  {
    var q = new BlockingCollection<string>();
    lock (_gate) _subs.Add(q);
    try
    {
      var r = c.Ctx.Response;
      r.StatusCode = 200;
      r.ContentType = "text/event-stream";
      r.AddHeader("Cache-Control", "no-cache");
      r.SendChunked = true;
      var o = r.OutputStream;
      void Write(string s) { var b = Encoding.UTF8.GetBytes(s); o.Write(b, 0, b.Length); o.Flush(); }
      Write(": connected\n\n");
      while (!_stop.IsCancellationRequested)
      {
        string? line;
        try { if (!q.TryTake(out line, 15000, _stop.Token)) line = ": keepalive\n\n"; }
        catch (Exception) { break; }
        Write(line);
      }
    }
    catch (Exception) { }
    finally { lock (_gate) _subs.Remove(q); }
  }

  JsonNode? ServeFile(Call c, string full)
  {
    var fi = new FileInfo(full);
    if (!fi.Exists) throw NotFound();
    long len = fi.Length, a = 0, b = len - 1;
    var r = c.Ctx.Response;
    var range = c.Ctx.Request.Headers["Range"];
    r.StatusCode = 200;
    if (range != null && range.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) && len > 0)
    {
      var spec = range.Substring(6).Split(',')[0].Trim().Split('-');
      try
      {
        if (spec[0].Length == 0) a = Math.Max(0, len - long.Parse(spec[1]));
        else { a = long.Parse(spec[0]); if (spec.Length > 1 && spec[1].Length > 0) b = Math.Min(len - 1, long.Parse(spec[1])); }
      }
      catch (FormatException) { throw new HttpError(400, "bad_range", "unreadable Range header"); }
      if (a >= len || a > b) { r.AddHeader("Content-Range", "bytes */" + len); throw new HttpError(416, "range_not_satisfiable"); }
      r.StatusCode = 206;
      r.AddHeader("Content-Range", $"bytes {a}-{b}/{len}");
    }
    r.ContentType = "application/octet-stream";
    r.AddHeader("Accept-Ranges", "bytes");
    long n = len == 0 ? 0 : b - a + 1;
    r.ContentLength64 = n;
    using var fs = File.OpenRead(full);
    fs.Position = a;
    var buf = new byte[1 << 16];
    while (n > 0)
    {
      int got = fs.Read(buf, 0, (int)Math.Min(buf.Length, n));
      if (got <= 0) break;
      r.OutputStream.Write(buf, 0, got);
      n -= got;
    }
    return null;
  }

  // ---------- release feed ----------

  JsonObject Feed(Call c)
  {
    var platform = c.Arg("platform") ?? "windows";
    var currentText = c.Arg("current_version") ?? "0.0.0";
    var current = Ver(currentText) ?? new Version(0, 0, 0);
    var best = !Directory.Exists(ReleaseDir) ? null : Directory.GetFiles(ReleaseDir)
      .Select(f => (f, m: Regex.Match(Path.GetFileName(f), @"^SolviDor-Windows-Setup-(\d+(?:\.\d+){1,3})\.exe$")))
      .Where(x => x.m.Success)
      .Select(x => new { File = x.f, Text = x.m.Groups[1].Value, V = Ver(x.m.Groups[1].Value)! })
      .OrderByDescending(x => x.V).FirstOrDefault();
    if (platform != "windows" || best == null || best.V <= current)
      return new JsonObject { ["platform"] = platform, ["latest_version"] = best != null && best.V > current ? best.Text : currentText, ["update_available"] = false };
    var fi = new FileInfo(best.File);
    string sha;
    using (var fs = fi.OpenRead()) sha = Sha256Hex(fs);
    return new JsonObject
    {
      ["platform"] = "windows", ["latest_version"] = best.Text, ["update_available"] = true,
      ["platform_artifact"] = new JsonObject
      {
        ["filename"] = fi.Name, ["url"] = BaseUrl + "/download/" + fi.Name, ["size"] = fi.Length, ["sha256"] = sha,
        // The release's signature is published beside it as <artifact>.sig; this server holds no key to make one.
        ["signature"] = File.Exists(fi.FullName + ".sig") ? File.ReadAllText(fi.FullName + ".sig").Trim() : ""
      }
    };
  }

  static Version? Ver(string s)
  {
    var m = Regex.Match(s.Trim().TrimStart('v', 'V'), @"^\d+(\.\d+){0,3}");
    if (!m.Success) return null;
    var n = m.Value.Split('.').Select(int.Parse).Concat(new[] { 0, 0, 0 }).ToArray();
    return new Version(n[0], n[1], n[2], n[3]);
  }
}
