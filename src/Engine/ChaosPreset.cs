/*
 * Named chaos-game setups and a fixed catalogue of them, each turned into a full ChaosConfig by
 * ToConfig. ToConfig overwrites only the shape, ratio, restriction, attractor and colour-mode
 * settings, so other settings carry over from an existing config. The kissing entries get their
 * ratio from KissingRatio.For when the catalogue is first built.
 */
namespace FractalDots.Engine;

public sealed record ChaosPreset(string Name, int Corners, double Ratio,
    Restriction Restriction, bool Midpoints, bool Center, ColorMode ColorMode)
{
    /// <summary>Returns the preset settings applied over a copy of <paramref name="keep"/> or a defaulted config.</summary>
    public ChaosConfig ToConfig(ChaosConfig? keep = null)
    {
        // Cloning leaves the caller's config untouched; settings not assigned below, such as
        // PointBudget, PointSize, RotationDegrees, Padding and colours, come from keep or from
        // ChaosConfig defaults when keep is null.
        var config = keep?.Clone() ?? new ChaosConfig();
        config.Corners = Corners;
        config.Ratio = Ratio;
        config.Restriction = Restriction;
        // In PolygonLayout.Build, Midpoints doubles the boundary attractors (4 corners give 8),
        // and Center appends one attractor after them.
        config.IncludeMidpoints = Midpoints;
        config.IncludeCenter = Center;
        config.ColorMode = ColorMode;
        // Returned without Normalize; ChaosEngine normalizes its own clone in Apply and in its
        // constructor.
        return config;
    }
}

/// <summary>Named starting points.</summary>
public static class ChaosPresets
{
    /// <summary>Read-only catalogue shared by every platform.</summary>
    public static IReadOnlyList<ChaosPreset> All { get; } =
    [
        new("Sierpinski triangle", 3, 0.50, Restriction.None, false, false, ColorMode.ByVertex),
        new("Triangle squeezed", 3, 0.62, Restriction.None, false, false, ColorMode.ByVertex),
        new("Square filled", 4, 0.50, Restriction.None, false, false, ColorMode.ByVertex),
        new("Square no-repeat", 4, 0.50, Restriction.NoRepeat, false, false, ColorMode.ByVertex),
        new("Square no-opposite", 4, 0.50, Restriction.NoOpposite, false, false, ColorMode.ByVertex),
        new("Sierpinski carpet", 4, 2.0 / 3.0, Restriction.None, true, false, ColorMode.ByVertex),
        new("Pentagon kissing", 5, 0.618034, Restriction.None, false, false, ColorMode.ByVertex),
        new("Pentagon no-repeat", 5, 0.50, Restriction.NoRepeat, false, false, ColorMode.ByVertex),
        new("Pentagon no-neighbor", 5, 0.50, Restriction.NoAdjacent, false, false, ColorMode.ByVertex),
        new("Hexagon Koch", 6, 2.0 / 3.0, Restriction.None, false, false, ColorMode.ByVertex),
        new("Hexagon no-repeat", 6, 0.50, Restriction.NoRepeat, false, false, ColorMode.ByVertex),
        new("Octagon kissing", 8, KissingRatio.For(8), Restriction.None, false, false, ColorMode.ByVertex),
        new("Heptagon kissing", 7, KissingRatio.For(7), Restriction.None, false, false, ColorMode.ByVertex),
    ];
}
