namespace TelreLin.Engine.Scripting;

/// <summary>
/// How a condition compares the value it reads in the world with the value the script gives
/// (<c>compareMethod="less"</c>, <c>"equal"</c> or <c>"greater"</c>).
/// </summary>
public enum CompareMethod
{
    /// <summary>Holds while the world's value is below the script's.</summary>
    Less,

    /// <summary>Holds while the two values are the same.</summary>
    Equal,

    /// <summary>Holds while the world's value is above the script's.</summary>
    Greater,
}
