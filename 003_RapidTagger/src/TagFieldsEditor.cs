using System.IO;
using AudioGenie;

namespace RapidTagger;

/// <summary>
/// The side panel's editors of plain tag fields (TagEditorId3v1, TagEditorMetadata): a column of
/// labelled fields over Apply / OK / Close, read from the file and saved to it through AudioGenie.
/// </summary>
public abstract class TagFieldsEditor : UserControl, ITagEditor
{
    public string FilePath { get; private set; } = "";
    public bool HasUnsavedChanges { get; private set; }
    public event EventHandler? Saved;
    public event EventHandler? CloseRequested;
    public bool ReadOnlyFile { get; private set; }
    public bool CanSave => _loaded && !ReadOnlyFile;

    private readonly Func<string, long>? pauseAction;
    private readonly Action<string, long>? resumeAction;
    private readonly Color boxBack;
    private readonly TableLayoutPanel tlp;
    private readonly Button btnApply, btnOK, btnClose;
    // Each field's key, its box, and the value it was loaded or last saved with.
    private readonly List<(string Key, Control Box, string Loaded)> _fields = new();
    private bool _loaded, _loading, _saving;

    protected TagFieldsEditor(Func<string, long>? pausePlay, Action<string, long>? resumePlay, Color bg, Color fg, string themeName)
    {
        pauseAction = pausePlay;
        resumeAction = resumePlay;
        BackColor = bg;
        ForeColor = fg;
        Font = new Font("Segoe UI", 9F);
        boxBack = themeName == "Classic" ? SystemColors.Window : themeName == "Light" ? Color.White : Color.FromArgb(48, 48, 48);

        tlp = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(10, 8, 10, 4) };
        tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
        tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

        var pnlBottom = new Panel { Dock = DockStyle.Bottom };
        Panel margin1 = new() { Dock = DockStyle.Right }, margin2 = new() { Dock = DockStyle.Right };
        btnApply = new FluentButton { Text = "Apply", Dock = DockStyle.Right };
        btnOK = new FluentButton { Text = "OK", Dock = DockStyle.Right };
        btnClose = new FluentButton { Text = "Close", Dock = DockStyle.Right };
        pnlBottom.Controls.AddRange(new Control[] { btnApply, margin1, btnOK, margin2, btnClose });
        EditorChrome.UseDialogButtons(pnlBottom, new[] { margin1, margin2 }, btnApply, btnOK, btnClose);
        btnApply.Click += (s, e) => { if (Save()) LoadFile(FilePath); };
        btnOK.Click += (s, e) => { if (Save()) CloseRequested?.Invoke(this, EventArgs.Empty); };
        btnClose.Click += (s, e) => CloseRequested?.Invoke(this, EventArgs.Empty);

