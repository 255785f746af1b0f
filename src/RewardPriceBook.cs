/// <summary>Immutable exact-name lookup from scanner item name to unit prices.</summary>
internal sealed class RewardPriceBook
{
    /// <summary>
    /// Shared book with no entries.
    /// </summary>
    public static RewardPriceBook Empty { get; } = new([]);

    private readonly Dictionary<string, RewardPrice> _prices;

    public int Count => _prices.Count;

    public RewardPriceBook(IEnumerable<(string Name, double? Exalted, double? Divine)> values)
    {
        // Blank names are dropped and names are grouped after trimming, ignoring case; the first
        // entry of a group wins, so "Orb" followed by " orb " keeps Orb's prices.
        _prices = values
            .Where(x => !string.IsNullOrWhiteSpace(x.Name))
            .GroupBy(x => x.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                x => x.Key,
                x => new RewardPrice(x.First().Exalted, x.First().Divine),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The lookup also trims and ignores case; unknown names give null.
    /// </summary>
    public RewardPrice? Find(string rewardName) =>
        _prices.TryGetValue(rewardName.Trim(), out var price) ? price : null;
}

internal sealed record RewardPrice(double? Exalted, double? Divine);
