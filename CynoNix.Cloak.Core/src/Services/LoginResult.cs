/*
 * Login attempts report an outcome code, a message and an optional account snapshot; success is
 * derived from the outcome alone.
 */
namespace CynoNix.Cloak.Core.Services;

public sealed record LoginResult(
    LoginOutcome Outcome,
    string Message,
    CynoNix.Cloak.Core.Models.AccountSnapshot? Account = null)
{
    /// <summary>
    /// True only for Success, so TwoFactorRequired and every other outcome count as not successful.
    /// </summary>
    public bool IsSuccess => Outcome == LoginOutcome.Success;
}

public enum LoginOutcome
{
    Success,
    InvalidCredentials,
    TwoFactorRequired,
    Throttled,
    NetworkError,
    ServerError,
    SubscriptionInactive,
    NotASubscriber
}
