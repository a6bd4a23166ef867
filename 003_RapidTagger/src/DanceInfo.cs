/*
 * Holds one dance's English and Hebrew fields read from a JSON object, turning missing, non-string
 * or placeholder values into empty strings, and builds a one-line label from the English name,
 * choreographer and year.
 */
using System.Text.Json;

namespace RapidTagger;

// A single dance as displayed in the search results and the version dialog.
public class DanceInfo
{
    /// <summary>
    /// Stays 0 when "dbKey" is absent or not a JSON number.
    /// </summary>
    public int Key { get; set; }
    public string EngName { get; set; } = string.Empty;
    public string HebName { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string HebType { get; set; } = string.Empty;
    public string Choreographer { get; set; } = string.Empty;
    public string HebChoreographer { get; set; } = string.Empty;
    public string Year { get; set; } = string.Empty;

    public override string ToString()
    {
        // EngName always leads, even when empty; for example EngName "Hora", no choreographer and
        // Year "1990" give "Hora (1990)".
        var parts = new List<string> { EngName };

        if (!string.IsNullOrEmpty(Choreographer))
            parts.Add($"- {Choreographer}");

        if (!string.IsNullOrEmpty(Year))
            parts.Add($"({Year})");

        return string.Join(" ", parts);
    }

    internal static DanceInfo FromJson(JsonElement e)
    {
        // "N/A", "Unknown" and the Hebrew "לא זמין" (not available) mark a missing field.
        string Str(JsonElement d, string name)
        {
            // Any non-string value, such as a numeric year or null, yields "" rather than its
            // text.
            string v = d.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString() ?? ""
                : "";

            return v is "N/A" or "לא זמין" or "Unknown" ? "" : v;
        }

        // The Hebrew type is read from the "sug" property; every other field maps to its
        // like-named property.
        return new DanceInfo
        {
            Key = e.TryGetProperty("dbKey", out var dk) && dk.ValueKind == JsonValueKind.Number ? dk.GetInt32() : 0,
            EngName = Str(e, "engName"),
            HebName = Str(e, "hebName"),
            Type = Str(e, "type"),
            HebType = Str(e, "sug"),
            Choreographer = Str(e, "choreographer"),
            HebChoreographer = Str(e, "choreographerHeb"),
            Year = Str(e, "year")
        };
    }
}
