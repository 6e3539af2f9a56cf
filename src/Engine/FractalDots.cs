/*
 * Declares the engine's shared value types: an immutable 2-D point and bitmap-transform records,
 * plus the colour modes and vertex-choice restrictions that the rules switch on.
 */
namespace FractalDots.Engine
{
    public readonly record struct Vec2(double X, double Y);
    public readonly record struct BitmapFrame(double Scale, double TranslateX, double TranslateY);

    public enum ColorMode
    {
        ByVertex = 0,
        Mono = 1,
        Similar = 2,
        Random = 3,
        Density = 4,
    }

    public enum Restriction
    {
        None = 0,
        NoRepeat = 1,
        NoAdjacent = 2,
        NoOpposite = 3,
        NoClockwiseNeighbor = 4,
        NoRepeatThenNoNeighbor = 5,
    }
}
