/*
 * Provides a borderless form that is placed manually and stays off the taskbar. With ClickThrough
 * on, the window is created with the transparent and layered extended styles so mouse input
 * reaches the windows beneath it. Because these styles come from CreateParams when the handle is
 * created, changing the flag recreates an existing handle, and each new handle is given full
 * opacity.
 */
using System;
using System.Windows.Forms;

namespace OBBETIX.VideoPlayer
{
    /// <summary>Borderless overlay form. Set [<see cref="ClickThrough"/>]=true to let mouse clicks pass through.</summary>
    public class OverlayForm : Form
    {
        private const int WS_EX_TRANSPARENT = 0x20;
        private const int WS_EX_LAYERED = 0x80000;
        private const uint LWA_ALPHA = 0x2;

        private bool _clickThrough;

        public OverlayForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
        }

        public bool ClickThrough
        {
            get => _clickThrough;
            set
            {
                if (_clickThrough == value) return;
                _clickThrough = value;
                // Before the handle exists nothing is rebuilt; CreateParams picks up the flag when
                // the handle is first created.
                if (IsHandleCreated) RecreateHandle();
            }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // WS_EX_TRANSPARENT combined with WS_EX_LAYERED lets mouse hit-testing pass
                // through the window.
                if (_clickThrough) cp.ExStyle |= WS_EX_TRANSPARENT | WS_EX_LAYERED;
                return cp;
            }
        }

        /// <summary>
        /// With LWA_ALPHA, an alpha of 255 makes the layered overlay fully opaque.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            // A layered window is drawn only once its layered attributes are set.
            if (_clickThrough) NativeMethods.SetLayeredWindowAttributes(Handle, 0, 255, LWA_ALPHA);
            base.OnHandleCreated(e);
        }
    }
}
