// Stand-in for the hosting extension of the SkiaSharp.Views.Maui.Controls package, which no registry
// here serves.
using Microsoft.Maui.Hosting;

namespace SkiaSharp.Views.Maui.Controls.Hosting;

public static class AppHostBuilderExtensions
{
    /// <summary>
    /// The real package registers the canvas handlers here; the stand-in view has no handler, so
    /// the builder is returned as it is.
    /// </summary>
    public static MauiAppBuilder UseSkiaSharp(this MauiAppBuilder builder) => builder;
}
