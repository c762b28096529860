// Stand-in for SkiaSharp.Views.Forms: a canvas view drawing with the real SkiaSharp into a raster
// surface of its laid-out size, which keeps what was drawn between paints.
using System;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }
        public SKImageInfo Info { get; }
    }

    public class SKCanvasView : View
    {
        readonly object gate = new object();
        SKSurface surface;
        SKImageInfo info;

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        // Raises PaintSurface now, on the surface of the current size; before layout nothing is painted.
        public void InvalidateSurface()
        {
            lock (gate)
            {
                if (!EnsureSurface())
                    return;
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
                surface.Canvas.Flush();
            }
        }

        // The picture as drawn so far, for the host to save; null before the view has a size.
        public SKImage Snapshot()
        {
            lock (gate)
                return EnsureSurface() ? surface.Snapshot() : null;
        }

        // One pixel per device-independent unit; a new size gets a new, blank surface.
        bool EnsureSurface()
        {
            int width = (int)Math.Round(Width);
            int height = (int)Math.Round(Height);
            if (width <= 0 || height <= 0)
                return false;
            if (surface == null || info.Width != width || info.Height != height)
            {
                surface?.Dispose();
                info = new SKImageInfo(width, height);
                surface = SKSurface.Create(info);
            }
            return true;
        }
    }
}
