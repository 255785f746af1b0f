/*
 * Declares the data shapes exchanged with a server. The request records map their positional
 * properties to snake_case JSON names through System.Text.Json attributes, and the scan request
 * nests a list of per-station records. The two option classes are read back from JSON. DeviceProof
 * groups header name/value pairs with a nonce and a request hash.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Chaos.NaCl;

namespace PoE2ExpeditionScanner.Services;

/// <summary>
/// Headers is a mutable dictionary inside an otherwise immutable record, so holders can still add
/// or change entries.
/// </summary>
internal sealed record DeviceProof(Dictionary<string, string> Headers, string Nonce, string RequestHash);

internal sealed record NormalizedStation(
    [property: JsonPropertyName("station_id")] string StationId,
    [property: JsonPropertyName("hole_count")] int HoleCount,
    [property: JsonPropertyName("anchor_index")] int AnchorIndex,
    [property: JsonPropertyName("anchor_position")] int AnchorPosition,
    [property: JsonPropertyName("is_unique")] bool IsUnique
);

internal sealed record NormalizedScanRequest(
    [property: JsonPropertyName("idempotency_key")] string IdempotencyKey,
    [property: JsonPropertyName("app_version")] string AppVersion,
    [property: JsonPropertyName("game_build")] string GameBuild,
    [property: JsonPropertyName("area_level")] int AreaLevel,
    [property: JsonPropertyName("stations")] IReadOnlyList<NormalizedStation> Stations
);

/// <summary>
/// Omitted trailing arguments take defaults. For example, ("x", "chaos", 10) carries
/// minimum_roi_percent 0.5, analysis_mode "conversion", source_currency_id null, target_currency_id
/// "divine" and max_hops 3.
/// </summary>
internal sealed record FlipAnalyzeRequest(
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("base_currency_id")] string BaseCurrencyId,
    [property: JsonPropertyName("starting_amount")] double StartingAmount,
    [property: JsonPropertyName("minimum_roi_percent")] double MinimumRoiPercent = 0.5,
    [property: JsonPropertyName("analysis_mode")] string AnalysisMode = "conversion",
    [property: JsonPropertyName("source_currency_id")] string? SourceCurrencyId = null,
    [property: JsonPropertyName("target_currency_id")] string? TargetCurrencyId = "divine",
    [property: JsonPropertyName("max_hops")] int MaxHops = 3
);

/// <summary>
/// Only category, capital and the two minimums must be given; max_hops falls back to 3 and limit to
/// 20.
/// </summary>
internal sealed record MarketOpportunitiesRequest(
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("capital")] double Capital,
    [property: JsonPropertyName("minimum_roi_percent")] double MinimumRoiPercent,
    [property: JsonPropertyName("minimum_score")] double MinimumScore,
    [property: JsonPropertyName("max_hops")] int MaxHops = 3,
    [property: JsonPropertyName("limit")] int Limit = 20
);

internal sealed class FlipCurrencyOption
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>
    /// Text conversion yields Name, so the option displays by its name.
    /// </summary>
    public override string ToString() => Name;
}

internal sealed class FlipCategoryOption
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>
    /// Like the currency option, converting to text shows Name rather than Id.
    /// </summary>
    public override string ToString() => Name;
}
