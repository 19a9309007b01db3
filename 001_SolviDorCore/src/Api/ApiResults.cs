namespace SolviDor.Core.Api;

/// <summary>
/// One answer from the backend, translated: the outcome, and on failure the error body it sent.
/// </summary>
public class ApiResult
{
    public ApiOutcome Outcome { get; init; }
    public bool IsOk => Outcome == ApiOutcome.Ok;
    /// <summary>The error body (its message, else its error, else the raw text) on failure.</summary>
    public string? Error { get; init; }

    public static ApiResult Ok() => new() { Outcome = ApiOutcome.Ok };
    public static ApiResult Fail(ApiOutcome outcome, string? error = null) => new() { Outcome = outcome, Error = error };
}

/// <summary>An answer that carries a value when it succeeded.</summary>
public sealed class ApiResult<T> : ApiResult
{
    public T? Value { get; init; }

    public static ApiResult<T> With(T value) => new() { Outcome = ApiOutcome.Ok, Value = value };
    public static new ApiResult<T> Fail(ApiOutcome outcome, string? error = null) => new() { Outcome = outcome, Error = error };
}

/// <summary>A refusal raised from a stream, where no result can be returned.</summary>
public sealed class ApiException(ApiOutcome outcome, string? message = null)
    : Exception(message ?? "The server answered " + outcome + ".")
{
    public ApiOutcome Outcome { get; } = outcome;
}
