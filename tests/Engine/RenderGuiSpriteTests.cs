using Microsoft.Xna.Framework;
using TelreLin.Engine.Hud;
using TelreLin.Engine.Input;
using TelreLin.Engine.Rendering;
using TelreLin.Gameplay.Spells;
using Xunit;

namespace TelreLin.Tests.Engine;

/// <summary>GUI sprites: the screen quad and the atlas UVs each is cut from.</summary>
public class RenderGuiSpriteTests
{
	[Fact]
	public void AKeyIsItsShadowSignAndPlateCutFromTheHudAtlas()
	{
		var sprites = new List<GuiSprite>();
		GuiPass.Key(new ElementKey(Elements.Fire, "F", 100, 0, 1, 1), 720, 256, 512, sprites);

		// The top row stands 140 above the bottom: the shadow 5 left and down, 50 square.
		Assert.Equal(3, sprites.Count);
		Assert.Equal(new GuiSprite(new Vector2(95, 585), new Vector2(145, 635),
			new Vector2(25 / 256f, 0), new Vector2(50 / 256f, 25 / 512f), Vector4.One), sprites[0]);
		// Fire is bit 3: the fourth cell of the first icon row at 156.
		Assert.Equal(new GuiSprite(new Vector2(100, 580), new Vector2(150, 630),
			new Vector2(150 / 256f, 156 / 512f), new Vector2(200 / 256f, 206 / 512f), Vector4.One), sprites[1]);
		// The plate, 25 square, 12 up and left.
		Assert.Equal(new GuiSprite(new Vector2(88, 568), new Vector2(113, 593),
			Vector2.Zero, new Vector2(25 / 256f, 25 / 512f), Vector4.One), sprites[2]);

		// A combined element has no sign of its own.
		sprites.Clear();
		GuiPass.Key(new ElementKey(Elements.Fire | Elements.Water, "F", 100, 1, 1, 1), 720, 256, 512, sprites);
		Assert.Equal(2, sprites.Count);
	}

	[Fact]
	public void ANumberIsCentredDigitCellsAndSkipsGlyphsTheAtlasLacks()
	{
		var sprites = new List<GuiSprite>();
		var colour = new System.Numerics.Vector4(1, 0.5f, 0, 1);
		GuiPass.Number(new FloatingNumber(default, "+1x", colour, 1, 0.5f), new Vector2(100, 50), 242, 32, sprites);

		// Three cells of 22 centred on x 100 start at 67; the x takes its room but draws nothing.
		Assert.Equal(2, sprites.Count);
		Assert.Equal(new GuiSprite(new Vector2(67, 34), new Vector2(89, 66),
			new Vector2(220 / 242f, 0), new Vector2(242 / 242f, 1), new Vector4(1, 0.5f, 0, 0.5f)), sprites[0]);
		Assert.Equal(new Vector2(89, 34), sprites[1].Min);
		Assert.Equal(new Vector2(22 / 242f, 0), sprites[1].Uv0);
	}

	[Fact]
	public void TheNorthWayShowsItsIconsAboveTheCentreAndTheEastWayToTheRight()
	{
		var icons = new List<WheelIcon>();
		var wheel = new SpellWheel();
		wheel.Update(0.1f, ControllerDirection.N, help: false);
		wheel.Write(icons);
		Assert.Equal(2, icons.Count);
		Assert.All(icons, i => Assert.True(i.Offset.Y < -SpellWheel.Radius / 2, $"{i.Element} at {i.Offset}"));

		icons.Clear();
		wheel = new SpellWheel();
		wheel.Update(0.1f, ControllerDirection.E, help: false);
		wheel.Write(icons);
		Assert.All(icons, i => Assert.True(i.Offset.X > SpellWheel.Radius / 2, $"{i.Element} at {i.Offset}"));
	}
}
