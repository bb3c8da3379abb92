using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using TelreLin.Content;
using TelreLin.Content.Levels;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// A <see cref="LevelCheckpoint"/> able to be written to disk and read back.
/// </summary>
public sealed record SavedCheckpoint
{
    /// <summary>
    /// The version of the file's structure and semantics.
    /// </summary>
    /// <remarks>
    /// If one of them changes in an incompatible way, bump this: a file at any other version simply has nothing here to restore, and loads without a
    /// level checkpoint.
    /// </remarks>
    public const int Format = 1;

    /// <summary>
    /// The options the save is written and read with.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        IncludeFields = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        RespectNullableAnnotations = true,
    };

    /// <summary>
    /// Reads a node into <typeparamref name="T"/>.
    /// A node of <b>the wrong type</b>, <b>or one that fails validation</b>, yields no value.
    /// </summary>
    public static T Read<T>(JsonNode node, Func<T, bool>? whole = null) where T : class
    {
        try
        {
            var value = node.Deserialize<T>(Json);

            // The check only runs on a non-null value, and JSON null yields no value.
            return value is not null && (whole?.Invoke(value) ?? true) ? value : null;
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Written into every save; FromJson accepts only Format.
    /// </summary>
    public int Version
    {
        get;
        init;
    } = Format;

    /// <summary>
    /// Identifies the level data the checkpoint belonged to.
    /// --> <seealso cref="LevelHashOf"/>
    /// </summary>
    public string LevelHash
    {
        get;
        init;
    } = "";

    /// <summary>
    /// Identifies the dialogics document the checkpoint belonged to.
    /// --> <seealso cref="DialogHashOf"/>
    /// </summary>
    public string DialogHash
    {
        get;
        init;
    } = "";

    public int Scene
    {
        get;
        init;
    }

    public Dictionary<int, int> Counters
    {
        get;
        init;
    } = [];

    public List<SavedTimer> Timers
    {
        get;
        init;
    } = [];

    public List<SavedTimer> Played
    {
        get;
        init;
    } = [];

    public Dictionary<int, SavedScene> Scenes
    {
        get;
        init;
    } = [];

    /// <summary>
    /// Matrices flattened in Row-Major: the constructor's order.
    /// </summary>
    public List<float[]> SpawnPoints
    {
        get;
        init;
    } = [];

    public List<int> Ignored
    {
        get;
        init;
    } = [];

    public ulong UnlockedMagicks
    {
        get;
        init;
    }

    public bool DefaultAvatarSection
    {
        get;
        init;
    }

    public bool UnequipWeaponsSection
    {
        get;
        init;
    }

    /// <summary>
    /// The state of the running dialogics.
    /// </summary>
    public JsonNode? Dialogs
    {
        // Kept as opaque JSON; only the game's dialog system reads or writes its shape.
        get;
        init;
    }

    /// <summary>
    /// Kept as opaque JSON; only the game's sound system reads or writes its shape.
    /// </summary>
    public JsonNode? Sounds
    {
        get;
        init;
    }

    public static SavedCheckpoint From(LevelCheckpoint checkpoint, string levelHash, string dialogHash, IScriptAssets assets, ScriptGame? game = null)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);

        // The collections are copied, so later changes to the live checkpoint do not reach this
        // record. Without a game, Dialogs and Sounds stay null and are left out of the JSON.
        return new()
        {
            LevelHash = levelHash,
            DialogHash = dialogHash,
            Scene = checkpoint.Scene,
            Counters = new(checkpoint.Level.Counters),
            Timers = [.. checkpoint.Level.Timers.Select(t => new SavedTimer(t.Item1, t.Item2, t.Item3))],
            Played = [.. checkpoint.Level.Played.Select(t => new SavedTimer(t.Item1, t.Item2, t.Item3))],
            Scenes = checkpoint.Scenes.ToDictionary(p => p.Key, p => SavedScene.Of(p.Value, assets)),
            SpawnPoints = [.. checkpoint.SpawnPoints.Select(Floats)],
            Ignored = [.. checkpoint.Ignored],
            UnlockedMagicks = checkpoint.UnlockedMagicks,
            DefaultAvatarSection = checkpoint.Sections.Item1,
            UnequipWeaponsSection = checkpoint.Sections.Item2,

            Dialogs = game?.Dialogs?.Write(checkpoint.Dialogs),
            Sounds = game?.Sounds?.Write(checkpoint.Sounds),
        };
    }

    /// <summary>
    /// The <see cref="LevelCheckpoint"/> this file holds, with the systems it holds reading against this session.
    /// </summary>
    /// <returns>
    /// Nothing when <paramref name="scripts"/> has no scene for an index saved (the scene sequence changed), or the file holds nothing readable.
    /// The caller is expected to then just start the level.
    /// </returns>
    public LevelCheckpoint? Resolve(Func<int, ScriptScene?> scripts, IScriptAssets assets, ScriptGame? game = null)
    {
        ArgumentNullException.ThrowIfNull(scripts);

        try
        {
            // Malformed data that only shows while rebuilding comes out as these exceptions; each
            // one means no checkpoint, so the caller starts the level.
            return Resolved(scripts, assets, game);
        }
        catch (Exception exception) when (exception is NullReferenceException or ArgumentException or
                                                       IndexOutOfRangeException or InvalidOperationException)
        {
            return null;
        }
    }

    private LevelCheckpoint? Resolved(Func<int, ScriptScene?> scripts, IScriptAssets assets, ScriptGame? game)
    {
        var scenes = new Dictionary<int, SceneCheckpoint>();

        foreach (var (index, saved) in Scenes)
        {
            var checkpoint = saved.Resolve(scripts(index), assets);

            // One unresolvable scene drops the whole checkpoint rather than restoring only some of
            // the scenes.
            if (checkpoint is null)
            {
                return null;
            }

            scenes[index] = checkpoint;
        }

        // A spawn point must hold exactly 16 floats, and a null entry fails this too; Matrix
        // indexes all 16 without checking, so a short array is refused here.
        if (SpawnPoints.Any(p => p?.Length != 16))
        {
            return null;
        }

        var dialogs = game?.Dialogs?.Read(Dialogs);
        var sounds = game?.Sounds?.Read(Sounds);

        // Saved state that a present system cannot read drops the whole checkpoint. State with no
        // matching system in this session is left out, and the rest still restores.
        if (Dialogs is not null && game?.Dialogs is not null && dialogs is null ||
            Sounds is not null && game?.Sounds is not null && sounds is null)
        {
            return null;
        }

        // The lists are copied again, so the checkpoint shares no collections with this record.
        return new(Scene,
                   new(new Dictionary<int, int>(Counters), [.. Timers.Select(t => (t.Id, t.Time, t.Paused))], [.. Played.Select(t => (t.Id, t.Time, t.Paused))]),
                   scenes, [.. SpawnPoints.Select(Matrix)], [.. Ignored], UnlockedMagicks)
        {
            Dialogs = dialogs,
            Sounds = sounds,
            Sections = (DefaultAvatarSection, UnequipWeaponsSection),
        };
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static SavedCheckpoint? FromJson(string text)
    {
        // Empty or blank text counts as no save, not as a parse error.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        try
        {
            // A file of any other format reads as no save.
            return Read<SavedCheckpoint>(JsonNode.Parse(text)!, s => s.Version == Format);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Identifies the level data out of file and file data: the scene indices are positional, so meaningless against other data.
    /// </summary>
    public static string LevelHashOf(ContentFileSystem files, string levelPath, LevelDefinition level)
    {
        ArgumentNullException.ThrowIfNull(level);

        var hash = Sha(files, levelPath);

        foreach (var scene in level.Scenes)
        {
            var part = Sha(files, scene);

            for (var i = 0; i < hash.Length; i++)
            {
                // Each scene file's hash is folded into the level file's hash byte by byte, so
                // editing any of these files gives a different fingerprint.
                hash[i] ^= part[i];
            }
        }

        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Identifies the dialogics document of the level; all zeros when the level names none.
    /// </summary>
    public static string DialogHashOf(ContentFileSystem files, LevelDefinition level)
    {
        ArgumentNullException.ThrowIfNull(level);

        var dialogs = level.Dialogs;

        // The zero block matches the 32-byte digest, so both cases give a 64-character hex string.
        return Convert.ToHexString(dialogs is not null ? Sha(files, dialogs) : new byte[32]);
    }

    private static byte[] Sha(ContentFileSystem files, string path)
    {
        ArgumentNullException.ThrowIfNull(files);

        try
        {
            return SHA256.HashData(files.ReadAllBytes(path));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An unreadable file hashes as 32 zero bytes, the length of a SHA-256 digest, so
            // computing a fingerprint never fails on I/O.
            return new byte[32];
        }
    }

    /// <summary>
    /// Row-major order matches Matrix4x4's constructor, so Matrix(Floats(m)) gives back m; the
    /// translation M41..M43 sits at indexes 12..14.
    /// </summary>
    internal static float[] Floats(Matrix4x4 m) =>
    [
        m.M11, m.M12, m.M13, m.M14,
        m.M21, m.M22, m.M23, m.M24,
        m.M31, m.M32, m.M33, m.M34,
        m.M41, m.M42, m.M43, m.M44,
    ];

    internal static Matrix4x4 Matrix(float[] f) => new(f[0], f[1], f[2], f[3],
                                                       f[4], f[5], f[6], f[7],
                                                       f[8], f[9], f[10], f[11],
                                                       f[12], f[13], f[14], f[15]);
}

public sealed record SavedTimer(int Id, float Time, bool Paused);
