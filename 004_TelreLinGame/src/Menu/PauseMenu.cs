using System;
using System.Linq;
using Microsoft.Xna.Framework;
using MenuAtlas = TelreLin.Engine.Rendering.MenuAtlas;
using MenuPicture = TelreLin.Engine.Rendering.MenuPicture;
using MenuSprite = TelreLin.Engine.Rendering.MenuSprite;
using MenuText = TelreLin.Engine.Rendering.MenuText;
using TextAlignment = TelreLin.Engine.Text.TextAlignment;

namespace TelreLin.Game.Menu;

/// <summary>What the pause panel's items do - resume, restart the level, or quit.</summary>
public sealed record PauseActions(Action Resume, Action Restart, Action Quit);

/// <summary>
/// The pause panel - plain text over a translucent black panel with the level still showing
/// behind it, Options one more item that opens the options menu, and a yes/no box before
/// restarting or quitting.
/// </summary>
public sealed class PauseMenu
{
    /// <summary>The font of the panel's items.</summary>
    public const string Font = "Maiandra18";

    /// <summary>The height the panel is laid out in before it is scaled to the screen.</summary>
    public const float Height = 720f;

    /// <summary>
    /// Panel layout in the 720-high space: a 400-wide square panel with item rows starting 290
    /// down, each 28 high.
    /// </summary>
    public const float PanelSize = 400f;
    public const float FirstItem = 290f;
    public const float ItemStep = 28f;

    static readonly string[] Labels = ["#menu_resume", "#add_menu_restart", "#menu_main_06", "#menu_main_07"];
    /// <summary>
    /// Black at about two-thirds opacity, so the level stays visible behind the panel.
    /// </summary>
    static readonly Vector4 Panel = new(0, 0, 0, 0.666f);
    static readonly Vector4 Bar = new(1, 1, 1, 0.8f);
    static readonly Vector4 White = Vector4.One;
    static readonly Vector4 Dark = new(0, 0, 0, 1);

    readonly IMenuHost host;
    readonly PauseActions actions;
    readonly TomeMenu options;
    MessageBox? box;

    /// <summary>The item the mouse or the keyboard is on, drawn on its own bar; -1 before either is used.</summary>
    public int Selected { get; private set; } = -1;

    public PauseMenu(IMenuHost host, PauseActions actions)
    {
        this.host = host ?? throw new ArgumentNullException(nameof(host));
        this.actions = actions ?? throw new ArgumentNullException(nameof(actions));
        // The options menu's own back action returns here instead of leaving the pause panel.
        options = new TomeMenu(host) { Leave = CloseOptions };
    }

    /// <summary>True while the options the pause panel's Options item opens are the thing on the screen.</summary>
    public bool InOptions => options.Page is not null;

    /// <summary>Opens the panel fresh - the first item selected when opened from a pad, none otherwise, and no box or options showing.</summary>
    public void Open(bool pad)
    {
        Selected = pad ? 0 : -1;
        box = null;
        options.Close();
    }

    /// <summary>Leaves the options and returns to the pause panel.</summary>
    void CloseOptions()
    {
        options.Close();
        host.Cue("ui_menu_tomepage");
    }

    /// <summary>How much the 720-pixel panel space is scaled to fit the screen's height.</summary>
    public static float Scale(Point screen) => Math.Max(screen.Y, 1) / Height;

    /// <summary>One item's strip across the panel, where the mouse picks it.</summary>
    public static Rectangle Row(int item, Point screen)
    {
        // Row item centred on the screen and scaled by height: at 1280x720, row 0 is (440, 290,
        // 400, 28); at 1920x1080 (scale 1.5), row 1 starts at y 477.
        float scale = Scale(screen);
        return new((int)(screen.X / 2f - PanelSize * scale / 2f), (int)((FirstItem + item * ItemStep) * scale), (int)(PanelSize * scale), (int)(ItemStep * scale));
    }

