using CynoNix.Cloak.Core.Models;
using CynoNix.Cloak.Core.Security;
using CynoNix.Cloak.Core.Services;
using PortalStandIn;

namespace CynoNix.Tests;

/// <summary>Sign-in against the stand-in portal, hosted in-process on a free loopback port.</summary>
public class AuthenticationTests : IDisposable
{
    private const string Alice = "alice@example.com";
    private readonly PortalServer _portal = new(Path.Combine(AppContext.BaseDirectory, "accounts.json"));
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own portal on its own port,
    /// with fresh tokens and failure counts.
    /// </summary>
    private readonly string _url = $"http://127.0.0.1:{PortAllocator.Allocate()}/";

    public AuthenticationTests()
    {
        _portal.Start(_url);
        // The credential store outlives the instance, so entries from an earlier test must go
        // before they restore a session here.
        CredentialStore.ClearAll();
    }

    public void Dispose() => _portal.Dispose();

    private AuthenticationService NewAuth(string? url = null) => new(new PortalApiClient(url ?? _url));

    private async Task<AuthenticationService> SignInAliceAsync()
    {
        _portal.SetSubscription(Alice, "active", "active");
        var auth = NewAuth();
        Assert.True((await auth.LoginAsync(Alice, "alice-pass", null, remember: true)).IsSuccess);
        return auth;
    }

    [Fact]
    public async Task PortalSignInFillsTheAccountAndRemembersOnlyWhenAsked()
    {
        _portal.SetSubscription(Alice, "active", "active");
        var auth = NewAuth();

        Assert.True((await auth.LoginAsync(Alice, "alice-pass", null, remember: false)).IsSuccess);
        // Without remember, not even the portal token is saved.
        Assert.Null(CredentialStore.Read("CynoNix_Cloak_PortalToken"));

        // The padded email must be trimmed, since the saved login below holds Alice without
        // spaces.
        var result = await auth.LoginAsync(" " + Alice + " ", "alice-pass", null, remember: true);

        Assert.Equal((LoginOutcome.Success, "Signed in."), (result.Outcome, result.Message));
        Assert.Equal(("Standard", "alice01", "Archer", "active", "active"),
            (auth.Account!.PlanName, auth.Account.Username, auth.Account.LastName, auth.Account.SubStatus, auth.Account.VpnStatus));
        Assert.Equal(new VpnCredentials("vpn_alice", "vpn-alice-secret"), auth.VpnCredentials);
        Assert.Equal((Alice, "alice-pass"), CredentialStore.Read("CynoNix_Cloak_LoginCredentials"));
        Assert.Equal(("vpn_alice", "vpn-alice-secret"), CredentialStore.Read("CynoNix_Cloak_UserCredentials"));
        Assert.Equal(Alice, CredentialStore.Read("CynoNix_Cloak_PortalToken")!.Value.UserName);
    }

    [Fact]
    public async Task TwoFactorCodeMissingOrWrong()
    {
        var auth = NewAuth();

        var missing = await auth.LoginAsync("bob@example.com", "bob-pass", null, remember: false);
        var wrong = await auth.LoginAsync("bob@example.com", "bob-pass", "000000", remember: false);
        // Bob is never given a subscription, so even the right code ends at SubscriptionInactive
        // and leaves him signed out.
        var right = await auth.LoginAsync("bob@example.com", "bob-pass", "246810", remember: false);

        Assert.Equal((LoginOutcome.TwoFactorRequired, "Two-factor authentication required."), (missing.Outcome, missing.Message));
        Assert.Equal((LoginOutcome.TwoFactorRequired, "Invalid 2FA code."), (wrong.Outcome, wrong.Message));
        Assert.Equal(LoginOutcome.SubscriptionInactive, right.Outcome);
        Assert.False(auth.IsSignedIn);
    }

    [Fact]
    public async Task WrongPasswordsInARowAreThrottled()
    {
        var auth = NewAuth();
        for (var i = 0; i < 5; i++)
        {
            var wrong = await auth.LoginAsync(Alice, "nope", null, remember: false);
            Assert.Equal((LoginOutcome.InvalidCredentials, "Invalid email or password."), (wrong.Outcome, wrong.Message));
        }

        var throttled = await auth.LoginAsync(Alice, "alice-pass", null, remember: false);

        Assert.Equal((LoginOutcome.Throttled, "Too many failed sign-ins. Try again in a few minutes."),
                     (throttled.Outcome, throttled.Message));
    }

    [Fact]
    public async Task UnreachablePortalIsANetworkErrorButBlankFieldsNeverReachIt()
    {
        // Nothing is started on this freshly allocated port, so any request fails as a network
        // error. The blank cases getting InvalidCredentials shows they are refused before any
        // request.
        var auth = NewAuth($"http://127.0.0.1:{PortAllocator.Allocate()}/");

        var blank = await auth.LoginAsync(" ", "alice-pass", null, remember: false);
        var noPassword = await auth.LoginAsync(Alice, "", null, remember: false);
        var down = await auth.LoginAsync(Alice, "alice-pass", null, remember: false);

        Assert.Equal((LoginOutcome.InvalidCredentials, "Enter your email and password."), (blank.Outcome, blank.Message));
        Assert.Equal(LoginOutcome.InvalidCredentials, noPassword.Outcome);
        Assert.Equal(LoginOutcome.NetworkError, down.Outcome);
    }

