using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace megasync.Shared;

public sealed class UpdateInfo
{
    public Version Version { get; init; }
    public string DownloadUrl { get; init; }
}

public static class UpdateChecker
{
    /// <summary>
    /// One client for all checks. The 15 s timeout ends a hung request, and the catch below turns
    /// that into null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    // GETs {"version": "1.2.0", "downloadUrl": "https://..."}; any failure gives null.
    public static async Task<UpdateInfo> CheckAsync(string url, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await Http.GetAsync(url, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var root = document.RootElement;
            if (!root.TryGetProperty("version", out var version) || !root.TryGetProperty("downloadUrl", out var downloadUrl) ||
                !Version.TryParse(version.GetString(), out var parsed) || string.IsNullOrWhiteSpace(downloadUrl.GetString()))
            {
                return null;
            }

            return new UpdateInfo { Version = parsed, DownloadUrl = downloadUrl.GetString() };
        }
        catch
        {
            return null;
        }
    }

    // Major.Minor.Build, a missing build counting as 0, so versions compare on three parts.
    public static Version Normalize(Version version)
    {
        return new Version(version.Major, version.Minor, Math.Max(version.Build, 0));
    }
}
