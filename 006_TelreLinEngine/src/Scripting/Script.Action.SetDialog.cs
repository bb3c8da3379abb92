using TelreLin.Gameplay.Characters;

namespace TelreLin.Engine.Scripting
{
    /// <summary>
    /// Sets an NPC's dialog tree.
    /// <c>new dialog="ConstantinosDialog2" id="ConstantinosNPC"</c>.
    /// The dialog is stored as a hash of its name, not as the name string.
    /// </summary>
    public sealed class SetDialogAction : ScriptAction
    {
        public string Dialog { get; set; } = "";
        public string Id     { get; set; } = ""; // NPC's unique id

        /// <summary>
        /// Replay reruns the same lookup and assignment.
        /// </summary>
        public override void Replay() => Execute();

        protected override void Execute()
        {
            Character? npc = Scene.World.Entities.FindByUniqueId(Hash(Id)) as Character;
            // A missing or non-character entity is skipped silently; an empty Dialog clears the
            // tree by storing 0.
            if (npc != null)
                npc.Dialog = Dialog.Length > 0 ? Hash(Dialog) : 0;
        }
    }
}
