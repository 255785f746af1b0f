/*
 * Defines the JSON shape of a server's scan response: ScanResultPayload carries the envelope
 * fields and an array of ServerReward rows, and JsonPropertyName attributes map each property to
 * its snake_case key. System.Text.Json fills these types when a response is deserialized.
 */
using System.Text.Json.Serialization;

namespace PoE2ExpeditionScanner;

/// <summary>
/// A positional record, so the JSON keys bind through the constructor parameters. The price, value
/// and score fields are nullable doubles, so a missing or null key stays null and is not read as 0.
/// </summary>
internal sealed record ServerReward(
    [property: JsonPropertyName("station_id")] string StationId,
    [property: JsonPropertyName("reward")] string Reward,
    [property: JsonPropertyName("quantity")] int Quantity,
    [property: JsonPropertyName("slots")] int Slots,
    [property: JsonPropertyName("runes")] string Runes,
    [property: JsonPropertyName("anchor")] string Anchor,
    [property: JsonPropertyName("price_exalted")] double? PriceExalted,
    [property: JsonPropertyName("price_divine")] double? PriceDivine,
    [property: JsonPropertyName("adjusted_ev_exalted")] double? AdjustedEvExalted,
    [property: JsonPropertyName("market_score")] double? MarketScore,
    [property: JsonPropertyName("estimated_liquidity_percent")] double? EstimatedLiquidityPercent,
    [property: JsonPropertyName("market_recommendation")] string MarketRecommendation,
    [property: JsonPropertyName("market_quality")] string MarketQuality);

/// <summary>
/// The empty-string and empty-array defaults keep properties non-null when their keys are absent
/// from the JSON.
/// </summary>
internal sealed class ScanResultPayload
{
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("scan_id")] public string ScanId { get; set; } = "";
    [JsonPropertyName("server_time")] public DateTimeOffset ServerTime { get; set; }
    [JsonPropertyName("idempotency_key")] public string IdempotencyKey { get; set; } = "";
    [JsonPropertyName("data_version")] public string DataVersion { get; set; } = "";
    [JsonPropertyName("activation_id")] public string ActivationId { get; set; } = "";
    [JsonPropertyName("device_hash")] public string DeviceHash { get; set; } = "";
    /// <summary>
    /// ProofHeaders returns a nonce and a lowercase hex SHA-256 of the signed request text in
    /// DeviceProof; these two fields hold values with matching names.
    /// </summary>
    [JsonPropertyName("request_nonce")] public string RequestNonce { get; set; } = "";
    [JsonPropertyName("request_hash")] public string RequestHash { get; set; } = "";
    /// <summary>
    /// Nothing in this type checks these counts or the Truncated flag against Results.Length.
    /// </summary>
    [JsonPropertyName("total_result_count")] public int TotalResultCount { get; set; }
    [JsonPropertyName("result_limit")] public int ResultLimit { get; set; }
    [JsonPropertyName("truncated")] public bool Truncated { get; set; }
    [JsonPropertyName("results")] public ServerReward[] Results { get; set; } = Array.Empty<ServerReward>();
}
