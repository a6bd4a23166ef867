using System.ComponentModel;
using System.Globalization;

namespace RapidTagger.MP3Gain;

/// <summary>
/// Tools › MP3 Gain: analyses the loudness of the loaded MP3s with mp3gain (mp3gain.exe beside the program, found as
/// fpcalc.exe is) and applies the suggested change losslessly, to the frames' global gain, in mp3gain's 1.5 dB
/// steps; mp3gain keeps the undo data in the file's APE tag, and Undo restores the audio and then takes the gain
/// items out of the tags. Analysis only reads; the player is paused around every write.
/// </summary>
public sealed class frmMp3Gain : ZoomForm
{
    private sealed class Entry { public FileStatus Status; public int Steps; public double Db; public string Note = ""; }

    // What the window keeps per file, across openings while the program runs: its status and the analysed change,
    // pending until it is applied. MovePending follows a file that File Batch Tools moves.
    private static readonly Dictionary<string, Entry> Kept = new(StringComparer.OrdinalIgnoreCase);

    private readonly ListView _list;
    private readonly Label _lblStatus;
    private readonly FluentButton _btnAnalyze, _btnApply, _btnUndo, _btnClose;
    private bool _isRunning, _closeWhenDone;

    // The player lets go of a file while it is written and resumes at the position it was paused at.
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
    public Func<string, long> PausePlayer { get; set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
    public Action<string, long> ResumePlayer { get; set; }

    internal static void MovePending(string oldPath, string newPath)
    {
        if (!Kept.TryGetValue(oldPath, out Entry entry)) return;
        Kept.Remove(oldPath);
        Kept[newPath] = entry;
    }

    public frmMp3Gain(List<string> files)
    {
        Text = "MP3 Gain";
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(720, 440);
        BackColor = Fluent.PageBack;
        ForeColor = FluentStyle.Text;

        _list = new ListView
        {
            View = View.Details, FullRowSelect = true, HideSelection = false, ShowItemToolTips = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            Bounds = new Rectangle(12, 12, 696, 372), BackColor = Fluent.CardBack, ForeColor = FluentStyle.Text,
        };
        _list.Columns.Add("File", 360);
        _list.Columns.Add("Status", 180);
        _list.Columns.Add("Gain (dB)", 70, HorizontalAlignment.Right);
        _list.Columns.Add("Change", 60, HorizontalAlignment.Right);
        foreach (string file in files)
            ShowRow(_list.Items.Add(new ListViewItem(new[] { Path.GetFileName(file), "", "", "" }) { Tag = file, ToolTipText = file }));

        FluentButton Button(string text, int left) => new()
        { Text = text, Anchor = AnchorStyles.Bottom | AnchorStyles.Left, Bounds = new Rectangle(left, 396, 100, 30) };
        _btnAnalyze = Button("Analyze", 12);
        _btnApply = Button("Apply Gain", 120);
        _btnUndo = Button("Undo Gain", 228);
        _btnClose = Button("Close", 608);
        _btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        _btnApply.Variant = FluentButtonVariant.Accent;
        _lblStatus = new Label
        {
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Bounds = new Rectangle(336, 396, 264, 30),
            TextAlign = ContentAlignment.MiddleLeft, ForeColor = FluentStyle.Grey,
            Text = "Select files, or none for all; Analyze, then Apply Gain.",
        };
        Controls.AddRange(new Control[] { _list, _btnAnalyze, _btnApply, _btnUndo, _lblStatus, _btnClose });

        _btnAnalyze.Click += async (_, _) => await RunAsync("Analyzing", FileStatus.Analyzing, false, Analyze);
        _btnApply.Click += async (_, _) => await RunAsync("Applying", FileStatus.Applying, true, Apply);
        _btnUndo.Click += async (_, _) => await RunAsync("Undoing", FileStatus.Applying, true, Undo);
        _btnClose.Click += (_, _) => Close();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        FormPlacement.CenterOnOwner(this);
    }

    private static Entry EntryFor(string path)
    {
        if (!Kept.TryGetValue(path, out Entry entry)) Kept[path] = entry = new Entry();
        return entry;
    }

    private static void ShowRow(ListViewItem item)
    {
        Kept.TryGetValue((string)item.Tag, out Entry entry);
        entry ??= new Entry();
        bool measured = entry.Status is FileStatus.Analyzed or FileStatus.Applied;
        item.SubItems[1].Text = entry.Status + (entry.Note.Length > 0 ? ": " + entry.Note : "");
        item.SubItems[2].Text = measured ? entry.Db.ToString("+0.0;-0.0;0.0", CultureInfo.CurrentCulture) : "";
        item.SubItems[3].Text = measured ? entry.Steps.ToString("+0;-0;0", CultureInfo.CurrentCulture) : "";
    }

    /// <summary>Runs one step on the selected files (all when none is selected), file by file.</summary>
    private async Task RunAsync(string verb, FileStatus during, bool writes, Func<string, string, Entry, Task> step)
    {
        if (_isRunning) return;
        string? exe = ExternalTool.Find("mp3gain.exe");
        if (exe == null) { _lblStatus.Text = "mp3gain.exe was not found in the application folder."; return; }
        var items = (_list.SelectedItems.Count > 0 ? _list.SelectedItems : (System.Collections.IEnumerable)_list.Items).Cast<ListViewItem>().ToList();

        _isRunning = true;
        foreach (var b in new[] { _btnAnalyze, _btnApply, _btnUndo }) b.Enabled = false;
        int done = 0, errors = 0;
        foreach (ListViewItem item in items)
        {
            if (_closeWhenDone) break;
            string path = (string)item.Tag;
            Entry entry = EntryFor(path);
            entry.Note = "";
            item.SubItems[1].Text = during.ToString();
            _lblStatus.Text = $"{verb} {++done}/{items.Count}: {item.Text}";

            long position = -1;
            try
            {
                if (writes) position = PausePlayer?.Invoke(path) ?? -1;
                await step(exe, path, entry);
            }
            catch (Exception ex) { entry.Status = FileStatus.Error; entry.Note = ex.Message; }
            finally
            {
                // Resumed after every write, failed or not; a failing resume is only logged.
                if (writes)
                    try { ResumePlayer?.Invoke(path, position); }
                    catch (Exception ex) { CrashLog.Write("MP3 Gain: resuming the player after a write failed", ex); }
            }
            if (entry.Status == FileStatus.Error) errors++;
            if (!IsDisposed) ShowRow(item);
        }
        _isRunning = false;
        if (IsDisposed) return;
        if (_closeWhenDone) { Close(); return; }
        foreach (var b in new[] { _btnAnalyze, _btnApply, _btnUndo }) b.Enabled = true;
        _lblStatus.Text = $"Done: {done} file{(done != 1 ? "s" : "")}" + (errors > 0 ? $", {errors} with errors" : "") + ".";
    }

    // Reads only (-s s: stored tags are neither read nor written). The -o output is a header line, then per file:
    // name, MP3 gain (1.5 dB steps), dB gain, max amplitude, max and min global gain.
    private static async Task Analyze(string exe, string path, Entry entry)
    {
        var (code, output, errors) = await ExternalTool.RunAsync(exe, new[] { "-o", "-q", "-s", "s", path });
        string[]? cols = output.Split('\n').Skip(1).Select(l => l.Split('\t')).FirstOrDefault(c => c.Length >= 3);
        if (code != 0 || cols == null || !int.TryParse(cols[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int steps)
            || !double.TryParse(cols[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double db))
        {
            entry.Status = FileStatus.Error;
            entry.Note = ExternalTool.FirstLine(errors) is { Length: > 0 } why ? why : "mp3gain gave no result";
            return;
        }
        entry.Status = FileStatus.Analyzed;
        entry.Steps = steps;
        entry.Db = db;
    }

    // Applies the analysed change without analysing again (-g); mp3gain writes the undo data into the APE tag.
    private static async Task Apply(string exe, string path, Entry entry)
    {
        if (entry.Status != FileStatus.Analyzed || entry.Steps == 0)
        {
            entry.Note = entry.Status == FileStatus.Analyzed ? "no change needed" : "analyze first";
            entry.Status = FileStatus.Skipped;
            return;
        }
        var (code, _, errors) = await ExternalTool.RunAsync(exe, new[] { "-o", "-q", "-g", entry.Steps.ToString(CultureInfo.InvariantCulture), path });
        if (code != 0) { entry.Status = FileStatus.Error; entry.Note = ExternalTool.FirstLine(errors); return; }
        entry.Status = FileStatus.Applied;
    }

    // Restores the global gain from the APE tag's undo data (-u), then takes the gain items out of the tags.
    private static async Task Undo(string exe, string path, Entry entry)
    {
        var (code, _, errors) = await ExternalTool.RunAsync(exe, new[] { "-o", "-q", "-u", path });
        if (code != 0) { entry.Status = FileStatus.Error; entry.Note = ExternalTool.FirstLine(errors); return; }
        if (await Task.Run(() => Mp3TagClone.RemoveGainItems(path, out string problem) < 0 ? problem : null) is string failed)
        { entry.Status = FileStatus.Error; entry.Note = "gain undone, tags not cleaned: " + failed; return; }
        entry.Status = FileStatus.Pending;
        entry.Note = "gain undone";
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A close during a run stops it after the file in progress, then closes.
        if (_isRunning)
        {
            _closeWhenDone = true;
            _lblStatus.Text = "Closing after the current file...";
            e.Cancel = true;
            return;
        }
        base.OnFormClosing(e);
    }
}
