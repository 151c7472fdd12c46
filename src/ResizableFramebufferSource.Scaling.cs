/*
 * Produces a scaled copy of the parent source's VNC framebuffer, reusing the output framebuffer
 * until its size changes. Each output pixel is filled from a block of source pixels, one byte per
 * channel over four channels. The block is one pixel for the nearest-neighbour style modes and the
 * whole covered area for the others.
 */
using RemoteViewing.Vnc;
using System;
using System.Drawing.Drawing2D;

namespace XcuitRunner
{
    internal partial class ResizableFramebufferSource
    {
        /// <summary>
        /// Takes the parent's framebuffer and returns it scaled by the two factors. Nearest-neighbour
        /// sampling for the low-quality modes, and the average of the covered source pixels for the
        /// others.
        /// </summary>
        public VncFramebuffer GetFramebuffer()
        {
            // Kept in a field, so the most recent parent framebuffer stays reachable after the
            // call.
            this.originalFramebuffer = this.parent.GetFramebuffer();
            if (this.originalFramebuffer == null)
            {
                return null;
            }

            // The cast truncates, and Math.Max keeps at least one pixel. For example, a width of
            // 100 with a factor of 0.001 gives 0.1, then 0, then 1.
            int width = Math.Max(1, (int)(this.originalFramebuffer.Width * this.HorizontalScaleFactor));
            int height = Math.Max(1, (int)(this.originalFramebuffer.Height * this.VerticalScaleFactor));

            // A new framebuffer is allocated only when the target size differs; otherwise its
            // buffer is overwritten in place.
            if (this.resizedFramebuffer == null || this.resizedFramebuffer.Width != width || this.resizedFramebuffer.Height != height)
            {
                this.resizedFramebuffer = new VncFramebuffer(this.originalFramebuffer.Name, width, height);
            }

            // Low, NearestNeighbor and Default sample one pixel. Every other mode, such as
            // Bilinear or HighQualityBicubic, averages.
            bool average = this.InterpolationMode != InterpolationMode.Low
                && this.InterpolationMode != InterpolationMode.NearestNeighbor
                && this.InterpolationMode != InterpolationMode.Default;
            byte[] source = this.originalFramebuffer.GetBuffer();
            byte[] target = this.resizedFramebuffer.GetBuffer();

            // The whole read of the source pixels happens while holding the source framebuffer's
            // SyncRoot.
            lock (this.originalFramebuffer.SyncRoot)
            {
                for (int y = 0; y < height; y++)
                {
                    int y0 = y * this.originalFramebuffer.Height / height;
                    // Math.Max makes every block at least one row high, so the divisor below is
                    // never zero. Upscaling a height of 100 to 200 at y=3 gives y0=1 and max(2,
                    // 2)=2, one source row.
                    int y1 = average ? Math.Max(y0 + 1, (y + 1) * this.originalFramebuffer.Height / height) : y0 + 1;

                    for (int x = 0; x < width; x++)
                    {
                        int x0 = x * this.originalFramebuffer.Width / width;
                        // Downscaling a width of 1000 to 500 at x=3 gives x0=6 and x1=max(7, 8)=8,
                        // so source columns 6 and 7 are averaged.
                        int x1 = average ? Math.Max(x0 + 1, (x + 1) * this.originalFramebuffer.Width / width) : x0 + 1;

                        for (int channel = 0; channel < 4; channel++)
                        {
                            int sum = 0;
                            for (int sy = y0; sy < y1; sy++)
                            {
                                for (int sx = x0; sx < x1; sx++)
                                {
                                    // Pixels are four bytes wide, and rows start at multiples of
                                    // Stride.
                                    sum += source[(sy * this.originalFramebuffer.Stride) + (sx * 4) + channel];
                                }
                            }

                            // Integer division truncates the mean. For example, channel values 10
                            // and 13 give 23/2 = 11.
                            target[(y * this.resizedFramebuffer.Stride) + (x * 4) + channel] = (byte)(sum / ((y1 - y0) * (x1 - x0)));
                        }
                    }
                }
            }

            return this.resizedFramebuffer;
        }
    }
}
