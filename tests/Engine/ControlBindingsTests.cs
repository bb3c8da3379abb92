/*
 * Checks that a JSON controls file is read over the default keyboard bindings, and that
 * conflicting or reserved keys are settled the way the asserts show. It also checks that saving
 * and reading back gives the same bindings, and that malformed files throw InvalidDataException.
 * Other tests read gamepad functions from a pad state through PadBindings, and spell the conjure
 * hint from the default keys.
 */
using Microsoft.Xna.Framework.Input;
using TelreLin.Engine.Hud;
using TelreLin.Engine.Input;
using TelreLin.Engine.Scripting;
using Xunit;

namespace TelreLin.Tests.Engine;

public class ControlBindingsTests
{
    [Fact]
    public void ControlsFileLoadsOverTheDefaults()
    {
        var bindings = ControlBindings.Load("""
            {
              "Fire": { "Key": "G", "Mouse": "Invalid" },
              "Cast": { "Key": "None", "Mouse": "Left" },
              "Boost": { "Key": "Escape", "Mouse": "Invalid" }
            }
            """);

        Assert.Equal(ControlBinding.Of(Keys.G), bindings[KeyboardBindings.Fire]);
        Assert.Equal(ControlBinding.Of(MouseButton.Left), bindings[KeyboardBindings.Cast]);
        // The left button was Move's: a control bound to one function is bound to no other.
        Assert.False(bindings[KeyboardBindings.Move].IsBound);
        // Escape is the menu's, so Boost keeps its default; what the file leaves out keeps its own.
        Assert.Equal(ControlBinding.Of(Keys.Space), bindings[KeyboardBindings.Boost]);
        Assert.Equal(ControlBinding.Of(Keys.Q), bindings[KeyboardBindings.Water]);

        // What is saved reads back the same, an unbound function included.
        var again = ControlBindings.Load(bindings.Save());
        // Every KeyboardBindings value is compared, so a function left unbound by the file must
        // also survive the round trip.
        Assert.All(Enum.GetValues<KeyboardBindings>(), f => Assert.Equal(bindings[f], again[f]));
    }

    /// <summary>
    /// Four ways to be rejected: truncated JSON, a mouse button given as a number, an unknown key
    /// name, and a function name that is not a KeyboardBindings member.
    /// </summary>
    [Theory]
    [InlineData("{ \"Fire\": ")]
    [InlineData("{ \"Fire\": { \"Key\": \"G\", \"Mouse\": 99 } }")]
    [InlineData("{ \"Fire\": { \"Key\": \"NoSuchKey\", \"Mouse\": \"Invalid\" } }")]
    [InlineData("{ \"99\": { \"Key\": \"G\", \"Mouse\": \"Invalid\" } }")]
    public void BadControlsFileIsRejected(string json)
    {
        Assert.Throws<InvalidDataException>(() => ControlBindings.Load(json));
    }

    [Fact]
    public void PadFunctionsReadTheirInputs()
    {
        var bindings = new PadBindings();
        // The left stick points right and slightly down, the left trigger is released, the right
        // trigger is at 0.6 and A is held.
        var pad = new GamePadState(new(0.7f, -0.2f), default, 0f, 0.6f, Buttons.A);
        var frame = new PadFrame(pad, default, bindings);

        Assert.Equal(0.7f, frame.Value(ControllerFunction.Move_Right), 5);
        Assert.Equal(0f, frame.Value(ControllerFunction.Move_Left));
        // A negative stick Y reads as Move_Down with its magnitude, here 0.2; the opposite
        // direction reads 0, as Move_Left does.
        Assert.Equal(0.2f, frame.Value(ControllerFunction.Move_Down), 5);
        Assert.True(frame.IsPressed(ControllerFunction.Cast_Force));
        Assert.False(frame.IsDown(ControllerFunction.Cast_Area));
        Assert.True(frame.IsPressed(ControllerFunction.A));
        Assert.True(frame.IsPressed(ControllerFunction.Attack));
        // An index outside the enum throws instead of returning an empty binding.
        Assert.Throws<ArgumentOutOfRangeException>(() => bindings[(ControllerFunction)99]);
    }

    [Fact]
    public void TheConjureHintShowsTheKeysOfItsThreeElements()
    {
        var pieces = new List<ClipPiece>();
        // The text transform is the identity, so the letters are the bound key names unchanged.
        HintClips.Pieces(HintAnimations.Conjure, 0f, false, HintClips.Letters(new ControlBindings(), text => text), pieces);

        // Lightning, arcane and fire, on their default keys.
        Assert.Equal("ASF", new string(pieces.Select(p => p.Letter).ToArray()));
    }
}
