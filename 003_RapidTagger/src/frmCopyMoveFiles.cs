/*
 * Gathers the settings for one copy or move of a batch of files: the destination folder, whether
 * and how to nest files in tag-named folders, what to do when a name clashes, and, for a move,
 * whether to prune emptied source folders. Every choice starts from the saved settings. Any edit
 * to the folder, the tag-folder switch, or the level ticks and order redraws a sample destination
 * path for the first file. Pressing the accept button runs TryAccept, which validates through
 * Problem, freezes the choices with BuildOptions, saves them back to the settings and closes with
 * OK. Options returns that frozen copy, or builds one from the current controls if accepting never
 * succeeded.
 */
#nullable disable warnings
#nullable enable annotations

#pragma warning disable CA1416 // WinForms front end: Windows-only, as is the rest of the project

using System.Drawing;
using System.Windows.Forms;

namespace RapidTagger;

/// <summary>
/// The small, modal dialog where the user says where the files go, what to do with each one, and whether to
/// recreate tag folders.
/// </summary>
internal sealed class frmCopyMoveFiles : ZoomForm
{
    private static readonly Font DialogFont = new("Segoe UI", 9.75F);
    private static readonly Font HeadingFont = new("Segoe UI Semibold", 14F);

    /// <summary>
    /// Decides which saved folder is read and written, whether the remove-empty box exists, and the
    /// card height (414 for a move, 382 for a copy).
    /// </summary>
    private readonly bool _move;
    private readonly string _verb;          // "Copy" or "Move", capitalised
    private readonly FileRelocation.Item _example;

    // --- the controls, kept so the other handlers can reach them ---
    private readonly TextBox _txtFolder;
    private readonly CheckBox _chkTagFolders;
    private readonly CheckedListBox _lstLevels;
    private readonly FluentButton _btnUp, _btnDown;
    private readonly Label _lblExample, _lblProblem;
    private readonly RadioButton _rbSkip, _rbReplace, _rbKeepBoth;
    /// <summary>
    /// BuildOptions reads this only behind a _move check, so it is never dereferenced on a copy.
    /// </summary>
    private readonly CheckBox? _chkRemoveEmpty;      // Move only; null on a Copy

    /// <summary>
    /// Set only by TryAccept, after validation passes.
    /// </summary>
    private FileRelocation.Options? _options;
    /// <summary>The options the user settled on. Valid once <see cref="DialogResult"/> is OK.</summary>
    public FileRelocation.Options Options => _options ?? BuildOptions();

