using System.Numerics;
using TelreLin.Engine;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Engine.Scripting;

/// <summary>A boss template looked up in the bestiary and spawned from it. <paramref name="asset"/>
/// is the template's data path without its extension; entering spawns it at the given place.
/// Nothing happens while the character is alive, nothing without a bestiary.</summary>
public sealed class TemplateBoss : IFightBoss
{
    private readonly string asset;
    private readonly int uniqueId;

    /// <summary>Keep the template path and key the spawned character <paramref name="uniqueId"/>.</summary>
    public TemplateBoss(string asset, int uniqueId)
    {
        this.asset = asset;
        this.uniqueId = uniqueId;
    }

    /// <summary>The spawned character, once entered.</summary>
    public Character? Character { get; private set; }

    /// <summary>
    /// Before entering, the boss adds 0 to both sums of the fight's bar.
    /// </summary>
    public float HitPoints => Character?.HitPoints ?? 0;
    public float MaxHitPoints => Character?.MaxHitPoints ?? 0;
    /// <summary>
    /// Before entering, the boss counts as dead.
    /// </summary>
    public bool IsDead => Character is not { IsDead: false };

    public void Enter(ScriptScene scene, Matrix4x4 at)
    {
        ArgumentNullException.ThrowIfNull(scene);

        var entities = scene.World.Entities;
        // Only the host spawns the boss. On other machines Character stays null.
        if (!scene.IsHost) return;
        // A living character still held by a manager is never replaced. A dead character, or one
        // that was removed, is spawned anew when the boss is entered again.
        if (Character is { IsDead: false, Manager: not null }) return;
        // Nothing spawns while physics is stepping, or once the world holds 512 entities.
        if (scene.World.Physics.IsStepping || entities.Entities.Count >= EntityManager.Capacity) return;
        (CharacterTemplate, CharacterAnimations)? pair = entities.Bestiary?.Find(asset);
        if (pair is not var (template, animations)) return;

        // Standing on the spot, facing the place's forward.
        Character = new Character(template, scene.World.Physics, at.Translation + Vector3.UnitY * (template.Length / 2 + template.Radius),
            1, new Random(scene.Random.Next()), animations);
        entities.Add(Character);
        Character.UniqueId = uniqueId;
        Character.Body.Face(ScriptPlaces.Forward(at));
    }

    /// <summary>Templates have no message to react to.</summary>
    public void Message(BossMessages message) { }
}
