namespace FractalDots.Engine;

/// <summary>The ratio used by the kissing presets for a given corner count.</summary>
public static class KissingRatio
{
    public static double For(int corners)
    {
        if (corners < 3) throw new ArgumentOutOfRangeException(nameof(corners));
        double n = corners;
        // Corner counts 4k use tan(π/n), 4k+2 use sin(π/n), odd counts use 2·sin(π/2n); e.g. n=8
        // gives 1/(1+tan 22.5°) ≈ 0.707.
        double spread = (corners % 4) switch
        {
            0 => Math.Tan(Math.PI / n),
            2 => Math.Sin(Math.PI / n),
            _ => 2.0 * Math.Sin(Math.PI / (2.0 * n)),
        };
        return 1.0 / (1.0 + spread);
    }
}
