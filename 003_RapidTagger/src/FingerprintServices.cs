/*
 * Fingerprints audio files with the bundled fpcalc tool, looks the fingerprint up at AcoustID,
 * registers tracks with the Ixrario service and writes the results into MP3 tag frames. A typical
 * flow is RunFpcalcAsync, then LookupAcoustIdAsync with the fingerprint and duration, then
 * RegisterWithIxrarioAsync, then SaveTags with whatever ids came back. Both web services share
 * process-wide state: one HttpClient for AcoustID, an on-disk response cache, and a rate pacer per
 * service that every concurrent caller waits on. Network and API failures are never thrown; they
 * are logged through the caller's logError callback and returned as null, and only
 * caller-requested cancellation propagates.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using File = System.IO.File;
using Path = System.IO.Path;

namespace RapidTagger
{
    /// <summary>Chromaprint/AcoustID/IxraRio services and frames.</summary>
    public static class FingerprintServices
    {
        // === Frame descriptions/keys ===
        public const string FingerprintTag = "CHROMAPRINT_FINGERPRINT";
        /// <summary>
        /// Description of the user-text frame that holds the AcoustID track id; IsAcoustIdFrame
        /// compares against it case-insensitively.
        /// </summary>
        public const string AcoustIdTag = "Acoustid Id";
        /// <summary>
        /// Description of the user-text frame that holds the Ixrario track id written by SaveTags.
        /// </summary>
        public const string IxrarioTag = "Ixrario Track Id";

        /// <summary>
        /// Both descriptions a fingerprint may be stored under, so a fingerprint written under
        /// either one is recognised; comparison ignores case.
        /// </summary>
        public static readonly HashSet<string> FingerprintDescriptions =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "CHROMAPRINT_FINGERPRINT", "Acoustid Fingerprint" };

        /// <summary>
        /// The fingerprint descriptions plus the two id frames, i.e. every frame description this
        /// class writes or recognises.
        /// </summary>
        public static readonly HashSet<string> FingerprintFrameDescriptions =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "CHROMAPRINT_FINGERPRINT", "Acoustid Fingerprint",
                "Acoustid Id", "Ixrario Track Id"
            };

        /// <summary>
        /// A null description is rejected up front because HashSet.Contains would otherwise be
        /// asked about null.
        /// </summary>
        public static bool IsFingerprintFrame(string? description) => description != null && FingerprintDescriptions.Contains(description);

        /// <summary>
        /// string.Equals handles a null description by returning false.
        /// </summary>
        public static bool IsAcoustIdFrame(string? description) => string.Equals(description, AcoustIdTag, StringComparison.OrdinalIgnoreCase);

        // === AcoustID client key ===
        public const string PicardFingerprintTag = "Acoustid Fingerprint";

        /// <summary>
        /// Client key used whenever the user has not enabled a usable key of their own.
        /// </summary>
        public const string BuiltInAcoustIdKey = "YOUR_ACOUSTID_CLIENT_KEY";

        /// <summary>
        /// Returns the user's key, trimmed, only when settings exist, UseOwnAcoustIdKey is on and
        /// the key is not blank; every other case falls back to BuiltInAcoustIdKey.
        /// </summary>
        public static string AcoustIdClientKey
        {
            get
            {
                var s = SettingsManager.Current;
                if (s == null || !s.UseOwnAcoustIdKey || string.IsNullOrWhiteSpace(s.AcoustIdApiKey))
                {
                    return BuiltInAcoustIdKey;
                }
                return s.AcoustIdApiKey.Trim();
            }
        }

        /// <summary>
        /// Same rule as AcoustIdClientKey, but with no built-in fallback: null means no Ixrario API
        /// key is available.
        /// </summary>
        static string? IxrarioAppKey
        {
            get
            {
                var s = SettingsManager.Current;
                if (s == null || !s.UseOwnIxrarioKey || string.IsNullOrWhiteSpace(s.IxrarioApiKey))
                {
                    return null;
                }
                return s.IxrarioApiKey.Trim();
            }
        }

        /// <summary>
        /// Submission needs either the browser sign-in or a configured API key; IxrarioPostAsync
        /// prefers the sign-in token when both exist.
        /// </summary>
        public static bool IxrarioCanSubmit => IxrarioAuth.IsSignedIn || IxrarioAppKey != null;

        // === fpcalc (Chromaprint) ===

        public sealed record FpcalcResult(string Fingerprint, double Duration)
        {
            /// <summary>
            /// Millisecond form of the duration fpcalc reported in seconds, for callers that work
            /// in milliseconds.
            /// </summary>
            public long DurationMs => AudioDuration.FromSeconds(Duration);
        }

        // Chromaprint fingerprints even a 2-hour file in a few seconds, so 60 s only ever trips on a
        // hung process; waiting out a hang forever would stall the whole drop behind one file.
        public static readonly TimeSpan FpcalcTimeout = TimeSpan.FromSeconds(60);

        // Returns (result, null) or (null, reason)
        public static async Task<(FpcalcResult? Result, string? Error)> RunFpcalcAsync(string file, CancellationToken ct = default)
        {
            // fpcalc.exe is expected next to the application binaries, not on the PATH.
            var exe = Path.Combine(AppContext.BaseDirectory, "fpcalc.exe");
            if (!File.Exists(exe))
            {
                return (null, "fpcalc.exe was not found in the application folder");
            }

            // Output is redirected so the JSON result and the error text can be read back; no
            // console window is shown.
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // -json makes fpcalc print an object with "fingerprint" and "duration" fields, which
            // the parser below reads.
            psi.ArgumentList.Add("-json");
            psi.ArgumentList.Add(file);
            // Mono re-splits Arguments shell-style: each argument goes in double quotes so a quote or space in the path stays in one.
            if (Environment.OSVersion.Platform == PlatformID.Unix) psi.Arguments = string.Join(" ", psi.ArgumentList.Select(a => "\"" + System.Text.RegularExpressions.Regex.Replace(a, @"[\\""$`]", @"\$0") + "\""));
            // Disposing the Process releases its handles even when the method returns early on a
            // timeout or failure.
            using var process = new Process { StartInfo = psi };
            // A start failure, such as a file that cannot be executed, is returned as an error
            // text instead of being thrown.
            try { process.Start(); }
            catch (Exception ex) { return (null, "fpcalc could not be started: " + ex.Message); }

            // Read both streams concurrently (a full pipe would deadlock against WaitForExit)
            var stdout = process.StandardOutput.ReadToEndAsync();
            // Both reads are started before waiting so neither pipe can fill up while the process
            // runs.
            var stderr = process.StandardError.ReadToEndAsync();

            // The linked source fires on either the caller's token or the 60-second timeout, so
            // one catch handles both.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(FpcalcTimeout);
            try { await process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException)
            {
                // Kills the whole tree and waits up to 5 s; errors are swallowed because the
                // process may already have exited by then.
                try { process.Kill(entireProcessTree: true); process.WaitForExit(5000); } catch { }
                // Only the caller's own token distinguishes a user cancel from the timeout, since
                // the linked token is cancelled in both cases.
                return (null, ct.IsCancellationRequested
                    ? "cancelled"
                    : $"fpcalc did not finish within {FpcalcTimeout.TotalSeconds:0} seconds and was stopped");
            }

            // The streams are awaited only after exit; by then both reads reach end of stream.
            var output = await stdout;
            var errors = await stderr;
            // A zero exit code with empty output is treated as a failure too, since there is
            // nothing to parse.
            if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(output))
            {
                // Only the first non-empty stderr line is kept, e.g. exit code 2 with stderr
                // "ERROR: x\nmore" gives "fpcalc failed (exit code 2): ERROR: x".
                var firstLine = errors.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "";
                return (null, $"fpcalc failed (exit code {process.ExitCode})" + (firstLine.Length > 0 ? ": " + firstLine : ""));
            }

            try
            {
                using var doc = JsonDocument.Parse(output);
                var root = doc.RootElement;
                var fp = root.TryGetProperty("fingerprint", out var f) ? f.GetString() ?? "" : "";
                // A missing or non-numeric duration becomes 0 rather than failing; only a missing
                // fingerprint is an error.
                var dur = root.TryGetProperty("duration", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetDouble() : 0;
                if (fp.Length == 0)
                {
                    return (null, "fpcalc produced no fingerprint");
                }
                return (new FpcalcResult(fp, dur), null);
            }
            catch (JsonException)
            {
                return (null, "fpcalc returned unexpected output");
            }
        }

        // === AcoustID Web Service (v2) ===

        static readonly HttpClient _acoustIdClient = new() { Timeout = TimeSpan.FromSeconds(30) };

        // AcoustID allows 3 requests per second. The pacer is shared by all concurrent jobs so the
        // limit is kept regardless of drop size.
        sealed class RatePacer
        {
            /// <summary>
            /// Minimum gap in milliseconds between the starts of two requests.
            /// </summary>
            readonly int _spacingMs;
            /// <summary>
            /// One-slot semaphore so concurrent callers queue and each one measures its gap from
            /// the previous caller's start.
            /// </summary>
            readonly SemaphoreSlim _gate = new(1, 1);
            /// <summary>
            /// Starts far in the past so the first call never waits; half of long.MinValue keeps
            /// _lastTick + spacing - now from underflowing and wrapping to a huge positive wait.
            /// </summary>
            long _lastTick = long.MinValue / 2;
            public RatePacer(int spacingMs) => _spacingMs = spacingMs;

            public async Task WaitAsync(CancellationToken ct)
            {
                await _gate.WaitAsync(ct);
                try
                {
                    // Example with spacing 350: the last request at tick 1000 and now 1200 gives
                    // wait 150 ms; at 1400 the wait is negative and no delay happens.
                    var wait = _lastTick + _spacingMs - Environment.TickCount64;
                    // The cap keeps a single wait within one spacing; TickCount64 is monotonic, so
                    // clock changes do not affect it.
                    if (wait > 0) await Task.Delay((int)Math.Min(wait, _spacingMs), ct);
                    // The tick is taken after the delay, so it records when this request was
                    // actually allowed to go.
                    _lastTick = Environment.TickCount64;
                }
                finally { _gate.Release(); }
            }
        }

        /// <summary>
        /// 350 ms spacing is about 2.86 requests per second, just under the 3 per second limit.
        /// </summary>
        static readonly RatePacer _acoustIdPace = new(350);
        /// <summary>
        /// IxraRio requests are paced separately at roughly 1.8 per second.
        /// </summary>
        static readonly RatePacer _ixrarioPace = new(550);

        /// <summary>Calls the AcoustID lookup API with an fpcalc fingerprint; the duration is sent in
        /// whole seconds (AcoustID's duration param is in seconds).
        /// onProblem tells the caller a credential is refused (BadKey) or the service unreachable
        /// (Unreachable), so the caller can raise the connection icon.</summary>
        public static async Task<string?> LookupAcoustIdAsync(long durationMs, string fingerprint, Action<string> logError,
            CancellationToken ct = default, Action<ServiceProblem>? onProblem = null)
        {
            try
            {
                // AcoustID takes whole seconds, and the cache key uses the same value, so
                // durations that round to the same second share a cache entry.
                var durationSeconds = AudioDuration.Seconds(durationMs);

                // MD5 cache key from duration and fingerprint
                var key = ComputeSimpleHash($"acoustid:duration={durationSeconds}&fingerprint={fingerprint}");
                // Cache entries are named by the hash, so identical lookups map to the same file
                // under the AcoustID cache folder.
                var cacheFile = Path.Combine(ApiCacheManager.BaseCacheDirectory, "AcoustID", key + ".json");

                string? json = null;
                try
                {
                    // A cached response is reused only if the file was written within the last 60
                    // minutes.
                    if (File.Exists(cacheFile) && DateTime.UtcNow - File.GetLastWriteTimeUtc(cacheFile) <= TimeSpan.FromMinutes(60))
                    {
                        json = await File.ReadAllTextAsync(cacheFile);
                        // Parsing only validates the cached text; a corrupt file throws, json is
                        // reset to null and a fresh request is made.
                        JsonDocument.Parse(json).Dispose();
                    }
                }
                catch { json = null; }

                if (string.IsNullOrEmpty(json))
                {
                    // Use HTTP POST with application/x-www-form-urlencoded body (gzip compressed)
                    // Build a full form string and include meta recordings explicitly.
                    var form = new List<string>
                    {
                        "client=" + Uri.EscapeDataString(AcoustIdClientKey),
                        "meta=recordings+releasegroups",
                        $"duration={durationSeconds}",
                        "fingerprint=" + Uri.EscapeDataString(fingerprint),
                    };
                    var content = string.Join("&", form);
                    // The form is encoded and compressed once and the same bytes are reused if the
                    // request is retried.
                    var contentBytes = Encoding.UTF8.GetBytes(content);
                    byte[] body;
                    using (var ms = new MemoryStream())
                    {
                        // The inner using closes the gzip stream before ToArray, which flushes the
                        // gzip trailer into the buffer; reading earlier would yield a truncated
                        // body.
                        using (var gzip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress))
                            await gzip.WriteAsync(contentBytes, 0, contentBytes.Length);
                        body = ms.ToArray();
                    }

                    // One retry after 429/503, honoring the server's Retry-After (capped at 10 s)
                    for (int attempt = 0; ; attempt++)
                    {
                        // Each attempt, including the retry, waits its turn on the shared pacer.
                        await _acoustIdPace.WaitAsync(ct);
                        // A new content object is built per attempt because disposing the request
                        // also disposes its content.
                        var httpContent = new ByteArrayContent(body);
                        httpContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");
                        httpContent.Headers.ContentEncoding.Add("gzip");
                        // The endpoint base comes from settings, so the lookup path is appended to
                        // the configured address.
                        using var request = new HttpRequestMessage(HttpMethod.Post, SettingsManager.Current.AcoustIdApiUrl + "/v2/lookup") { Content = httpContent };
                        request.Headers.Add("User-Agent", AppInfo.UserAgentWithContact);
                        using var response = await _acoustIdClient.SendAsync(request, ct);
                        int code = (int)response.StatusCode;
                        // Only the first attempt retries; a second 429 or 503 falls through to the
                        // error branch below and returns null.
                        if ((code == 429 || code == 503) && attempt == 0)
                        {
                            // Without a Retry-After delta the wait is 2 s; a server asking for 30
                            // s is capped at 10 s.
                            var delay = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2);
                            if (delay > TimeSpan.FromSeconds(10)) delay = TimeSpan.FromSeconds(10);
                            await Task.Delay(delay, ct);
                            continue;
                        }
                        if (!response.IsSuccessStatusCode)
                        {
                            var error = await response.Content.ReadAsStringAsync(ct);
                            logError($"AcoustID API {code}: {error}");
                            // A refused key is recognised by status 401/403 or by the error text;
                            // other failures are only logged.
                            if (code == 401 || code == 403 || error.Contains("invalid API key", StringComparison.OrdinalIgnoreCase))
                                onProblem?.Invoke(ServiceProblem.BadKey);
                            return null;
                        }
                        json = await response.Content.ReadAsStringAsync(ct);
                        // Only successful responses are cached, including ones with an empty
                        // result list.
                        ApiCacheManager.TryWriteCache(cacheFile, json);
                        break;
                    }
                }

                if (!string.IsNullOrEmpty(json))
                {
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    // Only the first result's id is returned; an empty or missing "results" array
                    // gives null.
                    if (root.TryGetProperty("results", out var results) && results.GetArrayLength() > 0)
                    {
                        var first = results[0];
                        if (first.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String
                            && !string.IsNullOrWhiteSpace(id.GetString()))
                        {
                            return id.GetString();
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // Parse errors, I/O errors and network errors all end here and yield null.
                logError("AcoustID error: " + ex.Message);
                // Only failures to reach the server raise Unreachable; HTTP errors were handled
                // above with their status.
                if (IsUnreachable(ex, ct)) onProblem?.Invoke(ServiceProblem.Unreachable);
            }
            return null;
        }

        /// <summary>
        /// BadKey means the API key was refused, SignedOut means the browser sign-in is no longer
        /// accepted, and Unreachable means the request never got a response.
        /// </summary>
        public enum ServiceProblem { BadKey, SignedOut, Unreachable }

        // A send that never connected / timed out, as opposed to a completed-but-refused request
        static bool IsUnreachable(Exception ex, CancellationToken ct)
            => ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested);

        /// <summary>
        /// Produces the MD5 digest as 32 uppercase hex digits with the dashes removed, usable
        /// directly as a file name.
        /// </summary>
        static string ComputeSimpleHash(string input)
        {
            using var md5 = MD5.Create();
            var inputBytes = Encoding.UTF8.GetBytes(input);
            var hashBytes = md5.ComputeHash(inputBytes);
            return BitConverter.ToString(hashBytes).Replace("-", "");
        }

        // === IxraRio API (ixrario.com/settings/api-keys) ===

        /// <summary>Registers a file in the IxraRio track database. Uses the browser sign-in or the API key,
        /// whichever is configured. Returns the track id and a status text.</summary>
        public static async Task<(string? TrackId, string Status)?> RegisterWithIxrarioAsync(string fingerprint, long durationMs,
            string title, string artist, string album, Guid? acoustId, string file, Action<string> logError,
            CancellationToken ct = default, Action<ServiceProblem>? onProblem = null)
        {
            try
            {
                var durationSeconds = AudioDuration.Seconds(durationMs);
                // Audio under 10 whole seconds is not submitted and the skip is logged.
                if (durationSeconds < 10)
                {
                    logError($"{Path.GetFileName(file)}: Ixrario skipped, audio shorter than 10 seconds");
                    return null;
                }

                // Serialised with the property names as written; blank artist and album are sent
                // as null, and the format is the lowercased extension without its dot, e.g. "mp3".
                var body = new
                {
                    fingerprint,
                    duration = durationSeconds,
                    title,
                    artist = string.IsNullOrWhiteSpace(artist) ? null : artist,
                    album = string.IsNullOrWhiteSpace(album) ? null : album,
                    acoustId,
                    filename = Path.GetFileName(file),
                    format = Path.GetExtension(file).TrimStart('.').ToLowerInvariant()
                };
                // A null document means the POST already failed and was logged.
                using var doc = await IxrarioPostAsync("submit", body, logError, ct, onProblem);
                if (doc == null) return null;
                // GetProperty throws on a missing field, which the catch below logs as a IxraRio
                // error.
                var track = doc.RootElement.GetProperty("track");
                var trackId = track.GetProperty("id").GetString() ?? "";
                if (string.IsNullOrWhiteSpace(trackId))
                {
                    logError($"{Path.GetFileName(file)}: Ixrario returned no track id");
                    return null;
                }
                var matchedBy = doc.RootElement.TryGetProperty("matchedBy", out var mb) && mb.ValueKind == JsonValueKind.String
                    ? mb.GetString() : null;
                // A missing "created" field throws and is logged as an Ixrario error by the catch
                // below.
                var wasCreated = doc.RootElement.GetProperty("created").GetBoolean();
                // A new record gives "DB: added"; an existing one matched via AcoustID gives "DB:
                // linked"; any other match gives "DB: found".
                var status = wasCreated ? "DB: added" : matchedBy == "acoustid" ? "DB: linked" : "DB: found";
                return (trackId, status);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                logError($"{Path.GetFileName(file)}: Ixrario error: " + ex.Message);
                if (IsUnreachable(ex, ct)) onProblem?.Invoke(ServiceProblem.Unreachable);
                return null;
            }
        }

        /// <summary>Looks up the matching IxraRio track for a fingerprint; the caller disposes the document.</summary>
        public static Task<JsonDocument?> IdentifyWithIxrarioAsync(string fingerprint, double duration, Action<string> logError, CancellationToken ct = default)
            => IxrarioPostAsync("identify", new { fingerprint, duration }, logError, ct);

        /// <summary>POST to a IxraRio V1 endpoint. Browser sign-in (Bearer) is preferred over the
        /// API key. Returns the parsed body on success, null on any failure (already logged).</summary>
        static async Task<JsonDocument?> IxrarioPostAsync(string endpoint, object body, Action<string> logError,
            CancellationToken ct = default, Action<ServiceProblem>? onProblem = null)
        {
            // Falls back to a built-in address when there are no settings; trimming the trailing
            // slash keeps the "/api/v1/" join free of doubled slashes.
            var baseUrl = (SettingsManager.Current?.IxrarioApiUrl ?? "https://ixrario.com").Trim().TrimEnd('/');
            var json = JsonSerializer.Serialize(body);
            // The 30-second 429 wait is allowed only once per call.
            var retried429 = false;
            // Set to the token the server refused, so the next GetAccessTokenAsync call is passed
            // the token it must not hand back unchanged.
            string? rejectedToken = null;

            // Three attempts cover the first try, one 429 retry and one token refresh.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                await _ixrarioPace.WaitAsync(ct);
                var (token, expired) = await IxrarioAuth.GetAccessTokenAsync(ct, rejectedToken);
                if (expired)
                {
                    logError("Ixrario: the sign-in has ended; sign in again in Tools > Ixrario Account.");
                    onProblem?.Invoke(ServiceProblem.SignedOut);
                    return null;
                }
                if (token == null && rejectedToken != null)
                {
                    // Refresh failed (network); nothing to retry without a new token or key
                    logError("Ixrario could not be reached to renew the sign-in.");
                    onProblem?.Invoke(ServiceProblem.Unreachable);
                    return null;
                }
                using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/v1/" + endpoint)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                // The sign-in token wins; the API key is sent only when there is no token, and
                // with neither the request goes out without credentials.
                if (token != null)
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                else if (IxrarioAppKey is { } apiKey)
                    request.Headers.Add("X-Api-Key", apiKey);
                request.Headers.Add("User-Agent", AppInfo.UserAgent);
                using var response = await IxrarioAuth.Http.SendAsync(request, ct);
                // The body is read before the status is checked so it can be logged or returned.
                var responseJson = await response.Content.ReadAsStringAsync(ct);

                if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests && !retried429)
                {
                    retried429 = true;
                    await Task.Delay(TimeSpan.FromSeconds(30), ct);
                    continue;
                }
                string? errorCode = null;
                // A non-JSON error body (e.g. an HTML 502 from a proxy) must not throw here: that
                // would abort the whole registration instead of being reported like any other error.
                string errorMessage = responseJson;
                if (!response.IsSuccessStatusCode)
                {
                    try
                    {
                        // Error bodies are expected as {"error":{"code":...,"message":...}}; any
                        // other shape leaves errorMessage as the raw body.
                        using var errDoc = JsonDocument.Parse(responseJson);
                        var apiError = errDoc.RootElement.GetProperty("error");
                        errorCode = apiError.TryGetProperty("code", out var ec) ? ec.GetString() : null;
                        errorMessage = apiError.GetProperty("message").GetString() ?? responseJson;
                    }
                    catch { /* keep the raw body */ }
                }
                // An access token revoked since issue yields Unauthorized: refresh once, then give up
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && token != null && rejectedToken == null)
                {
                    // The loop repeats once with this token marked as rejected; a second
                    // Unauthorized no longer matches and is reported below.
                    rejectedToken = token;
                    continue;
                }
                if (!response.IsSuccessStatusCode)
                {
                    // The logged message is the API's own error message when it could be parsed,
                    // otherwise the raw body.
                    logError($"Ixrario API {(int)response.StatusCode}: {errorMessage}");
                    // Browser sign-in and API key are separate credentials; report the problem for
                    // the credential that was actually used.
                    if (token != null && response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        onProblem?.Invoke(ServiceProblem.SignedOut);
                    else if (token != null && errorCode == "forbidden_role")
                        onProblem?.Invoke(ServiceProblem.SignedOut);
                    else if ((token == null && (response.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                             response.StatusCode == System.Net.HttpStatusCode.Forbidden)))
                        onProblem?.Invoke(ServiceProblem.BadKey);
                    // Any other status is logged without raising a problem and returns null.
                    return null;
                }
                // The caller owns the returned document and must dispose it.
                return JsonDocument.Parse(responseJson);
            }
            return null;
        }

        // === Storing frames ===

        /// <summary>Writes the fingerprint/AcoustID/DB id frames into an MP3 file. Returns null on success
        /// or when there is nothing to write, otherwise an error text.</summary>
        public static string? SaveTags(string path, string? fp, string? acoustid, string? ixrarioId = null)
        {
            // Nothing to write counts as success and the file is not opened.
            if (string.IsNullOrEmpty(fp) && string.IsNullOrEmpty(acoustid) && string.IsNullOrEmpty(ixrarioId))
                return null;

            // AudioGenie only operates on MP3s.
            if (!string.Equals(Path.GetExtension(path), ".mp3", StringComparison.OrdinalIgnoreCase))
                return "fingerprint tags are saved to MP3 files only";

            // All AudioGenie calls go through this shared lock, so analysing, editing and saving
            // one file cannot interleave with another thread's calls.
            lock (AudioGenieGate.Sync)
            {
                // A result of zero or less means the file could not be analysed; the library's
                // last error is appended to the message.
                if (AudioGenie.AudioGenie4.AUDIOAnalyzeFile(path) <= 0)
                    return "the file could not be read: " + AudioGenieGate.LastError();

                // Prepares the ID3v2 tag state for the loaded file before the frames below are
                // set.
                AudioGenieGate.PrepareNewId3v2();

                // Only non-empty values are written; an empty argument leaves its frame alone.
                if (!string.IsNullOrEmpty(fp)) SaveStaticTxxxFrame(FingerprintTag, fp);
                if (!string.IsNullOrEmpty(acoustid)) SaveStaticTxxxFrame(AcoustIdTag, acoustid);
                if (!string.IsNullOrEmpty(ixrarioId)) SaveStaticTxxxFrame(IxrarioTag, ixrarioId);

                // Changes live only in the library state until this save; null means the save
                // succeeded.
                return AudioGenieGate.Succeeded(AudioGenie.AudioGenie4.ID3V2SaveChangesToFile(path))
                    ? null
                    : "saving failed: " + AudioGenieGate.LastError();
            }
        }

        /// <summary>
        /// Every frame this class writes is a user-text frame keyed by its description.
        /// </summary>
        static void SaveStaticTxxxFrame(string description, string value)
        {
            AudioGenieGate.SetUserText(description, value);
        }
    }
}