    public frmCopyMoveFiles(IReadOnlyList<FileRelocation.Item> files, bool move)
    {
        _move = move;
        _verb = move ? "Move" : "Copy";
        // The list must hold at least one file, since the first is read here and drives the
        // example path.
        _example = files[0];

        var settings = SettingsManager.Current;

        Text = _verb + " Files";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = DialogFont;
        BackColor = Fluent.PageBack;

        var text = Fluent.TextPrimary;
        var grey = Fluent.TextSecondary;
        var cardBack = Fluent.CardBack;

        // --- the card ---
        var card = new Panel { BackColor = cardBack, Bounds = new Rectangle(0, 0, 560, move ? 414 : 382) };

        // A count of 1 reads "Copy 1 file"; 3 reads "Move 3 files".
        var heading = new Label
        {
            Text = _verb + " " + files.Count + " file" + (files.Count != 1 ? "s" : ""),
            Font = HeadingFont,
            ForeColor = text,
            AutoSize = false,
            Bounds = new Rectangle(24, 16, 512, 32),
        };

        var folderLabel = Field("To folder", new Rectangle(24, 60, 200, 20), grey);
        _txtFolder = new TextBox
        {
            Text = move ? settings.MoveFilesFolder : settings.CopyFilesFolder,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Fluent.InputBack,
            ForeColor = text,
            Bounds = new Rectangle(24, 82, 424, 25),
        };
        var btnBrowse = new FluentButton { Text = "Browse…", Bounds = new Rectangle(456, 79, 80, 30) };

        _chkTagFolders = Check("Put each file in folders named for its tags, under that folder",
            new Rectangle(24, 120, 512, 22), settings.FilesIntoTagFolders, text, cardBack);

        _lstLevels = new CheckedListBox
        {
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Fluent.InputBack,
            ForeColor = text,
            CheckOnClick = true,
            IntegralHeight = false,
            Bounds = new Rectangle(44, 150, 200, 92),
        };
        // The saved levels come first, ticked and in saved order, then the other tag folder names,
        // unticked; names the first loop already added are skipped.
        var known = FileRelocation.KnownTagFolders(settings.TagFolders);
        foreach (var field in known)
        {
            _lstLevels.Items.Add(field, true);
        }
        foreach (var field in FileRelocation.TagFolderNames)
        {
            if (!known.Contains(field))
            {
                _lstLevels.Items.Add(field, false);
            }
        }

        _btnUp = new FluentButton { Text = "Move Up", Bounds = new Rectangle(256, 150, 100, 30) };
        _btnDown = new FluentButton { Text = "Move Down", Bounds = new Rectangle(256, 186, 100, 30) };

        var exampleLabel = Field("Example", new Rectangle(24, 252, 70, 20), grey);
        _lblExample = new Label
        {
            ForeColor = text,
            AutoSize = false,
            AutoEllipsis = true,
            UseMnemonic = false,
            Bounds = new Rectangle(94, 252, 442, 38),
        };

        var conflict = FileRelocation.ParseConflict(settings.CopyMoveConflict);
        var conflictLabel = Field("If a file with the same name is already there", new Rectangle(24, 300, 512, 20), grey);
        _rbSkip = Radio("Skip it", new Rectangle(44, 322, 90, 22), conflict == FileRelocation.Conflict.Skip, text, cardBack);
        _rbReplace = Radio("Replace it", new Rectangle(140, 322, 100, 22), conflict == FileRelocation.Conflict.Replace, text, cardBack);
        _rbKeepBoth = Radio("Keep both (number the new one)", new Rectangle(250, 322, 286, 22), conflict == FileRelocation.Conflict.KeepBoth, text, cardBack);

        card.Controls.AddRange(new Control[]
        {
            heading, folderLabel, _txtFolder, btnBrowse, _chkTagFolders, _lstLevels, _btnUp, _btnDown,
            exampleLabel, _lblExample, conflictLabel, _rbSkip, _rbReplace, _rbKeepBoth,
        });

        // A move gets the extra checkbox at y 354, which the taller card leaves room for.
        if (move)
        {
            _chkRemoveEmpty = Check("Remove the source folders left empty (and their parents, as they empty in turn)",
                new Rectangle(24, 354, 512, 22), settings.MoveRemovesEmptyFolders, text, cardBack);
            card.Controls.Add(_chkRemoveEmpty);
        }

        // Sits 30 pixels above the card's bottom: at y 352 on a copy and 384 on a move, under the
        // last control.
        _lblProblem = new Label
        {
            ForeColor = Fluent.ErrorText,
            AutoSize = false,
            UseMnemonic = false,
            Bounds = new Rectangle(24, card.Height - 30, 512, 22),
        };
        card.Controls.Add(_lblProblem);

        // --- the buttons, floating outside the card ---
        int buttonsY = card.Bottom + 16;
        // The accept button has no DialogResult of its own, so a failed validation leaves the
        // dialog open; TryAccept sets OK only on success. Cancel closes directly.
        var ok = new FluentButton { Text = _verb, Variant = FluentButtonVariant.Accent, Bounds = new Rectangle(352, buttonsY, 96, 32) };
        var cancel = new FluentButton { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(456, buttonsY, 96, 32) };

        // For a copy, buttonsY is 382 + 16 = 398, giving a client height of 446.
        ClientSize = new Size(560, buttonsY + 48);
        Controls.AddRange(new Control[] { card, ok, cancel });
        AcceptButton = ok;
        CancelButton = cancel;

        // --- wiring ---
        btnBrowse.Click += (_, _) => Browse();
        _btnUp.Click += (_, _) => Shift(-1);
        _btnDown.Click += (_, _) => Shift(+1);
        ok.Click += (_, _) => TryAccept();
        // Any edit clears a stale validation message, so it reappears only on the next failed
        // accept.
        _txtFolder.TextChanged += (_, _) => { _lblProblem.Text = ""; UpdateExample(); };
        _chkTagFolders.CheckedChanged += (_, _) => { _lblProblem.Text = ""; EnableLevels(); UpdateExample(); };
        // ItemCheck fires before the tick actually changes, so CheckedItems still holds the old
        // state here; BeginInvoke postpones the refresh until after the change lands.
        _lstLevels.ItemCheck += (_, _) => BeginInvoke(UpdateExample);

        // Brings the level controls and the example into line with the initial settings before the
        // dialog is shown.
        EnableLevels();
        UpdateExample();

        ActiveControl = _txtFolder;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        FormPlacement.CenterOnOwner(this);
    }

