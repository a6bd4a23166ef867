/*
 * Reads, removes and writes ID3v2 tag frames of audio files through the AudioGenie component, and
 * copies a few ID values to the file's APE tag. RunAudioSearch, RemoveFingerprintTag and
 * WriteMBTagData each take the AudioGenieGate.Sync lock, analyse the file, read or change frames
 * and then save, all inside that lock. RunAudioSearch only checks whether a fingerprint TXXX frame
 * exists before opening the search dialog. WriteMBTagData applies an MBTagData in one ID3v2 save,
 * then hands the dance keys and song ID to SaveIdsApe. The two writing methods collect failure
 * text inside the lock and show it in a message box after leaving it, returning false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AudioGenie;

namespace RapidTagger
{
    public static class AudioFingerprintWorkflow
    {
        /// <summary>
        /// Opens frmSearchMBAudio modally for one file and passes along the pause and resume
        /// callbacks. postAction, which may be null, is invoked with the path only when the dialog
        /// reports TagUpdated.
        /// </summary>
        public static void RunAudioSearch(string targetPath, IWin32Window owner, Func<long> pauseAction, Action<long> resumeAction, Action<string> postAction)
        {
            // An empty path warns and returns without opening the dialog.
            if (string.IsNullOrEmpty(targetPath)) { frmFancyMessage.Show("Please select an audio file first.", "No File Selected", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            string existingFingerprint = "";
            bool hadFp = false;
            try
            {
                // TXXX reads off the same opened-file state Write uses - the lock keeps that state
                // from changing underneath either of them.
                lock (AudioGenieGate.Sync)
                {
                    // A result of zero or less means the file couldn't be analysed. The throw
                    // lands in the empty catch, so the dialog still opens, with hadFp false.
                    if (AudioGenie4.AUDIOAnalyzeFile(targetPath) <= 0) throw new IOException();
                    short numTxxx = AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_TXXX);
                    // TXXX frames are indexed from 1. The first frame whose description
                    // IsFingerprintFrame accepts ends the scan, and a null text becomes "".
                    for (short f = 1; f <= numTxxx; f++)
                        if (FingerprintServices.IsFingerprintFrame(AudioGenie4.ID3V2GetUserTextDescription(f)))
                        { existingFingerprint = AudioGenie4.ID3V2GetUserText(f) ?? ""; break; }
                }
            }
            catch { }
            // False when reading failed, no fingerprint frame was found, or the frame's text is
            // empty.
            hadFp = !string.IsNullOrEmpty(existingFingerprint);

            using (var dlg = new frmSearchMBAudio(targetPath, hadFp, pauseAction, resumeAction))
            {
                dlg.ShowDialog(owner);
                if (dlg.TagUpdated) postAction?.Invoke(targetPath);
            }
        }

        /// <summary>
        /// Returns false silently for an empty or missing path. Returns true when the file holds no
        /// fingerprint frames, in which case nothing is saved.
        /// </summary>
        public static bool RemoveFingerprintTag(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;

            try
            {
                string failure = null;
                lock (AudioGenieGate.Sync)
                {
                    // The failure text is only recorded here and shown after the lock is left, so
                    // the modal message box is never open while the lock is held.
                    if (AudioGenie4.AUDIOAnalyzeFile(path) <= 0)
                        failure = "The file could not be read: " + AudioGenieGate.LastError();
                    else
                    {
                        short numTxxx = AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_TXXX);
                        bool removed = false;
                        // Backwards, so deleting a frame doesn't shift the ones still to be examined.
                        for (short f = numTxxx; f >= 1; f--)
                        {
                            string desc = AudioGenie4.ID3V2GetUserTextDescription(f) ?? "";
                            // Membership in FingerprintFrameDescriptions decides deletion here,
                            // with a null description treated as "".
                            if (FingerprintServices.FingerprintFrameDescriptions.Contains(desc))
                            {
                                AudioGenie4.ID3V2DeleteSelectedFrame(ID3V2FRAMES.ID3F_TXXX, f);
                                removed = true;
                            }
                        }

                        // The file is saved only when a frame was deleted, so a file without
                        // fingerprint frames is left unwritten. Succeeded treats any nonzero
                        // result as success.
                        if (removed && !AudioGenieGate.Succeeded(AudioGenie4.ID3V2SaveChangesToFile(path)))
                            failure = "Saving failed: " + AudioGenieGate.LastError();
                    }
                }

                if (failure != null)
                {
                    frmFancyMessage.Show("Failed to remove tag from " + Path.GetFileName(path) + ".\n\n" + failure, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                frmFancyMessage.Show("Failed to remove tag: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Empty path or null data returns false without a message. A missing file or a non-".mp3"
        /// extension is reported; the check ignores case, so "Song.MP3" passes. A field is touched
        /// when it has a value or its name is in ClearFields, and core fields also need to differ
        /// from the stored text.
        /// </summary>
        public static bool WriteMBTagData(string path, MBTagData data)
        {
            if (string.IsNullOrEmpty(path) || data == null) return false;

            if (!File.Exists(path))
            {
                frmFancyMessage.Show("Error writing tag data: " + Path.GetFileName(path) + " was not found.", "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            if (!Path.GetExtension(path).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
            { frmFancyMessage.Show(Path.GetFileName(path) + " isn't an MP3: tags are written to MP3 files only.", "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }

            string failure = null;
            string apeFailure = null;
            bool keptOriginalArt = false;
            try
            {
                lock (AudioGenieGate.Sync)
                {
                    if (AudioGenie4.AUDIOAnalyzeFile(path) <= 0)
                        failure = "the file could not be read: " + AudioGenieGate.LastError();
                    else AudioGenieGate.PrepareNewId3v2();
                    if (failure == null)
                    {
                        // -- core tag fields ------------------------------------------------
                        // Compared on the ordinal string, not ignore-case, so a change of case alone is written.
                        if (FieldChanged(data.Title, "Title", AudioGenie4.ID3V2Title)) AudioGenie4.ID3V2Title = data.Title ?? "";
                        if (FieldChanged(data.Artist, "Artist", AudioGenie4.ID3V2Artist)) AudioGenie4.ID3V2Artist = data.Artist ?? "";
                        if (FieldChanged(data.Album, "Album", AudioGenie4.ID3V2Album)) AudioGenie4.ID3V2Album = data.Album ?? "";
                        // Decides how year and date are stored. For a 2.4 tag TYER is never set
                        // (yearChanged stays false) and the date goes to TDRC. Otherwise the year
                        // goes to TYER and the date to TDAT.
                        bool savesAsV24 = AudioGenieGate.SavesAsV24();
                        bool yearChanged = !savesAsV24 && FieldChanged(data.Year, "Year", AudioGenie4.ID3V2Year);
                        if (yearChanged) AudioGenie4.ID3V2Year = data.Year ?? "";
                        if (FieldUpdated(data.Date, "Date"))
                        {
                            string date = data.Date ?? "";
                            if (savesAsV24)
                            {
                                // A 2.4 tag carries the date in TDRC; TDAT is not written to it.
                                string oldDate = AudioGenie4.ID3V2RecordingTime;
                                // With date "2019-05-03" and a stored TDRC of "2019-05-03T10:00",
                                // StartsWith holds and TDRC is kept; a stored "2019" is replaced.
                                // A cleared (empty) date writes "" only when TDRC or the year
                                // holds text.
                                if (date.Length == 0 ? (oldDate.Length > 0 || AudioGenie4.ID3V2Year.Length > 0) : !oldDate.StartsWith(date, StringComparison.Ordinal))
                                    AudioGenie4.ID3V2RecordingTime = date;
                            }
                            else
                            {
                                // "2019-05-03" matches with groups "05" and "03", giving TDAT
                                // "0305". A year-only "2019" doesn't match.
                                Match dm = Regex.Match(date, @"^[0-9]{4}-([0-9]{2})-([0-9]{2})$");
                                if (dm.Success) AudioGenie4.ID3V2Date = dm.Groups[2].Value + dm.Groups[1].Value; // TDAT wants DDMM
                                else if (date.Length == 0 || yearChanged) AudioGenie4.ID3V2Date = ""; // a year-only date can't be TDAT; don't strand a stale one
                            }
                        }
                        else if (!savesAsV24 && yearChanged && !data.KeepTdat) AudioGenie4.ID3V2Date = "";
                        string oldTrackFrame = AudioGenie4.ID3V2Track ?? "";
                        // With a new "7" over an old "7/12", newTrack becomes "7/12" and equals
                        // the old frame, so nothing is written.
                        string newTrack = TrackWithTotal(data.TrackNumber, oldTrackFrame);
                        if (FieldChanged(newTrack, "TrackNumber", oldTrackFrame))  // also covers total-only changes
                            AudioGenie4.ID3V2Track = newTrack;
                        if (FieldChanged(data.Genre, "Genre", AudioGenie4.ID3V2Genre)) AudioGenie4.ID3V2Genre = data.Genre ?? "";
                        // The main comment is the first COMM frame with an empty description;
                        // index 0 means there is none, compared as "".
                        short commentIndex = AudioGenieGate.MainCommentIndex();
                        string existingComment = commentIndex > 0 ? (AudioGenie4.ID3V2GetComment(commentIndex) ?? "") : "";
                        if (FieldChanged(data.Comment, "Comment", existingComment))
                            AudioGenieGate.SetMainComment(data.Comment ?? "");

                        // -- TXXX frames: fingerprint and catalogue IDs ---------------------
                        if (FieldUpdated(data.MusicBrainzRecordingId, "MusicBrainzRecordingId"))
                            SaveStaticTxxxFrame("MusicBrainz Recording Id", data.MusicBrainzRecordingId ?? "");
                        if (FieldUpdated(data.MusicBrainzReleaseId, "MusicBrainzReleaseId"))
                            SaveReleaseId(data.MusicBrainzReleaseId ?? "");
                        if (FieldUpdated(data.MusicBrainzReleaseGroupId, "MusicBrainzReleaseGroupId"))
                            SaveStaticTxxxFrame("MusicBrainz Release Group Id", data.MusicBrainzReleaseGroupId ?? "");
                        if (FieldUpdated(data.IdSongId, "IdSongId"))
                            SaveStaticTxxxFrame("ID songID", data.IdSongId ?? "");
                        if (FieldUpdated(data.IxrarioTrackId, "IxrarioTrackId"))
                            SaveStaticTxxxFrame("Ixrario Track Id", data.IxrarioTrackId ?? "");
                        if (FieldUpdated(data.IdDk, "IdDk"))
                            SaveStaticTxxxFrame("ID_DK", data.IdDk ?? "");
                        if (FieldUpdated(data.IdVk, "IdVk"))
                            SaveStaticTxxxFrame("ID_VK", data.IdVk ?? "");
                        if (FieldUpdated(data.DiscogsReleaseId, "DiscogsReleaseId"))
                            SaveStaticTxxxFrame("Discogs Release Id", data.DiscogsReleaseId ?? "");

                        // -- Cover art: type 3 is replaced, everything else re-added untouched ----
                        // If any other picture could not be read back, the new cover is not written,
                        // so that picture isn't lost; the caller is told the tags saved without it.
                        if (data.CoverArtData != null && data.CoverArtData.Length > 0)
                        {
                            // Holds the bytes, description and type of each picture that isn't
                            // type 3, for re-adding after all APIC frames are deleted.
                            var kept = new List<Tuple<byte[], string, short>>();
                            bool canReplace = true;

                            short numPics = AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_APIC);
                            for (short i = 1; i <= numPics; i++)
                            {
                                short t = AudioGenie4.ID3V2GetPictureType(i);
                                // Existing type 3 pictures are dropped; the new cover takes their
                                // place.
                                if (t == 3) continue;
                                byte[] d = AudioGenie4.ID3V2GetPictureArray(i);
                                string pd = AudioGenie4.ID3V2GetPictureDescription(i) ?? "";
                                // A picture that returns no bytes can't be re-added, so it blocks
                                // the replacement.
                                if (d != null && d.Length > 0) kept.Add(Tuple.Create(d, pd, t));
                                else canReplace = false;
                            }

                            if (canReplace)
                            {
                                // Order matters: delete every APIC, add the new cover as "Front
                                // Cover", then re-add the kept pictures. "Front Cover" is
                                // reserved, so a kept picture with that description is renamed
                                // "Front Cover (2)".
                                AudioGenie4.ID3V2DeleteAllFrames(ID3V2FRAMES.ID3F_APIC);
                                AudioGenie4.ID3V2AddPictureArray(data.CoverArtData, "Front Cover", 3);
                                AudioGenieGate.ReAddPictures(kept, "Front Cover");
                            }
                            else
                            {
                                // The tags are saved by the block below, just without the new cover.
                                keptOriginalArt = true;
                            }
                        }

                        // -- one save for everything -------------------------------------------
                        if (!AudioGenieGate.Succeeded(AudioGenie4.ID3V2SaveChangesToFile(path)))
                            failure = "saving failed: " + AudioGenieGate.LastError();
                        else
                        {
                            // The dance keys and song ID are also copied to the APE tag.
                            var apeIds = new Dictionary<string, string>();
                            // Runs only after the ID3v2 save succeeded. A failure here still
                            // returns true; it only adds a warning.
                            if (FieldUpdated(data.IdDk, "IdDk")) apeIds["ID_DK"] = data.IdDk ?? "";
                            if (FieldUpdated(data.IdVk, "IdVk")) apeIds["ID_VK"] = data.IdVk ?? "";
                            if (FieldUpdated(data.IdSongId, "IdSongId")) apeIds["ID songID"] = data.IdSongId ?? "";
                            if (apeIds.Count > 0) apeFailure = SaveIdsApe(path, apeIds);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the component or the file APIs ends up here. The lock
                // statement has already released Sync.
                frmFancyMessage.Show("Error writing tag data: " + ex.Message, "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            if (failure != null)
            {
                frmFancyMessage.Show("Error writing tag data to " + Path.GetFileName(path) + ": " + failure, "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // A cover that couldn't be replaced still returns true; the other tags were saved.
            if (keptOriginalArt)
                frmFancyMessage.Show("The tags were saved to " + Path.GetFileName(path) + ", but not the new cover: one of the pictures already in the file " +
                    "could not be read, and replacing the cover would have lost it.", "Cover Not Saved", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            if (apeFailure != null)
                frmFancyMessage.Show("The ID3v2 tag was saved to " + Path.GetFileName(path) + ", but the APE copy of the dance keys " +
                    "and song ID was not: " + apeFailure, "APE Tag Not Saved", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            return true;

            // A field counts as updated when its value is non-empty or its name is in
            // data.ClearFields. A listed field with a null value is written as "", which clears
            // it.
            bool FieldUpdated(string value, string field) => !string.IsNullOrEmpty(value) || data.ClearFields.Contains(field);
            // Compared ordinally, so Title "abc" over a stored "ABC" counts as changed; a null
            // value compares as "".
            bool FieldChanged(string value, string field, string current) => FieldUpdated(value, field)
                && !string.Equals(value ?? "", current, StringComparison.Ordinal);
        }

        // -- helpers ---------------------------------------------------------------------

        // A bare track number over an old frame with a total keeps that total: a new "12" over
        // an old "12/18" becomes "12/18"; an explicitly typed total is used as it is.
        public static string TrackWithTotal(string newTrack, string oldTrack)
        {
            // Examples: new "12", old "12/18" gives "12/18"; new "20", old "12/18" gives "20",
            // since 20 > 18; new "3/10" is kept as typed; an old "5" without a slash returns the
            // new number unchanged.
            string n = (newTrack ?? "").Trim();
            string o = (oldTrack ?? "").Trim();
            int slash = o.IndexOf('/');
            if (n.Length == 0 || n.Contains('/') || slash < 0) return n;
            string total = o.Substring(slash + 1).Trim();
            // A non-numeric number or total, such as "A" or "12/x", keeps the new text without a
            // total.
            return int.TryParse(n, out int num) && int.TryParse(total, out int tot) && num <= tot
                ? n + "/" + total : n;
        }

        /// <summary>
        /// Replaces every TXXX frame with this description (case-insensitively) by a single one, or
        /// removes them when value is empty.
        /// </summary>
        private static void SaveStaticTxxxFrame(string description, string value)
        {
            AudioGenieGate.SetUserText(description, value);
        }

        /// <summary>
        /// Album id only: the album id is updated and no release id is added. Both present: both
        /// are updated. Neither, or release id only: only the release id is written.
        /// </summary>
        private static void SaveReleaseId(string value)
        {
            // A file already carrying "MusicBrainz Album Id" has it kept up to date;
            // "MusicBrainz Release Id" is written unless only the album id is present.
            bool Exists(string description)
            {
                // Rescans the frames on each call, so the second check sees the state after any
                // album id write.
                short num = AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_TXXX);
                for (short f = 1; f <= num; f++)
                    if (description.Equals(AudioGenie4.ID3V2GetUserTextDescription(f) ?? "", StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
            bool hasAlbumId = Exists("MusicBrainz Album Id");
            if (hasAlbumId) SaveStaticTxxxFrame("MusicBrainz Album Id", value);
            if (!hasAlbumId || Exists("MusicBrainz Release Id"))
                SaveStaticTxxxFrame("MusicBrainz Release Id", value);
        }

        // Writes the given ID values as APE items as well.
        internal static string SaveIdsApe(string path, Dictionary<string, string> items)
        {
            // The ID3v2 save changed the file, so it is analysed again before the APE tag is touched.
            if (AudioGenie4.AUDIOAnalyzeFile(path) <= 0)
                return "the file could not be read again for the APE tag: " + AudioGenieGate.LastError();

            // Read once before any item is set, so adding an item doesn't turn later empty values
            // into clearing writes.
            bool hadApe = AudioGenie4.APEExists();
            bool changed = false;
            foreach (KeyValuePair<string, string> kv in items)
            {
                // An empty value with no APE tag is skipped, because nothing is there to clear.
                if (!hadApe && kv.Value.Length == 0) continue;  // nothing to clear without an APE tag
                // Unchanged values are skipped, with a null item compared as "". If every item
                // matches, the file isn't rewritten.
                if (hadApe && (AudioGenie4.APEGetUserItem(kv.Key) ?? "") == kv.Value) continue;
                AudioGenie4.APESetUserItem(kv.Key, kv.Value);
                changed = true;
            }
            // Returns null for success or no change, or error text otherwise. WriteMBTagData calls
            // this while holding AudioGenieGate.Sync.
            if (!changed) return null;  // nothing changed: the file is left as it is
            // When clearing leaves no item keys at all, the whole APE tag is removed rather than
            // saved empty.
            bool ok = string.IsNullOrEmpty(AudioGenie4.APEGetItemKeys())
                ? AudioGenie4.APERemoveTag()
                : AudioGenie4.APESaveChanges();
            return ok ? null : "the APE tag could not be saved: " + AudioGenieGate.LastError();
        }

        /// <summary>
        /// Keeps only the entries whose keys are in ApeCopiedIds (ignoring case) and respells each
        /// key as ApeCopiedIds spells it, so "id_dk" becomes "ID_DK". A later duplicate overwrites
        /// an earlier one. Returns null when nothing is left to write.
        /// </summary>
        internal static string SyncApeIds(string path, IDictionary<string, string> idValues)
        {
            var sync = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> kv in idValues)
                foreach (string key in ApeCopiedIds)
                    if (key.Equals(kv.Key, StringComparison.OrdinalIgnoreCase)) sync[key] = kv.Value;
            return sync.Count == 0 ? null : SaveIdsApe(path, sync);
        }

        /// <summary>
        /// The same three keys that WriteMBTagData copies to the APE tag.
        /// </summary>
        internal static readonly HashSet<string> ApeCopiedIds = new HashSet<string>(
            new[] { "ID_DK", "ID_VK", "ID songID" }, StringComparer.OrdinalIgnoreCase);
    }
}
