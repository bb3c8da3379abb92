/*
 * Script actions that build a hint value from their properties and hand it to the tutorial state
 * to show.
 */
using System.Numerics;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Engine.Scripting;

public sealed class SetHintAction : ScriptAction
{
    public string Id { get; set; } = "";

    public bool AppendController { get; set; }

    public HintAnimations Animation { get; set; }

    public HintPosition Position { get; set; } = HintPosition.BottomRight;

    protected override void Execute()
    {
        Scene.Game.Tutorial.SetHint(new TutorialHint(Id, AppendController, Animation, Position));
    }
}

public sealed class SetDialogHintAction : ScriptAction
{
    public string Trigger { get; set; } = "";

    public string Id { get; set; } = "";

    public float Scale { get; set; }

    public Vector2 Size { get; set; }

    public Elements Element { get; set; }

    public MagickType Magick { get; set; }

    public int Custom { get; set; }

    protected override void Execute()
    {
        // When a magick is set, Element is passed as None, so the dialog hint receives at most one
        // of the two.
        var element = (Magick is MagickType.None ? Element : Elements.None);
        // An empty Trigger becomes 0, a non-positive Scale becomes null, and so does a Size with
        // either side not positive, e.g. (0, 40).
        Scene.Game.Tutorial.Show(new TutorialDialogHint(element, Magick, Id, Trigger.Length > 0 ? Hash(Trigger) : 0,
            Scale > 0 ? Scale : null,
            Size.X > 0 && Size.Y > 0 ? Size : null));
    }
}
