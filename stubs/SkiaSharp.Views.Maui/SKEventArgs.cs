// Stand-in for the event arguments of the SkiaSharp.Views.Maui.Controls package, which no registry
// here serves: only the members that FractalDots reads.
namespace SkiaSharp.Views.Maui;

public enum SKTouchAction
{
    Pressed,
    Moved,
    Released,
    Cancelled,
    WheelChanged,
}

public enum SKTouchDeviceType
{
    Touch,
    Mouse,
}

public enum SKMouseButton
{
    Unknown,
    Left,
    Right,
}

/// <summary>The surface a canvas view hands its painter, and the pixel size it was made with.</summary>
public class SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info) : EventArgs
{
    public SKSurface Surface { get; } = surface;
    public SKImageInfo Info { get; } = info;
}

/// <summary>One pointer event on a canvas view, in canvas pixels.</summary>
public class SKTouchEventArgs(long id, SKTouchAction actionType, SKTouchDeviceType deviceType,
    SKMouseButton mouseButton, SKPoint location, int wheelDelta = 0) : EventArgs
{
    public long Id { get; } = id;
    public SKTouchAction ActionType { get; } = actionType;
    public SKTouchDeviceType DeviceType { get; } = deviceType;
    public SKMouseButton MouseButton { get; } = mouseButton;
    public SKPoint Location { get; } = location;
    public int WheelDelta { get; } = wheelDelta;
    /// <summary>Set by a handler that used the event, so the platform does not pass it on.</summary>
    public bool Handled { get; set; }
}
