// Stand-in for the CynoNix portal, a sign-in and billing service that can't be had here. It serves
// the calls that PortalApiClient makes, on a loopback address, for the accounts in accounts.json.
// Billing is not served: every account answers with no active subscription and no active VPN
// status until a test's own in-process call to SetSubscription says otherwise. An account with an
// embedded_vpn_password gets it back in the sign-in answer, as older portals sent it.
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PortalStandIn;

public sealed class PortalServer : IDisposable
{
    private const int FailuresBeforeThrottle = 5;

    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, JsonObject> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string? Status, string? VpnStatus)> _billing = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _failures = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _tokens = [];

    public PortalServer(string accountsFile)
    {
        foreach (var account in JsonNode.Parse(File.ReadAllText(accountsFile))!.AsArray())
            _accounts[(string)account!["email"]!] = account.AsObject();
    }

    /// <summary>Starts answering at an address such as http://127.0.0.1:5080/.</summary>
    public void Start(string address)
    {
        _listener.Prefixes.Add(address.TrimEnd('/') + "/");
        _listener.Start();
        _ = ServeAsync();
    }

    /// <summary>Billing for tests: sets what the subscription call answers for this account.</summary>
    public void SetSubscription(string email, string? status, string? vpnStatus)
    {
        lock (_accounts) _billing[email] = (status, vpnStatus);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            catch (HttpListenerException) { continue; }

            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            int status;
            object reply;
            lock (_accounts) (status, reply) = Handle(context.Request, body);

            var bytes = JsonSerializer.SerializeToUtf8Bytes(reply);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private (int, object) Handle(HttpListenerRequest request, string body)
    {
        var route = $"{request.HttpMethod} {request.Url!.AbsolutePath.TrimEnd('/')}";
        if (route == "POST /api/auth/login") return Login(JsonNode.Parse(body)!);

        var header = request.Headers["Authorization"] ?? "";
        if (!header.StartsWith("Bearer ") || !_tokens.TryGetValue(header["Bearer ".Length..], out var email))
            return Error(401, "invalid_token", "Your session has ended. Sign in again.");
        var account = _accounts[email];
        var (subStatus, vpnStatus) = _billing.GetValueOrDefault(email, (null, "inactive"));
        var subscriber = (bool?)account["subscriber"] ?? true;

        switch (route)
        {
            case "GET /api/me":
                return (200, new
                {
                    user = new { email, last_name = (string?)account["last_name"] },
                    plan = account["plan"],
                    account = new { username = (string?)account["username"], status = (string?)account["status"] },
                });
            case "GET /api/subscription" or "GET /api/vpn/credentials" when !subscriber:
                return Error(403, "not_a_subscriber", "This account has no VPN subscription.");
            case "GET /api/subscription":
                return (200, new
                {
                    subscription = new { has_subscription = subStatus is not null, status = subStatus, plan = account["plan"] },
                    vpn = new { status = vpnStatus, @override = false, support_tier = "standard" },
                });
            case "GET /api/vpn/credentials":
                if (vpnStatus != "active")
                    return (200, new { credentials = (object?)null, error_code = "no_subscription", message = "No active subscription." });
                if (account["vpn_password"] is null)
                    return (200, new { credentials = (object?)null, error_code = (string?)account["error_code"], message = (string?)account["message"] });
                return (200, new { credentials = new { username = (string?)account["vpn_username"], password = (string?)account["vpn_password"] } });
            case "POST /api/auth/revoke":
                _tokens.Remove(header["Bearer ".Length..]);
                return (200, new { });
            default:
                return Error(404, "not_found", $"No route {route}.");
        }
    }

    private (int, object) Login(JsonNode form)
    {
        var email = (string?)form["email"] ?? "";
        var totp = (string?)form["totp"];
        if (_failures.GetValueOrDefault(email) >= FailuresBeforeThrottle)
            return Error(429, "login_throttled", "Too many failed sign-ins. Try again in a few minutes.");

        if (!_accounts.TryGetValue(email, out var account) || (string?)account["password"] != (string?)form["password"])
        {
            _failures[email] = _failures.GetValueOrDefault(email) + 1;
            return Error(401, "invalid_credentials", "Invalid email or password.");
        }
        _failures.Remove(email);

        if (account["totp"] is { } expected)
        {
            if (string.IsNullOrEmpty(totp)) return Error(401, "otp_required", "Enter your two-factor code.");
            if (totp != (string?)expected) return Error(401, "invalid_otp", "That two-factor code is wrong.");
        }

        var token = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
        _tokens[token] = (string)account["email"]!;
        return (200, new { access_token = token, vpn_password = (string?)account["embedded_vpn_password"] });
    }

    private static (int, object) Error(int status, string code, string message) =>
        (status, new { error_code = code, message });
}
