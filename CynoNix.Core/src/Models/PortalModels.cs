/*
 * Request and response shapes for the account portal's JSON API, with snake_case keys fixed by
 * JsonPropertyName. The token, profile, subscription, dedicated-IP and VPN-credential calls each
 * have a root type that wraps nested objects. Failures share the error_code/message pair in
 * PortalErrorResponse. Nearly every field is nullable, so an absent key deserializes to null
 * rather than failing. Dates stay as raw strings, leaving any parsing to the code that reads them.
 */
using System.Text.Json.Serialization;

namespace CynoNix.Core.Models;

/// <summary>
/// Portal-contract shapes for the account API. The JSON casing must stay in step
/// with the portal because the desktop app reads these directly.
/// </summary>
public sealed class PortalSubscriptionInfo
{
    [JsonPropertyName("has_subscription")]
    public bool HasSubscription { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("plan")]
    public PortalPlanInfo? Plan { get; set; }

    [JsonPropertyName("billing_cycle")]
    public string? BillingCycle { get; set; }

    /// <summary>
    /// Period dates are kept as unparsed strings; any format handling happens wherever they are
    /// read.
    /// </summary>
    [JsonPropertyName("current_period_start")]
    public string? CurrentPeriodStart { get; set; }

    [JsonPropertyName("current_period_end")]
    public string? CurrentPeriodEnd { get; set; }

    /// <summary>
    /// Nullable so that a missing key stays null instead of reading as zero days.
    /// </summary>
    [JsonPropertyName("days_until_renewal")]
    public int? DaysUntilRenewal { get; set; }

    [JsonPropertyName("payment_gateway")]
    public string? PaymentGateway { get; set; }

    [JsonPropertyName("cancelled_at")]
    public string? CancelledAt { get; set; }
}

public sealed class PortalDedicatedIpResponse
{
    /// <summary>
    /// Defaults to an empty list, so a body without the key gives zero entries instead of null.
    /// </summary>
    [JsonPropertyName("dedicated_ips")]
    public List<PortalDedicatedIp> DedicatedIps { get; set; } = [];
}

public sealed class PortalDedicatedIp
{
    [JsonPropertyName("ip_address")]
    public string IpAddress { get; set; } = string.Empty;

    [JsonPropertyName("location_code")]
    public string LocationCode { get; set; } = string.Empty;

    [JsonPropertyName("location_name")]
    public string LocationName { get; set; } = string.Empty;

    [JsonPropertyName("assigned_at")]
    public string? AssignedAt { get; set; }
}

public sealed class PortalPlanInfo
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("slug")]
    public string? Slug { get; set; }
}

public sealed class TokenResponse
{
    /// <summary>
    /// Defaults to empty rather than null, so a response without the key yields an empty string.
    /// </summary>
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = string.Empty;

    /// <summary>
    /// Older auth responses still embed the VPN credentials; newer ones leave both out.
    /// </summary>
    [JsonPropertyName("vpn_username")]
    public string? VpnUsername { get; set; }

    /// <summary>
    /// Null whenever the response leaves the key out, the same as VpnUsername.
    /// </summary>
    [JsonPropertyName("vpn_password")]
    public string? VpnPassword { get; set; }
}

public sealed class PortalMeResponse
{
    [JsonPropertyName("user")]
    public PortalUser? User { get; set; }

    [JsonPropertyName("plan")]
    public PortalPlanInfo? Plan { get; set; }

    [JsonPropertyName("account")]
    public PortalAccount? Account { get; set; }
}

public sealed class PortalUser
{
    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("last_name")]
    public string? LastName { get; set; }
}

public sealed class PortalAccount
{
    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }
}

public sealed class PortalSubscriptionResponse
{
    [JsonPropertyName("subscription")]
    public PortalSubscriptionInfo? Subscription { get; set; }

    [JsonPropertyName("vpn")]
    public PortalVpnStatus? Vpn { get; set; }
}

public sealed class PortalVpnStatus
{
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>
    /// A nullable bool separates an absent key, which stays null, from an explicit false.
    /// </summary>
    [JsonPropertyName("override")]
    public bool? Override { get; set; }

    [JsonPropertyName("support_tier")]
    public string? SupportTier { get; set; }
}

/// <summary>
/// When there are no credentials the portal still answers, with error_code and message saying why.
/// </summary>
public sealed class PortalVpnCredentialsResponse
{
    [JsonPropertyName("credentials")]
    public PortalVpnCredentials? Credentials { get; set; }

    /// <summary>
    /// Shares its key names with PortalErrorResponse, so the same error_code/message pair is read
    /// whether or not credentials come back.
    /// </summary>
    [JsonPropertyName("error_code")]
    public string? ErrorCode { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    /// <summary>
    /// Computed from Credentials and excluded by JsonIgnore, so it is never read from or written to
    /// the payload.
    /// </summary>
    [JsonIgnore]
    public bool HasCredentials => Credentials is not null;
}

public sealed class PortalVpnCredentials
{
    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("password")]
    public string Password { get; set; } = string.Empty;
}

/// <summary>
/// The body of every failed portal call.
/// </summary>
public sealed class PortalErrorResponse
{
    [JsonPropertyName("error_code")]
    public string? ErrorCode { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}
