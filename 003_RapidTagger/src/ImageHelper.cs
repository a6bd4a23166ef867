using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace RapidTagger
{
    /// <summary>Small helpers for PictureBox images and their dispose order.</summary>
    internal static class ImageHelper
    {
        /// <summary>Replace a PictureBox image, disposing the previous one if it's a different bitmap.</summary>
        public static void Replace(PictureBox pictureBox, Image image)
        {
            // The new image is set before the old one is disposed, so the PictureBox never holds a
            // disposed image.
            var old = pictureBox.Image;
            pictureBox.Image = image;
            if (old != null && !ReferenceEquals(old, image)) old.Dispose();
        }

        /// <summary>Remove and dispose controls in a collection, disposing PictureBox images before controls.</summary>
        public static void ClearAndDispose(Control.ControlCollection controls)
        {
            // The controls are copied before Clear, because clearing changes the collection that
            // would otherwise be enumerated.
            var list = controls.Cast<Control>().ToList();
            controls.Clear();
            foreach (var c in list)
            {
                // Images are disposed before their controls, and the PictureBox lets go of each
                // one first.
                DisposeImages(c);
                c.Dispose();
            }
        }

        /// <summary>Image-first teardown: disposes PictureBox images in the subtree, except any in <paramref name="keep"/>.</summary>
        public static void DisposeImages(Control root, params Image[] keep)
        {
            if (root is PictureBox pb)
            {
                var img = pb.Image;
                if (img != null && !keep.Any(k => ReferenceEquals(k, img)))
                {
                    // The reference is cleared before Dispose so no later paint draws a disposed
                    // image.
                    pb.Image = null;
                    img.Dispose();
                }
            }
            foreach (Control c in root.Controls) DisposeImages(c, keep);
        }

        /// <summary>Disposes the form's PictureBox images, except any in
        /// <paramref name="keep"/>, once the form has closed.</summary>
        public static void DisposeImagesOnClose(Form form, params Image[] keep)
        {
            // Runs on FormClosed, after the form has stopped painting. Images passed in keep are
            // shared elsewhere and left alive.
            form.FormClosed += (_, _) => DisposeImages(form, keep);
        }

        /// <summary>Smooth downscale that never enlarges the image.</summary>
        public static Bitmap Thumbnail(Image image, Size max)
        {
            // The scale is capped at 1, so small images are copied at full size. For example,
            // 1000x500 into 200x200 gives s = 0.2 and a 200x100 result.
            double s = Math.Min(1.0, Math.Min((double)max.Width / image.Width, (double)max.Height / image.Height));
            // Each side is at least 1 px so very thin images still give a valid Bitmap.
            int w = Math.Max(1, (int)Math.Round(image.Width * s));
            int h = Math.Max(1, (int)Math.Round(image.Height * s));
            var output = new Bitmap(w, h);
            using (var g = Graphics.FromImage(output))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(image, 0, 0, w, h);
            }
            return output;
        }
    }
}
