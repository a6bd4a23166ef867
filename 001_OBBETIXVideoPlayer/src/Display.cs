/*
 * Makes a WinForms control the video output surface. It caches the control's native handle through
 * HandleCreated/HandleDestroyed and forwards each Paint to the player along with that cached
 * handle. It can also move the owner form by handing a mouse press to Windows as a title-bar
 * click. For fullscreen it records the owner form's state and, outside Form mode, the control's
 * parent and layout before resizing or reparenting them. Leaving fullscreen reads back exactly
 * those recorded fields, so the two calls must alternate.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace OBBETIX.VideoPlayer
{
    /// <summary>Video destination. Assign a control (Panel/PictureBox); fullscreen resizes the owner form.</summary>
    public sealed class Display
    {
        /// <summary>
        /// Sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows treat the press as a title-bar
        /// click, so the system's own move loop drags the form.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 2;

        private readonly Player _player;
        private Control _window;
        /// <summary>
        /// Zero means the handle is unknown: no control is assigned, its handle has not been
        /// created yet, or it was destroyed.
        /// </summary>
        private IntPtr _hwnd;
        private bool _fullScreen;
        /// <summary>
        /// The _fs fields hold a snapshot taken on entering fullscreen and are only meaningful
        /// while _fullScreen is true.
        /// </summary>
        private Form _fsForm;
        private Rectangle _fsFormBounds;
        private FormBorderStyle _fsFormBorder;
        private FormWindowState _fsFormState;
        /// <summary>
        /// Null means the control was not reparented (Form mode, or the control is the form
        /// itself), so leaving fullscreen restores only the form.
        /// </summary>
        private Control _fsParent;
        private Rectangle _fsBounds;
        private DockStyle _fsDock;
        private AnchorStyles _fsAnchor;
        private int _fsChildIndex;

        /// <summary>Cursor shown during drag.</summary>
        public Cursor DragCursor { get; set; } = Cursors.SizeAll;

        internal Display(Player player) { _player = player; }

        /// <summary>Control for video output. Set to null to detach the current control.</summary>
        public Control Window
        {
            get => _window;
            set
            {
                // Returning early on the same control keeps the handlers from being subscribed
                // twice.
                if (ReferenceEquals(_window, value)) return;
                if (_window != null)
                {
                    _window.Paint -= Window_Paint;
                    _window.HandleCreated -= Window_HandleCreated;
                    _window.HandleDestroyed -= Window_HandleDestroyed;
                }
                _window = value;
                // Cleared so the previous control's handle never reaches the player.
                _hwnd = IntPtr.Zero;
                if (_window != null)
                {
                    _window.Paint += Window_Paint;
                    _window.HandleCreated += Window_HandleCreated;
                    _window.HandleDestroyed += Window_HandleDestroyed;
                    // HandleCreated will not fire for a handle that already exists, so it is read
                    // here.
                    if (_window.IsHandleCreated) _hwnd = _window.Handle;
                }
            }
        }

        internal IntPtr WindowHandle
        {
            get
            {
                // Reading Control.Handle creates the handle if needed; the disposed check avoids
                // the exception that access would throw on a disposed control.
                if (_window != null && _hwnd == IntPtr.Zero && !_window.IsDisposed) _hwnd = _window.Handle;
                return _hwnd;
            }
        }

        private void Window_HandleCreated(object sender, EventArgs e) => _hwnd = _window.Handle;
        private void Window_HandleDestroyed(object sender, EventArgs e) => _hwnd = IntPtr.Zero;
        /// <summary>
        /// The cached handle is passed as is and may be zero.
        /// </summary>
        private void Window_Paint(object sender, PaintEventArgs e) => _player.PaintDisplay(e, _hwnd);

        internal void Invalidate()
        {
            if (_window != null && !_window.IsDisposed) _window.Invalidate();
        }

        /// <summary>Whether the last frame is held.</summary>
        public bool Hold { get; set; }

        /// <summary>Releases the held frame and repaints.</summary>
        public void HoldClear() => _player.ReleaseHeld(true);

        /// <summary>Whether window dragging is enabled.</summary>
        public bool DragEnabled { get; set; }

        /// <summary>Moves the owner form via native WM_NCLBUTTONDOWN. Assign to a MouseDown handler; cursor changes to [<see cref="DragCursor"/>] during drag.</summary>
        public void Drag_MouseDown(object sender, MouseEventArgs e)
        {
            if (!DragEnabled || e.Button != MouseButtons.Left || _window == null) return;
            Form form = _window.FindForm();
            if (form == null) return;
            Cursor old = _window.Cursor;
            _window.Cursor = DragCursor;
            // The control holds mouse capture from the press; releasing it lets the caption
            // message start the move. SendMessage returns only after the drag ends, which is when
            // the old cursor is put back.
            NativeMethods.ReleaseCapture();
            NativeMethods.SendMessage(form.Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
            _window.Cursor = old;
        }

        internal bool IsFullScreen => _fullScreen;

        internal void SetFullScreen(bool on, FullScreenMode mode)
        {
            // A repeated call is a no-op, so a second "on" cannot overwrite the saved snapshot.
            if (on == _fullScreen || _window == null) return;
            if (on)
            {
                _fsForm = _window.FindForm();
                // With no owner form nothing changes and _fullScreen stays false.
                if (_fsForm == null) return;
                _fsFormState = _fsForm.WindowState;
                // A maximized or minimized form does not report its normal-size rectangle in
                // Bounds, so RestoreBounds is saved to return to the right size.
                _fsFormBounds = _fsForm.WindowState == FormWindowState.Normal ? _fsForm.Bounds : _fsForm.RestoreBounds;
                _fsFormBorder = _fsForm.FormBorderStyle;
                var screen = Screen.FromControl(_window).Bounds;
                // The form is set to Normal before Bounds is assigned, so the screen rectangle
                // sets its actual size.
                _fsForm.WindowState = FormWindowState.Normal;
                _fsForm.FormBorderStyle = FormBorderStyle.None;
                _fsForm.Bounds = screen;
                _fsParent = null;
                if (mode != FullScreenMode.Form && !ReferenceEquals(_window, _fsForm))
                {
                    _fsParent = _window.Parent;
                    _fsBounds = _window.Bounds;
                    _fsDock = _window.Dock;
                    _fsAnchor = _window.Anchor;
                    // The z-order index is saved because docking and stacking depend on it; it is
                    // put back on exit.
                    _fsChildIndex = _fsParent.Controls.GetChildIndex(_window);
                    if (!ReferenceEquals(_fsParent, _fsForm)) _window.Parent = _fsForm;
                    _window.Dock = DockStyle.Fill;
                    // Brought to front so the filled control covers the form's other children.
                    _window.BringToFront();
                }
                _fullScreen = true;
            }
            else
            {
                if (_fsParent != null)
                {
                    // Dock is cleared first so the Bounds assignment is not overridden by docking;
                    // the saved Dock is applied last.
                    _window.Dock = DockStyle.None;
                    if (!ReferenceEquals(_window.Parent, _fsParent)) _window.Parent = _fsParent;
                    _fsParent.Controls.SetChildIndex(_window, _fsChildIndex);
                    _window.Bounds = _fsBounds;
                    _window.Anchor = _fsAnchor;
                    _window.Dock = _fsDock;
                }
                if (_fsForm != null && !_fsForm.IsDisposed)
                {
                    _fsForm.FormBorderStyle = _fsFormBorder;
                    _fsForm.Bounds = _fsFormBounds;
                    // WindowState is restored after Bounds, so a form that was maximized maximizes
                    // again with its normal bounds as the restore target.
                    _fsForm.WindowState = _fsFormState;
                }
                _fullScreen = false;
            }
            _window.Invalidate();
        }
    }
}
