using System.Globalization;
using MauiPlatform;
using SkiaSharp;
using SkiaSharp.Views.Maui;

namespace FractalDots.Tests;

// The stand-in platform sets process-wide hooks (main thread, file system, share sheet).
[CollectionDefinition("platform", DisableParallelization = true)]
public class PlatformCollection;

[Collection("platform")]
public sealed class PageTests : IDisposable
{
    /// <summary>
    /// These sizes are used both to build the platform and to bound pixel scans and check the saved
    /// PNG size.
    /// </summary>
    private const int W = 400, H = 300;
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Receives the PNG that the page hands to the share sheet.
    /// </summary>
    private readonly string _shared = Directory.CreateTempSubdirectory("shared").FullName;
    private readonly StandInPlatform _platform;
    /// <summary>
    /// The "shown / budget" readout, which Shown parses and PlayToEnd matches.
    /// </summary>
    private readonly Label _count;
    /// <summary>
    /// Found as the slider whose maximum is the default budget of 48,000; tests drag it to scrub
    /// back through the points.
    /// </summary>
    private readonly Slider _scrub;

    public PageTests()
    {
        // xUnit makes a new instance for each test, so every test starts from a freshly built app
        // on the first preset.
        _platform = new StandInPlatform(MauiProgram.CreateMauiApp(), W, H, _shared);
        _count = Find<Label>(l => l.Text.Contains(" / "));
        _scrub = Find<Slider>(s => s.Maximum == 48000);
    }

    public void Dispose()
    {
        _platform.Dispose();
        Directory.Delete(_shared, true);
    }

    /// <summary>
    /// Takes the first match in the page's visual tree and throws when nothing matches.
    /// </summary>
    private T Find<T>(Func<T, bool> match) =>
        _platform.Page.GetVisualTreeDescendants().OfType<T>().First(match);

    /// <summary>
    /// The transport controls are Borders named for automation and answer through their tap gesture
    /// recognizers.
    /// </summary>
    private void Tap(string name) => _platform.Tap(Find<Border>(b => AutomationProperties.GetName(b) == name));
    /// <summary>
    /// Raises Clicked through the IButton interface, as a platform head would.
    /// </summary>
    private void Click(string text) => ((IButton)Find<Button>(b => b.Text == text)).Clicked();
    private Label Label(string start) => Find<Label>(l => l.Text.StartsWith(start));
    /// <summary>
    /// Needs an exact match of the whole text in any label on the page.
    /// </summary>
    private void Reads(string text) =>
        Assert.Contains(_platform.Page.GetVisualTreeDescendants().OfType<Label>(), l => l.Text == text);
    private Picker Picker(string title) => Find<Picker>(p => p.Title == title);
    private Slider Slider(double min, double max) => Find<Slider>(s => s.Minimum == min && s.Maximum == max);
    private Entry Entry(string placeholder) => Find<Entry>(e => e.Placeholder == placeholder);
    /// <summary>
    /// Finds the grid row holding a label with this text and takes its one switch. Single throws if
    /// the row has none or several.
    /// </summary>
    private Switch Switch(string text) =>
        Find<Grid>(g => g.Children.OfType<Label>().Any(l => l.Text == text)).Children.OfType<Switch>().Single();

    /// <summary>
    /// Reports a drag start, the new value and the drag end in the order a platform reports a thumb
    /// drag, so code that reacts on either drag event sees the change.
    /// </summary>
    private static void Drag(Slider slider, double value)
    {
        ((ISlider)slider).DragStarted();
        slider.Value = value;
        ((ISlider)slider).DragCompleted();
    }

    /// <summary>
    /// Sets the text and then signals Completed, as pressing return in the entry would.
    /// </summary>
    private static void Complete(Entry entry, string text)
    {
        entry.Text = text;
        ((IEntry)entry).Completed();
    }

