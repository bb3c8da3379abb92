using System.Runtime.InteropServices;
using TelreLin.Game.Install;
using SDL3;

namespace TelreLin.Launcher;

/// <summary>
/// The installs-not-found prompt and the folder-picker, the two questions the launcher asks,
/// over SDL3's message box (<c>SDL_ShowMessageBox</c>) and its folder dialog
/// (<c>SDL_ShowOpenFolderDialog</c>).
/// </summary>
internal sealed class SdlQuestions : Game.Install.IInstallQuestions, IDisposable
{
    /// <summary>The boxes' title, which names the game.</summary>
    public const string Title = "TelreLin";

    /// <summary>
    /// The video subsystem, started on construction for the folder dialog; <see cref="Dispose"/>
    /// quits it again.
    /// </summary>
    private readonly bool started = SDL.SDL_InitSubSystem(SDL.SDL_InitFlags.SDL_INIT_VIDEO);

    public unsafe int Ask(string message, IReadOnlyList<string> buttons)
    {
        string title = Title;
        List<IntPtr> texts = [];
        // Every UTF-8 copy is recorded, so the finally block frees all of them even if a later
        // step throws.
        IntPtr Utf8(string text) { IntPtr p = Marshal.StringToCoTaskMemUTF8(text); texts.Add(p); return p; }
        try
        {
            var data = new SDL.SDL_MessageBoxData
            {
                flags = SDL.SDL_MessageBoxFlags.SDL_MESSAGEBOX_INFORMATION,
                title = (byte*)Utf8(title),
                message = (byte*)Utf8(message),
                numbuttons = buttons.Count,
            };

            var buttonData = new SDL.SDL_MessageBoxButtonData[buttons.Count];
            for (int i = 0; i < buttons.Count; i++)
            {
                buttonData[i] = new SDL.SDL_MessageBoxButtonData
                {
                    buttonID = i,
                    text = (byte*)Utf8(buttons[i]),
                    // Return picks the first button, Escape the last
                    flags = (i == 0) ? SDL.SDL_MessageBoxButtonFlags.SDL_MESSAGEBOX_BUTTON_RETURNKEY_DEFAULT
                          : (i == buttons.Count - 1) ? SDL.SDL_MessageBoxButtonFlags.SDL_MESSAGEBOX_BUTTON_ESCAPEKEY_DEFAULT
                          : 0,
                };
            }

            // The array is pinned only while SDL_ShowMessageBox runs; it returns only after a
            // choice, so the pointer is not used later.
            fixed (SDL.SDL_MessageBoxButtonData* padded = buttonData)
            {
                data.buttons = padded;
                int chosen = 0;
                return SDL.SDL_ShowMessageBox(ref data, ref chosen) ? chosen : -1;
            }
        }
        finally
        {
            texts.ForEach(Marshal.FreeCoTaskMem);
        }
    }

    public Game.Install.FolderAnswer PickFolder(string? start)
    {
        using var answered = new ManualResetEventSlim();
        // The callback may write this on another thread. The event's Set and Wait make that write
        // visible here.
        FolderAnswer answer = FolderAnswer.Cancelled;

        var callback = new SDL.SDL_DialogFileCallback((_, files, _) =>
        {
            if (files != IntPtr.Zero)
            {
                // the first path, or none when the dialog was cancelled
                IntPtr path = Marshal.ReadIntPtr(files);
                // Only the first entry is read, because allow_many is false.
                answer = path == IntPtr.Zero ? FolderAnswer.Cancelled : new FolderAnswer(Marshal.PtrToStringUTF8(path), null);
            }
            else
            {
                // A null list means the dialog failed, not that it was cancelled.
                string detail = SDL.SDL_GetError();
                answer = FolderAnswer.Failed(detail is { Length: > 0 } ? detail : "unknown error");
            }

            answered.Set();
        });

        SDL.SDL_ShowOpenFolderDialog(callback, IntPtr.Zero, IntPtr.Zero,
                                     start ?? DefaultStart(), allow_many: false);

        // the dialog may answer on another thread and needs events pumped on this one: wait for
        // it, pumping every 10 ms
        while (!answered.Wait(10))
        {
            SDL.SDL_PumpEvents();
        }

        // This keeps the delegate alive until the native callback has run. It must stay after the
        // wait loop.
        GC.KeepAlive(callback);
        return answer;
    }

    public void Tell(string message)
    {
        SDL.SDL_ShowSimpleMessageBox(SDL.SDL_MessageBoxFlags.SDL_MESSAGEBOX_ERROR, Title, message,
                                     IntPtr.Zero);
    }

    /// <summary>Where the dialog starts with no folder to remember: the programs folder on Windows, the home folder elsewhere.</summary>
    private static string? DefaultStart() =>
        OperatingSystem.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
            : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public void Dispose()
    {
        if (started)
        {
            SDL.SDL_QuitSubSystem(SDL.SDL_InitFlags.SDL_INIT_VIDEO);
        }
    }
}
