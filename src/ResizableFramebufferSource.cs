using RemoteViewing.Vnc;
using System;
using System.Drawing.Drawing2D;

namespace XcuitRunner
{
    internal partial class ResizableFramebufferSource : IVncFramebufferSource, IDisposable
    {
        private readonly IVncFramebufferSource parent;
        private float horizontalScaleFactor;
        private float verticalScaleFactor;

        private VncFramebuffer originalFramebuffer;
        private VncFramebuffer resizedFramebuffer;

        /// <summary>
        /// Gets or sets the method to use to resample the image (if resizing has been applied).
        /// </summary>
        public InterpolationMode InterpolationMode { get; set; } = InterpolationMode.Low;

        public ResizableFramebufferSource(IVncFramebufferSource parent, float horizontalScaleFactor = 1.0f, float verticalScaleFactor = 1.0f)
        {
            this.parent = parent ?? throw new ArgumentNullException(nameof(parent));

            // Factors are kept in (0, 1], so the image is never enlarged and later division by a
            // factor never divides by zero.
            if (horizontalScaleFactor <= 0.0 || horizontalScaleFactor > 1)
            {
                throw new ArgumentOutOfRangeException(nameof(horizontalScaleFactor));
            }

            if (verticalScaleFactor <= 0.0 || verticalScaleFactor > 1)
            {
                throw new ArgumentOutOfRangeException(nameof(verticalScaleFactor));
            }

            this.horizontalScaleFactor = horizontalScaleFactor;
            this.verticalScaleFactor = verticalScaleFactor;
        }

        /// <summary>
        /// Leaves parent null and both factors at zero; a subclass that uses it is expected to
        /// override the scale factor properties.
        /// </summary>
        protected ResizableFramebufferSource()
        {
        }

        /// <summary>
        /// Gets the parent IVncFramebufferSource.
        /// </summary>
        public IVncFramebufferSource Parent => this.parent;

        /// <summary>
        /// Gets a value indicating whether this IVncFramebufferSource instance can be resized.
        /// </summary>
        public bool SupportsResizing => true;

        /// <summary>
        /// Gets the factor by which the width of the framebuffer is multiplied before sending
        /// it over the VNC connection.
        /// </summary>
        public virtual float HorizontalScaleFactor => horizontalScaleFactor;

        /// <summary>
        /// Gets the factor by which the height of the framebuffer is multiplied before sending
        /// it over the VNC connection.
        /// </summary>
        public virtual float VerticalScaleFactor => verticalScaleFactor;

        /// <summary>
        /// Disposes the parent only if it is disposable; the framebuffers are not released here.
        /// </summary>
        public void Dispose()
        {
            if (this.parent is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }

        public ExtendedDesktopSizeStatus SetDesktopSize(int width, int height)
        {
            // Without the original size there is nothing to compute factors against, so the
            // request is refused.
            if (this.originalFramebuffer == null)
            {
                // This method was called too soon, parent.GetFramebuffer has not been called
                // yet to initialize the screen size.
                return ExtendedDesktopSizeStatus.ResizeProhibited;
            }

            // Only downscaling is accepted: a size above the original would give a factor over 1,
            // which the constructor also rejects.
            if (width <= 0 || width > this.originalFramebuffer.Width ||
                height <= 0 || height > this.originalFramebuffer.Height)
            {
                // Invalid size
                return ExtendedDesktopSizeStatus.InvalidScreenConfiguration;
            }

            // Shrinking a 1170-pixel-wide screen to 585 gives a factor of 0.5; touch coordinates
            // are later divided by it to map back.
            this.horizontalScaleFactor = (float)width / this.originalFramebuffer.Width;
            this.verticalScaleFactor = (float)height / this.originalFramebuffer.Height;

            return ExtendedDesktopSizeStatus.Success;
        }
    }
}
