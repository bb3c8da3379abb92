/*
 * Immutable data for one bone: its index, name, bind pose, inverse bind matrix, and nullable
 * shared-resource references to its parent and children.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using TelreLin.Content.Xna;

namespace TelreLin.Content.XnAnimation;

public sealed record SkinnedModelBoneContent(
    int Index,
    string Name,
    BonePose BindPose,
    Matrix InverseBindPose,
    SharedResourceRef? Parent,
    IReadOnlyList<SharedResourceRef?> Children);
