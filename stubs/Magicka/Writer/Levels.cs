// The stand-in Magicka install's writer (see Program.cs): the two chapters' levels, scenes, scripts,
// dialogs and map cutscenes.
using TelreLin.Tests.Content;

namespace TelreLin.StandIn;

/// <summary>
/// Writes the levels, their scenes, models, scripts, dialogs and map cutscenes: the campaign's first
/// two chapters, each one scene on a square floor, and the English words they show.
/// </summary>
internal static class Levels
{
    /// <summary>A place a script names: a trigger area's corner and side lengths, on the floor.</summary>
    private sealed record Area(string Name, float X, float Z, float Width, float Depth);

    public static void Write(Install install)
    {
        // The first chapter: the wizard starts at the hall's south end; walking in spawns a goblin
        // at its north end, and the level is won when the goblin dies or the wizard reaches the gate.
        install.Write("Levels/Wizard_Castle.lvl", Level("Wizard_Castle", "castle_hall"));
        install.Write("Levels/Scenes/castle_hall.xml", """
            <Scene>
              <Model>../../Models/Levels/castle_hall</Model>
              <SkyMap color="0.6,0.7,1">../../Models/Levels/castle_sky</SkyMap>
              <Trigger id="welcome">
                <Then>
                  <startDialog dialog="fairy_welcome" position="player1"/>
                  <triggerCheckpoint/>
                </Then>
              </Trigger>
              <Trigger id="ambush">
                <If><present area="hall" type="wizard" nr="0" compareMethod="greater"/></If>
                <Then><spawn type="goblin" area="goblin_spawn" id="goblin" onDeath="goblin_slain" delay="2"/></Then>
              </Trigger>
              <Trigger id="goblin_slain" autorun="false">
                <Then>
                  <startDialog dialog="fairy_victory" position="player1"/>
                  <endGame condition="win" delay="3"/>
                </Then>
              </Trigger>
              <Trigger id="gate_reached">
                <If><present area="gate" type="wizard" nr="0" compareMethod="greater"/></If>
                <Then><endGame condition="win"/></Then>
              </Trigger>
            </Scene>
            """);
        install.Write("Models/Levels/castle_hall.xnb", Model(20, [0.55f, 0.5f, 0.5f], "castle_floor",
            [new("hall", -20, -20, 40, 40), new("gate", -4, -20, 8, 4)],
            [("start0", 0, 14), ("goblin_spawn", 0, -10)]));
        install.Write("Models/Levels/castle_floor.xnb", Install.Texture());
        install.Write("Models/Levels/castle_sky.xnb", Install.Texture());

        // The second chapter, which a won first chapter saves the slot at and opens with its map.
        install.Write("Levels/Mountaindale.lvl", Level("Mountaindale", "mountain_pass"));
        install.Write("Levels/Scenes/mountain_pass.xml", """
            <Scene>
              <Model>../../Models/Levels/mountain_pass</Model>
              <SkyMap color="0.8,0.85,1">../../Models/Levels/mountain_sky</SkyMap>
              <Trigger id="welcome">
                <Then>
                  <startDialog dialog="fairy_mountain" position="player1"/>
                  <triggerCheckpoint/>
                </Then>
              </Trigger>
            </Scene>
            """);
        install.Write("Models/Levels/mountain_pass.xnb", Model(30, [0.45f, 0.5f, 0.4f], "mountain_floor", [],
            [("start0", 0, 20)]));
        install.Write("Models/Levels/mountain_floor.xnb", Install.Texture());
        install.Write("Models/Levels/mountain_sky.xnb", Install.Texture());
        install.Write("Levels/Cutscenes.xml", """
            <Cutscenes>
              <Cutscene level="1" subtitles="#cutscene_ch2" duration="6">
                <CameraEvent time="0" position="900,1100" zoom="0.5"/>
                <CameraEvent time="5" position="1200,700" zoom="1"/>
              </Cutscene>
            </Cutscenes>
            """);

        // The fairy's words, shared by every level; each line passes on its own after a while.
        install.Write("Levels/Dialog_Fairy.xml", """
            <Dialogs>
              <Dialog id="fairy_welcome">
                <Interact><message><line ttl="4">#fairy_welcome_1</line><line ttl="4">#fairy_welcome_2</line></message></Interact>
              </Dialog>
              <Dialog id="fairy_victory">
                <Interact><message><line ttl="3">#fairy_victory</line></message></Interact>
              </Dialog>
              <Dialog id="fairy_mountain">
                <Interact><message><line ttl="4">#fairy_mountain</line></message></Interact>
              </Dialog>
            </Dialogs>
            """);
        install.Write("Languages/eng/levels.loctable.xml", Strings(
            ("#chapter_01", "Chapter One"), ("#chaptertitle_01", "The Wizard's Castle"),
            ("#chapter_02", "Chapter Two"), ("#chaptertitle_02", "The Mountain Pass"),
            ("#level_wizard_castle", "A hall of grey stone."), ("#loading_wizard_castle", "The castle wakes."),
            ("#level_mountaindale", "A pass between two hills."), ("#loading_mountaindale", "The road climbs."),
            ("#cutscene_ch2", "North of the castle the road climbs into the hills."),
            ("#fairy_welcome_1", "Hello, wizard. Something stirs in the hall."),
            ("#fairy_welcome_2", "Beat it, or run for the gate!"),
            ("#fairy_victory", "Well done. On to the hills!"),
            ("#fairy_mountain", "Cold up here. Keep going.")));
    }

