/*
 * Holds the JSON shapes for the market, opportunities and analysis replies, read by
 * System.Text.Json through the snake_case names in each JsonPropertyName attribute. The three
 * reply types, FlipMarketResponse, MarketOpportunitiesResponse and FlipAnalyzeResponse, each carry
 * timing and sync metadata. The opportunities and analysis replies nest arrays of FlipOpportunity,
 * FlipConversionRoute and FlipTrendSignal, with FlipStep for each hop of a route. Properties
 * marked JsonIgnore are not serialized; they build display text from the fields deserialized
 * beside them. String and array initializers mean a field missing from the JSON leaves an empty
 * value instead of null.
 */
using System.Text.Json.Serialization;

namespace PoE2ExpeditionScanner;

/// <summary>
/// Market-level snapshot reply: the category and base-currency lists plus timing metadata.
/// </summary>
internal sealed class FlipMarketResponse
{
    /// <summary>
    /// Non-nullable, so a reply without this field yields default(DateTimeOffset) rather than null;
    /// the other timestamps are nullable and stay null when absent.
    /// </summary>
    [JsonPropertyName("snapshot_at")] public DateTimeOffset SnapshotAt { get; set; }

    [JsonPropertyName("currency_version")]
    public string CurrencyVersion { get; set; } = "";

    [JsonPropertyName("selected_category")]
    public string SelectedCategory { get; set; } = "Currency";

    [JsonPropertyName("categories")]
    public FlipCategoryOption[] Categories { get; set; } = [];

    [JsonPropertyName("base_currencies")]
    public FlipCurrencyOption[] BaseCurrencies { get; set; } = [];

