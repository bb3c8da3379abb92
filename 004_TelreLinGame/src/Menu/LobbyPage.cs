using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using TelreLin.Content.Levels;
using TelreLin.Engine.Rendering;
using TelreLin.Engine.Text;
using TelreLin.Gameplay;

namespace TelreLin.Game.Menu
{
    /// <summary>
    /// A slot's chapter and its start: the chapter's name and title, a preview of the map where the chapter's
    /// camera rests, and the button that begins the run. Clicking the chapter's name chooses another chapter
    /// out of those the slot has reached.
    /// </summary>
    public sealed class LobbyPage : MenuPage
    {
        /// <summary>The square the preview is drawn within.</summary>
        public static readonly Rectangle PreviewArea = new(288, 288, 448, 448);

        /// <summary>The save whose chapter is being shown.</summary>
        private readonly int slot;

        public LobbyPage(TomeMenu menu, int slot) : base(menu)
        {
            this.slot = slot;
            // Item 0 is the chapter header, 1 is start and 2 is back. Draw matches this with
            // ColourOf(0), ColourOf(1) and BackArt(2).
            Items.Add(new MenuItem(new Rectangle(64, 64, 896, 160), ChangeChapter));
            // Saved is read on click, so start takes whichever chapter was chosen after the page
            // opened.
            Items.Add(new MenuItem(new Rectangle(640, 860, 320, 72), () => CutscenePages.Begin(Menu, slot, Saved.Chapter, true)));
            Items.Add(new MenuItem(BackPlate, Back));
            // The start button is selected when the page opens.
            Selected = 1;
        }

        /// <summary>The slot's save, or a new campaign at the first chapter where there is none.</summary>
        private CampaignSlot Saved => this.Menu.Host.Saves[slot] ?? new CampaignSlot(0, 0);

        /// <summary>
        /// The chapter's preview as the page lays it down, or null where the chapter has none.
        /// </summary>
        /// <remarks>
        /// The preview is the square of the map the chapter's last camera key shows: as wide as
        /// <c>1024 / Zoom</c>, centred on the key's position and kept inside the 2048-pixel map.
        /// </remarks>
        public static MenuPainting? Preview(MapCutscene? cutscene)
        {
            // A preview needs at least one position key and one zoom key, and the last zoom must
            // be positive. The negated test also refuses NaN.
            if (cutscene is null or { Position.Count: 0 } or { Zoom.Count: 0 } || !(cutscene.Zoom[^1].Value > 0.0f))
            {
                return null;
            }

            System.Numerics.Vector2 key = cutscene.Position[^1].Value;
            // For example, zoom 2 gives a window of 512. A key at (1000, 300) gives a corner of
            // (744, 44) and an edge of 1536.
            float window = 1024.0f / cutscene.Zoom[^1].Value;
            // A window wider than the map gives an edge of 0, which pins the corner at the origin.
            float edge = Math.Max(0.0f, 2048.0f - window);
            System.Numerics.Vector2 corner = key - new System.Numerics.Vector2(window, window) / 2.0f;
            // The corner is rounded after clamping. A key at (100, 100) with window 512 starts at
            // (0, 0).
            var area = new Rectangle((int)MathF.Round(Math.Clamp(corner.X, 0.0f, edge)),
                (int)MathF.Round(Math.Clamp(corner.Y, 0.0f, edge)), (int)MathF.Round(window), (int)MathF.Round(window));
            // The map area is stretched to fill the 448-pixel preview square, whatever its size.
            var image = new MenuSprite(MenuAtlas.Map, area, new Vector2(PreviewArea.X, PreviewArea.Y),
                new Vector2(PreviewArea.Width, PreviewArea.Height), Vector4.One, 1.0f, false);

            return new MenuPainting(MenuAtlas.MapMask, PreviewArea, image);
        }

        /// <summary>
        /// Asks what chapter to go to, out of those the slot has reached. A slot holding no checkpoint is
        /// simply moved there; a slot holding one is asked first, since the checkpoint is dropped.
        /// </summary>
        private void ChangeChapter()
        {
            CampaignSlot saved = Saved;
            // The list holds chapters 0 through Reached, so a chosen index is the chapter number.
            List<string> chapters = Enumerable.Range(0, saved.Reached + 1)
                .Select(chapter => this.Menu.Text(Chapters.NameKey(chapter)) + ": " + this.Menu.Text(Chapters.TitleKey(chapter))).ToList();

            this.Menu.Ask("", chapters, saved.Chapter, chosen =>
            {
                // A null choice means the list was dismissed.
                if (chosen is not { } chapter || chapter == saved.Chapter)
                {
                    return;
                }

                if (!this.Menu.Host.Saves.HasCheckpoint(slot))
                {
                    // The with keeps Reached, Looped and Seconds. Picking a chapter already
                    // reached never raises Reached.
                    this.Menu.Host.Saves.Set(slot, saved with { Chapter = chapter });
                    return;
                }

                // The checkpoint belongs to the current chapter, so the player is asked before it
                // is dropped. The preselected answer is no.
                this.Menu.Ask(this.Menu.Text("#chapter_notification"),
                    new[] { this.Menu.Text("#add_menu_yes"), this.Menu.Text("#add_menu_no") }, 1, answered =>
                    {
                        if (answered == 0)
                        {
                            this.Menu.Host.Saves.SetCheckpoint(slot, null);
                            this.Menu.Host.Saves.Set(slot, saved with { Chapter = chapter });
                        }
                    }, BoxFont);
            }, BoxFont);
        }

        public override void Draw(MenuPicture picture)
        {
            // The save is read once per frame, so a chapter change shows on the next draw.
            CampaignSlot saved = Saved;

            Text(picture, TitleFont, this.Menu.Text(Chapters.NameKey(saved.Chapter)), new Vector2(BookWidth / 2.0f, 80.0f), ColourOf(0), TextAlignment.Centre);

            // The title is drawn at eighty per cent.
            Text(picture, TitleFont, this.Menu.Text(Chapters.TitleKey(saved.Chapter)), new Vector2(BookWidth / 2.0f, 150.0f), ColourOf(0), TextAlignment.Centre, 0.8f);

            // The label above the preview, in the ink at half alpha.
            Text(picture, BoxFont, this.Menu.Text("#tooltip_lobby_level"), new Vector2(BookWidth / 2.0f, 240.0f),
                MenuPage.Ink with { W = 0.5f }, TextAlignment.Centre);

            // The chapter's preview, where the chapter has one.
            MapCutscene? cutscene = this.Menu.Host.Cutscenes.GetValueOrDefault(saved.Chapter);
            // With no cutscene, or keys unusable for a preview, nothing is painted.
            if (Preview(cutscene) is { } painting)
            {
                picture.PagePaintings.Add(painting);
            }

            // Start is right-aligned at x 896.
            Text(picture, ItemFont, this.Menu.Text("#add_menu_start"), new Vector2(512.0f + 384.0f, 880.0f), ColourOf(1), TextAlignment.Right);

            BackArt(picture, 2);
        }
    }
}
