// Stand-in for the Chaos.NaCl package, which no registry here serves: the Ed25519 signature check
// the client calls, handed on to BouncyCastle.Cryptography.
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Chaos.NaCl;

internal static class Ed25519
{
    public static bool Verify(byte[] signature, byte[] message, byte[] publicKey)
    {
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey));
        verifier.BlockUpdate(message, 0, message.Length);
        return verifier.VerifySignature(signature);
    }
}
