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
    /// Portal dates stay as strings, so any date format the portal sends still deserializes, and
    /// parsing is left to callers.
    /// </summary>
    [JsonPropertyName("current_period_start")]
    public string? CurrentPeriodStart { get; set; }

    [JsonPropertyName("current_period_end")]
    public string? CurrentPeriodEnd { get; set; }

    /// <summary>
    /// Nullable, so an absent or null value stays distinct from zero days.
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
    /// Defaults to empty, so a response without "dedicated_ips" yields no entries rather than null.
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
