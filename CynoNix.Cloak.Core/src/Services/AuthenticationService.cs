using System;
using System.Threading;
using System.Threading.Tasks;
using CynoNix.Cloak.Core.Logging;
using CynoNix.Cloak.Core.Models;
using CynoNix.Cloak.Core.Security;
using CynoNix.Core.Models;

namespace CynoNix.Cloak.Core.Services;

/// <summary>
/// Owns the user's signed-in state for the Cloak companion.
///
/// Two ways to sign in:
///   1. Portal account (email + password, optional 2FA) -> bearer token -> fetch
///      the VPN username/password from the portal.
///   2. Direct VPN credentials entered by hand.
/// </summary>
public sealed class AuthenticationService
{
    private readonly ILogger _log = new AppLogger("Auth");
    private readonly PortalApiClient _portal;

    public AccountSnapshot? Account { get; private set; }
    public VpnCredentials? VpnCredentials { get; private set; }
    public bool IsSignedIn => VpnCredentials is not null;
    public bool IsDirectCredentialsMode { get; private set; }

    public event Action? SignedOut;

    public AuthenticationService(PortalApiClient portal)
    {
        _portal = portal;
    }

    /// <summary>Portal login. Returns a typed outcome rather than throwing.</summary>
    public async Task<LoginResult> LoginAsync(string email, string password, string? totp,
                                              bool remember, CancellationToken ct = default)
    {
        // Blank or whitespace-only input never reaches the portal; the email is trimmed only for
        // the call, the password is passed as typed.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            return new(LoginOutcome.InvalidCredentials, "Enter your email and password.");

        TokenResponse token;
        try
        {
            token = await _portal.LoginAsync(email.Trim(), password, totp, ct).ConfigureAwait(false);
        }
        catch (PortalException ex)
        {
            _log.Warn($"Login rejected: {ex.ErrorCode ?? "no_code"} ({ex.Message})");
            // Both OTP codes map to TwoFactorRequired so the UI can ask for a code; only the
            // message differs between a wrong code and a missing one.
            return ex.ErrorCode switch
            {
                "invalid_otp" or "otp_required" => new(LoginOutcome.TwoFactorRequired,
                    ex.ErrorCode == "invalid_otp" ? "Invalid 2FA code." : "Two-factor authentication required."),
                "login_throttled"               => new(LoginOutcome.Throttled, ex.Message),
                "invalid_credentials"           => new(LoginOutcome.InvalidCredentials, "Invalid email or password."),
                _ when ex.IsNetworkError        => new(LoginOutcome.NetworkError, ex.Message),
                _                               => new(LoginOutcome.ServerError, ex.Message),
            };
        }

        // The token must be set before validation, because every portal call in
        // ValidateAccountAsync is made with it.
        _portal.SetToken(token.AccessToken);

        // A failed validation puts back what was there before this sign-in.
        var previousCredentials = VpnCredentials;

        // Back-compat for auth responses that still embed the password.
        if (!string.IsNullOrWhiteSpace(token.VpnPassword))
        {
            // If the portal omits the VPN username, the login email stands in for it. These
            // credentials are kept only when the later credentials call returns none and
            // validation succeeds.
            VpnCredentials = new VpnCredentials(token.VpnUsername ?? email, token.VpnPassword);
        }

        var result = await ValidateAccountAsync(ct).ConfigureAwait(false);
        if (!result.IsSuccess) VpnCredentials = previousCredentials;
        // Saved under the targets that TryRestoreSessionAsync and RestoreOffline read back.
        if (remember && result.IsSuccess)
        {
            CredentialStore.Save("CynoNix_Cloak_PortalToken", email.Trim(), token.AccessToken);
            CredentialStore.Save("CynoNix_Cloak_LoginCredentials", email.Trim(), password);
            CredentialStore.Save("CynoNix_Cloak_UserCredentials", VpnCredentials!.Username, VpnCredentials.Password);
        }
        return result;
    }