    /// <summary>
    /// The default "CURRENT" applies only when the field is absent.
    /// </summary>
    [JsonPropertyName("sync_status")]
    public string SyncStatus { get; set; } = "CURRENT";
    /// <summary>
    /// Nullable counters separate an absent or null value (null) from a real zero age or lag.
    /// </summary>
    [JsonPropertyName("age_seconds")] public int? AgeSeconds { get; set; }
    [JsonPropertyName("stale")] public bool Stale { get; set; }
    [JsonPropertyName("partial")] public bool Partial { get; set; }
    [JsonPropertyName("source_snapshot_at")] public DateTimeOffset? SourceSnapshotAt { get; set; }
    [JsonPropertyName("quote_observed_at")] public DateTimeOffset? QuoteObservedAt { get; set; }
    [JsonPropertyName("pair_ready_at")] public DateTimeOffset? PairReadyAt { get; set; }
    [JsonPropertyName("published_at")] public DateTimeOffset? PublishedAt { get; set; }
    [JsonPropertyName("source_age_seconds")] public int? SourceAgeSeconds { get; set; }
    [JsonPropertyName("pipeline_lag_seconds")] public int? PipelineLagSeconds { get; set; }
}
/// <summary>
/// One hop of a route. The class only stores what the reply sends; both Detail texts print Input,
/// Rate and Output as given and never recompute Output from Input and Rate.
/// </summary>
internal sealed class FlipStep
{
    [JsonPropertyName("from")]
    public string From { get; set; } = "";
    [JsonPropertyName("to")]
    public string To { get; set; } = "";
    [JsonPropertyName("input")]
    public double Input { get; set; }
    [JsonPropertyName("rate")]
    public double Rate { get; set; }
    [JsonPropertyName("output")]
    public double Output { get; set; }
    [JsonPropertyName("source")]
    public string Source { get; set; } = "";
    /// <summary>
    /// Deserialized and stored only; no member shown here reads it.
    /// </summary>
    [JsonPropertyName("independent")]
    public bool Independent { get; set; }
    [JsonPropertyName("observed_at")]
    public DateTimeOffset? ObservedAt { get; set; }
}
/// <summary>
/// One arbitrage candidate with its amounts, capacity figures and hops. The JsonIgnore members turn
/// these into grid and tooltip text.
/// </summary>
internal sealed class FlipOpportunity
{
    [JsonPropertyName("source_currency_id")]
    public string SourceCurrencyId { get; set; } = "";
    [JsonPropertyName("source_name")]
    public string SourceName { get; set; } = "";
    [JsonPropertyName("route_text")]
    public string RouteText { get; set; } = "";
    [JsonPropertyName("opportunity_type")]
    public string OpportunityType { get; set; } = "MARKET_INEFFICIENCY";
    /// <summary>
    /// Bound to the JSON key "status" but named StatusCode, because the display property Status
    /// below is derived from it.
    /// </summary>
    [JsonPropertyName("status")]
    public string StatusCode { get; set; } = "VERIFY_IN_GAME";
    [JsonPropertyName("status_reason")]
    public string StatusReason { get; set; } = "";
    [JsonPropertyName("data_quality")]
    public string DataQuality { get; set; } = "";
    [JsonPropertyName("confidence")]
    public string Confidence { get; set; } = "";
    [JsonPropertyName("starting_amount")]
    public double StartingAmount { get; set; }
    [JsonPropertyName("final_amount")]
    public double FinalAmount { get; set; }
    [JsonPropertyName("profit")]
    public double Profit { get; set; }
    [JsonPropertyName("roi_percent")]
    public double RoiPercent { get; set; }
    [JsonPropertyName("theoretical_profit")]
    public double TheoreticalProfit { get; set; }
    [JsonPropertyName("theoretical_roi_percent")]
    public double TheoreticalRoiPercent { get; set; }
    /// <summary>
    /// Nullable so a reply without volume or capacity data stays null instead of reading as zero.
    /// </summary>
    [JsonPropertyName("limiting_volume")]
    public double? LimitingVolume { get; set; }
    [JsonPropertyName("capacity_input")]
    public double? CapacityInput { get; set; }
    [JsonPropertyName("requested_amount")]
    public double RequestedAmount { get; set; }
    [JsonPropertyName("analyzed_amount")]
    public double AnalyzedAmount { get; set; }
    [JsonPropertyName("analyzed_final_amount")]
    public double AnalyzedFinalAmount { get; set; }
    [JsonPropertyName("capacity_limited")]
    public bool CapacityLimited { get; set; }
    [JsonPropertyName("coverage_percent")]
    public double CoveragePercent { get; set; }
    [JsonPropertyName("suggested_max_amount")]
    public double SuggestedMaxAmount { get; set; }
    [JsonPropertyName("effective_rate")]
    public double? EffectiveRate { get; set; }
    [JsonPropertyName("capacity_verified")]
    public bool CapacityVerified { get; set; }
    [JsonPropertyName("risk")]
    public string Risk { get; set; } = "HIGH";
    [JsonPropertyName("actionable")]
    public bool Actionable { get; set; }
    [JsonPropertyName("quality_label")]
    public string QualityLabel { get; set; } = "ESTIMATED";
    [JsonPropertyName("oldest_observed_at")]
    public DateTimeOffset? OldestObservedAt { get; set; }
    [JsonPropertyName("age_seconds")]
    public int? AgeSeconds { get; set; }
    [JsonPropertyName("oldest_quote_observed_at")]
    public DateTimeOffset? OldestQuoteObservedAt { get; set; }
    [JsonPropertyName("route_age_seconds")]
    public int? RouteAgeSeconds { get; set; }
    /// <summary>
    /// Formats TheoreticalRoiPercent, not RoiPercent. The three format sections give 3.456 →
    /// "+3.46%", -1.2 → "-1.20%", and 0 or 0.001 → "0.00%", because a value that rounds to zero
    /// uses the third section.
    /// </summary>
    [JsonIgnore]
    public string RoiText => $"{TheoreticalRoiPercent:+0.00;-0.00;0.00}%";
    /// <summary>
    /// Uses TheoreticalProfit with up to two decimals: 12.345 → "+12.35", -5 → "-5", and 0.001 →
    /// "0" through the zero section.
    /// </summary>
    [JsonIgnore]
    public string ProfitText => $"{TheoreticalProfit:+0.##;-0.##;0}";
    /// <summary>
    /// Zero or negative suggestions show a dash. Other values are rounded and grouped by the
    /// current culture, so 1234.6 → "1,235" where the comma is the group separator.
    /// </summary>
    [JsonIgnore]
    public string VolumeText => SuggestedMaxAmount > 0 ? SuggestedMaxAmount.ToString("N0") : "—";
    [JsonPropertyName("opportunity_score")]
    public double OpportunityScore { get; set; }
    [JsonPropertyName("confidence_percent")]
    public double ConfidencePercent { get; set; }
    [JsonPropertyName("estimated_liquidity_percent")]
    public double EstimatedLiquidityPercent { get; set; }
    /// <summary>
    /// A non-blank StatusCode wins, with underscores turned into spaces ("LOW_LIQUIDITY" → "LOW
    /// LIQUIDITY"). The Actionable fallback is used only when the reply sends an empty, whitespace
    /// or null status, since the property initializer is overwritten by what was deserialized.
    /// </summary>
    [JsonIgnore]
    public string Status => !string.IsNullOrWhiteSpace(StatusCode)
        ? StatusCode.Replace('_', ' ')
        : Actionable ? "ACTIONABLE" : "VERIFY IN-GAME";
    /// <summary>
    /// Matches the raw StatusCode, not the spaced Status text. Codes not listed, including a blank
    /// code whose Status fell back to "ACTIONABLE", get the last arm's color.
    /// </summary>
    [JsonIgnore]
    public string StatusColor => StatusCode switch
    {
        "ACTIONABLE" => "#00FFFF",
        "STALE" or "LOW_LIQUIDITY" => "#FFB547",
        "MISSING_BOOK" => "#FF6178",
        _ => "#FF3AAE"
    };
    [JsonPropertyName("steps")]
    public FlipStep[] Steps { get; set; } = [];
    /// <summary>
    /// One header line of capacity figures, then one numbered line per step. A step with Input 10,
    /// Rate 0.5 and Output 5 prints "1. 10.00 a × 0.500000 = 5 b [src]". With no steps the text is
    /// only the header followed by a trailing newline.
    /// </summary>
    [JsonIgnore]
    public string Detail => $"Requested {RequestedAmount:N0} · analyzed {AnalyzedAmount:N0} · {CoveragePercent:0.#}% coverage · try ≤ {SuggestedMaxAmount:N0}{Environment.NewLine}" + string.Join(Environment.NewLine, Steps.Select((step, index) =>
        $"{index + 1}. {step.Input:N2} {step.From} × {step.Rate:N6} = {step.Output:N0} {step.To} [{step.Source}]"));
}
/// <summary>
/// Reply listing opportunities for one category. Capital and MaxHops echo the scan parameters sent
/// back by the server.
/// </summary>
internal sealed class MarketOpportunitiesResponse
{
    [JsonPropertyName("category")]
    public string Category { get; set; } = "Currency";
    [JsonPropertyName("capital")]
    public double Capital { get; set; }
    [JsonPropertyName("max_hops")]
    public int MaxHops { get; set; }
    /// <summary>
    /// The "poe.ninja" default applies only when the reply omits the field.
    /// </summary>
    [JsonPropertyName("source")]
    public string Source { get; set; } = "poe.ninja";
    [JsonPropertyName("snapshot_at")]
    public DateTimeOffset SnapshotAt { get; set; }
    [JsonPropertyName("observed_at")]
    public DateTimeOffset? ObservedAt { get; set; }
    [JsonPropertyName("age_seconds")]
    public int? AgeSeconds { get; set; }
    [JsonPropertyName("stale")]
    public bool Stale { get; set; }
    [JsonPropertyName("source_snapshot_at")]
    public DateTimeOffset? SourceSnapshotAt { get; set; }
    [JsonPropertyName("quote_observed_at")]
    public DateTimeOffset? QuoteObservedAt { get; set; }
    [JsonPropertyName("published_at")]
    public DateTimeOffset? PublishedAt { get; set; }
    [JsonPropertyName("source_age_seconds")]
    public int? SourceAgeSeconds { get; set; }
    [JsonPropertyName("pipeline_lag_seconds")]
    public int? PipelineLagSeconds { get; set; }
    [JsonPropertyName("quality_label")]
    public string QualityLabel { get; set; } = "ESTIMATED_SINGLE_SOURCE";
    [JsonPropertyName("opportunities")]
    public FlipOpportunity[] Opportunities { get; set; } = [];
    [JsonPropertyName("sync_status")]
    public string SyncStatus { get; set; } = "CURRENT";
}
/// <summary>
/// One way of converting the starting currency, compared against the route whose RouteId is
/// "direct". Nullable amounts stay null when a route cannot be priced, for example when
/// MissingEdges is non-empty.
/// </summary>
internal sealed class FlipConversionRoute
{
    [JsonPropertyName("route_id")]
    public string RouteId { get; set; } = "";
    [JsonPropertyName("route_text")]
    public string RouteText { get; set; } = "";
    [JsonPropertyName("status")]
    public string Status { get; set; } = "";
    [JsonPropertyName("status_reason")]
    public string StatusReason { get; set; } = "";
    [JsonPropertyName("gold_warning")]
    public string GoldWarning { get; set; } = "";
    [JsonPropertyName("missing_edges")]
    public string[] MissingEdges { get; set; } = [];
    [JsonPropertyName("starting_amount")]
    public double StartingAmount { get; set; }
    [JsonPropertyName("final_amount")]
    public double? FinalAmount { get; set; }
    [JsonPropertyName("extra_output")]
    public double? ExtraOutput { get; set; }
    [JsonPropertyName("uplift_percent")]
    public double? UpliftPercent { get; set; }
    [JsonPropertyName("step_count")]
    public int StepCount { get; set; }
    [JsonPropertyName("limiting_input")]
    public double? LimitingInput { get; set; }
    [JsonPropertyName("actionable")]
    public bool Actionable { get; set; }
    [JsonPropertyName("verified")]
    public bool Verified { get; set; }
    [JsonPropertyName("best")]
    public bool Best { get; set; }
    [JsonPropertyName("age_seconds")]
    public int? AgeSeconds { get; set; }
    [JsonPropertyName("oldest_quote_observed_at")]
    public DateTimeOffset? OldestQuoteObservedAt { get; set; }
    [JsonPropertyName("route_age_seconds")]
    public int? RouteAgeSeconds { get; set; }
    [JsonPropertyName("capacity_input")]
    public double? CapacityInput { get; set; }
    [JsonPropertyName("requested_amount")]
    public double RequestedAmount { get; set; }
    [JsonPropertyName("analyzed_amount")]
    public double AnalyzedAmount { get; set; }
    [JsonPropertyName("analyzed_final_amount")]
    public double? AnalyzedFinalAmount { get; set; }
    [JsonPropertyName("capacity_limited")]
    public bool CapacityLimited { get; set; }
    [JsonPropertyName("coverage_percent")]
    public double CoveragePercent { get; set; }
    [JsonPropertyName("suggested_max_amount")]
    public double SuggestedMaxAmount { get; set; }
    [JsonPropertyName("effective_rate")]
    public double? EffectiveRate { get; set; }
    [JsonPropertyName("best_estimate")]
    public bool BestEstimate { get; set; }
    [JsonPropertyName("capacity_verified")]
    public bool CapacityVerified { get; set; }
    [JsonPropertyName("steps")]
    public FlipStep[] Steps { get; set; } = [];
    /// <summary>
    /// Three known route ids get fixed upper-case labels; any other id falls back to the server's
    /// RouteText.
    /// </summary>
    [JsonIgnore]
    public string Title => RouteId switch
    {
        "direct" => "DIRECT",
        "via_exalted" => "VIA EXALTED",
        "via_chaos" => "VIA CHAOS",
        _ => RouteText
    };
    /// <summary>
    /// Shows AnalyzedFinalAmount, not FinalAmount, rounded and culture-grouped; null shows a dash.
    /// </summary>
    [JsonIgnore]
    public string FinalText => AnalyzedFinalAmount is { } value
        ? value.ToString("N0")
        : "—";
    /// <summary>
    /// The comparison line needs both ExtraOutput and UpliftPercent. For example 1234.5 and 2.5
    /// give "+1,234.50 (+2.50%) versus direct". Without both, a capacity-limited route whose
    /// analyzed amount is at least 1 shows its coverage line. Any other route shows the
    /// no-comparison message.
    /// </summary>
    [JsonIgnore]
    public string DifferenceText => ExtraOutput is { } extraOutput && UpliftPercent is { } uplift
        ? $"{extraOutput:+#,##0.00;-#,##0.00;0} ({uplift:+0.00;-0.00;0.00}%) versus direct"
        : CapacityLimited && AnalyzedAmount >= 1
            ? $"Requested {RequestedAmount:N0} · analyzed {AnalyzedAmount:N0} · {CoveragePercent:0.#}% coverage · try ≤ {SuggestedMaxAmount:N0}"
            : "No direct rate available for comparison";
    /// <summary>
    /// Precedence is Best, then BestEstimate, then Status with underscores as spaces; an empty
    /// Status leaves the badge empty.
    /// </summary>
    [JsonIgnore]
    public string Badge => Best
        ? "BEST ROUTE"
        : BestEstimate
            ? "BEST ESTIMATE · VERIFY IN-GAME"
            : Status.Replace('_', ' ');
    /// <summary>
    /// Unlike FlipOpportunity.Detail, this has no header line and uses an arrow layout. With no
    /// steps it is an empty string.
    /// </summary>
    [JsonIgnore]
    public string Detail => string.Join(
        Environment.NewLine,
        Steps.Select((step, index) =>
            $"{index + 1}. {step.Input:N2} {step.From} → {step.Output:N0} {step.To} (rate {step.Rate:N6})"));
}
/// <summary>
/// Price-movement signal for one currency over one- and three-hour windows.
/// </summary>
internal sealed class FlipTrendSignal
{
    [JsonPropertyName("currency_id")]
    public string CurrencyId { get; set; } = "";
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    [JsonPropertyName("current_price")]
    public double CurrentPrice { get; set; }
    [JsonPropertyName("change_1h_percent")]
    public double? Change1HPercent { get; set; }
    [JsonPropertyName("change_3h_percent")]
    public double? Change3HPercent { get; set; }
    [JsonPropertyName("volume")]
    public double Volume { get; set; }
    [JsonPropertyName("signal")]
    public string Signal { get; set; } = "";
    /// <summary>
    /// An int here, unlike the double in FlipOpportunity, so the JSON value must be a whole number
    /// to deserialize.
    /// </summary>
    [JsonPropertyName("confidence_percent")]
    public int ConfidencePercent { get; set; }
    [JsonPropertyName("reason")]
    public string Reason { get; set; } = "";
    /// <summary>
    /// Null changes show a dash. Other values use the signed sections, so 1.5 → "+1.50%" and 0.004
    /// → "0.00%".
    /// </summary>
    [JsonIgnore]
    public string Change1HText => Change1HPercent is { } value
        ? $"{value:+0.00;-0.00;0.00}%"
        : "—";
    [JsonIgnore]
    public string Change3HText => Change3HPercent is { } value
        ? $"{value:+0.00;-0.00;0.00}%"
        : "—";
    /// <summary>
    /// Whole-number percent, e.g. 85 → "85%".
    /// </summary>
    [JsonIgnore]
    public string ConfidenceText => $"{ConfidencePercent}%";
}
/// <summary>
/// Full analysis reply: conversion routes, arbitrage candidates in the same FlipOpportunity shape,
/// and trend signals, plus status, warnings and timing metadata.
/// </summary>
internal sealed class FlipAnalyzeResponse
{
    [JsonPropertyName("calculated_at")]
    public DateTimeOffset CalculatedAt { get; set; }
    [JsonPropertyName("snapshot_at")]
    public DateTimeOffset SnapshotAt { get; set; }
    [JsonPropertyName("currency_version")]
    public string CurrencyVersion { get; set; } = "";
    /// <summary>
    /// Set by the server when there were not enough quotes to analyze. The route, arbitrage and
    /// signal arrays stay empty when their JSON keys are missing.
    /// </summary>
    [JsonPropertyName("insufficient_market_data")]
    public bool InsufficientMarketData { get; set; }
    [JsonPropertyName("category")]
    public string Category { get; set; } = "Currency";
    [JsonPropertyName("analysis_status")]
    public string AnalysisStatus { get; set; } = "";
    /// <summary>
    /// Each entry is a free-text warning string from the reply; an absent key leaves an empty
    /// array.
    /// </summary>
    [JsonPropertyName("warnings")]
    public string[] Warnings { get; set; } = [];
    [JsonPropertyName("source_snapshot_at")]
    public DateTimeOffset? SourceSnapshotAt { get; set; }
    [JsonPropertyName("quote_observed_at")]
    public DateTimeOffset? QuoteObservedAt { get; set; }
    [JsonPropertyName("published_at")]
    public DateTimeOffset? PublishedAt { get; set; }
    [JsonPropertyName("source_age_seconds")]
    public int? SourceAgeSeconds { get; set; }
    [JsonPropertyName("pipeline_lag_seconds")]
    public int? PipelineLagSeconds { get; set; }
    [JsonPropertyName("conversion_routes")]
    public FlipConversionRoute[] ConversionRoutes { get; set; } = [];
    [JsonPropertyName("arbitrage")]
    public FlipOpportunity[] Arbitrage { get; set; } = [];
    [JsonPropertyName("trend_signals")]
    public FlipTrendSignal[] TrendSignals { get; set; } = [];
    [JsonPropertyName("sync_status")]
    public string SyncStatus { get; set; } = "CURRENT";
}
