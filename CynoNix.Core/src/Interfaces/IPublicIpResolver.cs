/*
 * Resolves the public IP and a location for an IP; either result can be null.
 */
namespace CynoNix.Core.Interfaces;

public interface IPublicIpResolver
{
    Task<string?> GetPublicIpAsync(CancellationToken ct = default);
    Task<string?> GetLocationAsync(string ip, CancellationToken ct = default);
}
