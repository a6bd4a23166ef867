/*
 * Declares the enums used to name ID3v2 frames, the time format of synchronised lyrics, and how a
 * picture is linked. Nothing here runs or holds state. A cast to or from the underlying type
 * yields these fixed numbers, so changing a value changes what any caller stores or compares,
 * while reordering members changes nothing.
 */
using System;

namespace AudioGenie
{
    #region ID3V2 Enums

            /// <summary>
            /// Each member carries an explicit uint rather than a sequential number. Any uint, even
            /// one matching no member, casts to this type without error, so Enum.IsDefined is what
            /// tells a named frame from an unknown one.
            /// </summary>
            public enum ID3V2FRAMES : uint
            {
                /// <summary>
                /// Members are not listed in value order, and that has no effect. Only the numbers
                /// matter: two members with the same number would compare equal, and ToString could
                /// then return either name.
                /// </summary>
                ID3F_COMR = 1129270610,
                ID3F_SEEK = 1397048651,
                ID3F_SIGN = 1397311310,
                ID3F_TPOS = 1414549331,
                ID3F_TRSO = 1414681423,
                ID3F_TSO2 = 1414745906,
                ID3F_TSOC = 1414745923,
                ID3F_USLT = 1431522388,
                ID3F_WCOM = 1464029005,
                ID3F_WOAF = 1464811846,
                ID3F_WOAR = 1464811858,
                ID3F_WOAS = 1464811859,
                ID3F_WORS = 1464816211,
                ID3F_WPAY = 1464877401,
                ID3F_WPUB = 1464882498,
                ID3F_ASPI = 1095979081,
                ID3F_EQU2 = 1162958130,
                ID3F_RVA2 = 1381384498,
                ID3F_AENC = 1095061059,
                ID3F_APIC = 1095780675,
                ID3F_COMM = 1129270605,
                ID3F_CHAP = 1128808784,
                ID3F_CTOC = 1129598787,
                ID3F_ENCR = 1162756946,
                ID3F_EQUA = 1162958145,
                ID3F_ETCO = 1163150159,
                ID3F_GEOB = 1195724610,
                ID3F_GRID = 1196575044,
                ID3F_IPLS = 1229999187,
                ID3F_LINK = 1279872587,
                ID3F_MCDI = 1296254025,
                ID3F_MLLT = 1296845908,
                ID3F_OWNE = 1331121733,
                ID3F_PCNT = 1346588244,
                ID3F_POPM = 1347375181,
                ID3F_POSS = 1347375955,
                ID3F_PRIV = 1347570006,
                ID3F_RBUF = 1380078918,
                ID3F_RVAD = 1381384516,
                ID3F_RVRB = 1381388866,
                ID3F_SYLT = 1398361172,
                ID3F_SYTC = 1398363203,
                ID3F_TALB = 1413565506,
                ID3F_TBPM = 1413632077,
                ID3F_TCMP = 1413696848,
                ID3F_TCOM = 1413697357,
                ID3F_TCON = 1413697358,
                ID3F_TCOP = 1413697360,
                ID3F_TDAT = 1413759316,
                ID3F_TDEN = 1413760334,
                ID3F_TDLY = 1413762137,
                ID3F_TDOR = 1413762898,
                ID3F_TDRC = 1413763651,
                ID3F_TDRL = 1413763660,
                ID3F_TDTG = 1413764167,
                ID3F_TENC = 1413828163,
                ID3F_TEXT = 1413830740,
                ID3F_TFLT = 1413893204,
                ID3F_TIME = 1414090053,
                ID3F_TIPL = 1414090828,
                ID3F_TIT1 = 1414091825,
                ID3F_TIT2 = 1414091826,
                ID3F_TIT3 = 1414091827,
                ID3F_TKEY = 1414219097,
                ID3F_TLAN = 1414283598,
                ID3F_TLEN = 1414284622,
                ID3F_TMCL = 1414349644,
                ID3F_TMED = 1414350148,
                ID3F_TMOO = 1414352719,
                ID3F_TOAL = 1414480204,
                ID3F_TOFN = 1414481486,
                ID3F_TOLY = 1414483033,
                ID3F_TOPE = 1414484037,
                ID3F_TORY = 1414484569,
                ID3F_TOWN = 1414485838,
                ID3F_TPE1 = 1414546737,
                ID3F_TPE2 = 1414546738,
                ID3F_TPE3 = 1414546739,
                ID3F_TPE4 = 1414546740,
                ID3F_TPRO = 1414550095,
                ID3F_TPUB = 1414550850,
                ID3F_TRCK = 1414677323,
                ID3F_TRDA = 1414677569,
                ID3F_TRSN = 1414681422,
                ID3F_TSIZ = 1414744410,
                ID3F_TSOA = 1414745921,
                ID3F_TSOP = 1414745936,
                ID3F_TSOT = 1414745940,
                ID3F_TSRC = 1414746691,
                ID3F_TSSE = 1414746949,
                ID3F_TSST = 1414746964,
                ID3F_TXXX = 1415075928,
                ID3F_TYER = 1415136594,
                ID3F_UFID = 1430669636,
                ID3F_USER = 1431520594,
                ID3F_WCOP = 1464029008,
                ID3F_WXXX = 1465407576
            } //ENDOF ID3V2TAGS Enum

            /// <summary>
            /// Backed by short. No member is 0, yet 0 is default(SyncLyricTimeFormat), so an unset
            /// field of this type holds an unnamed value rather than any of the three below.
            /// </summary>
            public enum SyncLyricTimeFormat : short
            {
                UNGUELTIG = -1,
                /// <summary>
                /// Any short other than -1, 1 or 2 still casts to this type without error, but it
                /// has no name.
                /// </summary>
                MPEGFRAMES = 1,
                MILLISEKUNDEN = 2
            }//EDOF SyncLyricTimeFormat Enum

            /// <summary>
            /// Backed by short. AS_PICTURE is 0, so default(PictureLink) and any unset field of
            /// this type read as AS_PICTURE, not AS_FILENAME.
            /// </summary>
            public enum PictureLink : short
            {
                AS_FILENAME = -1,
                AS_PICTURE = 0
            } //ENDOF PictureLink Enum

    #endregion

}
