using Microsoft.Xna.Framework;
using TelreLin.Content.Levels;
using TelreLin.Content.Localization;
using TelreLin.Content.Magicka;
using TelreLin.Engine.Audio;
using TelreLin.Engine.Rendering;

namespace TelreLin.Game.Menu;

/// <summary>
/// A chapter's map cutscene: three seconds of the chapter's title, then the map
/// panned and zoomed under its narration and subtitle until both are done.
/// </summary>
public sealed class MapCutscenePage : CutscenePage
{
    /// <summary>How long the title shows before the map.</summary>
    public const float TitleTime = 3;

    /// <summary>How long the fade-out takes.</summary>
    public const float FadeTime = 0.5f;

    /// <summary>How long before it can be skipped.</summary>
    public const float Turning = 1.06f;

    /// <summary>The map art's size in pixels.</summary>
    public const int MapSize = 2048;

    private readonly MapCutscene cutscene;
    private readonly ISoundCue? voice;

    /// <summary>Before zero of these, the title having the page to itself.</summary>
    private float time = -TitleTime;

    public MapCutscenePage(TomeMenu menu, int slot, int chapter, bool resume,
        MapCutscene cutscene) : base(menu, slot, chapter, resume, FadeTime, Turning)
    {
        this.cutscene = cutscene ?? throw new ArgumentNullException(nameof(cutscene));
        // Made now but played only when the map comes on. It is null if the cutscene has no cue or
        // the host gives no voice.
        voice = cutscene.Cue is { } cue ? menu.Host.Voice(cutscene.Bank, cue) : null;
    }

    public override int Pages => 20;

    /// <summary>Whether the title has given way to the map.</summary>
    public bool OnMap => time >= 0;

    /// <summary>
    /// Ends only once the map has run past Duration and the cue, if any, is stopping or stopped;
    /// with no cue, Duration alone decides.
    /// </summary>
    protected override void Play(float dt)
    {
        // Comparing with the state before this tick starts the riffle and the narration exactly
        // once, on the tick where time crosses zero.
        bool wasOnMap = OnMap;
        time += dt;

        // As the title gives way to the map, turn the title over and start the narration.
        if (OnMap && !wasOnMap)
        {
            Menu.Riffle(1,
                picture => CutscenePages.ChapterTitle(picture, Menu, Chapter));
            voice?.Play();
        }

        // Done once the narration's time is up and its cue has stopped.
        if (OnMap && time > cutscene.Duration && voice is not { IsStopping: false, IsStopped: false }) End();
    }

    /// <summary>Stops the narration too.</summary>
    protected override void Skip()
    {
        // Passes true only while the title is still up, before the cue has been played.
        voice?.Stop(!OnMap);
        End();
    }

    public override void Draw(MenuPicture picture)
    {
        base.Draw(picture);

        // The title alone until the map comes on.
        if (!OnMap)
        {
            CutscenePages.ChapterTitle(picture, Menu, Chapter);
            return;
        }

        (System.Numerics.Vector2 offset, float zoom) = cutscene.Camera(time);
        // The map is scaled by zoom and shifted so the camera offset lands on page point (512,
        // 512): offset (1024, 1024) at zoom 0.5 puts the 1024-pixel map at (0, 0).
        MenuSprite artwork = new(MenuAtlas.Map,
            new(0, 0, MapSize, MapSize),
            new(512 - offset.X * zoom, 512 - offset.Y * zoom),
            new Vector2(MapSize) * zoom, Vector4.One);
        picture.PagePaintings.Add(new(MenuAtlas.Terrain, new(0, 0, 1024, 1024), artwork));

        // There are no subtitles during the fade-out. They wrap 128 pixels short of the screen
        // width.
        if (!IsEnding && cutscene.Subtitles is { } subtitles)
            CutscenePages.Subtitles(picture, CutscenePages.Known(Menu, subtitles), Menu.Screen,
                Menu.Screen.X - 128);
    }
}
