/*
 * Defines the sign-in states, their snake_case wire names and the snapshot sent to the window as a
 * small JSON message. SignInFlow builds a new snapshot on each change, and ToJson turns it into
 * that message.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace SolviDor.Core.SignIn;

/// <summary>How the sign-in flow reports itself to the window beside it.</summary>
public enum SignInState
{
    Ready,
    Waiting,
    BrowserFailed,
    Finishing,
    TimedOut,
    NotAccepted,
    NotFinished,
    CannotReach,
    TooMany,
    CannotStart,
    NoPlan,
    NoPlanKeptOther,
    CannotSave,
    Done,
}

public static class SignInStates
{
    /// <summary>
    /// Every state maps to its own name; the default arm returns "done", which Done reaches along
    /// with any value outside the enum.
    /// </summary>
    public static string Wire(SignInState state) => state switch
    {
        SignInState.Ready => "ready",
        SignInState.Waiting => "waiting",
        SignInState.BrowserFailed => "browser_failed",
        SignInState.Finishing => "finishing",
        SignInState.TimedOut => "timed_out",
        SignInState.NotAccepted => "not_accepted",
        SignInState.NotFinished => "not_finished",
        SignInState.CannotReach => "cannot_reach",
        SignInState.TooMany => "too_many",
        SignInState.CannotStart => "cannot_start",
        SignInState.NoPlan => "no_plan",
        SignInState.NoPlanKeptOther => "no_plan_kept_other",
        SignInState.CannotSave => "cannot_save",
        _ => "done",
    };
}

/// <summary>
/// The state the web side receives. Never carries the credential, never carries
/// the handoff code or the PKCE verifier, and carries an address only when the
/// browser failed to open.
/// </summary>
public sealed class SignInSnapshot
{
    public SignInState State { get; }
    public string? Address { get; }

    public SignInSnapshot(SignInState state, string? address)
    {
        State = state;
        // Any other state discards the address, so callers may pass one with any state.
        Address = state == SignInState.BrowserFailed ? address : null;
    }

    public string ToJson()
    {
        using var stream = new MemoryStream();
        var options = new JsonWriterOptions
        {
            Indented = false,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
        using (var writer = new Utf8JsonWriter(stream, options))
        {
            writer.WriteStartObject();
            writer.WriteString("type", "signin");
            writer.WriteStartObject("signin");
            writer.WriteString("state", SignInStates.Wire(State));
            // The address key is always present: a Waiting snapshot gives
            // {"type":"signin","signin":{"state":"waiting","address":null}}.
            if (Address == null)
            {
                writer.WriteNull("address");
            }
            else
            {
                writer.WriteString("address", Address);
            }
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }
}
