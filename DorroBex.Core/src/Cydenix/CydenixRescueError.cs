/*
 * Enumerations naming the outcomes of parsing a rescue code, the ways a rescue can fail, and the
 * states a rescue can report.
 */
using DorroBex.Core.Models;

namespace DorroBex.Core.Cydenix;

public enum RescueCodeParse
{
    Ok,
    Malformed,
    ChecksumMismatch,
    WrongKind,
    UnsupportedVersion,
}

public enum CydenixRescueError
{
    NoTrustedKeys,
    ReadFailed,
    Tampered,
    ResetWindowExpired,
    TouchTimeout,
    Cancelled,
    ResetFailed,
    CreateKeyFailed,
    InvalidCode,
    CodeIsRequest,
    WrongCode,
    NotAwaitingCode,
    WriteFailed,
}

public enum CydenixRescueState
{
    AlreadyCydenixKey,
    AwaitingCode,
    Completed,
}