    /// <summary>A level of one scene, whose players start at its "start" locators.</summary>
    private static string Level(string name, string scene) => $"""
        <Level>
          <Name>{name}</Name>
          <Description>#level_{name.ToLowerInvariant()}</Description>
          <Loading>#loading_{name.ToLowerInvariant()}</Loading>
          <Start scene="{scene}" area="start"/>
          <Scenes><Scene>Scenes/{scene}.xml</Scene></Scenes>
        </Level>
        """;

    /// <summary>A string table of one worksheet, a row a key.</summary>
    private static string Strings(params (string Key, string Text)[] rows) =>
        "<Workbook><Worksheet><Table>\n" +
        string.Concat(rows.Select(r => $"<Row><Cell>{r.Key}</Cell><Cell>{r.Text}</Cell></Row>\n")) +
        "</Table></Worksheet></Workbook>\n";

    /// <summary>
    /// A level model: a square floor of side <paramref name="half"/> * 2 at height 0, drawn by one
    /// BiTree root with a deferred material of <paramref name="color"/> over <paramref name="texture"/>
    /// (beside the model), with the same floor to collide with and walk on, the script's trigger
    /// areas and its locators, each facing north (-Z).
    /// </summary>
    private static byte[] Model(float half, float[] color, string texture, Area[] areas,
        (string Name, float X, float Z)[] locators)
    {
        var xnb = new XnbWriter();
        int model = xnb.Reader("Magicka.ContentReaders.LevelModelReader, Magicka");
        int tree = xnb.Reader("PolygonHead.Pipeline.BiTreeModelReader, PolygonHead");
        int declaration = xnb.Reader("Microsoft.Xna.Framework.Content.VertexDeclarationReader");
        int vertices = xnb.Reader("Microsoft.Xna.Framework.Content.VertexBufferReader");
        int indices = xnb.Reader("Microsoft.Xna.Framework.Content.IndexBufferReader");
        int material = xnb.Reader("PolygonHead.Pipeline.RenderDeferredEffectReader, PolygonHead");
        int list = xnb.Reader("Microsoft.Xna.Framework.Content.ListReader`1[[Microsoft.Xna.Framework.Vector3, Microsoft.Xna.Framework]], Microsoft.Xna.Framework");
        float[] corners = [-half, 0, -half, half, 0, -half, half, 0, half, -half, 0, half];

        // The scene graph: one visible root of four vertices (position, normal, uv: 32 bytes) and
        // two triangles, its tree a single leaf bounding the floor.
        xnb.Id(model).Id(tree).UInt(1).Bytes([1, 0]).Bytes(Install.Floats(0, 0, 0)).Int(4).Int(32);
        xnb.Id(declaration).UInt(3);
        foreach (var (offset, format, usage) in new[] { (0, 2, 0), (12, 2, 3), (24, 1, 5) })
            xnb.Bytes(Install.Shorts(0, (ushort)offset)).Bytes([(byte)format, 0, (byte)usage, 0]);
        float[] uv = [0, 0, 1, 0, 1, 1, 0, 1];
        float[] vertexData = [.. Enumerable.Range(0, 4).SelectMany(i =>
            new[] { corners[i * 3], 0, corners[i * 3 + 2], 0, 1, 0, uv[i * 2], uv[i * 2 + 1] })];
        xnb.Id(vertices).UInt(4 * 32).Bytes(Install.Floats(vertexData));
        xnb.Id(indices).Bytes([1]).UInt(12).Bytes(Install.Shorts(0, 2, 1, 0, 3, 2));
        // Alpha, sharpness, no vertex colours or reflection; the bottom layer only.
        xnb.Id(material).Bytes(Install.Floats(1, 0)).Bytes([0, 0]).String("");
        xnb.Bytes([0, 0]).Bytes(Install.Floats([.. color, 0, 1, 0, 1, 0])).String(texture).String("").String("").Bytes([0]);
        xnb.Int(2).Int(0).Bytes(Install.Floats(-half, -1, -half, half, 1, half)).Bytes([0, 0]);

        // No animated parts, lights, effects, physics entities, liquids or force fields.
        xnb.UInt(0).UInt(0).UInt(0).UInt(0).UInt(0).UInt(0);
        // The floor in the first collision slot, the other nine empty, and no camera mesh.
        xnb.Bytes([1]).Id(list).UInt(4).Bytes(Install.Floats(corners)).UInt(2).Int(0).Int(2).Int(1).Int(0).Int(3).Int(2);
        xnb.Bytes(new byte[9]).Bytes([0]);
        xnb.UInt((uint)areas.Length);
        foreach (Area area in areas)
            xnb.String(area.Name).Bytes(Install.Floats(area.X, -1, area.Z, area.Width, 6, area.Depth, 0, 0, 0, 1));
        xnb.UInt((uint)locators.Length);
        foreach (var (name, x, z) in locators)
            xnb.String(name).Bytes(Install.Floats(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, x, 0, z, 1)).Bytes(Install.Floats(1));
        // The same floor to walk on: two triangles, each the other's neighbour.
        xnb.Bytes(Install.Shorts(4)).Bytes(Install.Floats(corners)).Bytes(Install.Shorts(2))
            .Bytes(Install.Shorts(0, 2, 1, 1, ushort.MaxValue, ushort.MaxValue)).Bytes(Install.Floats(1, 1, 1)).Bytes([0])
            .Bytes(Install.Shorts(0, 3, 2, ushort.MaxValue, ushort.MaxValue, 0)).Bytes(Install.Floats(1, 1, 1)).Bytes([0]);
        return xnb.Uncompressed();
    }
}
