/*
 * Fetches the server list, optionally forcing a refresh, raises ServersUpdated with a new list,
 * and reads a remote version number.
 */
using CynoNix.Core.Models;

namespace CynoNix.Core.Interfaces;

public interface IServerListProvider
{
    event EventHandler<List<ServerInfo>>? ServersUpdated;
    Task<List<ServerInfo>> GetServersAsync(bool forceRefresh = false, CancellationToken ct = default);
    Task<int> GetRemoteVersionAsync(CancellationToken ct = default);
}
