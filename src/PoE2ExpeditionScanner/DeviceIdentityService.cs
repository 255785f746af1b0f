using System.Security.Cryptography;
using System.Text;

namespace PoE2ExpeditionScanner;

/// <summary>
/// The hashes the licence server binds an activation to. Both stay the same on every start.
/// </summary>
internal sealed class DeviceIdentityService
{
    public DeviceIdentityService(SecureEntitlementStore store)
    {
        DeviceHash = Hash(Environment.MachineName + "\n" + Environment.UserName);
        InstallationHash = Hash(store.InstallationId());
    }

    /// <summary>
    /// Lowercase hex SHA-256 of this machine's name and the user's name.
    /// </summary>
    public string DeviceHash { get; }

    /// <summary>
    /// Lowercase hex SHA-256 of this installation's id.
    /// </summary>
    public string InstallationHash { get; }

    private static string Hash(string value) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}

/// <summary>
/// The older store, kept for the device identity: it holds the installation id in the folder of
/// V2SecureStore, protected the same way.
/// </summary>
internal sealed class SecureEntitlementStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("installation id");
    private static string FilePath => Path.Combine(LicenseDataCache.AppFolder, "installation.bin");

    /// <summary>
    /// The id is made at random the first time. A missing or unreadable file gets a new one.
    /// </summary>
    public string InstallationId()
    {
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is IOException or CryptographicException) { }
        var id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(LicenseDataCache.AppFolder);
        File.WriteAllBytes(FilePath, ProtectedData.Protect(
            Encoding.UTF8.GetBytes(id), Entropy, DataProtectionScope.CurrentUser));
        return id;
    }
}
