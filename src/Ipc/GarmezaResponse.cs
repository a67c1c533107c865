using System;

namespace Garmeza.Gui.Ipc;

/// <summary>
/// Parsed reply from the control channel: a success flag, a payload for
/// successful replies, and an error code with an optional detail otherwise.
/// </summary>
public sealed record GarmezaResponse(
    bool Ok,
    string Payload,
    string ErrorCode,
    string ErrorDetail)
{
    /// <summary>
    /// Error fields are empty strings, not null, so ErrorMessage can read their Length.
    /// </summary>
    public static GarmezaResponse Success(string payload) => new(true, payload, "", "");

    /// <summary>
    /// The detail is preferred when it is non-empty, otherwise the code is shown; a null
    /// ErrorDetail would throw here, so failure replies must pass "".
    /// </summary>
    public string ErrorMessage => ErrorDetail.Length > 0 ? ErrorDetail : ErrorCode;

    /// <summary>Splits the payload at \n into trimmed, non-empty lines.</summary>
    public string[] Lines() =>
        Payload.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
