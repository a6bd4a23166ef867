// Stand-in for the AudioGenie tag library's AudioGenie4 class: the members RapidTagger calls, handed on to TagLibSharp.
// One file is current: AUDIOAnalyzeFile reads it, later calls act on it, edits stay in memory until a save.
using TagLib;
using TagLib.Id3v2;
using File = TagLib.File;
using Tag = TagLib.Id3v2.Tag;

namespace AudioGenie;

public static partial class AudioGenie4
{
    static File? file;
    // The length and bitrate of an MPEG file's "Info" header, where TagLib misses them: see Cbr.
    static (double Millis, int Kbps)? cbr;
    static string error = "";
    static int errorNumber;

    // Kept byte for byte, so TagLib neither reinterprets nor drops them: the volume, equaliser and role-list frames,
    // renamed between versions; a role list reads as "" as a text frame, whichever its name.
    static readonly HashSet<string> Raw = ["RVAD", "RVA2", "EQUA", "EQU2", "IPLS", "TIPL", "TMCL"];
    static readonly Dictionary<string, string> To24 = new() { ["RVAD"] = "RVA2", ["EQUA"] = "EQU2", ["IPLS"] = "TIPL" };
    static readonly Dictionary<string, string> To23 = To24.ToDictionary(kv => kv.Value, kv => kv.Key);
    // The date frames only one version has; a conversion drops the old ones and callers write the new ones.
    static readonly HashSet<string> Dates23 = ["TYER", "TDAT", "TIME", "TRDA", "TORY"], Dates24 = ["TDRC", "TDOR"];

    public static string[] PictureTypeText { get; } =
    [
        "Other", "File icon", "Other file icon", "Cover front", "Cover back", "Leaflet page", "Media", "Lead artist",
        "Artist", "Conductor", "Band", "Composer", "Lyricist", "Recording location", "During recording",
        "During performance", "Movie screen capture", "Coloured fish", "Illustration", "Band logo", "Publisher logo"
    ];

    static AudioGenie4() => FrameFactory.AddFrameCreator((data, offset, header, version) => Raw.Contains(header.FrameId.ToString())
        ? new UnknownFrame(data.Mid(offset, (int)(FrameHeader.Size(version) + header.FrameSize)), version) : null);

    // ---------- the file ----------

    public static AnalyzeResult AUDIOAnalyzeFile(string path)
    {
        file = null;
        v1Edited = false;
        try
        {
            var f = File.Create(path);
            AudioFormatID format = f switch
            {
                TagLib.Mpeg.AudioFile => AudioFormatID.MPEG, TagLib.Riff.File => AudioFormatID.WAV,
                TagLib.Flac.File => AudioFormatID.FLAC, TagLib.Aac.File => AudioFormatID.AAC,
                TagLib.Mpeg4.File => AudioFormatID.MP4M4A, TagLib.Ogg.File => AudioFormatID.OGGVORBIS,
                TagLib.Asf.File => AudioFormatID.WMA, TagLib.WavPack.File => AudioFormatID.WAVPACK,
                TagLib.MusePack.File => AudioFormatID.MPEGPLUS, TagLib.Ape.File => AudioFormatID.MONKEY,
                _ => AudioFormatID.UNKNOWN
            };
            if (format == AudioFormatID.UNKNOWN) return Fail("Unsupported format: " + f.MimeType);
            if (OnDisk(TagTypes.Id3v2, f) && f.GetTag(TagTypes.Id3v2) is Tag { Version: 3 } tag && StoredV23(path) is { } frames)
            {
                foreach (var frame in tag.GetFrames().ToList()) tag.RemoveFrame(frame);
                foreach (var frame in frames) tag.AddFrame(frame);
            }
            file = f;
            cbr = Cbr(f);
            error = "";
            errorNumber = 0;
            return format;
        }
        catch (Exception ex) { return Fail(ex.Message, ex.HResult); }
    }