    public void Update(MenuInput input, Point screen)
    {
        // Input goes to the topmost layer only: the options first, then the yes/no box, and the
        // panel items only when neither is open.
        if (options is { Page: not null })
        {
            options.Update(input, screen, 0);
            return;
        }
        if (box is { } asking)
        {
            asking.Update(input, screen.X, screen.Y, 44f, host.Cue);
            return;
        }
        // The first row under the cursor, or -1 when the cursor is over none.
        int pointed = Enumerable.Range(0, Labels.Length).Where(i => Row(i, screen).Contains(input.Screen)).DefaultIfEmpty(-1).First();
        // The selection follows the mouse only when the mouse moves, so a still cursor does not
        // take it back from the keyboard.
        if (input.Moved && pointed >= 0 && pointed != Selected)
        {
            Selected = pointed;
            host.Cue("ui_menu_scroll");
        }
        if (input.Click && pointed >= 0)
        {
            Selected = pointed;
            Choose(pointed);
            return;
        }
        if (input.Vertical != 0)
        {
            // With nothing selected, down picks the first item and up picks the last; otherwise
            // the selection wraps, e.g. from 0 up: (0 - 1 + 4) % 4 = 3.
            Selected = Selected < 0 ? input.Vertical > 0 ? 0 : Labels.Length - 1 : (Selected + input.Vertical + Labels.Length) % Labels.Length;
            host.Cue("ui_menu_scroll");
        }
        // Accept with nothing selected does nothing, while Back or Start still resume.
        if (input.Accept && Selected >= 0)
        {
            Choose(Selected);
        }
        else if (input.Back || input.Start)
        {
            host.Cue("ui_menu_decrease");
            actions.Resume();
        }
    }

    void Choose(int item)
    {
        // These cases follow the order of Labels; every index past 2 quits.
        switch (item)
        {
            case 0:
                host.Cue("ui_menu_decrease");
                actions.Resume();
                break;
            case 1:
                host.Cue("ui_menu_increase");
                Ask(actions.Restart);
                break;
            case 2:
                host.Cue("ui_menu_select");
                options.Open(m => new OptionsPage(m));
                break;
            default:
                host.Cue("ui_menu_select");
                Ask(actions.Quit);
                break;
        }
    }

    /// <summary>Asks yes or no over the panel, with No selected first.</summary>
    void Ask(Action yes)
    {
        // Restart and quit ask the same question; No (index 1) is preselected, and answer 0 is
        // Yes.
        box = new(host.Strings.Get("#add_menu_rus") + " " + host.Strings.Get("#add_menu_rus_quitlev"), [host.Strings.Get("#add_menu_yes"), host.Strings.Get("#add_menu_no")], 1, answer =>
        {
            // The box is closed before the action runs, and closing it without Yes leaves the
            // panel as it was.
            box = null;
            if (answer == 0)
            {
                yes();
            }
        }, "MenuDefault");
    }

    public void Draw(MenuPicture picture, Point screen)
    {
        ArgumentNullException.ThrowIfNull(picture);
        // The options replace the whole panel, including its backing.
        if (InOptions)
        {
            options.Draw(picture, screen);
            return;
        }
        float scale = Scale(screen);
        // The full 128x128 region of the atlas is stretched over each panel and bar.
        Rectangle whole = new(0, 0, 128, 128);
        // At 160 in panel space, the 400-high panel spans 160 to 560, which covers all four rows
        // (290 to 402).
        float top = 160f * scale;
        picture.ScreenSprites.Add(new MenuSprite(MenuAtlas.Hot, whole, new Vector2(screen.X / 2f - PanelSize * scale / 2f, top), new Vector2(PanelSize * scale), Panel));
        // While the box is open it is drawn on the panel in place of the items.
        if (box is { } asking)
        {
            asking.Draw(picture, screen.X, screen.Y, 44f);
            return;
        }
        for (int i = 0; i < Labels.Length; i++)
        {
            Rectangle row = Row(i, screen);
            if (i == Selected)
            {
                picture.ScreenSprites.Add(new MenuSprite(MenuAtlas.Hot, whole, new Vector2(row.X, row.Y), new Vector2(row.Width, row.Height), Bar));
            }
            // Labels are centred on the screen at the row's top edge, dark on the selected bar and
            // white elsewhere.
            picture.ScreenTexts.Add(new MenuText(Font, host.Strings.Get(Labels[i]), new Vector2(screen.X / 2f, row.Y), TextAlignment.Center, i == Selected ? Dark : White, scale, 0));
        }
    }
}
