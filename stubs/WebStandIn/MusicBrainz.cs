// Web stand-in, music services: MusicBrainz /ws/2, Cover Art Archive covers and AcoustID /v2/lookup, from standin-data.json.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WebStandIn;

public sealed partial class StandIn
{
    /// <summary>MusicBrainz: lookups by id with their inc= parts, release browse by artist, artist, release and recording search.</summary>
    Reply MusicBrainz(Req q)
    {
        string entity = q.Path[2];
        var inc = q.List("inc");
        // The limit is used as given in this stub, while MusicBrainz accepts only 1 to 100.
        int offset = q.Int("offset", 0), limit = q.Int("limit", 25);
        if (q.Path.Length == 4)
        {
            var found = ById(entity + "s", q.Path[3]);
            return found == null ? NotFound() : Json(entity switch
            {
                "artist" => ArtistJson(found, inc),
                "release" => ReleaseJson(found, inc),
                _ => RecordingJson(found, inc),
            });
        }
        if (entity == "release" && q["artist"].Length > 0)
        {
            var browsed = Rows(_data, "releases").Where(r => CreditIds(r).Contains(q["artist"])).ToList();
            return Json(new JsonObject
            {
                ["release-count"] = browsed.Count, ["release-offset"] = offset,
                ["releases"] = Arr(browsed.Skip(offset).Take(limit).Select(r => ReleaseJson(r, inc))),
            });
        }
        if (entity is not ("artist" or "release" or "recording")) return NotFound();
        // Lucene field clauses as the program writes them: name:(escaped value); bare text searches the entity's name.
        var clauses = Regex.Matches(q["query"], @"(\w+):\(((?:\\.|[^\\)])*)\)").Cast<Match>()
            .Select(m => (Field: m.Groups[1].Value, Value: Regex.Replace(m.Groups[2].Value, @"\\(.)", "$1"))).ToList();
        if (clauses.Count == 0) clauses.Add((entity, q["query"]));
        var hits = Rows(_data, entity + "s").Where(e => clauses.All(c => SearchTexts(entity, e, c.Field) is not { } texts || Has(texts, c.Value))).ToList();
        return Json(new JsonObject
        {
            ["created"] = DateTime.UtcNow.ToString("s") + "Z", ["count"] = hits.Count, ["offset"] = offset,
            [entity + "s"] = Arr(hits.Skip(offset).Take(limit).Select(e =>
            {
                var o = entity == "artist" ? ArtistJson(e, inc) : entity == "release" ? ReleaseJson(e, new[] { "artists", "release-groups", "media" })
                    : RecordingJson(e, new[] { "artists", "releases", "release-groups", "media" });
                // Every hit scores 100 in this stub and hits keep the data's order, while
                // MusicBrainz gives each hit its own 0 to 100 relevance score and ranks the hits
                // by it.
                o["score"] = 100;
                return o;
            })),
        });
    }

    /// <summary>The texts a search field looks in; null for a field the stand-in does not index (it then limits nothing).</summary>
    IEnumerable<string>? SearchTexts(string entity, JsonNode e, string field) => (entity, field) switch
    {
        ("artist", "artist" or "name" or "alias") => A(e, "aliases").Select(x => x!.ToString()).Append(S(e, "name")),
        ("artist", "country") => new[] { S(e, "country") },
        ("recording", "recording" or "title") or ("release", "release" or "title") => new[] { S(e, "title") },
        ("recording" or "release", "artist") => Credit(e).Select(c => S(c, "name")),
        ("recording", "release") => ReleasesOf(S(e, "id")).Select(r => S(r, "title")),
        _ => null,
    };

    IEnumerable<string> CreditIds(JsonNode e) => A(e, "artists").Select(x => x!.ToString()).Where((_, i) => i % 2 == 0);
    IEnumerable<JsonNode> ReleasesOf(string recordingId) =>
        Rows(_data, "releases").Where(r => Rows(r, "media").Any(m => A(m, "tracks").Any(t => t!.ToString() == recordingId)));
    static JsonArray Genres(JsonNode? n) =>
        Arr((n?["genres"] as JsonObject ?? new JsonObject()).Select(kv => new JsonObject { ["name"] = kv.Key, ["count"] = kv.Value!.DeepClone() }));

