namespace RapidTagger;

// The dance part of the DK tag value: the bare dance key, or two keys joined by '+'.
public static class DanceKeyTag
{
    /// <summary>
    /// The version key is appended only when it is positive and differs from the dance key, e.g.
    /// (12, 40) gives "12+40" but (12, 12) and (12, 0) give "12".
    /// </summary>
    public static string Format(int danceKey, int versionKey) =>
        versionKey != danceKey && versionKey > 0 ? $"{danceKey}+{versionKey}" : danceKey.ToString();

    // Tag value for a recording that is not a dance.
    public const string NotADance = "-1";

    // Joins IDdk and IDvk as IDdk+IDvk; IDdk alone when IDvk is empty, "0" or equal to
    // it, or when IDdk is NotADance or already holds a '+'.
    public static string FromIsraeliDanceIds(string idDk, string idVk)
    {
        // Null or whitespace ids count as empty; an empty IDdk gives an empty tag whatever IDvk
        // holds.
        string dk = idDk?.Trim() ?? "", vk = idVk?.Trim() ?? "";
        if (dk.Length == 0)
            return "";
        if (vk.Length != 0 && vk != dk && vk != "0" && dk != NotADance && !dk.Contains('+'))
            return dk + "+" + vk;
        return dk;
    }
}
