/*
 * Reads server JSON into the flip analysis and market opportunity models, and checks the display
 * text they derive from it, including dashes for absent values and status wording. Also checks
 * RewardPriceBook name lookups. Numbers format with the invariant culture set for the test run, so
 * separators are fixed.
 */
using System.Text.Json;

public class ModelTests
{
    /// <summary>
    /// The options V2LicenseApiClient reads server JSON with.
    /// </summary>
    private static readonly JsonSerializerOptions ClientOptions = new() { PropertyNameCaseInsensitive = true };

    [Fact]
    public void The_price_book_finds_trimmed_case_blind_names_and_keeps_the_first_duplicate()
    {
        // Four entries: the first two share a name once trimmed and compared case-blind, and the
        // blank name is dropped, so Count is 2.
        var book = new RewardPriceBook([
            (" Divine Orb ", 150, 1), ("divine orb", 1, 2), ("  ", 5, 5), ("Exalted Orb", 1, null)]);

        Assert.Equal(2, book.Count);
        // The first duplicate (150, 1) wins, and the lookup trims and ignores case too.
        Assert.Equal(new RewardPrice(150, 1), book.Find("DIVINE ORB  "));
        // A null second value is kept as null.
        Assert.Equal(new RewardPrice(1, null), book.Find("exalted orb"));
        Assert.Null(book.Find("Chaos Orb"));
    }

    [Fact]
    public void Flip_analysis_reads_from_json_and_shows_routes_and_trends()
    {
        // Three routes: a best route with an uplift, a capacity-limited estimate and a direct
        // route with no rate book.
        var analysis = JsonSerializer.Deserialize<FlipAnalyzeResponse>("""
            {"conversion_routes": [
               {"route_id": "via_chaos", "best": true, "extra_output": 12.5, "uplift_percent": 3.2, "analyzed_final_amount": 1234.4},
               {"route_id": "custom", "route_text": "chaos > divine", "best_estimate": true, "capacity_limited": true,
                "requested_amount": 1000, "analyzed_amount": 400, "coverage_percent": 40, "suggested_max_amount": 400},
               {"route_id": "direct", "status": "MISSING_BOOK"}],
             "trend_signals": [{"name": "Divine", "change_1h_percent": 1.5, "confidence_percent": 70}]}
            """, ClientOptions)!;

        // A missing arbitrage array reads as an empty list, not null.
        Assert.Empty(analysis.Arbitrage);
        var (best, estimate, direct) = (analysis.ConversionRoutes[0], analysis.ConversionRoutes[1], analysis.ConversionRoutes[2]);
        // Worked example: route_id via_chaos becomes the title "VIA CHAOS", 1234.4 shows as
        // "1,234", and 12.5 and 3.2 show as "+12.50 (+3.20%) versus direct".
        Assert.Equal(("VIA CHAOS", "BEST ROUTE", "1,234", "+12.50 (+3.20%) versus direct"),
            (best.Title, best.Badge, best.FinalText, best.DifferenceText));
        // route_text overrides the title, and with no final amount FinalText is an em dash.
        Assert.Equal(("chaos > divine", "BEST ESTIMATE · VERIFY IN-GAME", "—"), (estimate.Title, estimate.Badge, estimate.FinalText));
        // Capacity-limited wording: requested 1000, analyzed 400, coverage 40 and suggested
        // maximum 400.
        Assert.Equal("Requested 1,000 · analyzed 400 · 40% coverage · try ≤ 400", estimate.DifferenceText);
        Assert.Null(direct.ExtraOutput);
        // The MISSING_BOOK status loses its underscore in the badge, and with no extra output the
        // difference text says there is no direct rate.
        Assert.Equal(("DIRECT", "MISSING BOOK", "No direct rate available for comparison"), (direct.Title, direct.Badge, direct.DifferenceText));
        var trend = analysis.TrendSignals.Single();
        // The missing 3h change shows as a dash; 1.5 gives "+1.50%" and 70 gives "70%".
        Assert.Equal(("+1.50%", "—", "70%"), (trend.Change1HText, trend.Change3HText, trend.ConfidenceText));
    }

    [Fact]
    public void Market_opportunities_read_from_json_and_show_their_status()
    {
        // Three opportunities: a low-liquidity one with a negative profit, and two with an empty
        // status that differ only in actionable.
        var response = JsonSerializer.Deserialize<MarketOpportunitiesResponse>("""
            {"opportunities": [
               {"status": "LOW_LIQUIDITY", "theoretical_roi_percent": 2.5, "theoretical_profit": -3.25, "suggested_max_amount": 1500},
               {"status": "", "actionable": true},
               {"status": "", "actionable": false}]}
            """, ClientOptions)!;

        var (low, actionable, unverified) = (response.Opportunities[0], response.Opportunities[1], response.Opportunities[2]);
        // A missing limiting volume stays null.
        Assert.Null(low.LimitingVolume);
        Assert.Equal(("LOW LIQUIDITY", "#FFB547", "+2.50%", "-3.25", "1,500"),
            (low.Status, low.StatusColor, low.RoiText, low.ProfitText, low.VolumeText));
        // An empty status with actionable true shows ACTIONABLE, and the volume shows as a dash.
        Assert.Equal(("ACTIONABLE", "#FF3AAE", "—"), (actionable.Status, actionable.StatusColor, actionable.VolumeText));
        // An empty status with actionable false shows VERIFY IN-GAME instead.
        Assert.Equal("VERIFY IN-GAME", unverified.Status);
    }
}
