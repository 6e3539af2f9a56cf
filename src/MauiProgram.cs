using SkiaSharp.Views.Maui.Controls.Hosting;

namespace FractalDots;

/// <summary>The start that every MAUI platform head calls.</summary>
public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>().UseSkiaSharp();
        return builder.Build();
    }
}