    /// <summary>
    /// The readout uses grouped numbers such as "48,000" in the current culture, so it is parsed
    /// with NumberStyles.Number and that culture.
    /// </summary>
    private int Shown => int.Parse(_count.Text.Split(" / ")[0], NumberStyles.Number, CultureInfo.CurrentCulture);

    /// <summary>
    /// fast sets the Speed picker to index 8. With fast false the current speed stays, as at start.
    /// The assert message carries the readout text to show how far playback got.
    /// </summary>
    private void PlayToEnd(int budget = 48000, bool fast = true)
    {
        if (fast) Picker("Speed").SelectedIndex = 8;
        Assert.True(_platform.RunUntil(() => _count.Text == $"{budget:N0} / {budget:N0}", Limit), _count.Text);
    }

    /// <summary>
    /// Decodes the last painted frame; callers own and dispose the bitmap.
    /// </summary>
    private SKBitmap Screen() => SKBitmap.Decode(_platform.ScreenPng());

    /// <summary>The screen's top-left pixel, which no picture reaches.</summary>
    private SKColor Background()
    {
        using var screen = Screen();
        return screen.GetPixel(0, 0);
    }

    /// <summary>
    /// SKColor built from three bytes is opaque, which matches the opaque colours made by
    /// ChaosColors.
    /// </summary>
    private static SKColor Sk(uint color)
    {
        var (r, g, b) = ChaosColors.Unpack(color);
        return new SKColor(r, g, b);
    }

    private static uint[] Vertex(int count) => ChaosColors.ForVertices(count, ColorMode.ByVertex, 0, 0);

    /// <summary>Screen pixels of the given colours, in the area or the whole screen.</summary>
    private List<(int X, SKColor Color)> Pixels(uint[] colors, SKRectI? area = null)
    {
        var wanted = colors.Select(Sk).ToHashSet();
        var box = area ?? new SKRectI(0, 0, W, H);
        using var screen = Screen();
        var found = new List<(int, SKColor)>();
        for (int y = box.Top; y < box.Bottom; y++)
            for (int x = box.Left; x < box.Right; x++)
            {
                var color = screen.GetPixel(x, y);
                if (wanted.Contains(color)) found.Add((x, color));
            }
        return found;
    }

    private int Count(uint[] colors, SKRectI? area = null) => Pixels(colors, area).Count;

    private bool ShowsEach(uint[] colors) => Pixels(colors).Select(p => p.Color).Distinct().Count() == colors.Length;

    /// <summary>
    /// Returns -1 when no vertex colour is on screen.
    /// </summary>
    private int LeftMostPoint() => Pixels(Vertex(3)).Select(p => p.X).DefaultIfEmpty(-1).Min();

    [Fact]
    public void Start_plays_the_first_preset_to_its_budget()
    {
        Assert.Equal("Sierpinski triangle", Picker("Preset").SelectedItem);
        // Plays at the speed the page starts with, to show that the start needs no input.
        PlayToEnd(fast: false);
        Assert.True(ShowsEach(Vertex(3)));
        Assert.Equal(Sk(ChaosColors.FromHex("#0B0D17")), Background());
    }

    [Fact]
    public void Transport_pauses_plays_and_restarts()
    {
        Picker("Speed").SelectedIndex = 4;
        // Waits for some progress, pauses, and lets 200 ms pass so that anything already queued
        // runs. A further 300 ms must then leave the count unchanged, short of the budget.
        Assert.True(_platform.RunUntil(() => Shown > 2000, Limit));
        Tap("Pause");
        _platform.Run(TimeSpan.FromMilliseconds(200));
        int held = Shown;
        _platform.Run(TimeSpan.FromMilliseconds(300));
        Assert.Equal(held, Shown);
        Assert.True(held < 48000);

        Tap("Play");
        Assert.True(_platform.RunUntil(() => Shown > held, Limit));

        Tap("Restart");
        // The loop may plot a batch between the restart and the readout.
        Assert.True(Shown < 100);
        Assert.True(Count(Vertex(3)) < 100);
        Assert.True(_platform.RunUntil(() => Shown > 0, Limit));

        // The settings sheet is the Border whose content is a ScrollView, and the Settings button
        // toggles its visibility.
        var sheet = Find<Border>(b => b.Content is ScrollView);
        Tap("Settings");
        Assert.True(sheet.IsVisible);
        Tap("Settings");
        Assert.False(sheet.IsVisible);
    }