    private async Task<LoginResult> ValidateAccountAsync(CancellationToken ct)
    {
        AccountSnapshot snapshot;
        try
        {
            // The three calls run one after another; a PortalException from any of them aborts
            // validation, and Account is left unchanged.
            var me = await _portal.GetMeAsync(ct).ConfigureAwait(false);
            var sub = await _portal.GetSubscriptionAsync(ct).ConfigureAwait(false);
            var vpn = await _portal.GetVpnCredentialsAsync(ct).ConfigureAwait(false);

            snapshot = new AccountSnapshot
            {
                Email        = me.User?.Email ?? "",
                LastName     = me.User?.LastName,
                PlanName     = me.Plan?.Name,
                PlanSlug     = me.Plan?.Slug ?? "",
                Username     = me.Account?.Username,
                Status       = me.Account?.Status,
                SubStatus    = sub.Subscription?.Status,
                VpnStatus    = sub.Vpn?.Status,
                VpnOverride  = sub.Vpn?.Override ?? false,
                SupportTier  = sub.Vpn?.SupportTier,
            };

            // A blank VPN status is not treated as inactive; only a non-empty status outside
            // ActiveVpnStates blocks sign-in.
            if (!IsUsableStatus(snapshot.VpnStatus ?? "", ActiveVpnStates) &&
                !string.IsNullOrWhiteSpace(snapshot.VpnStatus))
            {
                return new(LoginOutcome.SubscriptionInactive,
                           NoCredentialsMessage(vpn.ErrorCode, vpn.Message, snapshot), snapshot);
            }

            // Unlike the VPN status, a missing subscription status fails this check, because an
            // empty string is not in ActiveSubscriptionStates.
            if (!IsUsableStatus(snapshot.SubStatus ?? "", ActiveSubscriptionStates))
            {
                return new(LoginOutcome.SubscriptionInactive, DescribeInactive(snapshot.SubStatus ?? ""), snapshot);
            }

            if (vpn.HasCredentials)
            {
                // Fresh credentials from the portal always replace any set by the login response.
                VpnCredentials = new VpnCredentials(vpn.Credentials!.Username, vpn.Credentials.Password);
            }
            else if (VpnCredentials is null)
            {
                // This fails only when neither the portal nor the login response supplied
                // credentials.
                return new(LoginOutcome.SubscriptionInactive,
                           NoCredentialsMessage(vpn.ErrorCode, vpn.Message, snapshot), snapshot);
            }
        }
        catch (PortalException ex)
        {
            _log.Warn($"Post-login validation failed: {ex.Message}");
            // A 403 on any of the three calls is read as "no VPN subscription" rather than a
            // server fault; no answer at all is a network error.
            if (ex.IsNetworkError) return new(LoginOutcome.NetworkError, ex.Message);
            if (ex.StatusCode == 403)
            {
                return new(LoginOutcome.NotASubscriber,
                    "This portal account doesn't have a VPN subscription. Sign up or upgrade at cynonix.net.");
            }
            return new(LoginOutcome.ServerError, ex.Message);
        }

        // Account is set only on success, so failed validation never leaves a half-built snapshot
        // behind.
        Account = snapshot;
        _log.Info($"Signed in as {Mask(snapshot.Email)} - plan {snapshot.PlanName}, status {snapshot.SubStatus}");
        return new(LoginOutcome.Success, "Signed in.", snapshot);
    }

    /// <summary>
    /// Explain why the portal account has no usable OpenVPN credentials, using the
    /// portal's error code, the plan slug, or the portal's own message, in that order.
    /// </summary>
    private static string NoCredentialsMessage(string? errorCode, string? portalMessage, AccountSnapshot snapshot)
    {
        // For example, PlanName "Basic" gives " (Basic)", which is spliced in after "Your plan"; a
        // blank name adds nothing.
        string plan = string.IsNullOrWhiteSpace(snapshot.PlanName) ? "" : $" ({snapshot.PlanName})";

        // Error codes are trimmed and lowercased first, so "No_OpenVPN_Service " still matches.
        return (errorCode ?? "").Trim().ToLowerInvariant() switch
        {
            "no_openvpn_service" =>
                $"Your plan{plan} is WireGuard-only and has no OpenVPN credentials. " +
                "This app needs an OpenVPN plan - use the main CynoNix app for WireGuard.",

            "provisioning_pending" =>
                "Your VPN account is still being set up. This usually takes a few minutes - try again shortly.",

            "no_subscription" =>
                "This account has no active subscription. Visit cynonix.net to subscribe.",

            _ => snapshot.PlanSlug.ToLowerInvariant() is { } slug
                    && (slug.Contains("wireguard") || slug.Contains("wg"))
                ? $"Your plan{plan} is WireGuard-only and has no OpenVPN credentials. " +
                  "This app needs an OpenVPN plan - use the main CynoNix app for WireGuard."
                : !string.IsNullOrWhiteSpace(portalMessage)
                    ? portalMessage.Trim()
                    : "Your account doesn't have VPN access provisioned yet. Contact support@cynonix.net.",
        };
    }

