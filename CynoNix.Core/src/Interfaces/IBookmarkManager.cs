/*
 * Holds bookmarked server hostnames, which callers can check, toggle, add and remove.
 */
namespace CynoNix.Core.Interfaces;

public interface IBookmarkManager
{
    IReadOnlySet<string> GetAll();
    bool IsBookmarked(string hostname);
    void Toggle(string hostname);
    void Add(string hostname);
    void Remove(string hostname);
}
