using System;
using System.IO;
using System.Text.Json;
using TelreLin.Engine;
using TelreLin.Engine.Scripting;

namespace TelreLin.Game.Menu
{
    /// <summary>
    /// The campaign of a save slot: which chapter it is on, how far it has reached, whether it has been won
    /// once, and how long it has run. The record holds these values and builds successors of them; the saving
    /// of them is <see cref="CampaignSaves"/>.
    /// </summary>
    public sealed record CampaignSlot(int Chapter, int Reached, bool Looped = false, double Seconds = 0.0)
    {
        /// <summary>The same save moved to <paramref name="chapter"/>; how far it has reached only grows.</summary>
        public CampaignSlot At(int chapter) => this with
        {
            Chapter = chapter,
            Reached = Math.Max(Reached, chapter)
        };

        /// <summary>The same save after its current chapter has been won: the next one, or the first one again.</summary>
        /// <remarks>
        /// Won off the last chapter, the save starts over from the first and records that it has looped; how
        /// far it has reached is kept.
        /// </remarks>
        public CampaignSlot Completed() =>
            Chapter + 1 < Chapters.Count ? At(Chapter + 1) : this with { Chapter = 0, Looped = true };
    }

    /// <summary>Three campaign saves and how they are kept on disk.</summary>
    /// <remarks>
    /// One JSON file for the three slots, with each slot's checkpoint in a file beside it. Reading fails soft,
    /// to three empty slots, because a slot is never a reason to refuse to start the game.
    /// </remarks>
    public sealed class CampaignSaves
    {
        /// <summary>The number of slots.</summary>
        public const int Slots = 3;

        private readonly string path;
        private readonly CampaignSlot[] slots;

        private CampaignSaves(string path, CampaignSlot[] slots)
        {
            this.path = path;
            this.slots = slots;
        }

        /// <summary>Where the campaigns are kept, in the game's data folder.</summary>
        public static string DefaultPath => DataFolder.Of("campaign.json");

        /// <summary>The campaign in a slot, which is <c>null</c> where the slot is empty.</summary>
        public CampaignSlot? this[int slot] => slots[slot];

        /// <summary>Reads the saves from <paramref name="path"/>, or three empty ones where there are none.</summary>
        public static CampaignSaves Load(string path)
        {
            ArgumentNullException.ThrowIfNull(path);

            // Every slot starts empty. Extra entries in the file are dropped, and a short array
            // leaves the remaining slots empty.
            var slots = new CampaignSlot?[Slots];
            try
            {
                if (File.Exists(path))
                {
                    CampaignSlot?[]? saved =
                        JsonSerializer.Deserialize<CampaignSlot?[]>(File.ReadAllText(path));
                    // A file holding only the JSON null literal deserialises to a null array.
                    if (saved is not null)
                    {
                        for (int i = 0; i < Math.Min(Slots, saved.Length); i++)
                        {
                            // Each stored slot is clamped by Valid, so a file from another chapter
                            // count cannot index past the levels.
                            slots[i] = saved[i] is { } slot ? Valid(slot) : null;
                        }
                    }
                }
            }
            catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException
                                                          or NotSupportedException)
            {
                // Three empty slots.
            }

            return new CampaignSaves(path, slots);
        }

        /// <summary>A campaign with its chapter and reach clamped into the levels and its time made sane.</summary>
        private static CampaignSlot Valid(CampaignSlot slot)
        {
            // Chapters.Count must be at least one. With no chapters the upper bound falls below
            // zero and Math.Clamp throws.
            int chapter = Math.Clamp(slot.Chapter, 0, Chapters.Count - 1);

            // After this, Reached is never below Chapter. Seconds that are NaN, infinite or not
            // positive become zero.
            return slot with
            {
                Chapter = chapter,
                Reached = Math.Clamp(Math.Max(slot.Reached, chapter), 0, Chapters.Count - 1),
                Seconds = double.IsFinite(slot.Seconds) && slot.Seconds > 0.0 ? slot.Seconds : 0.0
            };
        }

        /// <summary>Sets a slot and writes the file, so what is on screen is what a restart would find.</summary>
        public void Set(int slot, CampaignSlot? value)
        {
            // The slot keeps the validated copy, not the caller's record.
            slots[slot] = value is null ? null : Valid(value);
            if (value is null)
            {
                // A slot the player has discarded takes its checkpoint with it.
                SetCheckpoint(slot, null);
            }

            // All three slots are written on every call, and empty ones are written as null. Load
            // reads those back as empty.
            Write(path, JsonSerializer.Serialize(slots), "the campaign");
        }

        /// <summary>Where a slot's mid-chapter checkpoint lives, beside the saves (see <see cref="SetCheckpoint"/>).</summary>
        public string CheckpointPath(int slot) =>
            Path.ChangeExtension(path, null) + ".slot" + (slot + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) +
            ".checkpoint.json";

        /// <summary>The checkpoint a slot was saved holding, from its file; <c>null</c> where there is none.</summary>
        public SavedCheckpoint? Checkpoint(int slot)
        {
            try
            {
                // For a path of campaign.json, slot 0 maps to campaign.slot1.checkpoint.json.
                string file = CheckpointPath(slot);
                return File.Exists(file) ? SavedCheckpoint.FromJson(File.ReadAllText(file)) : null;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// This checks only that the file exists. A file that fails to read still counts here,
        /// while Checkpoint returns null for it.
        /// </summary>
        public bool HasCheckpoint(int slot) => File.Exists(CheckpointPath(slot));

        /// <summary>Replaces or removes a slot's mid-chapter checkpoint, kept in a file beside the saves.</summary>
        public void SetCheckpoint(int slot, SavedCheckpoint? checkpoint)
        {
            string file = CheckpointPath(slot);
            if (checkpoint is not null)
            {
                // A failed write is logged, not thrown.
                Write(file, checkpoint.ToJson(), "the checkpoint");
                return;
            }

            try
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The failure is only logged. The caller carries on as if the file were gone.
                Console.Error.WriteLine($"TelreLin: the checkpoint was not deleted ({exception.Message})");
            }
        }

        /// <summary>Writes <paramref name="text"/> to <paramref name="file"/> through a part file moved on top of it.</summary>
        private static void Write(string file, string text, string what)
        {
            try
            {
                // GetFullPath gives a bare file name a directory to create.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
                string partial = file + ".part";
                // The text goes to the part file first and is then moved over the target. A
                // failure partway through leaves the previous file whole.
                File.WriteAllText(partial, text);
                File.Move(partial, file, true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Write failures are logged, not thrown. The in-memory slots keep the new value
                // either way.
                Console.Error.WriteLine($"TelreLin: {what} was not saved ({exception.Message})");
            }
        }
    }
}
