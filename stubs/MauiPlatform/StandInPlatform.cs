// Stand-in for a MAUI platform (Windows, Android, iOS), none of which runs on Linux. It plays the
// platform's part for the app that MauiProgram builds, and no more: the main thread and its queue,
// the file system and share sheet, one window and its lifecycle, the screen, and input.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace MauiPlatform;

public sealed class StandInPlatform : IFileSystem, IShare, IDisposable
{
    // Essentials keeps its platform hooks internal; a platform head sets them from the inside.
    private const BindingFlags Internal = BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic;

    private readonly int _mainThreadId = Environment.CurrentManagedThreadId;
    private readonly BlockingCollection<Action> _mainQueue = new();
    private readonly string _root = Directory.CreateTempSubdirectory("MauiPlatform").FullName;
    private readonly string _shareFolder;
    private readonly Window _window;
    private SKImage? _screen;

    /// <summary>The window's page.</summary>
    public Page Page => _window.Page!;

    /// <summary>The page's canvas, sized to the screen.</summary>
    public SKCanvasView Canvas { get; }

    /// <summary>
    /// Runs <paramref name="app"/> on a screen of the given size, with the calling thread as its main
    /// thread; files shared from the app are copied into <paramref name="shareFolder"/>.
    /// </summary>
    public StandInPlatform(MauiApp app, int width, int height, string shareFolder)
    {
        _shareFolder = shareFolder;
        Directory.CreateDirectory(CacheDirectory);
        Directory.CreateDirectory(AppDataDirectory);
        CallInternal(typeof(MainThread), "SetCustomImplementation",
            new Func<bool>(() => Environment.CurrentManagedThreadId == _mainThreadId),
            new Action<Action>(_mainQueue.Add));
        CallInternal(typeof(FileSystem), "SetCurrent", this);
        CallInternal(typeof(Share), "SetDefault", this);

        _window = (Window)app.Services.GetRequiredService<IApplication>().CreateWindow(null);
        Canvas = Page.GetVisualTreeDescendants().OfType<SKCanvasView>().First();
        // No control has a platform handler, so no layout pass sizes the canvas.
        ((IView)Canvas).Arrange(new Rect(0, 0, width, height));
        // After the page's own handler, so the frame kept is the one it painted.
        Canvas.PaintSurface += (_, e) =>
        {
            _screen?.Dispose();
            _screen = e.Surface.Snapshot();
        };
        Canvas.InvalidateSurface();
        ((IWindow)_window).Created();
        ((IWindow)_window).Activated();
    }

    /// <summary>Runs what is queued for the main thread for the given time.</summary>
    public void Run(TimeSpan time) => RunUntil(() => false, time);

    /// <summary>Runs what is queued for the main thread until done or the limit; returns whether done.</summary>
    public bool RunUntil(Func<bool> done, TimeSpan limit)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            var left = limit - clock.Elapsed;
            if (left <= TimeSpan.Zero) return false;
            if (_mainQueue.TryTake(out var action, left)) action();
        }
        return true;
    }

    /// <summary>The last frame painted on the canvas, as PNG bytes.</summary>
    public byte[] ScreenPng()
    {
        using var data = _screen!.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>A tap on the view, as its tap gesture recognizers receive it.</summary>
    public void Tap(View view)
    {
        var send = typeof(TapGestureRecognizer).GetMethod("SendTapped", Internal)!;
        foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
            send.Invoke(tap, [view, null]);
    }

    /// <summary>Pointer input on the canvas.</summary>
    public void Touch(SKTouchEventArgs e) => Canvas.OnTouch(e);

    public string CacheDirectory => Path.Combine(_root, "cache");

    public string AppDataDirectory => Path.Combine(_root, "data");

    // The app ships no package files.
    public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new FileNotFoundException(filename);

    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(false);

    /// <summary>The user saves the shared file from the sheet into the share folder.</summary>
    public Task RequestAsync(ShareFileRequest request)
    {
        Directory.CreateDirectory(_shareFolder);
        File.Copy(request.File!.FullPath, Path.Combine(_shareFolder, request.File.FileName), true);
        return Task.CompletedTask;
    }

    // FractalDots shares single files only.
    public Task RequestAsync(ShareTextRequest request) => throw new NotSupportedException();

    public Task RequestAsync(ShareMultipleFilesRequest request) => throw new NotSupportedException();

    public void Dispose()
    {
        ((IWindow)_window).Deactivated();
        ((IWindow)_window).Destroying();
        CallInternal(typeof(MainThread), "ClearCustomImplementation");
        _screen?.Dispose();
        Directory.Delete(_root, true);
    }

    private static void CallInternal(Type type, string name, params object[] args) =>
        type.GetMethod(name, Internal)!.Invoke(null, args);
}
