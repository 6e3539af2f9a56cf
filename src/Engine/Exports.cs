/*
 * Holds the chaos-game settings, picks each next target vertex under a movement restriction, and
 * converts logical coordinates to screen coordinates under zoom and pan. ChaosConfig.Normalize
 * pulls settings back into range. VertexRules.Pick is given the two previously chosen indices.
 * ViewMath keeps a focus point fixed while zooming and builds the transform that reuses a bitmap
 * drawn under an earlier view.
 */
namespace FractalDots.Engine;

public sealed class ChaosConfig
{
    public int Corners { get; set; } = 3;
    public double Ratio { get; set; } = 0.5;
    public Restriction Restriction { get; set; } = Restriction.None;
    public bool IncludeMidpoints { get; set; }
    public bool IncludeCenter { get; set; }
    public ColorMode ColorMode { get; set; } = ColorMode.ByVertex;
    public uint MonoColor { get; set; } = 0xFFC4B7FF;
    public double BaseHue { get; set; } = 220;
    public uint Background { get; set; } = 0xFF170D0B;
    public int PointSize { get; set; } = 1;
    public double RotationDegrees { get; set; }
    public int PointBudget { get; set; } = 48_000;
    public int Warmup { get; set; } = 20;
    public double Padding { get; set; }

    /// <summary>
    /// Copies every property one by one; all are value types, so the clone shares no state with the
    /// original.
    /// </summary>
    public ChaosConfig Clone() => new()
    {
        Corners = Corners, Ratio = Ratio, Restriction = Restriction,
        IncludeMidpoints = IncludeMidpoints, IncludeCenter = IncludeCenter,
        ColorMode = ColorMode, MonoColor = MonoColor, BaseHue = BaseHue,
        Background = Background, PointSize = PointSize, RotationDegrees = RotationDegrees,
        PointBudget = PointBudget, Warmup = Warmup, Padding = Padding,
    };

    public void Normalize()
    {
        Corners = Math.Clamp(Corners, 3, 12);
        Ratio = Math.Clamp(Ratio, 0.05, 0.95);
        PointSize = Math.Clamp(PointSize, 1, 3);
        PointBudget = Math.Clamp(PointBudget, 1, 2_000_000);
        Warmup = Math.Max(0, Warmup);
        Padding = Math.Clamp(Padding, 0, 0.4);
        if (double.IsNaN(RotationDegrees) || double.IsInfinity(RotationDegrees))
            RotationDegrees = 0;
        // Wraps the hue into [0, 360) even for negative input: -30 % 360 gives -30, then (-30 +
        // 360) % 360 gives 330.
        BaseHue = (BaseHue % 360 + 360) % 360;
        // A colour whose top byte is zero gets that byte set to 0xFF; any other colour keeps its
        // top byte.
        if ((MonoColor & 0xFF000000) == 0) MonoColor |= 0xFF000000;
        if ((Background & 0xFF000000) == 0) Background |= 0xFF000000;
    }
}

public static class VertexRules
{
    /// <summary>
    /// Returns an index in [0, vertexCount), with boundary vertices treated as a ring
    /// 0..boundaryCount-1 and centerIndex marking the centre vertex, if any. nextInt(n) supplies
    /// the random draw, and a value outside [0, n) is mapped to 0.
    /// </summary>
    public static int Pick(
        int vertexCount, int boundaryCount, int? centerIndex, Restriction restriction,
        int? last, int? beforeLast, Func<int, int> nextInt)
    {
        if (vertexCount <= 0) throw new ArgumentOutOfRangeException(nameof(vertexCount));
        // With no previous pick or no restriction, the draw is uniform over all vertices.
        if (last is not int prev || restriction == Restriction.None)
            return InRange(nextInt(vertexCount), vertexCount);

        // Small vertex sets use a stack buffer, and the allowed indices fill its first count
        // slots.
        Span<int> allowed = vertexCount <= 32 ? stackalloc int[vertexCount] : new int[vertexCount];
        int count = 0;
        for (var i = 0; i < vertexCount; i++)
            if (IsAllowed(i, boundaryCount, centerIndex, restriction, prev, beforeLast))
                allowed[count++] = i;
        // If the restriction rules out every vertex, it falls back to an unrestricted draw instead
        // of failing.
        if (count == 0)
            return InRange(nextInt(vertexCount), vertexCount);
        return allowed[InRange(nextInt(count), count)];
    }

