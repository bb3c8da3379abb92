using System.Xml.Serialization;

// ReSharper disable once CheckNamespace
namespace TelreLin.Content.Magicka;

/// <summary>
/// Represents an animation action that makes a character model immortal.
/// </summary>
/// <param name="StartTime">The start time (in seconds) of the animation action.</param>
/// <param name="EndTime">The end time (in seconds) of the animation action.</param>
/// <param name="Collide">
/// Indicates whether the character should collide (<see langword="true"/>) with the physical environment or not (<see langword="false"/>).
/// </param>
public sealed record ImmortalAction(
    float StartTime,
    float EndTime,
    [property: XmlAttribute]
            bool Collide) : AnimationActionContent(StartTime, EndTime);
