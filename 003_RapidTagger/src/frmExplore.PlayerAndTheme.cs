using OBBETIX.VideoPlayer;

namespace RapidTagger;

/// <summary>
/// The preview player, the Search Online panel's sections, provider selector and account strip,
/// the theme, zoom and icons, and the Edit menu.
/// </summary>
public partial class frmExplore : ZoomForm
{
    private static readonly int[] ZoomPercents = [80, 90, 100, 110, 125, 150, 175, 200];

    private void InitializeMediaPlayer()
    {
        myPlayer = new Player();
        myPlayer.Display.Window = pnlVideo;
        myPlayer.Events.MediaPositionChanged += MyPlayer_MediaPositionChanged;
        myPlayer.Events.MediaEnded += MyPlayer_MediaEnded;
        btnPlayStop.Click += BtnPlayStop_Click;
        // Audio-only media draw nothing on the panel, so their cover art shows as its background.
        pnlVideo.BackgroundImageLayout = ImageLayout.Zoom;

        // Seeking: while the button is held the bar and position follow the pointer and the
        // position events are ignored; releasing it seeks there.
        void Drag(int x)
        {
            tbProgress.Value = (int)((long)tbProgress.Maximum * Math.Max(0, Math.Min(x, tbProgress.Width)) / Math.Max(1, tbProgress.Width));
            lblPos.Text = AudioDuration.Display(tbProgress.Value);
        }
        tbProgress.Cursor = Cursors.Hand;
        tbProgress.MouseDown += (s, e) =>
        {
            if (myPlayer == null || !myPlayer.Has.Media) return;
            isUserSeeking = true;
            Drag(e.X);
        };
        tbProgress.MouseMove += (s, e) => { if (isUserSeeking) Drag(e.X); };
        tbProgress.MouseUp += (s, e) =>
        {
            if (!isUserSeeking) return;
            isUserSeeking = false;
            if (myPlayer != null && myPlayer.Has.Media)
                myPlayer.Position.FromBegin = TimeSpan.FromMilliseconds(tbProgress.Value);
        };
    }

    // Play/Stop toggle for the selected file.
    private async void BtnPlayStop_Click(object? sender, EventArgs e)
    {
        if (myPlayer == null) return;
        if (myPlayer.Playing || myPlayer.Paused)
        {
            myPlayer.Stop();
            ResetPlaybackUI();
            return;
        }

        string path = txtSelected.Text;
        if (string.IsNullOrEmpty(path) || !ReachableOrSay(path)) return;
        try
        {
            myPlayer.Play(path);
        }
        catch (IOException ex)
        {
            sbStatus.Text = Path.GetFileName(path) + " cannot be played: " + ex.Message;
            return;
        }
        int generation = ++_playGeneration;
        btnPlayStop.ImageIndex = 3;
        tbProgress.Maximum = (int)myPlayer.Media.Length.TotalMilliseconds;
        lblLength.Text = AudioDuration.Display(myPlayer.Media.Length);
        if (!myPlayer.Has.AudioOnly) return;

        // The cover is read off the UI thread; by the time it arrives another file may be
        // playing, or none, and then it is dropped.
        var media = myPlayer.Media;
        var md = await Task.Run(() => media.GetMetadata());
        if (generation == _playGeneration && myPlayer != null && myPlayer.Has.Media)
            SetPlayerCover(md);
        else
            md?.Image?.Dispose();
    }

    private void MyPlayer_MediaPositionChanged(object? sender, EventArgs e)
    {
        if (isUserSeeking || myPlayer == null) return;
        TimeSpan length = myPlayer.Media.Length, position = myPlayer.Position.FromBegin;
        tbProgress.Maximum = (int)length.TotalMilliseconds;
        tbProgress.Value = (int)Math.Min(length.TotalMilliseconds, position.TotalMilliseconds);
        lblPos.Text = AudioDuration.Display(position);
        lblLength.Text = AudioDuration.Display(length);
    }

