/*
 * Wraps the HTTP API of a license server. Activation posts plain JSON. Every other call goes
 * through SignedMessage, which attaches a bearer token when there is one and adds the proof
 * headers from DeviceSigningService over the method, canonical target, body bytes and token.
 * SendAsync gives each call its own timeout. ReadJsonAsync or ThrowApiAsync then turns the
 * response into a typed result or a LicenseApiException. Scan and flip/market responses must also
 * pass signature checks and be bound to the request's nonce and hash, and to the activation_id
 * read from the access token. Each instance shares one HttpClient and one signer across all calls.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

sealed class V2LicenseApiClient
{
    /// <summary>
    /// Property names in server JSON are matched to the C# types without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Scan evaluation gets a 75-second window, while every other call is limited to 20 seconds.
    /// </summary>
    private static readonly TimeSpan ScanRequestTimeout = TimeSpan.FromSeconds(75);
    private readonly DeviceSigningService _signer;
    /// <summary>
    /// The client's own timeout is disabled, because SendAsync applies a timeout for each call
    /// through a linked token; otherwise HttpClient's 100-second default would also apply.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = LicenseConfiguration.ApiBaseUri, Timeout = Timeout.InfiniteTimeSpan };
    public V2LicenseApiClient(DeviceSigningService signer) { _signer = signer; }

    /// <summary>
    /// Activation is the only call sent without proof headers or an Authorization header; it sends
    /// the signer's public key together with the device and installation hashes.
    /// </summary>
    public Task<V2ActivationResponse> ActivateAsync(string key, DeviceIdentityService device, string appVersion, CancellationToken token)
        => SendActivationAsync(
            "v2/licenses/activate",
            new { license_key = key, device_hash = device.DeviceHash, installation_hash = device.InstallationHash, public_key = _signer.PublicKeyBase64, app_version = appVersion },
            token);

    /// <summary>
    /// Refresh is signed but passes a null access token, so it gets no Authorization header and the
    /// proof is computed with an empty token string.
    /// </summary>
    public Task<V2ActivationResponse> RefreshAsync(string refreshToken, DeviceIdentityService device, string appVersion, CancellationToken token)
        => SendSignedAsync<V2ActivationResponse>(HttpMethod.Post, "v2/auth/refresh", new { refresh_token = refreshToken, device_hash = device.DeviceHash, app_version = appVersion }, null, token);

    public Task<JsonElement> BootstrapAsync(string accessToken, CancellationToken token)
        => SendSignedAsync<JsonElement>(HttpMethod.Get, "v2/client/bootstrap", null, accessToken, token);

    public Task<byte[]> DownloadOffsetsAsync(string accessToken, CancellationToken token)
        => DownloadAssetAsync("v2/assets/offsets", accessToken, token);

    public Task<byte[]> DownloadRecipesAsync(string path, string accessToken, CancellationToken token)
        => DownloadAssetAsync(path, accessToken, token);

    public Task<byte[]> DownloadPricesAsync(string path, string accessToken, CancellationToken token)
        => DownloadAssetAsync(path, accessToken, token);

    public Task<byte[]> DownloadAssetAsync(string path, string accessToken, CancellationToken token)
        => SendSignedBytesAsync(HttpMethod.Get, NormalizeRelativePath(path), accessToken, token);

    /// <summary>
    /// The scan result comes back as a signed string under "result". It is accepted only if
    /// SignedPayloadVerifier validates it, its type is "scan_result", it echoes this request's
    /// proof nonce and hash, and it names the caller's activation.
    /// </summary>
    public async Task<ScanResultPayload> EvaluateAsync(NormalizedScanRequest request, string accessToken, CancellationToken token)
    {
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(request);
        var signed = SignedMessage(HttpMethod.Post, "v2/scans/evaluate", body, accessToken);
        using var message = signed.Message;
        using var response = await SendAsync(message, ScanRequestTimeout, "Scan authorization", token).ConfigureAwait(false);
        var envelope = await ReadJsonAsync<JsonElement>(response, token).ConfigureAwait(false);
        // If "result" is absent, GetProperty throws KeyNotFoundException; that exception is not
        // wrapped as a CryptographicException here.
        var resultString = envelope.GetProperty("result").GetString() ?? "";
        if (!SignedPayloadVerifier.TryVerify<ScanResultPayload>(resultString, out var scanResult) || scanResult == null ||
            scanResult.Type != "scan_result" || scanResult.RequestNonce != signed.Proof.Nonce ||
            scanResult.RequestHash != signed.Proof.RequestHash)
            throw new CryptographicException("Scan result is not bound to this request.");
        // Reads activation_id from the access token's first dot-separated segment, decoded as
        // base64url JSON.
        using var accessDoc = JsonDocument.Parse(Base64UrlDecode(accessToken.Split('.', 2)[0]));
        if (scanResult.ActivationId != accessDoc.RootElement.GetProperty("activation_id").GetString())
            throw new CryptographicException("Scan result belongs to another activation.");
        return scanResult;
    }

    /// <summary>
    /// The category is escaped here; CanonicalTarget unescapes it and escapes it again, so the
    /// signed target has the same form as the sent query.
    /// </summary>
    public Task<FlipMarketResponse> FlipMarketAsync(string category, string accessToken, CancellationToken token)
        => SendSignedEnvelopeAsync<FlipMarketResponse>(HttpMethod.Get, "v2/flip/market?category=" + Uri.EscapeDataString(category), null, accessToken, "flip_market", token);

    public Task<FlipAnalyzeResponse> AnalyzeFlipAsync(FlipAnalyzeRequest request, string accessToken, CancellationToken token)
        => SendSignedEnvelopeAsync<FlipAnalyzeResponse>(HttpMethod.Post, "v2/flip/analyze", request, accessToken, "flip_analyze", token);

    public Task<MarketOpportunitiesResponse> MarketOpportunitiesAsync(MarketOpportunitiesRequest request, string accessToken, CancellationToken token)
        => SendSignedEnvelopeAsync<MarketOpportunitiesResponse>(HttpMethod.Post, "v2/market/opportunities", request, accessToken, "market_opportunities", token);

    private async Task<V2ActivationResponse> SendActivationAsync(string path, object body, CancellationToken token)
    {
        byte[] encoded = JsonSerializer.SerializeToUtf8Bytes(body);
        using var message = new HttpRequestMessage(HttpMethod.Post, path) { Content = new ByteArrayContent(encoded) };
        message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        message.Headers.TryAddWithoutValidation("X-Protocol-Version", "3");
        using var response = await SendAsync(message, DefaultRequestTimeout, "License server request", token).ConfigureAwait(false);
        return await ReadJsonAsync<V2ActivationResponse>(response, token).ConfigureAwait(false);
    }

    /// <summary>
    /// A null body becomes an empty array, so SignedMessage adds no content or content type and the
    /// proof covers zero bytes.
    /// </summary>
    private async Task<T> SendSignedAsync<T>(HttpMethod method, string path, object? body, string? accessToken, CancellationToken token)
    {
        byte[] encoded = body == null ? Array.Empty<byte>() : JsonSerializer.SerializeToUtf8Bytes(body);
        using var message = SignedMessage(method, path, encoded, accessToken).Message;
        using var response = await SendAsync(message, DefaultRequestTimeout, "License server request", token).ConfigureAwait(false);
        return await ReadJsonAsync<T>(response, token).ConfigureAwait(false);
    }

    /// <summary>
    /// The response is a signed envelope. The key id must match the one known key, and the Ed25519
    /// signature over the raw payload must verify. Only then is the payload parsed, checked against
    /// the request and deserialized into T.
    /// </summary>
    private async Task<T> SendSignedEnvelopeAsync<T>(HttpMethod method, string path, object? body, string accessToken, string expectedType, CancellationToken token)
    {
        byte[] encodedRequest = body == null ? Array.Empty<byte>() : JsonSerializer.SerializeToUtf8Bytes(body);
        var signed = SignedMessage(method, path, encodedRequest, accessToken);
        using var message = signed.Message;
        using var response = await SendAsync(message, DefaultRequestTimeout, "License server request", token).ConfigureAwait(false);
        var envelope = await ReadJsonAsync<SignedEnvelope>(response, token).ConfigureAwait(false);
        byte[] payload;
        try
        {
            if (envelope.KeyId != "production-1") throw new CryptographicException("Server response uses an unknown signing key.");
            payload = Base64UrlDecode(envelope.Payload);
            byte[] signature = Base64UrlDecode(envelope.Signature);
            // Fixed Ed25519 public key used for every envelope check.
            byte[] publicKey = Convert.FromBase64String("KUxAMCcYjQffEL+s1CyFV7FUZ06Qr0+uPVTKPLFZ3b4=");
            if (!Chaos.NaCl.Ed25519.Verify(signature, payload, publicKey))
                throw new CryptographicException("Server response signature is invalid.");

            using var meta = JsonDocument.Parse(payload);
            var root = meta.RootElement;
            // Replay and misrouting checks: the type must match, the payload must echo this
            // request's nonce and hash, and expires_at must still be in the future.
            if (root.GetProperty("type").GetString() != expectedType ||
                root.GetProperty("request_nonce").GetString() != signed.Proof.Nonce ||
                root.GetProperty("request_hash").GetString() != signed.Proof.RequestHash ||
                root.GetProperty("expires_at").GetDateTimeOffset() <= DateTimeOffset.UtcNow)
                throw new CryptographicException("Server response is not bound to this request.");
            using var accessDoc = JsonDocument.Parse(Base64UrlDecode(accessToken.Split('.', 2)[0]));
            if (root.GetProperty("activation_id").GetString() !=
                accessDoc.RootElement.GetProperty("activation_id").GetString())
                throw new CryptographicException("Server response belongs to another activation.");
        }
        catch (Exception ex) when (ex is not CryptographicException)
        {
            // Missing properties, bad base64 or invalid JSON surface as CryptographicException
            // with the original as inner exception; CryptographicExceptions raised above pass
            // through unchanged.
            throw new CryptographicException("Signed server response is malformed.", ex);
        }
        // Deserialization happens only after every check has passed; a payload of JSON null throws
        // InvalidDataException.
        return JsonSerializer.Deserialize<T>(payload, JsonOptions)
            ?? throw new InvalidDataException("Signed server response is empty.");
    }

    /// <summary>
    /// Used for asset downloads. It returns the raw body bytes with no JSON parsing and no
    /// signature check, and throws LicenseApiException on a non-success status.
    /// </summary>
    private async Task<byte[]> SendSignedBytesAsync(HttpMethod method, string path, string accessToken, CancellationToken token)
    {
        using var message = SignedMessage(method, path, Array.Empty<byte>(), accessToken).Message;
        using var response = await SendAsync(message, DefaultRequestTimeout, "License server request", token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) await ThrowApiAsync(response, token).ConfigureAwait(false);
        return await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage message, TimeSpan timeout,
        string operation, CancellationToken token)
    {
        // The linked source fires on either the caller's cancellation or the timeout. The default
        // completion option buffers the whole body before SendAsync returns, so the download is
        // inside the timeout too.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeoutSource.CancelAfter(timeout);
        try
        {
            return await _http.SendAsync(message, timeoutSource.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!token.IsCancellationRequested && timeoutSource.IsCancellationRequested)
        {
            // Only a timeout is turned into TimeoutException, for example "Scan authorization did
            // not finish within 75 seconds…". A cancellation by the caller propagates as
            // OperationCanceledException.
            throw new TimeoutException($"{operation} did not finish within {(int)timeout.TotalSeconds} seconds. Check your connection and try again.", ex);
        }
    }

    /// <summary>
    /// Returns the request together with its proof; the caller owns and disposes the message. It
    /// keeps Proof.Nonce and Proof.RequestHash to check that the response is bound to this request.
    /// </summary>
    private (HttpRequestMessage Message, DeviceProof Proof) SignedMessage(HttpMethod method, string path, byte[] body, string? accessToken)
    {
        var message = new HttpRequestMessage(method, path);
        if (body.Length > 0)
        {
            message.Content = new ByteArrayContent(body);
            message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        if (!string.IsNullOrWhiteSpace(accessToken))
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        message.Headers.TryAddWithoutValidation("X-Protocol-Version", "3");
        // The proof is computed over the canonical target rather than the raw path, so a leading
        // slash or the order of query pairs does not change it.
        var proof = _signer.ProofHeaders(method.Method, CanonicalTarget(path), body, accessToken ?? "");
        foreach (var header in proof.Headers)
            message.Headers.TryAddWithoutValidation(header.Key, header.Value);
        return (message, proof);
    }

    /// <summary>
    /// Normalizes a path for signing. "v2/x?b=2&amp;a=1" becomes "/v2/x?a=1&amp;b=2". Pairs are
    /// sorted by key and then value in ordinal order, empty pairs are dropped, and a key with no
    /// "=" gets an empty value, rendered "key=".
    /// </summary>
    private static string CanonicalTarget(string path)
    {
        var pieces = path.Split('?', 2);
        string canonicalPath = "/" + pieces[0].TrimStart('/');
        if (pieces.Length == 1 || string.IsNullOrEmpty(pieces[1])) return canonicalPath;
        var pairs = pieces[1].Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(item => item.Split('=', 2))
            .Select(item => new
            {
                Key = Uri.UnescapeDataString(item[0]),
                Value = item.Length > 1 ? Uri.UnescapeDataString(item[1]) : ""
            })
            .OrderBy(item => item.Key, StringComparer.Ordinal)
            .ThenBy(item => item.Value, StringComparer.Ordinal)
            .Select(item => Uri.EscapeDataString(item.Key) + "=" + Uri.EscapeDataString(item.Value));
        return canonicalPath + "?" + string.Join("&", pairs);
    }

    private static string NormalizeRelativePath(string path)
        => Uri.TryCreate(path, UriKind.Absolute, out var uri) ? uri.PathAndQuery.TrimStart('/') : path.TrimStart('/');

    private static byte[] Base64UrlDecode(string value)
    {
        value = value.Replace('-', '+').Replace('_', '/');
        // Restores standard base64 and pads to a multiple of 4. For example, a 22-character string
        // gets (4 - 2) % 4 = 2 "=" characters, and a 24-character one gets none.
        return Convert.FromBase64String(value.PadRight(value.Length + ((4 - value.Length % 4) % 4), '='));
    }

    /// <summary>
    /// A non-success status never reaches deserialization; a body of JSON null throws
    /// InvalidDataException.
    /// </summary>
    private static async Task<T> ReadJsonAsync<T>(HttpResponseMessage response, CancellationToken token)
    {
        if (!response.IsSuccessStatusCode) await ThrowApiAsync(response, token).ConfigureAwait(false);
        byte[] bytes = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
        return JsonSerializer.Deserialize<T>(bytes, JsonOptions)
            ?? throw new InvalidDataException("License server returned an empty response.");
    }

    /// <summary>
    /// Always throws. It uses the body's "code" property as the error code, and any parse failure
    /// or missing property leaves it as "SERVER_ERROR".
    /// </summary>
    private static async Task ThrowApiAsync(HttpResponseMessage response, CancellationToken token)
    {
        string body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        string code = "SERVER_ERROR";
        try { code = JsonDocument.Parse(body).RootElement.GetProperty("code").GetString() ?? code; }
        catch { }
        throw new LicenseApiException(code, response.StatusCode);
    }
}
