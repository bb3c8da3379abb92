using System.Xml.Serialization;

// ReSharper disable once CheckNamespace
namespace TelreLin.Content.Magicka;

/// <summary>
/// Represents an animation action that makes a character model invisible.
/// </summary>
/// <param name="StartTime">The start time (in seconds) of the animation action.</param>
/// <param name="EndTime">The end time (in seconds) of the animation action.</param>
/// <param name="NoEffect">
/// Indicates whether to have no effect (<see langword="true"/>) on the character's collision or shadows,
/// or to turn off all effects of this character (<see langword="false"/>).
/// </param>
public sealed record InvisibleAction(
    float StartTime,
    float EndTime,
    [property: XmlAttribute]
            bool NoEffect) : AnimationActionContent(StartTime, EndTime);