    // Statuses the portal uses for a working plan. Anything else (expired, cancelled,
    // suspended, past_due, ...) means no tunnel.
    private static readonly string[] ActiveSubscriptionStates = ["active", "trialing", "trial", "grace", "grace_period", "past_due_grace"];
    /// <summary>
    /// Statuses are compared lowercased with spaces turned into underscores, so "Past Due Grace"
    /// matches "past_due_grace".
    /// </summary>
    private static readonly string[] ActiveVpnStates          = ["active", "enabled", "ok"];

    private static bool IsUsableStatus(string status, string[] allowed)
        => allowed.Contains(status.ToLowerInvariant().Replace(' ', '_'));

    /// <summary>
    /// Both spellings of cancelled give the same message. An empty status means the portal sent
    /// none.
    /// </summary>
    private static string DescribeInactive(string status) => status.ToLowerInvariant() switch
    {
        "expired"   => "Your subscription has expired. Renew at cynonix.net to reconnect.",
        "cancelled" => "This subscription has been cancelled. Renew at cynonix.net to reconnect.",
        "canceled"  => "This subscription has been cancelled. Renew at cynonix.net to reconnect.",
        "suspended" => "This account is suspended. Contact support@cynonix.net.",
        "past_due"  => "Payment is past due. Update your billing details at cynonix.net.",
        "pending"   => "This subscription hasn't activated yet. Check back shortly.",
        ""          => "This account has no active subscription. Visit cynonix.net to subscribe.",
        _           => $"Your subscription is {status}. Visit cynonix.net to reactivate it.",
    };

    /// <summary>Switch into direct-VPN-credentials mode (no portal account).</summary>
    public LoginResult LoginDirect(string username, string password, bool remember)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            return new(LoginOutcome.InvalidCredentials, "Enter your VPN username and password.");

        // From here on the session is in direct mode: SignOutAsync skips revoking the token, and
        // the portal is never contacted.
        VpnCredentials = new VpnCredentials(username.Trim(), password);
        IsDirectCredentialsMode = true;

        // This is the same target that TryRestoreSessionAsync and RestoreOffline read back.
        if (remember) CredentialStore.Save("CynoNix_Cloak_UserCredentials", username.Trim(), password);

        Account = new AccountSnapshot
        {
            Email = username.Trim(),
            PlanName = "Direct credentials",
            SubscriptionStatus = "unknown",
            IsActive = true
        };

