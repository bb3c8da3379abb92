using System.Globalization;

namespace TelreLin.Game.Install;

/// <summary>An answer from the folder dialogue — <see cref="FolderAnswer.Folder"/> is
/// <c>null</c> when the player cancelled it, <see cref="FolderAnswer.Error"/> names why it
/// couldn't be shown.</summary>
public readonly record struct FolderAnswer(string Folder, string Error = null)
{
    /// <summary>The player cancelled the dialogue.</summary>
    public static FolderAnswer Cancelled => default;

    /// <summary>The dialogue could not be shown at all.</summary>
    public static FolderAnswer Failed(string error) => new(null, error);
}

/// <summary>
/// What the game asks the player when it did not find Magicka: a question with buttons, a folder
/// dialogue and messages, each waiting for the answer.
/// </summary>
public interface IInstallQuestions
{
    /// <summary>Asks the question, with the buttons to answer it with. Answers the button's number.</summary>
    int Ask(string message, IReadOnlyList<string> buttons);

    /// <summary>Asks for the folder Magicka is in, starting at <paramref name="start"/>.</summary>
    FolderAnswer PickFolder(string start);

    /// <summary>Tells the player something. Waits for it to be acknowledged.</summary>
    void Tell(string message);
}

/// <summary>
/// What to do when the search of Steam's libraries found no Magicka: ask until there is a folder
/// with Magicka in it, or the player gives up.
/// </summary>
public static class InstallChooser
{
    /// <summary>What's asked first.</summary>
    public const string NotFound = "TelreLin plays your own copy of Magicka (version 1.10.4.2), but did not find it in Steam's libraries.\n\nChoose the folder Magicka is installed in (the one with Magicka.exe and the Content folder).";

    /// <summary>The dialogue's first button: open the folder dialogue.</summary>
    public const string Choose = "Choose the folder";

    /// <summary>The dialogue's second button: give up.</summary>
    public const string Quit = "Quit";

    /// <summary>No folder dialogue is available ({0} says what went wrong).</summary>
    public const string NoDialog = "No folder dialog is available here ({0}).\n\nStart TelreLin with --content \"<Magicka folder>\", or set MAGICKA_DIR to that folder.";

    /// <summary>The folder chosen has no Magicka in it.</summary>
    public const string NotMagicka = "There is no Magicka in {0}: its folder has a Content folder with Levels and Audio in it.";

    /// <summary>Asks until there is a Magicka folder, or <c>null</c> when the player gives up.</summary>
    public static MagickaInstall Ask(IInstallQuestions questions, string start = null)
    {
        ArgumentNullException.ThrowIfNull(questions);

        string message = NotFound;

        // Only button 0 opens the dialogue. Quit, or any other number the questions answer, ends
        // the loop as giving up.
        while (questions.Ask(message, [Choose, Quit]) is 0)
        {
            // The first time this is the given start, possibly null. After a wrong folder it is
            // that folder.
            FolderAnswer answer = questions.PickFolder(start);

            // The error is checked first, so an answer carrying both counts as a failure. A
            // cancelled dialogue has neither and goes back to the question with the message
            // unchanged.
            if (answer.Error is string error)
            {
                // Without a dialogue there is nothing to ask, only how to give the folder otherwise.
                questions.Tell(string.Format(CultureInfo.InvariantCulture, NoDialog, error));
                // The same null as giving up, but only after telling how else to give the folder.
                return null;
            }
            else if (answer.Folder is string folder)
            {
                if (MagickaInstall.At(folder) is MagickaInstall install)
                {
                    return install;
                }

                // Wrong folder: ask again from there, saying what was wrong.
                start = folder;
                // This is rebuilt from NotFound each time, so repeated wrong folders don't pile up
                // their messages. Only the latest one is named.
                message = string.Format(CultureInfo.InvariantCulture, NotMagicka, folder) + "\n\n" + NotFound;
            }
        }

        // The player gave up.
        return null;
    }
}
