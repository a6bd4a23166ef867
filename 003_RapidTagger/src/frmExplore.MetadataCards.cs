using AudioGenie;

namespace RapidTagger;

/// <summary>
/// The selected file's metadata cards, and the side panel the tag editors open in.
/// </summary>
public partial class frmExplore : ZoomForm
{
    // --- Metadata cards ---------------------------------------------------------------------------

    /// <summary>
    /// Builds the cards under the file name: ID3v2 (with its cover and the Details link), ID3v1,
    /// APE, the format's Metadata card and Details, each hidden until a file fills it; the edit
    /// buttons in their headers; and the editor panel to their right.
    /// </summary>
    private void InitializeMetadataCards()
    {
        ttCardEdit = new ToolTip();
        pnlId3v2 = CreateCard("ID3v2", out lblId3v2Data, out lblId3v2Footer, out lnkId3v2Details);
        pnlId3v1 = CreateCard("ID3v1", out lblId3v1Data, out lblId3v1Footer, out _);
        pnlApe = CreateCard("APE", out lblApeData, out lblApeFooter, out _);
        CreateFormatTagsCard(title => ((RoundedCard)CreateCard(title, out var data, out var footer, out _), data, footer));
        pnlMeta = CreateCard("Details", out lblMetaData, out lblMetaFooter, out _);

        // The cover sits in the top-right corner, as on the Metadata card.
        picId3v2 = new PictureBox
        {
            Size = new Size(56, 56),
            Location = new Point(pnlId3v2.ClientSize.Width - pnlId3v2.Padding.Right - 56 - 6, pnlId3v2.Padding.Top + 25 + 6),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent
        };
        pnlId3v2.Controls.Add(picId3v2);
        picId3v2.BringToFront();
        lblId3v2Data.Padding = new Padding(5, 5, 68, 5);
        // Details opens the whole tag, frame by frame, in Tag Surgery.
        lnkId3v2Details.LinkClicked += (s, e) =>
        {
            string path = txtSelected.Text;
            if (!ReachableOrSay(path) || !SettleTagEditorBefore(path))
                return;
            using (var surgery = new frmSurgery(path, BackColor, ForeColor, CurrentThemeName, PauseForTagWrite, ResumeAfterTagWrite))
                surgery.ShowDialog(this);
            UpdateGridRow(path);
            if (txtSelected.Text == path)
                UpdateMetadataCards(path);
        };

        btnEditId3v2Card = CardEditButton(pnlId3v2, "Edit the ID3v2 tag", ExecuteEditTag);
        btnEditId3v1Card = CardEditButton(pnlId3v1, "Edit the ID3v1 tag", OpenId3v1Editor);
        btnEditFormatCard = CardEditButton(pnlFormatTags, "Edit the tags", OpenMetadataEditor);

        flpMetadata = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
        flpMetadata.Controls.AddRange(new Control[] { pnlId3v2, pnlId3v1, pnlApe, pnlFormatTags, pnlMeta });
        foreach (Control card in flpMetadata.Controls)
            card.Visible = false;

        lblTagEditor = new Label
        {
            Dock = DockStyle.Top, Height = 25, Font = new Font("Segoe UI", 10, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, UseMnemonic = false
        };
        pnlTagEditor = new Panel
        {
            Dock = DockStyle.Right, Width = TagEditorWidth + TagEditorGap, Visible = false,
            Padding = new Padding(0, TagEditorGap, TagEditorGap, TagEditorGap)
        };
        pnlTagEditor.Controls.Add(lblTagEditor);

        // Both sit under the file name; the cards take the room the editor leaves.
        pnlBody.Padding = new Padding(0, txtSelected.Bottom, 0, 0);
        pnlBody.Controls.Add(pnlTagEditor);
        pnlBody.Controls.Add(flpMetadata);
        flpMetadata.BringToFront();
    }

    /// <summary>An edit glyph in a card's header that opens the selected file in an editor.</summary>
    private Label CardEditButton(Panel card, string tip, Action<string> open)
    {
        var button = new Label
        {
            Text = Fluent.IconFontFamily.Length == 0 ? "✎" : "\uE70F",
            Font = Fluent.GlyphFont(10f),
            Tag = CardEditTag,
            AutoSize = false,
            Size = new Size(25, 25),
            Location = new Point(card.ClientSize.Width - card.Padding.Right - 25, card.Padding.Top),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent,
            Cursor = Cursors.Hand
        };
        ttCardEdit.SetToolTip(button, tip);
        button.Click += (s, e) =>
        {
            if (txtSelected.Text.Length > 0)
                open(txtSelected.Text);
        };
        card.Controls.Add(button);
        button.BringToFront();
        return button;
    }

    /// <summary>
    /// Fills the cards from the file, read once under the library gate; "" or a file that cannot
    /// be read hides them. An open editor on this file with nothing unsaved shows the file anew.
    /// </summary>
    private void UpdateMetadataCards(string path)
    {
        foreach (Control card in flpMetadata.Controls)
            card.Visible = false;
        if (!string.IsNullOrEmpty(path) && FileReadableWithin(path))
        {
            lock (AudioGenieGate.Sync)
            {
                AudioFormatID format = AudioGenie4.AUDIOAnalyzeFile(path);
                if (format != AudioFormatID.UNKNOWN)
                    FillMetadataCards(format, path);
            }
        }
        // Not from the editor's own save: it shows what it saved.
        if (TagEditorOpen && !_tagEditorSaving && SamePath(_activeTagEditor!.FilePath, path) && !_activeTagEditor.HasUnsavedChanges)
            LoadIntoTagEditor(path);
    }

    /// <summary>Fills and shows the cards of the file analysed last.</summary>
    private void FillMetadataCards(AudioFormatID format, string path)
    {
        if (format == AudioFormatID.MPEG)
        {
            bool v1 = AudioGenie4.ID3V1Exists();
            var lines = new List<string>();
            Add(lines, "Title", AudioGenie4.ID3V1Title);
            Add(lines, "Artist", AudioGenie4.ID3V1Artist);
            Add(lines, "Album", AudioGenie4.ID3V1Album);
            Add(lines, "Year", AudioGenie4.ID3V1Year);
            Add(lines, "Track", AudioGenie4.ID3V1Track);
            Add(lines, "Genre", AudioGenie4.ID3V1Genre);
            Add(lines, "Comment", AudioGenie4.ID3V1Comment);
            lblId3v1Data.Text = !v1 ? "No ID3v1 tag" : lines.Count > 0 ? string.Join("\n", lines) : "No fields";
            // A track number makes it ID3v1.1.
            lblId3v1Footer.Text = !v1 ? "" : AudioGenie4.ID3V1Track.Length > 0 ? "ID3v1.1" : "ID3v1.0";
            pnlId3v1.Visible = true;

            bool v2 = AudioGenie4.ID3V2Exists();
            lines.Clear();
            Add(lines, "Title", AudioGenie4.ID3V2Title);
            Add(lines, "Artist", AudioGenie4.ID3V2Artist);
            Add(lines, "Album Artist", AudioGenie4.ID3V2GetTextFrame(ID3V2FRAMES.ID3F_TPE2));
            Add(lines, "Album", AudioGenie4.ID3V2Album);
            // A 2.4 tag has the recording time instead of the year.
            Add(lines, "Year", AudioGenie4.ID3V2Year is { Length: > 0 } year ? year : AudioGenie4.ID3V2RecordingTime);
            Add(lines, "Track", AudioGenie4.ID3V2Track);
            Add(lines, "Genre", AudioGenie4.ID3V2Genre);
            Add(lines, "Composer", AudioGenie4.ID3V2GetTextFrame(ID3V2FRAMES.ID3F_TCOM));
            Add(lines, "BPM", AudioGenie4.ID3V2BeatsPerMinute);
            short comment = AudioGenieGate.MainCommentIndex();
            if (comment > 0)
                Add(lines, "Comment", AudioGenie4.ID3V2GetComment(comment));
            lblId3v2Data.Text = !v2 ? "No ID3v2 tag" : lines.Count > 0 ? string.Join("\n", lines) : "No fields";
            lblId3v2Footer.Text = v2 ? "ID3v" + AudioGenie4.ID3V2GetVersion() : "";
            lnkId3v2Details.Visible = v2;
            ImageHelper.Replace(picId3v2, Id3v2Cover() ?? NoArtPicture.Create(picId3v2.ClientSize));
            pnlId3v2.Visible = true;
        }

        if (AudioGenie4.APEExists())
        {
            var ape = new CameraLines { apeLines = new List<string>() };
            foreach (string key in AudioGenie4.APEGetItemKeys().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                AddCameraLine(key, AudioGenie4.APEGetUserItem(key), ref ape);
            lblApeData.Text = ape.apeLines.Count > 0 ? string.Join("\n", ape.apeLines) : "No fields";
            lblApeFooter.Text = "APEv2";
            pnlApe.Visible = true;
        }

        bool editable = TagEditorMetadata.Handles(path);
        pnlFormatTags.Visible = ShowFormatTags(format, editable);
        btnEditFormatCard.Visible = editable;
        ttCardEdit.SetToolTip(lblFormatTagsData, FormatName(format, path));

        var details = new List<string>();
        var length = TimeSpan.FromMilliseconds(AudioGenie4.AUDIOGetDurationMillis());
        Add(details, "Length", $"{(int)length.TotalMinutes}:{length.Seconds:00}");
        Add(details, "Bitrate", AudioGenie4.AUDIOGetBitrate() is > 0 and var kbps ? kbps + " kbps" : "");
        Add(details, "Sample rate", AudioGenie4.AUDIOGetSampleRate() is > 0 and var hz ? hz + " Hz" : "");
        Add(details, "Channels", AudioGenie4.AUDIOGetChannelMode());
        if (_audioNote.Length > 0)
            details.Add(_audioNote);
        lblMetaData.Text = string.Join("\n", details);
        lblMetaFooter.Text = FormatName(format, path);
        pnlMeta.Visible = true;
    }

    /// <summary>The ID3v2 tag's first picture as a card thumbnail, or null.</summary>
    private static Image? Id3v2Cover()
    {
        try
        {
            if (AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_APIC) == 0)
                return null;
            byte[]? picture = AudioGenie4.ID3V2GetPictureArray(1);
            if (picture == null || picture.Length == 0)
                return null;
            using var ms = new MemoryStream(picture);
            using var image = Image.FromStream(ms);
            return ImageHelper.Thumbnail(image, new Size(112, 112));
        }
        catch
        {
            return null;
        }
    }

    // --- Tag editor panel -------------------------------------------------------------------------

    private bool TagEditorOpen => _activeTagEditor != null;

    private void ExecuteEditTag(string path)
        => OpenTagEditor(ref _tagEditorV2, () => new TagEditorId3v2(PauseForTagWrite, ResumeAfterTagWrite, BackColor, ForeColor, CurrentThemeName), path);

    private void OpenId3v1Editor(string path)
        => OpenTagEditor(ref _tagEditorV1, () => new TagEditorId3v1(PauseForTagWrite, ResumeAfterTagWrite, BackColor, ForeColor, CurrentThemeName), path);

    private void OpenMetadataEditor(string path)
        => OpenTagEditor(ref _tagEditorMeta, () => new TagEditorMetadata(PauseForTagWrite, ResumeAfterTagWrite, BackColor, ForeColor, CurrentThemeName), path);

    /// <summary>
    /// Shows the panel with this editor (made the first time) on the file, once the open editor
    /// may be left.
    /// </summary>
    private void OpenTagEditor<T>(ref T editor, Func<T> create, string path) where T : UserControl, ITagEditor
    {
        if (TagEditorOpen && (!ReferenceEquals(_activeTagEditor, editor) || !SamePath(_activeTagEditor!.FilePath, path))
            && !ConfirmLeaveTagEditor(false))
            return;
        if (editor == null)
        {
            editor = create();
            editor.Dock = DockStyle.Fill;
            editor.Saved += TagEditor_Saved;
            editor.CloseRequested += TagEditor_CloseRequested;
            pnlTagEditor.Controls.Add(editor);
            // In front of the title, so it docks last and fills the room below it.
            editor.BringToFront();
        }
        foreach (Control control in pnlTagEditor.Controls)
        {
            if (control is ITagEditor)
                control.Visible = ReferenceEquals(control, editor);
        }
        _activeTagEditor = editor;
        pnlTagEditor.Visible = true;
        LoadIntoTagEditor(path);
    }

    private void LoadIntoTagEditor(string path)
    {
        string kind = _activeTagEditor is TagEditorId3v2 ? "ID3v2" : _activeTagEditor is TagEditorId3v1 ? "ID3v1" : "Tags";
        lblTagEditor.Text = kind + " – " + Path.GetFileName(path);
        _activeTagEditor!.LoadFile(path);
    }

    private void CloseTagEditor()
    {
        _activeTagEditor = null;
        pnlTagEditor.Visible = false;
    }

    // A save in the editor refreshes the file's row and, while it is the selected file, its cards.
    private void TagEditor_Saved(object? sender, EventArgs e)
    {
        string path = ((ITagEditor)sender!).FilePath;
        _tagEditorSaving = true;
        try
        {
            UpdateGridRow(path);
            if (SamePath(txtSelected.Text, path))
                UpdateMetadataCards(path);
        }
        finally
        {
            _tagEditorSaving = false;
        }
    }

    // OK (after its save) and Close: edits not saved are asked about first.
    private void TagEditor_CloseRequested(object? sender, EventArgs e)
    {
        if (ConfirmLeaveTagEditor(false))
            CloseTagEditor();
    }

    /// <summary>
    /// Unsaved edits in the editor are saved or dropped before the caller goes on. False, and
    /// nothing done, when the user keeps them, the save fails, or the question is already open.
    /// Dropped edits are undone by reading the file again, or, with revert false (the caller is
    /// about to rebuild the list or close), go with the editor, which closes.
    /// </summary>
    private bool ConfirmLeaveTagEditor(bool revert = true)
    {
        if (!TagEditorOpen || !_activeTagEditor!.HasUnsavedChanges)
            return true;
        if (_confirmingLeave)
            return false;
        _confirmingLeave = true;
        try
        {
            DialogResult answer = frmFancyMessage.Show(this,
                "The tags of " + Path.GetFileName(_activeTagEditor.FilePath) + " have changes that are not saved.\n\nSave them?",
                "Unsaved Tag Changes", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Yes)
                return _activeTagEditor.Save();
            if (answer != DialogResult.No)
                return false;
            if (revert)
                LoadIntoTagEditor(_activeTagEditor.FilePath);
            else
                CloseTagEditor();
            return true;
        }
        finally
        {
            _confirmingLeave = false;
        }
    }

    /// <summary>
    /// Before a dialog writes tags to <paramref name="path"/> (null: to many files), the editor's
    /// unsaved edits of that file are settled; false when they are kept or their save fails.
    /// </summary>
    private bool SettleTagEditorBefore(string? path)
        => !TagEditorOpen || (path != null && !SamePath(_activeTagEditor!.FilePath, path)) || ConfirmLeaveTagEditor();

    /// <summary>
    /// A row change may leave the editor's file once its unsaved edits are settled; when they are
    /// kept, the grid goes back to that file.
    /// </summary>
    private bool TagEditorAllowsRowChange(string nextPath)
    {
        if (!TagEditorOpen || _tagEditorSaving || SamePath(_activeTagEditor!.FilePath, nextPath) || ConfirmLeaveTagEditor())
            return true;
        int back = _virtualRows.FindIndex(v => SamePath(v.Path, _activeTagEditor.FilePath));
        fGrid.CurRowChanged -= FGrid_CurRowChanged;
        try
        {
            if (back >= 0 && back < fGrid.Rows.Count)
                fGrid.SetCurRow(back);
        }
        finally
        {
            fGrid.CurRowChanged += FGrid_CurRowChanged;
        }
        return false;
    }

    /// <summary>
    /// The open editor moves to the newly selected file: an MP3 stays in the ID3v1 editor when that
    /// is open and goes to the ID3v2 editor otherwise; the metadata editor's formats go to it; any
    /// other file, or none, closes the panel.
    /// </summary>
    private void TagEditorFollowSelection(string path)
    {
        if (!TagEditorOpen || SamePath(_activeTagEditor!.FilePath, path))
            return;
        if (TagEditorId3v1.Handles(path) && _activeTagEditor is TagEditorId3v1)
            OpenId3v1Editor(path);
        else if (TagEditorId3v1.Handles(path))
            ExecuteEditTag(path);
        else if (TagEditorMetadata.Handles(path))
            OpenMetadataEditor(path);
        else
            CloseTagEditor();
    }
}
