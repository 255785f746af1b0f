using System.Buffers.Text;
using System.Text.Json;

namespace PoE2ExpeditionScanner;

/// <summary>
/// Checks compact signed values: base64url of the JSON payload, a dot, base64url of the server's
/// Ed25519 signature over the payload bytes.
/// </summary>
internal static class SignedPayloadVerifier
{
    /// <summary>
    /// The server's key, the one V2LicenseApiClient checks signed envelopes with.
    /// </summary>
    private static readonly byte[] ServerPublicKey =
        Convert.FromBase64String("KUxAMCcYjQffEL+s1CyFV7FUZ06Qr0+uPVTKPLFZ3b4=");

    /// <summary>
    /// Only a payload whose signature verifies is deserialized. Any failure gives false.
    /// </summary>
    public static bool TryVerify<T>(string compact, out T? value)
    {
        value = default;
        try
        {
            var parts = compact.Split('.');
            if (parts.Length != 2) return false;
            byte[] payload = Base64Url.DecodeFromChars(parts[0]);
            if (!Chaos.NaCl.Ed25519.Verify(Base64Url.DecodeFromChars(parts[1]), payload, ServerPublicKey))
                return false;
            value = JsonSerializer.Deserialize<T>(payload);
            return value is not null;
        }
        catch { return false; }
    }
}
