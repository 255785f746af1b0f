/*
 * Keeps one V2StoredLicense as JSON in a single file under local application data, encrypted with
 * Windows DPAPI for the current user. Load, Save and Delete all use that one path.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PoE2ExpeditionScanner;

internal sealed class V2SecureStore
{
    /// <summary>
    /// Protect and Unprotect must get the same entropy bytes, or stored files can no longer be
    /// decrypted.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("POE2 Expedition Radar licensing v2");
    private readonly string _directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PoE2ExpeditionRadar");
    private string SessionPath => Path.Combine(_directory, "license-v2.bin");

    public V2StoredLicense? Load()
    {
        // A missing file, data protected for another user, or bad JSON all return null, the same
        // result as having no stored license.
        try { return JsonSerializer.Deserialize<V2StoredLicense>(Unprotect(File.ReadAllBytes(SessionPath))); }
        catch { return null; }
    }
    public void Save(V2StoredLicense value)
    {
        Directory.CreateDirectory(_directory);
        File.WriteAllBytes(SessionPath, Protect(JsonSerializer.SerializeToUtf8Bytes(value)));
    }
    /// <summary>
    /// Delete ignores any error, so a locked file can stay on disk.
    /// </summary>
    public void Delete(){ try { if (File.Exists(SessionPath)) File.Delete(SessionPath); } catch {} }
    private static byte[] Protect(byte[] value)=>ProtectedData.Protect(value,Entropy,DataProtectionScope.CurrentUser);
    private static byte[] Unprotect(byte[] value)=>ProtectedData.Unprotect(value,Entropy,DataProtectionScope.CurrentUser);
}
