/*
 * Casts a scripted magick on one character, found by the hash of its unique id; replaying the
 * action casts it again.
 */
using System.Numerics;

using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Spells;
using TelreLin.Gameplay.Spells.Magicks;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// The action that casts a magick against a character (<c>&lt;magick&gt;</c>).
/// </summary>
public sealed class MagickAction : ScriptAction
{
	public override void Replay() => Execute();

	#region Properties

	public MagickType MagickType { get; set; }

	public Vector3 Position { get; set; }

	public string Id { get; set; } = "";

	#endregion

	#region Methods

	protected override void Execute()
	{
		// An empty Id, an entity that is not a character, or a magick type without an effect makes
		// the action do nothing.
		if (Id.Length > 0 && Scene.World.Entities.FindByUniqueId(Hash(Id)) is Character character &&
			MagickEffects.For(MagickType) is { } magick)
		{
			magick.Execute(character);
		}
	}

	#endregion
}