    // TagLib reads the frame count of a "Xing" header only, and takes the "Info" one LAME and ffmpeg write into the first
    // frame of a constant-bitrate file for audio; its counts are read here as a Xing header's, for the length and the
    // bitrate of the frames after it.
    static (double, int)? Cbr(File f)
    {
        if (f is not TagLib.Mpeg.AudioFile || f.Properties.Codecs.OfType<TagLib.Mpeg.AudioHeader>().First() is not { XingHeader.Present: false } h) return null;
        ByteVector data;
        using (var reader = new BinaryReader(System.IO.File.OpenRead(f.Name)))
        {
            reader.BaseStream.Position = f.InvariantStartPosition;
            data = reader.ReadBytes(0x4000);
        }
        int offset = TagLib.Mpeg.XingHeader.XingHeaderOffset(h.Version, h.ChannelMode), at = data.Find("Info");
        if (at < offset || data[at - offset] != 0xFF || at + 16 > data.Count) return null;
        var info = new TagLib.Mpeg.XingHeader(TagLib.Mpeg.XingHeader.FileIdentifier + data.Mid(at + 4, 12));
        if (info.TotalFrames == 0) return null;
        double seconds = info.TotalFrames * (h.AudioLayer == 1 ? 384.0 : h.AudioLayer == 3 && h.Version != TagLib.Mpeg.Version.Version1 ? 576 : 1152) / h.AudioSampleRate;
        long bytes = (info.TotalSize > 0 ? info.TotalSize : f.InvariantEndPosition - f.InvariantStartPosition) - h.AudioFrameLength;
        return (seconds * 1000, (int)Math.Round(bytes * 8 / seconds / 1000));
    }

    static AudioFormatID Fail(string text, int number = -1)
    {
        error = text;
        errorNumber = number;
        return AudioFormatID.UNKNOWN;
    }

    static bool OnDisk(TagTypes type, File? f = null) => ((f ?? file)?.TagTypesOnDisk & type) == type;

    // The frames of a v2.3 tag as stored. TagLib renames (TYER to TDRC...), drops (RVAD, EQUA...) and splits the
    // "/" values of v2.3 frames as it reads them, so each frame is handed to it as a v2.4 frame.
    static List<Frame>? StoredV23(string path)
    {
        ByteVector head, data;
        using (var reader = new BinaryReader(System.IO.File.OpenRead(path)))
        {
            head = reader.ReadBytes(10);
            if (head.Count < 10 || !head.StartsWith("ID3") || head[3] != 3) return null;
            data = reader.ReadBytes((int)SynchData.ToUInt(head.Mid(6, 4)));
        }
        if ((head[5] & 0x80) != 0) SynchData.ResynchByteVector(data);
        int pos = (head[5] & 0x40) != 0 ? 4 + (int)data.Mid(0, 4).ToUInt() : 0;
        var frames = new List<Frame>();
        while (pos + 10 <= data.Count && data[pos] != 0)
        {
            int size = (int)data.Mid(pos + 4, 4).ToUInt();
            if (size < 0 || size > data.Count - pos - 10) break;
            var v24 = data.Mid(pos, 4);
            v24.Add(SynchData.FromUInt((uint)size));
            v24.Add(new ByteVector(2));
            v24.Add(data.Mid(pos + 10, size));
            int at = 0;
            if (FrameFactory.CreateFrame(v24, null, ref at, 4, true) is { } frame) frames.Add(frame);
            pos += 10 + size;
        }
        return frames;
    }

    static bool Save()
    {
        try
        {
            // TagLib keeps empty ID3v1 and ID3v2 tags in memory; no tag is written that the file did not have,
            // except an ID3v2 tag that now holds frames and an ID3v1 tag given a field.
            if (!OnDisk(TagTypes.Id3v1) && !v1Edited) file!.RemoveTags(TagTypes.Id3v1);
            if (!OnDisk(TagTypes.Id3v2) && Id3?.GetFrames().Any() != true) file!.RemoveTags(TagTypes.Id3v2);
            file!.Save();
            return true;
        }
        catch (Exception ex)
        {
            Fail(ex.Message, ex.HResult);
            return false;
        }
    }

