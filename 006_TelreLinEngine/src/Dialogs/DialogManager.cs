/*
 * Runs scripted dialogs and saves their progress as checkpoints. Each dialog key gets a DialogRun,
 * created on first use from its definition. Start pops the run's next InteractRun into one of
 * eight slots, each paired with a world speech box. In a cutscene, CutsceneBox stands in for one
 * slot's box. Begin, Step and ShowNext then show each line in turn: they fill the box, play and
 * stop sound cues, animate the speaker and move the camera. Advance (player input) or Update (box
 * expiry) steps further, and Complete, Drop or EndAll free the slot. A short holdoff timer after
 * each start or completion blocks input, and locking interactions freeze input through the stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelreLin.Engine.Rendering;
using TelreLin.Engine.Scripting;
using TelreLin.Engine.Text;
using TelreLin.Content;
using TelreLin.Content.Levels;
using TelreLin.Content.Localization;
using TelreLin.Content.Magicka;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Characters;

namespace TelreLin.Engine.Dialogs;

/// <summary>
/// Slot i always pairs with boxes[i], except that BoxOf returns CutsceneBox for cutsceneSlot while
/// ShowsCutsceneBox is set.
/// </summary>
public sealed class DialogManager : IScriptDialogs
{
    /// <summary>
    /// Sizes both the slot array and the world box array, so at most this many interactions are
    /// shown at once.
    /// </summary>
    public const int Slots = 8;
    /// <summary>
    /// Seconds during which Advance and Talk do nothing after a start or a completion; Update
    /// counts it down to zero.
    /// </summary>
    public const float Holdoff = 0.2f;

    private readonly DialogCollection dialogs;
    private readonly StringTable strings;
    private readonly BitmapFont wrapping;
    private readonly GameWorld world;
    private readonly ScriptStage stage;
    /// <summary>
    /// Queried on each Start, Advance and Update call rather than cached, so a cutscene that begins
    /// mid-dialog takes effect at once.
    /// </summary>
    private readonly Func<bool> inCutscene;

    /// <summary>
    /// Progress per dialog key, kept across EndAll; Restore resets entries but never removes them.
    /// </summary>
    private readonly Dictionary<int, DialogRun> runs = new();
    private readonly InteractRun[] slots = new InteractRun[Slots];
    private readonly SpeechBox[] boxes = Enumerable.Range(0, Slots).Select(_ => new SpeechBox()).ToArray();
    /// <summary>
    /// Index of the slot whose lines go to CutsceneBox, or -1 when there is none.
    /// </summary>
    private int cutsceneSlot = -1;
    private float holdoff;

    public const float FocusTime = 2f;
    public const float FocusMagnification = 1.5f;
    public const float AnimationBlend = 0.3f;
    /// <summary>
    /// Cue ids start at 1, so a 0 in InteractRun.Cues means no sound; sound requests carry the
    /// negated id.
    /// </summary>
    private int nextCue;

    /// <summary>
    /// Only a DialogsCheckpoint is serialized; any other object gives null.
    /// </summary>
    public System.Text.Json.Nodes.JsonNode Write(object saved) => saved is DialogsCheckpoint checkpoint
            ? System.Text.Json.JsonSerializer.SerializeToNode(checkpoint, SavedCheckpoint.Json)
            : null;

    /// <summary>
    /// The check rejects a checkpoint if any dialog record, or its Interacts list, is null.
    /// </summary>
    public object Read(System.Text.Json.Nodes.JsonNode node) => SavedCheckpoint.Read<DialogsCheckpoint>(
            node,
            checkpoint => checkpoint.Dialogs.Values.All(d => d is not null && d.Interacts is not null));

    /// <summary>
    /// Only runs that have been created are saved. Line cursors and cues are left out, so a
    /// restored message starts again from its first line.
    /// </summary>
    public object Save() => new DialogsCheckpoint(runs.ToDictionary(
            p => p.Key,
            p => new DialogsCheckpoint.Dialog(
                p.Value.IsFinished,
                p.Value.Next,
                p.Value.Interacted,
                new JsonList<(int Current, int Repetition)>(
                    p.Value.Interacts.Select(i => (i.Current, i.RepeatCounter)).ToList()))));

    public void Restore(object saved)
    {
        // Clear every box and run before applying the checkpoint.
        EndAll();
        // Every known run is reset first, so a dialog started after the checkpoint was taken goes
        // back to its beginning.
        foreach (var run in runs.Values)
        {
            run.Next = 0;
            run.Interacted = 0;
            run.IsFinished = false;
            foreach (var interact in run.Interacts)
            {
                interact.Reset();
            }
        }

        // Anything other than a checkpoint leaves all runs at their reset state.
        if (saved is not DialogsCheckpoint checkpoint)
        {
            return;
        }

        foreach (var (dialog, record) in checkpoint.Dialogs)
        {
            // Run creates runs for keys the collection knows; saved keys it no longer knows are
            // skipped.
            if (Run(dialog) is not { } run)
            {
                continue;
            }
            (run.IsFinished, run.Next, run.Interacted)
                = (record.Finished, record.Next, record.Interacted);
            // Bounded by both counts, so a checkpoint with fewer or more interactions than the
            // definition does not throw; unmatched interactions stay reset.
            for (int i = 0; i < run.Interacts.Count && i < record.Interacts.Count; i++)
            {
                var (current, repetition) = record.Interacts[i];
                (run.Interacts[i].Current, run.Interacts[i].RepeatCounter)
                    = (current, repetition);
            }
        }
    }

    /// <summary>
    /// All dependencies are required; any null throws ArgumentNullException.
    /// </summary>
    public DialogManager(
        DialogCollection dialogs,
        StringTable strings,
        BitmapFont wrapping,
        GameWorld world,
        ScriptStage stage,
        Func<bool> inCutscene)
    {
        ArgumentNullException.ThrowIfNull(dialogs);
        ArgumentNullException.ThrowIfNull(strings);
        ArgumentNullException.ThrowIfNull(wrapping);
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(stage);
        ArgumentNullException.ThrowIfNull(inCutscene);

        this.dialogs = dialogs;
        this.strings = strings;
        this.wrapping = wrapping;
        this.world = world;
        this.stage = stage;
        this.inCutscene = inCutscene;
    }

    public IReadOnlyList<SpeechBox> Boxes => boxes;

    public SpeechBox CutsceneBox { get; } = new();

    public bool ShowsCutsceneBox { get; private set; }

    public bool MessageBoxActive => false;

    public bool IsAwaitingInput => holdoff > 0f;

    public bool IsDialogActive => slots.Any(s => s is not null);

    public bool IsFrozen { get; private set; }

    public bool IsActive(int dialog) => slots.Any(s => s is not null && s.Dialog.Definition.Key == dialog);

    /// <summary>
    /// Example: with IsFinished set and Interacted 2, interactions 0 and 1 count as done, but index
    /// 2 does not.
    /// </summary>
    public bool IsDone(int dialog, int interactIndex)
        => runs.TryGetValue(dialog, out var run)
        && run.IsFinished
        && run.Interacted > interactIndex;

    public bool CanAdvance(Player player) => slots.Any(s => s is not null && s.Interactor == player);

    public bool Holds(Player player) => CanAdvance(player);

    /// <summary>
    /// Returns null when the collection has no definition for the key; otherwise the same run on
    /// every call.
    /// </summary>
    public DialogRun? Run(int dialog)
    {
        if (!runs.TryGetValue(dialog, out var run) && dialogs.TryGet(dialog, out var definition))
        {
            runs[dialog] = run = new DialogRun(definition);
        }
        return run;
    }

    /// <summary>
    /// Pop may move the run's Next forward, so a call that finds the dialog already active leaves
    /// its progress untouched.
    /// </summary>
    public void Start(int dialog, DialogAnchor where, Player? interactor = null)
    {
        // Already showing (a line looping, or a concurrent interaction): let it be.
        if (!IsActive(dialog) && Run(dialog)?.Pop() is { } interact)
        {
            // A cutscene box always wins: if one is on screen, its slot yields.
            if (inCutscene() && ShowsCutsceneBox && cutsceneSlot >= 0 && slots[cutsceneSlot] is { } current)
            {
                // The displaced cutscene interaction has its cues stopped and is completed, which
                // marks its dialog finished and frees its slot.
                End(current, CutsceneBox);
                Complete(cutsceneSlot, current);
            }

            // World boxes have a fixed cap of eight, so reuse hidden ones first,
            // then recycle the first occupied slot.
            int free = Enumerable.Range(0, Slots)
                .FirstOrDefault(i => slots[i] is null && !boxes[i].IsVisible, -1);
            if (free < 0)
            {
                // FindIndex gives -1 when every slot is empty but all boxes are still visible; Max
                // then picks slot 0, where Drop returns early.
                int oldest = Math.Max(0, Array.FindIndex(slots, s => s is not null));
                // The recycled interaction is dropped without marking its dialog finished.
                Drop(oldest, false);
                boxes[oldest].Snap();
                free = oldest;
            }
            // The slot is filled before cutsceneSlot and Begin run, so BoxOf(free) already
            // resolves to the right box.
            slots[free] = interact;

            Face(interact, where, interactor);
            if (inCutscene())
            {
                // From now on BoxOf routes this slot to CutsceneBox, and Update steps it
                // separately.
                cutsceneSlot = free;
                ShowsCutsceneBox = true;
            }
            else
            {
                ShowsCutsceneBox = false;
            }

            Begin(interact, BoxOf(free), where, interactor);
            // The holdoff restarts, so the key press that opened the dialog cannot also advance
            // it.
            holdoff = Holdoff;
            // Unlock lifts the freeze only when the last locking interaction in any slot leaves.
            if (interact.Definition.Lock)
            {
                IsFrozen = true;
                stage.LimitInput(this);
            }
        }
    }

    /// <summary>
    /// Ignored during a cutscene or the holdoff. A press first completes a box's animation and only
    /// steps to a new line on a later press. Holdoff is checked once per call, so a completion in
    /// one slot does not stop other slots of the same player from stepping.
    /// </summary>
    public void Advance(Player player)
    {
        ArgumentNullException.ThrowIfNull(player);
        if (inCutscene() || holdoff > 0f)
        {
            return;
        }
        for (int i = 0; i < Slots; i++)
        {
            if (slots[i] is not { } interact || interact.Interactor != player)
            {
                continue;
            }

            var box = BoxOf(i);
            if (box.IsAnimating)
            {
                box.Finish();
            }
            else if (Step(interact, box))
            {
                Complete(i, interact);
                holdoff = Holdoff;
            }
        }
    }

    /// <summary>
    /// Stops every cue at once, empties all slots without marking dialogs finished, hides every
    /// box, clears cutscene state and always lifts the input freeze; run progress is kept.
    /// </summary>
    public void EndAll()
    {
        for (int i = 0; i < Slots; i++)
        {
            if (slots[i] is { } interact)
            {
                End(interact, BoxOf(i));
                slots[i] = null;
            }

            boxes[i].Snap();
            boxes[i].Hide();
        }

        CutsceneBox.Hide();
        CutsceneBox.Snap();
        ShowsCutsceneBox = false;
        cutsceneSlot = -1;
        IsFrozen = false;
        stage.UnlimitInput(this);
    }

    /// <summary>
    /// Drops every slot showing the dialog; passing finished marks the run finished but never
    /// clears the flag.
    /// </summary>
    public void End(int dialog, bool finished = false)
    {
        for (int i = 0; i < Slots; i++)
        {
            if (slots[i]?.Dialog.Definition.Key == dialog)
            {
                Drop(i, finished);
            }
        }
    }

    public void Update(float dt)
    {
        // Clamped at zero so IsAwaitingInput turns false once time passes.
        holdoff = MathF.Max(0f, holdoff - dt);

        for (int i = 0; i < Slots; i++)
        {
            // The cutscene slot's box is skipped here and updated after the loop.
            bool cutscene = i == cutsceneSlot && ShowsCutsceneBox;
            var box = BoxOf(i);

            // Advance first so an expired box can step onto its next line
            // before the owner check below reads the interaction.
            if (!cutscene && box.Update(dt) && slots[i] is { } interact && Step(interact, box))
            {
                Complete(i, interact);
            }

            // A dead or removed owner takes its box with it.
            if (box.IsVisible
                && slots[i] is { } running
                && box.Anchor.Owner is { } owner
                && (owner.IsDead || owner.Manager is null))
            {
                // The dialog counts as finished only when the owner is a Character whose own
                // Dialog key is this dialog, e.g. a dead speaker of its own conversation.
                Drop(i, owner is Character { Dialog: var key } && key == running.Dialog.Definition.Key);
            }
        }

        // When CutsceneBox expires and Step reports nothing left, the cutscene interaction
        // completes and the cutscene state resets.
        if (ShowsCutsceneBox && CutsceneBox.Update(dt) && cutsceneSlot >= 0
            && slots[cutsceneSlot] is { } next && Step(next, CutsceneBox))
        {
            Complete(cutsceneSlot, next);
            ShowsCutsceneBox = false;
            cutsceneSlot = -1;
        }
    }

    /// <summary>
    /// Unlike Complete, this stops cues, hides the box and leaves IsFinished as it was unless
    /// finished is set.
    /// </summary>
    private void Drop(int slot, bool finished)
    {
        if (slots[slot] is not { } interact)
        {
            return;
        }

        var box = BoxOf(slot);
        End(interact, box);
        box.Hide();
        slots[slot] = null;

        interact.Dialog.IsFinished |= finished;
        Unlock(interact);
        // Dropping the cutscene slot also releases the cutscene box routing.
        if (slot == cutsceneSlot)
        {
            ShowsCutsceneBox = false;
            cutsceneSlot = -1;
        }
    }

    public void Talk(Character speaker, Player player)
    {
        ArgumentNullException.ThrowIfNull(speaker);
        ArgumentNullException.ThrowIfNull(player);
        // Talking does nothing during the holdoff, to a dead speaker, or to a character whose
        // Dialog key is 0.
        if (IsAwaitingInput || speaker is null || speaker.IsDead || speaker.Dialog == 0)
        {
            return;
        }

        Start(speaker.Dialog, new DialogAnchor(speaker), player);
    }

    /// <summary>
    /// Turns the owner toward the interactor's avatar only if the current message (index clamped to
    /// the last message) has Facing set.
    /// </summary>
    private static void Face(InteractRun interact, DialogAnchor where, Player? interactor)
    {
        if (interactor?.Avatar is not { } avatar
            || where.Owner is not Character owner || owner.IsDead
            || interact.Definition.Messages.Count == 0
            || !interact.Definition.Messages[Math.Min(interact.Current, interact.Definition.Messages.Count - 1)].Facing)
        {
            return;
        }

        var toward = avatar.Position - owner.Position;
        // With the height difference zeroed, only the owner's heading changes.
        toward.Y = 0;
        // A near-zero offset is skipped, because normalizing it would give NaN components.
        if (toward.LengthSquared() > 1e-6f)
        {
            owner.Body.WantedDirection = System.Numerics.Vector3.Normalize(toward);
        }
    }

    private SpeechBox BoxOf(int slot)
    {
        return slot == cutsceneSlot && ShowsCutsceneBox ? CutsceneBox : boxes[slot];
    }

    /// <summary>
    /// Leaves the box and any cue as they are; the caller or Step handles those.
    /// </summary>
    private void Complete(int slot, InteractRun interact)
    {
        interact.Dialog.IsFinished = true;
        Unlock(interact);
        slots[slot] = null;
    }

    private void Unlock(InteractRun interact)
    {
        // Called while the interaction may still occupy its slot, so ReferenceEquals excludes it
        // from the search for other locking interactions.
        if (interact.Definition.Lock && !slots.Any(s => s is not null && !ReferenceEquals(s, interact) && s.Definition.Lock))
        {
            IsFrozen = false;
            stage.UnlimitInput(this);
        }
    }

    private void Begin(InteractRun interact, SpeechBox box, DialogAnchor where, Player? interactor)
    {
        interact.Anchor = where;
        // An interactor set earlier is kept; a new one is only taken when none is set.
        if (interact.Interactor is null && interactor is not null)
        {
            interact.Interactor = interactor;
        }
        Step(interact, box);
    }

    /// <summary>Shows the next line, finishing the interaction and any completed rounds.</summary>
    /// <returns><c>true</c> when nothing is left to show.</returns>
    private bool Step(InteractRun interact, SpeechBox box)
    {
        var messages = interact.Definition.Messages;
        // This reads as (repeat limit reached) or (no messages), and either gives true at once. A
        // Count of 0 or less means no repeat limit.
        if (interact.Definition.Count > 0 && interact.RepeatCounter >= interact.Definition.Count || messages.Count == 0)
        {
            return true;
        }

        // ShowNext returns true when a message has run out, so the loop moves straight into the
        // next message. Example: with 3 messages, finishing message 2 makes Current 3, which bumps
        // RepeatCounter, rewinds Current to 0 and returns true.
        while (ShowNext(interact, interact.Current, box))
        {
            if (++interact.Current < messages.Count)
            {
                continue;
            }

            ++interact.RepeatCounter;
            interact.Current = 0;
            // The interactor is cleared at the end of each repeat, so Begin on the next repeat
            // accepts whoever starts it.
            interact.Interactor = null;
            return true;
        }
        return false;
    }

    /// <returns><c>false</c> once a line is on screen; <c>true</c> when the message is through or abandoned.</returns>
    private bool ShowNext(InteractRun interact, int message, SpeechBox box)
    {
        var definition = interact.Definition.Messages[message];
        var speaker = Speaker(interact, definition);
        // Only interactions anchored to an owner are abandoned when their speaker is missing or
        // dead; unanchored ones go on showing.
        if (interact.Anchor.Owner is not null && (speaker is null || speaker.IsDead))
        {
            // A vanished owner cannot keep speaking.
            interact.Lines[message] = 0;
            return true;
        }

        // Any sound still playing from this message's previous line is faded out before the next
        // line or the end.
        StopCue(interact, message);
        var lines = definition.Lines;
        if (interact.Lines[message] >= lines.Count)
        {
            // Rewind, so the message can speak again later.
            interact.Lines[message] = 0;
            box.Hide();
            if (interact.Definition.FocusOwner && speaker is not null)
            {
                // The camera is released only if it was focused, which needed FocusOwner and a
                // speaker.
                stage.Camera = stage.Camera.Release(FocusTime);
            }
            // A speaker left in a line's animation goes back to its special idle, or to "idle"
            // when it has none.
            if (lines.Count > 0 && lines[^1].Animation != Animation.NONE && speaker is Character character and not { IsDead: true })
            {
                character.GoToAnimation(character.SpecialIdleAnimation ?? "idle", AnimationBlend);
            }
            return true;
        }

        // The cursor moves past this line now, so the next call shows the following line or ends
        // the message.
        var line = lines[interact.Lines[message]++];
        if (speaker is Character c && !c.IsDead && line.Animation != Animation.NONE)
        {
            c.GoToAnimation(line.Animation.ToString(), AnimationBlend);
        }
        if (line.Sound is { Length: > 0 })
        {
            interact.Cues[message] = ++nextCue;
            // Sound plays in 3D at the speaker's position when there is a speaker, and flat
            // otherwise.
            stage.Request(new PlaySoundRequest(-nextCue, line.Bank, line.Sound, Volume: null, At: speaker?.Position, Radius: 0, Apply3D: speaker is not null));
        }
        if (interact.Definition.FocusOwner && speaker is { } focus)
        {
            var eye = focus.Position;
            stage.Camera = stage.Camera.MoveTo(new(eye.X, eye.Y, eye.Z), FocusTime) with
            {
                TargetMagnification = FocusMagnification
            };
        }

        // A box without an owner follows the speaker, when there is one.
        var anchor = speaker is null || interact.Anchor.Owner is not null
            ? interact.Anchor
            : new DialogAnchor(speaker);
        // The name key is the owner's UniqueId unless that is 0. Otherwise it is the hashed
        // Character name, which is 0 with no name; a failed table lookup shows no name.
        int owner = anchor.Owner is { UniqueId: not 0 } marked ? marked.UniqueId : Name(definition);
        box.Fill(Text(definition, line), strings.TryGetRaw(owner, out string? text) ? text : null, MinSize(definition), definition.ForceOnScreen, anchor, line.Ttl);
        return false;
    }

    /// <summary>
    /// Returns null for screen-pinned interactions. It returns the anchor owner for a null or
    /// "owner" Character. Otherwise it looks the entity up by hashed name, and without an anchor
    /// owner it accepts only a Character.
    /// </summary>
    private Entity? Speaker(InteractRun interact, DialogMessage message)
    {
        // A message pinned to the screen has no speaker.
        if (interact.Anchor.OnScreen is not null)
        {
            return null;
        }
        if (message.Character is null or "owner")
        {
            // A null Character and "owner" both mean the anchor's owner.
            return interact.Anchor.Owner;
        }

        var found = world.Entities.FindByUniqueId(Name(message));
        return interact.Anchor.Owner is not null || found is Character ? found : null;
    }

    /// <summary>
    /// A message without a Character gives 0.
    /// </summary>
    private static int Name(DialogMessage message)
    {
        return message.Character is { } name ? LegacyStringHash.Lower(name) : 0;
    }

    private void StopCue(InteractRun interact, int message)
    {
        // The line changed before its sound ended; its own cue goes with it.
        if (interact.Cues[message] is not 0)
        {
            stage.Request(new StopSoundRequest(-interact.Cues[message], Instant: false));
            interact.Cues[message] = 0;
        }
    }

    /// <summary>
    /// Unlike StopCue, this stops every cue instantly and clears the interactor; the box is left
    /// for the caller.
    /// </summary>
    private void End(InteractRun interact, SpeechBox box)
    {
        // Every cue the interaction left behind stops at once.
        for (int i = 0; i < interact.Cues.Length; i++)
        {
            if (interact.Cues[i] is not 0)
            {
                stage.Request(new StopSoundRequest(-interact.Cues[i], Instant: true));
                interact.Cues[i] = 0;
            }
        }
        interact.Interactor = null;
    }

    /// <summary>The wrapped body of one line, cached per message and line.</summary>
    public string Text(DialogMessage message, DialogLine line)
    {
        if (!texts.TryGetValue((message, line), out var text))
        {
            texts[(message, line)] = text = wrapping.Wrap(DialogText.Resolve(line, strings), message.Width);
        }
        return text;
    }

    private readonly Dictionary<(DialogMessage, DialogLine), string> texts = new();

    /// <summary>A message's minimum box size: fits every line, so it never resizes mid-message.</summary>
    public (int Width, int Height) MinSize(DialogMessage message)
    {
        if (!minSizes.TryGetValue(message, out var size))
        {
            minSizes[message] = size = message.Lines
                .Select(l => wrapping.Measure(Text(message, l)))
                .Aggregate((Width: 0, Height: 0), (most, s) => (Math.Max(most.Width, s.Item1), Math.Max(most.Height, s.Item2)));
        }
        return size;
    }

    private readonly Dictionary<DialogMessage, (int Width, int Height)> minSizes = new();

    /// <summary>Adds a picture of every visible box.</summary>
    public void Write(GuiPictures into)
    {
        ArgumentNullException.ThrowIfNull(into);
        for (int i = 0; i < Slots; i++)
        {
            if ((i != cutsceneSlot || !ShowsCutsceneBox) && boxes[i].IsVisible)
            {
                into.Boxes.Add(Picture(boxes[i], false));
            }
        }
        if (ShowsCutsceneBox && CutsceneBox.IsVisible)
        {
            into.Boxes.Add(Picture(CutsceneBox, true));
        }
    }

    /// <summary>
    /// A Character's box sits above its position by half its template length plus its radius
    /// (length 2 and radius 0.5 give 1.5). Any other owner uses its position. With no owner the box
    /// uses At, or the origin, unless it is pinned on screen.
    /// </summary>
    public static SpeechBoxPicture Picture(SpeechBox box, bool cutscene)
    {
        ArgumentNullException.ThrowIfNull(box);
        var owner = box.Anchor.Owner;

        System.Numerics.Vector3? at = owner switch
        {
            Character character => character.Position + System.Numerics.Vector3.UnitY * (character.Template.Length / 2 + character.Template.Radius),
            not null => owner.Position,
            null => box.Anchor.OnScreen is null ? box.Anchor.At ?? System.Numerics.Vector3.Zero : null,
        };
        return new SpeechBoxPicture(
            box.Text.Text,
            box.Text.Visible,
            box.Name,
            box.Scale,
            at is { } position ? new(position.X, position.Y, position.Z) : null,
            box.Anchor.OnScreen is { } screen ? new(screen.X, screen.Y) : null,
            new(box.MinSize.Width, box.MinSize.Height),
            box.ForceOnScreen,
            cutscene);
    }
}

/// <summary>
/// Each interaction's progress lives in its InteractRun, which Pop reads and rewinds.
/// </summary>
public sealed class DialogRun
{
    public DialogRun(DialogDefinition definition)
    {
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
        // Interactions are built in definition order, each holding a reference back to this run.
        Interacts = new JsonList<InteractRun>(definition.Interacts.Select(i => new InteractRun(this, i)).ToList());
    }

    public DialogDefinition Definition { get; }

    public IReadOnlyList<InteractRun> Interacts { get; }

    /// <summary>Index of the next interaction to pop.</summary>
    public int Next { get; internal set; }

    /// <summary>Interactions whose repeat counter is finished.</summary>
    public int Interacted { get; internal set; }

    /// <summary>Whether the dialog has been finished.</summary>
    public bool IsFinished { get; internal set; }

    /// <summary>The next interaction; moves past it on its final repetition.</summary>
    public InteractRun? Pop()
    {
        if (Next >= Interacts.Count)
        {
            return null;
        }

        var interact = Interacts[Next];
        if (interact.Definition.Count > 0
            && interact.Definition.Count - interact.RepeatCounter <= 1)
        {
            ++Next;
            // Capped so Interacted never exceeds the number of interactions.
            Interacted = Math.Min(Interacted + 1, Interacts.Count);
        }

        // Past the last interaction, the dialog rewinds to "repeatFrom"
        // (counted in interactions) when the map sets one.
        if (Next >= Interacts.Count && Definition.RepeatFrom >= 0)
        {
            // RepeatFrom is clamped to the interaction count. Every interaction is reset,
            // including the one about to be returned.
            Next = Math.Min(Definition.RepeatFrom, Interacts.Count);
            foreach (var interacts in Interacts)
            {
                interacts.Reset();
            }
        }
        return interact;
    }

    /// <summary><c>null</c> once every interaction is through.</summary>
    public InteractRun? Peek => Next < Interacts.Count ? Interacts[Next] : null;
}

public sealed class InteractRun(DialogRun dialog, DialogInteract definition)
{
    public DialogRun Dialog { get; } = dialog;

    public DialogInteract Definition { get; } = definition;

    /// <summary>Next message within the current repeat.</summary>
    public int Current { get; internal set; }

    /// <summary>Completed repeats.</summary>
    public int RepeatCounter { get; internal set; }

    public Player? Interactor { get; internal set; }

    public DialogAnchor Anchor { get; internal set; }

    /// <summary>
    /// Line cursor per message; ShowNext rewinds it to 0 when the message ends or is abandoned.
    /// </summary>
    internal int[] Lines { get; } = new int[definition.Messages.Count];

    /// <summary>
    /// Active cue id per message, 0 when none; Reset leaves these as they are.
    /// </summary>
    internal int[] Cues { get; } = new int[definition.Messages.Count];

    /// <summary>
    /// Clears progress and line cursors only; Interactor, Anchor and Cues are kept.
    /// </summary>
    internal void Reset()
    {
        Current = 0;
        RepeatCounter = 0;
        Array.Clear(Lines);
    }
}
