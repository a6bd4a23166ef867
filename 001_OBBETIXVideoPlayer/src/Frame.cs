/*
 * Holds one frame's pixels in an unmanaged buffer of 4 bytes per pixel that is reused from frame
 * to frame, grown only when a larger frame needs it and released by Free.
 */
using System;

namespace OBBETIX.VideoPlayer
{
    // Unmanaged 32-bit pixel buffer holding one frame.
    internal sealed class Frame
    {
        internal IntPtr Data;
        internal int Capacity;                       // Available capacity in bytes.
        internal int Width, Height;
        internal double Pts;
        internal int Gen;

        internal void Ensure(int width, int height)
        {
            // For example, 1920×1080 needs 8,294,400 bytes. On growth the old contents are
            // discarded; a smaller frame keeps the larger buffer and Capacity.
            int need = width * height * 4;
            if (need > Capacity) { Free(); Data = System.Runtime.InteropServices.Marshal.AllocHGlobal(need); Capacity = need; }
            Width = width; Height = height;
        }

        internal void Free()
        {
            if (Data != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(Data);
            // Resetting both fields makes the next Ensure allocate again and makes a repeated Free
            // harmless.
            Data = IntPtr.Zero; Capacity = 0;
        }
    }
}
