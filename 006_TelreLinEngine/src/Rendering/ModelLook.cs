using System.Numerics;

namespace TelreLin.Engine.Rendering;

// What a thing looks like: the model asset and its tint.
public sealed record ModelLook(string Asset, Vector3 Tint)
{
    /// <summary>
    /// One shared instance; its tint is one in every channel.
    /// </summary>
    public static ModelLook Book { get; } = new("Models/Items_Wizard/magickbook_major", Vector3.One);
}
