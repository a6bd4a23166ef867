/*
 * Declares WAVFRAMES, which names fixed uint numbers for WAV info fields. Nothing here runs or
 * holds state, and a cast gives each member's number.
 */
namespace AudioGenie
{
    #region WAV Enums

            /// <summary>
            /// Values rise strictly from 1229017676 to 1230262859 in the order listed, matching the
            /// alphabetical order of the names. A uint outside this set still casts without error,
            /// so Enum.IsDefined separates named fields from unknown ones.
            /// </summary>
            public enum WAVFRAMES : uint
            {
                WAV_IARL = 1229017676,
                WAV_IART = 1229017684,
                WAV_ICMS = 1229147475,
                WAV_ICMT = 1229147476,
                WAV_ICOP = 1229147984,
                WAV_ICRD = 1229148740,
                WAV_ICRP = 1229148752,
                WAV_IDIM = 1229211981,
                WAV_IDPI = 1229213769,
                WAV_IENG = 1229278791,
                WAV_IGNR = 1229409874,
                WAV_IKEY = 1229669721,
                WAV_ILGT = 1229735764,
                WAV_IMED = 1229800772,
                WAV_INAM = 1229865293,
                WAV_IPLT = 1229999188,
                WAV_IPRD = 1230000708,
                WAV_IRTD = 1230132292,
                WAV_ISBJ = 1230193226,
                WAV_ISFT = 1230194260,
                WAV_ISHP = 1230194768,
                WAV_ISRC = 1230197315,
                WAV_ISRF = 1230197318,
                WAV_ITCH = 1230259016,
                WAV_ITRK = 1230262859
            }

    #endregion
}
