/*
 * Maps the bootstrap manifest JSON. Version fields stay as strings, and offsets, recipes and
 * prices each get a ReleaseAsset.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PoE2ExpeditionScanner;

internal sealed class V2BootstrapManifest
{
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("minimum_supported_version")] public string MinimumSupportedVersion { get; set; } = "";
    [JsonPropertyName("game_build")] public string GameBuild { get; set; } = "";
    [JsonPropertyName("data_version")] public string DataVersion { get; set; } = "";
    /// <summary>
    /// The new() defaults keep all three asset properties non-null when their keys are missing from
    /// the JSON.
    /// </summary>
    [JsonPropertyName("offsets")] public ReleaseAsset Offsets { get; set; } = new();
    [JsonPropertyName("recipes")] public ReleaseAsset Recipes { get; set; } = new();
    [JsonPropertyName("prices")] public ReleaseAsset Prices { get; set; } = new();
}
