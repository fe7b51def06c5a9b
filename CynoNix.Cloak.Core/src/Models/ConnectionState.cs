namespace CynoNix.Cloak.Core.Models;

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Error
}

/// <summary>The steps of a connect: sign-in, the Cloak check, the transport, then the tunnel.</summary>
public enum ConnectionStep
{
    None,
    SigningIn,
    CheckingEligibility,
    StartingTransport,
    StartingTunnel
}
