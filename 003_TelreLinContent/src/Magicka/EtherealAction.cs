using System.Xml.Serialization;

// ReSharper disable once CheckNamespace
namespace TelreLin.Content.Magicka;

/// <summary>
/// Represents an animation action that specifies how different parts (ghosts) of various equipment
/// and clothing will be transparent.
/// </summary>
/// <param name="StartTime">The start time (in seconds) of the animation action.</param>
/// <param name="EndTime">The end time (in seconds) of the animation action.</param>
/// <param name="Ethereal">
/// Indicates whether the part should be ethereal (<see langword="true"/>), meaning it will have its collision properties modified and
/// displayed in a translucent bluish color,
/// or solid (<see langword="false"/>).
/// </param>
/// <param name="Alpha">The transparency (alpha) value of the material. 0 is fully transparent, 1 is fully opaque.</param>
/// <param name="Speed">
/// The speed multiplier at which the transition into or out of the ethereal state occurs.
/// </param>
public sealed record EtherealAction(
    float StartTime,
    float EndTime,
    [property: XmlAttribute]
            bool  Ethereal,
    [property: XmlAttribute]
            float Alpha,
    [property: XmlAttribute]
            float Speed) : AnimationActionContent(StartTime, EndTime);