    [Fact]
    public void Preset_and_shape_settings_restart_the_picture_with_the_change()
    {
        // Preset index 3 brings a square and the No repeat rule with it.
        Picker("Preset").SelectedIndex = 3;
        Assert.Equal(4, Find<Stepper>(_ => true).Value);
        Assert.Equal("No repeat", Picker("Restriction").SelectedItem);
        PlayToEnd();
        Assert.True(ShowsEach(Vertex(4)));

        // Changing the corner count updates the kissing readout and restarts the count at 0.
        Find<Stepper>(_ => true).Value = 5;
        Assert.Equal($"Kissing r = {0.618034:0.000000}", Label("Kissing").Text);
        Assert.Equal(0, Shown);
        Click("Use kissing r");
        Assert.Equal($"r = {0.618:0.000}", Label("r = ").Text);
        PlayToEnd();
        Assert.True(ShowsEach(Vertex(5)));

        // Back to a triangle: with no restriction its corners fill, with no repeat they stay empty.
        Picker("Preset").SelectedIndex = 0;
        // A 16x8 box at the top centre, where the triangle's apex lies.
        var apex = new SKRectI(W / 2 - 8, 0, W / 2 + 8, 8);
        PlayToEnd();
        Assert.True(Count(Vertex(3), apex) > 0);
        Picker("Restriction").SelectedIndex = 1;
        PlayToEnd();
        Assert.Equal(0, Count(Vertex(3), apex));
        Picker("Restriction").SelectedIndex = 0;

        // At r = 0.3 the copies overlap and cover the hole in the middle.
        var middle = new SKRectI(W / 2 - 10, 170, W / 2 + 10, 190);
        // At r = 0.5 the 20x20 box below the centre holds no points.
        Assert.Equal(0, Count(Vertex(3), middle));
        Drag(Slider(0.05, 0.95), 0.3);
        Assert.Equal($"r = {0.3:0.000}", Label("r = ").Text);
        PlayToEnd();
        Assert.True(Count(Vertex(3), middle) > 0);
        Drag(Slider(0.05, 0.95), 0.5);

        Switch("Edge midpoints").IsToggled = true;
        Switch("Center vertex").IsToggled = true;
        PlayToEnd();
        // Three corners, three edge midpoints and the centre make seven vertex colours.
        Assert.True(ShowsEach(Vertex(7)));
        Switch("Edge midpoints").IsToggled = false;
        Switch("Center vertex").IsToggled = false;

        // Turned upside down, the triangle's flat side runs along the top.
        Drag(Slider(-180, 180), 180);
        // At 180 degrees the flat side lies along the top, so points appear in the strip from x 40
        // to 100 and y 0 to 4.
        Reads("180°");
        PlayToEnd();
        Assert.True(Count(Vertex(3), new SKRectI(40, 0, 100, 4)) > 0);

        Drag(Slider(0, 1), 0);
        // The budget slider at its minimum reads 1,000 points, and the size slider at its maximum
        // reads 3 px.
        Reads($"{1000:N0} points");
        Drag(Slider(1, 3), 3);
        Reads("3 px");
        PlayToEnd(1000);
        // Each of the thousand points covers up to nine pixels.
        Assert.True(Count(Vertex(3)) > 1500);
    }

