namespace FractalDots.Engine;

/// <summary>
/// Colours as the bitmap stores them: one <c>uint</c> read as RGBA bytes on a little-endian
/// machine, so red is the low byte and alpha the high one (0xAABBGGRR). Every colour made here is
/// opaque.
/// </summary>
public static class ChaosColors
{
    private const uint Opaque = 0xFF000000;
    // Width of the hue band that Similar mode spreads the attractors over.
    private const double SimilarBand = 60;

    /// <summary>Parses "#RRGGBB" or "RRGGBB"; anything else gives opaque black, never an exception.</summary>
    public static uint FromHex(string text)
    {
        // Runs inside UI event handlers, so bad text must not throw.
        var hex = (text ?? "").Trim();
        if (hex.StartsWith('#')) hex = hex[1..];
        if (hex.Length != 6 || !uint.TryParse(hex, System.Globalization.NumberStyles.AllowHexSpecifier,
                null, out uint rgb))
            return Opaque;
        return Pack((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    /// <summary>The red, green and blue bytes of a packed colour; alpha is dropped.</summary>
    public static (byte R, byte G, byte B) Unpack(uint color) =>
        ((byte)color, (byte)(color >> 8), (byte)(color >> 16));

    /// <summary>One colour per attractor for the given mode.</summary>
    public static uint[] ForVertices(int count, ColorMode mode, uint mono, double baseHue)
    {
        var colors = new uint[Math.Max(0, count)];
        for (int i = 0; i < colors.Length; i++)
        {
            colors[i] = mode switch
            {
                ColorMode.Mono => mono,
                // Spread evenly across the band so neighbours differ a little, centred on the hue.
                ColorMode.Similar => FromHue(baseHue + SimilarBand * ((i + 0.5) / colors.Length - 0.5)),
                // Random and Density colour points elsewhere; the array is still filled.
                _ => FromHue(i * 360.0 / colors.Length),
            };
        }
        return colors;
    }

    /// <summary>A vivid colour of a random hue drawn from <paramref name="random"/>.</summary>
    public static uint RandomVivid(Random random) => FromHue(random.NextDouble() * 360);

    /// <summary>
    /// The colour of a pixel hit <paramref name="count"/> times when the busiest pixel was hit
    /// <paramref name="peak"/> times: the background when unhit, brightening on a log scale to
    /// white at the peak.
    /// </summary>
    public static uint Density(int count, int peak, uint background)
    {
        if (count <= 0 || peak <= 0) return background;
        // The log scale keeps sparsely hit pixels visible next to the busiest ones.
        double t = Math.Min(1, Math.Log(1 + count) / Math.Log(1 + peak));
        var (r, g, b) = Unpack(background);
        return Pack(Toward(r, t), Toward(g, t), Toward(b, t));
    }

    private static byte Toward(byte from, double t) => (byte)Math.Round(from + (255 - from) * t);

    private static uint Pack(byte r, byte g, byte b) => Opaque | ((uint)b << 16) | ((uint)g << 8) | r;

    /// <summary>Full saturation and value at the given hue in degrees, wrapped into 0 to 360.</summary>
    private static uint FromHue(double hue)
    {
        hue = (hue % 360 + 360) % 360;
        double x = 1 - Math.Abs(hue / 60 % 2 - 1);
        var (r, g, b) = (int)(hue / 60) switch
        {
            0 => (1.0, x, 0.0),
            1 => (x, 1.0, 0.0),
            2 => (0.0, 1.0, x),
            3 => (0.0, x, 1.0),
            4 => (x, 0.0, 1.0),
            _ => (1.0, 0.0, x),
        };
        return Pack((byte)Math.Round(r * 255), (byte)Math.Round(g * 255), (byte)Math.Round(b * 255));
    }
}
