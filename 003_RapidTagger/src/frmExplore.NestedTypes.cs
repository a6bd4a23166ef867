/*
 * Nested helpers for the explore form: building card panels, swallowing key messages for one
 * window, loading a file listing into the grid in batches, and checking rename input.
 * FileLoadJob.Run lists the paths, skips those already in _loadedPaths, parses the rest and passes
 * them to BatchFlusher. BatchFlusher then runs the grid work through Invoke. That work drops
 * non-media and duplicate files, adds the remaining rows in sorted order and updates the progress
 * fields. _loadedPaths is shared: Run only reads it, while IsAlreadyLoaded adds to it inside the
 * invoked action.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace RapidTagger
{
    public partial class frmExplore : ZoomForm
    {
        /// <summary>
        /// Builds a themed card panel with a title label, a footer strip and a data label.
        /// </summary>
        internal static Panel CreateCard(string title, out Label dataLbl, out Label footerLbl, out LinkLabel detailsLink)
        {
            // The header height of 25 matches the title label's height, so the title sits exactly
            // in the header band.
            var card = new RoundedCard
            {
                Size = new Size(250, CardHeight),
                BackColor = Fluent.CardBack,
                HeaderHeight = 25,
                HeaderColor = Fluent.CardHeader,
                Margin = new Padding(TagEditorGap)
            };

            // Title Label (inside header)
            var titleLbl = new Label
            {
                Text = title,
                AutoSize = false,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Dock = DockStyle.Top,
                Height = 25,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent
            };
            card.Controls.Add(titleLbl);

            // Footer strip at the bottom of the card.
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 25, BackColor = card.BackColor };
            card.Controls.Add(footer);

            // The link starts hidden and is docked left, so the footer label fills the rest of the
            // footer strip.
            detailsLink = new LinkLabel
            {
                Text = "Details", AutoSize = false, Width = 60, Dock = DockStyle.Left,
                TextAlign = ContentAlignment.MiddleLeft, Visible = false
            };
            footer.Controls.Add(detailsLink);

            // UseMnemonic is off, so an ampersand in the text is shown as written instead of
            // becoming an underline marker.
            footerLbl = new Label
            {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Segoe UI", 8, FontStyle.Italic), ForeColor = Color.Gray, Text = "", UseMnemonic = false
            };
            footer.Controls.Add(footerLbl);

            // Data Label (fills the rest)
            dataLbl = new Label
            {
                Text = "", AutoSize = false, Dock = DockStyle.Fill, Padding = new Padding(5), UseMnemonic = false
            };
            card.Controls.Add(dataLbl);
            // Docking runs in reverse z-order. Bringing the data label to the front makes it dock
            // last, so its Fill takes only the space left between the title and the footer.
            dataLbl.BringToFront();

            return card;
        }

        /// <summary>
        /// Adds "label: value" through the struct's list and skips null, empty or whitespace
        /// values, so ("Model", " ") adds nothing.
        /// </summary>
        private static void AddCameraLine(string label, string value, ref CameraLines lines)
        {
            if (!string.IsNullOrWhiteSpace(value))
                lines.apeLines.Add(label + ": " + value);
        }

        /// <summary>
        /// Swallows keyboard messages aimed at any control on the given window.
        /// </summary>
        private sealed class WindowKeyBlock : IMessageFilter
        {
            /// <summary>
            /// 0x0100 to 0x0109 is the Win32 keyboard message range.
            /// </summary>
            private const int WM_KEYFIRST = 0x0100;
            private const int WM_KEYLAST = 0x0109;

            private readonly Form _window;

            public WindowKeyBlock(Form window)
            {
                _window = window;
            }

            /// <summary>
            /// Returning true swallows the message. A handle that maps to no WinForms control gives
            /// null, which never equals the window, so its messages pass.
            /// </summary>
            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg >= WM_KEYFIRST && m.Msg <= WM_KEYLAST)
                {
                    var host = Control.FromChildHandle(m.HWnd);

                    return host?.FindForm() == _window;
                }
                return false;
            }
        }

        /// <summary>
        /// Reads a file listing and feeds the parsed files to the grid in batches.
        /// </summary>
        private sealed class FileLoadJob
        {
            public Func<List<string>> listFiles;
            public CancellationToken token;
            public frmExplore owner;
            public int totalFiles;
            /// <summary>
            /// Filter delegates are created once, on the first flush, and then reused for every
            /// later batch of the job.
            /// </summary>
            public Predicate<VirtualMediaFile> notMediaFilter;
            public Predicate<VirtualMediaFile> alreadyLoadedFilter;

            internal void Run()
            {
                var flusher = new BatchFlusher { job = this };
                var paths = listFiles();
                // When the listing is null or the job is cancelled, it returns without any flush,
                // so the progress fields are left untouched.
                if (paths == null || token.IsCancellationRequested)
                    return;

                flusher.total = paths.Count;
                flusher.batch = new List<VirtualMediaFile>();
                flusher.sinceFlush = Stopwatch.StartNew();
                // The first flush has an empty batch and only posts "0 of total" progress before
                // any parsing starts.
                flusher.Flush(0);

                var done = 0;
                foreach (var path in paths)
                {
                    if (token.IsCancellationRequested)
                        return;
                    // Skipped paths also count toward done, so progress still reaches the total
                    // when every path is already loaded.
                    done++;
                    // This early check only saves parsing; the real claim on a path is made later
                    // by IsAlreadyLoaded.
                    if (owner._loadedPaths.ContainsKey(path))
                        continue;

                    flusher.batch.Add(VirtualMediaFile.Parse(path));
                    // Hand a batch over once it is large enough or has waited long enough.
                    if (flusher.batch.Count >= 200 || flusher.sinceFlush.ElapsedMilliseconds >= 250)
                        flusher.Flush(done);
                }

                // The last flush sends any leftover files and reports done equal to the count of
                // listed paths.
                if (!token.IsCancellationRequested)
                    flusher.Flush(done);
            }

            internal bool IsNotMedia(VirtualMediaFile v)
            {
                return !owner.IsMediaFile(v.Path);
            }

            internal bool IsAlreadyLoaded(VirtualMediaFile v)
            {
                // TryAdd both tests and records the path. A file that appears twice is therefore
                // kept the first time and removed the second time.
                return !owner._loadedPaths.TryAdd(v.Path, 0);
            }
        }

        /// <summary>
        /// Collects parsed files and adds them to the grid on the UI thread.
        /// </summary>
        private sealed class BatchFlusher
        {
            public List<VirtualMediaFile> batch;
            public Stopwatch sinceFlush;
            public int total;
            public FileLoadJob job;

            internal void Flush(int done)
            {
                // The batch is copied before it is cleared so the worker's list starts fresh. If
                // the job is cancelled or the grid is gone, the copied files are dropped.
                var currentBatch = new List<VirtualMediaFile>(batch);
                batch.Clear();
                sinceFlush.Restart();

                var owner = job.owner;
                if (job.token.IsCancellationRequested || !owner.fGrid.IsHandleCreated || owner.fGrid.IsDisposed)
                    return;

                try
                {
                    owner.fGrid.Invoke(new Action(() =>
                    {
                        if (job.token.IsCancellationRequested)
                            return;

                        // Non-media files are removed before the duplicate filter runs, so they
                        // are never recorded in _loadedPaths.
                        job.notMediaFilter ??= job.IsNotMedia;
                        currentBatch.RemoveAll(job.notMediaFilter);
                        job.alreadyLoadedFilter ??= job.IsAlreadyLoaded;
                        currentBatch.RemoveAll(job.alreadyLoadedFilter);

                        // totalFiles counts only rows actually added, while _loadAdded below
                        // counts every path processed.
                        job.totalFiles += currentBatch.Count;
                        if (currentBatch.Count > 0)
                        {
                            // BeginUpdate and EndUpdate hold back grid redraws while the whole
                            // batch is inserted.
                            owner.fGrid.BeginUpdate();
                            owner.AddRowsSorted(currentBatch);
                            owner.fGrid.EndUpdate();
                        }

                        owner._loadTotal = total;
                        owner._loadAdded = done;
                        owner.UpdateFileInfoLabel();
                        if (owner.sbStatus != null)
                            owner.sbStatus.Text = $"Reading tags... {done:N0} of {total:N0}";
                    }));
                }
                catch (Exception ex) when ((ex is InvalidOperationException || ex is ObjectDisposedException)
                    && (owner.IsDisposed || owner.Disposing || owner.fGrid.IsDisposed || !owner.fGrid.IsHandleCreated))
                {
                    // The window went away while the batch was on its way.
                }
            }
        }

        /// <summary>
        /// The file being renamed and the checks on a typed new name.
        /// </summary>
        private sealed class RenameTarget
        {
            public string folder, extension;
            public string name;

            internal string PathFor(string newName)
            {
                // The extension is appended as is, so folder "C:\x", name "a" and ".mp3" give
                // C:\x\a.mp3.
                return Path.Combine(folder, newName + extension);
            }

            /// <summary>
            /// Returns why the typed name cannot be used, or null when it can.
            /// </summary>
            internal string Problem(string typed)
            {
                // Checks run in order: name rules, then path length, then an existing file. The
                // first failing check gives the message.
                var problem = FileOperations.NameProblem(typed, extension);
                if (problem != null)
                    return problem;

                if (FileOperations.PathTooLong(PathFor(typed)))
                    return "That name makes the file's path too long.";

                // A name equal to the current one, ignoring case, is accepted without a file
                // check, which allows case-only renames. Otherwise the name passes only when
                // FileExistsWithin reports no file at the new path.
                if (typed.Equals(name, StringComparison.OrdinalIgnoreCase) || !FileExistsWithin(PathFor(typed), 3000))
                    return null;

                return typed + extension + " is already in this folder.";
            }
        }

        /// <summary>
        /// Holds the list that AddCameraLine appends "label: value" lines to.
        /// </summary>
        private struct CameraLines
        {
            public List<string> apeLines;
        }
    }
}