    // Writes every in-memory edit of the file analysed last to it; 0 on failure.
    public static short AUDIOSaveChangesToFile(string path)
    {
        if (file == null || Path.GetFullPath(path) != Path.GetFullPath(file.Name))
            return (short)Fail("Not the file analysed last: " + path);
        return Save() ? (short)1 : (short)0;
    }

    public static string AUDIOGetLastErrorText() => error;
    public static int AUDIOGetLastErrorNumber() => errorNumber;
    public static int AUDIOGetDurationMillis() => (int)(file == null ? 0 : cbr?.Millis ?? file.Properties?.Duration.TotalMilliseconds ?? 0);
    public static int AUDIOGetBitrate() => file == null ? 0 : cbr?.Kbps ?? file.Properties?.AudioBitrate ?? 0;
    public static int AUDIOGetSampleRate() => file?.Properties?.AudioSampleRate ?? 0;

    public static string AUDIOGetChannelMode()
    {
        var mpeg = file?.Properties?.Codecs.OfType<TagLib.Mpeg.AudioHeader>().Select(h => (TagLib.Mpeg.ChannelMode?)h.ChannelMode).FirstOrDefault();
        return mpeg switch
        {
            TagLib.Mpeg.ChannelMode.JointStereo => "Joint Stereo",
            TagLib.Mpeg.ChannelMode.DualChannel => "Dual Channel",
            TagLib.Mpeg.ChannelMode.SingleChannel => "Mono",
            TagLib.Mpeg.ChannelMode.Stereo => "Stereo",
            _ => file?.Properties?.AudioChannels switch { null or 0 => "", 1 => "Mono", 2 => "Stereo", int n => n + " channels" }
        };
    }

    public static string AUDIOTitle => file?.Tag.Title ?? "";
    // TagLib files a RIFF INFO tag's artist (IART) as its album artist.
    public static string AUDIOArtist => file?.Tag.FirstPerformer ?? (file?.GetTag(TagTypes.RiffInfo) as TagLib.Riff.InfoTag)?.FirstAlbumArtist ?? "";
    public static string AUDIOAlbum => file?.Tag.Album ?? "";

    // ---------- ID3v1 ----------

    // A setter makes the tag where the file has none; the next save then writes it.
    static bool v1Edited;
    static TagLib.Id3v1.Tag? V1 => file?.GetTag(TagTypes.Id3v1) as TagLib.Id3v1.Tag;
    static TagLib.Id3v1.Tag NewV1 { get { v1Edited = true; return (TagLib.Id3v1.Tag)file!.GetTag(TagTypes.Id3v1, true); } }
    static string[] List(string value) => string.IsNullOrEmpty(value) ? [] : [value];
    static string Number(uint? n) => n is null or 0 ? "" : n.ToString();
    static uint Number(string text) => uint.TryParse(text, out uint n) ? n : 0;

    public static bool ID3V1Exists() => OnDisk(TagTypes.Id3v1);
    // The genre names an ID3v1 tag can hold, by their number.
    public static string[] ID3V1GenreText => Genres.Audio;
    public static string ID3V1Title { get => V1?.Title ?? ""; set => NewV1.Title = value; }
    public static string ID3V1Artist { get => V1?.FirstPerformer ?? ""; set => NewV1.Performers = List(value); }
    public static string ID3V1Album { get => V1?.Album ?? ""; set => NewV1.Album = value; }
    public static string ID3V1Year { get => Number(V1?.Year); set => NewV1.Year = Number(value); }
    public static string ID3V1Track { get => Number(V1?.Track); set => NewV1.Track = Number(value); }
    public static string ID3V1Genre { get => V1?.FirstGenre ?? ""; set => NewV1.Genres = List(value); }
    public static string ID3V1Comment { get => V1?.Comment ?? ""; set => NewV1.Comment = value; }

    // ---------- ID3v2: the tag ----------

