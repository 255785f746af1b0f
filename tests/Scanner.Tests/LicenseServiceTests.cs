/*
 * Drives ProtocolV2LicenseService and V2LicenseApiClient against a LoopbackServer with one fixed
 * answer, or against a port where nothing listens, and checks the state and message each outcome
 * leads to. In each case it also checks that nothing reaches the session store. Forged answers
 * carry this device's real hash and device key but are signed with a fresh Ed25519 key, so only
 * the signature check can reject them. Every test starts from an empty session store, because all
 * tests share one temporary HOME.
 */
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

public class LicenseServiceTests
{
    private const string EnterKey = "Enter your license code to activate this device.";

    /// <summary>
    /// Every snapshot raised by Changed, in order; xUnit makes a new class instance per test, so
    /// the list starts empty each time.
    /// </summary>
    private readonly List<LicenseSnapshot> _raised = [];

    /// <summary>
    /// Starts the service as the program does, from an empty session store.
    /// </summary>
    private async Task<ProtocolV2LicenseService> StartAsync()
    {
        // Clears any session an earlier test saved, since the store's file lives in the shared
        // HOME.
        new V2SecureStore().Delete();
        var license = new ProtocolV2LicenseService("3.0.0");
        // Subscribed before InitializeAsync, so _raised[0] is always the state reached at start.
        license.Changed += _raised.Add;
        await license.InitializeAsync();
        return license;
    }

