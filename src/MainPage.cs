using System.Runtime.InteropServices;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using FractalDots.Engine;

namespace FractalDots;

/// <summary>
/// Drawing page for the point pattern. A background loop advances the engine and asks for repaints;
/// the main thread owns the widgets. Ints stand in for flags so the loop and the UI thread can pass
/// them with Volatile and Interlocked.
/// </summary>
public class MainPage : ContentPage
{
    private const int DefaultSpeedIndex = 6;
    private const double BudgetMin = 1000;
    private const double BudgetMax = 2000000;

    private readonly ChaosEngine _engine;

    // ---- widgets --------------------------------------------------------
    private readonly SKCanvasView _canvas;
    private readonly Label _countLabel, _zoomLabel, _ratioLabel, _kissingLabel, _budgetLabel,
        _sizeLabel, _rotationLabel, _hueLabel;
    private readonly Slider _ratio, _budget, _scrub, _zoomSlider, _pointSize, _rotation, _hue;
    private readonly Stepper _corners;
    private Border? _settingsButton;
    private Border? _sheet;
    /// <summary>
    /// Set while code writes to widgets, so the change handlers it fires do not call back into the
    /// engine. It is only read and written on the main thread.
    /// </summary>
    private bool _suppress;
    private int _fast;
    private int _dirty;
    private int _scheduled;
    /// <summary>
    /// 1 while the scrub slider thumb is held, so the count readout does not move it under the
    /// finger.
    /// </summary>
    private int _scrubbing;
    private readonly Picker _preset, _speed, _restriction, _colorMode;
    private readonly Switch _showPolygon, _showDots, _midpoints, _centerVertex;
    private readonly Entry _backgroundHex, _monoHex;
    private readonly VerticalStackLayout _monoBlock, _hueBlock;
    /// <summary>
    /// The row order matches the speed picker items, and DefaultSpeedIndex 6 picks 1,000 per frame.
    /// The fast row still has a finite batch, only with a shorter delay.
    /// </summary>
    private static readonly (string Name, int Points, bool Fast)[] Speeds =
    [
        ("1 / frame", 1, false), ("5 / frame", 5, false), ("10 / frame", 10, false),
        ("20 / frame", 20, false), ("50 / frame", 50, false), ("200 / frame", 200, false),
        ("1,000 / frame", 1000, false), ("5,000 / frame", 5000, false),
        ("20,000 / frame", 20000, false),
        ("As fast as possible", 100000, true)
    ];
    /// <summary>
    /// Same order as RestrictionNames; picker indexes map straight into this array.
    /// </summary>
    private static readonly Restriction[] Restrictions =
    {
        Restriction.None, Restriction.NoRepeat, Restriction.NoAdjacent, Restriction.NoOpposite,
        Restriction.NoClockwiseNeighbor, Restriction.NoRepeatThenNoNeighbor
    };
    private static readonly string[] RestrictionNames =
        { "None", "No repeat", "No adjacent", "No opposite", "No clockwise neighbor",
          "No repeat then no neighbor" };
    /// <summary>
    /// Same order as ColorModeNames.
    /// </summary>
    private static readonly ColorMode[] ColorModes =
        { ColorMode.ByVertex, ColorMode.Mono, ColorMode.Similar, ColorMode.Random, ColorMode.Density };
    private static readonly string[] ColorModeNames =
        { "By vertex", "Mono", "Similar", "Random per point", "Density" };
    private static readonly Microsoft.Maui.Graphics.Color IconInk =
        Microsoft.Maui.Graphics.Color.FromArgb("#E7ECF5");
    private static readonly Microsoft.Maui.Graphics.Color ButtonFace =
        Microsoft.Maui.Graphics.Color.FromArgb("#1C2438");
    private static readonly Microsoft.Maui.Graphics.Color ButtonOn =
        Microsoft.Maui.Graphics.Color.FromArgb("#2A4A8A");

    private double _ratioValue = 0.5;
    private uint _background = ChaosColors.FromHex("#0B0D17");
    private uint _mono = ChaosColors.FromHex("#C9D4FF");
    private int _playing = 1;
    private int _batch = 1000;
    /// <summary>
    /// Scrub target point count; -1 means no target, and the loop then plays or idles.
    /// </summary>
    private int _showGoal = -1;

    // What the user is about to get. The engine commits to the plane only when a
    // gesture ends, so the picture is never re-rendered while a finger is down or a
    // mouse button is held.
    private readonly object _viewGate = new();
    private readonly TouchNavigation _navigation = new();
    private double _zoom = 1, _panX, _panY;
    /// <summary>
    /// Pointers currently down on the canvas. A commit only runs while this is zero.
    /// </summary>
    private int _contacts;
    /// <summary>
    /// Bumped by every ScheduleCommit; a delayed commit runs only if it is still the latest.
    /// </summary>
    private int _commitGeneration;
    /// <summary>
    /// Cancels the running render loop; replaced each time the page appears.
    /// </summary>
    private CancellationTokenSource? _run;

    public MainPage()
    {
        // The engine starts from the first preset; Sync below loads the widgets from it.
        _engine = new ChaosEngine(ChaosPresets.All[0].ToConfig(), 1);

        _canvas = new SKCanvasView();
        _canvas.PaintSurface += OnPaint;
        _canvas.EnableTouchEvents = true;
        _canvas.Touch += OnCanvasTouch;
        _canvas.HorizontalOptions = LayoutOptions.Fill;
        _canvas.VerticalOptions = LayoutOptions.Fill;

        _countLabel = Caption("0 / 48,000");
        _zoomLabel = Caption("Zoom 100%");
        _ratioLabel = Caption("r = 0.500");
        _kissingLabel = Caption("Kissing r = 0.500000");
        _budgetLabel = Caption("48,000 points");
        _sizeLabel = Caption("1 px");
        _rotationLabel = Caption("0°");
        _hueLabel = Caption("Hue 220°");

        _ratio = new Slider { Minimum = 0.05, Maximum = 0.95, Value = 0.5 };
        _budget = new Slider { Minimum = 0, Maximum = 1, Value = BudgetToSlider(48000) };
        _scrub = new Slider { Minimum = 0, Maximum = 48000, Value = 0, HeightRequest = 44 };
        _zoomSlider = new Slider { Minimum = 0, Maximum = 1, Value = ZoomToSlider(1) };
        _pointSize = new Slider { Minimum = 1, Maximum = 3, Value = 1 };
        _rotation = new Slider { Minimum = -180, Maximum = 180, Value = 0 };
        _hue = new Slider { Minimum = 0, Maximum = 360, Value = 220 };
        _corners = new Stepper { Minimum = 3, Maximum = 12, Value = 3, Increment = 1 };

        _preset = new Picker
        {
            Title = "Preset",
            ItemsSource = ChaosPresets.All.Select(p => p.Name).ToList()
        };
        _speed = new Picker { Title = "Speed", ItemsSource = Speeds.Select(s => s.Name).ToList() };
        _restriction = new Picker { Title = "Restriction", ItemsSource = RestrictionNames };
        _colorMode = new Picker { Title = "Color", ItemsSource = ColorModeNames };

        _showPolygon = new Switch { IsToggled = true };
        _showDots = new Switch { IsToggled = true };
        _midpoints = new Switch();
        _centerVertex = new Switch();

        _backgroundHex = new Entry { Text = "#0B0D17", Placeholder = "#0B0D17" };
        _monoHex = new Entry { Text = "#C9D4FF", Placeholder = "#C9D4FF" };

        _monoBlock = new VerticalStackLayout { Spacing = 6, IsVisible = false };
        _hueBlock = new VerticalStackLayout { Spacing = 6, IsVisible = false };

        WireEvents();
        BuildLayout();
        Sync(_engine.Config);
        // Setting the speed last fires its handler, which loads _batch and _fast from the Speeds
        // row.
        _speed.SelectedIndex = DefaultSpeedIndex;
    }