    static Tag? Id3 => file?.GetTag(TagTypes.Id3v2) as Tag;
    static Tag NewId3 => (Tag)file!.GetTag(TagTypes.Id3v2, true);
    static ByteVector Fid(ID3V2FRAMES id) => ByteVector.FromUInt((uint)id);
    static string Join(IEnumerable<string>? values) => values == null ? "" : string.Join("/", values);

    public static bool ID3V2Exists() => OnDisk(TagTypes.Id3v2);
    public static string ID3V2GetVersion() => ID3V2Exists() && Id3 is { } tag ? $"2.{tag.Version}.0" : "";

    // format: the minor version (TagLib writes 3 and 4); encoding: 0 Latin-1, 1 UTF-16, 2 UTF-16BE, 3 UTF-8.
    // An existing tag is converted: the old version's date frames go, renamed frames keep their bytes.
    public static short ID3V2SetFormatAndEncoding(short format, short encoding)
    {
        Tag.DefaultEncoding = encoding switch { 0 => StringType.Latin1, 2 => StringType.UTF16BE, 3 => StringType.UTF8, _ => StringType.UTF16 };
        var tag = NewId3;
        byte version = format == 4 ? (byte)4 : (byte)3;
        if (ID3V2Exists() && tag.Version != version)
            foreach (var frame in tag.GetFrames().ToList())
            {
                string id = frame.FrameId.ToString();
                if ((version == 4 ? Dates23 : Dates24).Contains(id)) tag.RemoveFrame(frame);
                else if ((version == 4 ? To24 : To23).TryGetValue(id, out string? renamed) && frame is UnknownFrame raw)
                {
                    tag.RemoveFrame(frame);
                    tag.AddFrame(new UnknownFrame(renamed, raw.Data));
                }
            }
        tag.Version = version;
        return 1;
    }

    public static short ID3V2SaveChangesToFile(string path) => AUDIOSaveChangesToFile(path);

    public static short ID3V2GetFrameCount(ID3V2FRAMES id) => (short)(Id3?.GetFrames(Fid(id)).Count() ?? 0);

    public static short ID3V2DeleteAllFrames(ID3V2FRAMES id)
    {
        NewId3.RemoveFrames(Fid(id));
        return 1;
    }

    public static short ID3V2DeleteSelectedFrame(ID3V2FRAMES id, short index)
    {
        if (At<Frame>(Fid(id), index) is not { } frame) return (short)Fail($"There is no {Fid(id)} frame {index}.");
        NewId3.RemoveFrame(frame);
        return 1;
    }

    // The frame of that id at a 1-based index, in tag order.
    static T? At<T>(ByteVector id, short index) where T : Frame => Id3?.GetFrames(id).ElementAtOrDefault(index - 1) as T;

    // Removes the frames a new one replaces, then appends it.
    static short Replace<T>(string id, Func<T, bool> same, Frame frame) where T : Frame
    {
        var tag = NewId3;
        foreach (var old in tag.GetFrames<T>(id).Where(same).ToList()) tag.RemoveFrame(old);
        tag.AddFrame(frame);
        return 1;
    }

