using System;
using System.Collections.Generic;
using System.Linq;
using TelreLin.Content.Localization;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Spells;
using TelreLin.Engine.Hud;
using TelreLin.Engine.Input;
using TelreLin.Engine.Rendering;
using TelreLin.Engine.Screen;
using TelreLin.Engine.Scripting;
using Microsoft.Xna.Framework;

namespace TelreLin.Game.Play
{
    /// <summary>The HUD: the players' queue icons, the key hints, the bars, the numbers, the spell wheel and the title cards.</summary>
    public sealed partial class LevelPlay
    {
        /// <summary>
        /// One entry per player, made the first time it is asked for. Entries are never removed.
        /// </summary>
        readonly Dictionary<Player, (QueueIcons Icons, MagickHint Hint)> queues = new();
        readonly ElementKeys keys = new();
        readonly BossBar bossBar = new();
        readonly FloatingNumbers numbers = new();
        readonly SpellWheel wheel = new();
        bool padUsed;
        /// <summary>The title card shown and the seconds since it came; null while none is.</summary>
        (TitleRequest Card, float Time)? title;

        public bool ShowsDamageNumbers { get; set; } = true;
        public bool ShowsSpellWheel { get; set; } = true;

        /// <summary>How the health bars are shown.</summary>
        public HealthBarOption HealthBarOption { get; set; }

        /// <summary>The queue icons of one player, created the first time they are asked for.</summary>
        public QueueIcons QueueOf(Player player) => Queue(player).Icons;

        (QueueIcons Icons, MagickHint Hint) Queue(Player player)
        {
            if (!queues.TryGetValue(player, out var queue)) queues[player] = queue = (new QueueIcons(), new MagickHint());
            return queue;
        }

        /// <summary>Applies a conjuring cue to its player's queue icons and flashes the element's key.</summary>
        void OnHudCue(Entity source, AnimationCue cue)
        {
            // Only conjure cues from player characters change the icons.
            if (cue is not ConjureCue conjure || source is not Character { IsPlayer: true, Player: { } player }) return;
            Queue(player).Icons.ApplyAll(conjure.Changes);
            // The key flash is only for the local player.
            if (player == Player) keys.Press(conjure.Element);
        }

        /// <param name="pad">Whether the gamepad is the device in use.</param>
        void StepHud(float dt, bool pad)
        {
            padUsed = pad;
            // The card is dropped once it has faded out.
            if (title is (var card, var time))
                title = time + dt < card.FadeIn + card.DisplayTime + card.FadeOut ? (card, time + dt) : null;
            keys.Update(dt, Level.Game.Tutorial.DisabledElements);
            bossBar.Update(dt, Level.Game.BossFight.IsRunning, Level.Game.BossFight.NormalizedHealth);
            if (ShowsDamageNumbers)
                numbers.Update(dt, World.Entities.Entities.OfType<Character>(), IsInCutscene);
            else numbers.Clear();
            // The wheel follows the pad only outside cutscenes and while the avatar lives.
            // Otherwise it gets no direction.
            wheel.Update(dt, pad && !IsInCutscene && Player.Avatar is { IsDead: false } ? Pad.Shown : ControllerDirection.None,
                pad && Pad.WantsWheel && !IsInCutscene);
            foreach (Player player in Session.Players)
            {
                if (player.Avatar is not { } avatar) continue;
                var (icons, hint) = Queue(player);
                // A dead avatar shows an empty queue.
                Resync(icons, avatar.IsDead ? ElementQueue.Empty : avatar.SpellQueue);
                // Icons and hints stand still during cutscenes.
                if (!IsInCutscene) icons.Update(dt);
                if (!IsInCutscene && !avatar.IsDead) hint.Update(dt, player.SelectedMagick);
            }
        }
        
        /// <summary>Replays the queue when the icons disagree with it.</summary>
        static void Resync(QueueIcons icons, ElementQueue actual)
        {
            // Icons that agree with the queue are left untouched. Only a mismatch rebuilds them
            // from scratch.
            if (Matches(icons, actual)) return;
            icons.ClearAll();
            foreach (Spell spell in actual.Entries) icons.Apply(new QueueAdded(spell.Element));
        }

        static bool Matches(QueueIcons icons, ElementQueue actual)
        {
            // Both the icon count and Staying must equal the queue's length before the elements
            // are compared.
            if (icons.Elements.Count != actual.Count || icons.Staying != actual.Count) return false;
            for (int i = 0; i < actual.Count; i++) if (icons.Elements[i] != actual.Entries[i].Element) return false;
            return true;
        }

