/*
 * Three read-only tables map ID3v2.2, 2.3 and 2.4 frame ids to their names, each built once when
 * the class is first used. Parse turns a pipe-separated "ID Name" list into a dictionary, adding
 * entries in ordinal id order. Version 2.2 has its own list of three-character ids, while 2.3 and
 * 2.4 each join the shared four-character list to their own extra frames. Any duplicate id within
 * one table makes ToDictionary throw, so the first use of the class fails.
 */
namespace RapidTagger;

/// <summary>The ID3v2.2, 2.3 and 2.4 frame ids with the names the ID3 standards give them, in id order.</summary>
public static class FrameDictionaries
{
    /// <summary>
    /// Parse splits each entry at its first space only, so an id keeps a name that holds spaces and
    /// commas, as in "TP4" → "Interpreted, remixed, or otherwise modified by".
    /// </summary>
    public static Dictionary<string, string> FrameDescriptionsV22 { get; } = Parse(
        "BUF Recommended buffer size|CNT Play counter|COM Comments|CRA Audio encryption|CRM Encrypted meta frame|" +
        "EQU Equalization|ETC Event timing codes|GEO General encapsulated object|IPL Involved people list|LNK Linked information|" +
        "MCI Music CD identifier|MLL MPEG location lookup table|PIC Attached picture|POP Popularimeter|REV Reverb|" +
        "RVA Relative volume adjustment|SLT Synchronized lyric/text|STC Synced tempo codes|TAL Album/Movie/Show title|" +
        "TBP BPM (beats per minute)|TCM Composer|TCO Content type|TCR Copyright message|TDA Date|TDY Playlist delay|" +
        "TEN Encoded by|TFT File type|TIM Time|TKE Initial key|TLA Language(s)|TLE Length|TMT Media type|" +
        "TOA Original artist(s)/performer(s)|TOF Original filename|TOL Original lyricist(s)/text writer(s)|" +
        "TOR Original release year|TOT Original album/movie/show title|TP1 Lead artist(s)/Lead performer(s)/Soloist(s)/Performing group|" +
        "TP2 Band/Orchestra/Accompaniment|TP3 Conductor/Performer refinement|TP4 Interpreted, remixed, or otherwise modified by|" +
        "TPA Part of a set|TPB Publisher|TRC ISRC (international standard recording code)|TRD Recording dates|" +
        "TRK Track number/Position in set|TSI Size|TSS Software/hardware and settings used for encoding|" +
        "TT1 Content group description|TT2 Title/Songname/Content description|TT3 Subtitle/Description refinement|" +
        "TXT Lyricist/text writer|TXX User defined text information frame|TYE Year|UFI Unique file identifier|" +
        "ULT Unsynchronized lyric/text transcription|WAF Official audio file webpage|WAR Official artist/performer webpage|" +
        "WAS Official audio source webpage|WCM Commercial information|WCP Copyright/Legal information|" +
        "WPB Publishers official webpage|WXX User defined URL link frame");

    /// <summary>
    /// Holds the frames whose ids and names are the same in 2.3 and 2.4. It is a const, so its text
    /// is already in place when either static property runs Parse, whatever the order of
    /// initialisation.
    /// </summary>
    private const string Common =
        "AENC Audio encryption|APIC Attached picture|COMM Comments|COMR Commercial frame|ENCR Encryption method registration|" +
        "ETCO Event timing codes|GEOB General encapsulated object|GRID Group identification registration|LINK Linked information|" +
        "MCDI Music CD identifier|MLLT MPEG location lookup table|OWNE Ownership frame|PCNT Play counter|POPM Popularimeter|" +
        "POSS Position synchronisation frame|PRIV Private frame|RBUF Recommended buffer size|RVRB Reverb|" +
        "SYLT Synchronized lyric/text|SYTC Synchronized tempo codes|TALB Album/Movie/Show title|TBPM BPM (beats per minute)|" +
        "TCOM Composer|TCON Content type|TCOP Copyright message|TDLY Playlist delay|TENC Encoded by|TEXT Lyricist/Text writer|" +
        "TFLT File type|TIT1 Content group description|TIT2 Title/songname/content description|TIT3 Subtitle/Description refinement|" +
        "TKEY Initial key|TLAN Language(s)|TLEN Length|TMED Media type|TOAL Original album/movie/show title|TOFN Original filename|" +
        "TOLY Original lyricist(s)/text writer(s)|TOPE Original artist(s)/performer(s)|TOWN File owner/licensee|" +
        "TPE1 Lead performer(s)/Soloist(s)|TPE2 Band/orchestra/accompaniment|TPE3 Conductor/performer refinement|" +
        "TPE4 Interpreted, remixed, or otherwise modified by|TPOS Part of a set|TPUB Publisher|TRCK Track number/Position in set|" +
        "TRSN Internet radio station name|TRSO Internet radio station owner|TSRC ISRC (international standard recording code)|" +
        "TSSE Software/Hardware and settings used for encoding|TXXX User defined text information frame|UFID Unique file identifier|" +
        "USER Terms of use|USLT Unsynchronized lyric/text transcription|WCOM Commercial information|WCOP Copyright/Legal information|" +
        "WOAF Official audio file webpage|WOAR Official artist/performer webpage|WOAS Official audio source webpage|" +
        "WORS Official Internet radio station homepage|WPAY Payment|WPUB Publishers official webpage|WXXX User defined URL link frame";

    /// <summary>
    /// The added list must begin with "|". Without it, "WXXX User defined URL link frame" and "EQUA
    /// Equalization" would join into one entry, WXXX, named "User defined URL link frameEQUA
    /// Equalization", and EQUA would be lost. The list covers the 2.3-only frames, such as the
    /// TYER, TDAT and TIME date parts.
    /// </summary>
    public static Dictionary<string, string> FrameDescriptionsV23 { get; } = Parse(Common +
        "|EQUA Equalization|IPLS Involved people list|RVAD Relative volume adjustment|TDAT Date|TIME Time|" +
        "TORY Original release year|TRDA Recording dates|TSIZ Size|TYER Year");

    /// <summary>
    /// Holds none of the 2.3-only date frames. Dates appear here as the TDRC, TDRL, TDOR, TDEN and
    /// TDTG time frames, next to 2.4's sort-order, mood and credit-list frames.
    /// </summary>
    public static Dictionary<string, string> FrameDescriptionsV24 { get; } = Parse(Common +
        "|ASPI Audio seek point index|EQU2 Equalisation (2)|RVA2 Relative volume adjustment (2)|SEEK Seek frame|" +
        "SIGN Signature frame|TDEN Encoding time|TDOR Original release time|TDRC Recording time|TDRL Release time|" +
        "TDTG Tagging time|TIPL Involved people list|TMCL Musician credits list|TMOO Mood|TPRO Produced notice|" +
        "TSOA Album sort order|TSOP Performer sort order|TSOT Title sort order|TSST Set subtitle");

    /// <summary>"ID Name|ID Name|…" as a table, sorted by id.</summary>
    private static Dictionary<string, string> Parse(string list) =>
        list.Split('|').Select(entry => entry.Split(new[] { ' ' }, 2)).OrderBy(pair => pair[0], StringComparer.Ordinal)
            .ToDictionary(pair => pair[0], pair => pair[1]);
}
