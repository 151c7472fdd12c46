/*
 * Maps touch positions from a client that sees a scaled framebuffer back to the device's full-size
 * coordinates, then forwards them to the wrapped controller. Scale factors are read from the
 * shared ResizableFramebufferSource on every event, so a resize applies to the next touch.
 */
using RemoteViewing.Vnc;
using System;

namespace XcuitRunner
{
    internal class ResizableRemoteController : IVncRemoteController
    {
        private readonly IVncRemoteController parent;
        private readonly ResizableFramebufferSource framebufferSource;

        public ResizableRemoteController(IVncRemoteController parent, ResizableFramebufferSource framebufferSource)
        {
            this.parent = parent ?? throw new ArgumentNullException(nameof(parent));
            this.framebufferSource = framebufferSource ?? throw new ArgumentNullException(nameof(framebufferSource));
        }

        public void HandleTouchEvent(object sender, PointerChangedEventArgs e)
        {
            // Dividing undoes the downscale: X 150 at factor 0.5 becomes 300; the int cast
            // truncates fractions.
            PointerChangedEventArgs adapted = new PointerChangedEventArgs(
                (int)(e.X / framebufferSource.HorizontalScaleFactor),
                (int)(e.Y / framebufferSource.VerticalScaleFactor),
                e.PressedButtons);

            parent.HandleTouchEvent(sender, adapted);
        }
    }
}