    private void MyPlayer_MediaEnded(object? sender, EventArgs e) => ResetPlaybackUI();

    // Back to stopped: empty bar, zero times, and the Play button (its disabled look when no
    // file is selected).
    private void ResetPlaybackUI()
    {
        isUserSeeking = false;
        tbProgress.Value = 0;
        lblPos.Text = "00:00";
        lblLength.Text = "00:00";
        btnPlayStop.ImageIndex = string.IsNullOrEmpty(txtSelected.Text) ? 0 : 2;
    }

    // Shows the cover of the playing file on the video panel (null clears it) and frees the
    // previous one.
    private void SetPlayerCover(OBBETIX.VideoPlayer.Metadata? md)
    {
        var previous = _coverMetadata;
        _coverMetadata = md;
        pnlVideo.BackgroundImage = md?.Image;
        if (previous != null && previous != md)
            previous.Image?.Dispose();
    }

    /// <summary>
    /// Before tags are written to <paramref name="path"/>: if that file is playing, stops it so
    /// the file is free and returns the position (ms) to resume at; otherwise -1, and playback is
    /// left alone.
    /// </summary>
    private long PauseForTagWrite(string path)
    {
        if (myPlayer == null || !(myPlayer.Playing || myPlayer.Paused)
            || !string.Equals(myPlayer.Media.GetName(), path, StringComparison.OrdinalIgnoreCase))
            return -1;
        _tagWriteWasPlaying = myPlayer.Playing;
        _tagWriteWasPaused = myPlayer.Paused;
        long position = (long)myPlayer.Position.FromBegin.TotalMilliseconds;
        myPlayer.Stop();
        ResetPlaybackUI();
        return position;
    }

    /// <summary>
    /// After the tag write: plays <paramref name="path"/> on from <paramref name="position"/>
    /// (paused again if it was), while it is still the selected file. A negative position means
    /// nothing was paused.
    /// </summary>
    private void ResumeAfterTagWrite(string path, long position)
    {
        if (position < 0 || _noResumeAfterTagWrite || myPlayer == null || myPlayer.Has.Media
            || !string.Equals(txtSelected.Text, path, StringComparison.OrdinalIgnoreCase))
            return;
        BtnPlayStop_Click(null, EventArgs.Empty);
        if (!myPlayer.Has.Media) return;
        myPlayer.Position.FromBegin = TimeSpan.FromMilliseconds(position);
        if (_tagWriteWasPaused) myPlayer.Pause();
    }

    // One titled section of the Search Online panel; the caller sets its height and adds its
    // bottom-docked buttons under the 47 px title band.
    private void CreateTaggingPanel(out Panel panel, string title, DockStyle dock)
    {
        panel = new Panel { Dock = dock, Padding = new Padding(12, 0, 12, 0) };
        panel.Controls.Add(new HeaderLabel
        {
            Text = title, Dock = DockStyle.Top, Height = 47, Padding = new Padding(0, 12, 0, 0),
            Font = new Font("Segoe UI", 10, FontStyle.Bold)
        });
    }