        Controls.Add(tlp);
        Controls.Add(pnlBottom);
    }

    /// <summary>Adds the file's fields with AddField; the file is analysed and the library gate held.</summary>
    protected abstract void ReadFields(AudioFormatID format);

    /// <summary>Puts one changed field into the analysed file's tag, under the library gate. An
    /// IOException refuses the save with its message.</summary>
    protected abstract void WriteField(string key, string value);

    /// <summary>One labelled field: a text box, or a pick list when choices are given.</summary>
    protected void AddField(string key, string label, string value, int maxLength = 32767, string[]? choices = null, bool readOnly = false)
    {
        Control box;
        if (choices != null)
        {
            var list = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
            // "" stands for no value; a value outside the choices is kept as it was read.
            list.Items.Add("");
            list.Items.AddRange(choices);
            if (!list.Items.Contains(value)) list.Items.Add(value);
            list.SelectedItem = value;
            list.SelectedIndexChanged += MarkDirty;
            box = list;
        }
        else
        {
            var text = new TextBox { BorderStyle = BorderStyle.FixedSingle, MaxLength = maxLength, Text = value, ReadOnly = readOnly };
            text.TextChanged += MarkDirty;
            box = text;
        }
        box.Dock = DockStyle.Fill;
        box.Margin = new Padding(0, 0, 0, 6);
        box.BackColor = boxBack;
        box.ForeColor = ForeColor;
        tlp.RowStyles.Add(new RowStyle());
        tlp.Controls.Add(new Label { Text = label + ":", AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Left, Margin = new Padding(0, 3, 0, 0), UseMnemonic = false }, 0, tlp.RowCount);
        tlp.Controls.Add(box, 1, tlp.RowCount++);
        _fields.Add((key, box, value));
    }

    private void MarkDirty(object? sender, EventArgs e)
    {
        if (!_loading) HasUnsavedChanges = true;
    }

    /// <summary>
    /// Loading clears every edit. Editing is enabled only when the read succeeded and the file is
    /// not read-only; a failed read shows what was read before the error.
    /// </summary>
    public void LoadFile(string path)
    {
        FilePath = path;
        _loading = true;
        ImageHelper.ClearAndDispose(tlp.Controls);
        tlp.RowStyles.Clear();
        tlp.RowCount = 0;
        _fields.Clear();
        bool loaded = false;
        try
        {
            if (!frmExplore.FileReadableWithin(path, 3000))
                throw new IOException(Path.GetFileName(path) + " could not be reached (is the network share offline?)");
            lock (AudioGenieGate.Sync)
            {
                AudioFormatID format = AudioGenie4.AUDIOAnalyzeFile(path);
                if (format == AudioFormatID.UNKNOWN)
                    throw new IOException(Path.GetFileName(path) + " could not be read: " + AudioGenieGate.LastError());
                ReadFields(format);
            }
            loaded = true;
        }
        catch (Exception ex)
        {
            frmFancyMessage.Show("Error loading tags: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        _loading = false;
        HasUnsavedChanges = false;
        bool ro = false;
        try { ro = new FileInfo(path).IsReadOnly; } catch { }
        ReadOnlyFile = ro;
        _loaded = loaded;
        btnOK.Enabled = btnApply.Enabled = CanSave;
        foreach (var field in _fields)
        {
            if (field.Box is TextBox text) text.ReadOnly |= !CanSave;
            else field.Box.Enabled = CanSave;
        }
    }

    /// <summary>
    /// Writes the fields that differ from their loaded values. Nothing dirty is a success; a save
    /// while one runs, or on a read-only or failed load, is refused.
    /// </summary>
    public bool Save()
    {
        if (!HasUnsavedChanges) return true;
        if (_saving || !CanSave) return false;
        string saved = FilePath;
        _saving = true;
        long pausePosition = -1;
        try
        {
            if (!frmExplore.FileReadableWithin(saved, 3000))
                throw new IOException(Path.GetFileName(saved) + " could not be reached (is the network share offline?)");
            if (pauseAction != null) pausePosition = pauseAction(saved);
            lock (AudioGenieGate.Sync)
            {
                // Analysed again inside the lock: another editor may have loaded its own file since.
                if (AudioGenie4.AUDIOAnalyzeFile(saved) == AudioFormatID.UNKNOWN)
                    throw new IOException(Path.GetFileName(saved) + " could not be read: " + AudioGenieGate.LastError());
                foreach (var field in _fields)
                {
                    if (field.Box.Text == field.Loaded) continue;
                    // Only values the user changed are trimmed.
                    if (SettingsManager.Current.AutoTrimStrings && field.Box is TextBox)
                        field.Box.Text = SettingsManager.ProcessTrim(field.Box.Text);
                    WriteField(field.Key, field.Box.Text);
                }
                if (!AudioGenieGate.Succeeded(AudioGenie4.AUDIOSaveChangesToFile(saved)))
                    throw new IOException("saving " + Path.GetFileName(saved) + " failed: " + AudioGenieGate.LastError());
            }
            for (int i = 0; i < _fields.Count; i++)
                _fields[i] = (_fields[i].Key, _fields[i].Box, _fields[i].Box.Text);
            HasUnsavedChanges = false;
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
            _saving = false;
            if (pausePosition >= 0 && resumeAction != null)
                resumeAction(saved, pausePosition);
        }
    }
}
