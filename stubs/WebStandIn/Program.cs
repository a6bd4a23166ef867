// Web stand-in: one small HTTP server on 127.0.0.1 that answers the program's MusicBrainz, Cover Art Archive, AcoustID, Ixrario and Discogs requests from standin-data.json.
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WebStandIn;

internal static class Program
{
    // WebStandIn.exe [port (5000)] [folder of the audio files the data names]
    private static int Main(string[] args)
    {
        using var server = StandIn.Start(args.Length > 0 ? int.Parse(args[0]) : 5000, args.Length > 1 ? args[1] : null);
        Console.WriteLine($"Web stand-in listening on {server.Url}; {server.KnownFiles} audio files fingerprinted. Ctrl+C stops it.");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}

/// <summary>The stand-in server: each request goes to the service its path belongs to.</summary>
public sealed partial class StandIn : IDisposable
{
    readonly HttpListener _listener = new();
    readonly JsonNode _data;
    readonly object _lock = new();
    /// <summary>fpcalc's fingerprint and duration of each audio file, by file name.</summary>
    readonly Dictionary<string, (string Fp, double Duration)> _prints = new(StringComparer.OrdinalIgnoreCase);

    public string Url { get; }
    public int KnownFiles => _prints.Count;

    StandIn(int port, string? audioFolder, string dataFile)
    {
        _data = JsonNode.Parse(File.ReadAllText(dataFile))!;
        if (audioFolder != null)
            foreach (var file in Directory.GetFiles(audioFolder))
                if (Fpcalc(file) is { } print) _prints[Path.GetFileName(file)] = print;
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
    }

    public static StandIn Start(int port, string? audioFolder = null, string? dataFile = null)
    {
        var server = new StandIn(port, audioFolder, dataFile ?? Path.Combine(AppContext.BaseDirectory, "standin-data.json"));
        _ = server.Loop();
        return server;
    }

    public void Dispose() => _listener.Close();

