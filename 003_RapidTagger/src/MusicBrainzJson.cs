using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RapidTagger {
    internal static class MusicBrainzJson {
        /// <summary>
        /// Returns the release whose id equals releaseId, else the first one with matched false.
        /// Throws when releases is an empty array.
        /// </summary>
        public static JsonElement ChooseRelease(JsonElement releases, string releaseId, out bool matched) {
            matched = false;
            if (!string.IsNullOrEmpty(releaseId)) {
                foreach (JsonElement rel in releases.EnumerateArray()) {
                    if (rel.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String && id.GetString() == releaseId) {
                        matched = true;
                        return rel;
                    }
                }
            }
            return releases[0];
        }

        // Join a recording or release's artist-credit into a single display string.
        public static string ArtistCredit(JsonElement root) {
            if (!root.TryGetProperty("artist-credit", out var credit) || credit.ValueKind != JsonValueKind.Array)
                return "";
            var sb = new StringBuilder();
            foreach (var part in credit.EnumerateArray()) {
                if (part.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String)
                    sb.Append(n.GetString());
                if (part.TryGetProperty("joinphrase", out var j) && j.ValueKind == JsonValueKind.String)
                    sb.Append(j.GetString());
            }
            // Trim removes stray whitespace from a trailing join phrase.
            return sb.ToString().Trim();
        }

        // MusicBrainz returns genres unordered, so "first" means "the most-voted one".
        // Returns "" when there are none (the common case, and not an error).
        public static string TopGenre(JsonElement genres) {
            if (genres.ValueKind != JsonValueKind.Array) return "";
            string best = "";
            int bestVotes = -1;
            foreach (JsonElement g in genres.EnumerateArray()) {
                string name = g.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? "" : "";
                // Genres without a count rank as 0 votes, still above the initial -1, so a lone
                // uncounted genre is returned; ties keep the earliest.
                int votes = g.TryGetProperty("count", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : 0;
                if (name.Length > 0 && votes > bestVotes) { best = name; bestVotes = votes; }
            }
            return best;
        }

        // Build a field clause for the API's Lucene query syntax, with the value grouped in
        // parentheses so characters such as '/', common in track numbers like "1/13", can never
        // be parsed as query syntax.
        public static string Field(string name, string value) {
            // Escape Lucene's special characters in the value so it matches literally,
            // rather than being parsed as query syntax.
            var esc = new StringBuilder();
            string v = value.Trim();
            for (int k = 0; k < v.Length; k++) {
                char c = v[k];
                // Escaping runs before the AND/OR/NOT pass, and lowercasing never adds special
                // characters, so the order is safe.
                if ("+-&|!(){}[]^\"~*?:\\/".IndexOf(c) >= 0)
                    esc.Append('\\');
                esc.Append(c);
            }
            // Lucene treats lowercase and/or/not as ordinary terms, but uppercase AND/OR/NOT as
            // operators. Album names regularly contain those words ("Strings and Voices"), which
            // would silently change the query's meaning, so neutralise them.
            string safe = Regex.Replace(esc.ToString(), @"\b(AND|OR|NOT)\b", m => m.Value.ToLowerInvariant());
            return name + ":(" + safe + ")";
        }

        // Reduce a track number to a bare number MusicBrainz can numerically filter on,
        // or "" if it can't be reduced (free text, roman numerals, CD prefixes, ranges...).
        public static string NumericTrack(string? track) {
            string v = track?.Trim() ?? "";
            // Accepts "7" or "1/13" only; "A2", "01a" or "" all return "".
            Match m = Regex.Match(v, @"^(\d+)(/\d+)?$");
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>
        /// Returns the number of the first track on the first medium that has tracks, not a
        /// searched-for track, so it suits releases trimmed to one matching track.
        /// </summary>
        public static string TrackNumberOnRelease(JsonElement release) {
            if (!release.TryGetProperty("media", out var mediaArr) || mediaArr.ValueKind != JsonValueKind.Array)
                return "";
            foreach (JsonElement medium in mediaArr.EnumerateArray()) {
                if (!medium.TryGetProperty("tracks", out var tracksArr) || tracksArr.ValueKind != JsonValueKind.Array)
                    continue;
                foreach (JsonElement t in tracksArr.EnumerateArray()) {
                    // "number" is the printed label (e.g. "1", "A2"); fall back to position.
                    string label = t.TryGetProperty("number", out var lbl) && lbl.ValueKind == JsonValueKind.String
                        ? lbl.GetString() ?? "" : "";
                    string num = NumericTrack(label);
                    if (num.Length > 0)
                        return num;
                    // A non-numeric label like "A2" falls back to the numeric position of that
                    // same track.
                    if (t.TryGetProperty("position", out var pos) && pos.ValueKind == JsonValueKind.Number)
                        return pos.GetInt32().ToString();
                }
            }
            return "";
        }
    }
}
