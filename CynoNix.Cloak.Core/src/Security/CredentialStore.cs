using Meziantou.Framework.Win32;

namespace CynoNix.Cloak.Core.Security;

/// <summary>
/// The program's saved secrets, each a CynoNix_Cloak_* entry in Windows Credential Manager.
/// </summary>
public static class CredentialStore
{
    private const string Prefix = "CynoNix_Cloak_";

    public static (string UserName, string Password)? Read(string target)
    {
        var credential = CredentialManager.ReadCredential(target);
        return credential is null ? null : (credential.UserName ?? "", credential.Password ?? "");
    }

    public static void Save(string target, string userName, string password) =>
        CredentialManager.WriteCredential(target, userName, password, CredentialPersistence.LocalMachine);

    /// <summary>Removes every CynoNix_Cloak_* entry, the Cloak identity included.</summary>
    public static void ClearAll()
    {
        foreach (var credential in CredentialManager.EnumerateCredentials(Prefix + "*"))
            CredentialManager.DeleteCredential(credential.ApplicationName);
    }
}