    static (string, double)? Fpcalc(string file)
    {
        var psi = new ProcessStartInfo("fpcalc", $"-json \"{file}\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(psi)!;
        var errors = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        try { var j = JsonNode.Parse(output)!; return (S(j, "fingerprint"), (double)j["duration"]!); }
        catch (Exception) { return null; }
    }

    async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Serve(context));
        }
    }

    void Serve(HttpListenerContext context)
    {
        Reply reply;
        try
        {
            var request = new Req(context.Request);
            lock (_lock) reply = Route(request);
        }
        catch (Exception ex) { reply = Json(new JsonObject { ["error"] = ex.Message }, 500); }
        var response = context.Response;
        response.StatusCode = reply.Status;
        response.ContentType = reply.Type;
        if (reply.Location != null) response.RedirectLocation = reply.Location;
        response.ContentLength64 = reply.Body.Length;
        response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
        response.Close();
    }

    Reply Route(Req q) => q.Path switch
    {
        ["ws", "2", _, ..] => MusicBrainz(q),
        ["release", var id, var size] => Cover(id, size),
        ["v2", "lookup"] => AcoustId(q),
        ["api", "v1", var what] => Ixrario(q, what),
        ["connect", var what] => Connect(q, what),
        ["api", "v2", "dance", ..] => Dances(q),
        ["api", "v2", "track"] => DjTracks(q),
        ["database", "search"] or ["releases", _] or ["artists", _, "releases"] or ["images", _] => Discogs(q),
        _ => NotFound(),
    };

    /// <summary>One request: path segments, query and form fields together, a JSON body, credentials.</summary>
    sealed class Req
    {
        public readonly string[] Path;
        public readonly Dictionary<string, string> Fields;
        public readonly JsonNode? Body;
        public readonly string? Auth, ApiKey;
        public readonly string Base;

        public Req(HttpListenerRequest r)
        {
            string raw = r.RawUrl;
            int mark = raw.IndexOf('?');
            Path = (mark < 0 ? raw : raw[..mark]).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            Fields = Form(mark < 0 ? "" : raw[(mark + 1)..]);
            if (r.HasEntityBody)
            {
                Stream s = r.InputStream;
                if (r.Headers["Content-Encoding"]?.Contains("gzip") == true) s = new GZipStream(s, CompressionMode.Decompress);
                string text = new StreamReader(s, Encoding.UTF8).ReadToEnd();
                if (r.ContentType?.StartsWith("application/json") == true) Body = JsonNode.Parse(text);
                else foreach (var kv in Form(text)) Fields[kv.Key] = kv.Value;
            }
            Auth = r.Headers["Authorization"];
            ApiKey = r.Headers["X-Api-Key"];
            Base = r.Url.GetLeftPart(UriPartial.Authority);
        }

        public string this[string key] => Fields.TryGetValue(key, out var v) ? v : "";
        public int Int(string key, int fallback) => int.TryParse(this[key], out int v) ? v : fallback;
        /// <summary>The words of a "+"-joined list such as inc= or meta=.</summary>
        public string[] List(string key) => this[key].Split(new[] { ' ', '+' }, StringSplitOptions.RemoveEmptyEntries);

        static Dictionary<string, string> Form(string s)
        {
            var fields = new Dictionary<string, string>();
            static string Un(string x) => Uri.UnescapeDataString(x.Replace('+', ' '));
            foreach (var pair in s.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (pair.Length > 0) fields[Un(eq < 0 ? pair : pair[..eq])] = eq < 0 ? "" : Un(pair[(eq + 1)..]);
            }
            return fields;
        }
    }

    sealed record Reply(int Status, byte[] Body, string Type = "application/json; charset=utf-8", string? Location = null);

    static Reply Json(JsonNode n, int status = 200) => new(status, Encoding.UTF8.GetBytes(n.ToJsonString()));
    static Reply NotFound() => Json(new JsonObject { ["error"] = "Not Found" }, 404);
    static Reply Redirect(string uri, string query) => new(302, Array.Empty<byte>(), "text/plain", uri + (uri.Contains('?') ? "&" : "?") + query);

    /// <summary>A blank grey JPEG, the placeholder for every cover and image.</summary>
    static Reply Image(int size)
    {
        using var bitmap = new Bitmap(size, size);
        using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.LightGray);
        using var ms = new MemoryStream();
        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
        return new(200, ms.ToArray(), "image/jpeg");
    }

    // Data helpers: a string field ("" when absent), an array field (empty when absent), a record by id.
    static string S(JsonNode? n, string key) => n is JsonObject o && o[key] is JsonValue v ? v.ToString() : "";
    static JsonArray A(JsonNode? n, string key) => (n as JsonObject)?[key] as JsonArray ?? new JsonArray();
    static IEnumerable<JsonNode> Rows(JsonNode? n, string key) => A(n, key).Select(x => x!);
    static JsonArray Arr(IEnumerable<JsonNode?> items) => new(items.ToArray());
    JsonNode? ById(string list, string id) => Rows(_data, list).FirstOrDefault(n => S(n, "id") == id);

    /// <summary>Lower-case words, for the searches: every word asked for must be among the record's words.</summary>
    static IEnumerable<string> Words(string s) => Regex.Split(s.ToLowerInvariant(), @"\W+").Where(w => w.Length > 0);
    static bool Has(IEnumerable<string> texts, string asked) { var words = texts.SelectMany(Words).ToList(); return Words(asked).All(words.Contains); }

    /// <summary>Whether a track record sounds like this fingerprint: the same fingerprint, duration within 7 s.</summary>
    bool Heard(JsonNode track, string fp, double duration)
    {
        var known = track["fingerprint"] != null ? (S(track, "fingerprint"), (double)track["duration"]!)
            : _prints.TryGetValue(S(track, "file"), out var p) ? p : ("", 0);
        // Unlike AcoustID, which also matches fingerprints that are only similar, this needs the
        // stored string to equal the asked one exactly, so a re-encoded or trimmed copy of a file
        // finds no track.
        return known.Item1.Length > 0 && known.Item1 == fp && Math.Abs(known.Item2 - duration) <= 7;
    }

    static string NewToken() => Base64Url(Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray());
    static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static string Uuid(string seed) { using var md5 = MD5.Create(); return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(seed))).ToString(); }
}
