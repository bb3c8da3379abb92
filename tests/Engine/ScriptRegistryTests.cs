/*
 * Name lookup in ScriptRegistry while a scene is read: unknown condition and action names are
 * recorded rather than rejected, and an attribute value that fails to parse aborts the read with
 * an error that points at the node.
 */
using System.IO;
using TelreLin.Engine.Scripting;
using Xunit;

namespace TelreLin.Tests.Engine;

public class ScriptRegistryTests
{
    [Fact]
    public void UnknownNamesAreReportedWithTheirKindAndNeverHold()
    {
        // A registry of its own is passed to Run, so its Unknown list holds only this scene's
        // names.
        var registry = ScriptRegistry.Engine();
        ScriptScene scene = ScriptTestLevel.Run("""
            <Scene>
              <Model>levels/test/model</Model>
              <Trigger id="odd">
                <If><WibbleWobble/></If>
                <Then><FrobNicate/><counter name="ran" action="inc" value="1"/></Then>
              </Trigger>
            </Scene>
            """, registry);

        // Each entry is the node's kind and its lowercased name, recorded at read time before any
        // update. The known counter action beside FrobNicate is not listed.
        Assert.Equal(new[] { "if:wibblewobble", "then:frobnicate" }, registry.Unknown);
        scene.Update(0.1f);
        // An unknown condition never holds, so the trigger does not fire.
        Assert.Equal(0, ScriptTestLevel.Counter(scene.Level, "ran"));
    }

    [Fact]
    public void AttributeThatDoesNotParseNamesItsNode()
    {
        var error = Assert.Throws<InvalidDataException>(() => ScriptTestLevel.Run("""
            <Scene>
              <Model>levels/test/model</Model>
              <Trigger id="bad">
                <Then><counter name="x" action="inc" value="lots"/></Then>
              </Trigger>
            </Scene>
            """));
        // The message quotes the element with the offending attribute and its value, so a broken
        // level names the exact node.
        Assert.Contains("<counter value=\"lots\">", error.Message);
    }
}
