// A stand-in for FNA's FAudio binding (FAudio-CS, which FNA ships inside FNA.dll): only the FACT
// calls (FAudio's XACT runtime) the engine makes, bound at run time to the system's libFAudio
// (Debian: libfaudio0). Where the library is missing, TryLoad says so and nothing is called.
using System.Runtime.InteropServices;

/// <summary>
/// FACT, FAudio's implementation of XACT: the audio engine made from a project's global
/// settings (.xgs), its in-memory wave banks (.xwb) and sound banks (.xsb), the cues they
/// prepare and play, and the 3D positioning of a cue.
/// </summary>
/// <remarks>
/// The functions are resolved from the native library when <see cref="TryLoad"/> first
/// succeeds; every FACT function returns 0 on success. The structures are laid out as FAudio's
/// headers declare them (the F3DAudio ones packed to 1 byte, which changes none of their offsets).
/// </remarks>
public static unsafe class FAudio
{
    /// <summary>The names the native library goes by, tried in order.</summary>
    private static readonly string[] Libraries = ["FAudio", "libFAudio.so.0", "libFAudio.so", "libFAudio.0.dylib", "FAudio.dll"];

    /// <summary>The index FACT answers for a name it does not know (a cue, a category, a variable).</summary>
    public const ushort FACTINDEX_INVALID = 0xFFFF;

    /// <summary>Stops a cue at once rather than letting it play its release.</summary>
    public const uint FACT_FLAG_STOP_IMMEDIATE = 0x00000001;

    /// <summary>Stops a cue as its sound designer meant it to stop (its release, its fade).</summary>
    public const uint FACT_FLAG_STOP_RELEASE = 0x00000000;

    /// <summary>A cue's state bits, as FACTCue_GetState answers them.</summary>
    public const uint FACT_STATE_PLAYING = 0x00000008, FACT_STATE_STOPPING = 0x00000010,
        FACT_STATE_STOPPED = 0x00000020, FACT_STATE_PAUSED = 0x00000040, FACT_STATE_PREPAREFAILED = 0x80000000;

    /// <summary>How many bytes a FACT 3D instance takes (F3DAUDIO_HANDLE_BYTESIZE).</summary>
    public const int F3DAUDIO_HANDLE_BYTESIZE = 20;

    private static readonly object Gate = new();
    private static bool tried;
    private static string? failure;

    /// <summary>The parameters an engine is initialized with (FACTRuntimeParameters, which FACT.h lays out unpacked).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FACTRuntimeParameters
    {
        public uint lookAheadTime;
        public nint pGlobalSettingsBuffer;
        public uint globalSettingsBufferSize;
        public uint globalSettingsFlags;
        public uint globalSettingsAllocAttributes;
        public nint readFileCallback;
        public nint getOverlappedResultCallback;
        public nint fnNotificationCallback;
        public nint pRendererID;
        public nint pXAudio2;
        public nint pMasteringVoice;
    }

