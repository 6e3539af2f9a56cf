namespace FractalDots.Engine;

/// <summary>The chaos-game recursion: point + (vertex - point) * ratio, i.e. p' = (1-k)p + k.v. A ratio of 1/2 is the midpoint game (Sierpinski's triangle).</summary>
public static class ChaosStep
{
    public static Vec2 Next(Vec2 point, Vec2 vertex, double ratio) =>
        new(point.X * (1 - ratio) + vertex.X * ratio, point.Y * (1 - ratio) + vertex.Y * ratio);
}
