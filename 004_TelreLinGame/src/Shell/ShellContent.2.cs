using System.Collections.Generic;
using TelreLin.Content;
using TelreLin.Content.Levels;
using TelreLin.Engine.Audio;
using TelreLin.Engine.Input;
using TelreLin.Game.Install;
using TelreLin.Game.Menu;
namespace TelreLin.Game.Shell;

/// <summary>
/// What the shell needs that belongs to loading rather than to writing the
/// picture: the installed game, the device being bound, the saves on disk
/// and the settings to apply and keep.
/// </summary>
public sealed record ShellContent(
    ContentLoader Loader,
    string SettingsPath,
    GameSettings Settings,
    SoundSystem? Sounds,
    CampaignSaves Saves,
    IReadOnlyList<string> Languages,
    InputRig? Input = null,
    ControlBindings? Controls = null,
    IReadOnlyDictionary<int, MapCutscene>? Cutscenes = null)
{
    /// <summary>The installed game's files, for everything after install</summary>
    public ContentFileSystem Files => Loader.FileSystem;
}
