using System.Drawing;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace RapidTagger {

    // Helpers for flattening Discogs' artist lists.
    internal static class DiscogsText {
        // Strip a trailing "(n)" disambiguation number from an artist name: "Artist (2)" -> "Artist".
        public static string ArtistName(string name) =>
            Regex.Replace(name ?? "", @"\s\(\d+\)$", "").Trim();

        // Flatten a Discogs tracklist into the playable tracks. Discogs represents a work that
        // has its movements on one line with an "index" track whose music lives in "sub_tracks".
        public static IEnumerable<JsonElement> Tracks(JsonElement tracklist) {
            // Drops the work title; callers needing it for the tag use TracksWithWork instead.
            foreach (var item in TracksWithWork(tracklist))
                yield return item.Track;
        }

        // Like Tracks, but also reports the parent work's title ("Mozart String Quartets",
        // "Smyth – The Wreckers") so the tag can record which work a movement belongs to.
        public static IEnumerable<(JsonElement Track, string Work)> TracksWithWork(JsonElement tracklist) {
            if (tracklist.ValueKind != JsonValueKind.Array)
                yield break;
            foreach (var t in tracklist.EnumerateArray()) {
                // A missing or non-string "type_" counts as "track", so plain tracklists without
                // types still yield every row.
                string type = t.TryGetProperty("type_", out var tp) && tp.ValueKind == JsonValueKind.String
                    ? tp.GetString() ?? "" : "track";
                if (type == "index") {
                    string w = t.TryGetProperty("title", out var wt) && wt.ValueKind == JsonValueKind.String
                        ? wt.GetString() ?? "" : "";
                    // An index row without a sub_tracks array yields nothing at all, not even its
                    // own title.
                    if (t.TryGetProperty("sub_tracks", out var subs) && subs.ValueKind == JsonValueKind.Array)
                        foreach (var st in subs.EnumerateArray())
                            yield return (st, w);
                }
                else if (type == "track" || type.Length == 0) {
                    yield return (t, "");
                }
                // "heading" rows are section names, not audio: skip them.
            }
        }

        // A track's display title, with its parent work prefixed where it does not already
        // carry it ("Mozart String Quartets: Quartet in D minor: I. Allegro" rather than just
        // "I. Allegro").
        public static string TrackTitle(JsonElement track, string work, string fallback) {
            string title = track.TryGetProperty("title", out var tt) && tt.ValueKind == JsonValueKind.String
                ? tt.GetString() ?? "" : "";
            if (title.Length == 0)
                title = fallback;
            // The prefix is skipped when the title already starts with the work,
            // case-insensitively, so a title is never doubled like "Work: Work: I.".
            if (work.Length > 0 && !title.StartsWith(work, StringComparison.OrdinalIgnoreCase))
                title = work + ": " + title;
            return title;
        }

        // Read a string property, or "" when it is missing or not a string.
        static string Str(JsonElement o, string name) =>
            o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        // Join a Discogs artist-credit array into one string. Uses the artist-level join phrases
        // and each artist's disambiguation-stripped name. Shared by the 'release' roll-up and by
        // per-track credits.
        public static string Artists(JsonElement artists) {
            if (artists.ValueKind != JsonValueKind.Array)
                return "";
            var sb = new StringBuilder();
            string sep = "";
            foreach (var a in artists.EnumerateArray()) {
                // "anv" is the name as credited on this release; it wins over the canonical "name"
                // when present.
                string anv = Str(a, "anv").Trim();
                string nm = ArtistName(anv.Length > 0 ? anv : Str(a, "name"));
                // Artists with no usable name are skipped without consuming a separator, so no
                // doubled ", " appears.
                if (nm.Length == 0)
                    continue;
                if (sb.Length > 0)
                    sb.Append(sep);
                sb.Append(nm);
                string join = Str(a, "join").Trim();
                // The join phrase belongs to the artist before it and is applied before the next
                // one. A bare "," or no join becomes ", "; anything else is spaced, e.g. "A" join
                // "&" then "B" gives "A & B".
                sep = join.Length > 0 && join != "," ? " " + join + " " : ", ";
            }
            return sb.ToString();
        }

        // The artist credit for a single track, falling back to the release's own artists. Falling
        // back cleanly handles "Various" compilations, whose tracks carry their own real credit,
        // and single-artist releases, whose tracks carry none at all.
        public static string TrackArtist(JsonElement release, JsonElement track) {
            string result = track.TryGetProperty("artists", out var a) ? Artists(a) : "";
            // Only an empty track credit falls back; a track credit that is non-empty is never
            // merged with the release artists.
            if (result.Length == 0 && release.TryGetProperty("artists", out var relArtists))
                result = Artists(relArtists);
            return result;
        }

        // The cover image to use: the release's primary image, else its first image.
        public static string CoverUri(JsonElement release) {
            if (!release.TryGetProperty("images", out var imgs)
                || imgs.ValueKind != JsonValueKind.Array || imgs.GetArrayLength() == 0)
                return "";
            foreach (var im in imgs.EnumerateArray())
                if (Str(im, "type") == "primary" && Str(im, "uri").Length > 0)
                    return Str(im, "uri");
            // No primary image with a uri: use the first image, which may itself give "".
            return Str(imgs[0], "uri");
        }
    }

    internal static class FullSizeCover {
        /// <summary>
        /// Tries the larger size first and returns the first response that passes the image check;
        /// null when both fail or no id is given.
        /// </summary>
        public static async Task<byte[]?> MusicBrainzAsync(string? releaseId, CancellationToken ct, bool throwOnFailure = false) {
            if (string.IsNullOrEmpty(releaseId))
                return null;
            foreach (string size in new[] { "front-1200", "front-500" }) {
                byte[]? bytes = await FetchAsync(SettingsManager.Current.CoverArtArchiveUrl + "/release/" + releaseId + "/" + size, null, ct, throwOnFailure);
                if (bytes != null)
                    return bytes;
            }
            return null;
        }

        public static Task<byte[]?> DiscogsAsync(string? uri, string? authHeader, CancellationToken ct) {
            if (string.IsNullOrEmpty(uri))
                return Task.FromResult<byte[]?>(null);
            return FetchAsync(uri, authHeader, ct, throwOnFailure: false);
        }

        private static async Task<byte[]?> FetchAsync(string url, string? authHeader, CancellationToken ct, bool throwOnFailure) {
            try {
                byte[] bytes = await ApiCacheManager.GetBytesAsync(url, authHeader, "CoverArtArchive", ct);
                // Bytes that are not JPEG or PNG are treated as a failed fetch, so a non-image
                // body never reaches the tag.
                return IsImage(bytes) ? bytes : null;
            } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                throw;
            } catch when (!throwOnFailure) {
                return null;
            }
        }

        // Preview the bytes in the picture box. A cover that cannot be decoded leaves the
        // preview as it was; the bytes are returned only when they are a usable image.
        public static byte[]? ShowPreview(PictureBox box, byte[]? bytes) {
            if (bytes == null)
                return null;
            try {
                using var ms = new MemoryStream(bytes);
                using Image img = Image.FromStream(ms);
                // A copy is handed on because the stream and decoded image are disposed at the end
                // of this block.
                ImageHelper.Replace(box, new Bitmap(img));
            } catch { return null; }
            // Decodable formats other than JPEG or PNG still update the preview but return null.
            return IsImage(bytes) ? bytes : null;
        }

        /// <summary>
        /// Checks only the JPEG start marker or the PNG signature; anything of 8 bytes or fewer is
        /// rejected.
        /// </summary>
        private static bool IsImage(byte[] b) =>
            b != null && b.Length > 8 &&
            ((b[0] == 0xFF && b[1] == 0xD8) ||
             (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47));
    }
}
