/*
 * Lists and edits stored dedicated servers; Remove and Update find the server by hostname.
 */
using CynoNix.Core.Models;

namespace CynoNix.Core.Interfaces;

public interface IDedicatedServerManager
{
    List<DedicatedServer> GetAll();
    void Add(DedicatedServer server);
    void Remove(string hostname);
    void Update(string oldHostname, DedicatedServer updated);
}
