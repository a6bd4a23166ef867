// Web stand-in, Ixrario: the v1 API (identify, submit, me), the OAuth2 sign-in (authorize, token, revoke), the dance and DJ-track catalogue, from standin-data.json.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WebStandIn;

public sealed partial class StandIn
{
    readonly Dictionary<string, (JsonNode User, string Challenge, string Redirect, string Client)> _codes = new();
    readonly Dictionary<string, (JsonNode User, DateTime Expires)> _access = new();
    readonly Dictionary<string, JsonNode> _refresh = new();

    JsonNode? Ix => _data["ixrario"];

    static Reply IxError(int status, string code, string message) =>
        Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, status);

    /// <summary>/api/v1/identify and /submit take a bearer token or an X-Api-Key; /me a bearer token.</summary>
    Reply Ixrario(Req q, string what)
    {
        JsonNode? user = null;
        if (q.Auth?.StartsWith("Bearer ") == true)
            user = _access.TryGetValue(q.Auth.Substring(7), out var a) && a.Expires > DateTime.UtcNow ? a.User : null;
        else if (what != "me" && q.ApiKey != null)
            user = Rows(Ix, "users").FirstOrDefault(u => S(u, "apiKey") == q.ApiKey);
        if (user == null) return IxError(401, "unauthorized", "Sign in or give a valid API key.");
        if (what == "me")
            return Json(new JsonObject { ["user"] = new JsonObject { ["id"] = S(user, "id"), ["displayName"] = S(user, "displayName"), ["roles"] = A(user, "roles").DeepClone() } });
        if (q.Body == null || what is not ("identify" or "submit")) return NotFound();
        if (what == "identify") return Json(Identify(S(q.Body, "fingerprint"), (double)q.Body["duration"]!));
        if (!A(user, "roles").Any(r => r!.ToString() is "Contributor" or "Editor" or "Admin"))
            return IxError(403, "forbidden_role", "This account may not add tracks.");
        return Json(Submit(q.Body));
    }

    /// <summary>The tracks with this fingerprint, and the dances their votes name.</summary>
    JsonObject Identify(string fp, double duration)
    {
        var matches = Rows(Ix, "tracks").Where(t => Heard(t, fp, duration)).ToList();
        var votes = matches.SelectMany(t => Rows(t, "dances")).GroupBy(d => ((int)d[0]!, (int)d[1]!))
            .Select(g => (Dance: g.Key.Item1, Version: g.Key.Item2, Votes: g.Sum(d => (int)d[2]!))).OrderByDescending(v => v.Votes).ToList();
        double total = votes.Sum(v => v.Votes);
        string status = matches.Count == 0 ? "unidentified" : votes.Count == 1 ? "exact" : votes.Count > 1 ? "candidates"
            : matches.Any(t => t["noDance"]?.GetValue<bool>() == true) ? "no-dance" : "untagged";
        return new JsonObject
        {
            ["danceKeys"] = new JsonObject
            {
                ["status"] = status,
                ["candidates"] = Arr(votes.Select(v => new JsonObject { ["danceKey"] = v.Dance, ["versionKey"] = v.Version, ["votes"] = v.Votes, ["confidence"] = v.Votes / total })),
            },
            ["ixrario"] = new JsonObject
            {
                ["matches"] = Arr(matches.Select(t => new JsonObject
                {
                    ["track"] = new JsonObject
                    {
                        ["id"] = S(t, "id"), ["title"] = S(t, "title"), ["artist"] = S(t, "artist"), ["album"] = S(t, "album"),
                        ["dance"] = Rows(t, "dances").OrderByDescending(d => (int)d[2]!).Select(d => S(Dance((int)d[0]!), "eng")).FirstOrDefault() ?? "",
                        ["acoustId"] = S(t, "acoustId"), ["noDance"] = t["noDance"]?.GetValue<bool>() == true, ["cutType"] = S(t, "cutType"),
                    },
                    ["matchedBy"] = "fingerprint", ["score"] = 1.0, ["strong"] = true,
                })),
            },
        };
    }

    /// <summary>Finds the track by its AcoustID, then by fingerprint, else adds it; the fingerprint is linked to it.</summary>
    JsonObject Submit(JsonNode b)
    {
        string fp = S(b, "fingerprint"), acoustId = S(b, "acoustId");
        double duration = (double)b["duration"]!;
        var tracks = A(Ix, "tracks");
        var byAcoustId = acoustId.Length > 0 ? Rows(Ix, "tracks").FirstOrDefault(t => S(t, "acoustId") == acoustId) : null;
        var track = byAcoustId ?? Rows(Ix, "tracks").FirstOrDefault(t => Heard(t, fp, duration));
        bool created = track == null;
        if (track == null)
            tracks.Add(track = new JsonObject
            {
                ["id"] = "trk-" + (tracks.Count + 1), ["title"] = S(b, "title"), ["artist"] = S(b, "artist"), ["album"] = S(b, "album"),
                ["acoustId"] = acoustId, ["dances"] = new JsonArray(),
            });
        if (!Heard(track, fp, duration)) { track["fingerprint"] = fp; track["duration"] = duration; }
        return new JsonObject
        {
            ["track"] = new JsonObject { ["id"] = S(track, "id") },
            ["matchedBy"] = created ? null : byAcoustId != null ? "acoustid" : "fingerprint", ["created"] = created,
        };
    }

    /// <summary>Sign-in: the OAuth2 code flow with PKCE. Authorize signs the data's first user in at once.</summary>
    Reply Connect(Req q, string what)
    {
        if (what == "authorize")
        {
            string redirect = q["redirect_uri"], state = "state=" + Uri.EscapeDataString(q["state"]);
            if (!A(Ix, "clients").Any(c => c!.ToString() == q["client_id"]) || !Regex.IsMatch(redirect, @"^http://(127\.0\.0\.1|localhost):\d+/"))
                return new(400, Encoding.UTF8.GetBytes("Unknown client_id or redirect_uri."), "text/plain");
            if (q["response_type"] != "code" || q["code_challenge_method"] != "S256" || q["code_challenge"].Length == 0)
                return Redirect(redirect, "error=invalid_request&error_description=" + Uri.EscapeDataString("A code request with an S256 challenge is needed.") + "&" + state);
            string code = NewToken();
            _codes[code] = (Rows(Ix, "users").First(), q["code_challenge"], redirect, q["client_id"]);
            return Redirect(redirect, "code=" + code + "&" + state);
        }
        if (what == "token")
        {
            JsonNode? user = null;
            if (q["grant_type"] == "authorization_code" && _codes.TryGetValue(q["code"], out var c) && _codes.Remove(q["code"])
                && c.Redirect == q["redirect_uri"] && c.Client == q["client_id"] && Base64Url(Sha256(q["code_verifier"])) == c.Challenge)
                user = c.User;
            else if (q["grant_type"] == "refresh_token" && _refresh.TryGetValue(q["refresh_token"], out var u) && _refresh.Remove(q["refresh_token"]))
                user = u;
            if (user == null)
                return Json(new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "The code or refresh token is not valid." }, 400);
            string access = NewToken(), refresh = NewToken();
            _access[access] = (user, DateTime.UtcNow.AddHours(1));
            _refresh[refresh] = user;
            return Json(new JsonObject { ["access_token"] = access, ["token_type"] = "Bearer", ["expires_in"] = 3600, ["refresh_token"] = refresh });
        }
        if (what == "revoke") { _refresh.Remove(q["token"]); return new(200, Array.Empty<byte>(), "text/plain"); }
        return NotFound();
    }

    static byte[] Sha256(string s) { using var sha = SHA256.Create(); return sha.ComputeHash(Encoding.ASCII.GetBytes(s)); }

    JsonNode? Dance(int key) => Rows(_data, "dances").FirstOrDefault(d => (int)d["key"]! == key);

    /// <summary>Dance catalogue /api/v2/dance: ?query= (25 a page from offset=) and /{key} with its sub-versions.</summary>
    Reply Dances(Req q)
    {
        if (q.Path.Length == 4)
        {
            var d = int.TryParse(q.Path[3], out int key) ? Dance(key) : null;
            return d == null ? NotFound() : Json(new JsonObject { ["primary"] = DanceJson(d, d), ["subVersions"] = Arr(Rows(d, "versions").Select(v => DanceJson(d, v))) });
        }
        var hits = Rows(_data, "dances").Where(d => Has(new[] { "eng", "heb", "choreo", "choreoHeb" }.Select(k => S(d, k)), q["query"])).ToList();
        return Json(new JsonObject { ["count"] = hits.Count, ["dances"] = Arr(hits.Skip(q.Int("offset", 0)).Take(25).Select(d => DanceJson(d, d))) });
    }

    /// <summary>DJ-track catalogue /api/v2/track?query= (50 a page from offset=): the tracks, with the dance most voted for
    /// as idDk (dance key, -1 for no dance) and idVk (version key).</summary>
    Reply DjTracks(Req q)
    {
        var hits = Rows(Ix, "tracks").Where(t => Has(new[] { "title", "artist", "album" }.Select(k => S(t, k)), q["query"])).ToList();
        return Json(new JsonObject
        {
            ["count"] = hits.Count,
            ["tracks"] = Arr(hits.Skip(q.Int("offset", 0)).Take(50).Select(t =>
            {
                var top = Rows(t, "dances").OrderByDescending(d => (int)d[2]!).FirstOrDefault();
                return new JsonObject
                {
                    ["id"] = S(t, "id"), ["title"] = S(t, "title"), ["artist"] = S(t, "artist"), ["album"] = S(t, "album"), ["year"] = S(t, "year"),
                    ["idDk"] = t["noDance"]?.GetValue<bool>() == true ? "-1" : top?[0]?.ToString() ?? "", ["idVk"] = top?[1]?.ToString() ?? "",
                };
            })),
        });
    }

    /// <summary>A dance or one of its versions; a version takes the fields it lacks from its dance.</summary>
    static JsonObject DanceJson(JsonNode dance, JsonNode v)
    {
        string F(string k) => S(v, k).Length > 0 ? S(v, k) : S(dance, k);
        return new JsonObject
        {
            ["dbKey"] = (int)v["key"]!, ["engName"] = F("eng"), ["hebName"] = F("heb"), ["type"] = F("type"), ["sug"] = F("sug"),
            ["choreographer"] = F("choreo"), ["choreographerHeb"] = F("choreoHeb"), ["year"] = F("year"),
        };
    }
}
