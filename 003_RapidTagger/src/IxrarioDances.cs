using System.Net;
using System.Text.Json;

namespace RapidTagger;

// ixrario.com's Dance Catalog API: dance search and each dance's versions.
public static class IxrarioDances
{
    /// <summary>
    /// Search appends query parameters to this URL; versions append "/{key}".
    /// </summary>
    private static string BaseUrl => SettingsManager.Current.IxrarioCatalogUrl + "/api/v2/dance";

    // Total match count plus one page of results for the query, from the given offset.
    public static async Task<(int Total, List<DanceInfo> Dances)> SearchAsync(string query, int offset, CancellationToken ct)
    {
        // The query is trimmed and escaped, so spaces and symbols cannot break the URL.
        using var document = JsonDocument.Parse(await ApiCacheManager.GetJsonAsync(
            $"{BaseUrl}?query={Uri.EscapeDataString(query.Trim())}&offset={offset}",
            CacheType.Ixrario, ct: ct));
        var root = document.RootElement;
        // A missing or non-numeric count reports 0 even when dances are returned.
        int total = root.TryGetProperty("count", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : 0;

        var dances = new List<DanceInfo>();
        if (root.TryGetProperty("dances", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in arr.EnumerateArray())
                dances.Add(DanceInfo.FromJson(e));
        }
        return (total, dances);
    }

    // Every displayable configuration of one dance: the primary itself followed by its
    // sub-versions. Null when the key is not a ixrario dance.
    public static async Task<List<DanceVersion>?> GetVersionsAsync(int key, CancellationToken ct)
    {
        string json;
        try
        {
            json = await ApiCacheManager.GetJsonAsync(
                $"{BaseUrl}/{key}", CacheType.Ixrario, ct: ct);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A reply without a primary object is treated like an unknown key.
        if (!root.TryGetProperty("primary", out var primaryElement) || primaryElement.ValueKind != JsonValueKind.Object)
            return null;

        var primary = DanceInfo.FromJson(primaryElement);
        // The primary is always the first entry, so the list is never empty when not null.
        var versions = new List<DanceVersion> { new() { Dance = primary, Version = primary } };
        if (root.TryGetProperty("subVersions", out var subs) && subs.ValueKind == JsonValueKind.Array)
        {
            foreach (var sub in subs.EnumerateArray())
                versions.Add(new DanceVersion { Dance = primary, Version = DanceInfo.FromJson(sub) });
        }
        return versions;
    }
}
