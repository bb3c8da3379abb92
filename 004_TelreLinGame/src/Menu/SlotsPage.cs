using Microsoft.Xna.Framework;
using TelreLin.Engine.Rendering;

namespace TelreLin.Game.Menu
{
    /// <summary>
    /// The three campaign slots: three panels down the page, each with the chapter its save has reached, the
    /// time it has run, and a delete button, starting a new campaign where a slot was empty.
    /// </summary>
    public sealed class SlotsPage : MenuPage
    {
        /// <summary>The art of a slot panel.</summary>
        public static readonly Rectangle SlotArt = new(0, 0, 784, 240);

        /// <summary>The art of the delete button.</summary>
        public static readonly Rectangle DeleteArt = new(1536, 96, 64, 64);

        /// <summary>Where each panel is centred down the page.</summary>
        public static readonly int[] Centres = { 64 + 128, 320 + 128, 576 + 128 };

        /// <summary>The first item a slot panel occupies, after the three delete buttons.</summary>
        public const int FirstSlot = 3;

        /// <summary>The item the back arrow is.</summary>
        public const int BackItem = 6;

        public SlotsPage(TomeMenu menu) : base(menu)
        {
            // The delete buttons come first, as items 0 to 2, so an item index equals its slot.
            // Enter and Draw rely on this.
            for (int i = 0; i < 3; i++)
            {
                int at = i;
                // For slot 1, the button sits at (852, 492).
                Items.Add(new MenuItem(new Rectangle((int)DeleteAt(i).X, (int)DeleteAt(i).Y, DeleteArt.Width, DeleteArt.Height),
                    () => Delete(at)));
            }

            // The panels are items 3 to 5, so each panel's slot is its item minus FirstSlot.
            for (int i = 0; i < 3; i++)
            {
                int at = i;
                // Each panel spans 128 above its centre. Slot 0, centred at 192, covers 64 to 304.
                Items.Add(new MenuItem(new Rectangle(128, Centres[i] - 128, SlotArt.Width, SlotArt.Height), () => Open(at)));
            }

            // This is item 6, which is BackItem.
            Items.Add(new MenuItem(BackPlate, Back));
            Selected = FirstSlot;
        }

        /// <summary>Where a slot's delete button is drawn, at the panel's right.</summary>
        public static Vector2 DeleteAt(int slot) => new(852.0f, 236 + 256 * slot);

        /// <summary>Enables each delete button only where its slot holds a campaign.</summary>
        public override void Enter()
        {
            for (int i = 0; i < CampaignSaves.Slots; i++)
            {
                // Items[i] is slot i's delete button here.
                Items[i].Enabled = this.Menu.Host.Saves[i] is not null;
            }
        }

        protected override void Delete()
        {
            // Only a selected panel maps to a slot. The back arrow and the delete buttons fall
            // outside this range, and empty slots ask nothing.
            if (Selected is >= FirstSlot and < BackItem && this.Menu.Host.Saves[Selected - FirstSlot] is not null)
            {
                Delete(Selected - FirstSlot);
            }
        }

        private void Open(int slot)
        {
            // An empty slot is saved as a campaign at chapter 0 before the lobby opens, so the
            // lobby finds a save. Any checkpoint file left behind is cleared first.
            if (this.Menu.Host.Saves[slot] is null)
            {
                // A new campaign begins at the first chapter, without any checkpoint left behind.
                this.Menu.Host.Saves.SetCheckpoint(slot, null);
                this.Menu.Host.Saves.Set(slot, new CampaignSlot(0, 0));
            }

            this.Menu.Push(new LobbyPage(this.Menu, slot));
        }

        /// <summary>Asks for the deletion of a slot to be confirmed, and deletes it on yes.</summary>
        private void Delete(int slot)
        {
            // The preselected answer is index 1, the no.
            this.Menu.Ask(this.Menu.Text("#add_menu_rus_del"),
                new[] { this.Menu.Text("#add_menu_yes"), this.Menu.Text("#add_menu_no") }, 1, chosen =>
                {
                    if (chosen == 0)
                    {
                        this.Menu.Host.Saves.Set(slot, null);
                        // Enter runs again to disable the emptied slot's delete button. Selection
                        // then moves onto that slot's panel.
                        Enter();
                        Selected = FirstSlot + slot;
                    }
                }, BoxFont);
        }

        public override void Draw(MenuPicture picture)
        {
            for (int i = 0; i < 3; i++)
            {
                float left = BookWidth / 2.0f;
                float top = Centres[i];
                CampaignSlot? save = this.Menu.Host.Saves[i];
                int item = FirstSlot + i;
                // The selected panel is drawn ten per cent brighter.
                float brightness = item == Selected ? 1.1f : 1.0f;

                // An empty panel is drawn without colour (saturation 0).
                Art(picture, MenuAtlas.Menu, SlotArt, new Vector2(left - 384.0f, top - 128.0f),
                    new Vector4(brightness, brightness, brightness, 1.0f), save is null ? 0.0f : item == Selected ? 1.2f : 1.0f);

                if (save is null)
                {
                    Text(picture, ItemFont, this.Menu.Text("#add_menu_newcamp"), new Vector2(left - 288.0f, top - 52.0f), ColourOf(item));
                    // An empty slot draws no time and no delete button.
                    continue;
                }

                Text(picture, ItemFont, this.Menu.Text(Chapters.NameKey(save.Chapter)) + ":",
                    new Vector2(left - 288.0f, top - 52.0f), ColourOf(item));
                Text(picture, ItemFont, this.Menu.Text(Chapters.TitleKey(save.Chapter)), new Vector2(left - 224.0f, top - 12.0f), ColourOf(item));
                // The time the campaign has run, and its delete button, brighter while it is selected.
                Text(picture, BoxFont, Chapters.Time(save.Seconds), new Vector2(left - 32.0f, top + 40.0f), ColourOf(item));
                // Here i doubles as the delete button's item index.
                Art(picture, MenuAtlas.Menu, DeleteArt, DeleteAt(i), i == Selected ? new Vector4(1.3f, 1.3f, 1.3f, 1.0f) : Vector4.One);
            }

            BackArt(picture, BackItem);
        }
    }
}
