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

    // TagLib fills a tag it makes with the fields of the file's other tags; a new APE tag holds only the items set in it.
    static TagLib.Ape.Tag? Ape(bool create = false)
    {
        var tag = file?.GetTag(TagTypes.Ape) as TagLib.Ape.Tag;
        if (tag == null && create) (tag = (TagLib.Ape.Tag)file!.GetTag(TagTypes.Ape, true)).Clear();
        return tag;
    }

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

    // "" removes the item.
    public static short FLACSetUserItem(string key, string value)
    {
        ((TagLib.Ogg.XiphComment)file!.GetTag(TagTypes.Xiph, true)).SetField(key, List(value));
        return 1;
    }
    public static short FLACGetPictureCount() => PictureCount();
    public static byte[]? FLACGetPictureArray(short i) => Picture(i)?.Data.Data;
    public static string FLACGetPictureMime(short i) => Picture(i)?.MimeType ?? "";
    public static string FLACGetPictureTypeText(short i) => TypeText(Picture(i)?.Type);
    public static string OGGGetItemKeys() => Keys(Xiph);
    public static string OGGGetUserItem(string key) => Join(Xiph?.GetField(key));
    public static short OGGSetUserItem(string key, string value) => FLACSetUserItem(key, value);
    public static string OGGVendor => Xiph?.VendorId ?? "";

    // ---------- WMA ----------

    // Title, Author, Description and Copyright live in the content description; other keys are extended descriptors.
    static TagLib.Asf.Tag? Asf => file?.GetTag(TagTypes.Asf) as TagLib.Asf.Tag;
    static readonly string[] Described = ["Title", "Author", "Description", "Copyright"];
    public static string WMAGetItemKeys() => Keys(Described.Where(k => WMAGetUserItem(k).Length > 0).Concat(Asf?.Select(d => d.Name) ?? []));

    public static string WMAGetUserItem(string key) => key switch
    {
        "Title" => Asf?.Title, "Author" => Asf?.FirstPerformer, "Description" => Asf?.Comment, "Copyright" => Asf?.Copyright,
        _ => Asf?.GetDescriptorString(key)
    } ?? "";

    // "" removes the item.
    public static short WMASetUserItem(string key, string value)
    {
        var asf = Asf!;
        switch (key)
        {
            case "Title": asf.Title = value; break;
            case "Author": asf.Performers = List(value); break;
            case "Description": asf.Comment = value; break;
            case "Copyright": asf.Copyright = value; break;
            default:
                if (string.IsNullOrEmpty(value)) asf.RemoveDescriptors(key);
                else asf.SetDescriptorString(value, key);
                break;
        }
        return 1;
    }
    public static short WMAGetPictureCount() => PictureCount();
    public static byte[]? WMAGetPictureArray(short i) => Picture(i)?.Data.Data;
    public static string WMAGetPictureMime(short i) => Picture(i)?.MimeType ?? "";

    // ---------- MP4 ----------

    static TagLib.Mpeg4.AppleTag? Apple => file?.GetTag(TagTypes.Apple) as TagLib.Mpeg4.AppleTag;
    static TagLib.Mpeg4.AppleTag NewApple => (TagLib.Mpeg4.AppleTag)file!.GetTag(TagTypes.Apple, true);
    public static string MP4Title { get => Apple?.Title ?? ""; set => NewApple.Title = value; }
    public static string MP4Artist { get => Apple?.FirstPerformer ?? ""; set => NewApple.Performers = List(value); }
    public static string MP4Album { get => Apple?.Album ?? ""; set => NewApple.Album = value; }
    public static string MP4Date => MP4GetTextFrame(MP4FRAMES.MP4_DAY);
    public static string MP4Genre { get => Apple?.JoinedGenres ?? ""; set => NewApple.Genres = List(value); }
    public static string MP4Composer { get => Apple?.FirstComposer ?? ""; set => NewApple.Composers = List(value); }
    public static string MP4BeatsPerMinute { get => Number(Apple?.BeatsPerMinute); set => NewApple.BeatsPerMinute = Number(value); }
    public static string MP4Comment { get => Apple?.Comment ?? ""; set => NewApple.Comment = value; }

    public static string MP4Track { get => Pair(Apple?.Track, Apple?.TrackCount); set { var tag = NewApple; (tag.Track, tag.TrackCount) = Numbers(value); } }

    // "n" or "n/total" as its two numbers, 0 where one is missing.
    static (uint, uint) Numbers(string text) => (Number(text.Split('/')[0]), Number(text.Split('/').ElementAtOrDefault(1) ?? ""));
    public static string MP4Encoder => MP4GetTextFrame(MP4FRAMES.MP4_ENCODER);
    public static short MP4GetPictureCount() => PictureCount();
    public static byte[]? MP4GetPictureArray(short i) => Picture(i)?.Data.Data;
    public static string MP4GetPictureMime(short i) => Picture(i)?.MimeType ?? "";

    public static string MP4GetTextFrame(MP4FRAMES id) => id == MP4FRAMES.MP4_DISCNUMBER
        ? Pair(Apple?.Disc, Apple?.DiscCount) : Join(Apple?.GetText(ByteVector.FromUInt((uint)id)));

    // "" removes the item; the disc number is "n" or "n/total".
    public static short MP4SetTextFrame(MP4FRAMES id, string text)
    {
        var tag = NewApple;
        if (id == MP4FRAMES.MP4_DISCNUMBER) (tag.Disc, tag.DiscCount) = Numbers(text);
        else tag.SetText(ByteVector.FromUInt((uint)id), text);
        return 1;
    }
}
