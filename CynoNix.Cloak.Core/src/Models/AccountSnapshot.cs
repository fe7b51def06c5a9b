namespace CynoNix.Cloak.Core.Models;

/// <summary>
/// What the signed-in account looks like: filled from the portal after sign-in, or set by hand for
/// direct credentials and offline restore.
/// </summary>
public sealed class AccountSnapshot
{
    public string Email { get; set; } = "";
    public string? LastName { get; set; }
    public string? PlanName { get; set; }
    public string PlanSlug { get; set; } = "";
    public string? Username { get; set; }
    public string? Status { get; set; }
    public string? SubStatus { get; set; }
    public string? VpnStatus { get; set; }
    public bool VpnOverride { get; set; }
    public string? SupportTier { get; set; }
    public string? SubscriptionStatus { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>The OpenVPN username and password the tunnel signs in with.</summary>
public sealed record VpnCredentials(string Username, string Password);