    static bool Same(string? a, string? b) => string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);

    // ---------- ID3v2: text and URL frames ----------

    static string Text(ByteVector id) => Join(Id3?.GetFrames<TextInformationFrame>(id).FirstOrDefault()?.Text);

    // "" removes the frame; a value replaces the first frame's text or makes a frame.
    static short SetText(ByteVector id, string text)
    {
        var tag = NewId3;
        if (string.IsNullOrEmpty(text)) tag.RemoveFrames(id);
        else
        {
            var frame = TextInformationFrame.Get(tag, id, Tag.DefaultEncoding, true);
            frame.TextEncoding = Tag.DefaultEncoding;
            frame.Text = [text];
        }
        return 1;
    }

    public static string ID3V2GetTextFrame(ID3V2FRAMES id) => Text(Fid(id));
    public static short ID3V2SetTextFrame(ID3V2FRAMES id, string text) => SetText(Fid(id), text);
    public static string ID3V2Title { get => Text("TIT2"); set => SetText("TIT2", value); }
    public static string ID3V2Artist { get => Text("TPE1"); set => SetText("TPE1", value); }
    public static string ID3V2Album { get => Text("TALB"); set => SetText("TALB", value); }
    public static string ID3V2Year { get => Text("TYER"); set => SetText("TYER", value); }
    public static string ID3V2Date { get => Text("TDAT"); set => SetText("TDAT", value); }
    public static string ID3V2RecordingTime { get => Text("TDRC"); set => SetText("TDRC", value); }
    public static string ID3V2Track { get => Text("TRCK"); set => SetText("TRCK", value); }
    public static string ID3V2Genre { get => Text("TCON"); set => SetText("TCON", value); }
    public static string ID3V2BeatsPerMinute { get => Text("TBPM"); set => SetText("TBPM", value); }

    public static string ID3V2GetURLFrame(ID3V2FRAMES id) => Join(Id3?.GetFrames<UrlLinkFrame>(Fid(id)).FirstOrDefault()?.Text);

    public static short ID3V2SetURLFrame(ID3V2FRAMES id, string url)
    {
        if (string.IsNullOrEmpty(url)) NewId3.RemoveFrames(Fid(id));
        else UrlLinkFrame.Get(NewId3, Fid(id), true).Text = [url];
        return 1;
    }

    // ---------- ID3v2: frames with a description ----------

    static UserTextInformationFrame? Txxx(short i) => At<UserTextInformationFrame>("TXXX", i);
    public static string ID3V2GetUserText(short i) => Join(Txxx(i)?.Text);
    public static string ID3V2GetUserTextDescription(short i) => Txxx(i)?.Description ?? "";
    public static short ID3V2AddUserText(string desc, string text) => Replace<UserTextInformationFrame>("TXXX",
        f => Same(f.Description, desc), new UserTextInformationFrame(desc, Tag.DefaultEncoding) { Text = [text] });

    static UserUrlLinkFrame? Wxxx(short i) => At<UserUrlLinkFrame>("WXXX", i);
    public static string ID3V2GetUserURL(short i) => Join(Wxxx(i)?.Text);
    public static string ID3V2GetUserURLDescription(short i) => Wxxx(i)?.Description ?? "";
    public static short ID3V2AddUserURL(string desc, string url) => Replace<UserUrlLinkFrame>("WXXX",
        f => Same(f.Description, desc), new UserUrlLinkFrame(desc, Tag.DefaultEncoding) { Text = [url] });

    static CommentsFrame? Comm(short i) => At<CommentsFrame>("COMM", i);
    public static string ID3V2GetComment(short i) => Comm(i)?.Text ?? "";
    public static string ID3V2GetCommentDescription(short i) => Comm(i)?.Description ?? "";
    public static string ID3V2GetCommentLanguage(short i) => Comm(i)?.Language ?? "";
    public static short ID3V2AddComment(string language, string desc, string text) => Replace<CommentsFrame>("COMM",
        f => Same(f.Description, desc), new CommentsFrame(desc, language, Tag.DefaultEncoding) { Text = text });

    static UnsynchronisedLyricsFrame? Uslt(short i) => At<UnsynchronisedLyricsFrame>("USLT", i);
    public static string ID3V2GetLyric(short i) => Uslt(i)?.Text ?? "";
    public static string ID3V2GetLyricDescription(short i) => Uslt(i)?.Description ?? "";
    public static string ID3V2GetLyricLanguage(short i) => Uslt(i)?.Language ?? "";
    public static short ID3V2AddLyric(string language, string desc, string text) => Replace<UnsynchronisedLyricsFrame>("USLT",
        f => Same(f.Description, desc) && Same(f.Language, language), new UnsynchronisedLyricsFrame(desc, language, Tag.DefaultEncoding) { Text = text });

    static SynchronisedLyricsFrame? Sylt(short i) => At<SynchronisedLyricsFrame>("SYLT", i);
    public static string ID3V2GetSyncLyric(short i) => Sylt(i) is { } f ? string.Join("\n", f.Text.Select(t => t.Text)) : "";
    public static string ID3V2GetSyncLyricDescription(short i) => Sylt(i)?.Description ?? "";
    public static string ID3V2GetSyncLyricLanguage(short i) => Sylt(i)?.Language ?? "";

    // ---------- ID3v2: pictures and binary frames ----------

    // TagLib reads a picture frame as an AttachmentFrame and makes one as an AttachedPictureFrame, its subclass.
    static AttachmentFrame? Apic(short i) => At<AttachmentFrame>("APIC", i);
    public static byte[]? ID3V2GetPictureArray(short i) => Apic(i)?.Data.Data;
    public static short ID3V2GetPictureType(short i) => (short)(Apic(i)?.Type ?? 0);
    public static string ID3V2GetPictureTypeText(short i) => TypeText(Apic(i)?.Type);
    public static string ID3V2GetPictureDescription(short i) => Apic(i)?.Description ?? "";
    public static string ID3V2GetPictureMime(short i) => Apic(i)?.MimeType ?? "";
    public static int ID3V2GetPictureSize(short i) => Apic(i)?.Data.Count ?? 0;

    public static short ID3V2AddPictureArray(byte[] data, string desc, short type) => Replace<AttachmentFrame>("APIC",
        f => Same(f.Description, desc), new AttachedPictureFrame
        {
            TextEncoding = Tag.DefaultEncoding, Type = (TagLib.PictureType)type, Description = desc, MimeType = Mime(data), Data = data
        });

    static string TypeText(TagLib.PictureType? type) => type is { } t && (int)t < PictureTypeText.Length ? PictureTypeText[(int)t] : "";

    // The MIME type from the picture's leading bytes.
    static string Mime(byte[] d) =>
        d.Length > 3 && d[0] == 0x89 && d[1] == 'P' ? "image/png"
        : d.Length > 5 && d[0] == 'G' && d[1] == 'I' && d[2] == 'F' ? "image/gif"
        : d.Length > 1 && d[0] == 'B' && d[1] == 'M' ? "image/bmp"
        : d.Length > 11 && d[8] == 'W' && d[9] == 'E' && d[10] == 'B' && d[11] == 'P' ? "image/webp"
        : "image/jpeg";

    // Copies as much of the data as the caller's buffer takes and returns that length.
    static int Copy(ByteVector? data, byte[] buffer, int size)
    {
        int n = Math.Min(data?.Count ?? 0, Math.Min(size, buffer.Length));
        if (n > 0) Array.Copy(data!.Data, buffer, n);
        return n;
    }

    static PrivateFrame? Priv(short i) => At<PrivateFrame>("PRIV", i);
    public static string ID3V2GetPrivateFrameURL(short i) => Priv(i)?.Owner ?? "";
    public static int ID3V2GetPrivateFrameData(byte[] buffer, int size, short i) => Copy(Priv(i)?.PrivateData, buffer, size);

    static UniqueFileIdentifierFrame? Ufid(short i) => At<UniqueFileIdentifierFrame>("UFID", i);
    public static string ID3V2GetUniqueFileIdentifierOwner(short i) => Ufid(i)?.Owner ?? "";
    public static int ID3V2GetUniqueFileIdentifierData(byte[] buffer, int size, short i) => Copy(Ufid(i)?.Identifier, buffer, size);

    static PopularimeterFrame? Popm(short i) => At<PopularimeterFrame>("POPM", i);
    public static string ID3V2GetPopularimeterEmail(short i) => Popm(i)?.User ?? "";
    public static short ID3V2GetPopularimeterRating(short i) => Popm(i)?.Rating ?? 0;
    public static int ID3V2GetPopularimeterCounter(short i) => (int)Math.Min(Popm(i)?.PlayCount ?? 0, int.MaxValue);
}
