using System.Xml.Serialization;

// ReSharper disable once CheckNamespace
namespace TelreLin.Content.Magicka;

/// <summary>
/// Represents an animation action that defines how content (usually equipment) can be gripped or released.
/// </summary>
/// <param name="StartTime">The start time (in seconds) of the animation action.</param>
/// <param name="EndTime">The end time (in seconds) of the animation action.</param>
/// <param name="Type">The type of grip action.</param>
/// <param name="Radius">The radius (in meters) within which grip or release is permitted.</param>
/// <param name="BreakFreeTolerance">The distance tolerance (in meters) for breaking free from the grip.</param>
/// <param name="GripAttachBone">The name of the bone on the equipment used for gripping.</param>
/// <param name="TargetAttachBone">
/// The name of the bone on the target being gripped, where the equipment will attach.
/// If no bone is specified, the grip distance will be measured to the closest bone on the
/// target or to the center of the target's transform if bounding box data is not available.
/// </param>
/// <param name="FinishOnGrip">
/// If <see langword="true"/>, terminates this action once it has gripped a target.
/// If <see langword="false"/>, this action will always be active.
/// </param>
public sealed record GripAction(
    float                        StartTime,
    float                        EndTime,
    [property: XmlAttribute]
            GripType Type,
    [property: XmlAttribute]
            float Radius,
    [property: XmlAttribute]
            float BreakFreeTolerance,
    [property: XmlAttribute]
            string GripAttachBone,
    [property: XmlAttribute]
            string TargetAttachBone,
    [property: XmlAttribute]
            bool FinishOnGrip) : AnimationActionContent(StartTime, EndTime);