    /// <summary>An artist-credit: the data's "artists" alternate artist ids and join phrases.</summary>
    JsonArray Credit(JsonNode e)
    {
        var parts = A(e, "artists").Select(x => x!.ToString()).ToList();
        var credit = new JsonArray();
        for (int i = 0; i < parts.Count; i += 2)
        {
            var artist = ById("artists", parts[i]);
            credit.Add(new JsonObject
            {
                ["name"] = S(artist, "name"), ["joinphrase"] = i + 1 < parts.Count ? parts[i + 1] : "",
                ["artist"] = new JsonObject { ["id"] = parts[i], ["name"] = S(artist, "name"), ["sort-name"] = S(artist, "sort") },
            });
        }
        return credit;
    }

    static JsonObject ArtistJson(JsonNode a, string[] inc)
    {
        var o = new JsonObject { ["id"] = S(a, "id"), ["type"] = S(a, "type"), ["name"] = S(a, "name"), ["sort-name"] = S(a, "sort"), ["country"] = S(a, "country") };
        // Each alias here has its name as its sort-name and the type "Artist name", while
        // MusicBrainz gives every alias its own sort-name and type.
        if (inc.Contains("aliases"))
            o["aliases"] = Arr(A(a, "aliases").Select(x => new JsonObject { ["name"] = x!.ToString(), ["sort-name"] = x.ToString(), ["type"] = "Artist name" }));
        // Tag counts, and the rating's votes-count below, are fixed at 1 in this stub, unlike
        // MusicBrainz, which reports the real counts.
        if (inc.Contains("tags")) o["tags"] = Arr(A(a, "tags").Select(x => new JsonObject { ["name"] = x!.ToString(), ["count"] = 1 }));
        if (inc.Contains("ratings")) o["rating"] = new JsonObject { ["value"] = a["rating"]?.DeepClone(), ["votes-count"] = 1 };
        return o;
    }

    /// <summary>A release; with <paramref name="only"/> (a recording's lookup) its media hold just that recording's track.</summary>
    JsonObject ReleaseJson(JsonNode r, string[] inc, string? only = null)
    {
        var media = Rows(r, "media").ToList();
        // The status is always "Official" in this stub, while MusicBrainz reports each release's
        // own status.
        var o = new JsonObject
        {
            ["id"] = S(r, "id"), ["title"] = S(r, "title"), ["status"] = "Official", ["date"] = S(r, "date"), ["country"] = S(r, "country"),
            ["track-count"] = media.Sum(m => A(m, "tracks").Count),
        };
        if (inc.Contains("artists")) o["artist-credit"] = Credit(r);
        if (inc.Contains("labels"))
            o["label-info"] = new JsonArray(new JsonObject { ["catalog-number"] = S(r, "catno"), ["label"] = new JsonObject { ["name"] = S(r, "label") } });
        if (inc.Contains("release-groups"))
        {
            var g = r["group"];
            o["release-group"] = new JsonObject { ["id"] = S(g, "id"), ["title"] = S(g, "title"), ["primary-type"] = S(g, "type"), ["genres"] = Genres(g) };
        }
        if (inc.Contains("media") || inc.Contains("recordings"))
            o["media"] = Arr(media.Select((m, i) =>
            {
                var ids = A(m, "tracks").Select(x => x!.ToString()).ToList();
                var mo = new JsonObject { ["position"] = i + 1, ["format"] = S(m, "format"), ["track-count"] = ids.Count };
                if (only != null) mo["track-offset"] = ids.IndexOf(only);
                if (inc.Contains("recordings") || only != null)
                    mo["tracks"] = Arr(ids.Select((id, n) => (id, n)).Where(t => only == null || t.id == only).Select(t =>
                    {
                        var rec = ById("recordings", t.id);
                        return new JsonObject
                        {
                            ["id"] = Uuid(S(r, "id") + "/" + i + "/" + t.n), ["number"] = (t.n + 1).ToString(), ["position"] = t.n + 1,
                            ["title"] = S(rec, "title"), ["length"] = rec?["length"]?.DeepClone(),
                            ["recording"] = new JsonObject { ["id"] = t.id, ["title"] = S(rec, "title"), ["length"] = rec?["length"]?.DeepClone() },
                        };
                    }));
                return (only == null || ids.Contains(only)) ? mo : null;
            }).Where(m => m != null));
        return o;
    }

