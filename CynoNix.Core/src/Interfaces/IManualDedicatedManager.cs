/*
 * Stores manually entered dedicated servers; Remove and Exists find the server by address.
 */
using CynoNix.Core.Models;

namespace CynoNix.Core.Interfaces;

public interface IManualDedicatedManager
{
    List<ManualDedicatedServer> GetAll();
    void Add(ManualDedicatedServer entry);
    void Remove(string address);
    bool Exists(string address);
}