    // ---------------------------------------------------------------------
    // Behaviour
    // ---------------------------------------------------------------------

    private void Browse()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = _verb + " the files to",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
        };
        string current = _txtFolder.Text.Trim();
        // A non-empty folder is preselected in the browser only if the existence check confirms
        // it; otherwise the browser opens at its default.
        if (current.Length > 0 && frmExplore.DirectoryExistsWithin(current, 3000))
        {
            dialog.SelectedPath = current;
        }
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _txtFolder.Text = dialog.SelectedPath;
        }
    }

    private void EnableLevels()
    {
        bool tagFolders = _chkTagFolders.Checked;
        // The level list and its buttons are usable only while tag folders are on; when off,
        // Levels returns nothing regardless of the ticks.
        _btnUp.Enabled = _btnDown.Enabled = _lstLevels.Enabled = tagFolders;
    }

    private void Shift(int by)
    {
        int index = _lstLevels.SelectedIndex;
        int to = index + by;
        // Does nothing with no selection, on Move Up at the top, or on Move Down at the bottom.
        if (index < 0 || to < 0 || to >= _lstLevels.Items.Count)
        {
            return;
        }

        object item = _lstLevels.Items[index];
        // The tick is captured first because Insert adds the item unticked. Moving index 2 up puts
        // the item at 1 with its tick restored, and the selection follows it.
        bool ticked = _lstLevels.GetItemChecked(index);
        _lstLevels.Items.RemoveAt(index);
        _lstLevels.Items.Insert(to, item);
        _lstLevels.SetItemChecked(to, ticked);
        _lstLevels.SelectedIndex = to;
        UpdateExample();
    }

    /// <summary>
    /// Empty when tag folders are off. This is what shapes the example and the options, while
    /// CheckedLevels ignores the switch.
    /// </summary>
    private List<string> Levels() => _chkTagFolders.Checked
        ? CheckedLevels()
        : [];

    private List<string> CheckedLevels()
    {
        var levels = new List<string>();
        // CheckedItems comes in display order, so the list's order is the order handed on as the
        // folder levels.
        foreach (string item in _lstLevels.CheckedItems)
        {
            levels.Add(item);
        }
        return levels;
    }

    /// <summary>Shows where one example file would land, so the levels' effect is visible before commitment.</summary>
    private void UpdateExample()
    {
        string folder = _txtFolder.Text.Trim();
        // A blank folder blanks the example rather than showing a path built on nothing.
        _lblExample.Text = folder.Length == 0
            ? ""
            : FileRelocation.TargetPath(folder, Levels(), _example);
    }

    /// <summary>A description of what stops accepting, or <c>null</c> if nothing does.</summary>
    private string? Problem()
    {
        // Checks run in order: blank, then a bad character or a path that is not fully qualified
        // ("Music" and "\Music" fail, "D:\Music" passes), then whether the root exists, then
        // whether any level is ticked.
        string folder = _txtFolder.Text.Trim();
        if (folder.Length == 0)
        {
            return "Enter the folder to " + _verb.ToLowerInvariant() + " the files to.";
        }
        if (folder.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathFullyQualified(folder))
        {
            return "Enter the folder's full path, such as D:\\Music.";
        }
        // For "D:\Music" the root is "D:\". Only the root is checked; the folder itself may still
        // be missing.
        string root = Path.GetPathRoot(folder) ?? "";
        if (!frmExplore.DirectoryExistsWithin(root, 3000))
        {
            return root + " was not found.";
        }
        if (_chkTagFolders.Checked && CheckedLevels().Count == 0)
        {
            return "Check at least one tag folder, or turn the tag folders off.";
        }
        return null;
    }

    private FileRelocation.Options BuildOptions()
    {
        string folder = _txtFolder.Text.Trim();
        // Normalises the path; if that throws one of these, the trimmed text is kept as typed.
        try { folder = Path.GetFullPath(folder); } catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { }

        // Replace wins over Keep Both, and Skip is the fallback if neither is checked.
        var conflict = _rbReplace.Checked ? FileRelocation.Conflict.Replace
                     : _rbKeepBoth.Checked ? FileRelocation.Conflict.KeepBoth
                     : FileRelocation.Conflict.Skip;

        return new FileRelocation.Options(folder, _move, Levels(), conflict,
            RemoveEmptyFolders: _move && _chkRemoveEmpty!.Checked);
    }

    private void TryAccept()
    {
        string? problem = Problem();
        if (problem != null)
        {
            _lblProblem.Text = problem;
            // Focus returns to the folder box whichever check failed.
            _txtFolder.Focus();
            return;
        }

        _options = BuildOptions();

        // The folder and the choices are what the next batch would want to start from, so they are remembered.
        var settings = SettingsManager.Current;
        if (_move)
        {
            // The saved folder is the normalised one from BuildOptions, not the raw text.
            settings.MoveFilesFolder = _options.Folder;
        }
        else
        {
            settings.CopyFilesFolder = _options.Folder;
        }
        settings.FilesIntoTagFolders = _chkTagFolders.Checked;
        // Saves the ticked levels even when tag folders are off, so they come back ticked next
        // time.
        settings.TagFolders = CheckedLevels();
        // Stored as the enum's name and read back through ParseConflict when the dialog next
        // opens.
        settings.CopyMoveConflict = _options.Conflict.ToString();
        if (_move)
        {
            settings.MoveRemovesEmptyFolders = _options.RemoveEmptyFolders;
        }
        SettingsManager.Save();

        // Setting DialogResult on the modal form closes it, and Options then returns _options.
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// UseMnemonic is off, so an ampersand in the text shows as typed instead of marking an access
    /// key.
    /// </summary>
    private static Label Field(string text, Rectangle bounds, Color grey) => new()
    {
        Text = text,
        ForeColor = grey,
        AutoSize = false,
        UseMnemonic = false,
        TextAlign = ContentAlignment.MiddleLeft,
        Bounds = bounds,
    };

    private static CheckBox Check(string text, Rectangle bounds, bool on, Color foreColor, Color cardBack) => new()
    {
        Text = text,
        ForeColor = foreColor,
        BackColor = cardBack,
        AutoSize = false,
        UseMnemonic = false,
        Bounds = bounds,
        Checked = on,
    };

    private static RadioButton Radio(string text, Rectangle bounds, bool on, Color foreColor, Color cardBack) => new()
    {
        Text = text,
        ForeColor = foreColor,
        BackColor = cardBack,
        AutoSize = false,
        UseMnemonic = false,
        Bounds = bounds,
        Checked = on,
    };
}