    [Fact]
    public void Colour_mode_hex_entries_and_swatches_colour_the_picture()
    {
        var monoRow = Find<VerticalStackLayout>(v => v.Children.OfType<Label>().Any(l => l.Text == "Mono color"));
        var hueRow = Find<VerticalStackLayout>(v => v.Children.OfType<Label>().Any(l => l.Text.StartsWith("Hue")));
        // Colour index 2 shows the hue row and hides the mono row, and index 1 does the reverse.
        Picker("Color").SelectedIndex = 2;
        Assert.True(hueRow.IsVisible);
        Assert.False(monoRow.IsVisible);
        Picker("Color").SelectedIndex = 1;
        Assert.True(monoRow.IsVisible);
        Assert.False(hueRow.IsVisible);

        var mono = Entry("#C9D4FF");
        // Leading spaces and lower case are accepted and written back as "#FF5A7A". Afterwards the
        // picture uses only that colour, with no vertex colours.
        Complete(mono, " ff5a7a");
        Assert.Equal("#FF5A7A", mono.Text);
        PlayToEnd();
        Assert.True(Count([ChaosColors.FromHex("#FF5A7A")]) > 1000);
        Assert.Equal(0, Count(Vertex(3)));

        // Emptying the entry brings back the default shown as its placeholder.
        Complete(mono, "");
        Assert.Equal("#C9D4FF", mono.Text);
        PlayToEnd();
        Assert.True(Count([ChaosColors.FromHex("#C9D4FF")]) > 1000);

        // Tapping a swatch fills the entry with the swatch's hex.
        _platform.Tap(Find<BoxView>(b => b.Color.ToHex() == "#7AE582"));
        Assert.Equal("#7AE582", mono.Text);
        PlayToEnd();
        Assert.True(Count([ChaosColors.FromHex("#7AE582")]) > 1000);

        var background = Entry("#0B0D17");
        _platform.Tap(Find<BoxView>(b => b.Color.ToHex() == "#1A1030"));
        Assert.Equal("#1A1030", background.Text);
        PlayToEnd();
        Assert.Equal(Sk(ChaosColors.FromHex("#1A1030")), Background());
        // Blank text restores the default background.
        Complete(background, "  ");
        Assert.Equal("#0B0D17", background.Text);
        PlayToEnd();
        Assert.Equal(Sk(ChaosColors.FromHex("#0B0D17")), Background());
    }

    [Fact]
    public void Polygon_and_dot_toggles_redraw_without_restarting()
    {
        PlayToEnd();
        // With the polygon hidden the frame changes but the white count stays the same, so the
        // white pixels belong to the vertex dots. Hiding the dots removes them all, and the
        // readout shows that nothing restarted.
        int white = Count([0xFFFFFFFF]);
        Assert.True(white > 0);
        var before = _platform.ScreenPng();

        Switch("Show polygon").IsToggled = false;
        Assert.NotEqual(before, _platform.ScreenPng());
        Assert.Equal(white, Count([0xFFFFFFFF]));
        Switch("Show vertex dots").IsToggled = false;
        Assert.Equal(0, Count([0xFFFFFFFF]));
        Assert.Equal($"{48000:N0} / {48000:N0}", _count.Text);
    }

    [Fact]
    public void Scrubbing_back_shows_fewer_points_and_play_plays_on()
    {
        PlayToEnd();
        int all = Count(Vertex(3));
        // The readout updates at once, while the screen only catches up inside RunUntil. Playing
        // on afterwards must restore exactly the same pixel count.
        Drag(_scrub, 5000);
        Assert.Equal($"{5000:N0} / {48000:N0}", _count.Text);
        Assert.True(_platform.RunUntil(() => Count(Vertex(3)) < all / 2, Limit));
        Tap("Play");
        PlayToEnd();
        Assert.Equal(all, Count(Vertex(3)));
    }

    /// <summary>
    /// Builds a mouse event with id 1 on the bottom row of the canvas, at the given x.
    /// </summary>
    private static SKTouchEventArgs Mouse(SKTouchAction action, float x, SKMouseButton button = SKMouseButton.Left,
        int wheel = 0) => new(1, action, SKTouchDeviceType.Mouse, button, new SKPoint(x, H - 1), wheel);

