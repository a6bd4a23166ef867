/*
 * Entry point and part of the main explorer form. Main installs crash-logging exception handlers
 * and enforces a single running instance, handing launch arguments to it. It then loads settings
 * and the theme and runs the form. The members shown here filter files by extension, re-apply that
 * filter to the file list, and check that the selected file can receive saved tags. Folder view
 * re-lists the folder from disk. File view trims the virtual row list and the loaded-path set,
 * keeping the selection where it survives.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using OBBETIX.VideoPlayer;
using BpmGenie.Core;
using Microsoft.Win32;
using TenTec.Windows.iGridLib;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;

namespace RapidTagger;

public partial class frmExplore : ZoomForm
{
    /// <summary>
    /// Set only while the ThreadException handler has its error box open. Any UI exception raised
    /// in that time is still written to the crash log but shows no second box.
    /// </summary>
    private static bool s_showingError = false;

    private iGrid fGrid;
    private Button btnAddFiles;
    private Button btnAddFolder;
    private Button btnRefreshFolder;
    private ImageList treeImgList;
    private TreeView tvwFolders;
    private Player myPlayer;
    private bool isUserSeeking = false;
    private bool _drivesLoaded = false;
    private CancellationTokenSource? _fileLoadCts;
    private RapidTagger.Explore.Panes.PaneHeader lblFileInfo;
    private RapidTagger.Explore.Panes.PaneHeader lblFolderInfo;
    private int _loadTotal;
    private int _loadAdded;
    private int _activeLoads;
    private ToolTip ttFolderInfo;
    private FlowLayoutPanel flpMetadata;
    private Panel pnlId3v1;
    private Panel pnlId3v2;
    private Panel pnlApe;
    private Panel pnlMeta;
    private Label lblId3v1Data;
    private Label lblId3v2Data;
    private Label lblApeData;
    private Label lblMetaData;
    private Label lblId3v1Footer;
    private Label lblId3v2Footer;
    private Label lblApeFooter;
    private Label lblMetaFooter;
    private PictureBox picId3v2;
    private LinkLabel lnkId3v2Details;
    private System.Windows.Forms.Splitter splRight;
    private Panel pnlRightSide;
    private Panel pnlIdCatalog;
    private Panel pnlMusicBrainz;
    private Panel pnlMusicBrainzTools;
    private Panel pnlDiscogs;
    private string[] _startupArgs;
    private Panel pnlHeaderSeparator;
    private bool _closing;
    private bool _restartAfterClose;
    private bool _handedOff;
    private int _treeWalkRequest;
    private bool _closeAfterFingerprint;
    private bool _settingsSaveFailureShown;
    private CancellationTokenSource? _fingerprintRefreshCts;

    [DllImport("user32.dll")]
    private static extern bool EnableWindow(IntPtr window, bool enable);

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr hwnd, string appName, string idList);

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int index);
    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int index, int value);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    // Windows' own (Explorer) logical comparison, so the list sorts like Explorer.
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string x, string y);

    private IContainer components;
    private MenuStrip menuStrip1;
    private ToolStripMenuItem mnuFile;
    private ToolStripMenuItem mnuFileClearList;
    private ToolStripSeparator toolStripSeparator1;
    private ToolStripMenuItem mnuFileExit;
    private ToolStripMenuItem mnuEdit;
    private ToolStripMenuItem mnuView;
    private ToolStripMenuItem mnuViewMediaFiles;
    private ToolStripMenuItem mnuViewMediaAll;
    private ToolStripMenuItem mnuViewMediaMp3;
    private ToolStripMenuItem mnuViewTheme;
    private ToolStripMenuItem mnuViewThemeDark;
    private ToolStripMenuItem mnuViewThemeLight;
    private ToolStripMenuItem mnuTools;
    private ToolStripMenuItem mnuToolsCacheStatus;
    private ToolStripMenuItem mnuToolsApiKeys;
    private ToolStripSeparator toolStripSeparator2;
    private ToolStripMenuItem mnuToolsMBExplorer;
    private ToolStripMenuItem mnuHelp;
    private ToolStripMenuItem mnuHelpCompatibility;
    private ToolStripSeparator toolStripSeparatorHelp;
    private ToolStripMenuItem mnuAbout;
    private FluentStatusStrip statusStrip1;
    private ToolStripStatusLabel sbStatus;
    private Panel pnlFileList;
    private Panel pnlFolderList;
    private Splitter splitter1;
    private Panel pnlBody;
    private Panel pnlPreview;
    private TextBox txtSelected;
    private Label lblSelected;
    private Label lblActiveFilename;
    private CheckBox btnFileMode;
    private CheckBox btnFolderMode;
    private Splitter splitter2;
    private Panel pnlVideo;
    private FluentButton btnPlayStop;
    private ModernProgressBar tbProgress;
    private Label lblPos;
    private Label lblLength;
    private ImageList imgPngNew16;
    private TableLayoutPanel pnlTopBar;
    internal Panel pnlModes;
    internal Panel pnlActions;
    internal Panel pnlSearch;
    private ImageList imgPng32;
    private ImageList imgPng20;
    private ImageList imgPng16;
    private ImageList imgPng24;
    private string? _lastMoveFolder;
    private bool _fileCommandRunning;
    private ToolStripMenuItem mnuToolsUtilities;
    private ToolStripSeparator toolStripSeparator3;
    private ToolStripMenuItem mnuToolsGain;
    private ToolStripMenuItem mnuToolsBpm;
    private ToolStripSeparator toolStripSeparator4;
    private const string LoadingNodeText = "Loading...";
    private TreeNode? _listedFolderNode; // folder whose files are in the grid (may differ from selection)
    private RoundedCard pnlFormatTags;
    private Label lblFormatTagsData;
    private Label lblFormatTagsFooter;
    private PictureBox picFormatTags;

    private const int ListRowHeight = 30;
    private int _playGeneration;
    private OBBETIX.VideoPlayer.Metadata? _coverMetadata;
    private Label btnEditId3v2Card;
    private Label btnEditFormatCard;
    private Label btnEditId3v1Card;
    private ToolTip ttCardEdit;
    private const string CardEditTag = "cardEdit";
    private Panel pnlSearchAccount; private Label lblAccountIcon; private LinkLabel lnkAccount;
    private LinkLabel lnkAccountCancel; private ContextMenuStrip mnuAccount; private SegmentedSelector segProviders;
    private CancellationTokenSource? _panelSignInCts; private bool _searchProviderRestored;


    private Panel pnlTagEditor;
    private Label lblTagEditor;
    private const int TagEditorWidth = 450;
    private const int TagEditorGap = 10;
    private const int CardHeight = 280;
    private TagEditorId3v2 _tagEditorV2;
    private TagEditorId3v1 _tagEditorV1;
    private TagEditorMetadata _tagEditorMeta;
    private ITagEditor? _activeTagEditor;
    private bool _tagEditorSaving;
    private bool _tagWriteWasPlaying, _tagWriteWasPaused;
    private bool _confirmingLeave;
    private bool _noResumeAfterTagWrite;
    private bool _generatingFingerprint;
    private CheckBox btnSearchOnline;
    private RoundedCard _fileBox;
    private bool _zoomSizing;
    /// <summary>
    /// Built with OrdinalIgnoreCase, so ".MP3" and ".Flac" match too. IsMediaFile consults this set
    /// only when the MP3-only view is off.
    /// </summary>
    private static readonly HashSet<string> MediaExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".ogg", ".mp4", ".webm", ".m4a", ".aac", ".wav", ".flac", ".mpeg", ".wma", ".amr", ".mp3"
    };

    [STAThread]
    static void Main(string[] args)
    {
        // Logs first, then reports. When CrashLog.Write returns null, the message leaves out the
        // saved-details line.
        Application.ThreadException += (_, e) =>
        {
            var path = CrashLog.Write("Unhandled UI exception", e.Exception);
            if (s_showingError) return;
            s_showingError = true;
            try
            {
                frmFancyMessage.Show($"An unexpected error occurred: {e.Exception.Message}" +
                    (path != null ? $"\n\nDetails were saved to:\n{path}" : ""),
                    "Unexpected Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                s_showingError = false;
            }
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // The exception is logged as fatal when the runtime says the process is terminating.
            var path = CrashLog.Write(e.IsTerminating ? "Fatal unhandled exception" : "Unhandled exception",
                e.ExceptionObject);
            // ExceptionObject is typed object and need not be an Exception, so anything else is
            // reported as "Unknown error".
            var message = e.ExceptionObject is Exception ex ? ex.Message : "Unknown error";
            MessageBox.Show($"RapidTagger hit an error it could not recover from: {message}" +
                (path != null ? $"\n\nDetails were saved to:\n{path}" : ""),
                "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            CrashLog.Write("Unobserved task exception", e.Exception);
            // Marks the exception as observed once it has been logged, so it is recorded but not
            // rethrown.
            e.SetObserved();
        };
        // Only one RapidTagger runs at a time. A second launch hands us its files/folders and we
        // open them here; on a fresh start we listen for the next launch's.
        var mutex = SingleInstance.Claim();
        // A null claim means another instance holds the single-instance mutex.
        if (mutex == null)
        {
            if (SingleInstance.SendToRunning(args)) return;   // running instance took it
            // The previous instance may still be closing: wait for it to release the claim.
            mutex = SingleInstance.WaitToClaim(10000);
            // After waiting up to 10000 for the claim, the hand-off is tried again only if the
            // claim still failed. If that hand-off also fails, startup continues with a null
            // mutex, which the using block below accepts.
            if (mutex == null && SingleInstance.SendToRunning(args)) return;
        }

        using (mutex)
        {
            // Listening starts only in the instance that went through the claim steps above, so
            // later launches can pass it their arguments.
            SingleInstance.StartListening();
            ApplicationConfiguration.Initialize();
            SettingsManager.Load();
            // Only the exact string "Dark" selects dark mode; any other saved value, including
            // none, gives Classic.
            Application.SetColorMode(SettingsManager.Current.Theme == "Dark"
                ? SystemColorMode.Dark
                : SystemColorMode.Classic);
            ToolStripManager.Renderer = new FluentToolStripRenderer();
            // Application.Run blocks until the form closes. The mutex is disposed only after that,
            // which is what a later launch waits on in WaitToClaim.
            Application.Run(new frmExplore(args));
        }
    }

    /// <summary>
    /// With the MP3-only view on, "song.MP3" passes and "a.flac" fails. With it off, "a.flac"
    /// passes through MediaExtensions. A name without an extension yields "", which matches
    /// neither. The null check lets this run before the menu item exists.
    /// </summary>
    private bool IsMediaFile(string path)
    {
        string ext = Path.GetExtension(path);
        if (mnuViewMediaMp3 != null && mnuViewMediaMp3.Checked)
            return ext.Equals(".mp3", StringComparison.OrdinalIgnoreCase);
        return MediaExtensions.Contains(ext);
    }

    // Re-applies the current file-type filter to the list.
    private void ReloadCurrentView()
    {
        // The visible panel decides the mode: folder view re-reads the folder, file view filters
        // the rows already loaded.
        if (pnlFolderList.Visible)
        {
            // Folder view: re-list from disk with the new filter.
            if (!ClearFileList()) return;
            // Calls the selection handler directly to re-list the selected folder, since no real
            // selection change happens here.
            if (tvwFolders.SelectedNode != null)
                TvwFolders_AfterSelect(tvwFolders, new TreeViewEventArgs(tvwFolders.SelectedNode));
        }
        else
        {
            // File view: just remove rows that no longer match the filter.
            RemoveRowsNotInView();
        }
        // Runs after either branch, so the file count shown matches the filtered list.
        UpdateFileInfoLabel();
    }

    /// <summary>
    /// Removes rows that don't satisfy the current view's file-type filter, keeping the
    /// selected row current if it survives.
    /// </summary>
    private void RemoveRowsNotInView()
    {
        // The path is captured before rows are removed, because removal shifts row indices and the
        // selection is found again by path.
        string? selected = SelectedRowPath();
        // The removed entries are collected first so they can also be dropped from _loadedPaths.
        // That keeps the loaded-path set in step with _virtualRows.
        var toRemove = _virtualRows.FindAll(v => !IsMediaFile(v.Path));
        // Nothing was filtered out, so the grid and its selection are left untouched.
        if (toRemove.Count == 0) return;
        _virtualRows.RemoveAll(v => !IsMediaFile(v.Path));
        foreach (var v in toRemove)
        {
            _loadedPaths.TryRemove(v.Path, out _);
        }

        // Row indices shift after removal, so any stored hot-row state is reset rather than left
        // pointing at a different row.
        ResetGridHotRow();

        // The selection counts as removed if its path fails the filter now.
        bool selectedRemoved = selected != null && !IsMediaFile(selected);
        // Restoring the current row must not trigger the row-change handling.
        fGrid.CurRowChanged -= FGrid_CurRowChanged;
        // The finally block reattaches the handler even if a grid call throws, so row-change
        // handling is never left off.
        try
        {
            fGrid.BeginUpdate();
            // The count is dropped to zero before the new count is set, so every row is rebuilt
            // from _virtualRows instead of keeping state from its old index.
            fGrid.Rows.Count = 0;
            fGrid.Rows.Count = _virtualRows.Count;
            fGrid.EndUpdate();

            // The selected path is looked up again in the trimmed list. For example, rows [a.mp3,
            // b.flac, c.mp3] with c selected and the MP3-only filter on become [a.mp3, c.mp3], so
            // c is kept at index 1.
            int keep = (selected != null && !selectedRemoved)
                ? _virtualRows.FindIndex(v => v.Path == selected)
                : -1;
            // A lookup that misses returns -1, which leaves no row selected.
            if (keep >= 0 && keep < fGrid.Rows.Count)
            {
                fGrid.SetCurRow(keep);
                fGrid.Rows[keep].EnsureVisible();
            }
        }
        finally
        {
            fGrid.CurRowChanged += FGrid_CurRowChanged;
        }
        // Repaints the grid after the rebuild and any selection change made while the handler was
        // detached.
        fGrid.Invalidate();

        // The handler was detached during the rebuild, so it is called once by hand when the
        // selected file was filtered out, letting dependent UI follow the new current row.
        if (selectedRemoved)
            FGrid_CurRowChanged(fGrid, EventArgs.Empty);
    }

    /// <summary>
    /// Returns true only when txtSelected names a file that FileExistsWithin confirms under the
    /// 3000 limit and that has an .mp3 extension. Otherwise it shows a warning for the first
    /// failing check and returns false.
    /// </summary>
    private bool SearchTargetSelected()
    {
        if (string.IsNullOrEmpty(txtSelected.Text) || !FileExistsWithin(txtSelected.Text, 3000))
        {
            frmFancyMessage.Show("Please select a file first to save tags to.",
                "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // The extension comparison ignores case, so ".MP3" is accepted.
        if (!Path.GetExtension(txtSelected.Text).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
        {
            frmFancyMessage.Show("Tags are saved to MP3 files only. Please select an MP3 file.",
                "Not an MP3", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        return true;
    }

}
