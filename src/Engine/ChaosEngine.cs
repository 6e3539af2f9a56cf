namespace FractalDots.Engine;

/// <summary>
/// The chaos-game loop and its bitmap. Plotting binds straight into the bitmap:
/// the point's logical position is mapped to a device pixel through the current
/// zoom/pan and stamped as a <c>point_size x point_size</c> square.
///
/// View lock: the bitmap holds the first <c>_drawn</c> plotted points stamped under
/// the zoom/pan recorded in <c>_drawnZoom</c>/<c>_drawnPanX</c>/<c>_drawnPanY</c>.
/// While all plotted points are drawn under the current view, new points are
/// stamped as they are plotted. Otherwise the bitmap is left alone until
/// <see cref="SetView"/> or <see cref="SetVisible"/> re-stamps it.
/// </summary>
public sealed class ChaosEngine
{
    /// <summary>
    /// Shared by the start-point sampler and random colour mode, so the seed fixes both sequences
    /// and, by default, the vertex picks too.
    /// </summary>
    private readonly Random _random;
    private readonly Func<int, int> _nextIndex;

    private ChaosConfig _config;
    private uint[] _pixels = [];
    private uint[] _vertexColors = [];
    private int[]? _density;

    private int _width;
    private int _height;
    private int _plotted;
    private int _visible;
    /// <summary>
    /// Starts below zero so no freshly built engine counts as view-locked until Restart sets it to
    /// 0.
    /// </summary>
    private int _drawn = -1;
    private int _iterations;

    private readonly record struct Plot(double X, double Y, uint Color);

    private Plot[] _history = [];

    private Vec2[] _corners = [];
    private Vec2[] _attractors = [];
    private double _zoom = 1;
    private double _drawnZoom = 1;
    private double _panX;
    private double _panY;
    private double _drawnPanX;
    private double _drawnPanY;
    private int _boundary;
    private int? _centerIndex;

    private Vec2 _position;
    private int? _last;
    private int? _previous;

    public ChaosConfig Config => _config;
    public int Width => _width;
    public int Height => _height;
    public int Plotted => _plotted;
    public int Visible => _visible;
    public int Iterations => _iterations;
    /// <summary>
    /// Written as not-less-than so a budget at or below zero reads as complete as soon as the
    /// engine has a size.
    /// </summary>
    public bool IsComplete => _width > 0 && !(_plotted < _config.PointBudget);
    public Vec2 Position => _position;
    public int? LastPick => _last;
    public int? PreviousPick => _previous;
    public IReadOnlyList<Vec2> Corners => _corners;
    public IReadOnlyList<Vec2> Attractors => _attractors;
    public Vec2 Center { get; private set; }
    public double Radius { get; private set; }
    public double Zoom => _zoom;
    public double PanX => _panX;
    public double PanY => _panY;
    public uint[] PixelBuffer => _pixels;

    /// <summary>Guards device buffers and engine state that UI/render threads touch.</summary>
    public object Gate { get; } = new();

    public ChaosEngine(ChaosConfig config, int seed = 1, Func<int, int>? nextIndex = null)
    {
        _random = new Random(seed);
        // The picker is the only source of vertex selection; restriction rules
        // live inside it. Overridable for testing.
        _nextIndex = nextIndex ?? _random.Next;
        _config = config.Clone();
        _config.Normalize();
    }

    /// <summary>Applies a normalized copy of the config and restarts once the engine has a size.</summary>
    public void Apply(ChaosConfig config)
    {
        lock (Gate)
        {
            _config = config.Clone();
            _config.Normalize();
            if (_width > 0 && _height > 0) Restart();
        }
    }

    public void Resize(int width, int height)
    {
        lock (Gate)
        {
            if (width <= 0 || height <= 0) return;
            // The length check catches a buffer still empty at a matching size, so the first
            // Resize always allocates.
            if (width == _width && height == _height && _pixels.Length == width * height) return;
            _width = width;
            _height = height;
            _pixels = new uint[width * height];
            Restart();
        }
    }

    public void Reset()
    {
        lock (Gate)
        {
            if (_width <= 0 || _height <= 0) return;
            Restart();
        }
    }

    /// <summary>Moves the walk's current point; nothing else is touched.</summary>
    public void SetPosition(Vec2 position)
    {
        lock (Gate)
        {
            _position = position;
        }
    }

