using System.Net.Http;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Concurrent;

namespace RapidTagger;

/// <summary>
/// Manages API caching and rate limiting for HTTP requests.
/// </summary>
public static class ApiCacheManager
{
    private static readonly HttpClientHandler _handler = new HttpClientHandler();
    private static readonly HttpClient _httpClient = new HttpClient(_handler)
    {
        Timeout = TimeSpan.FromSeconds(30) // Add a 30-second timeout for all requests
    };

    public static readonly string BaseCacheDirectory = Path.Combine(Environment.GetFolderPath(Path.DirectorySeparatorChar == '\\' ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData), "RapidTagger", "cache");
    private static readonly TimeSpan CacheDuration = TimeSpan.FromHours(12); // default TTL
    private static readonly TimeSpan AcoustIDCacheDuration = TimeSpan.FromMinutes(60); // AcoustID fingerprint matches
    private static readonly TimeSpan ThumbnailCacheDuration = TimeSpan.FromHours(24); // cover art

    // One feed rate-limiter per service host (lower-cased host -> gate).
    private static readonly ConcurrentDictionary<string, HostGate> _hostGates = new();

    /// <summary>
    /// Per-host gate: the feeds' minimum-interval rate limits are
    /// cross-request invariants (MusicBrainz = 1 req/s), so concurrent
    /// workers must never race the shared "last request" timestamp. The gate
    /// serialises calls FIFO and records the last-call tick just before the
    /// request is sent.
    /// </summary>
    private sealed class HostGate
    {
        public readonly SemaphoreSlim Gate = new(1, 1);
        /// <summary>
        /// Starting far below any tick value makes the first wait negative, so the first request to
        /// a host never sleeps, and halving keeps the addition of an interval from overflowing.
        /// </summary>
        public long Last = long.MinValue / 2;
    }

    /// <summary>TTL for a cache-category subfolder name
    /// inside <see cref="BaseCacheDirectory"/>.</summary>
    private static TimeSpan FolderTtl(string folder) => folder switch
    {
        "AcoustID" => AcoustIDCacheDuration,
        "Thumbnails" or "CoverArtArchive" => ThumbnailCacheDuration,
        _ => CacheDuration
    };

    /// <summary>
    /// Startup housekeeping: create the per-service subfolders, migrate the
    /// legacy flat MusicBrainz caches into the MusicBrainz folder, and prune
    /// anything past its TTL.
    /// </summary>
    static ApiCacheManager()
    {
        try
        {
            foreach (var folder in new[]
            {
                "MusicBrainz", "Discogs", "Ixrario", "Thumbnails",
                "CoverArtArchive", "AcoustID"
            })
                Directory.CreateDirectory(Path.Combine(BaseCacheDirectory, folder));

            // Legacy flat layout: root-level *.json entries were MusicBrainz.
            foreach (var legacy in Directory.GetFiles(BaseCacheDirectory, "*.json"))
            {
                try
                {
                    // Failures per file are ignored, so a file that cannot be moved stays at the
                    // root and is retried on the next start.
                    File.Move(legacy, Path.Combine(BaseCacheDirectory, "MusicBrainz", Path.GetFileName(legacy)));
                }
                catch { }
            }
        }
        catch (Exception) { }

        // Purging runs in the background so the type initializer does not block on a large cache
        // folder.
        _ = Task.Run(PurgeExpired);
    }

