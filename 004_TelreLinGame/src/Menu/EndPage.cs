using Microsoft.Xna.Framework;
using TelreLin.Content.Localization;
using TelreLin.Content.Magicka;
using TelreLin.Engine.Rendering;

namespace TelreLin.Game.Menu;

/// <summary>
/// The page shown once a chapter is done: it moves on by itself to the next
/// chapter, or back out of the book after the last one.
/// </summary>
public sealed class EndPage : MenuPage
{
    /// <summary>Where the closing art sits on the page.</summary>
    public static readonly Rectangle Area = new(112, 192, 800, 640);

    private readonly int slot;
    private readonly int? next;
    private bool gone;

    public EndPage(TomeMenu menu, int slot, int? next) : base(menu)
    {
        this.slot = slot;
        this.next = next;
    }

    public override int Pages => 9;

    /// <summary>Takes no input.</summary>
    public override void Update(MenuInput input) { }

    public override void Tick(float dt)
    {
        // Waits for an open book with a still camera; with no book it moves on at once. gone makes
        // it act only once.
        if (gone || Menu.Book is { IsOpen: false } or { IsCameraMoving: true }) return;
        gone = true;

        if (next is not { } chapter)
        {
            // No chapter after this one: leave the page.
            Menu.Pop();
            return;
        }

        // On into the next chapter's cutscene, or the chapter itself if it has none.
        MenuPage? page = CutscenePages.For(Menu, slot, chapter, resume: true);
        // The cutscene page goes on top of this one, and it pops both when it finishes.
        if (page is not null)
        {
            Menu.Push(page);
            return;
        }

        // With no cutscene, this page comes off quietly and the chapter starts, resumed, with no
        // narration.
        Menu.PopSilently();
        Menu.Host.Play(slot, chapter, true, null);
    }

    public override void Draw(MenuPicture picture)
    {
        ArgumentNullException.ThrowIfNull(picture);
        picture.PageSprites.Add(new(MenuAtlas.EndBack, Rectangle.Empty,
            new(Area.X, Area.Y), new(Area.Width, Area.Height), Vector4.One));
    }
}