    /// <summary>
    /// Sets the zoom and pan applied to device positions when stamping. Changing the
    /// view restamps the current points at the new location. The view is retained, so
    /// new points keep plotting in the same frame as the ones already drawn.
    /// </summary>
    public void SetView(double zoom, double panX, double panY)
    {
        lock (Gate)
        {
            // Non-finite zoom falls back to 1 before clamping; e.g. 20 becomes 8, 0.1 becomes
            // 0.25.
            zoom = Math.Clamp(double.IsFinite(zoom) ? zoom : 1.0, ViewMath.MinZoom, ViewMath.MaxZoom);
            if (!double.IsFinite(panX)) panX = 0;
            if (!double.IsFinite(panY)) panY = 0;
            // Same tolerances as ViewMatches, so a no-op view change never forces a full restamp.
            if (Math.Abs(zoom - _zoom) < 1e-9 && Math.Abs(panX - _panX) < 1e-4 && Math.Abs(panY - _panY) < 1e-4) return;
            _zoom = zoom;
            _panX = panX;
            _panY = panY;
            RasterizeVisible();
        }
    }

    /// <summary>
    /// Sets how many already-plotted points are shown. Any change restamps the shown
    /// points at the current view.
    /// </summary>
    public void SetVisible(int count)
    {
        lock (Gate)
        {
            // Points past _plotted have no history entry, so the count can never exceed it.
            count = Math.Clamp(count, 0, _plotted);
            // Skips the restamp only when the bitmap already shows exactly this count under this
            // view.
            if (count == _visible && _drawn == _visible && ViewMatches()) return;
            _visible = count;
            RasterizeVisible();
        }
    }

    /// <summary>
    /// Steps the chaos game; returns points actually plotted, which can be 0
    /// while the engine is warming up or once the budget is reached.
    ///
    /// View-locked: when the bitmap already holds exactly the plotted points
    /// under the current view, each new point is stamped as it is plotted and,
    /// in density mode, the bitmap is recoloured once after the batch. Otherwise
    /// the points are only recorded and the bitmap is left alone.
    /// </summary>
    public int Advance(int count)
    {
        if (count <= 0) return 0;

        lock (Gate)
        {
            if (_width <= 0 || _attractors.Length == 0) return 0;

            // Captured once per call. Nothing between the two reads touches the
            // view or the counters, so both describe the same bitmap state.
            int plottedBefore = _plotted;
            // Incremental stamping is valid only when every plotted point is shown and drawn under
            // the current view; otherwise stamping new points would mix two views or reveal hidden
            // ones.
            bool incremental = _visible == plottedBefore
                && _drawn == plottedBefore
                && ViewMatches();

            int plotted = 0;
            int budget = _config.PointBudget;
            double ratio = _config.Ratio;
            int warmup = _config.Warmup;

            for (int step = 0; step < count && _plotted < budget; step++)
            {
                int vertex = VertexRules.Pick(_attractors.Length, _boundary, _centerIndex, _config.Restriction,
                    _last, _previous, _nextIndex);
                _position = ChaosStep.Next(_position, _attractors[vertex], ratio);
                _previous = _last;
                _last = vertex;
                _iterations++;

                // Warm-up steps move the point toward the attractor set but are never recorded, so
                // the start point's transient never shows.
                if (_iterations <= warmup) continue;

                uint color = ColorFor(vertex);
                // Recorded even when not stamped, so a later restamp can replay every point.
                Append(_position, color);

                // Stamped only while the bitmap is view-locked.
                if (incremental)
                {
                    StampLogical(_position.X, _position.Y, color);
                }
                _plotted++;
                plotted++;
            }

            // The lock markers move only when the bitmap really gained points; a non-incremental
            // batch leaves them pointing at the older drawn state.
            if (incremental && plotted > 0)
            {
                // Density colours depend on the peak count, so the whole bitmap is recoloured once
                // per batch rather than per point.
                if (_density is not null) RecolorDensity();
                _visible = _plotted;
                _drawn = _plotted;
                _drawnZoom = _zoom;
                _drawnPanX = _panX;
                _drawnPanY = _panY;
            }
            return plotted;
        }
    }

    private void Restart()
    {
        var layout = PolygonLayout.Build(_width, _height, _config.Corners,
            _config.IncludeMidpoints, _config.IncludeCenter, _config.RotationDegrees, _config.Padding);
        _corners = layout.Corners;
        _attractors = layout.Attractors;
        _boundary = layout.BoundaryCount;
        _centerIndex = layout.CenterIndex;
        Center = layout.Center;
        Radius = layout.Radius;

        _vertexColors = ChaosColors.ForVertices(_attractors.Length, _config.ColorMode,
            _config.MonoColor, _config.BaseHue);

        Array.Clear(_pixels);
        if (_config.ColorMode == ColorMode.Density)
        {
            // The grid is reused when its size still matches the bitmap, cleared instead of
            // reallocated.
            if (_density is null || _density.Length != _pixels.Length) _density = new int[_pixels.Length];
            else Array.Clear(_density);
        }
        else _density = null;

        _plotted = 0;
        _visible = 0;
        // An empty bitmap matches zero plotted points under the current view, so the next Advance
        // stamps incrementally.
        _drawn = 0;
        _drawnZoom = _zoom;
        _drawnPanX = _panX;
        _drawnPanY = _panY;
        _iterations = 0;
        _last = null;
        _previous = null;
        // Depends on Center, Radius and _corners set above.
        _position = RandomInside();
    }

