/*
 * Pairs a model with its bones and clips, which are held as lists of nullable shared-resource
 * references rather than as inline objects.
 */
using System.Collections.Generic;
using TelreLin.Content.Xna;

namespace TelreLin.Content.XnAnimation;

public sealed record SkinnedModelContent(ModelContent Model,
                                         IReadOnlyList<SharedResourceRef?> Bones,
                                         IReadOnlyList<SharedResourceRef?> Clips);
