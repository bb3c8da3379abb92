using System.Xml.Serialization;

// ReSharper disable once CheckNamespace
namespace TelreLin.Content.Magicka;

/// <summary>
/// Represents an animation action that simulates the firing of a gun and creates a bullet.
/// </summary>
/// <param name="StartTime">The start time (in seconds) of the animation action.</param>
/// <param name="EndTime">The end time (in seconds) of the animation action.</param>
/// <param name="Weapon">The index of the item used as the weapon to fire.</param>
/// <param name="Accuracy">The standard deviation of the bullet's spread. A value of 0 makes the shot perfectly accurate.</param>
public sealed record GunfireAction(
    float StartTime,
    float EndTime,
    [property: XmlAttribute]
            int Weapon,
    [property: XmlAttribute]
            float Accuracy) : AnimationActionContent(StartTime, EndTime);