    private void Append(Vec2 point, uint color)
    {
        if (_plotted >= _history.Length)
        {
            // Doubles from 1024, capped at the budget; e.g. budget 3000 grows 1024, 2048, 3000.
            int grown = _history.Length == 0 ? 1024 : _history.Length * 2;
            if (grown < _plotted + 1) grown = _plotted + 1;
            if (grown > _config.PointBudget) grown = _config.PointBudget;
            // If the cap would not grow the array (budget already reached), grow by 1024 anyway so
            // the write below stays in range.
            if (grown <= _history.Length) grown = _history.Length + 1024;
            Array.Resize(ref _history, grown);
        }
        _history[_plotted] = new Plot(point.X, point.Y, color);
    }

    private bool ViewMatches() =>
        Math.Abs(_zoom - _drawnZoom) < 1e-9 && Math.Abs(_panX - _drawnPanX) < 1e-4 && Math.Abs(_panY - _drawnPanY) < 1e-4;

    /// <summary>Re-stamps the first <see cref="_visible"/> points at the current view.</summary>
    private void RasterizeVisible()
    {
        if (_pixels.Length == 0) return;
        Array.Clear(_pixels);
        if (_density is not null) Array.Clear(_density);
        // Guard against _visible ever exceeding what history holds.
        int count = Math.Min(_visible, _plotted);
        for (int i = 0; i < count; i++)
        {
            ref var plot = ref _history[i];
            StampLogical(plot.X, plot.Y, plot.Color);
        }
        // Density mode writes counts only, so pixels stay cleared until recoloured here.
        if (_density is not null && count > 0) RecolorDensity();
        _drawn = count;
        _drawnZoom = _zoom;
        _drawnPanX = _panX;
        _drawnPanY = _panY;
    }

    private Vec2 RandomInside()
    {
        // Sample the bounding box and keep only points inside the polygon; fall back
        // to the centre.
        for (int attempt = 0; attempt < 2000; attempt++)
        {
            // The box is the square of side 2·Radius around Center, which bounds the unit-circle
            // polygon scaled by Radius.
            double x = Center.X + ((_random.NextDouble() * 2.0) - 1.0) * Radius;
            double y = Center.Y + ((_random.NextDouble() * 2.0) - 1.0) * Radius;
            var candidate = new Vec2(x, y);
            if (PolygonLayout.Contains(_corners, candidate)) return candidate;
        }
        // After 2000 misses, the centre is used; it lies inside every regular polygon.
        return Center;
    }

    private uint ColorFor(int vertex) => _config.ColorMode switch
    {
        ColorMode.Random => ChaosColors.RandomVivid(_random),
        ColorMode.Density => 0,
        _ => _vertexColors[vertex],
    };

    /// <summary>
    /// Stamps one logical point into the bitmap through the current view as a
    /// point-size square, or counts it in the density grid in density mode.
    /// </summary>
    /// <param name="x">Logical x (chaos-game plane).</param>
    /// <param name="y">Logical y (chaos-game plane).</param>
    private void StampLogical(double x, double y, uint color)
    {
        var device = ViewMath.Map(new Vec2(x, y), _width, _height, _zoom, _panX, _panY);
        int size = _config.PointSize;

        int cx = (int)Math.Round(device.X, MidpointRounding.AwayFromZero);
        int cy = (int)Math.Round(device.Y, MidpointRounding.AwayFromZero);
        // Odd sizes centre on the pixel; even sizes extend one further right and down, e.g. size 4
        // spans cx-1 to cx+2.
        int left = cx - ((size - 1) / 2);
        int top = cy - ((size - 1) / 2);

        for (int oy = 0; oy < size; oy++)
        {
            int py = top + oy;
            // Unsigned compare rejects negative and too-large rows in one test; off-screen parts
            // of the square are clipped.
            if ((uint)py >= (uint)_height) continue;
            for (int ox = 0; ox < size; ox++)
            {
                int px = left + ox;
                if ((uint)px >= (uint)_width) continue;
                int index = (py * _width) + px;
                if (_density is not null) _density[index]++;
                else _pixels[index] = color;
            }
        }
    }

    private void RecolorDensity()
    {
        var density = _density!;
        // Peak stays 0 on an empty grid; ChaosColors.Density receives that as is.
        int peak = 0;
        for (int i = 0; i < density.Length; i++)
            if (density[i] > peak) peak = density[i];

        uint bg = _config.Background;
        for (int i = 0; i < density.Length; i++)
            _pixels[i] = ChaosColors.Density(density[i], peak, bg);
    }
}