    JsonObject RecordingJson(JsonNode rec, string[] inc)
    {
        string id = S(rec, "id");
        var releases = ReleasesOf(id).ToList();
        var o = new JsonObject
        {
            ["id"] = id, ["title"] = S(rec, "title"), ["length"] = rec["length"]?.DeepClone(),
            ["first-release-date"] = releases.Select(r => S(r, "date")).Where(d => d.Length > 0).OrderBy(d => d).FirstOrDefault() ?? "",
        };
        if (inc.Contains("artists")) o["artist-credit"] = Credit(rec);
        if (inc.Contains("releases"))
            o["releases"] = Arr(releases.Select(r => ReleaseJson(r, inc.Where(i => i is "media" or "release-groups" or "genres").ToArray(), id)));
        if (inc.Contains("genres")) o["genres"] = Genres(rec);
        return o;
    }

    /// <summary>Cover Art Archive: front, front-250, front-500, front-1200 of a release that has a cover.</summary>
    Reply Cover(string releaseId, string size)
    {
        var m = Regex.Match(size, @"^front(?:-(250|500|1200))?$");
        var release = ById("releases", releaseId);
        // A known size gets an image directly in this stub, and a bare front gets 1000 pixels,
        // while the Cover Art Archive answers with a redirect to the stored image and a bare front
        // gives the original upload.
        return release?["cover"]?.GetValue<bool>() == true && m.Success ? Image(m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : 1000) : NotFound();
    }

    /// <summary>AcoustID lookup, GET or (gzip) POST form: by trackid, or by fingerprint and duration; meta= picks the details.</summary>
    Reply AcoustId(Req q)
    {
        var data = _data["acoustid"];
        static Reply Error(int code, string message) =>
            Json(new JsonObject { ["status"] = "error", ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, 400);
        if (!A(data, "keys").Any(k => k!.ToString() == q["client"])) return Error(4, "invalid API key");
        bool byId = q["trackid"].Length > 0;
        double duration = 0;
        if (!byId && (q["fingerprint"].Length == 0 || !double.TryParse(q["duration"], out duration)))
            return Error(2, "missing required parameter \"" + (q["fingerprint"].Length == 0 ? "fingerprint" : "duration") + "\"");
        var meta = q.List("meta");
        var found = Rows(data, "tracks").Where(t => byId ? S(t, "id") == q["trackid"] : Heard(t, q["fingerprint"], duration));
        return Json(new JsonObject
        {
            ["status"] = "ok",
            ["results"] = Arr(found.Select(t =>
            {
                var result = new JsonObject { ["id"] = S(t, "id") };
                // The score is always 1.0 in this stub, while AcoustID gives each result its own
                // match score between 0 and 1.
                if (!byId) result["score"] = 1.0;
                if (meta.Contains("recordings"))
                    result["recordings"] = Arr(A(t, "recordings").Select(x => ById("recordings", x!.ToString())).Where(r => r != null).Select(r => AcoustRecording(r!, meta)));
                return result;
            })),
        });
    }

    JsonObject AcoustRecording(JsonNode rec, string[] meta)
    {
        var releases = ReleasesOf(S(rec, "id")).ToList();
        var o = new JsonObject
        {
            ["id"] = S(rec, "id"), ["title"] = S(rec, "title"), ["duration"] = (int)rec["length"]! / 1000,
            ["artists"] = Arr(Credit(rec).Select(c => new JsonObject { ["id"] = S(c["artist"], "id"), ["name"] = S(c, "name"), ["joinphrase"] = S(c, "joinphrase") })),
        };
        if (meta.Contains("releases"))
            o["releases"] = Arr(releases.Select(r =>
            {
                var date = new JsonObject();
                var parts = S(r, "date").Split('-');
                for (int i = 0; i < parts.Length && parts[i].Length > 0; i++) date[new[] { "year", "month", "day" }[i]] = int.Parse(parts[i]);
                return new JsonObject
                {
                    ["id"] = S(r, "id"), ["title"] = S(r, "title"), ["country"] = S(r, "country"), ["date"] = date,
                    ["medium_count"] = A(r, "media").Count, ["track_count"] = Rows(r, "media").Sum(m => A(m, "tracks").Count),
                };
            }));
        if (meta.Contains("releasegroups"))
            o["releasegroups"] = Arr(releases.Select(r => r["group"]!).GroupBy(g => S(g, "id")).Select(g =>
                new JsonObject { ["id"] = g.Key, ["title"] = S(g.First(), "title"), ["type"] = S(g.First(), "type") }));
        return o;
    }
}
