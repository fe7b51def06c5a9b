namespace CynoNix.Core.Interfaces;

public interface ICredentialManager
{
    /// <summary>Stores username and password.</summary>
    bool SaveCredentials(string username, string password);

    /// <summary>Retrieves saved credentials, or null if none exist.</summary>
    (string Username, string Password)? GetCredentials();

    /// <summary>Deletes saved credentials.</summary>
    bool DeleteCredentials();

    /// <summary>
    /// Callers can check this before GetCredentials to skip a null result.
    /// </summary>
    bool HasSavedCredentials();

    /// <summary>Writes an auth file and returns its path.</summary>
    string CreateAuthFile(string username, string password);

    /// <summary>Deletes the temporary auth file.</summary>
    void CleanupAuthFile();
}
