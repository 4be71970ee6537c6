using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorriRix.Core.Update;

/// <summary>
/// Client-side representation of the server-published <c>version.json</c>.
/// </summary>
public sealed record AppUpdateManifest
{
    /// <summary>Integer build stamp.</summary>
    [JsonPropertyName("versionCode")]
    public int VersionCode { get; init; }

    /// <summary>Semantic version string.</summary>
    [JsonPropertyName("versionName")]
    public string VersionName { get; init; } = "";

    /// <summary>
    /// Bound to the JSON key "version", separate from "versionName"; both default to empty when the
    /// key is absent, and nothing here reconciles them.
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; init; } = "";

    /// <summary>Download URL; a relative one is resolved against the manifest URL.</summary>
    [JsonPropertyName("file")]
    public string File { get; init; } = "";

    /// <summary>Expected byte length of the download.</summary>
    [JsonPropertyName("size")]
    public long Size { get; init; }

    /// <summary>Hex SHA-256 of the download.</summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";

    /// <summary>Publication time.</summary>
    [JsonPropertyName("published")]
    public string Published { get; init; } = "";
}

/// <summary>
/// Result of comparing the local build against the server-advertised manifest.
/// </summary>
public sealed record UpdateCheckResult
{
    /// <summary>True when the check succeeded.</summary>
    public bool IsSuccess { get; init; }

    /// <summary>True when an update is available.</summary>
    public bool IsUpdateAvailable { get; init; }

    /// <summary>Current running version name.</summary>
    public string CurrentVersion { get; init; } = "";

    /// <summary>Numeric current build code.</summary>
    public int CurrentVersionCode { get; init; }

    /// <summary>Remote manifest's version name.</summary>
    public string LatestVersion { get; init; } = "";

    /// <summary>Remote manifest's version code.</summary>
    public int LatestVersionCode { get; init; }

    /// <summary>Download URL from the remote manifest; empty on failure.</summary>
    public string FileUrl { get; init; } = "";

    /// <summary>Expected download size in bytes.</summary>
    public long Size { get; init; }

    /// <summary>Expected SHA-256 of the download.</summary>
    public string ExpectedSha256 { get; init; } = "";

    /// <summary>Failure reason when <see cref="IsSuccess"/> is false.</summary>
    public string ErrorMessage { get; init; } = "";

    /// <summary>
    /// Only IsSuccess and ErrorMessage are set; every other field keeps its default (false, zero or
    /// empty), so callers must check IsSuccess before reading version or download fields.
    /// </summary>
    public static UpdateCheckResult Fail(string error) =>
        new() { IsSuccess = false, ErrorMessage = error };

    /// <summary>
    /// Latest is set equal to current, so a caller comparing the two sees no difference. The code
    /// defaults to 0 when omitted, so a zero here may mean "not supplied" rather than build 0.
    /// </summary>
    public static UpdateCheckResult NoUpdate(string currentVersion, int currentVersionCode = 0) =>
        new()
        {
            IsSuccess = true,
            IsUpdateAvailable = false,
            CurrentVersion = currentVersion,
            CurrentVersionCode = currentVersionCode,
            LatestVersion = currentVersion,
            LatestVersionCode = currentVersionCode,
        };

    /// <summary>
    /// Codes default to 0 when the caller passes only names, so a result can report an available
    /// update whose LatestVersionCode is 0; the code fields are not a reliable basis for comparison
    /// unless supplied.
    /// </summary>
    public static UpdateCheckResult Available(
        string currentVersion,
        string latestVersion,
        string fileUrl,
        long size,
        string sha256,
        int currentVersionCode = 0,
        int latestVersionCode = 0) =>
        new()
        {
            IsSuccess = true,
            IsUpdateAvailable = true,
            CurrentVersion = currentVersion,
            CurrentVersionCode = currentVersionCode,
            LatestVersion = latestVersion,
            LatestVersionCode = latestVersionCode,
            FileUrl = fileUrl,
            Size = size,
            ExpectedSha256 = sha256,
        };
}
