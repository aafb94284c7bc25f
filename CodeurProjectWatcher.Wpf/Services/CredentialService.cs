using Meziantou.Framework.Win32;

namespace CodeurProjectWatcher.Wpf.Services;

/// <summary>
/// Keeps the IONOS sign-in and the OpenAI key in the Windows Credential Manager, one entry per
/// target name.
/// </summary>
public static class CredentialService
{
    public static bool TryLoad(string target, out string userName, out string secret)
    {
        Credential? credential = CredentialManager.ReadCredential(target);

        userName = credential?.UserName ?? "";
        secret = credential?.Password ?? "";

        return credential is not null;
    }

    /// <summary>
    /// Returns false when Windows refuses to store the entry, so the caller can tell the user.
    /// </summary>
    public static bool Save(string target, string userName, string secret)
    {
        try
        {
            CredentialManager.WriteCredential(target, userName, secret, CredentialPersistence.LocalMachine);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static void Delete(string target)
    {
        CredentialManager.TryDeleteCredential(target);
    }
}
