using System.Xml.Serialization;
using Microsoft.Xna.Framework;

// ReSharper disable once CheckNamespace
namespace TelreLin.Content.Magicka;

/// <summary>
/// Represents an animation action that detaches an item from a character's model,
/// allowing it to be thrown with a specified velocity.
/// </summary>
/// <param name="StartTime">The start time (in seconds) of the animation action.</param>
/// <param name="EndTime">The end time (in seconds) of the animation action.</param>
/// <param name="Item">The index of the item to detach.</param>
/// <param name="Velocity">The velocity with which the item will be thrown.</param>
public sealed record DetachItemAction(
    float StartTime,
    float EndTime,
    [property: XmlAttribute]
            int Item,
    [property: XmlAttribute]
            Vector3 Velocity) : AnimationActionContent(StartTime, EndTime);
