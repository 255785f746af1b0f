using System.Security.Cryptography;
using System.Text;

namespace PoE2ExpeditionScanner;

internal sealed class DeviceSigningService : IDisposable
{
    private const string KeyName = "POE2ExpeditionRadar.DeviceSigning.v2";
    private readonly ECDsa _key;

    public DeviceSigningService()
    {
        // The key persists under a fixed name in the user's software key store, so the same key
        // pair survives restarts. Renaming KeyName creates a new key with a different
        // PublicKeyBase64. ExportPolicy None keeps the private key unexportable. ECDsaCng takes
        // its own copy of the key handle, so this one is released at the end of the constructor.
        using CngKey key = CngKey.Exists(KeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider)
            ? CngKey.Open(KeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider)
            : CngKey.Create(CngAlgorithm.ECDsaP256, KeyName, new CngKeyCreationParameters
            {
                Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
                ExportPolicy = CngExportPolicies.None,
                KeyUsage = CngKeyUsages.Signing,
                KeyCreationOptions = CngKeyCreationOptions.None
            });
        _key = new ECDsaCng(key) { HashAlgorithm = CngAlgorithm.Sha256 };
    }

    public string PublicKeyBase64 => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

    public DeviceProof ProofHeaders(string method, string target, byte[] body, string bearerToken)
    {
        string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        string nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        string bodyHash = Convert.ToHexStringLower(SHA256.HashData(body));
        string bearerHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(bearerToken)));
        // The six fields are joined by '\n' in a fixed order. The verifier must rebuild exactly
        // this string, so changing order, casing or separator breaks signatures. Only a hash of
        // the bearer token is signed.
        byte[] canonical = Encoding.UTF8.GetBytes(string.Join('\n', method.ToUpperInvariant(), target, timestamp, nonce, bodyHash, bearerHash));
        // P1363 gives fixed-length r||s, 64 bytes for P-256, not DER.
        byte[] signature = _key.SignData(canonical, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return new DeviceProof(new Dictionary<string, string> { ["X-Device-Timestamp"] = timestamp, ["X-Device-Nonce"] = nonce, ["X-Device-Signature"] = Convert.ToBase64String(signature) }, nonce, Convert.ToHexStringLower(SHA256.HashData(canonical)));
    }

    public void Dispose() => _key.Dispose();
}
