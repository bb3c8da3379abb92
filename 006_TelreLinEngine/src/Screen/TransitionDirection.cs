namespace TelreLin.Engine.Screen;

/// <summary>Which way a screen transition runs.</summary>
public enum TransitionDirection
{
    /// <summary>From covered back to the picture: the amount runs from 1 down to 0.</summary>
    In,

    /// <summary>From the picture to covered: the amount runs from 0 up to 1.</summary>
    Out,
}
