namespace CynoNix.Cloak.Core;

/// <summary>
/// Where the program's files live: the install folder beside the executable, and a per-user data
/// folder under the local application data folder.
/// </summary>
public static class AppPaths
{
    public static string InstallDirectory => AppContext.BaseDirectory;

    /// <summary>ck-client.exe on Windows; other systems have no .exe suffix.</summary>
    public static string CloakClientExe =>
        Path.Combine(InstallDirectory, OperatingSystem.IsWindows() ? "ck-client.exe" : "ck-client");

    public static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CynoNix", "Cloak");

    public static string CloakConfigFile => Path.Combine(DataDirectory, "ckclient.json");
    public static string CloakServersFile => Path.Combine(DataDirectory, "cloak-servers.json");
    public static string LogFile => Path.Combine(DataDirectory, "cynonix-cloak.log");

    public static void EnsureCreated() => Directory.CreateDirectory(DataDirectory);
}
