/*
 * Checks that the device signing service signs a newline-joined canonical request with a key that
 * persists between instances, and that the session store returns what it saved but returns null
 * once the file is altered or deleted.
 */
using System.Security.Cryptography;
using System.Text;

public class DeviceAndStoreTests
{
    private static string Sha256Hex(byte[] value) => Convert.ToHexStringLower(SHA256.HashData(value));

    [Fact]
    public void Proof_headers_carry_a_device_signature_over_the_six_fields()
    {
        using var signer = new DeviceSigningService();
        byte[] body = Encoding.UTF8.GetBytes("""{"x":1}""");

        var proof = signer.ProofHeaders("post", "/v2/scans/evaluate", body, "token");

        // Rebuilds the canonical string the test expects: uppercased method, path, timestamp
        // header, nonce, and the lowercase hex SHA-256 of the body and of the token, joined by
        // newlines.
        byte[] canonical = Encoding.UTF8.GetBytes(string.Join('\n', "POST", "/v2/scans/evaluate",
            proof.Headers["X-Device-Timestamp"], proof.Nonce, Sha256Hex(body), Sha256Hex(Encoding.UTF8.GetBytes("token"))));
        using var publicKey = ECDsa.Create();
        publicKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(signer.PublicKeyBase64), out _);
        // IeeeP1363 is the fixed-width r‖s form, so the header must hold a raw 64-byte P-256
        // signature rather than DER.
        Assert.True(publicKey.VerifyData(canonical, Convert.FromBase64String(proof.Headers["X-Device-Signature"]),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        Assert.Equal(Sha256Hex(canonical), proof.RequestHash);
        // A second instance yields the same public key, so the device key survives beyond one
        // object.
        using var again = new DeviceSigningService();
        Assert.Equal(signer.PublicKeyBase64, again.PublicKeyBase64);
    }

    [Fact]
    public void The_session_store_loads_what_it_saved_and_nothing_once_corrupt_or_deleted()
    {
        var store = new V2SecureStore();
        var session = new V2StoredLicense("entitlement", "refresh", "access", DateTimeOffset.UtcNow.AddHours(1));

        store.Save(session);
        Assert.Equal(session, new V2SecureStore().Load());

        var file = Path.Combine(LicenseDataCache.AppFolder, "license-v2.bin");
        var bytes = File.ReadAllBytes(file);
        // Flipping one bit of the last byte corrupts the protected blob; Load must then return
        // null rather than throw.
        bytes[^1] ^= 1;
        File.WriteAllBytes(file, bytes);
        Assert.Null(store.Load());

        // Saved again so that Delete acts on a file that exists.
        store.Save(session);
        store.Delete();
        Assert.Null(store.Load());
    }
}
