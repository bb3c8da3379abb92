using TelreLin.Content.Xna;
using TelreLin.Content.XnAnimation;
using System.Collections.Generic;

namespace TelreLin.Content.Magicka;

/// <summary>
/// One animated piece of a level, as stored in .mglvl: its mesh, a per-bone keyframe
/// animation, and everything the physics and effects layers read off it.
/// </summary>
public sealed record AnimatedLevelPartContent(string Name, bool AffectShields, ModelContent Model, IReadOnlyList<MeshSetting> MeshSettings,
    IReadOnlyList<LiquidContent> Liquids, IReadOnlyList<LocatorContent> Locators, float AnimationDuration,
    IReadOnlyList<AnimationKeyframe> Animation, IReadOnlyList<VisualEffectPlacement> Effects, IReadOnlyList<PartLightAttachment> Lights,
    PartCollisionContent? Collision, NavMeshContent? NavMesh, IReadOnlyList<AnimatedLevelPartContent> Children);
