// Web stand-in, Discogs: database search, an artist's releases, release lookup and their images, from standin-data.json.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WebStandIn;

public sealed partial class StandIn
{
    JsonNode? Dc => _data["discogs"];

    Reply Discogs(Req q)
    {
        var p = q.Path;
        if (p[0] == "images" || p[0] == "releases")
        {
            // Images are named R-{release id}.jpg, thumbnails R-150-{release id}.jpg.
            var r = Rows(Dc, "releases").FirstOrDefault(x => S(x, "id") == (p[0] == "releases" ? p[1] : Regex.Match(p[1], @"(\d+)\.jpg$").Groups[1].Value));
            if (r == null || (p[0] == "images" && r["cover"]?.GetValue<bool>() != true)) return Json(new JsonObject { ["message"] = "Release not found." }, 404);
            return p[0] == "images" ? Image(p[1].Contains("-150-") ? 150 : 600) : Json(DcRelease(r, q.Base));
        }
        List<JsonObject> rows;
        if (p[0] == "artists")
            rows = Rows(Dc, "releases").Where(r => Rows(r, "artists").Any(a => a[0]!.ToString() == p[1])).Select(r => Summary(r, q.Base, false)).ToList();
        else
        {
            string type = q["type"];
            rows = Rows(Dc, "releases").Where(r => type is "" or "release" && Has(new[] { DcArtistText(r), S(r, "title") }, q["q"]) && Has(new[] { DcArtistText(r) }, q["artist"])
                    && Has(new[] { S(r, "title") }, q["release_title"]) && Has(Tracks(r).Select(t => t[1]!.ToString()), q["track"]))
                .Select(r => Summary(r, q.Base, true))
                .Concat(Rows(Dc, "artists").Where(a => type is "" or "artist" && Has(new[] { S(a, "name") }, q["q"] + " " + q["artist"]))
                    .Select(a => new JsonObject { ["id"] = (int)a["id"]!, ["type"] = "artist", ["title"] = S(a, "name"), ["thumb"] = "", ["cover_image"] = "", ["resource_url"] = q.Base + "/artists/" + S(a, "id") }))
                .ToList();
        }
        int page = Math.Max(1, q.Int("page", 1)), per = Math.Max(1, q.Int("per_page", 50));
        return Json(new JsonObject
        {
            ["pagination"] = new JsonObject { ["page"] = page, ["pages"] = Math.Max(1, (rows.Count + per - 1) / per), ["per_page"] = per, ["items"] = rows.Count },
            [p[0] == "artists" ? "releases" : "results"] = Arr(rows.Skip((page - 1) * per).Take(per)),
        });
    }

    /// <summary>A release row of a search (title "Artist - Title") or of an artist's release list.</summary>
    JsonObject Summary(JsonNode r, string b, bool search)
    {
        string thumb = Thumb(r, b, "R-150-");
        var o = new JsonObject
        {
            ["id"] = (int)r["id"]!, ["type"] = "release", ["title"] = search ? DcArtistText(r) + " - " + S(r, "title") : S(r, "title"),
            ["year"] = search ? S(r, "year") : (int)r["year"]!, ["thumb"] = thumb, ["resource_url"] = b + "/releases/" + S(r, "id"),
        };
        if (search)
        {
            o["cover_image"] = Thumb(r, b, "R-");
            o["country"] = S(r, "country");
            o["format"] = new JsonArray(S(r, "format"));
            o["label"] = new JsonArray(S(r, "label"));
            o["genre"] = A(r, "genres").DeepClone();
            o["style"] = A(r, "styles").DeepClone();
        }
        else { o["artist"] = DcArtistText(r); o["format"] = S(r, "format"); o["label"] = S(r, "label"); o["role"] = "Main"; }
        return o;
    }

    static string Thumb(JsonNode r, string b, string prefix) => r["cover"]?.GetValue<bool>() == true ? $"{b}/images/{prefix}{S(r, "id")}.jpg" : "";

    JsonObject DcRelease(JsonNode r, string b)
    {
        // Each label here gets an empty catno and each format a qty of "1", whereas Discogs
        // reports the release's own catalogue numbers and format quantities.
        var o = new JsonObject
        {
            ["id"] = (int)r["id"]!, ["title"] = S(r, "title"), ["year"] = (int)r["year"]!, ["released"] = S(r, "released"), ["country"] = S(r, "country"),
            ["artists"] = DcArtists(r["artists"], b), ["artists_sort"] = DcArtistText(r),
            ["labels"] = new JsonArray(new JsonObject { ["name"] = S(r, "label"), ["catno"] = "" }),
            ["formats"] = new JsonArray(new JsonObject { ["name"] = S(r, "format"), ["qty"] = "1" }),
            ["genres"] = A(r, "genres").DeepClone(), ["styles"] = A(r, "styles").DeepClone(),
            ["tracklist"] = Arr(Rows(r, "tracklist").Select(t => t switch
            {
                JsonValue heading => new JsonObject { ["position"] = "", ["type_"] = "heading", ["title"] = heading.ToString(), ["duration"] = "" },
                JsonArray track => DcTrack(track, b),
                _ => new JsonObject { ["position"] = "", ["type_"] = "index", ["title"] = S(t, "work"), ["duration"] = "", ["sub_tracks"] = Arr(Rows(t, "sub").Select(s => DcTrack((JsonArray)s, b))) },
            })),
            ["thumb"] = Thumb(r, b, "R-150-"), ["resource_url"] = b + "/releases/" + S(r, "id"),
        };
        // Only one primary image, always 600 by 600, is listed in this stub, while Discogs lists
        // each of a release's images with its own type and size.
        if (r["cover"]?.GetValue<bool>() == true)
            o["images"] = new JsonArray(new JsonObject { ["type"] = "primary", ["uri"] = Thumb(r, b, "R-"), ["uri150"] = Thumb(r, b, "R-150-"), ["width"] = 600, ["height"] = 600 });
        return o;
    }

    /// <summary>The data's track rows: [position, title, duration, optional artists], also inside an index's "sub".</summary>
    static IEnumerable<JsonNode> Tracks(JsonNode r) => Rows(r, "tracklist").SelectMany(t => t is JsonArray ? new[] { t } : Rows(t, "sub"));

    JsonObject DcTrack(JsonArray t, string b)
    {
        var o = new JsonObject { ["position"] = t[0]!.ToString(), ["type_"] = "track", ["title"] = t[1]!.ToString(), ["duration"] = t[2]!.ToString() };
        if (t.Count > 3) o["artists"] = DcArtists(t[3], b);
        return o;
    }

    /// <summary>Artists as [id, name as credited (anv), join]; the name keeps Discogs' "(2)" suffix.</summary>
    JsonArray DcArtists(JsonNode? list, string b) => Arr((list as JsonArray ?? new JsonArray()).Select(x =>
    {
        var a = (JsonArray)x!;
        return new JsonObject
        {
            ["id"] = (int)a[0]!, ["name"] = S(Rows(Dc, "artists").FirstOrDefault(d => S(d, "id") == a[0]!.ToString()), "name"),
            ["anv"] = a.Count > 1 ? a[1]!.ToString() : "", ["join"] = a.Count > 2 ? a[2]!.ToString() : "",
            ["resource_url"] = b + "/artists/" + a[0],
        };
    }));

    string DcArtistText(JsonNode r) => string.Join(" ", Rows(r, "artists").Select(a =>
        S(Rows(Dc, "artists").FirstOrDefault(x => S(x, "id") == a[0]!.ToString()), "name") + (((JsonArray)a).Count > 2 ? " " + a[2] : "")));
}
