// Stand-in for the Windows CNG key store (CngKey, ECDsaCng) on other systems, where the
// framework's types throw PlatformNotSupportedException. A named P-256 key is kept as a PKCS#8
// file in the user's data folder and signs for real. Declared in the namespace of
// DeviceSigningService, so these types take the place of the framework's there.
using System.Security.Cryptography;

namespace PoE2ExpeditionScanner;

internal sealed class CngKey : IDisposable
{
    private CngKey(ECDsa key) => Key = key;

    internal ECDsa Key { get; }

    public static bool Exists(string keyName, CngProvider provider) => File.Exists(PathFor(keyName));

    public static CngKey Open(string keyName, CngProvider provider)
    {
        var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(File.ReadAllBytes(PathFor(keyName)), out _);
        return new CngKey(key);
    }

    public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters parameters)
    {
        if (algorithm != CngAlgorithm.ECDsaP256)
            throw new NotSupportedException($"The key store stand-in makes only {CngAlgorithm.ECDsaP256} keys.");
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var path = PathFor(keyName);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, key.ExportPkcs8PrivateKey());
        return new CngKey(key);
    }

    private static string PathFor(string keyName) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CngKeyStore", keyName + ".p8");

    public void Dispose() => Key.Dispose();
}

internal sealed class ECDsaCng : ECDsa
{
    private readonly ECDsa _key;

    public ECDsaCng(CngKey key)
    {
        // Like the real ECDsaCng, it holds its own copy, so the caller may dispose the CngKey.
        _key = ECDsa.Create(key.Key.ExportParameters(true));
        KeySizeValue = _key.KeySize;
    }

    public CngAlgorithm HashAlgorithm { get; set; } = CngAlgorithm.Sha256;

    public override byte[] SignHash(byte[] hash) => _key.SignHash(hash);

    public override bool VerifyHash(byte[] hash, byte[] signature) => _key.VerifyHash(hash, signature);

    public override ECParameters ExportParameters(bool includePrivateParameters) =>
        _key.ExportParameters(includePrivateParameters);

    protected override void Dispose(bool disposing)
    {
        if (disposing) _key.Dispose();
        base.Dispose(disposing);
    }
}