    [Theory]
    [InlineData(Alice, null, null, LoginOutcome.SubscriptionInactive, "This account has no active subscription.")]
    [InlineData(Alice, "expired", null, LoginOutcome.SubscriptionInactive, "Your subscription has expired.")]
    [InlineData("wendy@example.com", "active", "active", LoginOutcome.SubscriptionInactive, "Your plan (WireGuard Basic) is WireGuard-only")]
    [InlineData("paul@example.com", "active", "active", LoginOutcome.SubscriptionInactive, "Your VPN account is still being set up.")]
    [InlineData("frank@example.com", "active", "active", LoginOutcome.NotASubscriber, "This portal account doesn't have a VPN subscription.")]
    public async Task AccountsWithoutAUsableSubscriptionAreTurnedAway(string email, string? sub, string? vpn,
                                                                      LoginOutcome outcome, string message)
    {
        if (sub is not null) _portal.SetSubscription(email, sub, vpn);
        var password = email.Split('@')[0] + "-pass";
        var auth = NewAuth();

        var result = await auth.LoginAsync(email, password, null, remember: true);

        Assert.Equal(outcome, result.Outcome);
        // StartsWith, since some messages go on past the checked text, such as the WireGuard-only
        // one.
        Assert.StartsWith(message, result.Message);
        Assert.Null(auth.Account);
        Assert.Null(CredentialStore.Read("CynoNix_Cloak_LoginCredentials"));
    }

    [Fact]
    public async Task DirectCredentialsSignInAndRestoreWithoutThePortal()
    {
        var auth = NewAuth();
        Assert.Equal(LoginOutcome.InvalidCredentials, auth.LoginDirect("vpnuser", " ", remember: true).Outcome);

        var result = auth.LoginDirect(" vpnuser ", "vpn-pass", remember: true);

        Assert.Equal((LoginOutcome.Success, "Signed in with VPN credentials."), (result.Outcome, result.Message));
        Assert.True(auth.IsDirectCredentialsMode);
        Assert.Equal(("vpnuser", "vpn-pass"), CredentialStore.Read("CynoNix_Cloak_UserCredentials"));

        var restored = NewAuth();
        // Without directMode only a portal restore is tried, and no portal login was saved.
        Assert.Equal(LoginOutcome.InvalidCredentials, (await restored.TryRestoreSessionAsync(directMode: false)).Outcome);
        Assert.True((await restored.TryRestoreSessionAsync(directMode: true)).IsSuccess);
        Assert.Equal(new VpnCredentials("vpnuser", "vpn-pass"), restored.VpnCredentials);
    }

    [Fact]
    public async Task RestoreUsesTheSavedTokenThenTheSavedPasswordOnceItIsRevoked()
    {
        await SignInAliceAsync();
        var token = CredentialStore.Read("CynoNix_Cloak_PortalToken")!.Value.Password;

        var fromToken = NewAuth();
        Assert.Equal(LoginOutcome.Success, (await fromToken.TryRestoreSessionAsync(directMode: false)).Outcome);
        // Restoring from a live token keeps that token rather than signing in again.
        Assert.Equal(token, CredentialStore.Read("CynoNix_Cloak_PortalToken")!.Value.Password);

        var client = new PortalApiClient(_url);
        client.SetToken(token);
        // Revoking the saved token forces the next restore to sign in with the saved password,
        // which issues a new token.
        await client.RevokeAsync(default);

        var fromPassword = NewAuth();
        Assert.Equal(LoginOutcome.Success, (await fromPassword.TryRestoreSessionAsync(directMode: false)).Outcome);
        Assert.NotEqual(token, CredentialStore.Read("CynoNix_Cloak_PortalToken")!.Value.Password);
        Assert.Equal("Standard", fromPassword.Account!.PlanName);
    }

    [Fact]
    public async Task RestoreGoesOfflineWhenThePortalIsDown()
    {
        await SignInAliceAsync();
        // With the portal gone, the restore falls back to the saved entries and reports the
        // Offline plan.
        _portal.Dispose();

        var auth = NewAuth();
        var result = await auth.TryRestoreSessionAsync(directMode: false);

        Assert.Equal((LoginOutcome.Success, "Signed in offline."), (result.Outcome, result.Message));
        Assert.Equal((Alice, "Offline"), (auth.Account!.Email, auth.Account.PlanName));
        Assert.Equal(new VpnCredentials("vpn_alice", "vpn-alice-secret"), auth.VpnCredentials);

        // An empty saved password still restores offline.
        CredentialStore.Save("CynoNix_Cloak_LoginCredentials", Alice, "");
        Assert.Equal("Signed in offline.", (await NewAuth().TryRestoreSessionAsync(directMode: false)).Message);
    }

    [Fact]
    public async Task SignOutRevokesTheTokenAndClearsEverySavedEntry()
    {
        var auth = await SignInAliceAsync();
        var token = CredentialStore.Read("CynoNix_Cloak_PortalToken")!.Value.Password;
        // Saved so the check below shows that sign-out clears the Cloak identity entry as well.
        CredentialStore.Save("CynoNix_Cloak_Identity", "uid", "key");
        var signedOut = false;
        auth.SignedOut += () => signedOut = true;

        await auth.SignOutAsync();

        Assert.True(signedOut);
        Assert.False(auth.IsSignedIn);
        Assert.All(["PortalToken", "LoginCredentials", "UserCredentials", "Identity"],
            t => Assert.Null(CredentialStore.Read("CynoNix_Cloak_" + t)));
        var client = new PortalApiClient(_url);
        client.SetToken(token);
        // The revoked token must be rejected with 401.
        var rejected = await Assert.ThrowsAsync<PortalException>(() => client.GetMeAsync(default));
        Assert.Equal(401, rejected.StatusCode);

        auth = await SignInAliceAsync();
        // Sign-out with the portal unreachable must still drop the local session and the saved
        // token.
        _portal.Dispose();
        await auth.SignOutAsync();
        Assert.False(auth.IsSignedIn);
        Assert.Null(CredentialStore.Read("CynoNix_Cloak_PortalToken"));
    }
}