    /// <summary>A vector of F3DAudio (F3DAUDIO_VECTOR).</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct F3DAUDIO_VECTOR
    {
        public float x, y, z;

        public F3DAUDIO_VECTOR(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
    }

    /// <summary>Where a sound is heard from (F3DAUDIO_LISTENER).</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct F3DAUDIO_LISTENER
    {
        public F3DAUDIO_VECTOR OrientFront, OrientTop, Position, Velocity;
        public nint pCone;
    }

    /// <summary>Where a sound comes from (F3DAUDIO_EMITTER); null curves take FACT's defaults.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct F3DAUDIO_EMITTER
    {
        public nint pCone;
        public F3DAUDIO_VECTOR OrientFront, OrientTop, Position, Velocity;
        public float InnerRadius, InnerRadiusAngle;
        public uint ChannelCount;
        public float ChannelRadius;
        public nint pChannelAzimuths, pVolumeCurve, pLFECurve, pLPFDirectCurve, pLPFReverbCurve, pReverbCurve;
        public float CurveDistanceScaler, DopplerScaler;
    }

    /// <summary>What 3D positioning works out for a cue (F3DAUDIO_DSP_SETTINGS).</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct F3DAUDIO_DSP_SETTINGS
    {
        public nint pMatrixCoefficients, pDelayTimes;
        public uint SrcChannelCount, DstChannelCount;
        public float LPFDirectCoefficient, LPFReverbCoefficient, ReverbLevel, DopplerFactor,
            EmitterToListenerAngle, EmitterToListenerDistance, EmitterVelocityComponent, ListenerVelocityComponent;
    }

    private static delegate* unmanaged[Cdecl]<uint, nint*, uint> createEngine;
    private static delegate* unmanaged[Cdecl]<nint, FACTRuntimeParameters*, uint> engineInitialize;
    private static delegate* unmanaged[Cdecl]<nint, uint> engineShutDown;
    private static delegate* unmanaged[Cdecl]<nint, uint> engineRelease;
    private static delegate* unmanaged[Cdecl]<nint, uint> engineDoWork;
    private static delegate* unmanaged[Cdecl]<nint, byte*, uint> engineGetFinalMixFormat;
    private static delegate* unmanaged[Cdecl]<nint, nint, uint, uint, uint, nint*, uint> engineCreateSoundBank;
    private static delegate* unmanaged[Cdecl]<nint, nint, uint, uint, uint, nint*, uint> engineCreateInMemoryWaveBank;
    private static delegate* unmanaged[Cdecl]<nint, byte*, ushort> engineGetCategory;
    private static delegate* unmanaged[Cdecl]<nint, ushort, float, uint> engineSetVolume;
    private static delegate* unmanaged[Cdecl]<nint, byte*, ushort> engineGetGlobalVariableIndex;
    private static delegate* unmanaged[Cdecl]<nint, ushort, float, uint> engineSetGlobalVariable;
    private static delegate* unmanaged[Cdecl]<nint, byte*, ushort> soundBankGetCueIndex;
    private static delegate* unmanaged[Cdecl]<nint, ushort, uint, int, nint*, uint> soundBankPrepare;
    private static delegate* unmanaged[Cdecl]<nint, uint> waveBankDestroy;
    private static delegate* unmanaged[Cdecl]<nint, uint> cuePlay;
    private static delegate* unmanaged[Cdecl]<nint, uint, uint> cueStop;
    private static delegate* unmanaged[Cdecl]<nint, int, uint> cuePause;
    private static delegate* unmanaged[Cdecl]<nint, uint*, uint> cueGetState;
    private static delegate* unmanaged[Cdecl]<nint, byte*, ushort> cueGetVariableIndex;
    private static delegate* unmanaged[Cdecl]<nint, ushort, float, uint> cueSetVariable;
    private static delegate* unmanaged[Cdecl]<nint, uint> cueDestroy;
    private static delegate* unmanaged[Cdecl]<nint, byte*, uint> fact3DInitialize;
    private static delegate* unmanaged[Cdecl]<byte*, F3DAUDIO_LISTENER*, F3DAUDIO_EMITTER*, F3DAUDIO_DSP_SETTINGS*, uint> fact3DCalculate;
    private static delegate* unmanaged[Cdecl]<F3DAUDIO_DSP_SETTINGS*, nint, uint> fact3DApply;

    /// <summary>
    /// Loads the native library and resolves the FACT functions, once; false, with the reason,
    /// when the library or one of its functions cannot be had.
    /// </summary>
    public static bool TryLoad(out string reason)
    {
        lock (Gate)
        {
            if (!tried)
            {
                tried = true;
                failure = Load();
            }

            reason = failure ?? "";
            return failure is null;
        }
    }

    private static string? Load()
    {
        nint library = 0;
        foreach (string name in Libraries)
        {
            if (NativeLibrary.TryLoad(name, typeof(FAudio).Assembly, null, out library))
            {
                break;
            }
        }

        if (library == 0)
        {
            return "the FAudio library (libFAudio) is not installed";
        }

        try
        {
            nint Get(string name) => NativeLibrary.GetExport(library, name);
            createEngine = (delegate* unmanaged[Cdecl]<uint, nint*, uint>)Get("FACTCreateEngine");
            engineInitialize = (delegate* unmanaged[Cdecl]<nint, FACTRuntimeParameters*, uint>)Get("FACTAudioEngine_Initialize");
            engineShutDown = (delegate* unmanaged[Cdecl]<nint, uint>)Get("FACTAudioEngine_ShutDown");
            engineRelease = (delegate* unmanaged[Cdecl]<nint, uint>)Get("FACTAudioEngine_Release");
            engineDoWork = (delegate* unmanaged[Cdecl]<nint, uint>)Get("FACTAudioEngine_DoWork");
            engineGetFinalMixFormat = (delegate* unmanaged[Cdecl]<nint, byte*, uint>)Get("FACTAudioEngine_GetFinalMixFormat");
            engineCreateSoundBank = (delegate* unmanaged[Cdecl]<nint, nint, uint, uint, uint, nint*, uint>)Get("FACTAudioEngine_CreateSoundBank");
            engineCreateInMemoryWaveBank = (delegate* unmanaged[Cdecl]<nint, nint, uint, uint, uint, nint*, uint>)Get("FACTAudioEngine_CreateInMemoryWaveBank");
            engineGetCategory = (delegate* unmanaged[Cdecl]<nint, byte*, ushort>)Get("FACTAudioEngine_GetCategory");
            engineSetVolume = (delegate* unmanaged[Cdecl]<nint, ushort, float, uint>)Get("FACTAudioEngine_SetVolume");
            engineGetGlobalVariableIndex = (delegate* unmanaged[Cdecl]<nint, byte*, ushort>)Get("FACTAudioEngine_GetGlobalVariableIndex");
            engineSetGlobalVariable = (delegate* unmanaged[Cdecl]<nint, ushort, float, uint>)Get("FACTAudioEngine_SetGlobalVariable");
            soundBankGetCueIndex = (delegate* unmanaged[Cdecl]<nint, byte*, ushort>)Get("FACTSoundBank_GetCueIndex");
            soundBankPrepare = (delegate* unmanaged[Cdecl]<nint, ushort, uint, int, nint*, uint>)Get("FACTSoundBank_Prepare");
            waveBankDestroy = (delegate* unmanaged[Cdecl]<nint, uint>)Get("FACTWaveBank_Destroy");
            cuePlay = (delegate* unmanaged[Cdecl]<nint, uint>)Get("FACTCue_Play");
            cueStop = (delegate* unmanaged[Cdecl]<nint, uint, uint>)Get("FACTCue_Stop");
            cuePause = (delegate* unmanaged[Cdecl]<nint, int, uint>)Get("FACTCue_Pause");
            cueGetState = (delegate* unmanaged[Cdecl]<nint, uint*, uint>)Get("FACTCue_GetState");
            cueGetVariableIndex = (delegate* unmanaged[Cdecl]<nint, byte*, ushort>)Get("FACTCue_GetVariableIndex");
            cueSetVariable = (delegate* unmanaged[Cdecl]<nint, ushort, float, uint>)Get("FACTCue_SetVariable");
            cueDestroy = (delegate* unmanaged[Cdecl]<nint, uint>)Get("FACTCue_Destroy");
            fact3DInitialize = (delegate* unmanaged[Cdecl]<nint, byte*, uint>)Get("FACT3DInitialize");
            fact3DCalculate = (delegate* unmanaged[Cdecl]<byte*, F3DAUDIO_LISTENER*, F3DAUDIO_EMITTER*, F3DAUDIO_DSP_SETTINGS*, uint>)Get("FACT3DCalculate");
            fact3DApply = (delegate* unmanaged[Cdecl]<F3DAUDIO_DSP_SETTINGS*, nint, uint>)Get("FACT3DApply");
            return null;
        }
        catch (EntryPointNotFoundException error)
        {
            return "the FAudio library lacks FACT: " + error.Message;
        }
    }

    /// <summary>The name as the nul-terminated ASCII FACT reads.</summary>
    private static byte[] Name(string name) => System.Text.Encoding.ASCII.GetBytes(name + "\0");

    public static uint FACTCreateEngine(uint dwCreationFlags, out nint ppEngine)
    {
        nint engine;
        uint result = createEngine(dwCreationFlags, &engine);
        ppEngine = engine;
        return result;
    }

    public static uint FACTAudioEngine_Initialize(nint pEngine, ref FACTRuntimeParameters pParams)
    {
        fixed (FACTRuntimeParameters* parameters = &pParams)
        {
            return engineInitialize(pEngine, parameters);
        }
    }

    public static uint FACTAudioEngine_ShutDown(nint pEngine) => engineShutDown(pEngine);

    public static uint FACTAudioEngine_Release(nint pEngine) => engineRelease(pEngine);

    public static uint FACTAudioEngine_DoWork(nint pEngine) => engineDoWork(pEngine);

    /// <summary>The number of channels the engine mixes to (the nChannels of its final mix format).</summary>
    public static uint FACTAudioEngine_GetFinalMixChannels(nint pEngine, out ushort channels)
    {
        // An FAudioWaveFormatExtensible is 40 bytes, its channel count the second 16-bit word.
        byte* format = stackalloc byte[64];
        uint result = engineGetFinalMixFormat(pEngine, format);
        channels = *(ushort*)(format + 2);
        return result;
    }

    public static uint FACTAudioEngine_CreateSoundBank(nint pEngine, nint pvBuffer, uint dwSize, uint dwFlags, uint dwAllocAttributes, out nint ppSoundBank)
    {
        nint bank;
        uint result = engineCreateSoundBank(pEngine, pvBuffer, dwSize, dwFlags, dwAllocAttributes, &bank);
        ppSoundBank = bank;
        return result;
    }

    public static uint FACTAudioEngine_CreateInMemoryWaveBank(nint pEngine, nint pvBuffer, uint dwSize, uint dwFlags, uint dwAllocAttributes, out nint ppWaveBank)
    {
        nint bank;
        uint result = engineCreateInMemoryWaveBank(pEngine, pvBuffer, dwSize, dwFlags, dwAllocAttributes, &bank);
        ppWaveBank = bank;
        return result;
    }

    public static ushort FACTAudioEngine_GetCategory(nint pEngine, string szFriendlyName)
    {
        fixed (byte* name = Name(szFriendlyName))
        {
            return engineGetCategory(pEngine, name);
        }
    }

    public static uint FACTAudioEngine_SetVolume(nint pEngine, ushort nCategory, float volume) => engineSetVolume(pEngine, nCategory, volume);

    public static ushort FACTAudioEngine_GetGlobalVariableIndex(nint pEngine, string szFriendlyName)
    {
        fixed (byte* name = Name(szFriendlyName))
        {
            return engineGetGlobalVariableIndex(pEngine, name);
        }
    }

    public static uint FACTAudioEngine_SetGlobalVariable(nint pEngine, ushort nIndex, float nValue) => engineSetGlobalVariable(pEngine, nIndex, nValue);

    public static ushort FACTSoundBank_GetCueIndex(nint pSoundBank, string szFriendlyName)
    {
        fixed (byte* name = Name(szFriendlyName))
        {
            return soundBankGetCueIndex(pSoundBank, name);
        }
    }

    public static uint FACTSoundBank_Prepare(nint pSoundBank, ushort nCueIndex, uint dwFlags, int timeOffset, out nint ppCue)
    {
        nint cue;
        uint result = soundBankPrepare(pSoundBank, nCueIndex, dwFlags, timeOffset, &cue);
        ppCue = cue;
        return result;
    }

    public static uint FACTWaveBank_Destroy(nint pWaveBank) => waveBankDestroy(pWaveBank);

    public static uint FACTCue_Play(nint pCue) => cuePlay(pCue);

    public static uint FACTCue_Stop(nint pCue, uint dwFlags) => cueStop(pCue, dwFlags);

    public static uint FACTCue_Pause(nint pCue, int fPause) => cuePause(pCue, fPause);

    public static uint FACTCue_GetState(nint pCue, out uint pdwState)
    {
        uint state;
        uint result = cueGetState(pCue, &state);
        pdwState = state;
        return result;
    }

    public static ushort FACTCue_GetVariableIndex(nint pCue, string szFriendlyName)
    {
        fixed (byte* name = Name(szFriendlyName))
        {
            return cueGetVariableIndex(pCue, name);
        }
    }

    public static uint FACTCue_SetVariable(nint pCue, ushort nIndex, float nValue) => cueSetVariable(pCue, nIndex, nValue);

    public static uint FACTCue_Destroy(nint pCue) => cueDestroy(pCue);

    /// <summary>Readies <paramref name="F3DInstance"/> (<see cref="F3DAUDIO_HANDLE_BYTESIZE"/> bytes) for the engine's speakers.</summary>
    public static uint FACT3DInitialize(nint pEngine, byte[] F3DInstance)
    {
        fixed (byte* instance = F3DInstance)
        {
            return fact3DInitialize(pEngine, instance);
        }
    }

    public static uint FACT3DCalculate(byte[] F3DInstance, ref F3DAUDIO_LISTENER pListener, ref F3DAUDIO_EMITTER pEmitter, ref F3DAUDIO_DSP_SETTINGS pDSPSettings)
    {
        fixed (byte* instance = F3DInstance)
        fixed (F3DAUDIO_LISTENER* listener = &pListener)
        fixed (F3DAUDIO_EMITTER* emitter = &pEmitter)
        fixed (F3DAUDIO_DSP_SETTINGS* settings = &pDSPSettings)
        {
            return fact3DCalculate(instance, listener, emitter, settings);
        }
    }

    public static uint FACT3DApply(ref F3DAUDIO_DSP_SETTINGS pDSPSettings, nint pCue)
    {
        fixed (F3DAUDIO_DSP_SETTINGS* settings = &pDSPSettings)
        {
            return fact3DApply(settings, pCue);
        }
    }
}
