using System.Net.Http;
using System.Text;
using SolviDor.Core.Api;

namespace SolviDor.Tests;

/// <summary>The stand-in server on a free loopback port over a fresh data folder, and a signed-in token.</summary>
public sealed class TestServer : IDisposable
{
    public readonly VaultServer.Server Server;
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "zd-test-" + Guid.NewGuid().ToString("N"));
    private static readonly HttpClient Http = new();
    private static int _nextPort = 20000 + new Random().Next(20000);

    public TestServer()
    {
        Directory.CreateDirectory(Folder);
        // A port of its own in each run: a pooled connection to an earlier server on a reused port would be dead.
        for (var tries = 0; ; tries++)
        {
            try
            {
                Server = VaultServer.Server.Start(Folder, Interlocked.Increment(ref _nextPort));
                break;
            }
            catch (Exception) when (tries < 50) { }
        }
    }

    public string BaseUrl => Server.BaseUrl;

    /// <summary>A test's own call: issues a device token.</summary>
    public string NewToken() => Field(Post("/test/token", "{}"), "device_token");

    /// <summary>A test's own call: sets a paid plan.</summary>
    public void SetPlan() => Post("/test/plan", "{\"plan_name\":\"Pro\",\"plan_status\":\"active\"}");

    public string Post(string path, string json) =>
        Http.PostAsync(BaseUrl + path, new StringContent(json, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;

    public void Write(string vaultPath, string text)
    {
        var full = Path.Combine(Folder, vaultPath);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
    }

    private static string Field(string json, string name) =>
        System.Text.Json.JsonDocument.Parse(json).RootElement.GetProperty(name).GetString()!;

    public void Dispose()
    {
        Server.Dispose();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

public sealed class FixedToken(string token) : ITokenSource
{
    public string Current() => token;
}