    /// <summary>
    /// NoOpposite applies only to an even ring: with 6 boundary vertices and last 1, it bans 4.
    /// NoClockwiseNeighbor with 4 boundary vertices and last 3 bans 0. Neither rule applies after
    /// the centre was picked. NoRepeatThenNoNeighbor acts only after the same vertex was chosen
    /// twice in a row.
    /// </summary>
    static bool IsAllowed(int candidate, int boundaryCount, int? centerIndex,
        Restriction restriction, int last, int? beforeLast) => restriction switch
    {
        Restriction.NoRepeat => candidate != last,
        Restriction.NoAdjacent => candidate != last && !IsNeighbor(candidate, last, boundaryCount, centerIndex),
        Restriction.NoOpposite => boundaryCount <= 0 || boundaryCount % 2 != 0 || last == centerIndex
            || candidate != (last + boundaryCount / 2) % boundaryCount,
        Restriction.NoClockwiseNeighbor => boundaryCount <= 0 || last == centerIndex
            || candidate != (last + 1) % boundaryCount,
        Restriction.NoRepeatThenNoNeighbor => beforeLast == last
            ? candidate != last && !IsNeighbor(candidate, last, boundaryCount, centerIndex)
            : true,
        _ => true,
    };

    static bool IsNeighbor(int candidate, int last, int boundaryCount, int? centerIndex)
    {
        // The centre is never a neighbour, and a ring of fewer than two vertices has no
        // neighbours.
        if (boundaryCount <= 1 || last == centerIndex || candidate == centerIndex)
            return false;
        // Neighbours wrap around the ring: with 5 boundary vertices, last 0 has neighbours 4 and
        // 1.
        var a = (last - 1 + boundaryCount) % boundaryCount;
        var b = (last + 1) % boundaryCount;
        return candidate == a || candidate == b;
    }

    /// <summary>
    /// The unsigned compare also rejects negative values in the same test.
    /// </summary>
    static int InRange(int value, int count)
        => (uint)value < (uint)count ? value : 0;
}

public static class ViewMath
{
    public const double MinZoom = 0.25;
    public const double MaxZoom = 8;

    /// <summary>
    /// Scales about the screen centre, then shifts by the pan.
    /// </summary>
    public static Vec2 Map(Vec2 logical, int width, int height,
        double zoom, double panX, double panY)
    {
        var cx = width / 2.0;
        var cy = height / 2.0;
        return new Vec2((logical.X - cx) * zoom + cx + panX,
            (logical.Y - cy) * zoom + cy + panY);
    }

    /// <summary>
    /// Returns the scale and translation that move pixels drawn under the "from" view to where the
    /// "to" view would draw them. Example: width 100, zoom 1 to 2, no pan gives scale 2 and
    /// translate 50 - 2*50 = -50, so the centre stays at 50. An invalid from zoom becomes 1, and an
    /// invalid to zoom becomes the from zoom.
    /// </summary>
    public static BitmapFrame PlaceBitmap(int width, int height,
        double fromZoom, double fromPanX, double fromPanY,
        double toZoom, double toPanX, double toPanY)
    {
        var from = fromZoom <= 0 || double.IsNaN(fromZoom) ? 1 : fromZoom;
        var to = toZoom <= 0 || double.IsNaN(toZoom) ? from : toZoom;
        var scale = to / from;
        var cx = width / 2.0;
        var cy = height / 2.0;
        var translateX = cx + toPanX - scale * (cx + fromPanX);
        var translateY = cy + toPanY - scale * (cy + fromPanY);
        return new BitmapFrame(scale, translateX, translateY);
    }

    /// <summary>
    /// Sets the new pan so the screen point (focusX, focusY) stays over the same logical point. A
    /// non-finite nextZoom keeps the old zoom, and the result is clamped to [MinZoom, MaxZoom].
    /// </summary>
    public static void ZoomAbout(ref double zoom, ref double panX, ref double panY,
        int width, int height, double nextZoom, double focusX, double focusY)
    {
        var old = zoom <= 0 || double.IsNaN(zoom) ? 1 : zoom;
        nextZoom = Math.Clamp(double.IsFinite(nextZoom) ? nextZoom : old, MinZoom, MaxZoom);
        var cx = width / 2.0;
        var cy = height / 2.0;
        var ratio = nextZoom / old;
        panX = (focusX - cx) * (1 - ratio) + panX * ratio;
        panY = (focusY - cy) * (1 - ratio) + panY * ratio;
        zoom = nextZoom;
    }
}