    [Fact]
    public void Drag_pans_the_wheel_zooms_and_resize_fits()
    {
        PlayToEnd();
        int left = LeftMostPoint();

        // A right-button drag does not pan, so the leftmost point stays where it is.
        _platform.Touch(Mouse(SKTouchAction.Pressed, 200, SKMouseButton.Right));
        _platform.Touch(Mouse(SKTouchAction.Moved, 300));
        _platform.Touch(Mouse(SKTouchAction.Released, 300));
        _platform.Run(TimeSpan.FromMilliseconds(200));
        Assert.Equal(left, LeftMostPoint());

        // A left drag of 50 px pans the picture by 50 px without changing the zoom.
        _platform.Touch(Mouse(SKTouchAction.Pressed, 200));
        _platform.Touch(Mouse(SKTouchAction.Moved, 250));
        _platform.Touch(Mouse(SKTouchAction.Released, 250));
        Assert.True(_platform.RunUntil(() => LeftMostPoint() == left + 50, Limit));
        Assert.Equal("Zoom 100%", Label("Zoom ").Text);

        // Zooming about a pointer on the bottom-left corner keeps that corner where it is.
        _platform.Touch(Mouse(SKTouchAction.WheelChanged, left + 50, wheel: 1));
        // One wheel step raises the zoom from 100% to 110%. Zooming about the bottom-left point
        // must keep it within one pixel of where it was.
        Assert.Equal("Zoom 110%", Label("Zoom ").Text);
        _platform.Run(TimeSpan.FromMilliseconds(300));
        Assert.InRange(LeftMostPoint(), left + 49, left + 51);

        // Resize sets the zoom back to 100% and returns the picture to its fitted place.
        Tap("Resize");
        Assert.Equal("Zoom 100%", Label("Zoom ").Text);
        Assert.True(_platform.RunUntil(() => LeftMostPoint() == left, Limit));
    }

    [Fact]
    public void Save_png_hands_the_canvas_to_the_share_sheet()
    {
        PlayToEnd();
        Click("Save PNG");
        // Exactly one file matching "FractalDots-*.png" must be copied, with the screen's size and
        // pixels.
        var file = Assert.Single(Directory.GetFiles(_shared, "FractalDots-*.png"));
        using var saved = SKBitmap.Decode(file);
        Assert.Equal((W, H), (saved.Width, saved.Height));
        using var screen = Screen();
        Assert.Equal(screen.Pixels, saved.Pixels);
    }

    [Fact]
    public void Default_brings_back_every_setting_and_the_first_preset()
    {
        // Changes the preset, rotation, point size, budget, colour mode, polygon switch and
        // background swatch before Default is pressed.
        Picker("Preset").SelectedIndex = 9;
        Drag(Slider(-180, 180), 90);
        Drag(Slider(1, 3), 2);
        Drag(Slider(0, 1), 0);
        Picker("Color").SelectedIndex = 1;
        Switch("Show polygon").IsToggled = false;
        _platform.Tap(Find<BoxView>(b => b.Color.ToHex() == "#000000"));

        Click("Default");
        Assert.Equal("Sierpinski triangle", Picker("Preset").SelectedItem);
        Assert.Equal(3, Find<Stepper>(_ => true).Value);
        foreach (var text in new[] { $"r = {0.5:0.000}", $"Kissing r = {0.5:0.000000}", $"{48000:N0} points", "1 px", "0°" })
            Reads(text);
        Assert.Equal(("None", "By vertex"), (Picker("Restriction").SelectedItem, Picker("Color").SelectedItem));
        Assert.True(Switch("Show polygon").IsToggled);
        Assert.Equal(("#0B0D17", "#C9D4FF"), (Entry("#0B0D17").Text, Entry("#C9D4FF").Text));
        PlayToEnd(fast: false);
        Assert.True(ShowsEach(Vertex(3)));
        Assert.Equal(Sk(ChaosColors.FromHex("#0B0D17")), Background());
    }
}
