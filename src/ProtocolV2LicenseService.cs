/*
 * Manages this device's license session. It loads a stored session, checks the signed entitlement
 * and access token against the device hash and signing key, and activates or refreshes through the
 * API client, publishing each result through Current and Changed. Public calls (data refresh, scan
 * evaluation, market queries) first make sure the access token has more than a minute left. If the
 * server answers ACCESS_EXPIRED or INVALID_SESSION, they force one refresh and retry once.
 * Refreshes are serialized by a one-slot semaphore. Server responses become the session only after
 * Save verifies them.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed class ProtocolV2LicenseService : IDisposable
{
    /// <summary>
    /// The device hash from this service is compared against every entitlement and access token.
    /// </summary>
    private readonly DeviceIdentityService _device;
    private readonly SecureEntitlementStore _legacyIdentityStore = new();
    private readonly V2SecureStore _store = new();
    private readonly DeviceSigningService _signer = new();
    private readonly V2LicenseApiClient _api;
    /// <summary>
    /// One-slot gate so only one refresh runs at a time; queued callers re-check expiry in
    /// RefreshSessionAsync once they get in.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private readonly string _appVersion;
    /// <summary>
    /// Null until InitializeAsync loads a stored session or Save stores one; set back to null when
    /// the server rejects the refresh token.
    /// </summary>
    private V2StoredLicense? _session;

    public LicenseSnapshot Current { get; private set; } =
        new(LicenseState.Uninitialized, "License not checked.");
    public event Action<LicenseSnapshot>? Changed;

    public ProtocolV2LicenseService(string appVersion)
    {
        _appVersion = appVersion;
        _device = new DeviceIdentityService(_legacyIdentityStore);
        _api = new V2LicenseApiClient(_signer);
    }

    public async Task InitializeAsync(CancellationToken token = default)
    {
        _session = _store.Load();
        // A missing session, or an entitlement that fails verification, belongs to another device
        // or lacks the "scanner" feature, asks for activation without contacting the server.
        if (_session is null || !TryClaims(_session.Entitlement, out var claims))
        {
            Set(new LicenseSnapshot(LicenseState.Invalid,
                "Enter your license code to activate this device."));
            return;
        }

        // The stored token counts only if it verifies, is a protocol-3 "v3_access" token for this
        // device and has over a minute left, the same margin EnsureAccessAsync uses.
        var scannerReady = SignedPayloadVerifier.TryVerify<V3AccessClaims>(
                               _session.AccessToken, out var access)
                           && access?.Type == "v3_access"
                           && access.ProtocolVersion == 3
                           && access.DeviceHash == _device.DeviceHash
                           && access.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1);
        // Any failed check forces a refresh; API and network failures become a snapshot here
        // instead of escaping, while other exceptions still propagate.
        if (claims.ExpiresAt <= DateTimeOffset.UtcNow ||
            _session.AccessExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(1) ||
            !scannerReady)
        {
            try { await RefreshSessionAsync(token, force: true); }
            catch (LicenseApiException ex) { Set(MapError(ex)); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                Set(new LicenseSnapshot(LicenseState.ServerUnavailable,
                    "Connect to the Internet to renew the scan session."));
            }
            return;
        }

        // Shown expiry prefers LicenseExpiresAt and falls back to the entitlement's ExpiresAt when
        // it is at or before the Unix epoch, as a default value is.
        Set(new LicenseSnapshot(LicenseState.ValidOnline,
            "License ready. Internet is required when scanning.",
            claims.Plan,
            claims.LicenseExpiresAt > DateTimeOffset.UnixEpoch ? claims.LicenseExpiresAt : claims.ExpiresAt));
    }

    public async Task ActivateAsync(string key, CancellationToken token = default)
    {
        // Activating is published before the network call; each path afterwards replaces it,
        // success through Save and failures through the catch blocks.
        Set(new LicenseSnapshot(LicenseState.Activating, "Activating license…"));
        try
        {
            var response = await _api.ActivateAsync(key.Trim(), _device, _appVersion, token);
            Save(response);
        }
        catch (LicenseApiException ex) { Set(MapError(ex)); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Set(new LicenseSnapshot(LicenseState.ServerUnavailable,
                "License server unavailable."));
        }
        catch (Exception ex)
        {
            // Anything else, including the CryptographicException Save throws on failed
            // verification, is shown as Invalid with its message.
            Set(new LicenseSnapshot(LicenseState.Invalid, ex.Message));
        }
    }

    public Task<string> RefreshOffsetsAsync(CancellationToken token = default) =>
        RefreshDataAsync(token);

    public async Task<string> RefreshDataAsync(
        CancellationToken token = default)
    {
        await EnsureAccessAsync(token);
        // A missing "manifest" property makes GetProperty throw; a null value is passed on as an
        // empty string.
        var bootstrap = await _api.BootstrapAsync(_session!.AccessToken, token);
        var signedManifest = bootstrap.GetProperty("manifest").GetString() ?? "";
        // The manifest is trusted only when its signature verifies and its type is "v2_bootstrap";
        // the asset hashes checked below come from it.
        if (!SignedPayloadVerifier.TryVerify<V2BootstrapManifest>(
                signedManifest, out var manifest) ||
            manifest?.Type != "v2_bootstrap")
            throw new CryptographicException("V2 bootstrap signature is invalid.");

        Directory.CreateDirectory(LicenseDataCache.DirectoryPath);
        // Assets download one after another, so a failure stops the rest while earlier cache files
        // have already been replaced.
        await DownloadVerifiedAssetAsync(manifest.Offsets, "v2/assets/offsets",
            "offsets-v2.json", "offsets.json", _api.DownloadAssetAsync, token);
        await DownloadVerifiedAssetAsync(manifest.Recipes, "v2/assets/recipes",
            "recipes-v2.json", "recipes.json", _api.DownloadAssetAsync, token);
        await DownloadVerifiedAssetAsync(manifest.Prices, "v2/assets/prices",
            "prices-v2.json", "prices.json", _api.DownloadAssetAsync, token);
        return manifest.Version;
    }

    /// <summary>
    /// fallbackPath is used when the manifest gives no URL; label only names the asset in error
    /// messages.
    /// </summary>
    private async Task DownloadVerifiedAssetAsync(ReleaseAsset asset, string fallbackPath,
        string cacheName, string label,
        Func<string, string, CancellationToken, Task<byte[]>> download,
        CancellationToken token)
    {
        // An empty expected hash rejects the asset before any download, so unhashed data is never
        // written.
        var expected = asset.Sha256.Trim();
        if (string.IsNullOrWhiteSpace(expected))
            throw new CryptographicException($"{label} is missing from the signed bootstrap manifest.");
        var path = string.IsNullOrWhiteSpace(asset.Url) ? fallbackPath : asset.Url;
        var bytes = await download(path, _session!.AccessToken, token);
        var actual = Convert.ToHexStringLower(SHA256.HashData(bytes));
        // Compared ignoring case because the manifest's hex may be upper case while the local hash
        // is lower case.
        if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException($"{label} failed SHA-256 verification.");
        var destination = LicenseDataCache.PathFor(cacheName);
        // Bytes go to a .tmp sibling first and are then moved over the destination, so a failed
        // write leaves the previous cache file in place.
        var temp = destination + ".tmp";
        await File.WriteAllBytesAsync(temp, bytes, token);
        File.Move(temp, destination, overwrite: true);
    }

    public async Task<ScanResultPayload> EvaluateAsync(
        NormalizedScanRequest request, CancellationToken token)
    {
        try
        {
            await EnsureAccessAsync(token);
            ScanResultPayload result;
            // On an expired or invalid session, the session is force-refreshed once and the
            // request retried once; a second failure propagates.
            try { result = await _api.EvaluateAsync(request, _session!.AccessToken, token); }
            catch (LicenseApiException ex) when (ex.Code is "ACCESS_EXPIRED" or "INVALID_SESSION")
            {
                await RefreshSessionAsync(token, force: true);
                result = await _api.EvaluateAsync(request, _session!.AccessToken, token);
            }
            // The result must echo this request's idempotency key and this device's hash,
            // otherwise it is rejected like a bad signature.
            if (result.IdempotencyKey != request.IdempotencyKey ||
                result.DeviceHash != _device.DeviceHash)
                throw new CryptographicException("Scan result signature is invalid.");
            return result;
        }
        catch (LicenseApiException ex)
        {
            // A transient server error while scanning is allowed leaves Current unchanged, so one
            // failed scan does not demote a working license; any other API error updates it, and
            // the exception is always rethrown.
            if (!IsTransientServerError(ex) || !Current.CanScan)
                Set(MapError(ex));
            throw;
        }
    }

    public async Task<FlipMarketResponse?> GetFlipMarketAsync(
        string category = "Currency", CancellationToken token = default)
    {
        // Unlike EvaluateAsync, the market calls do not map API errors into Current; they reach
        // the caller unchanged.
        await EnsureAccessAsync(token);
        try { return await _api.FlipMarketAsync(category, _session!.AccessToken, token); }
        catch (LicenseApiException ex) when (ex.Code is "ACCESS_EXPIRED" or "INVALID_SESSION")
        {
            await RefreshSessionAsync(token, force: true);
            return await _api.FlipMarketAsync(category, _session!.AccessToken, token);
        }
    }

    public async Task<FlipAnalyzeResponse?> AnalyzeFlipAsync(
        FlipAnalyzeRequest request, CancellationToken token = default)
    {
        await EnsureAccessAsync(token);
        try { return await _api.AnalyzeFlipAsync(request, _session!.AccessToken, token); }
        catch (LicenseApiException ex) when (ex.Code is "ACCESS_EXPIRED" or "INVALID_SESSION")
        {
            await RefreshSessionAsync(token, force: true);
            return await _api.AnalyzeFlipAsync(request, _session!.AccessToken, token);
        }
    }

    public async Task<MarketOpportunitiesResponse?> GetMarketOpportunitiesAsync(
        MarketOpportunitiesRequest request, CancellationToken token = default)
    {
        // Same refresh-once-and-retry pattern as the flip calls.
        await EnsureAccessAsync(token);
        try
        {
            return await _api.MarketOpportunitiesAsync(
                request, _session!.AccessToken, token);
        }
        catch (LicenseApiException ex)
            when (ex.Code is "ACCESS_EXPIRED" or "INVALID_SESSION")
        {
            await RefreshSessionAsync(token, force: true);
            return await _api.MarketOpportunitiesAsync(
                request, _session!.AccessToken, token);
        }
    }

    /// <summary>
    /// With 45 seconds of access left a refresh happens; with 90 seconds it does not.
    /// </summary>
    private async Task EnsureAccessAsync(CancellationToken token)
    {
        if (_session is null)
            throw new LicenseApiException("AUTH_REQUIRED", HttpStatusCode.Unauthorized);
        if (_session.AccessExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(1))
            await RefreshSessionAsync(token);
    }

    private async Task RefreshSessionAsync(CancellationToken token, bool force = false)
    {
        // The wait sits outside the try, so a cancelled wait never releases a slot it did not
        // take.
        await _refreshGate.WaitAsync(token);
        try
        {
            if (_session is null)
                throw new LicenseApiException("AUTH_REQUIRED", HttpStatusCode.Unauthorized);
            // Unforced callers queued behind another refresh return here once that refresh has
            // extended the session, avoiding duplicate refresh requests.
            if (!force && _session.AccessExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1))
                return;
            try
            {
                var response = await _api.RefreshAsync(
                    _session.RefreshToken, _device, _appVersion, token);
                Save(response);
            }
            catch (LicenseApiException ex) when (ex.Code is "INVALID_SESSION"
                or "LICENSE_EXPIRED" or "LICENSE_REVOKED" or "LICENSE_SUSPENDED"
                or "DEVICE_MISMATCH")
            {
                // These rejections wipe both the in-memory and the stored session, so later calls
                // fail with AUTH_REQUIRED until reactivation; other errors keep the session for a
                // retry.
                _session = null;
                _store.Delete();
                throw;
            }
        }
        finally { _refreshGate.Release(); }
    }

    /// <summary>
    /// Both checks run before any state changes, so nothing is stored or published unless
    /// entitlement and token pass.
    /// </summary>
    private void Save(V2ActivationResponse response)
    {
        if (!TryClaims(response.Entitlement, out var claims))
            throw new CryptographicException("Invalid entitlement signature.");
        // The token must match this activation, this device and this device's public key, and its
        // fingerprint must equal the lowercase hex SHA-256 of that key's UTF-8 bytes.
        if (!SignedPayloadVerifier.TryVerify<V3AccessClaims>(response.AccessToken, out var access) ||
            access is null || access.Type != "v3_access" || access.ProtocolVersion != 3 ||
            access.ExpiresAt <= DateTimeOffset.UtcNow ||
            access.ActivationId != claims.ActivationId ||
            access.DeviceHash != _device.DeviceHash ||
            access.DevicePublicKey != _signer.PublicKeyBase64 ||
            access.DeviceKeyFingerprint != Convert.ToHexStringLower(
                SHA256.HashData(Encoding.UTF8.GetBytes(access.DevicePublicKey))))
            throw new CryptographicException("Invalid protocol v3 access token.");
        _session = new V2StoredLicense(
            response.Entitlement, response.RefreshToken,
            response.AccessToken, response.AccessExpiresAt);
        // Persisted before the snapshot is published, so listeners react to a state already saved.
        _store.Save(_session);
        Set(new LicenseSnapshot(LicenseState.ValidOnline,
            "License active. Internet is required when scanning.",
            claims.Plan,
            claims.LicenseExpiresAt > DateTimeOffset.UnixEpoch ? claims.LicenseExpiresAt : claims.ExpiresAt));
    }

    /// <summary>
    /// A valid signature alone is not enough: the claims must name this device and include the
    /// "scanner" feature.
    /// </summary>
    private bool TryClaims(string compact, out EntitlementClaims claims)
    {
        if (!SignedPayloadVerifier.TryVerify<EntitlementClaims>(compact, out claims) ||
            claims is null || claims.DeviceHash != _device.DeviceHash ||
            !claims.Features.Contains("scanner"))
            return false;
        return true;
    }

    /// <summary>
    /// Known codes get their own states; any other code is ServerUnavailable when transient and
    /// Invalid otherwise, with the code appended to the message.
    /// </summary>
    private static LicenseSnapshot MapError(LicenseApiException ex) => ex.Code switch
    {
        "LICENSE_EXPIRED" => new(LicenseState.Expired, "This license has expired."),
        "LICENSE_REVOKED" or "LICENSE_SUSPENDED" =>
            new(LicenseState.Revoked, "This license has been disabled."),
        "DEVICE_LIMIT_REACHED" or "DEVICE_MISMATCH" =>
            new(LicenseState.DeviceMismatch, "This license is attached to another device."),
        "UPGRADE_REQUIRED" => new(LicenseState.Invalid, "Application 3.0 or newer is required."),
        _ when IsTransientServerError(ex) =>
            new(LicenseState.ServerUnavailable,
                "License server is temporarily unavailable: " + ex.Code),
        _ => new(LicenseState.Invalid, "License validation failed: " + ex.Code),
    };

    /// <summary>
    /// A status of 503 with any code counts as transient, as does a 4xx carrying
    /// "DATA_UNAVAILABLE".
    /// </summary>
    private static bool IsTransientServerError(LicenseApiException ex) =>
        (int)ex.Status >= 500 || ex.Code is "SERVER_ERROR" or "REQUEST_FAILED" or "DATA_UNAVAILABLE";

    /// <summary>
    /// Current is updated before handlers run, so a handler that reads Current sees the new value.
    /// </summary>
    private void Set(LicenseSnapshot value) { Current = value; Changed?.Invoke(value); }
    public void Dispose() { _refreshGate.Dispose(); _signer.Dispose(); }
}
