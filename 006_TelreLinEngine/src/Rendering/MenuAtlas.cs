namespace TelreLin.Engine.Rendering;

/// <summary>
/// The surfaces a menu sprite or painting is cut from. <see cref="MenuPass"/> loads each atlas
/// its table names from the content (some are optional), makes <see cref="Solid"/> itself and
/// takes <see cref="Shot"/> from the frozen world; a sprite whose surface was not loaded is
/// skipped. The menus name some surfaces by their use: those are the same values as the atlas
/// they are drawn from.
/// </summary>
public enum MenuAtlas
{
    /// <summary>The menu pages' sheet (<c>UI/Menu/pages</c>).</summary>
    Pages,

    /// <summary>The pages' sprite sheet (<c>UI/Spritesheets/pagesNew</c>).</summary>
    Spritesheets,

    /// <summary>The HUD atlas (<c>UI/HUD/hud</c>).</summary>
    Hud,

    /// <summary>The fading box (<c>UI/Menu/FadeBox</c>).</summary>
    FadeBox,

    /// <summary>The loading screen's backdrop (<c>UI/Loading/background</c>).</summary>
    LoadingBackground,

    /// <summary>The campaign map (<c>UI/Menu/CampaignMap</c>), optional.</summary>
    CampaignMap,

    /// <summary>The campaign map's mask (<c>UI/Menu/MapMask</c>), optional.</summary>
    CampaignMask,

    /// <summary>The intro pictures' mask (<c>UI/Cutscenes/intro_mask</c>), optional.</summary>
    IntroMask,

    /// <summary>The intro's first picture, optional.</summary>
    IntroPicture1,

    /// <summary>The intro's second picture, optional.</summary>
    IntroPicture2,

    /// <summary>The intro's third picture, optional.</summary>
    IntroPicture3,

    /// <summary>The intro's fourth picture, optional.</summary>
    IntroPicture4,

    /// <summary>The intro's fifth picture, optional.</summary>
    IntroPicture5,

    /// <summary>The intro's sixth picture, optional.</summary>
    IntroPicture6,

    /// <summary>A single white texel, made by the pass rather than read, for flat fills.</summary>
    Solid,

    /// <summary>The frozen world behind a modal screen (<see cref="MenuPass.Shot"/>).</summary>
    Shot,

    /// <summary>The main page's book buttons, packed a texel apart: <see cref="Spritesheets"/>.</summary>
    BookButtons = Spritesheets,

    /// <summary>The main page's title buttons, ending at the 2048 edge: <see cref="Pages"/>.</summary>
    TitleButtons = Pages,

    /// <summary>The slot pages' art, beside the title buttons: <see cref="Pages"/>.</summary>
    Menu = Pages,

    /// <summary>The menus' symbols: back plates and the message box's parchment: <see cref="Pages"/>.</summary>
    Symbols = Pages,

    /// <summary>The end page's backdrop, the level's last picture cut to 5:4: <see cref="Shot"/>.</summary>
    EndBack = Shot,

    /// <summary>The map cutscenes' terrain mask over the campaign map: <see cref="CampaignMask"/>.</summary>
    Terrain = CampaignMask,

    /// <summary>The intro page's mask: <see cref="IntroMask"/>.</summary>
    IntroBorder = IntroMask,

    /// <summary>The intro page's first slide: <see cref="IntroPicture1"/>.</summary>
    Intro0 = IntroPicture1,

    /// <summary>The intro page's second slide: <see cref="IntroPicture2"/>.</summary>
    Intro1 = IntroPicture2,

    /// <summary>The intro page's third slide: <see cref="IntroPicture3"/>.</summary>
    Intro2 = IntroPicture3,

    /// <summary>The intro page's fourth slide: <see cref="IntroPicture4"/>.</summary>
    Intro3 = IntroPicture4,

    /// <summary>The intro page's fifth slide: <see cref="IntroPicture5"/>.</summary>
    Intro4 = IntroPicture5,

    /// <summary>The intro page's sixth slide: <see cref="IntroPicture6"/>.</summary>
    Intro5 = IntroPicture6,

    /// <summary>The lobby and map pages' map: <see cref="CampaignMap"/>.</summary>
    Map = CampaignMap,

    /// <summary>The lobby's map mask: <see cref="CampaignMask"/>.</summary>
    MapMask = CampaignMask,

    /// <summary>The loading screen's backdrop, centred across the screen: <see cref="LoadingBackground"/>.</summary>
    ScreenCenter = LoadingBackground,

    /// <summary>The pause menu's panel and highlighted row, a whole faded box: <see cref="FadeBox"/>.</summary>
    Hot = FadeBox,
}