    // ---- lifecycle --------------------------------------------------------

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // A page that appears again cancels any earlier loop before starting a new one, so only
        // one loop drives the engine at a time.
        _run?.Cancel();
        _run = new CancellationTokenSource();
        var token = _run.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                // Cancellation ends the loop through Task.Delay throwing
                // OperationCanceledException, which is swallowed here on purpose.
                await RunLoop(token);
            }
            catch (OperationCanceledException)
            {
            }
        }, token);
    }

    protected override void OnDisappearing()
    {
        // The loop stops while the page is hidden and starts again in OnAppearing.
        _run?.Cancel();
        base.OnDisappearing();
    }

    // ---- layout -----------------------------------------------------------

    private void BuildLayout()
    {
        BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#0B0D17");

        var settings = BuildSettings();
        // On WinUI the settings sit in a fixed side panel; every other platform gets a sheet that
        // the settings button opens and closes.
        bool desktop = DeviceInfo.Platform == DevicePlatform.WinUI;
        var transport = BuildTransport(includeSettings: !desktop);

        if (desktop)
        {
            var desktopPanel = new VerticalStackLayout { Padding = new Thickness(16), Spacing = 10 };
            desktopPanel.Add(transport);
            desktopPanel.Add(settings);
            var scroll = new ScrollView { Content = desktopPanel };
            var panel = new Border
            {
                Content = scroll,
                WidthRequest = 360,
                BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#121622"),
                Stroke = Microsoft.Maui.Graphics.Color.FromArgb("#2A3148"),
                StrokeThickness = 1,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };

            Grid root = new()
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(new GridLength(360))
                },
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Star),
                    new RowDefinition(GridLength.Auto)
                }
            };
            root.Add(_canvas, 0, 0);
            root.Add(BuildScrubber(), 0, 1);
            root.Add(panel, 1, 0);
            // The panel spans both rows, so the scrubber only spans the canvas column.
            Grid.SetRowSpan(panel, 2);
            Content = root;
            return;
        }

        // Phones and tablets: the settings sit in a sheet above the transport bar.

        var sheetPanel = new VerticalStackLayout { Padding = new Thickness(16, 8, 16, 12), Spacing = 10 };
        sheetPanel.Children.Add(settings);
        var sheetScroll = new ScrollView { Content = sheetPanel };

        _sheet = new Border
        {
            Content = sheetScroll,
            IsVisible = false,
            MaximumHeightRequest = 460,
            BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#121622"),
            Stroke = Microsoft.Maui.Graphics.Color.FromArgb("#2A3148"),
            StrokeThickness = 1,
            Padding = new Thickness(0, 8, 0, 0)
        };

        Grid phoneRoot = new()
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            }
        };
        phoneRoot.Add(_canvas, 0, 0);
        phoneRoot.Add(BuildScrubber(), 0, 1);
        phoneRoot.Add(_sheet, 0, 2);
        phoneRoot.Add(transport, 0, 3);

        Content = phoneRoot;
    }

    private View BuildScrubber()
    {
        var col = new VerticalStackLayout
        {
            Spacing = 0,
            Padding = new Thickness(12, 2, 12, 4),
            BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#121622")
        };
        col.Children.Add(_countLabel);
        col.Children.Add(_scrub);
        return col;
    }

    private View BuildTransport(bool includeSettings)
    {
        var playBtn = IconButton("Play", PlayIcon());
        var pauseBtn = IconButton("Pause", PauseIcon());
        var restartBtn = IconButton("Restart", RestartIcon());
        var resizeBtn = IconButton("Resize", ResizeIcon());
        Tap(playBtn, () => { Volatile.Write(ref _showGoal, -1); Volatile.Write(ref _playing, 1); });
        Tap(pauseBtn, () => Volatile.Write(ref _playing, 0));
        Tap(restartBtn, () =>
        {
            _engine.Reset();
            Volatile.Write(ref _showGoal, -1);
            Volatile.Write(ref _playing, 1);
            UpdateCount();
            _canvas.InvalidateSurface();
        });
        Tap(resizeBtn, FitToScreen);

        var grid = new Grid { ColumnSpacing = 6 };
        int cols = includeSettings ? 5 : 4;
        for (int i = 0; i < cols; i++) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.Add(playBtn, 0, 0);
        grid.Add(pauseBtn, 1, 0);
        grid.Add(restartBtn, 2, 0);
        grid.Add(resizeBtn, 3, 0);

        if (includeSettings)
        {
            _settingsButton = IconButton("Settings", SettingsIcon());
            Tap(_settingsButton, ToggleSettings);
            grid.Add(_settingsButton, 4, 0);
            grid.Padding = new Thickness(8, 8, 8, 10);
            grid.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#121622");
        }

        return grid;
    }

    private void ToggleSettings()
    {
        if (_sheet is null || _settingsButton is null) return;
        bool show = !_sheet.IsVisible;
        _sheet.IsVisible = show;
        // -1 clears the height request, so the hidden sheet takes no room.
        _sheet.HeightRequest = show ? 420 : -1;
        _settingsButton.BackgroundColor = show ? ButtonOn : ButtonFace;
    }

    private void FitToScreen()
    {
        // One intended view change only. UpdateZoomLabel already observes the
        // actual zoom and syncs the slider on that change.
        PresentView(1, 0, 0, commitNow: true);
    }

    private VerticalStackLayout BuildSettings()
    {
        var col = new VerticalStackLayout { Spacing = 10 };
        col.Children.Add(new Label { Text = "FractalDots", FontSize = 22, TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#E7ECF5") });
        col.Children.Add(Caption("Jump a fraction of the way to a corner."));
        var resetBtn = MakeButton("Default"); resetBtn.Clicked += (_, _) => ResetToDefaults();
        col.Children.Add(resetBtn);

        col.Children.Add(Section("Preset")); col.Children.Add(_preset);
        col.Children.Add(Section("Speed")); col.Children.Add(_speed);
        col.Children.Add(Section("Corners")); col.Children.Add(_corners);

        col.Children.Add(Section("Jump fraction"));
        col.Children.Add(_ratioLabel); col.Children.Add(_ratio);
        var useKiss = MakeButton("Use kissing r");
        useKiss.Clicked += (_, _) =>
        {
            // The stepper value is a double, so it is rounded before use as a corner count.
            int n = (int)Math.Round(_corners.Value);
            // The exact ratio is kept in _ratioValue; only the slider copy is clamped to 0.05 to
            // 0.95, so a kissing ratio outside that range still reaches the engine.
            _ratioValue = KissingRatio.For(n);
            // Suppressed so moving the slider does not overwrite the label or the ratio a second
            // time.
            _suppress = true;
            _ratio.Value = Math.Clamp(_ratioValue, 0.05, 0.95);
            _suppress = false;
            ApplyFromControls();
        };
        col.Children.Add(useKiss);
        col.Children.Add(_kissingLabel);

        col.Children.Add(Section("Point budget"));
        col.Children.Add(_budgetLabel); col.Children.Add(_budget);

        col.Children.Add(Section("Point size"));
        col.Children.Add(_sizeLabel); col.Children.Add(_pointSize);

        col.Children.Add(Section("Rotation"));
        col.Children.Add(_rotationLabel); col.Children.Add(_rotation);

        bool desktop = DeviceInfo.Platform == DevicePlatform.WinUI;
        col.Children.Add(Section("Zoom"));
        col.Children.Add(_zoomLabel);
        col.Children.Add(Caption(desktop
            ? "Drag the picture with the mouse. Resize fits it on the screen."
            : "Pinch to zoom. Drag to move. Resize fits it on the screen."));
        if (desktop) col.Children.Add(_zoomSlider);

        col.Children.Add(ToggleRow("Show polygon", _showPolygon));
        col.Children.Add(ToggleRow("Show vertex dots", _showDots));
        col.Children.Add(ToggleRow("Edge midpoints", _midpoints));
        col.Children.Add(ToggleRow("Center vertex", _centerVertex));

        col.Children.Add(Section("Restriction")); col.Children.Add(_restriction);
        col.Children.Add(Caption("No opposite is ignored when the corner count is odd."));

        col.Children.Add(Section("Color")); col.Children.Add(_colorMode);
        _monoBlock.Children.Add(Caption("Mono color")); _monoBlock.Children.Add(_monoHex);
        _monoBlock.Children.Add(Swatches(new[] { "#C9D4FF", "#FF5A7A", "#7AE582", "#4CC9F0", "#FFE66D", "#FFFFFF" },
            c => { _mono = c; _monoHex.Text = ToHex(c); ApplyFromControls(); }));
        col.Children.Add(_monoBlock);
        _hueBlock.Children.Add(_hueLabel); _hueBlock.Children.Add(_hue);
        col.Children.Add(_hueBlock);

        col.Children.Add(Section("Background"));
        col.Children.Add(_backgroundHex);
        col.Children.Add(Swatches(new[] { "#0B0D17", "#000000", "#101820", "#1A1030", "#0E1A14", "#FFFFFF" },
            c => { _background = c; _backgroundHex.Text = ToHex(c); ApplyFromControls(); }));

        var saveBtn = MakeButton("Save PNG"); saveBtn.Clicked += async (_, _) => await SaveAsync();
        col.Children.Add(saveBtn);
        return col;
    }

    // ---- wiring -----------------------------------------------------------

    private void WireEvents()
    {
        _preset.SelectedIndexChanged += (_, _) =>
        {
            if (_suppress || _preset.SelectedIndex < 0) return;
            // The preset is built on top of the current config, so settings it does not set carry
            // over.
            var cfg = ChaosPresets.All[_preset.SelectedIndex].ToConfig(_engine.Config);
            _engine.Apply(cfg);
            Sync(cfg);
            Volatile.Write(ref _showGoal, -1);
            Volatile.Write(ref _playing, 1);
            UpdateCount();
            _canvas.InvalidateSurface();
        };
        _speed.SelectedIndexChanged += (_, _) =>
        {
            if (_speed.SelectedIndex < 0) return;
            var opt = Speeds[_speed.SelectedIndex];
            Volatile.Write(ref _batch, opt.Points);
            Volatile.Write(ref _fast, opt.Fast ? 1 : 0);
        };
        _ratio.ValueChanged += (_, e) =>
        {
            if (_suppress) return;
            _ratioLabel.Text = $"r = {e.NewValue:0.000}";
        };
        _ratio.DragCompleted += (_, _) =>
        {
            if (_suppress) return;
            // The slider value is rounded to three places, for example 0.61849 becomes 0.618, to
            // match the readout. It is applied only on drag end so the picture is not re-plotted
            // during the drag.
            _ratioValue = Math.Round(_ratio.Value, 3, MidpointRounding.AwayFromZero);
            ApplyFromControls();
        };
        // The label follows the drag, but the budget reaches the engine only on DragCompleted.
        _budget.ValueChanged += (_, e) => _budgetLabel.Text = $"{SliderToBudget(e.NewValue):N0} points";
        _budget.DragCompleted += (_, _) => ApplyFromControls();

        _scrub.DragStarted += (_, _) => Interlocked.Exchange(ref _scrubbing, 1);
        // Any move of the scrub slider pauses playback and hands the loop a target count; the loop
        // then plots or hides points to match.
        _scrub.ValueChanged += (_, e) =>
        {
            if (_suppress) return;
            int target = (int)Math.Round(e.NewValue);
            Volatile.Write(ref _playing, 0);
            Volatile.Write(ref _showGoal, target);
            _countLabel.Text = $"{target:N0} / {_engine.Config.PointBudget:N0}";
        };
        _scrub.DragCompleted += (_, _) => Interlocked.Exchange(ref _scrubbing, 0);
        _zoomSlider.ValueChanged += (_, e) =>
        {
            if (_suppress) return;
            // The slider zooms about the middle of the picture.
            ZoomAbout(SliderToZoom(e.NewValue), _engine.Width / 2.0, _engine.Height / 2.0);
        };
        _pointSize.ValueChanged += (_, e) => _sizeLabel.Text = $"{(int)Math.Round(e.NewValue)} px";
        _pointSize.DragCompleted += (_, _) => ApplyFromControls();
        _rotation.ValueChanged += (_, e) => _rotationLabel.Text = $"{e.NewValue:0}°";
        _rotation.DragCompleted += (_, _) => ApplyFromControls();
        _hue.ValueChanged += (_, e) => _hueLabel.Text = $"Hue {e.NewValue:0}°";
        _hue.DragCompleted += (_, _) => ApplyFromControls();
        _corners.ValueChanged += (_, _) =>
        {
            if (_suppress) return;
            ApplyFromControls();
        };
        _restriction.SelectedIndexChanged += (_, _) => ApplyFromControls();
        _colorMode.SelectedIndexChanged += (_, _) => ApplyFromControls();
        _midpoints.Toggled += (_, _) => ApplyFromControls();
        _centerVertex.Toggled += (_, _) => ApplyFromControls();
        _showPolygon.Toggled += (_, _) => _canvas.InvalidateSurface();
        _showDots.Toggled += (_, _) => _canvas.InvalidateSurface();
        _backgroundHex.Completed += (_, _) =>
        {
            // A blank entry falls back to the default colour; writing the parsed value back shows
            // the text in the same hex form.
            _background = ChaosColors.FromHex(string.IsNullOrWhiteSpace(_backgroundHex.Text) ? "#0B0D17" : _backgroundHex.Text);
            _backgroundHex.Text = ToHex(_background);
            ApplyFromControls();
        };
        _monoHex.Completed += (_, _) =>
        {
            _mono = ChaosColors.FromHex(string.IsNullOrWhiteSpace(_monoHex.Text) ? "#C9D4FF" : _monoHex.Text);
            _monoHex.Text = ToHex(_mono);
            ApplyFromControls();
        };
    }

    /// <summary>
    /// Loads every widget from a config while change handlers are muted; the readouts are then
    /// written directly, since the muted handlers do not write them.
    /// </summary>
    private void Sync(ChaosConfig c)
    {
        _suppress = true;
        _ratioValue = c.Ratio;
        _background = c.Background;
        _mono = c.MonoColor;
        _corners.Value = c.Corners;
        _ratio.Value = Math.Clamp(c.Ratio, 0.05, 0.95);
        _budget.Value = BudgetToSlider(c.PointBudget);
        _pointSize.Value = c.PointSize;
        _rotation.Value = Math.Clamp(c.RotationDegrees, -180, 180);
        _hue.Value = c.BaseHue;
        // An unknown enum value selects the first entry instead of no entry.
        _restriction.SelectedIndex = Math.Max(0, Array.IndexOf(Restrictions, c.Restriction));
        _colorMode.SelectedIndex = Math.Max(0, Array.IndexOf(ColorModes, c.ColorMode));
        _midpoints.IsToggled = c.IncludeMidpoints;
        _centerVertex.IsToggled = c.IncludeCenter;
        _backgroundHex.Text = ToHex(c.Background);
        _monoHex.Text = ToHex(c.MonoColor);

        // The first preset whose corners, ratio within 1e-6, restriction, midpoints and centre
        // flag match is selected. Without a match the picker keeps its old selection.
        for (int i = 0; i < ChaosPresets.All.Count; i++)
        {
            var p = ChaosPresets.All[i];
            if (p.Corners == c.Corners && Math.Abs(p.Ratio - c.Ratio) < 1e-6 &&
                p.Restriction == c.Restriction && p.Midpoints == c.IncludeMidpoints &&
                p.Center == c.IncludeCenter)
            {
                _preset.SelectedIndex = i;
                break;
            }
        }

        _suppress = false;
        RefreshReadouts(c);
        UpdateColorRows(c.ColorMode);
    }

    /// <summary>
    /// Builds a full config from the widgets on a clone of the engine's, so fields that have no
    /// widget carry over. It also restarts playback and clears any scrub target.
    /// </summary>
    private void ApplyFromControls()
    {
        if (_suppress) return;
        var c = _engine.Config.Clone();
        c.Corners = (int)Math.Round(_corners.Value);
        c.Ratio = _ratioValue;
        c.PointBudget = SliderToBudget(_budget.Value);
        c.PointSize = (int)Math.Round(_pointSize.Value);
        c.RotationDegrees = _rotation.Value;
        // Clamped because SelectedIndex is -1 when nothing is selected.
        c.Restriction = Restrictions[Math.Clamp(_restriction.SelectedIndex, 0, Restrictions.Length - 1)];
        c.ColorMode = ColorModes[Math.Clamp(_colorMode.SelectedIndex, 0, ColorModes.Length - 1)];
        c.IncludeMidpoints = _midpoints.IsToggled;
        c.IncludeCenter = _centerVertex.IsToggled;
        c.BaseHue = _hue.Value;
        c.Background = _background;
        c.MonoColor = _mono;

        _engine.Apply(c);
        Volatile.Write(ref _showGoal, -1);
        Volatile.Write(ref _playing, 1);
        RefreshReadouts(c);
        UpdateColorRows(c.ColorMode);
        UpdateCount();
        _canvas.InvalidateSurface();
    }

    private void RefreshReadouts(ChaosConfig c)
    {
        _ratioLabel.Text = $"r = {c.Ratio:0.000}";
        _kissingLabel.Text = $"Kissing r = {KissingRatio.For(c.Corners):0.000000}";
        _budgetLabel.Text = $"{c.PointBudget:N0} points";
        _sizeLabel.Text = $"{c.PointSize} px";
        _rotationLabel.Text = $"{c.RotationDegrees:0}°";
        _hueLabel.Text = $"Hue {c.BaseHue:0}°";
    }

    private void UpdateColorRows(ColorMode mode)
    {
        _monoBlock.IsVisible = mode == ColorMode.Mono;
        _hueBlock.IsVisible = mode == ColorMode.Similar;
    }

    /// <summary>
    /// While the thumb is held or a scrub target is pending, the label shows the slider value and
    /// the slider is left alone, so the thumb does not jump back to the plotted count.
    /// </summary>
    private void UpdateCount()
    {
        int v = _engine.Visible;
        // Kept at least 1 so the slider range never collapses.
        int total = Math.Max(1, _engine.Config.PointBudget);

        bool locked = Volatile.Read(ref _scrubbing) == 1 || Volatile.Read(ref _showGoal) >= 0;
        int display = locked ? (int)Math.Round(_scrub.Value) : v;
        _countLabel.Text = $"{display:N0} / {total:N0}";

        if (locked) return;
        _suppress = true;
        _scrub.Maximum = total;
        // Suppressed so setting the slider here does not fire the scrub handler and pause
        // playback.
        _scrub.Value = Math.Clamp(v, 0, total);
        _suppress = false;
    }

    // ---- render loop ------------------------------------------------------

    private async Task RunLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            int goal = Volatile.Read(ref _showGoal);
            bool playing = Volatile.Read(ref _playing) == 1;
            int budget = _engine.Config.PointBudget;
            int vis = _engine.Visible;
            int plot = _engine.Plotted;

            // Scrubbing path: the target is clamped to the budget, and plotting is capped at
            // 80,000 points per pass so a far jump is spread over several frames with a repaint
            // after each.
            if (!playing && goal >= 0)
            {
                int target = Math.Clamp(goal, 0, budget);
                if (plot < target) _engine.Advance(Math.Min(80000, target - plot));
                // The engine may plot fewer than asked, so the visible count never runs past what
                // has actually been plotted.
                int n = Math.Min(target, _engine.Plotted);
                if (_engine.Visible != n) _engine.SetVisible(n);
                RequestPaint();
                // The goal is cleared only once both counts have reached the target; until then
                // every pass moves closer to it.
                if (_engine.Visible == target && _engine.Plotted >= target)
                    Volatile.Write(ref _showGoal, -1);
                await Task.Delay(16, token);
            }
            else if (!playing || vis >= budget)
            {
                await Task.Delay(40, token);
            }
            else
            {
                int batch = Volatile.Read(ref _batch);
                // Each frame shows up to one more batch, never past the budget. With 1,000
                // visible, a batch of 5,000 and a budget of 48,000, the target is 6,000.
                int target = Math.Min(budget, vis + batch);
                // Points already plotted past the visible count, for example after scrubbing back,
                // are shown again rather than plotted anew.
                if (plot < target) _engine.Advance(target - plot);
                int n = Math.Min(target, _engine.Plotted);
                if (_engine.Visible != n) _engine.SetVisible(n);
                RequestPaint();
                // "As fast as possible" still yields to the UI thread between draws,
                // so the canvas can repaint and the transport stays responsive.
                await Task.Delay(Volatile.Read(ref _fast) == 1 ? 1 : 16, token);
            }
        }
    }

    // Ask for a repaint, but never queue more than one. The flag is cleared the
    // instant the queued callback runs, so anything that lands after that gets
    // exactly one new repaint of its own; it can never be dropped. The count
    // readout is refreshed in the same callback.
    private void RequestPaint()
    {
        // The dirty flag is set before the scheduled check, so a request that finds a callback
        // already queued is still seen when that callback clears _dirty.
        Volatile.Write(ref _dirty, 1);
        if (Interlocked.Exchange(ref _scheduled, 1) == 1) return;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Clearing _scheduled before reading _dirty means a request landing between the two
            // lines queues its own callback, and the recheck at the end catches one landing after.
            Interlocked.Exchange(ref _scheduled, 0);
            if (Interlocked.Exchange(ref _dirty, 0) == 0) return;
            UpdateCount();
            _canvas.InvalidateSurface();
            // Work that arrived while this callback was refreshing gets a further repaint rather
            // than waiting for the next loop pass.
            if (Volatile.Read(ref _dirty) == 1) RequestPaint();
        });
    }

    // ---- rendering ----------------------------------------------------------

    private void OnPaint(object? sender, SKPaintSurfaceEventArgs e)
    {
        var canvas = e.Surface.Canvas;
        var info = e.Info;
        // Nothing is drawn while the surface has zero size, so the engine is never resized to
        // zero.
        if (info.Width <= 0 || info.Height <= 0) return;

        // The view on screen, which may be ahead of the one the engine has plotted.
        GetView(out double zoom, out double panX, out double panY);

        lock (_engine.Gate)
        {
            // The engine buffer follows the canvas pixel size, so a resize is handled inside the
            // paint under the engine lock.
            if (info.Width != _engine.Width || info.Height != _engine.Height)
                _engine.Resize(info.Width, info.Height);

            PaintScene(canvas, _engine.Width, _engine.Height, _engine.PixelBuffer,
                _engine.Corners, _engine.Attractors, _engine.Config.Background,
                _showPolygon.IsToggled, _showDots.IsToggled,
                _engine.Zoom, _engine.PanX, _engine.PanY, zoom, panX, panY);
        }
    }

    // One renderer for the live canvas and the saved PNG, so they cannot drift
    // apart -- and so a save taken mid-gesture shows the picture on screen, with the
    // last committed point layout magnified through the pending transform and the
    // polygon still aligned with it.
    private static void PaintScene(SKCanvas canvas, int width, int height, uint[] pixels,
        IReadOnlyList<Vec2> corners, IReadOnlyList<Vec2> attractors,
        uint background, bool polygon, bool dots,
        double rasterZoom, double rasterPanX, double rasterPanY,
        double zoom, double panX, double panY)
    {
        var (br, bg, bb) = ChaosColors.Unpack(background);
        canvas.Clear(new SKColor(br, bg, bb));
        // If the buffer is smaller than width times height, only the background is drawn rather
        // than reading past the end of the buffer.
        if (width <= 0 || height <= 0 || pixels.Length < width * height) return;

        var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        // The array is pinned so the bitmap can wrap its memory without a copy; the finally block
        // unpins it even if drawing throws.
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            using SKBitmap bitmap = new();
            bitmap.InstallPixels(info, handle.AddrOfPinnedObject(), info.RowBytes);
            var frame = ViewMath.PlaceBitmap(width, height, rasterZoom, rasterPanX, rasterPanY,
                zoom, panX, panY);
            // The point layout matches the view within 0.0001 in scale and 0.05 px in shift, so
            // the bitmap is drawn one to one without filtering.
            if (Math.Abs(frame.Scale - 1) < 0.0001 &&
                Math.Abs(frame.TranslateX) < 0.05 && Math.Abs(frame.TranslateY) < 0.05)
            {
                canvas.DrawBitmap(bitmap, 0, 0);
            }
            else
            {
                // While a gesture is in flight the engine redraws nothing, so the
                // previous pixels stand in for the new view, scaled and moved with
                // it; the commit at gesture end redraws the picture once.
                using var paint = new SKPaint { FilterQuality = SKFilterQuality.Low };
                canvas.Save();
                canvas.Translate((float)frame.TranslateX, (float)frame.TranslateY);
                canvas.Scale((float)frame.Scale);
                canvas.DrawBitmap(bitmap, 0, 0, paint);
                canvas.Restore();
            }
        }
        finally { handle.Free(); }

        if (polygon && corners.Count >= 3)
        {
            using var line = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = new SKColor(180, 198, 230, 190),
                StrokeWidth = 2,
                IsAntialias = true
            };
            using var path = new SKPath();
            // The polygon and the dots are mapped with the pending view, not the raster view, so
            // they follow the gesture at once.
            var first = ViewMath.Map(corners[0], width, height, zoom, panX, panY);
            path.MoveTo((float)first.X, (float)first.Y);
            for (int i = 1; i < corners.Count; i++)
            {
                var v = ViewMath.Map(corners[i], width, height, zoom, panX, panY);
                path.LineTo((float)v.X, (float)v.Y);
            }
            path.Close();
            canvas.DrawPath(path, line);
        }

        if (!dots || attractors.Count == 0) return;
        using var fill = new SKPaint { Style = SKPaintStyle.Fill, Color = SKColors.White, IsAntialias = true };
        using var ring = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = new SKColor(0, 0, 0, 200),
            StrokeWidth = 2,
            IsAntialias = true
        };
        foreach (Vec2 p in attractors)
        {
            var v = ViewMath.Map(p, width, height, zoom, panX, panY);
            canvas.DrawCircle((float)v.X, (float)v.Y, 5, fill);
            canvas.DrawCircle((float)v.X, (float)v.Y, 5, ring);
        }
    }

    // ---- navigation ---------------------------------------------------------

    private void OnCanvasTouch(object? sender, SKTouchEventArgs e)
    {
        switch (e.ActionType)
        {
            case SKTouchAction.Pressed:
                // Right- and middle-button clicks are not navigation on desktop.
                if (e.DeviceType == SKTouchDeviceType.Mouse &&
                    e.MouseButton != SKMouseButton.Left && e.MouseButton != SKMouseButton.Unknown)
                    break;
                _navigation.Press(e.Id, e.Location.X, e.Location.Y);
                Volatile.Write(ref _contacts, _navigation.Count);
                e.Handled = true;
                break;

            case SKTouchAction.Moved:
                GetView(out double zoom, out double panX, out double panY);
                // Kept at least 1 so the navigation math never divides by a zero size.
                int pixelWidth = Math.Max(1, _engine.Width);
                int pixelHeight = Math.Max(1, _engine.Height);
                if (_navigation.Move(e.Id, e.Location.X, e.Location.Y,
                    ref zoom, ref panX, ref panY, pixelWidth, pixelHeight))
                {
                    PresentView(zoom, panX, panY);
                }
                e.Handled = true;
                break;

            case SKTouchAction.Released:
                _navigation.Release(e.Id);
                Volatile.Write(ref _contacts, _navigation.Count);
                // A commit runs only when the last pointer lifts, so a pinch that drops to one
                // finger does not re-render mid-gesture.
                if (_navigation.Count == 0) ScheduleCommit(0);
                e.Handled = true;
                break;

            case SKTouchAction.Cancelled:
                _navigation.Cancel();
                Volatile.Write(ref _contacts, 0);
                ScheduleCommit(0);
                e.Handled = true;
                break;

            case SKTouchAction.WheelChanged:
                GetView(out double zoomNow, out double panXNow, out double panYNow);
                // One step per wheel event whatever its size: a factor of 1.1 in or out, about the
                // pointer.
                double factor = e.WheelDelta > 0 ? 1.1 : 1.0 / 1.1;
                ZoomAbout(zoomNow * factor, e.Location.X, e.Location.Y);
                e.Handled = true;
                break;
        }
    }

    private void ZoomAbout(double nextZoom, double focusX, double focusY)
    {
        GetView(out double zoom, out double panX, out double panY);
        int pixelWidth = Math.Max(1, _engine.Width);
        int pixelHeight = Math.Max(1, _engine.Height);
        ViewMath.ZoomAbout(ref zoom, ref panX, ref panY, pixelWidth, pixelHeight, nextZoom,
            focusX, focusY);
        PresentView(zoom, panX, panY);
    }

    // Every in-session navigation goes through here. The canvas repaints at once;
    // the view is committed to the engine immediately when asked, otherwise after a
    // short quiet interval once no finger is down.
    private void PresentView(double zoom, double panX, double panY,
        bool commitNow = false)
    {
        lock (_viewGate)
        {
            _zoom = zoom;
            _panX = panX;
            _panY = panY;
        }

        UpdateZoomLabel(zoom);
        if (MainThread.IsMainThread) _canvas.InvalidateSurface();
        else MainThread.BeginInvokeOnMainThread(() => _canvas.InvalidateSurface());

        if (commitNow)
        {
            ScheduleCommit(delayMs: 0);
        }
        else if (Volatile.Read(ref _contacts) == 0)
        {
            // Quiet interval after a wheel step: commit so trackpad scrolls do not
            // re-render the whole picture on every tiny delta.
            ScheduleCommit(delayMs: 80);
        }
    }

    private void GetView(out double zoom, out double panX, out double panY)
    {
        lock (_viewGate)
        {
            zoom = _zoom;
            panX = _panX;
            panY = _panY;
        }
    }

    private void ScheduleCommit(int delayMs = 80)
    {
        // Any commit scheduled earlier must not apply after this one -- for instance
        // a quiet-interval commit fired as a gesture was starting.
        int generation = Interlocked.Increment(ref _commitGeneration);
        _ = Task.Run(async () =>
        {
            if (delayMs > 0) await Task.Delay(delayMs);
            if (Volatile.Read(ref _commitGeneration) != generation) return; // superseded
            // A commit that waited its delay is dropped if a new press came in during the wait.
            if (Volatile.Read(ref _contacts) > 0) return;                   // another gesture
            FlushView();
        });
    }

    // Commit the engine's candidate view to the plane, then hand the finished picture
    // to the canvas in one paint -- so the display changes once, at gesture end.
    // Any view that arrives while plotting is committed with a further pass; the loop
    // only ends once the recorded view still equals the committed one.
    private void FlushView()
    {
        try
        {
            // The loop ends at once if a gesture starts, and that gesture's release then schedules
            // the next commit.
            while (Volatile.Read(ref _contacts) == 0)
            {
                double zoom, panX, panY;
                lock (_viewGate) { zoom = _zoom; panX = _panX; panY = _panY; }

                _engine.SetView(zoom, panX, panY);

                bool again;
                // Exact comparison on purpose: any new value written during SetView counts as a
                // change.
                lock (_viewGate) again = _zoom != zoom || _panX != panX || _panY != panY;
                if (!again && Volatile.Read(ref _contacts) == 0) return;
                // A new presentation arrived while we were committing; commit it too.
            }
        }
        finally
        {
            // Deliver the final settled paint even if engine work threw mid-pass.
            MainThread.BeginInvokeOnMainThread(() => _canvas.InvalidateSurface());
        }
    }

    // Keep the Zoom label -- and the slider with it, for anything other than a drag
    // on the slider itself -- aligned with whatever the view is, however it changed.
    private void UpdateZoomLabel(double zoom)
    {
        int percent = (int)Math.Round(zoom * 100);
        void Sync()
        {
            _zoomLabel.Text = $"Zoom {percent}%";
            // If the zoom slider's own handler is already running, only the label is set, so the
            // slider is never pushed back while the user is dragging it.
            if (_suppress) return;
            _suppress = true;
            _zoomSlider.Value = ZoomToSlider(zoom);
            _suppress = false;
        }
        if (MainThread.IsMainThread) Sync();
        else MainThread.BeginInvokeOnMainThread(Sync);
    }

    private void ResetToDefaults()
    {
        // Widgets are set under suppression and applied once by ApplyFromControls at the end,
        // rather than once per widget.
        _suppress = true;
        _preset.SelectedIndex = 0;
        _speed.SelectedIndex = DefaultSpeedIndex;
        _corners.Value = 3;
        _ratioValue = 0.5;
        _ratio.Value = 0.5;
        _budget.Value = BudgetToSlider(48000);
        _pointSize.Value = 1;
        _rotation.Value = 0;
        _hue.Value = 220;
        _restriction.SelectedIndex = 0;
        _colorMode.SelectedIndex = 0;
        _showPolygon.IsToggled = true;
        _showDots.IsToggled = true;
        _midpoints.IsToggled = false;
        _centerVertex.IsToggled = false;
        _background = ChaosColors.FromHex("#0B0D17");
        _mono = ChaosColors.FromHex("#C9D4FF");
        _backgroundHex.Text = "#0B0D17";
        _monoHex.Text = "#C9D4FF";
        _zoomSlider.Value = ZoomToSlider(1);
        _suppress = false;
        Volatile.Write(ref _batch, 1000);
        Volatile.Write(ref _fast, 0);
        Volatile.Write(ref _showGoal, -1);
        // The view is reset before the config is applied, so the new picture is plotted in the
        // fitted view.
        PresentView(1, 0, 0, commitNow: true);
        ApplyFromControls();
    }

    // ---- support ------------------------------------------------------------

    /// <summary>Log-spaced slider over [0.25, 8].</summary>
    private static double SliderToZoom(double t)
    {
        t = Math.Clamp(t, 0, 1);
        // The zoom is log-spaced: t = 0 gives 0.25, t = 0.5 gives 1.41, t = 1 gives 8.
        // ZoomToSlider is the inverse; a zoom of 1 maps to t = 0.4.
        return Math.Exp(Math.Log(ViewMath.MinZoom) + t * (Math.Log(ViewMath.MaxZoom) - Math.Log(ViewMath.MinZoom)));
    }

    private static double ZoomToSlider(double zoom)
    {
        zoom = Math.Clamp(zoom, ViewMath.MinZoom, ViewMath.MaxZoom);
        return (Math.Log(zoom) - Math.Log(ViewMath.MinZoom)) /
               (Math.Log(ViewMath.MaxZoom) - Math.Log(ViewMath.MinZoom));
    }

    private async Task SaveAsync()
    {
        // Captured as one consistent snapshot under the lock. A live canvas paints
        // straight into this buffer, so reading it mid-frame could tear.
        uint[] pixels;
        Vec2[] corners, attractors;
        int w, h;
        uint background;
        bool polygon = _showPolygon.IsToggled;
        bool dots = _showDots.IsToggled;

        // Grab the current view before taking the engine lock, which can block
        // behind an in-flight paint -- holding _viewGate across that wait would
        // stall touch dispatch on the main thread.
        double rasterZoom = 1, rasterPanX = 0, rasterPanY = 0;
        GetView(out double zoom, out double panX, out double panY);

        lock (_engine.Gate)
        {
            w = _engine.Width; h = _engine.Height;
            if (w <= 0 || h <= 0) return;
            // All engine state is copied under the lock, so encoding can run after the lock is
            // released.
            pixels = _engine.PixelBuffer.ToArray();
            corners = _engine.Corners.ToArray();
            attractors = _engine.Attractors.ToArray();
            background = _engine.Config.Background;
            rasterZoom = _engine.Zoom;
            rasterPanX = _engine.PanX;
            rasterPanY = _engine.PanY;
        }

        // The snapshot is drawn at the engine pixel size, so the PNG matches the canvas in pixels.
        using var surface = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
        if (surface is null) return;
        PaintScene(surface.Canvas, w, h, pixels, corners, attractors, background, polygon, dots,
            rasterZoom, rasterPanX, rasterPanY, zoom, panX, panY);

        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        byte[] png = data.ToArray();
        string name = $"FractalDots-{DateTime.Now:yyyyMMdd-HHmmss}.png";

        try
        {
            // Desktop save dialog first; without a desktop window the picture is
            // written to the cache and handed to the share sheet.
            if (await SaveWithPickerAsync(png, name)) return;

            string path = Path.Combine(FileSystem.CacheDirectory, name);
            File.WriteAllBytes(path, png);
            await Share.Default.RequestAsync(new ShareFileRequest("FractalDots", new ShareFile(path)));
        }
        catch (Exception ex)
        {
            // A failed save is shown in the count label instead of being thrown.
            _countLabel.Text = ex.Message;
        }
    }

    private static async Task<bool> SaveWithPickerAsync(byte[] png, string name)
    {
#if WINDOWS
        var picker = new Windows.Storage.Pickers.FileSavePicker();
        var window = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView
            as Microsoft.UI.Xaml.Window;
        // No WinUI window means this is not the desktop, and the share-sheet path is used.
        if (window is null) return false;

        nint handle = WinRT.Interop.WindowNative.GetWindowHandle(window);
        // A picker used from a desktop app must be tied to a window handle before it is shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, handle);
        picker.SuggestedFileName = Path.GetFileNameWithoutExtension(name);
        picker.FileTypeChoices.Add("PNG", new List<string> { ".png" });

        Windows.Storage.StorageFile? file = await picker.PickSaveFileAsync();
        // Returning true on cancel stops the caller from falling back to the share sheet.
        if (file is null) return true; // cancelled, not failed

        await Windows.Storage.FileIO.WriteBytesAsync(file, png);
        return true;
#else
        return false;
#endif
    }

    private static double BudgetToSlider(int budget)
    {
        // Log scale over 1,000 to 2,000,000, with out-of-range budgets clamped. For example 48,000
        // maps to about 0.509.
        return (Math.Log(Math.Clamp(budget, BudgetMin, BudgetMax)) - Math.Log(BudgetMin)) /
               (Math.Log(BudgetMax) - Math.Log(BudgetMin));
    }

    private static int SliderToBudget(double t)
    {
        t = Math.Clamp(t, 0, 1);
        double v = Math.Exp(Math.Log(BudgetMin) + t * (Math.Log(BudgetMax) - Math.Log(BudgetMin)));
        // The clamp keeps rounding at the ends inside the range.
        return (int)Math.Clamp(Math.Round(v), BudgetMin, BudgetMax);
    }

    // ---- UI builders --------------------------------------------------------

    private View Swatches(string[] hexes, Action<uint> chosen)
    {
        var row = new HorizontalStackLayout { Spacing = 8 };
        foreach (var hex in hexes)
        {
            var fill = ChaosColors.FromHex(hex);
            var (r, g, b) = ChaosColors.Unpack(fill);
            var swatch = new BoxView
            {
                Color = Microsoft.Maui.Graphics.Color.FromRgb(r, g, b),
                WidthRequest = 28,
                HeightRequest = 28,
                CornerRadius = 6
            };
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) => chosen(fill);
            swatch.GestureRecognizers.Add(tap);
            row.Add(swatch);
        }
        return row;
    }

    private static View ToggleRow(string text, Switch toggle)
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        var label = new Label { Text = text, VerticalOptions = LayoutOptions.Center };
        label.TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#E7ECF5");
        grid.Add(label, 0, 0);
        grid.Add(toggle, 1, 0);
        return grid;
    }

    private static Label Section(string text) =>
        new() { Text = text, FontSize = 13, TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#9AA4B8") };

    private static Label Caption(string text) =>
        new() { Text = text, FontSize = 14, TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#C5D0E0") };

    /// <summary>
    /// A tile glyph parsed from path markup, filled with the icon ink and placed in
    /// an input-transparent host so taps reach the tile underneath.
    /// </summary>
    private static View FilledIcon(string markup)
    {
        var path = new Microsoft.Maui.Controls.Shapes.Path
        {
            Data = (Microsoft.Maui.Controls.Shapes.Geometry)
                new Microsoft.Maui.Controls.Shapes.PathGeometryConverter().ConvertFromInvariantString(markup)!,
            Fill = IconInk,
            Aspect = Microsoft.Maui.Controls.Stretch.Uniform,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };
        return IconHost(path);
    }

    private static View IconHost(View glyph)
    {
        // Both the glyph and its host pass taps through to the tile, whose recognizer is the one
        // that acts.
        glyph.InputTransparent = true;
        var host = new Grid { WidthRequest = 24, HeightRequest = 24, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
        host.InputTransparent = true;
        host.Children.Add(glyph);
        return host;
    }

    // 24-unit viewbox.
    private static View PlayIcon() => FilledIcon("M8,5 L8,19 L19,12 Z");
    private static View PauseIcon() => FilledIcon("M6,5 H10 V19 H6 Z M14,5 H18 V19 H14 Z");
    private static View RestartIcon() => FilledIcon(
        "M12,5 V1 L7,6 L12,11 V7 C15.31,7 18,9.69 18,13 C18,16.31 15.31,19 12,19 C8.69,19 6,16.31 6,13 H4 C4,17.42 7.58,21 12,21 C16.42,21 20,17.42 20,13 C20,8.58 16.42,5 12,5 Z");
    private static View SettingsIcon() => FilledIcon(
        "M19.14,12.94 C19.18,12.64 19.2,12.33 19.2,12 C19.2,11.68 19.18,11.36 19.13,11.06 L21.16,9.48 C21.34,9.34 21.39,9.07 21.28,8.87 L19.36,5.55 C19.24,5.33 18.99,5.26 18.77,5.33 L16.38,6.29 C15.88,5.91 15.35,5.59 14.76,5.35 L14.4,2.81 C14.36,2.57 14.16,2.4 13.92,2.4 L10.08,2.4 C9.84,2.4 9.65,2.57 9.61,2.81 L9.25,5.35 C8.66,5.59 8.12,5.92 7.63,6.29 L5.24,5.33 C5.02,5.25 4.77,5.33 4.65,5.55 L2.74,8.87 C2.62,9.08 2.66,9.34 2.86,9.48 L4.89,11.06 C4.84,11.36 4.8,11.69 4.8,12 C4.8,12.31 4.82,12.64 4.87,12.94 L2.84,14.52 C2.66,14.66 2.61,14.93 2.72,15.13 L4.64,18.45 C4.76,18.67 5.01,18.74 5.23,18.67 L7.62,17.71 C8.12,18.09 8.65,18.41 9.24,18.65 L9.6,21.19 C9.65,21.43 9.84,21.6 10.08,21.6 L13.92,21.6 C14.16,21.6 14.36,21.43 14.39,21.19 L14.75,18.65 C15.34,18.41 15.88,18.09 16.37,17.71 L18.76,18.67 C18.98,18.75 19.23,18.67 19.35,18.45 L21.27,15.13 C21.39,14.91 21.34,14.66 21.16,14.52 L19.14,12.94 Z M12,15.6 C10.02,15.6 8.4,13.98 8.4,12 C8.4,10.02 10.02,8.4 12,8.4 C13.98,8.4 15.6,10.02 15.6,12 C15.6,13.98 13.98,15.6 12,15.6 Z");
    // Four corner brackets, stroked in the icon ink rather than filled.
    private static View ResizeIcon() => IconHost(new Microsoft.Maui.Controls.Shapes.Path
    {
        Data = new Microsoft.Maui.Controls.Shapes.PathGeometry
        {
            Figures =
            {
                new Microsoft.Maui.Controls.Shapes.PathFigure
                {
                    StartPoint = new Microsoft.Maui.Graphics.Point(9, 4),
                    IsClosed = false,
                    IsFilled = false,
                    Segments =
                    {
                        new Microsoft.Maui.Controls.Shapes.LineSegment(new Microsoft.Maui.Graphics.Point(4, 4)),
                        new Microsoft.Maui.Controls.Shapes.LineSegment(new Microsoft.Maui.Graphics.Point(4, 9))
                    }
                },
                new Microsoft.Maui.Controls.Shapes.PathFigure
                {
                    StartPoint = new Microsoft.Maui.Graphics.Point(15, 4),
                    IsClosed = false,
                    IsFilled = false,
                    Segments =
                    {
                        new Microsoft.Maui.Controls.Shapes.LineSegment(new Microsoft.Maui.Graphics.Point(20, 4)),
                        new Microsoft.Maui.Controls.Shapes.LineSegment(new Microsoft.Maui.Graphics.Point(20, 9))
                    }
                },
                new Microsoft.Maui.Controls.Shapes.PathFigure
                {
                    StartPoint = new Microsoft.Maui.Graphics.Point(20, 15),
                    IsClosed = false,
                    IsFilled = false,
                    Segments =
                    {
                        new Microsoft.Maui.Controls.Shapes.LineSegment(new Microsoft.Maui.Graphics.Point(20, 20)),
                        new Microsoft.Maui.Controls.Shapes.LineSegment(new Microsoft.Maui.Graphics.Point(15, 20))
                    }
                },
                new Microsoft.Maui.Controls.Shapes.PathFigure
                {
                    StartPoint = new Microsoft.Maui.Graphics.Point(4, 15),
                    IsClosed = false,
                    IsFilled = false,
                    Segments =
                    {
                        new Microsoft.Maui.Controls.Shapes.LineSegment(new Microsoft.Maui.Graphics.Point(4, 20)),
                        new Microsoft.Maui.Controls.Shapes.LineSegment(new Microsoft.Maui.Graphics.Point(9, 20))
                    }
                }
            }
        },
        Stroke = IconInk,
        StrokeThickness = 1.8,
        StrokeLineCap = Microsoft.Maui.Controls.Shapes.PenLineCap.Round,
        StrokeLineJoin = Microsoft.Maui.Controls.Shapes.PenLineJoin.Round,
        Aspect = Microsoft.Maui.Controls.Stretch.Uniform,
        HorizontalOptions = LayoutOptions.Fill,
        VerticalOptions = LayoutOptions.Fill
    });

    /// <summary>
    /// A rounded tile holding an icon, named for accessibility and tooltips. Taps are
    /// wired with a gesture recognizer through <see cref="Tap"/>.
    /// </summary>
    private static Border IconButton(string name, View icon)
    {
        var border = new Border
        {
            Content = icon,
            BackgroundColor = ButtonFace,
            StrokeThickness = 0,
            Padding = new Thickness(0),
            HeightRequest = 48,
            HorizontalOptions = LayoutOptions.Fill
        };
        border.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 };
        AutomationProperties.SetName(border, name);
        SemanticProperties.SetDescription(border, name);
        ToolTipProperties.SetText(border, name);
        return border;
    }

    private static void Tap(View view, Action action)
    {
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => action();
        view.GestureRecognizers.Add(tap);
    }

    private static Button MakeButton(string text) => new()
    {
        Text = text,
        FontSize = 15,
        Padding = new Thickness(12, 10),
        MinimumHeightRequest = 48,
        BackgroundColor = ButtonFace,
        TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#E7ECF5"),
        CornerRadius = 10
    };

    /// <summary>
    /// The colour is written as #RRGGBB; any alpha is dropped.
    /// </summary>
    private static string ToHex(uint color)
    {
        var (r, g, b) = ChaosColors.Unpack(color);
        return $"#{r:X2}{g:X2}{b:X2}";
    }
}
