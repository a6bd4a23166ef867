using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using TenTec.Windows.iGridLib;

namespace RapidTagger
{
  public partial class frmExplore : ZoomForm
  {
    // Repoint one virtual row to a new path after an in-place rename. A row that
    // already carries the new path is dropped first; the renamed row gets its new
    // path and display name, its loaded-path entry moves with it, and the row is
    // re-sorted.
    void RepointFileRow(string path, string newPath)
    {
      // Case-insensitive, so a rename that only changes case keeps the row and skips the removal
      // of a duplicate.
      bool samePath = string.Equals(path, newPath, StringComparison.OrdinalIgnoreCase);
      // Removing the row that already holds the new path first keeps the list from having two rows
      // for one file.
      if (!samePath) RemoveFileRow(newPath);
      int index = _virtualRows.FindIndex(v => v.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
      if (index >= 0) {
        _virtualRows[index].Path = newPath;
        _virtualRows[index].Name = Path.GetFileNameWithoutExtension(newPath);
        if (!samePath) ForgetLoadedPath(path);
        // TryAdd leaves an existing entry as it is, so a case-only rename adds no second entry.
        _loadedPaths.TryAdd(newPath, 0);
        fGrid.Invalidate();
        ResortRow(index);
      }
      // Keep the player's text, the metadata cards and the tag editor in step with
      // the file's new name.
      if (string.Equals(txtSelected.Text, path, StringComparison.OrdinalIgnoreCase)) {
        txtSelected.Text = newPath;
        UpdateMetadataCards(newPath);
      }
      if (TagEditorOpen && string.Equals(_activeTagEditor!.FilePath, path, StringComparison.OrdinalIgnoreCase))
        LoadIntoTagEditor(newPath);
    }

    // Remove the rows of several deleted or moved-away files in one pass: ONE grid
    // row-count change for the lot, where looping RemoveFileRow would rebind the
    // grid once per file. Path comparisons are case-insensitive, as on the single
    // remove.
    void RemoveFileRows(IEnumerable<string> paths)
    {
      var gone = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
      // Returns early when no listed row is affected, so the grid is neither rebound nor moved.
      if (gone.Count == 0 || !_virtualRows.Exists(v => gone.Contains(v.Path))) return;
      string? selected = SelectedRowPath();
      bool selectedGone = selected != null && gone.Contains(selected);
      int scroll = fGrid.VScrollBar.Value;
      // Where the selection's row sits once the gone rows are out, so the next file
      // after it can take over.
      int target = -1;
      if (selectedGone) {
        int selIdx = _virtualRows.FindIndex(v => v.Path.Equals(selected, StringComparison.OrdinalIgnoreCase));
        target = selIdx;
        // Counts the gone rows that sat above the selection, since each one shifts the selection's
        // row up by one. Example: selection at 5 with gone rows at 1 and 3 gives a target of 3.
        for (int i = 0; i < selIdx; i++) if (gone.Contains(_virtualRows[i].Path)) target--;
      }
      foreach (var v in _virtualRows)
        if (gone.Contains(v.Path)) ForgetLoadedPath(v.Path);
      _virtualRows.RemoveAll(v => gone.Contains(v.Path));
      ResetGridHotRow();
      // Detached so the row-count reset and SetCurRow do not each start a load; the handler is run
      // once at the end if needed.
      fGrid.CurRowChanged -= FGrid_CurRowChanged;
      try {
        // Rows.Count = 0 first, so the rows are rebound even when the count
        // would otherwise stay the same.
        fGrid.BeginUpdate();
        fGrid.Rows.Count = 0;
        fGrid.Rows.Count = _virtualRows.Count;
        fGrid.EndUpdate();
        // A removed selection hands over to the surviving row at its position (the
        // last row when that is past the end); a surviving selection is found again
        // by its path.
        int idx = selectedGone ? Math.Min(target, _virtualRows.Count - 1)
              : selected != null ? _virtualRows.FindIndex(v => v.Path == selected) : -1;
        if (idx >= 0 && idx < fGrid.Rows.Count) {
          fGrid.SetCurRow(idx);
          // The old scroll offset is restored, clamped to the new maximum, so the view does not
          // jump to the top.
          fGrid.VScrollBar.Value = Math.Min(scroll, fGrid.VScrollBar.Maximum);
          fGrid.Rows[idx].EnsureVisible();
        }
      } finally { fGrid.CurRowChanged += FGrid_CurRowChanged; }
      fGrid.Invalidate();
      UpdateFileInfoLabel();
      // The handler was detached while the selection moved, so run it directly
      // to load the row the selection now sits on.
      if (selectedGone)
        FGrid_CurRowChanged(fGrid, EventArgs.Empty);
    }

    // Remove one file's virtual row. When the selection was on the removed row,
    // the survivor at its index is selected and loaded; otherwise the selection is
    // found again by path after the rows shift under it.
    void RemoveFileRow(string path)
    {
      int index = _virtualRows.FindIndex(v => v.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
      if (index < 0) return;
      string? selected = SelectedRowPath();
      bool selectedGone = string.Equals(selected, path, StringComparison.OrdinalIgnoreCase);
      int scroll = fGrid.VScrollBar.Value;
      _virtualRows.RemoveAt(index);
      ForgetLoadedPath(path);
      ResetGridHotRow();
      fGrid.CurRowChanged -= FGrid_CurRowChanged;
      try {
        // Rows.Count = 0 first, so the rows are rebound even when the count
        // would otherwise stay the same.
        fGrid.BeginUpdate();
        fGrid.Rows.Count = 0;
        fGrid.Rows.Count = _virtualRows.Count;
        fGrid.EndUpdate();
        // The successor sits at the removed row's index, the last remaining row
        // when that position was past the end.
        int idx = selectedGone ? Math.Min(index, _virtualRows.Count - 1)
              : selected != null ? _virtualRows.FindIndex(v => v.Path == selected) : -1;
        if (idx >= 0 && idx < fGrid.Rows.Count) {
          fGrid.SetCurRow(idx);
          fGrid.VScrollBar.Value = Math.Min(scroll, fGrid.VScrollBar.Maximum);
          fGrid.Rows[idx].EnsureVisible();
        }
      } finally { fGrid.CurRowChanged += FGrid_CurRowChanged; }
      fGrid.Invalidate();
      UpdateFileInfoLabel();
      // The handler was detached while the selection moved, so run it directly
      // to load the row the selection now sits on.
      if (selectedGone)
        FGrid_CurRowChanged(fGrid, EventArgs.Empty);
    }

    void InitializeFolderModeControls()
    {
      treeImgList = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(16, 16) };
      if (FluentIcons.Available)
        FluentIcons.FillTree(treeImgList);
      btnRefreshFolder = new FluentButton { Variant = FluentButtonVariant.Subtle };
      if (FluentIcons.Available)
        btnRefreshFolder.Image = FluentIcons.RefreshIcon();
      else {
        btnRefreshFolder.Text = "⟳";
        btnRefreshFolder.Font = new Font("Segoe UI", 16, FontStyle.Bold);
      }
      btnRefreshFolder.Size = new Size(40, 40);
      btnRefreshFolder.Location = new Point(0, 12);
      btnRefreshFolder.Cursor = Cursors.Hand;
      btnRefreshFolder.Click += BtnRefreshFolder_Click;
      new ToolTip().SetToolTip(btnRefreshFolder, "Refresh Folder");
      pnlActions.Controls.Add(btnRefreshFolder);

      tvwFolders = new()
      {
        Dock = DockStyle.Fill,
        ImageList = treeImgList,
        Font = new Font("Segoe UI", 9.75f),
        ShowLines = false,
        FullRowSelect = true,
        HotTracking = true,
        ItemHeight = ListRowHeight,
        HideSelection = false,
        Indent = 16,
        BorderStyle = BorderStyle.None
      };
      // HandleCreated fires again whenever the handle is recreated, so the theme
      // and style bit are reapplied to the new handle.
      tvwFolders.HandleCreated += (s, e) => ApplyExplorerTreeTheme();
      pnlFolderList.Controls.Add(tvwFolders);
      lblFolderInfo = new PaneHeader { Title = "Folders", Dock = DockStyle.Top, Height = ListRowHeight };
      pnlFolderList.Controls.Add(lblFolderInfo);
      // The header is docked at the top and the tree fills the rest; their order in the control
      // list decides which one is laid out first.
      lblFolderInfo.SendToBack();           // keep tvwFolders above the cap
      tvwFolders.BringToFront();            // after its own cap, uncovering the tree
      ttFolderInfo = new ToolTip();

      tvwFolders.BeforeExpand += TvwFolders_BeforeExpand;
      tvwFolders.BeforeSelect += TvwFolders_BeforeSelect;
      tvwFolders.AfterSelect += TvwFolders_AfterSelect;
    }

    // The explorer look for the folder tree: the Explorer theme (its dark variant in
    // the dark app theme), double buffering, and the TVS_NOHSCROLL style bit, with a
    // frame change so the style takes effect.
    void ApplyExplorerTreeTheme()
    {
      if (tvwFolders == null || !tvwFolders.IsHandleCreated) return;
      SetWindowTheme(tvwFolders.Handle, CurrentThemeName == "Dark" ? "DarkMode_Explorer" : "Explorer", null);
      SendMessage(tvwFolders.Handle, 0x112C /* TVM_SETEXTENDEDSTYLE */, (IntPtr)4 /* TVS_EX_DOUBLEBUFFER */, (IntPtr)4);
      int treeStyle = GetWindowLong(tvwFolders.Handle, -16 /* GWL_STYLE */);
      // The style and the frame change are applied only once; later handle recreations find the
      // bit already set.
      if ((treeStyle & 0x8000 /* TVS_NOHSCROLL */) == 0) {
        SetWindowLong(tvwFolders.Handle, -16, treeStyle | 0x8000);
        SetWindowPos(tvwFolders.Handle, IntPtr.Zero, 0, 0, 0, 0, 0x27u /* NOSIZE | NOMOVE | NOZORDER | FRAMECHANGED */);
      }
    }

    // ---

    private async void BtnRefreshFolder_Click(object sender, EventArgs e)
    {
      // In folder mode, re-read the selected folder's subfolder listing and the
      // parent's listing, then reload the current view.
      if (pnlFolderList.Visible && tvwFolders.SelectedNode != null) {
        var selected = tvwFolders.SelectedNode;
        string path = selected.Tag as string ?? "";
        // A non-responsive source is left alone: no enumeration.
        if (path != "ROOT" && DirectoryExistsWithin(path)) {
          var folders = await Task.Run(() => ListSubfolders(path));
          // Stops when the user picked another folder during the listing, so the stale result
          // never overwrites a node that is no longer selected.
          if (IsDisposed || selected.TreeView == null || tvwFolders.SelectedNode != selected) return;
          AddFolderNodes(selected, folders);
          if (!selected.IsExpanded) selected.Expand();
          // A created or deleted folder changes that parent's listing too, so re-list
          // the parent when it holds a listing.
          var parent = selected.Parent;
          // Awaited, so the parent's re-list finishes before the current view is reloaded.
          if (parent != null) await RelistFolderNodeAsync(parent);
        }
      }
      ReloadCurrentView();
    }

    // Re-list a folder node that already holds a listing, off the UI thread, and merge the
    // result into it, so folders deleted or created outside the app show up. A node that
    // never listed stays a lazy leaf.
    async Task RelistFolderNodeAsync(TreeNode parent)
    {
      string path = parent.Tag as string ?? "";
      // A parent still holding only DUMMY or the loading placeholder is skipped; its first expand
      // will list it anyway.
      if (path == "ROOT" || !IsListed(parent)) return;
      var folders = await Task.Run(() => ListSubfolders(path));
      // The listing ran off the UI thread, so the node may have been removed, or the form closed,
      // in the meantime.
      if (IsDisposed || parent.TreeView == null || !IsListed(parent)) return;
      MergeFolderNodes(parent, folders);
    }

    // True once a node carries a listing: something beyond the lazy stand-in or the
    // loading placeholder.
    static bool IsListed(TreeNode node)
      => node.Nodes.Count != 1
        || (node.Nodes[0].Text != "DUMMY" && node.Nodes[0].Text != LoadingNodeText);

    // Merge a fresh listing into a populated node without disturbing what is still there.
    // Children whose folders are gone are dropped, unless the selection sits on or under
    // one of them; children that survived keep their nodes and expansion, and new folders
    // are inserted at their sorted spot.
    void MergeFolderNodes(TreeNode parent, List<(string Name, string Path)> folders)
    {
      var present = new HashSet<string>(folders.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
      tvwFolders.BeginUpdate();
      try {
        // Indexed removal from the end: foreach cannot remove while it walks.
        for (int i = parent.Nodes.Count - 1; i >= 0; i--) {
          var child = parent.Nodes[i];
          // Only nodes with a string path tag can be dropped, and never the branch holding the
          // selection, since removing it would move the selection.
          if (child.Tag is string p && !present.Contains(p) && !IsOrContains(child, tvwFolders.SelectedNode))
            parent.Nodes.RemoveAt(i);
        }
        int pos = 0;
        foreach (var (name, p) in folders) {
          // Both lists are sorted by path, so one pointer serves the skip, the match
          // and the insert positions alike.
          while (pos < parent.Nodes.Count && parent.Nodes[pos].Tag is string e && !present.Contains(e) && string.Compare(e, p, StringComparison.CurrentCulture) < 0)
            pos++;                          // gone folder kept for the selection
          // Matched case-insensitively, as in the present set, so a folder whose case changed
          // keeps its node and expansion.
          if (pos < parent.Nodes.Count && parent.Nodes[pos].Tag is string ex
              && ex.Equals(p, StringComparison.OrdinalIgnoreCase)) {
            pos++;
            continue;                       // already in place
          }
          var child = new TreeNode(name) { Tag = p, ImageKey = GetIconKey(p, true) };
          child.SelectedImageKey = child.ImageKey;
          child.Nodes.Add("DUMMY");         // lazy, like populated folders
          parent.Nodes.Insert(pos++, child);
        }
      } finally { tvwFolders.EndUpdate(); }
      ScanForEmptyFoldersAsync(parent);
    }

    // True when other is the node itself or sits anywhere under it.
    static bool IsOrContains(TreeNode node, TreeNode? other)
    {
      for (TreeNode? n = other; n != null; n = n.Parent)
        if (ReferenceEquals(n, node)) return true;
      return false;
    }

    // Re-list the tree node of the given folder's parent directory, when the folder
    // pane is showing and that node is in the tree.
    async void ShowFolderInTree(string folder)
    {
      try {
        if (!pnlFolderList.Visible) return;
        string? dir;
        // Trailing separators are trimmed first, so "D:\Music\" gives "D:\" and not "D:\Music". A
        // malformed path just ends the call.
        try { dir = Path.GetDirectoryName(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)); } catch { return; }
        if (string.IsNullOrEmpty(dir)) return;
        var node = FindFolderNode(tvwFolders.Nodes, dir);
        if (node != null) await RelistFolderNodeAsync(node);
      } catch { }
    }

    // Depth-first lookup over the tree for the node whose folder path matches.
    // Subtrees are only searched along the path chain; the root's children are
    // always searched.
    static TreeNode? FindFolderNode(TreeNodeCollection nodes, string path)
    {
      foreach (TreeNode n in nodes) {
        if (n.Tag is not string p) continue;
        if (SamePath(p, path)) return n;
        // Only descends into a node whose path, with one separator added, is a prefix of the
        // target; "D:\Mus" is therefore not taken as the parent of "D:\Music".
        if (p != "ROOT" && !path.StartsWith(p.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
          StringComparison.OrdinalIgnoreCase)) continue;
        var found = FindFolderNode(n.Nodes, path);
        if (found != null) return found;
      }
      return null;
    }

    // True when the two paths are the same folder, ignoring case and any trailing
    // separator, so "H:" and "H:\" line up.
    internal static bool SamePath(string a, string b)
      => a.TrimEnd(Path.DirectorySeparatorChar).Equals(b.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);

    // ---

    async Task LoadDrivesAsync()
    {
      tvwFolders.Nodes.Clear();

      // Cache Windows/System32 icon so it's ready for later
      string windowsPath = Environment.GetFolderPath(Environment.SpecialFolder.System); // system32
      if (Directory.Exists(windowsPath))
        GetIconKey(windowsPath, true);

      var rootNode = new TreeNode("This PC") { Tag = "ROOT", ImageKey = GetIconKey("THIS_PC", true) };
      rootNode.SelectedImageKey = rootNode.ImageKey;
      tvwFolders.Nodes.Add(rootNode);

      // Drives are enumerated off the UI thread; only C drives are asked whether
      // they are ready, and a drive whose query throws is skipped.
      foreach (var drive in await Task.Run(() => {
        try {
          return DriveInfo.GetDrives()
            .Where(d => { try { return !d.Name.StartsWith("C", StringComparison.OrdinalIgnoreCase) || d.IsReady; } catch { return false; } })
            .ToArray();
        } catch { return Array.Empty<DriveInfo>(); }
      })) {
        var node = new TreeNode(drive.Name) { Tag = drive.RootDirectory.FullName,
          ImageKey = FluentIcons.Available ? FluentIcons.DriveKey(drive.DriveType) : GetIconKey(drive.RootDirectory.FullName, true, drive.DriveType == DriveType.Network) };
        node.SelectedImageKey = node.ImageKey;

        // LazyLoad the subfolders (or check whether they have children)
        node.Nodes.Add("DUMMY");

        rootNode.Nodes.Add(node);
      }

      rootNode.Expand();
      // Under the root only C: drives are scanned, so other drives keep their DUMMY and an expand
      // arrow.
      ScanForEmptyFoldersAsync(rootNode);

      if (rootNode.Nodes.Count > 0) {
        rootNode.Nodes[0].Expand();
        // Select the first drive without running the AfterSelect load.
        tvwFolders.AfterSelect -= TvwFolders_AfterSelect;
        tvwFolders.SelectedNode = rootNode.Nodes[0];
        tvwFolders.AfterSelect += TvwFolders_AfterSelect;
      }
    }

    private async void TvwFolders_BeforeExpand(object sender, TreeViewCancelEventArgs e)
    {
      var parent = e.Node;
      if (parent == null || parent.Nodes.Count == 0 || parent.Nodes[0].Text != "DUMMY") return;
      string parentPath = parent.Tag as string ?? "";
      parent.Nodes[0].Text = LoadingNodeText;
      List<(string Name, string Path)> folders;
      try {
        // A non-responsive drive must not hang the UI thread on enumeration.
        folders = await Task.Run(() => ListSubfolders(parentPath));
      } catch { folders = new List<(string, string)>(); }
      if (IsDisposed || parent.TreeView == null) return;
      // Only fill in the listing while the loading placeholder is still the sole child.
      if (parent.Nodes.Count == 1 && parent.Nodes[0].Text == LoadingNodeText)
        AddFolderNodes(parent, folders);
    }

    // Populate a node's lazy DUMMY listing without expanding it.
    private async Task PopulateFolderNodeAsync(TreeNode parent)
    {
      // Accepts the loading placeholder too, so a node whose expand is still in flight can be
      // filled here; both paths then check again before filling.
      if (parent.Nodes.Count == 0 || (parent.Nodes[0].Text != "DUMMY" && parent.Nodes[0].Text != LoadingNodeText)) return;
      string parentPath = parent.Tag as string ?? "";
      var folders = await Task.Run(() => ListSubfolders(parentPath));
      if (IsDisposed || parent.TreeView == null) return;
      // Checked again after the await, because an expand or refresh may have filled the node
      // meanwhile.
      if (parent.Nodes.Count == 1 && (parent.Nodes[0].Text == "DUMMY" || parent.Nodes[0].Text == LoadingNodeText))
        AddFolderNodes(parent, folders);
    }

    // The visible subfolders of a folder, sorted by path. Called off the UI thread,
    // so it keeps no shared state.
    static List<(string Name, string Path)> ListSubfolders(string path)
    {
      var folders = new List<(string Name, string Path)>();
      if (path == "ROOT" || !Directory.Exists(path)) return folders;
      try {
        foreach (var subFolder in new DirectoryInfo(path).EnumerateDirectories()) {
          // Skip folders hidden or "System" from Windows Explorer
          if ((subFolder.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
            folders.Add((subFolder.Name, subFolder.FullName));
        }
        // Sorted by path, the order MergeFolderNodes relies on for its single-pointer walk.
        folders.Sort((a, b) => string.Compare(a.Path, b.Path, StringComparison.CurrentCulture));
      } catch { /* Access denied or I/O error */ }
      return folders;
    }

    // Swap a node's children for the given listing: each folder gets a lazy DUMMY
    // child, and the empty-folder scan then drops the stand-in from folders that
    // have no visible subfolders.
    void AddFolderNodes(TreeNode parent, List<(string Name, string Path)> folders)
    {
      tvwFolders.BeginUpdate();
      try {
        parent.Nodes.Clear();
        foreach (var (name, path) in folders) {
          var child = new TreeNode(name)
          {
            Tag = path, ImageKey = GetIconKey(path, true)
          };
          child.SelectedImageKey = child.ImageKey;
          child.Nodes.Add("DUMMY");
          parent.Nodes.Add(child);
        }
      } finally { tvwFolders.EndUpdate(); }
      ScanForEmptyFoldersAsync(parent);
    }

    // Via the timeout-guarded path, whose per-root blacklist remembers a hung
    // network drive instead of stalling the UI thread on its enumeration.
    internal static bool DirectoryExistsWithin(string path, int milliseconds = 3000)
      => CheckWithin(path, () => Directory.Exists(path), milliseconds);

    internal static bool FileExistsWithin(string path, int milliseconds = 3000)
      => CheckWithin(path, () => File.Exists(path), milliseconds);

    // Off-thread check with a hang timeout and a blacklist keyed per path root: once
    // a check on a root times out, later checks on that root fail immediately until
    // a check there answers.
    internal static bool CheckWithin(string path, Func<bool> check, int milliseconds)
    {
      if (string.IsNullOrEmpty(path)) return false;
      string? rootRaw = Path.GetPathRoot(path);
      // A path with no root (a bare relative name) is keyed by itself, so the blacklist key is
      // never empty.
      string root = rootRaw != null && rootRaw.Length > 0 ? rootRaw : path;
      // A blacklisted root answers false at once, with no thread started, until a check on that
      // root answers again.
      if (_stalledRoots.ContainsKey(root)) return false;   // already gone, as far as the app knows
      bool result = false;
      var done = new System.Threading.ManualResetEventSlim(false);
      new System.Threading.Thread(() => {
        try { result = check(); } catch { }
        finally {
          // Signal first, then clear the root's stall mark.
          try {
            done.Set();
            _stalledRoots.TryRemove(root, out _);           // answered, so not stuck
          } catch { }
        }
      }) { IsBackground = true, Name = "path check" }.Start();
      if (done.Wait(milliseconds)) return result;
      // Marked only after the wait runs out, so a check that answers in time never blacklists its
      // root. The worker thread keeps running and clears the mark itself if it ever answers.
      _stalledRoots[root] = 0;
      // The worker may have answered between the timeout and the mark; then the
      // mark it never saw is taken off again.
      if (done.IsSet) { _stalledRoots.TryRemove(root, out _); return result; }   // answer beat timeout+mark race
      return false;                                         // stalled; the caller reads it as not reachable
    }

    // Reachability gate for a file that may live on a network share: when it
    // cannot be read in time, say so instead of blocking.
    static bool ReachableOrSay(string path)
    {
      if (FileReadableWithin(path)) return true;
      frmFancyMessage.Show(Path.GetFileName(path) + " could not be reached (is the network share offline?)",
        "Not Reachable", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return false;
    }

    // Readability probe via CanRead, with the same timeout and per-root blacklist
    // as DirectoryExistsWithin.
    internal static bool FileReadableWithin(string path, int milliseconds = 3000)
      => CheckWithin(path, () => VirtualMediaFile.CanRead(path), milliseconds);

    // ---

    private async void ScanForEmptyFoldersAsync(TreeNode parentNode)
    {
      // Check the lazy children of the node; under the "This PC" root only drives
      // starting with C: are checked.
      var nodesToCheck = new List<Tuple<TreeNode, string>>();
      bool topLevel = parentNode.Tag is string rp && rp == "ROOT";
      foreach (TreeNode child in parentNode.Nodes) {
        // Only nodes still holding their lone DUMMY are scanned; listed nodes already show their
        // real children.
        if (child.Nodes.Count == 1 && child.Nodes[0].Text == "DUMMY"
          && (!topLevel || (child.Tag as string ?? "").StartsWith(@"C:\", StringComparison.OrdinalIgnoreCase)))
          nodesToCheck.Add(new Tuple<TreeNode, string>(child, child.Tag as string ?? ""));
      }

      if (nodesToCheck.Count == 0) return; // Nothing to check

      await Task.Run(() => {
        foreach (var item in nodesToCheck) {
          bool hasVisibleSubfolders = false;
          try {
            foreach (var subFolder in Directory.EnumerateDirectories(item.Item2)) {
              var dirInfo = new DirectoryInfo(subFolder);
              if ((dirInfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden &&
                  (dirInfo.Attributes & FileAttributes.System) != FileAttributes.System) {
                hasVisibleSubfolders = true;
                break; // No need to check further
              }
            }
          } catch { /* Handle potential enumeration exceptions */ }

          if (!hasVisibleSubfolders) {
            // Tree manipulation must happen on the UI thread, and the control can be gone
            // by the time the scan returns. BeginInvoke to a disposed control throws
            // InvalidOperationException on the worker thread; don't let that crash.
            try {
              if (tvwFolders.IsHandleCreated && !tvwFolders.IsDisposed) {
                tvwFolders.BeginInvoke(() => {
                  if (tvwFolders.IsDisposed) return;
                  // Checked again on the UI thread, because the node may have been expanded and
                  // filled since the scan began.
                  if (item.Item1.Nodes.Count == 1 && item.Item1.Nodes[0].Text == "DUMMY") {
                    item.Item1.Nodes.Clear();
                  }
                });
              }
            } catch (InvalidOperationException) {
              // A disposed control fails every later BeginInvoke as well, so the rest of the batch
              // is dropped.
              return; // control was disposed; abandon the rest of the batch
            }
          }
        }
      });
    }

    private void TvwFolders_BeforeSelect(object sender, TreeViewCancelEventArgs e)
    {
      // Programmatic selection changes pass; a selection by mouse or keyboard while
      // the folder pane is showing first asks the tag editor whether it may be left.
      if (e.Action == TreeViewAction.Unknown) return;
      if (pnlFolderList.Visible && !ConfirmLeaveTagEditor()) e.Cancel = true;
    }

    private async void TvwFolders_AfterSelect(object sender, TreeViewEventArgs e)
    {
      if (pnlFolderList.Visible && e.Node != null) {
        // Every in-flight tree walk is behind this new selection.
        ++_treeWalkRequest;
        // When the file list cannot be cleared, put the tree selection back on the
        // folder the file list still shows.
        if (!ClearFileList()) {
          if (_listedFolderNode?.TreeView != null) {
            // Detached so that putting the selection back does not run this handler again.
            tvwFolders.AfterSelect -= TvwFolders_AfterSelect;
            tvwFolders.SelectedNode = _listedFolderNode;
            tvwFolders.AfterSelect += TvwFolders_AfterSelect;
          }
          return;
        }
        _listedFolderNode = e.Node;

        // Record where the file list now sits, then clear it and load the chosen location
        UpdateFileInfoLabel();
        string path = e.Node.Tag as string ?? "";
        if (path == "ROOT") return;
        // A source that does not respond is not loaded, and _lastFolder stays on the
        // last reachable one.
        if (!DirectoryExistsWithin(path)) return;
        _lastFolder = path;
        _fileLoadCts = new System.Threading.CancellationTokenSource();
        var token = _fileLoadCts.Token;
        try { await LoadFilesBackground(path, SearchOption.TopDirectoryOnly, token); }
        catch (Exception) { /* Swallow to avoid app-level crash */ }
      }
    }

    private string GetIconKey(string path, bool isFolder, bool withoutAccess = false)
    {
      // With Fluent icons every folder shares one key, and drive roots use DriveKey in
      // LoadDrivesAsync.
      if (FluentIcons.Available && isFolder)
        return path == "THIS_PC" ? "THIS_PC" : "FOLDER";
      // Drive roots get their own key and other folders share one; files are keyed
      // by their extension.
      string fullKey = isFolder ? "FOLDER_" + path : Path.GetExtension(path).ToLower();
      if (string.IsNullOrEmpty(fullKey)) fullKey = "UNKNOWN";  // file with no extension

      // Drive roots such as "C:\" have at most 3 characters and keep a key of their own, so each
      // drive keeps its own icon; every other folder shares "FOLDER".
      string iconKey = path == "THIS_PC" ? "THIS_PC" : isFolder ? (path.Length <= 3 ? path : "FOLDER") : fullKey;

      // Icons are fetched only once per key; a failed fetch adds nothing, so the next call tries
      // again.
      if (!treeImgList.Images.ContainsKey(iconKey)) {
        try {
          var icon = path == "THIS_PC" ? ShellIcon.GetMyComputerIcon() : ShellIcon.GetIcon(path, withoutAccess);
          if (icon != null)
            treeImgList.Images.Add(iconKey, icon);
        }
        catch { }
      }

      return iconKey;
    }

    // Human-readable format name for the metadata tooltip.
    static string FormatName(AudioGenie.AudioFormatID format, string path) => format switch
    {
      AudioGenie.AudioFormatID.MPEG        => "MPEG audio (MP3)",
      AudioGenie.AudioFormatID.WMA         => "Windows Media Audio",
      AudioGenie.AudioFormatID.MONKEY      => "Monkey's Audio",
      AudioGenie.AudioFormatID.FLAC        => "FLAC",
      AudioGenie.AudioFormatID.WAV         => "WAV",
      AudioGenie.AudioFormatID.OGGVORBIS   => IsOpus(path) ? "Opus (Ogg)" : "Ogg Vorbis",
      AudioGenie.AudioFormatID.MPEGPLUS    => "Musepack",
      AudioGenie.AudioFormatID.AAC         => "AAC",
      AudioGenie.AudioFormatID.MP4M4A      => "MP4 (M4A)",
      AudioGenie.AudioFormatID.TTA         => "True Audio",
      AudioGenie.AudioFormatID.WAVPACK     => "WavPack",
      _                                    => "Audio"
    };

    // Ogg Opus needs its own label: it is reported as Ogg Vorbis. Either the .opus
    // extension or an Ogg vendor string mentioning Opus qualifies.
    static bool IsOpus(string path)
      => Path.GetExtension(path).Equals(".opus", StringComparison.OrdinalIgnoreCase)
         || (AudioGenie.AudioGenie4.OGGVendor ?? "").IndexOf("opus", StringComparison.OrdinalIgnoreCase) >= 0;
  }

}
