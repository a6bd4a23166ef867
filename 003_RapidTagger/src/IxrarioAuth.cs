using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RapidTagger;

/// <summary>A Ixrario account RapidTagger is signed in to.
/// Sign-in is the OAuth2 *authorization code* flow with PKCE, so RapidTagger never sees the password:
/// the browser is opened at Ixrario's sign-in page, which redirects back to this PC over a
/// one-shot listener on 127.0.0.1.</summary>
public static class IxrarioAuth
{
    /// <summary>The saved sign-in: the site, who the account is, and its tokens.</summary>
    private sealed class Account
    {
        public string BaseUrl { get; set; } = "";
        public string UserId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public List<string> Roles { get; set; } = new();
        public string RefreshToken { get; set; } = "";
        public string AccessToken { get; set; } = "";
        public DateTime AccessTokenExpiresUtc { get; set; }
    }

    private const string ClientId = "rapidtagger";
    private const string Scopes = "ixrario.api offline_access";
    /// How long to wait for the person to complete the sign-in in the browser before giving up.
    private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);
    /// Ties the stored refresh token to this Windows account, so the file is of no use elsewhere.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RapidTagger.IxrarioAccount");
    /// Shared by the API calls.
    internal static HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(30),
    };
    /// Serialises token refreshes, so concurrent callers wait for the in-flight exchange and
    /// then reuse its result instead of spending the same refresh token a second time.
    private static readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// Guards every access to _account, which several threads share.
    private static readonly object _stateLock = new();
    /// Opens a URL in the browser (off Windows with xdg-open); returns an error message, or null on success.
    internal static Func<string, string?> OpenBrowser = url =>
    {
        try { Process.Start(Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false } : new ProcessStartInfo(url) { UseShellExecute = true }); return null; }
        catch (Exception ex) { return ex.Message; }
    };

    /// <summary>Raised when the sign-in changes or completes, so the UI can refresh the badge.</summary>
    public static event Action? Changed;

    private static string BaseUrl =>
        (SettingsManager.Current?.IxrarioApiUrl ?? "https://ixrario.com").Trim().TrimEnd('/');

    private static string AccountFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RapidTagger", "ixrario-account.dat");

    /// <summary>This PC's sign-in, or null when there isn't one or it's for a different Ixrario.
    /// Reads the file at most once per sign-in change.</summary>
    private static Account? Current
    {
        get
        {
            lock (_stateLock)
            {
                // _loaded stays true even when Load returns null, so a missing or unreadable file
                // is read only once until Save runs.
                if (!_loaded) { _account = Load(); _loaded = true; }
                // A sign-in saved for another Ixrario URL is hidden rather than deleted.
                // Switching the URL back in the settings brings it back.
                return _account is not null
                    && string.Equals(_account.BaseUrl, BaseUrl, StringComparison.OrdinalIgnoreCase)
                    ? _account : null;
            }
        }
    }
    private static Account? _account;
    private static bool _loaded;

    /// <summary>True when there is a saved sign-in (it needn't still be accepted by Ixrario).</summary>
    public static bool IsSignedIn => Current is not null;

    /// <summary>The account's name, from the sign-in details Ixrario gave RapidTagger.</summary>
    public static string? DisplayName => Current?.DisplayName;

    /// <summary>The account's best Ixrario role — "Admin", "Editor" or "Contributor".
    /// Null if signed out or none of these roles is known.</summary>
    public static string? Role
    {
        get
        {
            var roles = Current?.Roles;
            if (roles is null) return null;
            // The order of this list sets precedence. An account holding both Editor and Admin
            // reports Admin.
            foreach (var wanted in new[] { "Admin", "Editor", "Contributor" })
                if (roles.Contains(wanted, StringComparer.OrdinalIgnoreCase)) return wanted;
            return null;
        }
    }

    /// <summary>One line for display: "Name (Role)", or just the name when no role is known.</summary>
    public static string? Describe()
    {
        var account = Current;
        if (account is null) return null;
        // Role reads Current again. A sign-in change between the two reads could pair this name
        // with another account's role.
        var role = Role;
        return role is null ? account.DisplayName : account.DisplayName + " (" + role + ")";
    }

    private static Account? Load()
    {
        try
        {
            if (!File.Exists(AccountFile)) return null;
            var json = ProtectedData.Unprotect(File.ReadAllBytes(AccountFile), Entropy,
                DataProtectionScope.CurrentUser);
            // A file that decrypts but has an empty refresh token counts as not signed in.
            return JsonSerializer.Deserialize<Account>(json) is { RefreshToken.Length: > 0 } a ? a : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or CryptographicException or JsonException)
        {
            return null; // unreadable — treat as not signed in; the next sign-in overwrites it
        }
    }

    private static void Save(Account? account, bool whileCurrent = false)
    {
        lock (_stateLock)
        {
            // With whileCurrent the save is skipped once a sign-out or a new sign-in has replaced
            // this account.
            if (whileCurrent && !ReferenceEquals(_account, account)) return;
            // The in-memory account changes even if the file write below fails. This process then
            // stays signed in for its lifetime, while the file keeps its previous contents.
            _account = account;
            _loaded = true;
            try
            {
                if (account is null)
                {
                    if (File.Exists(AccountFile)) File.Delete(AccountFile);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(AccountFile)!);
                    var cipher = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(account),
                        Entropy, DataProtectionScope.CurrentUser);
                    // Replace atomically: a crash mid-write must not leave a half-written token
                    // file — it would fail to unprotect and the app would act signed-out.
                    var temp = AccountFile + ".tmp";
                    File.WriteAllBytes(temp, cipher);
                    // File.Replace needs the target to exist and File.Move needs it absent. That
                    // is why the two cases are split.
                    if (File.Exists(AccountFile)) File.Replace(temp, AccountFile, destinationBackupFileName: null);
                    else File.Move(temp, AccountFile);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
            {
                CrashLog.Write("Saving the Ixrario sign-in failed", ex);
            }
        }
        // Changed is raised outside the state lock, so a handler that reads Current cannot
        // deadlock with another thread holding the lock.
        Changed?.Invoke();
    }

    /// <summary>Opens the browser and completes the sign-in when the account comes back.
    /// Returns an error message, "" if the person cancelled, or null on success.</summary>
    public static async Task<string?> SignInAsync(CancellationToken ct)
    {
        var baseUrl = BaseUrl;
        // 32 random bytes give a 43-character verifier, inside PKCE's 43 to 128 range. The
        // challenge is the SHA-256 of its ASCII, which is also 43 characters.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // 16 random bytes give a 22-character state. The callback must echo it exactly.
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));

        // Port 0 lets the OS choose. The port chosen becomes part of redirect_uri, which the token
        // request must repeat byte for byte.
        var listener = new TcpListener(IPAddress.Loopback, 0); // any free port
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var redirectUri = $"http://127.0.0.1:{port}/callback";

            var authorize = $"{baseUrl}/connect/authorize?client_id={ClientId}&response_type=code"
                          + $"&redirect_uri={Uri.EscapeDataString(redirectUri)}&scope={Uri.EscapeDataString(Scopes)}"
                          + $"&code_challenge={challenge}&code_challenge_method=S256&state={state}";
            var openError = OpenBrowser(authorize);
            if (openError is not null) return "The browser could not be opened: " + openError;

            // The caller's token is linked, so either the caller or the five-minute limit ends the
            // wait. The filters below tell the two apart by checking ct.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(SignInTimeout);
            Dictionary<string, string> query;
            try { query = await WaitForCallbackAsync(listener, timeout.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            { return "No answer from the browser within 5 minutes. Click Sign in to try again."; }
            catch (OperationCanceledException) { return ""; }

            if (query.TryGetValue("error", out var error))
                return "Ixrario didn't sign you in: "
                     + (query.TryGetValue("error_description", out var why) ? why : error);
            // A missing or different state rejects the answer before any code is exchanged, even
            // if a code is present.
            if (!query.TryGetValue("state", out var returned) || returned != state
                || !query.TryGetValue("code", out var code))
                return "The answer from the browser wasn't for this sign-in. Click Sign in to try again.";

            var (tokens, failure) = await TokenRequestAsync(baseUrl, new()
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = redirectUri,
                ["client_id"] = ClientId,
                ["code_verifier"] = verifier,
            }, ct);
            if (tokens is null) return failure;

            var account = new Account { BaseUrl = baseUrl };
            ApplyTokens(account, tokens.Value);
            var detailsError = await LoadAccountDetailsAsync(account, ct);
            if (detailsError is not null) return detailsError;
            Save(account);
            return null;
        }
        finally { listener.Stop(); }
    }

    /// <summary>Accepts connections until one is the Ixrario redirect (favicon probes and the
    /// like are answered and dropped), then returns its query string.</summary>
    private static async Task<Dictionary<string, string>> WaitForCallbackAsync(
        TcpListener listener, CancellationToken ct)
    {
        while (true)
        {
            using var client = await listener.AcceptTcpClientAsync(ct);
            using var stream = client.GetStream();

            string? target;
            using (var read = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // This 10-second limit covers only reading one request. On expiry that connection
                // is dropped and the loop accepts the next one. The outer timeout still ends the
                // whole wait.
                read.CancelAfter(10_000); // a connection that never sends a request must not hold the sign-in
                try { target = await ReadRequestTargetAsync(stream, read.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { continue; }
            }

            var isCallback = target is not null
                && (target == "/callback" || target.StartsWith("/callback?", StringComparison.Ordinal));
            var body = isCallback
                ? "<!doctype html><html><head><meta charset=\"utf-8\"><title>RapidTagger</title></head>"
                + "<body style=\"font-family:Segoe UI,sans-serif;margin:3em\"><h2>RapidTagger</h2>"
                + "<p>Done. You can close this tab and go back to RapidTagger.</p></body></html>"
                : "Not found";
            // Content-Length counts UTF-8 bytes of the body, not characters. The header block
            // itself is pure ASCII.
            var response = Encoding.ASCII.GetBytes($"HTTP/1.1 {(isCallback ? "200 OK" : "404 Not Found")}\r\n"
                + "Content-Type: text/html; charset=utf-8\r\n"
                + $"Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\n"
                + "Cache-Control: no-store\r\nConnection: close\r\n\r\n")
                .Concat(Encoding.UTF8.GetBytes(body)).ToArray();
            await stream.WriteAsync(response, ct);
            // Closing the send side lets the browser see the end of the response before the client
            // is disposed.
            client.Client.Shutdown(SocketShutdown.Send);
            // Favicon requests, other paths and non-GET requests get a 404 and do not end the
            // wait.
            if (!isCallback) continue;

            var query = new Dictionary<string, string>(StringComparer.Ordinal);
            var mark = target!.IndexOf('?');
            if (mark >= 0)
                foreach (var pair in target[(mark + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var split = pair.IndexOf('=');
                    // '+' is turned into a space before unescaping, so an encoded "%2B" still
                    // comes out as '+'. A key without '=' gets an empty value.
                    var key = Uri.UnescapeDataString((split < 0 ? pair : pair[..split]).Replace('+', ' '));
                    var value = split < 0 ? "" : Uri.UnescapeDataString(pair[(split + 1)..].Replace('+', ' '));
                    // When a key repeats, the first value wins.
                    query.TryAdd(key, value);
                }
            return query;
        }
    }

    /// <summary>Reads the request line and headers (ends the header block at the blank line).
    /// Returns the request target, or null if it isn't a GET request.</summary>
    private static async Task<string?> ReadRequestTargetAsync(NetworkStream stream, CancellationToken ct)
    {
        var head = new List<byte>();
        var buffer = new byte[1024];
        const int limit = 32_768;
        // The header block is capped at 32 KiB. Reading also stops when the peer closes the
        // stream, and whatever was received is still parsed.
        while (head.Count < limit)
        {
            var n = await stream.ReadAsync(buffer, ct);
            if (n == 0) break;
            head.AddRange(buffer.AsSpan(0, n).ToArray());
            var len = head.Count;
            // Only a blank line at the end of a read ends the loop. A read that carries bytes past
            // the blank line keeps reading until the cap, EOF or the 10-second limit.
            if (len >= 4 && head[len - 4] == '\r' && head[len - 3] == '\n'
                && head[len - 2] == '\r' && head[len - 1] == '\n') break;
        }
        var text = Encoding.ASCII.GetString(head.ToArray());
        var lineEnd = text.IndexOf('\r');
        var parts = (lineEnd < 0 ? text : text[..lineEnd]).Split(' ');
        // Only the request line matters. "GET /callback?x HTTP/1.1" yields "/callback?x", and
        // anything without at least two parts yields null.
        return parts.Length >= 2 && parts[0] == "GET" ? parts[1] : null;
    }

    /// <summary>A valid access token to use for one API call: the stored one if it still has
    /// life left, a refreshed one if not (using the refresh token once).
    /// <paramref name="rejected"/> names an access token the caller just saw the API refuse, so
    /// it is not handed back again.
    /// Returns (token, signedOut): signedOut is true when Ixrario refused the refresh token,
    /// which signs this PC out, or when there is no sign-in left. A network failure is not that:
    /// the account is still there on the next call.</summary>
    public static async Task<(string? Token, bool SignedOut)> GetAccessTokenAsync(
        CancellationToken ct, string? rejected = null)
    {
        var account = Current;
        // With no sign-in, a caller that passes a rejected token has just seen the API refuse it,
        // so it is told it is signed out. A first call with nothing rejected only gets a null
        // token.
        if (account is null) return (null, rejected is not null);
        // The fast path takes no gate, so most calls never wait on a refresh.
        if (Fresh(account, rejected)) return (account.AccessToken, false);

        await _refreshGate.WaitAsync(ct);
        try
        {
            // Read again under the gate. A task that waited here finds the token the previous
            // holder stored, so the same refresh token is not spent twice.
            account = Current; // another task may have refreshed while this one waited
            if (account is null) return (null, true);
            if (Fresh(account, rejected)) return (account.AccessToken, false);

            var (tokens, failure, refused) = await RefreshAsync(account, ct);
            if (tokens is null)
            {
                // Only a refusal by Ixrario clears the saved sign-in. A network failure returns
                // (null, false) and keeps the account for the next call.
                if (refused) Save(null);
                return (null, refused);
            }
            // Work on a copy so that readers of Current never see an account with half-applied
            // tokens. The shared instance is only swapped inside Save, under the state lock.
            var updated = Copy(account);
            ApplyTokens(updated, tokens.Value);
            // The new tokens are stored before the details call. If that call fails or throws, the
            // rotated refresh token is not lost with it.
            Save(updated);
            // Roles can change between sign-ins, so re-read the account details (best effort)
            // once the new tokens are written.
            await LoadAccountDetailsAsync(updated, ct);
            // LoadAccountDetailsAsync's result is ignored here. On failure the copy keeps the
            // roles and name it already had, and this second save raises Changed so the badge
            // redraws. It is made only while the saved sign-in is still this one, so a sign-out
            // or new sign-in during the details call is kept.
            Save(updated, whileCurrent: true);
            return (updated.AccessToken, false);
        }
        finally { _refreshGate.Release(); }
    }

    public static async Task SignOutAsync()
    {
        var account = Current;
        // The local sign-in is cleared first, so the app is signed out even if the revoke below
        // never finishes.
        Save(null);
        if (account is null) return;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, account.BaseUrl + "/connect/revoke")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["token"] = account.RefreshToken,
                    ["token_type_hint"] = "refresh_token",
                    ["client_id"] = ClientId,
                }),
            };
            request.Headers.Add("User-Agent", AppInfo.UserAgent);
            // No cancellation token is passed, so the revoke is bounded only by the client's
            // 30-second timeout.
            using var response = await Http.SendAsync(request);
            // Best effort: a failed revoke leaves the refresh token to expire server-side.
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
    }

    private static Account Copy(Account a) => new()
    {
        BaseUrl = a.BaseUrl,
        UserId = a.UserId,
        DisplayName = a.DisplayName,
        Roles = new List<string>(a.Roles),
        RefreshToken = a.RefreshToken,
        AccessToken = a.AccessToken,
        AccessTokenExpiresUtc = a.AccessTokenExpiresUtc,
    };

    private static void ApplyTokens(Account account, JsonElement tokens)
    {
        account.AccessToken = tokens.GetProperty("access_token").GetString() ?? "";
        // A refresh-token grant may not hand back a new refresh token, so an omitted one keeps the old one.
        if (tokens.TryGetProperty("refresh_token", out var refresh) && refresh.GetString() is { Length: > 0 } r)
            account.RefreshToken = r;
        // A non-integer or missing expires_in falls back to 300 seconds. With Fresh's one-minute
        // margin, such a token is used for about four minutes.
        var expiresIn = tokens.TryGetProperty("expires_in", out var e) && e.TryGetInt32(out var seconds)
            ? seconds : 300; // five minutes when not given
        account.AccessTokenExpiresUtc = DateTime.UtcNow.AddSeconds(expiresIn);
    }

    /// <summary>(tokens, failure message, refused). tokens is null on failure; refused is true when
    /// Ixrario itself turned the refresh token down.</summary>
    private static async Task<(JsonElement? Tokens, string? Failure, bool Refused)> RefreshAsync(
        Account account, CancellationToken ct)
    {
        var (tokens, failure) = await TokenRequestAsync(account.BaseUrl, new()
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = account.RefreshToken,
            ["client_id"] = ClientId,
        }, ct);
        // A refusal by Ixrario means the sign-in is gone; anything else is the network.
        return (tokens, failure,
            tokens is null && failure is not null && failure.StartsWith("Ixrario refused", StringComparison.Ordinal));
    }

    private static async Task<(JsonElement? Tokens, string? Failure)> TokenRequestAsync(
        string baseUrl, Dictionary<string, string> form, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/connect/token")
            {
                Content = new FormUrlEncodedContent(form),
            };
            request.Headers.Add("User-Agent", AppInfo.UserAgent);
            using var response = await Http.SendAsync(request, ct);
            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var root = body.RootElement;
            // A success status without access_token falls through to the status checks. For a 2xx
            // status that gives "could not be reached".
            if (response.IsSuccessStatusCode && root.TryGetProperty("access_token", out _))
                return (root.Clone(), null);

            // An unusable grant comes back as HTTP 400/401/403; any other status is a failure
            // of the call, not a refusal by Ixrario.
            var status = (int)response.StatusCode;
            // A 5xx or any other status keeps the sign-in. Only these three statuses produce the
            // refusal prefix.
            if (status is not (400 or 401 or 403))
                return (null, $"Ixrario could not be reached: HTTP {status}");
            var detail = root.TryGetProperty("error_description", out var why) ? why.GetString() ?? ""
                       : root.TryGetProperty("error", out var code) ? code.GetString() ?? ""
                       : $"HTTP {status}";
            return (null, "Ixrario refused the sign-in: " + detail);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        { return (null, "Ixrario could not be reached: " + ex.Message); }
    }

    /// <summary>Fills in who the account is from GET /me. Returns an error message or null.</summary>
    private static async Task<string?> LoadAccountDetailsAsync(Account account, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, account.BaseUrl + "/api/v1/me");
            // This uses the access token just applied to the account, so it must run after
            // ApplyTokens.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", account.AccessToken);
            request.Headers.Add("User-Agent", AppInfo.UserAgent);
            using var response = await Http.SendAsync(request, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
                return $"Ixrario didn't accept the sign-in (HTTP {(int)response.StatusCode}).";
            using var doc = JsonDocument.Parse(body);
            // A missing "user", "id", "displayName" or "roles" throws KeyNotFoundException. A
            // value of the wrong type throws InvalidOperationException. Both become the message
            // below.
            var user = doc.RootElement.GetProperty("user");
            account.UserId = user.GetProperty("id").GetString() ?? "";
            account.DisplayName = user.GetProperty("displayName").GetString() ?? "";
            account.Roles = user.GetProperty("roles").EnumerateArray()
                .Select(r => r.GetString() ?? "").Where(r => r.Length > 0).ToList();
            return null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
            or KeyNotFoundException or InvalidOperationException)
        { return "Ixrario could not be reached: " + ex.Message; }
    }

    /// <summary>A stored access token with more than a minute of life left that is not the one
    /// the caller just saw rejected.</summary>
    private static bool Fresh(Account account, string? rejected) =>
        account.AccessToken.Length > 0
        && account.AccessToken != rejected
        && account.AccessTokenExpiresUtc > DateTime.UtcNow.AddMinutes(1);

    /// <summary>
    /// This is base64url without padding. 32 bytes become 44 base64 characters ending in one '=',
    /// which is trimmed to 43.
    /// </summary>
    private static string Base64Url(byte[] bytes) => System.Convert.ToBase64String(bytes)
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