    // The provider tabs: each shows only its own sections, and a choice made after start-up is
    // saved.
    private Control CreateSearchProviderSelector()
    {
        // The selector's track and pill are light in both themes, so its selected name is dark.
        segProviders = new SegmentedSelector { Items = ["Ixrario", "MusicBrainz", "Discogs"], Dock = DockStyle.Fill, ForeColor = Color.FromArgb(27, 27, 27) };
        segProviders.SelectedIndexChanged += (s, e) =>
        {
            string provider = segProviders.Items[segProviders.SelectedIndex];
            pnlIdCatalog.Visible = provider == "Ixrario";
            pnlMusicBrainz.Visible = pnlMusicBrainzTools.Visible = provider == "MusicBrainz";
            pnlDiscogs.Visible = provider == "Discogs";
            if (!_searchProviderRestored || SettingsManager.Current == null) return;
            SettingsManager.Current.SearchProvider = provider;
            SettingsManager.Save();
        };
        var host = new Panel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(12, 12, 12, 8) };
        host.Controls.Add(segProviders);
        return host;
    }

    private void SelectSavedSearchProvider()
    {
        int saved = Array.IndexOf(segProviders.Items, SettingsManager.Current?.SearchProvider);
        if (saved >= 0) segProviders.SelectedIndex = saved;
        _searchProviderRestored = true;
    }

    // The Ixrario sign-in line: "Sign in" starts the browser sign-in (Cancel ends it), and when
    // signed in the account name opens the account menu.
    private Control CreateSearchAccountStrip()
    {
        pnlSearchAccount = new Panel { Height = 44, Padding = new Padding(0, 14, 0, 8) };
        lblAccountIcon = new Label
        {
            Dock = DockStyle.Left, Width = 24, TextAlign = ContentAlignment.TopCenter,
            Font = Fluent.GlyphFont(11f), Text = FluentIcons.Available ? "\uE77B" : ""
        };
        lnkAccount = new LinkLabel { Dock = DockStyle.Fill, AutoEllipsis = true };
        lnkAccountCancel = new LinkLabel { Text = "Cancel", Dock = DockStyle.Right, Width = 50, TextAlign = ContentAlignment.TopRight, Visible = false };
        Fluent.StyleLink(lnkAccount);
        Fluent.StyleLink(lnkAccountCancel);
        pnlSearchAccount.Controls.Add(lnkAccount);
        pnlSearchAccount.Controls.Add(lnkAccountCancel);
        pnlSearchAccount.Controls.Add(lblAccountIcon);

        mnuAccount = new ContextMenuStrip();
        mnuAccount.Items.Add("Ixrario Account && API Keys...", null, mnuToolsApiKeys_Click);
        mnuAccount.Items.Add("Sign out", null, async (s, e) => await IxrarioAuth.SignOutAsync());

        void ShowAccount()
        {
            lnkAccount.Text = _panelSignInCts != null ? "Waiting for the browser sign-in..."
                : IxrarioAuth.Describe() ?? "Sign in to Ixrario";
            lnkAccountCancel.Visible = _panelSignInCts != null;
        }
        lnkAccountCancel.LinkClicked += (s, e) => _panelSignInCts?.Cancel();
        lnkAccount.LinkClicked += async (s, e) =>
        {
            if (_panelSignInCts != null) return;
            if (IxrarioAuth.IsSignedIn)
            {
                mnuAccount.Show(lnkAccount, new Point(0, lnkAccount.Height));
                return;
            }
            using var cts = new CancellationTokenSource();
            _panelSignInCts = cts;
            ShowAccount();
            string? notice;
            try
            {
                notice = await IxrarioAuth.SignInAsync(cts.Token);
            }
            catch (Exception ex)
            {
                notice = "The sign-in failed: " + ex.Message;
            }
            finally
            {
                _panelSignInCts = null;
            }
            if (IsDisposed) return;
            ShowAccount();
            Activate();
            if (!string.IsNullOrEmpty(notice))
                frmFancyMessage.Show(this, notice, "Ixrario Sign In", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };

        // Changed may come from a worker thread (a token refresh), and outlives this window.
        Action changed = () =>
        {
            try
            {
                if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(ShowAccount));
            }
            catch (InvalidOperationException)
            {
            }
        };
        IxrarioAuth.Changed += changed;
        pnlSearchAccount.Disposed += (s, e) => IxrarioAuth.Changed -= changed;
        ShowAccount();
        return pnlSearchAccount;
    }

    // No selection check here: RunAudioSearch itself asks for a file when the text is empty.
    private void ExecuteAudioSearch(string path)
    {
        if (!string.IsNullOrEmpty(path) && !SettleTagEditorBefore(path)) return;
        AudioFingerprintWorkflow.RunAudioSearch(path, this, () => PauseForTagWrite(path), pos => ResumeAfterTagWrite(path, pos),
            tagged => { UpdateGridRow(tagged); UpdateMetadataCards(txtSelected.Text); });
    }

    // The window keeps the palette it started with (Fluent reads the theme once), so a theme
    // chosen from the menu is saved and shows after a restart.
    private string CurrentThemeName => Fluent.Dark ? "Dark" : "Light";

    private void ChangeTheme(string theme, bool fromUser)
    {
        mnuViewThemeDark.Checked = theme == "Dark";
        mnuViewThemeLight.Checked = theme != "Dark";
        BackColor = menuStrip1.BackColor = statusStrip1.BackColor = Fluent.PageBack;
        ForeColor = Fluent.TextPrimary;
        txtSelected.BackColor = Fluent.InputBack;
        txtSelected.ForeColor = Fluent.TextPrimary;
        foreach (Control list in new Control[] { fGrid, tvwFolders })
        {
            if (list == null) continue;
            list.BackColor = Fluent.CardBack;
            list.ForeColor = Fluent.TextPrimary;
        }
        ApplyFluentGridTheme();
        ApplyExplorerTreeTheme();

        if (!fromUser || SettingsManager.Current == null) return;
        SettingsManager.Current.Theme = theme;
        SettingsManager.Save();
        if (theme != CurrentThemeName)
            OfferRestart("The theme");
    }

    // Theme and zoom are applied as windows are built; a restart shows a new choice everywhere.
    private void OfferRestart(string change)
    {
        if (frmFancyMessage.Show(this, change + " changes when RapidTagger restarts.\n\nRestart now?", "Restart RapidTagger",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        _restartAfterClose = true;
        Close();
        // A refused close (e.g. unsaved tag edits kept) must not restart at a later exit.
        _restartAfterClose = false;
    }

    // The menu items built in code: Edit > Convert Tag (the Designer left Edit empty) and
    // View > Zoom.
    private void InitializeZoomMenu()
    {
        mnuEdit.DropDownItems.Add(new ToolStripMenuItem("Convert Tag...", null, mnuEditConvertTag_Click) { Name = "mnuEditConvertTag" });

        var mnuViewZoom = new ToolStripMenuItem("Zoom") { Name = "mnuViewZoom" };
        foreach (int percent in ZoomPercents)
        {
            var item = new ToolStripMenuItem(percent + " %") { Checked = percent == (SettingsManager.Current?.ZoomPercent ?? 100) };
            item.Click += (s, e) =>
            {
                foreach (ToolStripMenuItem other in mnuViewZoom.DropDownItems)
                    other.Checked = other == item;
                if (SettingsManager.Current == null || SettingsManager.Current.ZoomPercent == percent) return;
                SettingsManager.Current.ZoomPercent = percent;
                SettingsManager.Save();
                OfferRestart("The zoom");
            };
            mnuViewZoom.DropDownItems.Add(item);
        }
        mnuView.DropDownItems.Add(mnuViewZoom);
    }

    // In a narrow window the search column is too small for the labelled Search Online toggle,
    // which then shows its icon only.
    private void InitializeNarrowLayout()
    {
        pnlSearch.Resize += (s, e) =>
        {
            bool narrow = pnlSearch.Width < ZoomPx(160);
            btnSearchOnline.Text = narrow ? "" : " Search Online";
            btnSearchOnline.Width = ZoomPx(narrow ? 40 : 140);
            btnSearchOnline.Left = pnlSearch.Width - btnSearchOnline.Width - ZoomPx(10);
        };
    }

    // The Designer's image lists, redrawn from the icon font when it is installed. Without it
    // the placeholders stay, and the green fingerprint is the blue one recoloured.
    private void InitializeIcons()
    {
        if (FluentIcons.Available)
        {
            FluentIcons.FillToolBar(imgPng32);
            FluentIcons.FillPlayer(imgPng24);
            FluentIcons.FillSmall(imgPng16);
            FluentIcons.FillFileList(imgPngNew16);
        }
        else
            imgPngNew16.Images.Add("Fingerprint-green.png", SwapBlueGreen(imgPngNew16.Images["Fingerprint-blue.png"]));
    }
}