        /// <summary>Writes the health bars, the top bar, the numbers, the spell wheel, the key hints and the queue icons above the avatars.</summary>
        public void WriteHud(GuiPictures into)
        {
            ArgumentNullException.ThrowIfNull(into);
            // Health bars get the flag. The top bar, numbers and wheel are written regardless,
            // while keys and queues only appear with the UI enabled.
            bool showsHud = Level.Level.Stage.IsUiEnabled;
            HealthBars.Collect(World.Entities.Entities, HealthBarOption, showsHud, into.Bars);
            into.TopBar = TopBar();
            // A title card shows whether or not the UI does, as the top bar does.
            if (title is (var card, var time))
            {
                string Shown(string text) => text is null || card.Raw ? text : Strings?.Get(text) ?? text;
                into.Title = new TitlePicture(Shown(card.Title), Shown(card.SubTitle), TitleAlpha(card, time),
                    card.Alignment, card.Boss);
            }
            if (ShowsDamageNumbers) numbers.Write(into.Numbers);
            if (ShowsSpellWheel && padUsed && wheel.IsShown && Player.Avatar is { IsDead: false } wizard)
            {
                var slots = new List<WheelIcon>();
                wheel.Write(slots);
                into.Wheel = (ToXna(wizard.Position), slots);
            }
            if (!showsHud) return;
            keys.Write(Controls.Bindings, into.Keys);
            foreach (Player player in Session.Players)
            {
                // A player whose icons were never made is skipped.
                if (player.Avatar is not { } avatar || avatar.IsDead || !queues.TryGetValue(player, out var refs)) continue;
                // The anchor sits half the body length plus the radius below the position. For
                // example, Length 2 and Radius 0.5 put it 1.5 below.
                var anchor = avatar.Position - System.Numerics.Vector3.UnitY * (avatar.Template.Length / 2 + avatar.Template.Radius);
                var icons = new List<QueueIcon>();
                refs.Icons.Write(icons);
                string name = refs.Hint.Shown == MagickType.None ? null
                    : Strings?.Get(MagickHint.NameKey(refs.Hint.Shown));
                into.Queues.Add(new QueuePicture(new Vector3(anchor.X, anchor.Y, anchor.Z), icons,
                    refs.Hint.Recipe, refs.Icons.Staying, name, refs.Hint.Alpha));
            }
        }

        /// <summary>
        /// How much of a title card shows <paramref name="time"/> seconds after it came: rising over its fade
        /// in, whole while it stands, falling over its fade out.
        /// </summary>
        static float TitleAlpha(TitleRequest card, float time) => time < card.FadeIn ? time / card.FadeIn
            : Math.Clamp((card.FadeIn + card.DisplayTime + card.FadeOut - time) / card.FadeOut, 0, 1);

        /// <summary>Takes a title card to show, or a flash.</summary>
        /// <returns>Whether the request was one of these.</returns>
        bool TakeScreen(ScriptRequest request)
        {
            switch (request)
            {
                case TitleRequest card:
                    // A new card takes the place of the one showing.
                    title = (card, 0);
                    return true;
                case FlashRequest flash:
                    // A flash is the scripts' fade in from white: the screen is covered at once and
                    // clears over the flash's time. It takes the place of any transition running.
                    Transitions.End(TransitionKind.Alpha, System.Numerics.Vector3.One, flash.Duration);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The free-standing bar due this frame, or <see langword="null"/> while none is.</summary>
        /// <remarks>The boss's bar comes first; the scripts' bar is shown only while no boss's is.</remarks>
        TopBarPicture? TopBar()
        {
            if (bossBar.IsShown)
                return new TopBarPicture(Level.Game.BossFight.HealthBarWidth, bossBar.Shown, new Vector4(1, 0, 0, 1), bossBar.Alpha);
            // The scripts' bar shows only while active and with Sine graphics.
            if (Level.Game.HealthBar is not { IsActive: true } script || script.Graphics != GenericHealthBarGraphics.Sine)
                return null;
            // The red channel is at least 1. For example, Power 0.3 becomes 1.
            float power = MathF.Max(script.Look.Power, 1);
            return new TopBarPicture(BossFightWidth, script.Shown, new Vector4(power, 0, 0, 1),
                script.Look.Alpha > 0 ? script.Look.Alpha : 1);
        }

        /// <summary>
        /// Paired with DisposeHud, which removes the same handler.
        /// </summary>
        void SetUpHud() => World.Entities.Cue += OnHudCue;

        void DisposeHud() => World.Entities.Cue -= OnHudCue;
    }
}
