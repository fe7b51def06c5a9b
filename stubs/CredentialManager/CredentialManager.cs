// Stand-in for the NuGet package Meziantou.Framework.Win32.CredentialManager, which wraps Windows
// Credential Manager. Built into CynoNix.Cloak.Core in place of the package where there is no
// Windows. It has only the members that CredentialStore calls and keeps the entries in a JSON file
// in the user's local data folder, readable by that user alone.
using System.Text.Json;

namespace Meziantou.Framework.Win32;

public enum CredentialPersistence
{
    LocalMachine = 2
}

public sealed record Credential(string ApplicationName, string UserName, string Password);

public static class CredentialManager
{
    private static readonly object Gate = new();

    private static string StoreFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "credential-manager-stand-in.json");

    public static Credential? ReadCredential(string applicationName)
    {
        lock (Gate) return Load().GetValueOrDefault(applicationName);
    }

    public static void WriteCredential(string applicationName, string userName, string secret, CredentialPersistence persistence)
    {
        lock (Gate)
        {
            var all = Load();
            all[applicationName] = new Credential(applicationName, userName, secret);
            Store(all);
        }
    }

    public static void DeleteCredential(string applicationName)
    {
        lock (Gate)
        {
            var all = Load();
            if (all.Remove(applicationName)) Store(all);
        }
    }

    /// <summary>As on Windows, a filter ending in '*' matches every name that starts with the rest.</summary>
    public static IReadOnlyList<Credential> EnumerateCredentials(string filter)
    {
        lock (Gate)
        {
            var all = Load().Values;
            return filter.EndsWith('*')
                ? all.Where(c => c.ApplicationName.StartsWith(filter[..^1], StringComparison.OrdinalIgnoreCase)).ToList()
                : all.Where(c => c.ApplicationName.Equals(filter, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }

    private static Dictionary<string, Credential> Load() =>
        File.Exists(StoreFile)
            ? new(JsonSerializer.Deserialize<Dictionary<string, Credential>>(File.ReadAllText(StoreFile))!, StringComparer.OrdinalIgnoreCase)
            : new(StringComparer.OrdinalIgnoreCase);

    private static void Store(Dictionary<string, Credential> all)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StoreFile)!);
        File.WriteAllText(StoreFile, JsonSerializer.Serialize(all));
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(StoreFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
}