        _log.Info("Using direct VPN credentials - portal validation skipped.");
        return new(LoginOutcome.Success, "Signed in with VPN credentials.", Account);
    }

    /// <summary>
    /// Restore a session at startup from saved credentials. Tries the saved portal
    /// bearer token first (cheap, no password needed); if the token is rejected, falls
    /// back to the saved password. If neither saved credential exists, returns an
    /// InvalidCredentials result with no message so the UI can show the login view.
    /// </summary>
    public async Task<LoginResult> TryRestoreSessionAsync(bool directMode, CancellationToken ct = default)
    {
        if (directMode)
        {
            // Direct mode never falls back to the portal paths below; no saved entry means the
            // login view is shown.
            var saved = CredentialStore.Read("CynoNix_Cloak_UserCredentials");
            return saved is null
                ? new(LoginOutcome.InvalidCredentials, "")
                : LoginDirect(saved.Value.UserName, saved.Value.Password, remember: true);
        }

        // Both entries keep their secret in the Password field: the token entry holds the bearer
        // token there and the email in UserName.
        var tokenRaw  = CredentialStore.Read("CynoNix_Cloak_PortalToken");
        var loginRaw  = CredentialStore.Read("CynoNix_Cloak_LoginCredentials");

        // 1. Try the persisted bearer token. A rejected token falls through to the
        //    password path below.
        if (tokenRaw is not null && !string.IsNullOrEmpty(tokenRaw.Value.Password))
        {
            // The saved token is installed before validation, so ValidateAccountAsync runs with
            // it.
            _portal.SetToken(tokenRaw.Value.Password);

            try
            {
                var result = await ValidateAccountAsync(ct).ConfigureAwait(false);
                if (result.IsSuccess)
                {
                    _log.Info("Restored session from saved token.");
                    return result;
                }

                // An unreachable portal goes offline, as in the catch below.
                if (result.Outcome == LoginOutcome.NetworkError) return RestoreOffline();

                // The portal answered definitively - a fresh login would get the same answer.
                if (result.Outcome == LoginOutcome.SubscriptionInactive ||
                    result.Outcome == LoginOutcome.NotASubscriber)
                {
                    // Other non-success outcomes, such as ServerError, fall through to the
                    // password path.
                    return result;
                }
            }
            catch (PortalException ex) when (ex.IsNetworkError)
            {
                // A network failure skips the password path too, since a fresh login would fail
                // the same way.
                return RestoreOffline();
            }
            catch (PortalException)
            {
                // Token rejected - fall through.
            }
        }

        // 2. Fall back to saved username + password and re-auth fresh.
        if (loginRaw is not null && !string.IsNullOrEmpty(loginRaw.Value.Password))
        {
            _log.Info("Token rejected - re-authenticating with saved password.");
            // No TOTP is passed, so an account that needs 2FA comes back as TwoFactorRequired and
            // the user is sent to the login view.
            var fresh = await LoginAsync(loginRaw.Value.UserName, loginRaw.Value.Password, null, remember: true, ct)
                                .ConfigureAwait(false);
            if (fresh.Outcome == LoginOutcome.NetworkError)
                return RestoreOffline();
            return fresh;
        }

        // An empty message tells the UI to show the login view quietly rather than an error.
        return new(LoginOutcome.InvalidCredentials, "");
    }

    /// <summary>
    /// Connectivity fallback for session restore. The credentials the portal issues are
    /// already cached and the tunnel talks to the VPN server directly, so a dead portal
    /// link must not lock the user out of a tunnel that would still connect.
    ///
    /// Only used when the portal could not be reached. Returns a Success result so the
    /// caller proceeds to Connect.
    /// </summary>
    private LoginResult RestoreOffline()
    {
        // This reads the direct-credentials entry, so offline restore works only if that entry was
        // saved earlier.
        var raw = CredentialStore.Read("CynoNix_Cloak_UserCredentials");
        if (raw is null || string.IsNullOrEmpty(raw.Value.Password))
            return new(LoginOutcome.NetworkError, "Can't reach the portal and there are no saved VPN credentials.");

        VpnCredentials = new VpnCredentials(raw.Value.UserName, raw.Value.Password);

        var tokenEntry = CredentialStore.Read("CynoNix_Cloak_PortalToken");
        // The token entry's UserName is preferred for the displayed email; the VPN username is
        // used when that entry is absent.
        Account = new AccountSnapshot
        {
            Email              = tokenEntry?.UserName ?? raw.Value.UserName,
            PlanName           = "Offline",
            SubscriptionStatus = "unverified",
            IsActive           = true
        };

        _log.Warn("Portal unreachable - continuing with saved VPN credentials.");
        return new(LoginOutcome.Success, "Signed in offline.", Account);
    }

    public async Task SignOutAsync(CancellationToken ct = default)
    {
        // Revocation is awaited before local state is cleared; if the portal can't be reached or
        // rejects it, the user is still signed out here.
        if (_portal.HasToken && !IsDirectCredentialsMode)
        {
            try { await _portal.RevokeAsync(ct).ConfigureAwait(false); }
            catch (PortalException ex) { _log.Warn($"Token revocation failed: {ex.Message}"); }
        }

        _portal.SetToken(null);
        // Every saved entry is wiped, including the Cloak identity if CredentialStore holds it
        // under the same store.
        CredentialStore.ClearAll();
        Account = null;
        VpnCredentials = null;
        IsDirectCredentialsMode = false;
        _log.Info("Signed out.");
        SignedOut?.Invoke();
    }

    private static string Mask(string email)
    {
        var at = email.IndexOf('@');
        if (at <= 1) return "***";
        return email[0] + new string('*', Math.Max(1, at - 1)) + email[at..];
    }
}
