namespace SolviDor.Core.SignIn;

/// <summary>One request to the loopback listener: its path, its query string, and how to answer it.</summary>
public sealed class LoopbackRequest
{
    /// <summary>
    /// The status and text are passed through as given; this class does not check them.
    /// </summary>
    private readonly Func<int, string, Task> _respond;

    public string Path { get; }
    public IReadOnlyDictionary<string, string> Query { get; }

    public LoopbackRequest(
        string path,
        IReadOnlyDictionary<string, string> query,
        Func<int, string, Task> respond)
    {
        Path = path;
        Query = query;
        _respond = respond;
    }

    /// <summary>
    /// Returns null for a missing name; a present but empty value comes back as "".
    /// </summary>
    public string? Get(string name) => Query.TryGetValue(name, out var value) ? value : null;

    /// <summary>Answer the request.</summary>
    public Task RespondAsync(int status, string text) => _respond(status, text);
}
