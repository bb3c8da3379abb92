using Microsoft.Xna.Framework;
using TelreLin.Engine.Hud;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// One player's queue under their feet for this frame: the queued elements' icons, and the
/// selected magick's name and the rest of its recipe, fading together.
/// </summary>
/// <param name="Feet">The world point the queue hangs under.</param>
/// <param name="Icons">The queued elements' icons, placed around the feet.</param>
/// <param name="Recipe">The selected magick's whole recipe; empty where none is selected.</param>
/// <param name="RecipeFrom">The first recipe position still to cast: the queue's length.</param>
/// <param name="MagickName">The selected magick's name, or null for none.</param>
/// <param name="MagickAlpha">How far the magick's name and recipe have faded in, 0 to 1.</param>
public sealed record QueuePicture(
    Vector3 Feet,
    IReadOnlyList<QueueIcon> Icons,
    IReadOnlyList<Elements> Recipe,
    int RecipeFrom,
    string? MagickName,
    float MagickAlpha);
