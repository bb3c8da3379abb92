using Microsoft.Xna.Framework;
using TelreLin.Content.Levels;
using TelreLin.Content.Localization;
using TelreLin.Content.Magicka;
using TelreLin.Engine.Audio;
using TelreLin.Engine.Rendering;
using TelreLin.Engine.Text;

namespace TelreLin.Game.Menu;

/// <summary>
/// The game's intro: a wait, the first chapter's title, then six narrated slides,
/// each picture in its border with its words printed under it.
/// </summary>
public sealed class IntroPage(TomeMenu menu, int slot, bool resume)
    : CutscenePage(menu, slot, 0, resume, FadeTime, Turning)
{
    /// <summary>How long the fade-out takes.</summary>
    public const float FadeTime = 2;

    /// <summary>The wait before the title, and how long the title stays.</summary>
    public const float LeadIn = 8, TitleTime = 17;

    /// <summary>When the opening line starts into the wait.</summary>
    public const float NarrationAt = 3;

    /// <summary>How long before it can be skipped.</summary>
    public const float Turning = 0.94f;

    /// <summary>Where the pictures sit on the page.</summary>
    public static readonly Rectangle PictureArea = new(86, 90, 852, 652);

    /// <summary>The colour of the words under the pictures.</summary>
    public static readonly Vector4 WordsColour = new(0.1f, 0.1f, 0.1f, 0.9f);

    private ISoundCue? voice;
    private bool spoken, said, skipped;
    /// <summary>
    /// -1 during the lead-in, 0 for the title, and 1 to 6 for the slides.
    /// </summary>
    private int slide = -1;
    /// <summary>
    /// Seconds left in the current phase: the lead-in, then the title, then each slide.
    /// </summary>
    private float left = LeadIn;

    public override int Pages => 8;
    public int Slide => slide;

    public override void Enter()
    {
        Menu.Host.PlayMusic("music_intro");
        Menu.Book?.Candle.Aim(0, 0, 1.5f);
    }

    protected override void Leave() =>
        Menu.Book?.Candle.Aim(1.0f, 0.2f, 6.0f);

    protected override void Play(float dt)
    {
        left -= dt;
        // The opening line starts once 3 of the 8 lead-in seconds are gone, that is with five
        // left.
        if (slide < 0 && left <= LeadIn - NarrationAt && !spoken)
        {
            spoken = true;
            voice = Say("cuts_int0");
        }

        // Each slide's line starts half a second into it. said is cleared at every slide change,
        // so the line plays once per slide.
        if (slide >= 1 && !said && left <= SlideTimes[slide - 1] - 0.5f)
        {
            said = true;
            voice = Say($"cuts_int{slide}");
        }

        // Phases change only when left runs out: an 8 s lead-in, a 17 s title, then slides
        // totalling 76 s. The fade therefore starts 101 s in unless skipped, and it follows slide
        // 6.
        if (left > 0) return;

        if (slide < 0)
        {
            left = TitleTime;
            slide = 0;
            Menu.Book?.Candle.Aim(1.0f, 0.2f, 0.5f);
        }
        else if (slide < SlideTimes.Length)
        {
            // shown is the outgoing slide (0 being the title), riffled over at full progress. left
            // then takes the incoming slide's time, such as 6 s for slide 1.
            int shown = slide++;
            left = SlideTimes[slide - 1];
            said = false;
            Menu.Riffle(1, picture => DrawSlide(picture, shown, 1));
        }
        else End();
    }

    /// <summary>
    /// The cue plays as soon as it is made, so the closing line begins when StartNarration runs,
    /// after the fade and the pops.
    /// </summary>
    private ISoundCue? Say(string name)
    {
        ISoundCue? cue = Menu.Host.Voice(SoundBanks.Default, name);
        cue?.Play();
        return cue;
    }

    /// <summary>Stops the narration too.</summary>
    protected override void Skip()
    {
        skipped = true;
        voice?.Stop(false);
        End();
    }

    /// <summary>
    /// The closing line, handed to the chapter as it starts, unless the intro was
    /// skipped.
    /// </summary>
    protected override Narration? StartNarration() =>
        skipped ? null : new("#cutscene_intro7", Say("cuts_int7"));

    /// <summary>
    /// How far a slide's move is, eased twice, with <paramref name="left"/> of
    /// <paramref name="time"/> seconds still to go.
    /// </summary>
    public static float Progress(float left, float time) =>
        MapCutscene.SmoothStep(0, 1, MapCutscene.SmoothStep(0, 1, (1 - left / time) / 0.8f - 0.125f));

    /// <summary>
    /// Where and how large a slide's picture sits at <paramref name="p"/> through
    /// its move.
    /// </summary>
    public static Vector4 Window(int slide, float p) => slide switch
    {
        3 => new(100 + 600 * p, 0, 852, 652),
        4 => new(426 * (1 - p), 64 * (1 - p),
            852 * (1 + p), 652 * (1 + p)),
        5 => new(280 * p, 220 * p,
            852 * (1 + 0.1f * p), 652 * (1 + 0.1f * p)),
        _ => new(0, 0, 852, 652),
    };

    /// <summary>Each slide's picture.</summary>
    private static readonly MenuAtlas[] Pictures =
        [MenuAtlas.Intro0, MenuAtlas.Intro1, MenuAtlas.Intro2,
         MenuAtlas.Intro3, MenuAtlas.Intro4, MenuAtlas.Intro5];

    /// <summary>How long each slide stays.</summary>
    public static readonly float[] SlideTimes = [6, 20, 11, 17, 13, 9];

    /// <summary>Each slide's art, and its words under it.</summary>
    public override void Draw(MenuPicture picture)
    {
        base.Draw(picture);

        // During the lead-in the title is drawn, and the title has no move, so progress is 0. For
        // a slide, Progress's inner value is 0 a tenth of the way through and 1 at nine tenths:
        // for slide 1's 6 s, that is from 0.6 s to 5.4 s in.
        DrawSlide(picture, Math.Max(slide, 0), slide <= 0 ? 0 : Progress(left, SlideTimes[slide - 1]));

        // The opening subtitle shows through the lead-in and the title once spoken, wrapped at 80%
        // of the screen width.
        if (slide <= 0 && spoken && !IsEnding) CutscenePages.Subtitles(picture,
            CutscenePages.Known(Menu, "#cutscene_intro0"), Menu.Screen, Menu.Screen.X * 8 / 10);
    }

    /// <summary>
    /// A slide's art inside its border at <paramref name="progress"/> through its
    /// move, or the title for slide zero.
    /// </summary>
    private void DrawSlide(MenuPicture picture, int shown, float progress)
    {
        if (shown == 0)
        {
            CutscenePages.ChapterTitle(picture, Menu, 0, true);
            return;
        }

        // Slides 1 to 6 take Pictures 0 to 5.
        MenuSprite artwork = new(Pictures[shown - 1], PictureArea,
            new(PictureArea.X, PictureArea.Y), new(PictureArea.Width, PictureArea.Height), Vector4.One);
        // Only slides 3 to 5 move. Slide 4, for one, grows from 852×652 at (426, 64) to 1704×1304
        // at the origin.
        picture.PagePaintings.Add(new(MenuAtlas.IntroBorder, PictureArea, artwork, Window(shown, progress)));

        picture.PageTexts.Add(new(BoxFont, Menu.Text($"#cutscene_intro{shown}"),
            new Vector2(512, 768),
            TextAlignment.Center, WordsColour, Wrap: 896));
    }
}
