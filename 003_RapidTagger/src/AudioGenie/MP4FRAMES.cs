/*
 * Declares MP4FRAMES, which gives names to fixed uint numbers for MP4 metadata fields. Several
 * values exceed int.MaxValue, so the enum must be backed by uint rather than the default int.
 */
using System;

namespace AudioGenie
{
    #region MP4 TAG Structure
    #region MP4 Structures and Enum


	public enum MP4FRAMES : uint
	{
		MP4_TITLE = 2842583405,
		MP4_PERFORMER = 2842718822,
		MP4_PRODUCER = 2842718820,
		MP4_AUTHOR = 2841736564,
		MP4_ARTIST = 2839630420,
		MP4_RATING = 1918989413,
		MP4_ALBUM = 2841734242,
		MP4_ORIGINALARTIST = 2842652773,
		MP4_ORIGINALFORMAT = 2842062196,
		MP4_ORIGINALSOURCE = 2842915427,
		MP4_CDSETNUMBER = 543454059,
		MP4_DISCNUMBER = 1684632427,
		MP4_KEYWORD = 1801812343,
		MP4_COMMENT = 2841865588,
		MP4_LYRICS = 2842458482,
		MP4_COMPOSER = 2843177588,
		MP4_NETURL = 2843046508,
		MP4_DIRECTOR = 2841930098,
		MP4_DISCLAIMER = 2841930099,
		MP4_WARNING = 2843177582,
		/// <summary>
		/// MP4_CREATEDATE and MP4_DAY share one value, so they compare equal. Turning that value
		/// back into a name with ToString or Enum.GetName can return either name.
		/// </summary>
		MP4_CREATEDATE = 2841928057,
		MP4_DAY = 2841928057,
		MP4_DESCRIPTION = 2841929075,
		MP4_INFORMATION = 2842259046,
		MP4_CATEGORY = 1667331175,
		MP4_COPYRIGHT = 2841866361,
		MP4_ENCODER = 2842980207,
		MP4_ALBUMARTIST = 1631670868,
		MP4_BEATSPERMINUTE = 1953329263,
		MP4_COMPILATION = 1668311404,
		MP4_GROUPING = 2842129008,
	}
    #endregion
    #endregion

}
