namespace FractalDots.Engine;

public sealed class LayoutResult(Vec2[] corners, Vec2[] attractors, Vec2 center, double radius,
    int boundaryCount, int? centerIndex)
{
    public Vec2[] Corners { get; } = corners;
    public Vec2[] Attractors { get; } = attractors;
    public Vec2 Center { get; } = center;
    public double Radius { get; } = radius;
    public int BoundaryCount { get; } = boundaryCount;
    public int? CenterIndex { get; } = centerIndex;
}

/// <summary>
/// Places a regular polygon inside a box so as much of the polygon as possible is
/// drawn, optionally turned.
/// </summary>
public static class PolygonLayout
{
    /// <summary>
    /// Free space kept out of the polygon on every side, as a fraction of the box.
    /// </summary>
    public const double DefaultPadding = 0.0;

    public static LayoutResult Build(int width, int height, int corners, bool midpoints, bool center,
        double rotationDegrees, double padding = DefaultPadding)
    {
        // Corner count is forced into 3 to 12, so attractor arrays hold at most 25 entries.
        corners = Math.Clamp(corners, 3, 12);
        padding = Math.Clamp(padding, 0.0, 0.4);
        if (double.IsNaN(rotationDegrees) || double.IsInfinity(rotationDegrees)) rotationDegrees = 0;

        var vertices = new Vec2[corners];
        double rad = rotationDegrees * Math.PI / 180.0;

        double minX = double.PositiveInfinity, maxX = double.NegativeInfinity;
        double minY = double.PositiveInfinity, maxY = double.NegativeInfinity;

        for (int i = 0; i < corners; i++)
        {
            // Start one vertex at the top so unrotated polygons read upright.
            double angle = (-Math.PI / 2.0) + rad + (2.0 * Math.PI * i / corners);
            double x = Math.Cos(angle);
            double y = Math.Sin(angle);
            vertices[i] = new Vec2(x, y);
            if (x < minX) minX = x;
            if (x > maxX) maxX = x;
            if (y < minY) minY = y;
            if (y > maxY) maxY = y;
        }

        // Logical coordinates are device units measured from the box's top-left corner.
        double spanX = Math.Max(1, width - 1);
        double spanY = Math.Max(1, height - 1);
        double usableW = Math.Max(1.0, spanX * (1.0 - (2.0 * padding)));
        double usableH = Math.Max(1.0, spanY * (1.0 - (2.0 * padding)));

        // Fit the polygon's own bounding box inside the padded area, scaling uniformly
        // (min, not max) so the polygon is never stretched.
        double bw = Math.Max(1e-9, maxX - minX);
        double bh = Math.Max(1e-9, maxY - minY);
        double scale = Math.Min(usableW / bw, usableH / bh);

        double drawnW = bw * scale;
        double drawnH = bh * scale;
        // Centres the drawn box in the span; minX·scale shifts because the unit polygon's box is
        // not centred on its origin for odd counts.
        double ox = ((spanX - drawnW) / 2.0) - (minX * scale);
        double oy = ((spanY - drawnH) / 2.0) - (minY * scale);

        var outline = new Vec2[corners];
        for (int i = 0; i < corners; i++)
            outline[i] = new Vec2((vertices[i].X * scale) + ox, (vertices[i].Y * scale) + oy);

        // Attractors are the corners, interleaved with the edge midpoints when
        // requested, then the centre if requested. The first boundaryCount indices
        // are the boundary; the centre follows them.
        int boundaryCount = midpoints ? corners * 2 : corners;
        var attractors = new Vec2[boundaryCount + (center ? 1 : 0)];
        if (!midpoints) Array.Copy(outline, attractors, corners);
        else
        {
            for (int i = 0; i < corners; i++)
            {
                Vec2 a = outline[i];
                Vec2 b = outline[(i + 1) % corners];
                attractors[i * 2] = a;
                attractors[(i * 2) + 1] = new Vec2((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);
            }
        }
        // The unit circle's origin maps to (ox, oy), so that is the polygon's centre; Radius is
        // the scale, i.e. the circumradius in device units.
        var origin = new Vec2(ox, oy);
        int? centerIndex = null;
        // The centre index is always boundaryCount, so VertexRules can tell it apart from boundary
        // attractors.
        if (center) { centerIndex = boundaryCount; attractors[boundaryCount] = origin; }

        return new LayoutResult(outline, attractors, origin, scale, boundaryCount, centerIndex);
    }

    /// <summary>
    /// Polygon containment using the even-odd rule over the boundary segments. Used to
    /// seed the walk at a point inside the polygon.
    /// </summary>
    public static bool Contains(ReadOnlySpan<Vec2> polygon, Vec2 point)
    {
        bool inside = false;
        int n = polygon.Length;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            var pi = polygon[i];
            var pj = polygon[j];
            // Half-open test counts a vertex exactly at the ray's height once, and skips
            // horizontal edges, so the division never divides by zero.
            bool crosses = (pi.Y > point.Y) != (pj.Y > point.Y);
            if (!crosses) continue;
            double edgeX = ((pj.X - pi.X) * (point.Y - pi.Y) / (pj.Y - pi.Y)) + pi.X;
            if (point.X < edgeX) inside = !inside;
        }
        return inside;
    }
}