    /// <summary>
    /// Delete cache files older than their folder's TTL plus a ten-minute
    /// grace period, and any orphaned .tmp files.
    /// </summary>
    private static void PurgeExpired()
    {
        try
        {
            if (!Directory.Exists(BaseCacheDirectory)) return;
            foreach (var folder in Directory.EnumerateDirectories(BaseCacheDirectory))
            {
                // The folder name picks the TTL; unknown folders fall back to the 12-hour default,
                // and the ten-minute grace keeps entries that a reader could still accept.
                var cutoff = DateTime.UtcNow - FolderTtl(Path.GetFileName(folder)) - TimeSpan.FromMinutes(10);
                foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        // Any .tmp file is deleted whatever its age, including one a concurrent
                        // write may be using at startup.
                        if (file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ||
                            File.GetLastWriteTimeUtc(file) < cutoff)
                            File.Delete(file);
                    }
                    catch { }
                }
            }
        }
        catch { }
    }

    private static async Task<byte[]?> TryReadCacheAsync(string path, TimeSpan ttl)
    {
        try
        {
            // Freshness comes from the file's last write time, so a file copied or touched from
            // outside counts as new.
            if (File.Exists(path) && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) <= ttl)
                return await File.ReadAllBytesAsync(path);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Like <see cref="TryReadCacheAsync"/> for JSON service responses, but
    /// validates the content: a cached file that is not valid JSON is
    /// deleted and treated as a miss.
    /// </summary>
    private static async Task<string?> TryReadJsonCacheAsync(string path, TimeSpan ttl)
    {
        var bytes = await TryReadCacheAsync(path, ttl);
        if (bytes == null) return null;
        var json = Encoding.UTF8.GetString(bytes);
        try
        {
            // Parse only checks that the text is valid JSON; the parsed document is thrown away
            // and the raw string returned.
            JsonDocument.Parse(json).Dispose();
            return json;
        }
        catch (JsonException)
        {
            try { File.Delete(path); } catch { }
            return null;
        }
    }

    /// <summary>
    /// Atomic cache write: a unique temp file in the same directory, moved
    /// into place, so concurrent requests never read a half-written file.
    /// </summary>
    internal static void TryWriteCache(string path, byte[] data)
    {
        // A random suffix per write keeps two concurrent writers of the same key from sharing a
        // temp file; only the last move wins.
        var tmp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(tmp, data);
            // Moving within one directory replaces the target in one step, so readers see either
            // the old file or the new one.
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception)
        {
            try { File.Delete(tmp); } catch { }
        }
    }

    internal static void TryWriteCache(string path, string text)
        => TryWriteCache(path, Encoding.UTF8.GetBytes(text));

    /// <summary>Cache subfolder for each <see cref="CacheType"/> source.</summary>
    private static string JsonFolder(CacheType cacheType) => cacheType switch
    {
        CacheType.MusicBrainz => "MusicBrainz",
        CacheType.Discogs => "Discogs",
        CacheType.AcoustID => "AcoustID",
        _ => "Ixrario"
    };

    /// <summary>TTL for a JSON service: AcoustID uses its own shorter TTL,
    /// everything else keeps the default 12 hours.</summary>
    private static TimeSpan JsonTtl(CacheType cacheType)
        => cacheType == CacheType.AcoustID ? AcoustIDCacheDuration : CacheDuration;

    /// <summary>Minimum request interval per host the shared HTTP feeds
    /// talk to. Other hosts are not throttled.</summary>
    private static TimeSpan? MinInterval(Uri uri)
    {
        var host = uri.Host.ToLowerInvariant();
        if (host == "musicbrainz.org" || host.EndsWith(".musicbrainz.org"))
            return TimeSpan.FromMilliseconds(1100);
        if (host == "acoustid.org" || host.EndsWith(".acoustid.org"))
            return TimeSpan.FromMilliseconds(350);
        if (host == "api.discogs.com")
            return TimeSpan.FromMilliseconds(1000);
        return null;
    }

    /// <summary>
    /// Send one request under its own feed's interval gate, retrying on
    /// rate limiting (429) and any 503 with the server's Retry-After (or a
    /// growing 2-4-6s backoff), capped at 10 seconds.
    /// The factory builds a fresh request per attempt because
    /// HttpRequestMessage can be sent only once.
    /// </summary>
    private static async Task<HttpResponseMessage> SendAsync(
        Func<HttpRequestMessage> makeRequest, CancellationToken ct = default)
    {
        for (int attempt = 0; ; attempt++)
        {
            var request = makeRequest();
            var interval = request.RequestUri != null ? MinInterval(request.RequestUri) : null;
            if (interval != null)
            {
                // Keyed by lower-cased host, so every URL on one host shares a gate; subdomains of
                // a throttled host get separate gates with the same interval.
                var gate = _hostGates.GetOrAdd(request.RequestUri!.Host.ToLowerInvariant(), _ => new HostGate());
                try
                {
                    // Only one caller at a time may read and update Last; the semaphore is
                    // released before the HTTP send, so only the pacing step is serialised.
                    await gate.Gate.WaitAsync(ct);
                }
                catch
                {
                    request.Dispose();
                    throw;
                }
                try
                {
                    // Wait is measured from the last send time plus the feed interval; with a 1100
                    // ms interval and a previous send 400 ms ago, the call sleeps 700 ms before
                    // sending.
                    long wait = gate.Last + (long)interval.Value.TotalMilliseconds - Environment.TickCount64;
                    if (wait > 0)
                        await Task.Delay((int)Math.Min(wait, int.MaxValue), ct);
                    // The timestamp is stamped while the gate is still held, so the next waiter
                    // measures from this send and not from when it entered.
                    gate.Last = Environment.TickCount64;
                }
                catch
                {
                    request.Dispose();
                    throw;
                }
                finally { gate.Gate.Release(); }
            }

            // Retry attempts go back through the gate too, so a retry still keeps the host's
            // minimum interval.
            var response = await _httpClient.SendAsync(request, ct);
            bool retryable = response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable ||
                             response.StatusCode == System.Net.HttpStatusCode.TooManyRequests;
            // Attempts 0 to 3 give at most four sends; the last 429 or 503 response is returned to
            // the caller unchanged.
            if (!retryable || attempt >= 3) return response;

            var retryAfter = response.Headers.RetryAfter?.Delta;
            // Without Retry-After the backoff is 2, 4, then 6 seconds; a server-supplied delay
            // above 10 seconds is cut to 10.
            var delay = retryAfter ?? TimeSpan.FromSeconds(2 * (attempt + 1));
            if (delay > TimeSpan.FromSeconds(10)) delay = TimeSpan.FromSeconds(10);
            response.Dispose();
            request.Dispose();
            await Task.Delay(delay, ct);
        }
    }

    private static HttpRequestMessage NewRequest(HttpMethod method, string url, string? authHeader)
    {
        var request = new HttpRequestMessage(method, url);
        request.Headers.Add("User-Agent", AppInfo.UserAgentWithContact);
        if (!string.IsNullOrEmpty(authHeader))
            request.Headers.Add("Authorization", authHeader);
        return request;
    }

    public static async Task<byte[]?> GetBytesAsync(string url, string? authHeader = null, string? cacheCategory = null, CancellationToken ct = default)
    {
        string category = string.IsNullOrEmpty(cacheCategory) ? "Thumbnails" : cacheCategory;
        // Binary entries have no extension and always use the thumbnail TTL, whatever category
        // folder they go in.
        var filePath = Path.Combine(BaseCacheDirectory, category, ComputeHash(url));

        var cached = await TryReadCacheAsync(filePath, ThumbnailCacheDuration);
        if (cached != null) return cached;

        using var response = await SendAsync(() => NewRequest(HttpMethod.Get, url, authHeader), ct);
        // Failed responses return null and are never cached, so the next call retries the network.
        if (!response.IsSuccessStatusCode) return null;
        var bytes = await response.Content.ReadAsByteArrayAsync(ct);

        TryWriteCache(filePath, bytes);
        return bytes;
    }

    /// <summary>
    /// Fetch a JSON response, serving a fresh cache entry when one exists and
    /// the per-feed interval gate otherwise.
    /// </summary>
    public static async Task<string> GetJsonAsync(string url, CacheType cacheType, string? authHeader = null, CancellationToken ct = default)
    {
        var filePath = Path.Combine(BaseCacheDirectory, JsonFolder(cacheType), ComputeHash(url) + ".json");
        var cached = await TryReadJsonCacheAsync(filePath, JsonTtl(cacheType));
        if (cached != null) return cached;

        using var response = await SendAsync(() => NewRequest(HttpMethod.Get, url, authHeader), ct);
        // Non-success throws before anything is written, so error bodies never reach the cache.
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync(ct);
        TryWriteCache(filePath, json);
        return json;
    }

    /// <summary>
    /// POST a form-encoded request and return the JSON response, cached under
    /// a caller-supplied cache key (e.g. a fingerprint) instead of the URL.
    /// Used for AcoustID's fingerprint lookup endpoint.
    /// </summary>
    public static async Task<string> PostJsonCachedAsync(string cacheKey, string postUrl,
        IEnumerable<KeyValuePair<string, string>> formFields, CacheType cacheType, CancellationToken ct = default)
    {
        // The key is hashed instead of the URL, so different POST bodies to one endpoint get
        // separate entries.
        var filePath = Path.Combine(BaseCacheDirectory, JsonFolder(cacheType), ComputeHash(cacheKey) + ".json");
        var cached = await TryReadJsonCacheAsync(filePath, JsonTtl(cacheType));
        if (cached != null) return cached;

        // Materialised once so each attempt's new FormUrlEncodedContent sees the same fields even
        // if the source enumerable is single-use.
        var fields = formFields.ToList(); // reused across retry attempts
        using var response = await SendAsync(() =>
        {
            var request = NewRequest(HttpMethod.Post, postUrl, null);
            // FormUrlEncodedContent URL-encodes keys/values itself, so pass
            // raw values.
            request.Content = new FormUrlEncodedContent(fields);
            return request;
        }, ct);
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync(ct);
        TryWriteCache(filePath, json);
        return json;
    }

    /// <summary>
    /// MD5 serves only as a fixed-length file-name key here; the 32 upper-case hex characters are
    /// always path-safe.
    /// </summary>
    private static string ComputeHash(string input)
    {
        using (var md5 = MD5.Create())
        {
            var inputBytes = Encoding.UTF8.GetBytes(input);
            var hashBytes = md5.ComputeHash(inputBytes);
            var sb = new StringBuilder();
            foreach (var b in hashBytes)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }
    }
}
