namespace PoE2ExpeditionScanner;

internal static class LicenseConfiguration
{
    /// <summary>
    /// The setting LICENSE_API_URL, else this machine's port 5080, where the licence-server
    /// stand-in listens.
    /// </summary>
    public static Uri ApiBaseUri =>
        new(Environment.GetEnvironmentVariable("LICENSE_API_URL") is { Length: > 0 } url
            ? url
            : "http://127.0.0.1:5080/");
}

/// <summary>
/// The folder RefreshDataAsync fills, beside the session file that V2SecureStore keeps.
/// </summary>
internal static class LicenseDataCache
{
    /// <summary>
    /// The folder V2SecureStore writes to.
    /// </summary>
    internal static string AppFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PoE2ExpeditionRadar");

    public static string DirectoryPath => Path.Combine(AppFolder, "data");

    public static string PathFor(string name) => Path.Combine(DirectoryPath, name);
}
