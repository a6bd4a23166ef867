/*
 * Edits the ID3v2 tag of one audio file through the static AudioGenie4 library. LoadTags fills
 * text boxes, three grids (artist roles, user text, other frames), a picture carousel and a Lyrics
 * tab, then records the values it showed. Edits set a dirty flag plus a per-section flag.
 * SaveChanges re-analyzes the file and writes the changed parts into the library's tag inside the
 * AudioGenieGate.Sync lock. It then saves the file, mirrors some user text items to an APE tag and
 * takes a new snapshot. Nothing can be saved until LoadFile has loaded the tag successfully and
 * the file is not read-only.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AudioGenie;
using TenTec.Windows.iGridLib;

namespace RapidTagger;

/// <summary>
/// The host drives this control through ITagEditor: it calls LoadFile first, reads
/// HasUnsavedChanges and CanSave, calls Save, and reacts to Saved (raised after a successful write)
/// and CloseRequested (raised by OK after saving, or by Close).
/// </summary>
public class TagEditorId3v2 : UserControl, ITagEditor

{
    public string FilePath => TargetPath;
    public bool HasUnsavedChanges => hasUnsavedChanges;
    public event EventHandler? Saved;
    public event EventHandler? CloseRequested;
    public bool ReadOnlyFile { get; private set; }
    /// <summary>
    /// CanSave is false until a LoadFile call has both read the tag and found the file writable. It
    /// enables OK and Apply, sets the text boxes' read-only state and is checked by every grid's
    /// RequestEdit handler.
    /// </summary>
    public bool CanSave => _loaded && !ReadOnlyFile;
    /// <summary>
    /// Returns true without writing anything when nothing is dirty, so a host can call it before
    /// closing.
    /// </summary>
    public bool Save() => SaveChanges();
    

    
    /// <summary>
    /// These handlers set the section flag that SaveChanges checks before walking that grid or the
    /// lyrics. While isLoading is set, neither the section flag nor the dirty flag changes, so
    /// filling the controls during a load is not counted as an edit.
    /// </summary>
    void OnArtistsCommitted(object? s, iGAfterCommitEditEventArgs e) { if (!isLoading) _artistsEdited = true; MarkDirty(s, EventArgs.Empty); }
    void OnTxxxCommitted(object? s, iGAfterCommitEditEventArgs e) { if (!isLoading) _txxxEdited = true; MarkDirty(s, EventArgs.Empty); }
    void OnOtherCommitted(object? s, iGAfterCommitEditEventArgs e) { if (!isLoading) _otherEdited = true; MarkDirty(s, EventArgs.Empty); }
    void OnLyricsChanged(object? s, EventArgs e) { if (!isLoading) _lyricsEdited = true; MarkDirty(s, EventArgs.Empty); }
    
    /// <summary>
    /// pauseAction receives the file path and returns a position. A result of 0 or more is passed
    /// back to resumeAction with the same path in SaveChanges' finally block, so playback resumes
    /// whether or not the save worked.
    /// </summary>
    private System.Func<string, long>? pauseAction;
    private System.Action<string, long>? resumeAction;
    
    private System.Drawing.Color themeBg;
    private System.Drawing.Color themeFg;
    private string themeName = "Dark";
    private bool hasUnsavedChanges = false;
    /// <summary>
    /// One flag per grid or tab. SaveChanges skips a whole section whose flag is false, and the
    /// flags are cleared after each load and each successful save.
    /// </summary>
    private bool _artistsEdited, _txxxEdited, _otherEdited, _lyricsEdited;

    private TabPage? tabPageLyrics;
    private TextBox? txtLyrics;
    private Label? lblLyricsInfo;
    /// <summary>
    /// Frame 0 means no USLT was loaded; otherwise it is the 1-based library index of the lyric
    /// frame the tab edits. The other members hold the language, description and text as they were
    /// read, used to detect a change and to rewrite the frame.
    /// </summary>
    private (short Frame, string Language, string Description, string Text) _loadedLyric;

    /// <summary>
    /// The order matters. InitializeComponent creates the controls that everything else touches.
    /// CreateLyricsTab must add its page before ApplyTheme and HookDirtyEvents, which dereference
    /// txtLyrics and lblLyricsInfo. InitializeGrids defines the column keys that LoadTags and
    /// SaveChanges look up.
    /// </summary>
    public TagEditorId3v2(System.Func<string, long>? pausePlay, System.Action<string, long>? resumePlay, System.Drawing.Color bg, System.Drawing.Color fg, string themeName)
    {
        pauseAction = pausePlay;
        resumeAction = resumePlay;
        themeBg = bg;
        themeFg = fg;
        this.themeName = themeName;
        
        InitializeComponent();
        
        // _albumArts owns its images, so they are disposed together with the control.
        Disposed += (_, _) => DisposeAlbumArts();
        // When there is no picture, the placeholder is painted straight onto the picture box; the
        // Resize handler invalidates so it is redrawn at the new size.
        picAlbumArt.Paint += (s, e) => { if (_noArt && picAlbumArt.Image == null) NoArtPicture.Draw(e.Graphics, picAlbumArt.ClientRectangle); };
        picAlbumArt.Resize += (s, e) => { if (_noArt) picAlbumArt.Invalidate(); };
        
        CreateLyricsTab();

        // The new container takes tabControlFrames's child index. Docking order follows that
        // index, so the container is laid out where the designer's tab control was.
        Panel tabContainer = new Panel { Dock = DockStyle.Fill };
        Controls.Add(tabContainer);
        Controls.SetChildIndex(tabContainer, Controls.GetChildIndex(tabControlFrames)); // between header and bottom
        
        // Only the exact theme name "Dark" selects the darker strip colours; every other name gets
        // the light pair.
        bool dark = (themeName == "Dark");
        FlatTabStrip ts = new FlatTabStrip(tabControlFrames,
            Fluent.Accent,
            dark ? Color.FromArgb(70, 70, 70) : Color.FromArgb(210, 210, 210),
            dark ? Color.FromArgb(150, 150, 150) : Color.FromArgb(110, 110, 110)) { 
            Dock = DockStyle.Top, 
            Height = 28,
            BackColor = themeBg, 
            ForeColor = themeFg 
        };
        
        // FlatTabStrip docks at the top of the container and draws the tabs; the host panel fills
        // the rest and holds the native TabControl.
        Panel host = new Panel { Dock = DockStyle.Fill };
        tabContainer.Controls.Add(host);
        tabContainer.Controls.Add(ts);
        
        FlatTabStrip.HideHeaders(tabControlFrames);
        tabControlFrames.Dock = DockStyle.None;
        host.Controls.Add(tabControlFrames);
        // Moving the control to -4,-6 and making it 8 wider and 10 taller than host pushes its
        // edges past the host panel, which clips them. Anchoring all four sides keeps that
        // overhang as host resizes.
        tabControlFrames.Location = new Point(-4, -6); // Hide native header/tab panel
        tabControlFrames.Size = new Size(host.Width + 8, host.Height + 10);
        tabControlFrames.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom;
        
        InitializeGrids();
        ApplyTheme();
        HookDirtyEvents();
    }

    private string TargetPath = "";
    private readonly Dictionary<string, string> _loadedRoles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private Dictionary<TextBox, string> _originalValues = new Dictionary<TextBox, string>();
    private bool isLoading = true;
    private bool _loaded, _saving;
    private List<Tuple<Image, string>> _albumArts = new List<Tuple<Image, string>>();
    private int _currentArtIndex = 0;
    private bool _noArt = false;

    /// <summary>
    /// isLoading stays set while LoadTags fills the controls, so none of their change events count
    /// as edits. hasUnsavedChanges and the section flags are cleared afterwards.
    /// </summary>
    public void LoadFile(string path)
    {
        TargetPath = path;
        isLoading = true;
        bool loaded = LoadTags();
        isLoading = false;
        hasUnsavedChanges = false;
        bool ro = false;
        // If the file's attributes cannot be read, the file is treated as writable.
        try { ro = new FileInfo(path).IsReadOnly; } catch { }
        ReadOnlyFile = ro;
        _loaded = loaded;
        _artistsEdited = _txxxEdited = _otherEdited = _lyricsEdited = false;
        lblFilename.Text = Path.GetFileName(path);
        // Reading is always allowed - only saving is withheld.
        btnOK.Enabled = CanSave;
        btnApply.Enabled = CanSave;
        // The grids are not in this list; their RequestEdit handlers check CanSave themselves.
        foreach (TextBox tb in new[] { txtTitle, txtArtist, txtAlbum, txtYear, txtTrack, txtGenre, txtComment, txtLyrics })
            tb.ReadOnly = !CanSave;
    }
    
    /// <summary>
    /// The page is inserted just before the Other tab. The text box is added first and the label
    /// second, so the Top-docked label takes its strip and the Fill-docked text box gets the rest.
    /// </summary>
    private void CreateLyricsTab()

    {
        tabPageLyrics = new TabPage { Text = "Lyrics", Padding = new Padding(3), UseVisualStyleBackColor = true };
        lblLyricsInfo = new Label 
        { 
            Dock = DockStyle.Top, 
            AutoSize = false, 
            Height = 20, 
            TextAlign = ContentAlignment.MiddleLeft,
            UseMnemonic = false
        };
        txtLyrics = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            AcceptsReturn = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            Font = new Font("Segoe UI", 9.75F)
        };
        tabPageLyrics.Controls.Add(txtLyrics);
        tabPageLyrics.Controls.Add(lblLyricsInfo);
        tabControlFrames.TabPages.Insert(tabControlFrames.TabPages.IndexOf(tabPageOther), tabPageLyrics);
    }

    /// <summary>
    /// The label shows each frame line it is given, plus a note. With no frames, it tells the user
    /// that typing adds a USLT. With two USLTs or any SYLT, it says only the first USLT is edited.
    /// For example, one USLT and one SYLT give 3 lines and a height of UiZoom.Px(6 + 48). A single
    /// USLT alone gets no note.
    /// </summary>
    private void ShowLyricsInfo(List<string> frames)
    {
        List<string> lines = new(frames);
        if (frames.Count == 0)
        {
            lines.Add("No lyrics in this tag. Type them below to add them (USLT).");
        }
        else if (frames.Count(f => f.StartsWith("USLT")) > 1 || frames.Any(f => f.StartsWith("SYLT")))
        {
            lines.Add("The first USLT is edited here; the other lyrics frames are kept as they are.");
        }
        lblLyricsInfo!.Text = string.Join("\n", lines);
        lblLyricsInfo.Height = UiZoom.Px(6 + 16 * lines.Count);
    }

    private void ApplyTheme()
    {
        BackColor = themeBg;
        ForeColor = themeFg;
        
        // Classic uses the system window colours and Light uses white; any other theme name gets
        // the dark gray 48,48,48 text boxes. The foreground is themeFg except under Classic.
        Color backColor = themeName == "Classic" ? SystemColors.Window : (themeName == "Light" ? Color.White : Color.FromArgb(48, 48, 48));
        Color foreColor = themeName == "Classic" ? SystemColors.WindowText : themeFg;
        
        // Only TextBoxes that are direct children of tlp are recoloured; the lyrics box and the
        // grids are set separately below.
        foreach (Control ctrl in tlp.Controls)
        {
            if (ctrl is TextBox tb)
            {
                tb.BackColor = backColor;
                tb.ForeColor = foreColor;
            }
        }
        EditorChrome.UseDialogButtons(pnlBottom,
            new[] { margin1, margin2 }, new[] { btnApply, btnOK, btnClose });

        tabControlFrames.BackColor = themeBg;
        tabControlFrames.ForeColor = themeFg;
        
        foreach (TabPage tp in tabControlFrames.TabPages)
        {
            tp.BackColor = themeBg;
            tp.ForeColor = themeFg;
        }
        
        txtLyrics!.BackColor = backColor;
        txtLyrics.ForeColor = foreColor;
        lblLyricsInfo!.ForeColor = themeName == "Dark"
            ? Color.FromArgb(0xAA, 0xAA, 0xAA) : Color.FromArgb(0x60, 0x60, 0x60);
        
        var grids = new[] { gridArtists, gridTXXX, gridOther };
        foreach (var g in grids)
        {
            g.BackColor = backColor;
            g.ForeColor = foreColor;
            g.Header.BackColor = themeBg;
            g.Header.ForeColor = themeFg;
        }
    }

    /// <summary>
    /// SaveChanges returns true when nothing was dirty, so OK still closes and Apply still reloads.
    /// Apply re-reads the file so the view shows what the library wrote.
    /// </summary>
    private void btnOK_Click(object? sender, EventArgs e) { if (SaveChanges()) CloseRequested?.Invoke(this, EventArgs.Empty); }
    private void btnApply_Click(object? sender, EventArgs e) { if (SaveChanges()) LoadFile(TargetPath); }
    private void btnClose_Click(object? sender, EventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

    private void MarkDirty(object? sender, EventArgs e)
    {
        if (!isLoading) hasUnsavedChanges = true;
    }

    /// <summary>
    /// Text boxes count any text change. The grids count only committed cell edits, and those also
    /// set their own section flag.
    /// </summary>
    private void HookDirtyEvents()
    {
        txtTitle.TextChanged += MarkDirty;
        txtArtist.TextChanged += MarkDirty;
        txtAlbum.TextChanged += MarkDirty;
        txtYear.TextChanged += MarkDirty;
        txtTrack.TextChanged += MarkDirty;
        txtGenre.TextChanged += MarkDirty;
        txtComment.TextChanged += MarkDirty;
        
        gridArtists.AfterCommitEdit += OnArtistsCommitted;
        gridTXXX.AfterCommitEdit += OnTxxxCommitted;
        gridOther.AfterCommitEdit += OnOtherCommitted;
        txtLyrics!.TextChanged += OnLyricsChanged;
    }

    /// <summary>
    /// Every field is cleared first, so a failed read leaves empty controls rather than the
    /// previous file's values. Reads happen inside AudioGenieGate.Sync because the static getters
    /// return data for whatever file the last AUDIOAnalyzeFile call loaded. Any exception shows a
    /// message and returns false; the snapshot at the end is taken either way.
    /// </summary>
    private bool LoadTags()
    {
        txtTitle.Text = ""; txtArtist.Text = ""; txtAlbum.Text = ""; txtYear.Text = "";
        txtTrack.Text = ""; txtGenre.Text = ""; txtComment.Text = "";
        
        gridArtists.Rows.Clear();
        gridTXXX.Rows.Clear();
        gridOther.Rows.Clear();
        txtLyrics!.Text = "";
        _loadedLyric = (0, "", "", "");
        lblLyricsInfo!.Text = "";
        
        DisposeAlbumArts();
        _currentArtIndex = 0;
        UpdateArtCarousel();

        bool success = false;
        try
        {
            if (!frmExplore.FileReadableWithin(TargetPath, 3000))
                throw new IOException(Path.GetFileName(TargetPath)
                    + " could not be reached (is the network share offline?)");

            lock (AudioGenieGate.Sync)
            {
                // A result of 0 or below is treated as a failed read.
                short res = AudioGenie.AudioGenie4.AUDIOAnalyzeFile(TargetPath);
                if (res <= 0) throw new IOException(
                    Path.GetFileName(TargetPath) + " could not be read: "
                    + AudioGenieGate.LastError());

                txtTitle.Text = AudioGenie.AudioGenie4.ID3V2Title ?? "";
                txtArtist.Text = AudioGenie.AudioGenie4.ID3V2Artist ?? "";
                txtAlbum.Text = AudioGenie.AudioGenie4.ID3V2Album ?? "";
                
                string version = AudioGenie.AudioGenie4.ID3V2GetVersion() ?? "";
                string year = AudioGenie.AudioGenie4.ID3V2Year ?? "";
                // With no year frame, a tag whose version string looks like 2.4 falls back to the
                // recording time. For example, version "4" with an empty year takes
                // ID3V2RecordingTime.
                if (string.IsNullOrEmpty(year))
                {
                    if (version.Contains("2.4") || version.StartsWith("4") || version.Contains("v2.4"))
                        year = AudioGenie.AudioGenie4.ID3V2RecordingTime ?? "";
                }
                txtYear.Text = year;
                
                txtTrack.Text = AudioGenie.AudioGenie4.ID3V2Track ?? "";
                txtGenre.Text = AudioGenie.AudioGenie4.ID3V2Genre ?? "";
                // An index of 0 or below means there is no main comment, and the box stays empty.
                short commentIdx = AudioGenieGate.MainCommentIndex();
                txtComment.Text = commentIdx > 0 ? (AudioGenie.AudioGenie4.ID3V2GetComment(commentIdx) ?? "") : "";

                gridArtists.Rows.Clear();
                _loadedRoles.Clear();
                // Every role is recorded in _loadedRoles, empty ones included, so SaveChanges can
                // compare against it. Only non-empty roles get a grid row, so a role with no frame
                // has no row to edit.
                Action<string, string> checkAndAddArtist = (string role, string val) =>
                {
                    _loadedRoles[role] = val;
                    if (!string.IsNullOrEmpty(val))
                    {
                        var row = gridArtists.Rows.Add();
                        row.Cells["Role"].Value = role;
                        row.Cells["ArtistName"].Value = val;
                    }
                };

                checkAndAddArtist("Album Artist", AudioGenie.AudioGenie4.ID3V2GetTextFrame(AudioGenie.ID3V2FRAMES.ID3F_TPE2) ?? "");
                checkAndAddArtist("Composer", AudioGenie.AudioGenie4.ID3V2GetTextFrame(AudioGenie.ID3V2FRAMES.ID3F_TCOM) ?? "");
                checkAndAddArtist("Conductor", AudioGenie.AudioGenie4.ID3V2GetTextFrame(AudioGenie.ID3V2FRAMES.ID3F_TPE3) ?? "");
                checkAndAddArtist("Remixer", AudioGenie.AudioGenie4.ID3V2GetTextFrame(AudioGenie.ID3V2FRAMES.ID3F_TPE4) ?? "");
                checkAndAddArtist("Original Artist", AudioGenie.AudioGenie4.ID3V2GetTextFrame(AudioGenie.ID3V2FRAMES.ID3F_TOPE) ?? "");

                DisposeAlbumArts();
                // A corrupt picture frame can make the library throw while
                // reading it. One bad picture must not abandon the carousel,
                // the grids and the comment.
                int apicCount = AudioGenie.AudioGenie4.ID3V2GetFrameCount(AudioGenie.ID3V2FRAMES.ID3F_APIC);
                // Library frame indexes run from 1 to the frame count.
                for (short i = 1; i <= apicCount; i++)
                {
                    byte[]? pic;
                    // Only these three exception types skip a picture; any other exception reaches
                    // the outer catch and fails the whole load.
                    try { pic = AudioGenie.AudioGenie4.ID3V2GetPictureArray(i); }
                    catch (Exception ex) when (ex is OverflowException or OutOfMemoryException or ArgumentException)
                    { continue; }
                    if (pic == null || pic.Length == 0) continue; // File might not have album art
                    try
                    {
                        Image? img = null;
                        using (MemoryStream ms = new MemoryStream(pic))
                        using (Image original = Image.FromStream(ms))
                        {
                            // The result of Thumbnail, bounded to 800 by 800, is what is kept; the
                            // decoded original and its stream are disposed when the using blocks
                            // end.
                            img = ImageHelper.Thumbnail(original, new Size(800, 800));
                        }
                        short ptype = AudioGenie.AudioGenie4.ID3V2GetPictureType(i);
                        string desc = AudioGenie.AudioGenie4.ID3V2GetPictureDescription(i) ?? "";
                        // A picture type outside PictureTypeText's range shows as "Other". A type
                        // name T with description "scan" becomes "T [scan]"; with no description
                        // it is just T.
                        string typeName = ptype >= 0 && ptype < AudioGenie.AudioGenie4.PictureTypeText.Length ? AudioGenie.AudioGenie4.PictureTypeText[ptype] : "Other";
                        string infoText = string.IsNullOrEmpty(desc) ? typeName : $"{typeName} [{desc}]";
                        _albumArts.Add(Tuple.Create(img, infoText));
                    }
                    catch { } // Best effort: a picture that wouldn't decode is skipped
                }
                
                _currentArtIndex = 0;
                UpdateArtCarousel();
                
                // picThumb shows the same Image object that _albumArts holds, which is why
                // DisposeAlbumArts detaches it before disposing.
                if (_albumArts.Count > 0) picThumb.Image = _albumArts[0].Item1;
                else picThumb.Image = null;

                // USER TEXT
                gridTXXX.Rows.Clear();
                    int txxxCount = AudioGenie.AudioGenie4.ID3V2GetFrameCount(AudioGenie.ID3V2FRAMES.ID3F_TXXX);
                    for (short i = 1; i <= txxxCount; i++)
                    {
                        string desc = AudioGenie.AudioGenie4.ID3V2GetUserTextDescription(i) ?? "";
                        string val = AudioGenie.AudioGenie4.ID3V2GetUserText(i) ?? "";
                        var row = gridTXXX.Rows.Add();
                        row.Cells["Description"].Value = desc;
                        // The loaded pair is kept so the save can tell
                        // what the user changed.
                        row.Tag = (desc, val);
                        // A value whose description contains "fingerprint" is shown only by its
                        // length, so a 1200-character value shows "[1200 chars]". The real value
                        // stays in row.Tag.
                        row.Cells["Value"].Value = desc.IndexOf("fingerprint", StringComparison.OrdinalIgnoreCase) >= 0 ? $"[{val.Length} chars]" : val;
                    }

                // OTHER FRAMES
                gridOther.Rows.Clear();

                // For PRIV and UFID frames, only the owner and the data length are shown; the
                // bytes read into the 65536-byte buffer are not kept, and a negative length shows
                // as 0.
                int privCount = AudioGenie.AudioGenie4.ID3V2GetFrameCount(AudioGenie.ID3V2FRAMES.ID3F_PRIV);
                for (short i = 1; i <= privCount; i++)
                {
                    string owner = AudioGenie.AudioGenie4.ID3V2GetPrivateFrameURL(i) ?? "";
                    byte[] buffer = new byte[65536];
                    int len = AudioGenie.AudioGenie4.ID3V2GetPrivateFrameData(buffer, 65536, i);
                    if (len < 0) len = 0;
                    var row = gridOther.Rows.Add();
                    row.Cells["Frame"].Value = "PRIV";
                    row.Cells["Value"].Value = $"({owner}) [Data - {len} bytes]";
                }

                int ufidCount = AudioGenie.AudioGenie4.ID3V2GetFrameCount(AudioGenie.ID3V2FRAMES.ID3F_UFID);
                for (short i = 1; i <= ufidCount; i++)
                {
                    string owner = AudioGenie.AudioGenie4.ID3V2GetUniqueFileIdentifierOwner(i) ?? "";
                    byte[] buffer = new byte[65536];
                    int len = AudioGenie.AudioGenie4.ID3V2GetUniqueFileIdentifierData(buffer, 65536, i);
                    if (len < 0) len = 0;
                    var row = gridOther.Rows.Add();
                    row.Cells["Frame"].Value = "UFID";
                    row.Cells["Value"].Value = $"({owner}) [Data - {len} bytes]";
                }

                int wxxxCount = AudioGenie.AudioGenie4.ID3V2GetFrameCount(AudioGenie.ID3V2FRAMES.ID3F_WXXX);
                for (short i = 1; i <= wxxxCount; i++)
                {
                    string desc = AudioGenie.AudioGenie4.ID3V2GetUserURLDescription(i) ?? "";
                    string url = AudioGenie.AudioGenie4.ID3V2GetUserURL(i) ?? "";
                    var row = gridOther.Rows.Add();
                    // The WXXX description goes into the Frame cell, so the Value cell holds only
                    // the URL.
                    row.Cells["Frame"].Value = $"WXXX ({desc})";
                    row.Cells["Value"].Value = url;
                }

                string bpm = AudioGenie.AudioGenie4.ID3V2BeatsPerMinute;
                // A TBPM row exists only when the tag has a BPM value.
                if (!string.IsNullOrEmpty(bpm))
                {
                    var row = gridOther.Rows.Add();
                    row.Cells["Frame"].Value = "TBPM";
                    row.Cells["Value"].Value = bpm;
                }

                // LYRICS - the first USLT frame; the tab only edits one.
                if (AudioGenie.AudioGenie4.ID3V2GetFrameCount(AudioGenie.ID3V2FRAMES.ID3F_USLT) > 0)
                {
                    // Frame index 1 is recorded so SaveChanges knows which USLT to delete when the
                    // lyrics change.
                    _loadedLyric = (1,
                        AudioGenie.AudioGenie4.ID3V2GetLyricLanguage(1) ?? "",
                        AudioGenie.AudioGenie4.ID3V2GetLyricDescription(1) ?? "",
                        AudioGenie.AudioGenie4.ID3V2GetLyric(1) ?? "");
                    txtLyrics!.Text = NormalizeBreaks(_loadedLyric.Text);
                }
                ShowLyricsInfo(LyricsFrames.Describe(TargetPath));

            }
            success = true;
        }
        catch (Exception ex)
        {
            frmFancyMessage.Show("Error loading tags: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        // The snapshot holds whatever the boxes show, so a failed load snapshots empty fields.
        _originalValues[txtTitle] = txtTitle.Text;
        _originalValues[txtArtist] = txtArtist.Text;
        _originalValues[txtAlbum] = txtAlbum.Text;
        _originalValues[txtYear] = txtYear.Text;
        _originalValues[txtTrack] = txtTrack.Text;
        _originalValues[txtGenre] = txtGenre.Text;
        _originalValues[txtComment] = txtComment.Text;

        return success;
    }

    /// <summary>
    /// The role names must match the ones LoadTags uses (compared case-insensitively on save); a
    /// grid row whose role matches none of them is never written.
    /// </summary>
    private static readonly (string Role, AudioGenie.ID3V2FRAMES Frame)[] ArtistRoleFrames = new[]
    {
        ("Album Artist", AudioGenie.ID3V2FRAMES.ID3F_TPE2),
        ("Composer", AudioGenie.ID3V2FRAMES.ID3F_TCOM),
        ("Conductor", AudioGenie.ID3V2FRAMES.ID3F_TPE3),
        ("Remixer", AudioGenie.ID3V2FRAMES.ID3F_TPE4),
        ("Original Artist", AudioGenie.ID3V2FRAMES.ID3F_TOPE)
    };

    /// <summary>
    /// Returns true without writing when nothing is dirty, and false when a save is already running
    /// or CanSave is false. The file is re-analyzed before anything is written, so the edits apply
    /// to the file's current tag. A validation failure or write error throws to the catch below.
    /// The message is shown, false is returned and the dirty and section flags stay set, so the
    /// user can correct the input and save again.
    /// </summary>
    private bool SaveChanges()
    {
        if (!hasUnsavedChanges) return true;
        if (_saving || !CanSave) return false;
        // The path is taken once, so the reachability check, analyze, write, APE sync and resume
        // all use the same file.
        string saved = TargetPath;
        _saving = true;
        long pausePosition = -1;
        var apeUpdates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? sharedApeWarning = null;
        (short Frame, string Language, string Description, string Text)? pendingLyric = null;
        try
        {
            if (!frmExplore.FileReadableWithin(saved, 3000))
                throw new IOException(Path.GetFileName(saved)
                    + " could not be reached (is the network share offline?)");
            // Playback is paused before the lock is taken and resumed in finally, after the lock
            // is released.
            if (pauseAction != null) pausePosition = pauseAction(saved);


        // Everything below edits the library's in-memory tag until the
        // save call lands, and every open editor shares that tag.
        // One at a time.
        lock (AudioGenieGate.Sync)
        {
        short res = AudioGenie.AudioGenie4.AUDIOAnalyzeFile(saved);
        if (res <= 0)
            throw new IOException(Path.GetFileName(saved)
                + " could not be read: " + AudioGenieGate.LastError());

        if (!AudioGenie.AudioGenie4.ID3V2Exists())
        {
            // A new tag gets v2.4 only when the settings ask for it,
            // v2.3 otherwise.
            AudioGenie.AudioGenie4.ID3V2SetFormatAndEncoding(
                (short)(SettingsManager.Current.ID3v2CreationVersion == 4 ? 4 : 3), 1);
        }

        // Automatic space and sign trimming
        if (SettingsManager.Current.AutoTrimStrings)
        {
            // Only fields whose text differs from the snapshot are trimmed. Year and track are
            // left out here because they are trimmed before validation below.
            foreach (var tb in new[] { txtTitle, txtArtist, txtAlbum, txtGenre, txtComment })
            {
                if (tb.Text != _originalValues[tb])
                {
                    tb.Text = SettingsManager.ProcessTrim(tb.Text);
                }
            }
        }

        // A field equal to its snapshot is not written at all.
        if (txtTitle.Text != _originalValues[txtTitle]) AudioGenie.AudioGenie4.ID3V2Title = txtTitle.Text;
        if (txtArtist.Text != _originalValues[txtArtist]) AudioGenie.AudioGenie4.ID3V2Artist = txtArtist.Text;
        if (txtAlbum.Text != _originalValues[txtAlbum]) AudioGenie.AudioGenie4.ID3V2Album = txtAlbum.Text;
        
        if (txtYear.Text != _originalValues[txtYear])
        {
            // Examples: "2001-05-03" under v2.3 writes year "2001" and date "0305" (day then month
            // from positions 8 and 5). "2001-05" writes "2001" and an empty date. Under v2.4 the
            // whole string goes to the recording time. An empty entry passes the check and clears
            // the field.
            string yearVal = txtYear.Text.Trim();
            bool isV24 = AudioGenieGate.SavesAsV24();
            
            // The ID3 year is "YYYY-MM-DD", "YYYY-MM" or "YYYY"; "/" is not the
            // separator. An invalid date is rejected outright.
            if (yearVal.Length > 0 && !Regex.IsMatch(yearVal, @"^[0-9]{4}(-[0-9]{2}(-[0-9]{2})?)?$"))
            {
                throw new IOException("The year \"" + yearVal + "\" isn't valid. Use a year like 2001, or a date like 2001-05-03.");
            }

            if (isV24) AudioGenie.AudioGenie4.ID3V2RecordingTime = yearVal;
            else
            {
                AudioGenie.AudioGenie4.ID3V2Year = (yearVal.Length > 4 ? yearVal.Substring(0, 4) : yearVal);
                AudioGenie.AudioGenie4.ID3V2Date = yearVal.Length == 10 ? yearVal.Substring(8, 2) + yearVal.Substring(5, 2) : "";
            }
        }
        
        if (txtTrack.Text != _originalValues[txtTrack])
        {
            // "3" or "3/12", nothing else.
            string trackVal = txtTrack.Text.Trim();
            // "3" and "3/12" pass; "3 of 12" or "A1" throw before anything is saved to the file.
            // An empty entry clears the track.
            if (trackVal.Length > 0 && !Regex.IsMatch(trackVal, @"^[0-9]+(/[0-9]+)?$"))
                throw new IOException("The track \"" + trackVal + "\" isn't valid. Use a number like 3, or 3/12.");
            AudioGenie.AudioGenie4.ID3V2Track = trackVal;
        }
        if (txtGenre.Text != _originalValues[txtGenre]) AudioGenie.AudioGenie4.ID3V2Genre = txtGenre.Text;
        if (txtComment.Text != _originalValues[txtComment])
            AudioGenieGate.SetMainComment(txtComment.Text);

        // For each role, the first row whose role matches case-insensitively is used. If its value
        // equals the loaded one, the loop stops without trimming. Otherwise the value may be
        // trimmed and written back to the cell. It is written to the tag only if it still differs,
        // so "  Bach " trimmed back to a loaded "Bach" writes nothing. A role with no row leaves
        // currentVal null, and its frame is left as it is.
        if (_artistsEdited)
        {
            foreach (var def in ArtistRoleFrames)
            {
                string role = def.Role;
                AudioGenie.ID3V2FRAMES frameDef = def.Frame;
                string? currentVal = null;
                for (int i = 0; i < gridArtists.Rows.Count; i++)
                {
                    var row = gridArtists.Rows[i];
                    if (string.Equals(row.Cells["Role"].Value?.ToString(), role, StringComparison.OrdinalIgnoreCase))
                    {
                        currentVal = row.Cells["ArtistName"].Value?.ToString() ?? "";
                        if (currentVal == (_loadedRoles.TryGetValue(role, out var ol) ? ol : "")) break;
                        if (SettingsManager.Current.AutoTrimStrings)
                        {
                            currentVal = SettingsManager.ProcessTrim(currentVal);
                            row.Cells["ArtistName"].Value = currentVal;
                        }
                        break;
                    }
                }
                string oldVal = _loadedRoles.TryGetValue(role, out var o) ? o : "";
                if (currentVal != null && currentVal != oldVal)
                    AudioGenie.AudioGenie4.ID3V2SetTextFrame(frameDef, currentVal);
            }
        }

        // USER TEXT. A changed row whose description another frame shares
        // cannot be told apart from that frame, so such an edit is refused;
        // Tag Surgery is where those frames get taken apart.
        if (_txxxEdited)
        {
            // The descriptions of all loaded rows, collected up front so each edited row can be
            // checked against every other frame.
            List<string> origDescs = new();
            for (int i = 0; i < gridTXXX.Rows.Count; i++)
                if (gridTXXX.Rows[i].Tag is ValueTuple<string, string> o)
                    origDescs.Add(o.Item1);

            for (int i = 0; i < gridTXXX.Rows.Count; i++)
            {
                var r = gridTXXX.Rows[i];
                if (r.Tag is not ValueTuple<string, string> loaded) continue; // added in this open
                string desc = r.Cells["Description"].Value?.ToString() ?? "";
                string val = r.Cells["Value"].Value?.ToString() ?? "";
                // A fingerprint frame is shown as "[N chars]"; its value
                // is the one that was loaded.
                if (loaded.Item1.IndexOf("fingerprint", StringComparison.OrdinalIgnoreCase) >= 0) val = loaded.Item2;
                if (desc == loaded.Item1 && val == loaded.Item2) continue;
                // A row owns the file's frames in full when its description
                // is unique or unchanged; anything else touches frames the
                // grid knows nothing about, and the edit is refused.
                int othersWithDesc = origDescs.Count(d => d.Equals(desc, StringComparison.OrdinalIgnoreCase))
                             - (desc.Equals(loaded.Item1, StringComparison.OrdinalIgnoreCase) ? 1 : 0);
                if (othersWithDesc > 0 && (desc.Length > 0 || val.Length > 0))
                    throw new IOException(desc.Length > 0
                        ? "Another user text frame already has the description \"" + desc + "\". Use a different description, or edit these frames in Tag Surgery."
                        : "Another user text frame has no description either. Give this one a description, or edit these frames in Tag Surgery.");
                // A renamed or emptied row is also refused when its old description belonged to
                // more than one loaded row.
                bool renamedOrRemoved = !desc.Equals(loaded.Item1, StringComparison.OrdinalIgnoreCase)
                                        || (desc.Length == 0 && val.Length == 0);
                if (renamedOrRemoved && origDescs.Count(d => d.Equals(loaded.Item1, StringComparison.OrdinalIgnoreCase)) > 1)
                    throw new IOException("More than one user text frame has the description \"" + loaded.Item1 + "\". Edit these frames in Tag Surgery.");
            }

        // This second pass runs only after the first pass has checked every edited row, so a
        // refused row throws before any user text in the library's tag has been changed.
        for (int i = 0; i < gridTXXX.Rows.Count; i++)
        {
            var r = gridTXXX.Rows[i];
            if (!(r.Tag is ValueTuple<string, string> loaded)) continue; // added in this open
            string desc = r.Cells["Description"].Value?.ToString() ?? "";
            string val = r.Cells["Value"].Value?.ToString() ?? "";
            // A fingerprint frame is shown as "[N chars]"; its value
            // is the one that was loaded.
            if (loaded.Item1.IndexOf("fingerprint", StringComparison.OrdinalIgnoreCase) >= 0) val = loaded.Item2;
            if (desc == loaded.Item1 && val == loaded.Item2) continue;
            // A row with only whitespace as description and no value is a removal; nothing new is
            // written.
            bool remove = string.IsNullOrWhiteSpace(desc) && string.IsNullOrEmpty(val);
            // A removal or a changed description removes the frame under the old one.
            if (remove || !desc.Equals(loaded.Item1, StringComparison.OrdinalIgnoreCase))
            {
                AudioGenieGate.SetUserText(loaded.Item1, null);
                // User text items that the APE tag also holds are queued in apeUpdates: an empty
                // string removes the item there, and a value replaces it. The sync itself runs
                // only after the file is saved.
                if (AudioFingerprintWorkflow.ApeCopiedIds.Contains(loaded.Item1))
                    apeUpdates[loaded.Item1] = "";
            }
            if (!remove)
                AudioGenieGate.SetUserText(desc, val);
            // For a removal the old description is the APE key; otherwise it is the new one.
            // Renaming "X" to "Y" therefore queues "" for X and the value for Y, when each is in
            // ApeCopiedIds.
            string apeKey = remove ? loaded.Item1 : desc;
            if (AudioFingerprintWorkflow.ApeCopiedIds.Contains(apeKey))
                apeUpdates[apeKey] = remove ? "" : val;
        }
        }

        // Each TBPM row writes the BPM, so with several rows the last one wins. With no TBPM row
        // left, the BPM is cleared.
        if (_otherEdited)
        {
            bool tbpmFound = false;
            for (int i = 0; i < gridOther.Rows.Count; i++)
            {
                var r = gridOther.Rows[i];
                string frm = r.Cells["Frame"].Value?.ToString() ?? "";
                if (frm == "TBPM")
                {
                    tbpmFound = true;
                    AudioGenie.AudioGenie4.ID3V2BeatsPerMinute = r.Cells["Value"].Value?.ToString() ?? "";
                }
            }
            if (!tbpmFound) AudioGenie.AudioGenie4.ID3V2BeatsPerMinute = "";
        }

        // LYRICS (USLT). The edited first frame is deleted; new text is
        // always appended as a fresh frame.
        if (_lyricsEdited && NormalizeBreaks(txtLyrics!.Text) != NormalizeBreaks(_loadedLyric.Text))
        {
            // The lyric is written with "\n" line breaks.
            string text = txtLyrics.Text.Replace("\r\n", "\n");
            // The language is reused only when it is a three-character code; anything else,
            // including a new lyric, becomes "eng". The edited frame is then deleted and re-added
            // with that language.
            string language = _loadedLyric.Language.Trim().Length == 3 ? _loadedLyric.Language.Trim() : "eng";
            if (_loadedLyric.Frame > 0)
            {
                // The loaded frame is deleted whenever its text changes; any non-empty new
                // text is then added as a fresh frame.
                AudioGenie.AudioGenie4.ID3V2DeleteSelectedFrame(AudioGenie.ID3V2FRAMES.ID3F_USLT, _loadedLyric.Frame);
            }
            // Text that is empty or only whitespace adds no new frame, so the loaded frame is
            // simply deleted.
            if (text.Trim().Length > 0)
                AudioGenie.AudioGenie4.ID3V2AddLyric(language, _loadedLyric.Description, text);
            // The first USLT's position can move with the edit; it is taken
            // over only once the file is saved.
            pendingLyric = (FindLyricFrame(language, _loadedLyric.Description, text),
                            language, _loadedLyric.Description, text);
        }

                // If the file write fails, the exception skips the APE sync and everything after
                // it, so the edit stays unsaved.
                if (!AudioGenieGate.Succeeded(AudioGenie.AudioGenie4.ID3V2SaveChangesToFile(saved)))
                    throw new IOException("saving " + Path.GetFileName(saved) + " failed: "
                        + AudioGenieGate.LastError());

                // User text items the APE tag mirrors are synced there too.
                if (apeUpdates.Count > 0)
                    sharedApeWarning = AudioFingerprintWorkflow.SyncApeIds(saved, apeUpdates);
        }

            if (sharedApeWarning != null)
            {
                frmFancyMessage.Show("The tag was saved, but the APE copy of the dance "
                                     + "keys and song ID was not changed: " + sharedApeWarning,
                                     "APE Tag Not Changed",
                                     icon: MessageBoxIcon.Warning);
            }

        // Reset original values
        hasUnsavedChanges = false;
        _lyricsEdited = _otherEdited = _txxxEdited = _artistsEdited = false;
        // The lyric record is replaced only now, after the file write, so a failed save keeps the
        // frame index from the last successful load or save.
        if (pendingLyric.HasValue) _loadedLyric = pendingLyric.Value;
        _originalValues[txtTitle] = txtTitle.Text;
        _originalValues[txtArtist] = txtArtist.Text;
        _originalValues[txtAlbum] = txtAlbum.Text;
        _originalValues[txtYear] = txtYear.Text;
        _originalValues[txtTrack] = txtTrack.Text;
        _originalValues[txtGenre] = txtGenre.Text;
        _originalValues[txtComment] = txtComment.Text;

        // Refreshing _loadedRoles from the grid makes the next save compare against what was just
        // written.
        for (int i = 0; i < gridArtists.Rows.Count; i++)
        {
            var rowkey = gridArtists.Rows[i].Cells["Role"].Value?.ToString() ?? "";
            if (rowkey.Length > 0)
            {
                _loadedRoles[rowkey] = gridArtists.Rows[i].Cells["ArtistName"].Value?.ToString() ?? "";
            }
        }
        // Each row's Tag becomes its current description and value, so the next save sees no
        // change. Fingerprint rows keep their loaded value because their cell shows only "[N
        // chars]".
        for (int i = 0; i < gridTXXX.Rows.Count; i++)
        {
            var r = gridTXXX.Rows[i];
            if (r.Tag is ValueTuple<string, string> old)
            {
                string d = r.Cells["Description"].Value?.ToString() ?? "";
                string v = old.Item1.IndexOf("fingerprint", StringComparison.OrdinalIgnoreCase) >= 0 ? old.Item2 : (r.Cells["Value"].Value?.ToString() ?? "");
                r.Tag = (d, v);
            }
        }
        // Only after everything above has succeeded: an exception in
        // the file update abandons this point and the next save still
        // sees the edit as unsaved
        Saved?.Invoke(this, EventArgs.Empty);
        return true;
        }
        catch (Exception ex)
        {
            frmFancyMessage.Show("Error saving tags: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        finally
        {
            // _saving is cleared even after a failure, so another save can start.
            _saving = false;
            if (pausePosition >= 0 && resumeAction != null)
                resumeAction(saved, pausePosition);


        }
    }

    /// <summary>
    /// Converts every line break to "\r\n": "a\rb\nc" becomes "a\r\nb\r\nc". The text box and the
    /// comparisons all use this form.
    /// </summary>
    private static string NormalizeBreaks(string text)
    {
        return text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
    }

    /// <summary>
    /// Searches from the last USLT backwards because AddLyric appends, so the new frame is found
    /// first even if an older one is identical. A frame matches when its trimmed language, its
    /// exact description and its normalized text all match.
    /// </summary>
    private static short FindLyricFrame(string language, string description, string text)
    {
        string expected = NormalizeBreaks(text);
        for (short frame = AudioGenie.AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_USLT); frame >= 1; frame--)
        {
            if ((AudioGenie.AudioGenie4.ID3V2GetLyricLanguage(frame) ?? "").Trim() != language) continue;
            if ((AudioGenie.AudioGenie4.ID3V2GetLyricDescription(frame) ?? "") != description) continue;
            if (NormalizeBreaks(AudioGenie.AudioGenie4.ID3V2GetLyric(frame) ?? "") == expected) return frame;
        }
        return 0; // 0 is not valid DLL frame index
    }

    /// <summary>
    /// Both picture boxes are detached before the images are disposed, so neither one tries to
    /// paint a disposed image. _noArt is cleared; UpdateArtCarousel sets it again when the list
    /// stays empty.
    /// </summary>
    private void DisposeAlbumArts()
    {
        picThumb.Image = null;
        picAlbumArt.Image = null;
        _noArt = false;
        foreach (var art in _albumArts) art.Item1.Dispose();
        _albumArts.Clear();
    }
    
    /// <summary>
    /// With no pictures, the placeholder is shown and the arrows are hidden. With pictures, the
    /// current one is shown, and the arrows appear only when there are two or more. The label reads
    /// like "T (2 of 3)".
    /// </summary>
    private void UpdateArtCarousel()
    {
        if (_albumArts.Count == 0)
        {
            picAlbumArt.Image = null;
            pnlArtControls.Visible = false;
            _noArt = true;
            picAlbumArt.Invalidate();
        }
        else
        {
            _noArt = false;
            pnlArtControls.Visible = _albumArts.Count > 1;
            var artItem = _albumArts[_currentArtIndex];
            picAlbumArt.Image = artItem.Item1;
            lblArtInfo.Text = $"{artItem.Item2} ({_currentArtIndex + 1} of {_albumArts.Count})";
        }
    }
    
    /// <summary>
    /// Both arrows wrap around: Prev from the first picture goes to the last, and Next from the
    /// last goes to the first.
    /// </summary>
    private void btnPrevArt_Click(object? sender, EventArgs e)
    {
        if (_albumArts.Count == 0) return;
        _currentArtIndex--;
        if (_currentArtIndex < 0) _currentArtIndex = _albumArts.Count - 1;
        UpdateArtCarousel();
    }
    
    private void btnNextArt_Click(object? sender, EventArgs e)
    {
        if (_albumArts.Count == 0) return;
        _currentArtIndex++;
        if (_currentArtIndex >= _albumArts.Count) _currentArtIndex = 0;
        UpdateArtCarousel();
    }

    /// <summary>
    /// Column keys set here ("Role", "ArtistName", "Description", "Value", "Frame") are the names
    /// LoadTags and SaveChanges use for their cells.
    /// </summary>
    private void InitializeGrids()
    {
        gridArtists.Cols.Add("Role", "Role");
        gridArtists.Cols.Add("ArtistName", "Name").Width = 250;
        gridArtists.RowMode = true; gridArtists.DefaultRow.Height = 22;

        gridTXXX.Cols.Add("Description", "Description");
        gridTXXX.Cols.Add("Value", "Value").Width = 250;
        gridTXXX.RowMode = true;
        gridTXXX.DefaultRow.Height = 22;
        if (gridTXXX.Parent != null) gridTXXX.Parent.Padding = new Padding(2);

        gridOther.Cols.Add("Frame", "Frame");
        gridOther.Cols.Add("Value", "Value");
        gridOther.Cols["Frame"].Width = 80;
        gridOther.Cols["Value"].Width = 310;
        gridOther.DefaultRow.Height = 22;
        if (gridOther.Parent != null) gridOther.Parent.Padding = new Padding(2);

        GridExtensions.ApplyGlobalSelectionStyle(gridArtists);
        GridExtensions.ApplyGlobalSelectionStyle(gridTXXX);
        GridExtensions.ApplyGlobalSelectionStyle(gridOther);

        gridArtists.RequestEdit += (s, e) =>
        {
            // Only the Name column of an artist row can be edited; roles are fixed.
            if (!CanSave || gridArtists.Cols[e.ColIndex].Key == "Role") { e.DoDefault = false; }
        };
        gridTXXX.RequestEdit += (s, e) =>
        {
            if (!CanSave) { e.DoDefault = false; return; }
            string desc = gridTXXX.Cells[e.RowIndex, "Description"].Value as string ?? "";
            // Rows whose description mentions a fingerprint or an AcoustID cannot be edited, so
            // their values are never typed over.
            if (desc.IndexOf("fingerprint", StringComparison.OrdinalIgnoreCase) >= 0 || desc.IndexOf("acoustid", StringComparison.OrdinalIgnoreCase) >= 0) e.DoDefault = false;
        };
        gridOther.RequestEdit += (s, e) =>
        {
            // In the Other grid only the Value cell of a TBPM row is editable; PRIV, UFID and WXXX
            // rows are display only.
            if (!CanSave || gridOther.Cols[e.ColIndex].Key != "Value") { e.DoDefault = false; return; }
            string frm = gridOther.Cells[e.RowIndex, "Frame"].Value as string ?? "";
            if (frm != "TBPM") { e.DoDefault = false; return; }
            if (new[]{ "PRIV", "POPM", "UFID" }.Contains(frm.ToUpperInvariant())) { e.DoDefault = false; return; }
            string val = gridOther.Cells[e.RowIndex, "Value"].Value as string ?? "";
            if (val.StartsWith("[") && val.EndsWith(" bytes]")) e.DoDefault = false;
        };
    }

    /// <summary>
    /// Album art images are disposed through the Disposed handler set up in the constructor, not
    /// here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    #region Component Designer generated code

    private System.ComponentModel.IContainer? components;
    private Panel pnlHeader;
    private PictureBox picThumb;
    private Label lblFilename;
    /// <summary>
    /// ApplyTheme recolours only the TextBoxes that sit directly in this table.
    /// </summary>
    private TableLayoutPanel tlp;
    private Label lblTitle;
    private TextBox txtTitle;
    private Label lblArtist;
    private TextBox txtArtist;
    private Label lblAlbum;
    private TextBox txtAlbum;
    private Label lblYear;
    private TextBox txtYear;
    private Label lblTrack;
    private TextBox txtTrack;
    private Label lblGenre;
    private TextBox txtGenre;
    private Label lblComment;
    private TextBox txtComment;
    /// <summary>
    /// The constructor moves this control into a host panel and hides its native headers behind a
    /// FlatTabStrip.
    /// </summary>
    private TabControl tabControlFrames;
    private TabPage tabPageArtists;
    private iGrid gridArtists;
    private TabPage tabPageAlbumArt;
    /// <summary>
    /// Shows the current carousel image or, when _noArt is set and no image is assigned, the
    /// painted placeholder.
    /// </summary>
    private PictureBox picAlbumArt;
    /// <summary>
    /// Visible only when there are two or more pictures to step through.
    /// </summary>
    private Panel pnlArtControls;
    private Button btnPrevArt;
    private Button btnNextArt;
    private Label lblArtInfo;
    private TabPage tabPageTXXX;
    private iGrid gridTXXX;
    private TabPage tabPageOther;
    private iGrid gridOther;
    private Panel pnlBottom;
    private Button btnApply;
    private Panel margin1;
    private Button btnOK;
    private Panel margin2;
    private Button btnClose;

    /// <summary>
    /// The Controls.Add order at the end of this method sets the docking order. The constructor
    /// relies on it when it gives the new tab container tabControlFrames's child index.
    /// </summary>
    private void InitializeComponent()
    {
            pnlHeader = new Panel();
            picThumb = new PictureBox();
            lblFilename = new Label();
            tlp = new TableLayoutPanel();
            lblTitle = new Label();
            txtTitle = new TextBox();
            lblArtist = new Label();
            txtArtist = new TextBox();
            lblAlbum = new Label();
            txtAlbum = new TextBox();
            lblYear = new Label();
            txtYear = new TextBox();
            lblTrack = new Label();
            txtTrack = new TextBox();
            lblGenre = new Label();
            txtGenre = new TextBox();
            lblComment = new Label();
            txtComment = new TextBox();
            tabControlFrames = new TabControl();
            tabPageArtists = new TabPage();
            gridArtists = new iGrid();
            tabPageAlbumArt = new TabPage();
            picAlbumArt = new PictureBox();
            pnlArtControls = new Panel();
            btnPrevArt = new FluentButton();
            btnNextArt = new FluentButton();
            lblArtInfo = new Label();
            tabPageTXXX = new TabPage();
            gridTXXX = new iGrid();
            tabPageOther = new TabPage();
            gridOther = new iGrid();
            pnlBottom = new Panel();
            btnApply = new FluentButton();
            margin1 = new Panel();
            btnOK = new FluentButton();
            margin2 = new Panel();
            btnClose = new FluentButton();
            pnlHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)picThumb).BeginInit();
            tlp.SuspendLayout();
            tabControlFrames.SuspendLayout();
            tabPageArtists.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridArtists).BeginInit();
            tabPageAlbumArt.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)picAlbumArt).BeginInit();
            pnlArtControls.SuspendLayout();
            tabPageTXXX.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridTXXX).BeginInit();
            tabPageOther.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridOther).BeginInit();
            pnlBottom.SuspendLayout();
            SuspendLayout();
            // 
            // pnlHeader - the native picture header (visible = false)
            // 
            pnlHeader.Controls.Add(lblFilename);
            pnlHeader.Controls.Add(picThumb);
            pnlHeader.Dock = DockStyle.Top;
            pnlHeader.Location = new Point(0, 0);
            pnlHeader.Name = "pnlHeader";
            pnlHeader.Padding = new Padding(10, 10, 10, 0);
            pnlHeader.Size = new Size(434, 74);
            pnlHeader.TabIndex = 0;
            pnlHeader.Visible = false;
            // 
            // picThumb
            // 
            picThumb.Dock = DockStyle.Left;
            picThumb.Location = new Point(10, 10);
            picThumb.Name = "picThumb";
            picThumb.Size = new Size(64, 64);
            picThumb.SizeMode = PictureBoxSizeMode.Zoom;
            picThumb.TabIndex = 0;
            picThumb.TabStop = false;
            // 
            // lblFilename
            // 
            lblFilename.AutoEllipsis = true;
            lblFilename.Dock = DockStyle.Fill;
            lblFilename.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblFilename.Location = new Point(74, 10);
            lblFilename.Name = "lblFilename";
            lblFilename.Padding = new Padding(10, 0, 0, 0);
            lblFilename.Size = new Size(350, 64);
            lblFilename.TabIndex = 1;
            lblFilename.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // tlp (Title, Artist, Album, Year, Track, Genre, Comment)
            // 
            tlp.AutoSize = true;
            tlp.ColumnCount = 2;
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlp.Controls.Add(lblTitle, 0, 0);
            tlp.Controls.Add(txtTitle, 1, 0);
            tlp.Controls.Add(lblArtist, 0, 1);
            tlp.Controls.Add(txtArtist, 1, 1);
            tlp.Controls.Add(lblAlbum, 0, 2);
            tlp.Controls.Add(txtAlbum, 1, 2);
            tlp.Controls.Add(lblYear, 0, 3);
            tlp.Controls.Add(txtYear, 1, 3);
            tlp.Controls.Add(lblTrack, 0, 4);
            tlp.Controls.Add(txtTrack, 1, 4);
            tlp.Controls.Add(lblGenre, 0, 5);
            tlp.Controls.Add(txtGenre, 1, 5);
            tlp.Controls.Add(lblComment, 0, 6);
            tlp.Controls.Add(txtComment, 1, 6);
            tlp.Dock = DockStyle.Top;
            tlp.Location = new Point(0, 74);
            tlp.Name = "tlp";
            tlp.Padding = new Padding(10, 8, 10, 4);
            tlp.RowCount = 7;
            tlp.RowStyles.Add(new RowStyle());
            tlp.RowStyles.Add(new RowStyle());
            tlp.RowStyles.Add(new RowStyle());
            tlp.RowStyles.Add(new RowStyle());
            tlp.RowStyles.Add(new RowStyle());
            tlp.RowStyles.Add(new RowStyle());
            tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 60F));
            tlp.Size = new Size(434, 284);
            tlp.TabIndex = 1;
            // 
            // lblTitle
            // 
            lblTitle.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            lblTitle.AutoSize = true;
            lblTitle.Location = new Point(10, 20);
            lblTitle.Margin = new Padding(0, 3, 0, 0);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new Size(32, 15);
            lblTitle.TabIndex = 0;
            lblTitle.Text = "Title:";
            // 
            // txtTitle
            // 
            txtTitle.BorderStyle = BorderStyle.FixedSingle;
            txtTitle.Dock = DockStyle.Fill;
            txtTitle.Location = new Point(100, 15);
            txtTitle.Margin = new Padding(0, 0, 0, 6);
            txtTitle.Name = "txtTitle";
            txtTitle.Size = new Size(324, 23);
            txtTitle.TabIndex = 1;
            // 
            // lblArtist
            // 
            lblArtist.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            lblArtist.AutoSize = true;
            lblArtist.Location = new Point(10, 53);
            lblArtist.Margin = new Padding(0, 3, 0, 0);
            lblArtist.Name = "lblArtist";
            lblArtist.Size = new Size(38, 15);
            lblArtist.TabIndex = 2;
            lblArtist.Text = "Artist:";
            // 
            // txtArtist
            // 
            txtArtist.BorderStyle = BorderStyle.FixedSingle;
            txtArtist.Dock = DockStyle.Fill;
            txtArtist.Location = new Point(100, 48);
            txtArtist.Margin = new Padding(0, 0, 0, 6);
            txtArtist.Name = "txtArtist";
            txtArtist.Size = new Size(324, 23);
            txtArtist.TabIndex = 3;
            // 
            // lblAlbum
            // 
            lblAlbum.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            lblAlbum.AutoSize = true;
            lblAlbum.Location = new Point(10, 86);
            lblAlbum.Margin = new Padding(0, 3, 0, 0);
            lblAlbum.Name = "lblAlbum";
            lblAlbum.Size = new Size(46, 15);
            lblAlbum.TabIndex = 4;
            lblAlbum.Text = "Album:";
            // 
            // txtAlbum
            // 
            txtAlbum.BorderStyle = BorderStyle.FixedSingle;
            txtAlbum.Dock = DockStyle.Fill;
            txtAlbum.Location = new Point(100, 81);
            txtAlbum.Margin = new Padding(0, 0, 0, 6);
            txtAlbum.Name = "txtAlbum";
            txtAlbum.Size = new Size(324, 23);
            txtAlbum.TabIndex = 5;
            // 
            // lblYear
            // 
            lblYear.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            lblYear.AutoSize = true;
            lblYear.Location = new Point(10, 119);
            lblYear.Margin = new Padding(0, 3, 0, 0);
            lblYear.Name = "lblYear";
            lblYear.Size = new Size(32, 15);
            lblYear.TabIndex = 6;
            lblYear.Text = "Year:";
            // 
            // txtYear
            // 
            txtYear.BorderStyle = BorderStyle.FixedSingle;
            txtYear.Dock = DockStyle.Fill;
            txtYear.Location = new Point(100, 114);
            txtYear.Margin = new Padding(0, 0, 0, 6);
            txtYear.Name = "txtYear";
            txtYear.Size = new Size(324, 23);
            txtYear.TabIndex = 7;
            // 
            // lblTrack
            // 
            lblTrack.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            lblTrack.AutoSize = true;
            lblTrack.Location = new Point(10, 152);
            lblTrack.Margin = new Padding(0, 3, 0, 0);
            lblTrack.Name = "lblTrack";
            lblTrack.Size = new Size(37, 15);
            lblTrack.TabIndex = 8;
            lblTrack.Text = "Track:";
            // 
            // txtTrack
            // 
            txtTrack.BorderStyle = BorderStyle.FixedSingle;
            txtTrack.Dock = DockStyle.Fill;
            txtTrack.Location = new Point(100, 147);
            txtTrack.Margin = new Padding(0, 0, 0, 6);
            txtTrack.Name = "txtTrack";
            txtTrack.Size = new Size(324, 23);
            txtTrack.TabIndex = 9;
            // 
            // lblGenre
            // 
            lblGenre.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            lblGenre.AutoSize = true;
            lblGenre.Location = new Point(10, 185);
            lblGenre.Margin = new Padding(0, 3, 0, 0);
            lblGenre.Name = "lblGenre";
            lblGenre.Size = new Size(41, 15);
            lblGenre.TabIndex = 10;
            lblGenre.Text = "Genre:";
            // 
            // txtGenre
            // 
            txtGenre.BorderStyle = BorderStyle.FixedSingle;
            txtGenre.Dock = DockStyle.Fill;
            txtGenre.Location = new Point(100, 180);
            txtGenre.Margin = new Padding(0, 0, 0, 6);
            txtGenre.Name = "txtGenre";
            txtGenre.Size = new Size(324, 23);
            txtGenre.TabIndex = 11;
            // 
            // lblComment
            // 
            lblComment.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            lblComment.AutoSize = true;
            lblComment.Location = new Point(10, 218);
            lblComment.Margin = new Padding(0, 3, 0, 0);
            lblComment.Name = "lblComment";
            lblComment.Size = new Size(64, 15);
            lblComment.TabIndex = 12;
            lblComment.Text = "Comment:";
            // 
            // txtComment
            // 
            txtComment.BorderStyle = BorderStyle.FixedSingle;
            txtComment.Dock = DockStyle.Fill;
            txtComment.Location = new Point(100, 213);
            txtComment.Margin = new Padding(0, 0, 0, 6);
            txtComment.Multiline = true;
            txtComment.Name = "txtComment";
            txtComment.ScrollBars = ScrollBars.Vertical;
            txtComment.Size = new Size(324, 50);
            txtComment.TabIndex = 13;
            // 
            // tabControlFrames
            // 
            tabControlFrames.Controls.Add(tabPageArtists);
            tabControlFrames.Controls.Add(tabPageAlbumArt);
            tabControlFrames.Controls.Add(tabPageTXXX);
            tabControlFrames.Controls.Add(tabPageOther);
            tabControlFrames.Dock = DockStyle.Fill;
            tabControlFrames.Location = new Point(0, 358);
            tabControlFrames.Name = "tabControlFrames";
            tabControlFrames.Padding = new Point(10, 6);
            tabControlFrames.SelectedIndex = 0;
            tabControlFrames.Size = new Size(434, 332);
            tabControlFrames.TabIndex = 3;
            // 
            // tabPageArtists
            // 
            tabPageArtists.Controls.Add(gridArtists);
            tabPageArtists.Location = new Point(4, 30);
            tabPageArtists.Name = "tabPageArtists";
            tabPageArtists.Padding = new Padding(3);
            tabPageArtists.Size = new Size(426, 358);
            tabPageArtists.TabIndex = 5;
            tabPageArtists.Text = "Artists";
            tabPageArtists.UseVisualStyleBackColor = true;
            // 
            // gridArtists
            // 
            gridArtists.Dock = DockStyle.Fill;
            gridArtists.Location = new Point(3, 3);
            gridArtists.Name = "gridArtists";
            gridArtists.Size = new Size(420, 352);
            gridArtists.TabIndex = 0;
            // 
            // tabPageAlbumArt
            // 
            tabPageAlbumArt.Controls.Add(picAlbumArt);
            tabPageAlbumArt.Controls.Add(pnlArtControls);
            tabPageAlbumArt.Location = new Point(4, 30);
            tabPageAlbumArt.Name = "tabPageAlbumArt";
            tabPageAlbumArt.Padding = new Padding(10);
            tabPageAlbumArt.Size = new Size(426, 358);
            tabPageAlbumArt.TabIndex = 1;
            tabPageAlbumArt.Text = "Art";
            tabPageAlbumArt.UseVisualStyleBackColor = true;
            // 
            // picAlbumArt
            // 
            picAlbumArt.Dock = DockStyle.Fill;
            picAlbumArt.Location = new Point(10, 10);
            picAlbumArt.Name = "picAlbumArt";
            picAlbumArt.Size = new Size(406, 338);
            picAlbumArt.SizeMode = PictureBoxSizeMode.Zoom;
            picAlbumArt.TabIndex = 3;
            picAlbumArt.TabStop = false;
            // 
            // pnlArtControls
            // 
            pnlArtControls.Controls.Add(lblArtInfo);
            pnlArtControls.Controls.Add(btnPrevArt);
            pnlArtControls.Controls.Add(btnNextArt);
            pnlArtControls.Dock = DockStyle.Bottom;
            pnlArtControls.Location = new Point(10, 318);
            pnlArtControls.Name = "pnlArtControls";
            pnlArtControls.Size = new Size(406, 30);
            pnlArtControls.TabIndex = 4;
            // 
            // lblArtInfo
            // 
            lblArtInfo.Dock = DockStyle.Fill;
            lblArtInfo.Location = new Point(40, 0);
            lblArtInfo.Name = "lblArtInfo";
            lblArtInfo.Size = new Size(326, 30);
            lblArtInfo.TabIndex = 1;
            lblArtInfo.Text = "";
            lblArtInfo.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // btnPrevArt
            // 
            btnPrevArt.Dock = DockStyle.Left;
            btnPrevArt.FlatStyle = FlatStyle.Flat;
            btnPrevArt.FlatAppearance.BorderSize = 1;
            btnPrevArt.FlatAppearance.BorderColor = Color.DimGray;
            btnPrevArt.Location = new Point(0, 0);
            btnPrevArt.Name = "btnPrevArt";
            btnPrevArt.Size = new Size(40, 30);
            btnPrevArt.TabIndex = 0;
            btnPrevArt.Text = "<";
            btnPrevArt.UseVisualStyleBackColor = false;
            btnPrevArt.Click += btnPrevArt_Click;
            // 
            // btnNextArt
            // 
            btnNextArt.Dock = DockStyle.Right;
            btnNextArt.FlatStyle = FlatStyle.Flat;
            btnNextArt.FlatAppearance.BorderSize = 1;
            btnNextArt.FlatAppearance.BorderColor = Color.DimGray;
            btnNextArt.Location = new Point(366, 0);
            btnNextArt.Name = "btnNextArt";
            btnNextArt.Size = new Size(40, 30);
            btnNextArt.TabIndex = 2;
            btnNextArt.Text = ">";
            btnNextArt.UseVisualStyleBackColor = false;
            btnNextArt.Click += btnNextArt_Click;
            // 
            // tabPageTXXX
            // 
            tabPageTXXX.Controls.Add(gridTXXX);
            tabPageTXXX.Location = new Point(4, 30);
            tabPageTXXX.Name = "tabPageTXXX";
            tabPageTXXX.Padding = new Padding(3);
            tabPageTXXX.Size = new Size(426, 358);
            tabPageTXXX.TabIndex = 3;
            tabPageTXXX.Text = "User Text";
            tabPageTXXX.UseVisualStyleBackColor = true;
            // 
            // gridTXXX
            // 
            gridTXXX.Dock = DockStyle.Fill;
            gridTXXX.Location = new Point(3, 3);
            gridTXXX.Name = "gridTXXX";
            gridTXXX.Size = new Size(420, 352);
            gridTXXX.TabIndex = 0;
            // 
            // tabPageOther
            // 
            tabPageOther.Controls.Add(gridOther);
            tabPageOther.Location = new Point(4, 30);
            tabPageOther.Name = "tabPageOther";
            tabPageOther.Padding = new Padding(3);
            tabPageOther.Size = new Size(426, 358);
            tabPageOther.TabIndex = 4;
            tabPageOther.Text = "Other";
            tabPageOther.UseVisualStyleBackColor = true;
            // 
            // gridOther
            // 
            gridOther.Dock = DockStyle.Fill;
            gridOther.Location = new Point(3, 3);
            gridOther.Name = "gridOther";
            gridOther.Size = new Size(420, 352);
            gridOther.TabIndex = 0;
            // 
            // pnlBottom - the standard button strip
            // 
            pnlBottom.Controls.Add(btnApply);
            pnlBottom.Controls.Add(margin1);
            pnlBottom.Controls.Add(btnOK);
            pnlBottom.Controls.Add(margin2);
            pnlBottom.Controls.Add(btnClose);
            pnlBottom.Dock = DockStyle.Bottom;
            pnlBottom.Location = new Point(0, 690);
            pnlBottom.Name = "pnlBottom";
            pnlBottom.Padding = new Padding(10);
            pnlBottom.Size = new Size(434, 60);
            pnlBottom.TabIndex = 2;
            // 
            // btnApply
            // 
            btnApply.Cursor = Cursors.Hand;
            btnApply.Dock = DockStyle.Right;
            btnApply.FlatStyle = FlatStyle.Flat;
            btnApply.FlatAppearance.BorderSize = 1;
            btnApply.FlatAppearance.BorderColor = Color.DimGray;
            btnApply.Location = new Point(164, 10);
            btnApply.Name = "btnApply";
            btnApply.Size = new Size(80, 40);
            btnApply.TabIndex = 0;
            btnApply.Text = "Apply";
            btnApply.UseVisualStyleBackColor = false;
            btnApply.Click += btnApply_Click;
            // 
            // margin1
            // 
            margin1.Dock = DockStyle.Right;
            margin1.Location = new Point(244, 10);
            margin1.Name = "margin1";
            margin1.Size = new Size(10, 40);
            margin1.TabIndex = 1;
            // 
            // btnOK
            // 
            btnOK.Cursor = Cursors.Hand;
            btnOK.Dock = DockStyle.Right;
            btnOK.FlatStyle = FlatStyle.Flat;
            btnOK.FlatAppearance.BorderSize = 1;
            btnOK.FlatAppearance.BorderColor = Color.DimGray;
            btnOK.Location = new Point(254, 10);
            btnOK.Name = "btnOK";
            btnOK.Size = new Size(80, 40);
            btnOK.TabIndex = 2;
            btnOK.Text = "OK";
            btnOK.UseVisualStyleBackColor = false;
            btnOK.Click += btnOK_Click;
            // 
            // margin2
            // 
            margin2.Dock = DockStyle.Right;
            margin2.Location = new Point(334, 10);
            margin2.Name = "margin2";
            margin2.Size = new Size(10, 40);
            margin2.TabIndex = 3;
            // 
            // btnClose
            // 
            btnClose.Cursor = Cursors.Hand;
            btnClose.Dock = DockStyle.Right;
            btnClose.FlatStyle = FlatStyle.Flat;
            btnClose.FlatAppearance.BorderSize = 1;
            btnClose.FlatAppearance.BorderColor = Color.DimGray;
            btnClose.Location = new Point(344, 10);
            btnClose.Name = "btnClose";
            btnClose.Size = new Size(80, 40);
            btnClose.TabIndex = 4;
            btnClose.Text = "Close";
            btnClose.UseVisualStyleBackColor = false;
            btnClose.Click += btnClose_Click;
            // 
            // TagEditorId3v2
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            Size = new Size(434, 750);
            Controls.Add(tabControlFrames);
            Controls.Add(tlp);
            Controls.Add(pnlHeader);
            Controls.Add(pnlBottom);
            Font = new Font("Segoe UI", 9F);
            Name = "TagEditorId3v2";
            pnlHeader.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)picThumb).EndInit();
            tlp.ResumeLayout(false);
            tlp.PerformLayout();
            tabControlFrames.ResumeLayout(false);
            tabPageArtists.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridArtists).EndInit();
            tabPageAlbumArt.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)picAlbumArt).EndInit();
            pnlArtControls.ResumeLayout(false);
            tabPageTXXX.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridTXXX).EndInit();
            tabPageOther.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridOther).EndInit();
            pnlBottom.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
    }

    #endregion
}
