using System.Net;
using System.Text.Json.Serialization;

namespace PoE2ExpeditionScanner;

/// <summary>
/// One data file named by the signed bootstrap manifest. An empty Url means the fixed server path.
/// </summary>
internal sealed class ReleaseAsset
{
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
}

/// <summary>
/// The session V2SecureStore keeps at rest.
/// </summary>
internal sealed record V2StoredLicense(
    string Entitlement, string RefreshToken, string AccessToken, DateTimeOffset AccessExpiresAt);

/// <summary>
/// The server's answer to activation and refresh. The entitlement and the access token are
/// compact signed values that SignedPayloadVerifier checks.
/// </summary>
internal sealed class V2ActivationResponse
{
    [JsonPropertyName("entitlement")] public string Entitlement { get; set; } = "";
    [JsonPropertyName("refresh_token")] public string RefreshToken { get; set; } = "";
    [JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
    [JsonPropertyName("access_expires_at")] public DateTimeOffset AccessExpiresAt { get; set; }
}

internal sealed class SignedEnvelope
{
    [JsonPropertyName("key_id")] public string KeyId { get; set; } = "";
    [JsonPropertyName("payload")] public string Payload { get; set; } = "";
    [JsonPropertyName("signature")] public string Signature { get; set; } = "";
}

/// <summary>
/// A refusal by the licence server, or AUTH_REQUIRED when there is no session. Code is the
/// server's error code.
/// </summary>
internal sealed class LicenseApiException(string code, HttpStatusCode status)
    : Exception("License request failed: " + code)
{
    public string Code { get; } = code;
    public HttpStatusCode Status { get; } = status;
}

internal enum LicenseState
{
    Uninitialized,
    Activating,
    ValidOnline,
    Invalid,
    Expired,
    Revoked,
    DeviceMismatch,
    ServerUnavailable
}

internal sealed record LicenseSnapshot(
    LicenseState State, string Message, string? Plan = null, DateTimeOffset? ExpiresAt = null)
{
    public bool CanScan => State == LicenseState.ValidOnline;
}

internal sealed class EntitlementClaims
{
    [JsonPropertyName("activation_id")] public string ActivationId { get; set; } = "";
    [JsonPropertyName("device_hash")] public string DeviceHash { get; set; } = "";
    [JsonPropertyName("features")] public string[] Features { get; set; } = [];
    [JsonPropertyName("plan")] public string Plan { get; set; } = "";
    [JsonPropertyName("expires_at")] public DateTimeOffset ExpiresAt { get; set; }
    [JsonPropertyName("license_expires_at")] public DateTimeOffset LicenseExpiresAt { get; set; }
}

internal sealed class V3AccessClaims
{
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("protocol_version")] public int ProtocolVersion { get; set; }
    [JsonPropertyName("activation_id")] public string ActivationId { get; set; } = "";
    [JsonPropertyName("device_hash")] public string DeviceHash { get; set; } = "";
    [JsonPropertyName("device_public_key")] public string DevicePublicKey { get; set; } = "";
    [JsonPropertyName("device_key_fingerprint")] public string DeviceKeyFingerprint { get; set; } = "";
    [JsonPropertyName("expires_at")] public DateTimeOffset ExpiresAt { get; set; }
}