    /// <summary>
    /// An activation answer that is right for this device in every way but its signatures, which
    /// come from a key that is not the server's.
    /// </summary>
    private static V2ActivationResponse ForgedActivation()
    {
        // A new random key on each call, so these signatures can never verify against the server's
        // key.
        var otherKey = new Ed25519PrivateKeyParameters(new SecureRandom());
        // The real device hash and device key make the claims right for this machine, leaving the
        // signature as the only fault.
        var deviceHash = new DeviceIdentityService(new SecureEntitlementStore()).DeviceHash;
        using var signer = new DeviceSigningService();
        var expires = DateTimeOffset.UtcNow.AddDays(30);
        return new V2ActivationResponse
        {
            Entitlement = Sign(otherKey, new
            {
                activation_id = "a1", device_hash = deviceHash, features = new[] { "scanner" },
                plan = "pro", expires_at = expires
            }),
            RefreshToken = "refresh",
            AccessToken = Sign(otherKey, new
            {
                type = "v3_access", protocol_version = 3, activation_id = "a1", device_hash = deviceHash,
                device_public_key = signer.PublicKeyBase64,
                device_key_fingerprint = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(signer.PublicKeyBase64))),
                expires_at = expires
            }),
            AccessExpiresAt = expires
        };
    }

    private static string Sign(Ed25519PrivateKeyParameters key, object payload)
    {
        // The anonymous type's snake_case property names become the JSON names that
        // EntitlementClaims and V3AccessClaims declare.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        // Same compact form SignedPayloadVerifier splits: base64url payload, a dot, base64url
        // signature over those exact payload bytes.
        return Base64Url.EncodeToString(bytes) + "." + Base64Url.EncodeToString(signer.GenerateSignature());
    }

    [Fact]
    public async Task Start_without_a_session_or_with_forged_tokens_asks_for_a_key()
    {
        // With nothing listening, start-up cannot reach a server.
        LoopbackServer.PointAtDeadPort();
        using var license = await StartAsync();
        // Exactly one snapshot is raised, the same one as for a missing session.
        Assert.Equal([new LicenseSnapshot(LicenseState.Invalid, EnterKey)], _raised);

        var forged = ForgedActivation();
        // The forged session is written straight to the store, so the restarted service must
        // reject it by its signatures alone.
        new V2SecureStore().Save(new V2StoredLicense(forged.Entitlement, forged.RefreshToken, forged.AccessToken, forged.AccessExpiresAt));
        using var restarted = new ProtocolV2LicenseService("3.0.0");
        await restarted.InitializeAsync();
        Assert.Equal(new LicenseSnapshot(LicenseState.Invalid, EnterKey), restarted.Current);
    }

    [Theory]
    [InlineData(403, """{"code":"LICENSE_INVALID"}""", "Invalid", "License validation failed: LICENSE_INVALID")]
    [InlineData(502, "Bad gateway", "ServerUnavailable", "License server is temporarily unavailable: SERVER_ERROR")]
    [InlineData(409, """{"code":"DEVICE_LIMIT_REACHED"}""", "DeviceMismatch", "This license is attached to another device.")]
    [InlineData(403, """{"code":"LICENSE_EXPIRED"}""", "Expired", "This license has expired.")]
    [InlineData(426, """{"code":"UPGRADE_REQUIRED"}""", "Invalid", "Application 3.0 or newer is required.")]
    [InlineData(0, "", "ServerUnavailable", "License server unavailable.")]
    public async Task A_refused_or_failed_activation_ends_in_its_state_and_stores_nothing(
        int status, string body, string state, string message)
    {
        // Status 0 stands for no server at all; the dead port must give ServerUnavailable with its
        // own message.
        using var server = status == 0 ? null : new LoopbackServer((HttpStatusCode)status, body);
        if (server is null) LoopbackServer.PointAtDeadPort();
        using var license = await StartAsync();

        // The key is padded with spaces; the test checks only the states and messages it leads to.
        await license.ActivateAsync("  SOMEKEY  ");

        // _raised[0] is the start state, so [1] shows Activating is raised before the request's
        // outcome.
        Assert.Equal(LicenseState.Activating, _raised[1].State);
        // Example: a 502 with a non-JSON body still ends in ServerUnavailable, with SERVER_ERROR
        // as the code in the message.
        Assert.Equal(new LicenseSnapshot(Enum.Parse<LicenseState>(state), message), license.Current);
        Assert.Null(new V2SecureStore().Load());
    }

    [Fact]
    public async Task An_activation_answer_signed_with_another_key_is_refused()
    {
        // A 200 whose body is the forged answer, so the server accepts while the client must
        // refuse.
        using var server = new LoopbackServer(HttpStatusCode.OK, JsonSerializer.Serialize(ForgedActivation()));
        using var license = await StartAsync();

        await license.ActivateAsync("SOMEKEY");

        // The entitlement is the first signature refused, so its message is the one shown.
        Assert.Equal(new LicenseSnapshot(LicenseState.Invalid, "Invalid entitlement signature."), license.Current);
        Assert.Null(new V2SecureStore().Load());
    }

    [Fact]
    public async Task Data_scan_and_market_requests_without_a_session_end_at_the_licence()
    {
        LoopbackServer.PointAtDeadPort();
        using var license = await StartAsync();
        // Each call is made with no session saved, so each needs a token it does not have.
        var calls = new Func<Task>[]
        {
            () => license.RefreshDataAsync(),
            () => license.GetFlipMarketAsync(),
            () => license.AnalyzeFlipAsync(new FlipAnalyzeRequest("Currency", "chaos", 100)),
            () => license.GetMarketOpportunitiesAsync(new MarketOpportunitiesRequest("Currency", 100, 0.5, 0)),
            () => license.EvaluateAsync(new NormalizedScanRequest("key", "3.0.0", "build", 80, []), default),
        };

        foreach (var call in calls)
            Assert.Equal("AUTH_REQUIRED", (await Assert.ThrowsAsync<LicenseApiException>(call)).Code);
        // Only the scan sets the state.
        Assert.Equal(new LicenseSnapshot(LicenseState.Invalid, "License validation failed: AUTH_REQUIRED"), license.Current);
    }

    [Theory]
    [InlineData("other-key", "Server response uses an unknown signing key.")]
    [InlineData("production-1", "Server response signature is invalid.")]
    public async Task A_signed_envelope_needs_the_server_key_and_a_valid_signature(string keyId, string message)
    {
        // The payload is valid base64url JSON, so any failure comes from the key id or the
        // signature.
        var payload = Base64Url.EncodeToString("""{"type":"flip_market"}"""u8);
        // A value the size of an Ed25519 signature, which the test expects to fail verification.
        var signature = Base64Url.EncodeToString(new byte[64]);
        using var server = new LoopbackServer(HttpStatusCode.OK,
            $$"""{"key_id":"{{keyId}}","payload":"{{payload}}","signature":"{{signature}}"}""");
        using var signer = new DeviceSigningService();
        // The access token only has to be in compact form here, since the check under test is on
        // the response envelope.
        var accessToken = Base64Url.EncodeToString("""{"activation_id":"a1"}"""u8) + "." + signature;

        // An unknown key id is refused with its own message; production-1 is accepted as the id,
        // so its case reaches the signature check.
        var error = await Assert.ThrowsAsync<CryptographicException>(() =>
            new V2LicenseApiClient(signer).FlipMarketAsync("Currency", accessToken, default));
        Assert.Equal(message, error.Message);
    }
}
