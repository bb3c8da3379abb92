using Microsoft.Xna.Framework;

namespace TelreLin.Content.Magicka;

/// <summary>
/// Represents a placement of a physics entity.
/// </summary>
/// <param name="Transform">World transformation matrix.</param>
/// <param name="Template">Entity template name.</param>
public sealed record PhysicsEntityPlacement(Matrix Transform, string Template);
