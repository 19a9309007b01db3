using System.Text.Json;

namespace SolviDor.Core.Api;

/// <summary>
/// What the backend said no with, already translated from its own vocabulary.
/// The numeric HRESULTs belong to the cloud files surface alone, so only the
/// driver adapter ever keeps a raw code.
/// </summary>
public enum ApiOutcome
{
    /// <summary>
    /// Each value stands for a backend answer already translated; callers never see the server's
    /// own codes.
    /// </summary>
    Ok,
    Unauthorized,
    PlanRequired,
    ReadOnly,
    QuotaExceeded,
    NotFound,
    TooLarge,
    /// <summary>
    /// Offline means no answer came back, which is not the same as ServerError.
    /// </summary>
    Offline,
    Refused,
    ServerError,
    BadRequest,
    Forbidden,
    Disabled,
    NoPlan = PlanRequired,
    SubscriptionRequired = PlanRequired,
    NotAuthenticated = Unauthorized,
    NeedsSignIn = Unauthorized,
    Unreachable = Offline,
}

/// <summary>
/// Called for each request, so a token refreshed in between is picked up.
/// </summary>
public interface ITokenSource { string Current(); }
