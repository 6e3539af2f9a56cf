namespace FractalDots.Engine;

/// <summary>
/// One-finger pan and two-finger pinch, shared by every native host.
///
/// Works on plain signed touch ids so it stays independent of the platform gesture types.
/// </summary>
public sealed class TouchNavigation
{
    private readonly Dictionary<long, Vec2> _down = [];

    public int Count => _down.Count;

    public void Press(long id, double x, double y) => _down[id] = new Vec2(x, y);

    public void Release(long id) => _down.Remove(id);

    public void Cancel() => _down.Clear();

    /// <summary>
    /// Records the touch's new position and updates the view; returns whether the view
    /// was changed.
    /// </summary>
    public bool Move(long id, double x, double y,
        ref double zoom, ref double panX, ref double panY,
        int width, int height)
    {
        if (!_down.TryGetValue(id, out var previous)) return false;

        var current = new Vec2(x, y);
        // Only the two lowest ids form the pinch; a third finger falls through to the next branch.
        if (_down.Count >= 2 && TryPartner(id, out var partnerId))
        {
            var partner = _down[partnerId];
            double oldDist = Distance(previous, partner);
            double newDist = Distance(current, partner);
            double oldCx = (previous.X + partner.X) * 0.5;
            double oldCy = (previous.Y + partner.Y) * 0.5;
            double newCx = (current.X + partner.X) * 0.5;
            double newCy = (current.Y + partner.Y) * 0.5;
            // Stored before zooming so the partner's next move measures from this position.
            _down[id] = current;
            // Distances under one unit are skipped so a near-zero old distance can't produce a
            // huge zoom factor.
            if (oldDist >= 1 && newDist >= 1)
                ViewMath.ZoomAbout(ref zoom, ref panX, ref panY, width, height,
                    zoom * (newDist / oldDist), oldCx, oldCy);
            // Follow the centroid so the pinch also pans.
            panX += newCx - oldCx;
            panY += newCy - oldCy;
            return true;
        }
        if (_down.Count >= 2)
        {
            // A finger outside the pinch pair. Following it as a pan would jump
            // wherever it happened to land. Report unchanged, but still record the
            // new position so it can take part once another finger lifts.
            _down[id] = current;
            return false;
        }
        panX += current.X - previous.X;
        panY += current.Y - previous.Y;
        _down[id] = current;
        // Returns false on a zero-distance move so hosts need not redraw.
        return current.X != previous.X || current.Y != previous.Y;
    }

    private bool TryPartner(long id, out long partner)
    {
        long low = long.MaxValue;
        long second = long.MaxValue;
        foreach (long key in _down.Keys)
        {
            // The pinch pair is the two lowest ids.
            if (key < low) { second = low; low = key; }
            else if (key < second) second = key;
        }
        if (id != low && id != second) { partner = 0; return false; }
        partner = id == low ? second : low;
        // With only one id held, second stays at MaxValue and no partner is reported.
        return partner != long.MaxValue;
    }

    private static double Distance(Vec2 a, Vec2 b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }
}
