/*
 * Builds the licence service with the assembly's three-part version, prints every state change,
 * initialises it, then hands one verb from the command line to the matching service call and
 * prints what comes back. Exit codes: 0 on success or with no verb, 1 when activation leaves the
 * service unable to scan or when a verb throws, and 2 for a command line no case matches. An
 * exception from any verb becomes a one-line message on standard error.
 */
using System.Globalization;
using System.Text.Json;

// The console start: shows the licence state, then runs the verb on the command line.
using var license = new ProtocolV2LicenseService(
    typeof(ProtocolV2LicenseService).Assembly.GetName().Version!.ToString(3));
// Subscribed before InitializeAsync, so the state reached at start is printed too.
license.Changed += snapshot => Console.WriteLine($"[{snapshot.State}] {snapshot.Message}");
// Sits outside the try below, so an exception thrown here is not turned into exit code 1.
await license.InitializeAsync();

try
{
    switch (args)
    {
        // With no verb the program only shows the state reached at start.
        case []:
            return 0;
        case ["activate", var key]:
            await license.ActivateAsync(key);
            // CanScan holds only for ValidOnline, so a refused key gives 1 even though
            // ActivateAsync returned normally.
            return license.Current.CanScan ? 0 : 1;
        case ["refresh"]:
            Console.WriteLine("Data version: " + await license.RefreshDataAsync());
            return 0;
        case ["scan", var file]:
            // A file whose JSON is the literal null deserializes to null and ends in this
            // exception, which the catch turns into exit code 1.
            var request = JsonSerializer.Deserialize<NormalizedScanRequest>(File.ReadAllText(file))
                ?? throw new InvalidDataException(file + " holds no scan request.");
            var result = await license.EvaluateAsync(request, CancellationToken.None);
            foreach (var reward in result.Results) Console.WriteLine(reward);
            return 0;
        // The guard limits the list pattern to one optional category, so "market a b" falls
        // through to the usage text.
        case ["market", ..] when args.Length <= 2:
            // ElementAtOrDefault gives null when no category is given, so "market" alone asks for
            // Currency.
            var market = await license.GetFlipMarketAsync(args.ElementAtOrDefault(1) ?? "Currency");
            Console.WriteLine("Categories: " + string.Join(", ", market?.Categories ?? []));
            Console.WriteLine("Base currencies: " + string.Join(", ", market?.BaseCurrencies ?? []));
            return 0;
        case ["analyze", var currency, var amount, ..] when args.Length <= 4:
            // The invariant culture makes "1.5" parse the same in any locale; "analyze divine 1.5"
            // becomes category Currency, currency divine, amount 1.5.
            var analysis = await license.AnalyzeFlipAsync(new FlipAnalyzeRequest(
                args.ElementAtOrDefault(3) ?? "Currency", currency, double.Parse(amount, CultureInfo.InvariantCulture)));
            // A null analysis is treated as having no routes, arbitrage or trends.
            foreach (var route in analysis?.ConversionRoutes ?? [])
                Console.WriteLine($"{route.Title} [{route.Badge}] {route.FinalText} · {route.DifferenceText}{Environment.NewLine}{route.Detail}");
            foreach (var opportunity in analysis?.Arbitrage ?? []) PrintOpportunity(opportunity);
            foreach (var trend in analysis?.TrendSignals ?? [])
                Console.WriteLine($"{trend.Name}: 1h {trend.Change1HText} · 3h {trend.Change3HText} · confidence {trend.ConfidenceText}");
            return 0;
        case ["opportunities", var capital, ..] when args.Length <= 3:
            // The minimum ROI (0.5 percent) and the minimum score (0) are fixed here and cannot be
            // set from the command line.
            var opportunities = await license.GetMarketOpportunitiesAsync(new MarketOpportunitiesRequest(
                args.ElementAtOrDefault(2) ?? "Currency", double.Parse(capital, CultureInfo.InvariantCulture),
                MinimumRoiPercent: 0.5, MinimumScore: 0));
            foreach (var opportunity in opportunities?.Opportunities ?? []) PrintOpportunity(opportunity);
            return 0;
        default:
            Console.Error.WriteLine("""
                usage: Scanner [activate KEY | refresh | scan FILE | market [CATEGORY]
                               | analyze CURRENCY AMOUNT [CATEGORY] | opportunities CAPITAL [CATEGORY]]
                """);
            // Exit code 2 sets a bad command line apart from a failed call.
            return 2;
    }
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

// A static local function, shared by the analyze and opportunities verbs.
static void PrintOpportunity(FlipOpportunity opportunity) => Console.WriteLine(
    $"{opportunity.Status} · {opportunity.RouteText} · ROI {opportunity.RoiText} · profit {opportunity.ProfitText} · volume {opportunity.VolumeText}{Environment.NewLine}{opportunity.Detail}");
