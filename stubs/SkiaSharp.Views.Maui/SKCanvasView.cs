// Stand-in for SKCanvasView of the SkiaSharp.Views.Maui.Controls package, which no registry here
// serves. With no platform renderer behind it, it paints on a raster surface of its own size.
using Microsoft.Maui.Controls;

namespace SkiaSharp.Views.Maui.Controls;

public class SKCanvasView : View
{
    public event EventHandler<SKPaintSurfaceEventArgs>? PaintSurface;
    public event EventHandler<SKTouchEventArgs>? Touch;

    public bool EnableTouchEvents { get; set; }

    /// <summary>
    /// Paints at once, since no platform schedules a frame: raises PaintSurface on a raster surface
    /// of the view's Width x Height, and does nothing while the view has no size.
    /// </summary>
    public void InvalidateSurface()
    {
        int width = (int)Width;
        int height = (int)Height;
        if (width <= 0 || height <= 0) return;
        var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var surface = SKSurface.Create(info);
        PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
    }

    /// <summary>The platform hands pointer input in here; it reaches Touch only while enabled.</summary>
    public void OnTouch(SKTouchEventArgs e)
    {
        if (EnableTouchEvents) Touch?.Invoke(this, e);
    }
}
