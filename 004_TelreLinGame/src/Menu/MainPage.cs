/*
 * Builds the main page's seven items over the six entries in Tiles, then draws each tile with its
 * label, brightening the selected one and dimming the disabled ones. Items 0 to 5 line up with
 * Tiles by index, so Draw can compare Selected with the tile index. Item 6 is the back plate,
 * which has no tile and is drawn by BackArt.
 */
using Microsoft.Xna.Framework;
using TelreLin.Content.Magicka;
using TelreLin.Engine.Rendering;
using TelreLin.Engine.Text;

namespace TelreLin.Game.Menu;

/// <summary>
/// The book's first page: a new game, four greyed-out tiles, the options, and the
/// quit.
/// </summary>
public sealed class MainPage : MenuPage
{
    /// <summary>
    /// Each tile's art, where it sits, its label and whether it's enabled.
    /// </summary>
    private static readonly (MenuAtlas Atlas, Rectangle Source, Vector2 At, string? Label, bool HighLight)[] Tiles =
    [
        (MenuAtlas.BookButtons, new(1, 1, 388, 226), new(166, 254), "#menu_main_01", true),
        (MenuAtlas.BookButtons, new(1, 229, 360, 226), new(577, 254), "#store_dlc"  , false),
        (MenuAtlas.TitleButtons, new(1040, 416, 336, 400), new(163, 500), "#menu_main_02", false),
        (MenuAtlas.TitleButtons, new(1376, 416, 336, 400), new(387, 500), "#menu_main_03", false),
        (MenuAtlas.TitleButtons, new(1712, 416, 336, 400), new(611, 500), "#menu_main_05", false),
        (MenuAtlas.BookButtons, new(391, 111, 71, 71), new(851, 912), null           , true),
    ];

    public static readonly Vector4 Label = new(0.896f, 0.842f, 0.98f, 1f);
    public static readonly Vector4 Shadow = new(0f, 0f, 0f, 0.6f);
    public static readonly Vector4 Greyed = new(0.55f, 0.55f, 0.55f, 1f);

    public MainPage(TomeMenu menu) : base(menu)
    {
        // Items must be added in Tiles order, since Draw highlights tile i when Selected equals i.
        Items.Add(new MenuItem(Area(0), () => Menu.Push(new SlotsPage(Menu)), null));
        for (int i = 1; i <= 4; i++)
            Items.Add(new MenuItem(Area(i), null, null) { Enabled = false });
        Items.Add(new MenuItem(Area(5), () => Menu.Push(new OptionsPage(Menu)), null));
        // This must stay the last item, because Draw passes Items.Count - 1 to BackArt.
        Items.Add(new MenuItem(BackPlate, Menu.AskToQuit, null));
        Selected = 0;
    }

    /// <summary>
    /// The hit area is the tile's position with its source size, so tile 0 gives (166, 254, 388,
    /// 226).
    /// </summary>
    private static Rectangle Area(int tile) =>
        new((int)Tiles[tile].At.X, (int)Tiles[tile].At.Y, Tiles[tile].Source.Width, Tiles[tile].Source.Height);

    /// <summary>Back asks to quit.</summary>
    public override void Back() => Menu.AskToQuit();

    public override void Draw(MenuPicture picture)
    {
        for (int i = 0; i < Tiles.Length; i++)
        {
            (MenuAtlas atlas, Rectangle area, Vector2 at, string? label, bool alive) = Tiles[i];
            // The selected tile is drawn 1.37 times brighter. When the back plate is selected, no
            // tile matches and none is brightened.
            float gained = i == Selected ? 1.37f : 1;
            Art(picture, atlas, area, at, alive
                ? new(gained, gained, gained, 1) : Greyed, alive ? 1 : 0.15f);

            if (label is not null)
            {
                // A drop shadow two pixels down and right, then the label.
                Vector2 centre = at + new Vector2(area.Width / 2f, area.Height - 40 - 38);
                // For tile 0, centre is (166 + 194, 254 + 226 - 78) = (360, 402). A greyed tile's
                // shadow is drawn at half its alpha.
                Text(picture, ItemFont, Menu.Text(label), centre + new Vector2(2),
                    alive ? Shadow : 0.5f * Shadow, TextAlignment.Center, 1f, 0);
                // Dimmed on greyed-out items.
                Text(picture, ItemFont, Menu.Text(label), centre,
                    alive ? Label : Label * Greyed, TextAlignment.Center, 1f, 0);
            }
        }

        BackArt(picture, Items.Count - 1);
    }
}
