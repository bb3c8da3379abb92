using TelreLin.Content.Localization;
using TelreLin.Content.Magicka;
using TelreLin.Engine.Audio;
using TelreLin.Engine.Rendering;
using TelreLin.Engine.Text;

namespace TelreLin.Game.Menu;

/// <summary>
/// A cutscene shown before a chapter: it plays until it ends or is skipped, fades
/// out, then leaves the menu and starts the chapter.
/// </summary>
public abstract class CutscenePage : MenuPage
{
    // ── state ──

    private readonly int slot, chapter;
    private readonly bool resume;
    private readonly float fadeTime, turning;
    /// <summary>
    /// Below zero while playing. End raises it to zero and Tick carries it to one, after which the
    /// page is gone.
    /// </summary>
    private float fade = -1;
    private float shown;
    private bool gone;

    protected abstract void Play(float dt);

    protected CutscenePage(TomeMenu menu, int slot, int chapter, bool resume,
        float fadeTime, float turning) : base(menu)
    {
        this.slot = slot; this.chapter = chapter; this.resume = resume;
        this.fadeTime = fadeTime; this.turning = turning;
    }

    protected int Chapter => chapter;

    /// <summary>Whether the cutscene has ended and is fading out.</summary>
    public bool IsEnding => fade >= 0;

    /// <summary>Accept, click or back skips it once it has been shown long
    /// enough and the book isn't turning.</summary>
    public sealed override void Update(MenuInput input)
    {
        // Skipping waits until the page has been shown for `turning` seconds and the book has
        // stopped turning, and it can't restart a fade already under way.
        if (!IsEnding && shown >= turning && !Menu.IsTurning
            && (input.Accept || input.Click || input.Back)) Skip();
    }

    /// <summary>Plays it, then fades it out and moves on to the chapter.</summary>
    public sealed override void Tick(float dt)
    {
        // Once handed off, ticks do nothing, so the chapter is started only once.
        if (gone) return;
        shown += dt;
        if (!IsEnding)
        {
            Play(dt);
            return;
        }

        // Fade climbs by dt over fadeTime: with fadeTime 2 and half-second ticks, four ticks take
        // it from zero to one.
        fade += dt / fadeTime;
        if (fade < 1) return;

        // Off this page, and off the end page behind it if there is one, into the chapter.
        gone = true;
        Leave();
        // This page comes off first, so the EndPage it was pushed over, if there is one, is then
        // on top and comes off too.
        Menu.PopSilently();
        if (Menu.Page is EndPage) Menu.PopSilently();
        Menu.Host.Play(slot, chapter, resume, StartNarration());
    }

    /// <summary>Ends it at once.</summary>
    protected virtual void Skip() => End();

    /// <summary>Starts the fade-out, if it hasn't started already.</summary>
    protected void End() => fade = Math.Max(fade, 0);

    /// <summary>Called once the fade-out is done, before the chapter starts.</summary>
    protected virtual void Leave() { }

    /// <summary>Narration handed to the chapter as it starts; none by default.</summary>
    protected virtual Narration? StartNarration() => null;

    /// <summary>Covers the picture as it fades out.</summary>
    public override void Draw(MenuPicture picture)
    {
        ArgumentNullException.ThrowIfNull(picture);
        // Clamped so the picture stays uncovered while fade is still negative during play.
        picture.Cover = Math.Clamp(fade, 0, 1);
    }
}
