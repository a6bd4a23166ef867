// Stand-in for the AudioGenie tag library's AudioGenie4 class: APE, FLAC, Ogg, WMA and MP4 members, handed on to TagLibSharp.
using TagLib;

namespace AudioGenie;

public static partial class AudioGenie4
{
    static string Keys(IEnumerable<string>? keys) => keys == null ? "" : string.Join("\n", keys.Distinct());
    static IPicture? Picture(short i) => file?.Tag.Pictures.ElementAtOrDefault(i - 1);
    static short PictureCount() => (short)(file?.Tag.Pictures.Length ?? 0);
    static string Pair(uint? n, uint? of) => n is null or 0 ? "" : of is null or 0 ? $"{n}" : $"{n}/{of}";

    // ---------- APE ----------

    static TagLib.Ape.Tag? Ape(bool create = false) => file?.GetTag(TagTypes.Ape, create) as TagLib.Ape.Tag;
    public static bool APEExists() => OnDisk(TagTypes.Ape);
    public static string APEGetItemKeys() => Keys(Ape());
    public static string APEGetUserItem(string key) => Ape()?.GetItem(key)?.ToString() ?? "";

    // "" removes the item.
    public static short APESetUserItem(string key, string value)
    {
        if (string.IsNullOrEmpty(value)) Ape()?.RemoveItem(key);
        else Ape(true)!.SetValue(key, value);
        return 1;
    }

    public static bool APERemoveTag()
    {
        file?.RemoveTags(TagTypes.Ape);
        return file != null && Save();
    }

    public static bool APESaveChanges() => file != null && Save();

    // ---------- FLAC and Ogg (Vorbis comments) ----------

    static TagLib.Ogg.XiphComment? Xiph => file?.GetTag(TagTypes.Xiph) as TagLib.Ogg.XiphComment;
    public static string FLACGetItemKeys() => Keys(Xiph);
    public static string FLACGetUserItem(string key) => Join(Xiph?.GetField(key));
    public static short FLACGetPictureCount() => PictureCount();
    public static byte[]? FLACGetPictureArray(short i) => Picture(i)?.Data.Data;
    public static string FLACGetPictureMime(short i) => Picture(i)?.MimeType ?? "";
    public static string FLACGetPictureTypeText(short i) => TypeText(Picture(i)?.Type);
    public static string OGGGetItemKeys() => Keys(Xiph);
    public static string OGGGetUserItem(string key) => Join(Xiph?.GetField(key));
    public static string OGGVendor => Xiph?.VendorId ?? "";

    // ---------- WMA ----------

    static TagLib.Asf.Tag? Asf => file?.GetTag(TagTypes.Asf) as TagLib.Asf.Tag;
    public static string WMAGetItemKeys() => Keys(Asf?.Select(d => d.Name));
    public static string WMAGetUserItem(string key) => Asf?.GetDescriptorString(key) ?? "";
    public static short WMAGetPictureCount() => PictureCount();
    public static byte[]? WMAGetPictureArray(short i) => Picture(i)?.Data.Data;
    public static string WMAGetPictureMime(short i) => Picture(i)?.MimeType ?? "";

    // ---------- MP4 ----------

    static TagLib.Mpeg4.AppleTag? Apple => file?.GetTag(TagTypes.Apple) as TagLib.Mpeg4.AppleTag;
    public static string MP4Title => Apple?.Title ?? "";
    public static string MP4Artist => Apple?.FirstPerformer ?? "";
    public static string MP4Album => Apple?.Album ?? "";
    public static string MP4Date => MP4GetTextFrame(MP4FRAMES.MP4_DAY);
    public static string MP4Track => Pair(Apple?.Track, Apple?.TrackCount);
    public static string MP4Genre => Apple?.JoinedGenres ?? "";
    public static string MP4Composer => Apple?.FirstComposer ?? "";
    public static string MP4BeatsPerMinute => Apple?.BeatsPerMinute is > 0 and var bpm ? bpm.ToString() : "";
    public static string MP4Comment => Apple?.Comment ?? "";
    public static string MP4Encoder => MP4GetTextFrame(MP4FRAMES.MP4_ENCODER);
    public static short MP4GetPictureCount() => PictureCount();
    public static byte[]? MP4GetPictureArray(short i) => Picture(i)?.Data.Data;
    public static string MP4GetPictureMime(short i) => Picture(i)?.MimeType ?? "";

    public static string MP4GetTextFrame(MP4FRAMES id) => id == MP4FRAMES.MP4_DISCNUMBER
        ? Pair(Apple?.Disc, Apple?.DiscCount) : Join(Apple?.GetText(ByteVector.FromUInt((uint)id)));
}
