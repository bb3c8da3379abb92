using TelreLin.Gameplay;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// The action that unlocks a magick (<c>&lt;unlockMagick&gt;</c>) for whoever is playing the level.
/// </summary>
public sealed class UnlockMagickAction : ScriptAction
{
	public override void Replay() => Execute();

	#region Properties

	public MagickType MagickType { get; set; }

	#endregion

	#region Methods

	protected override void Execute()
	{
		// Every client records the unlock, and whichever copy of the state survives a host leaving has it, so the
		// save the profile writes from that state is the one that keeps the magick: where it is recorded where
		// the host is, it only survives as long as the host does.
		Scene.Stage.Request(new MagickUnlockedRequest(MagickType));
		// The request above goes out even without a session; only the local grant below needs one.
		if (Scene.World.Session is not { } session)
		{
			return;
		}

		// Deathmatch grants it only to players currently playing; every other game type unlocks it
		// for the whole session.
		if (session.Type == GameType.Deathmatch)
		{
			foreach (var player in session.Players.Where(p => p.Playing))
			{
				player.Unlock(MagickType);
			}
		}
		else
		{
			session.UnlockForAll(MagickType);
		}
	}

	#endregion
}
