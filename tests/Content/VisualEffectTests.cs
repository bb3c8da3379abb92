/*
 * Writes effect files into a content folder and loads them through EffectLibrary, checking the
 * emitters, flags, light and curve values it builds, and the refusals that name the file.
 */
using TelreLin.Content.Particles;
using Xunit;

namespace TelreLin.Tests.Content;

public class VisualEffectTests
{
    /// <summary>
    /// Eleven angle parameters are each written as 90; RotationY reads back as pi over 2, so it is
    /// read in degrees.
    /// </summary>
    private static readonly string Angles = string.Concat(
        new[] { "RotationY", "HueMin", "HueMax", "RotationMin", "RotationMax", "RotationSpeedMin", "RotationSpeedMax",
            "SpreadConeAngle", "SpreadArcHorizontalAngle", "SpreadArcVerticalMin", "SpreadArcVerticalMax" }
        .Select(name => $"<{name} value=\"90\"/>"));

    /// <summary>
    /// A looping two-second effect at ten key frames a second, with a continuous emitter, a pulse
    /// emitter and a light.
    /// </summary>
    private static string Fire() => $"""
        <Effect type="Loop" duration="2" keyFramesPerSecond="10" version="2">
          <ContinuousEmitter>
            {Angles}
            <ColorR><Key time="0" value="0"/><Key time="10" value="1"/></ColorR>
            <BlendMode value="Alpha"/><HSV value="true"/>
          </ContinuousEmitter>
          <PulseEmitter><Particle value="3"/><NrOfParticles value="5"/><TriggerTime value="0.5"/></PulseEmitter>
          <Light><DiffuseR Value="0.75"/><Radius Value="4"/></Light>
        </Effect>
        """;

    [Fact]
    public void EffectsFolderLoadsIntoTheLibraryByName()
    {
        using var folder = new ContentFolder().Write("Effects/Spells/Fire.xml", Fire());

        EffectLibrary library = EffectLibrary.Load(folder.Files);

        // Effects are keyed by file name without folder or extension and looked up regardless of
        // case.
        Assert.True(library.TryGet("FIRE", out VisualEffectContent? fire));
        Assert.Equal((VisualEffectType.Loop, 2f, 0.75f, 4f), (fire!.Type, fire.Duration, fire.Light.Diffuse.X, fire.Light.Radius));
        EmitterContent flow = fire.Emitters[0], burst = fire.Emitters[1];
        Assert.Equal((EmitterKind.Continuous, EmitterFlags.AlphaBlended | EmitterFlags.Hsv), (flow.Kind, flow.Flags));
        Assert.Equal(MathF.PI / 2, flow.Evaluate(EmitterParameter.RotationY, 0), 5);
        // ColorR ramps from 0 at key 0 to 1 at key 10; at ten key frames a second, key 10 falls at
        // one second, so at 0.5 it reads 0.5.
        Assert.Equal(0.5f, flow.Evaluate(EmitterParameter.ColorR, 0.5f), 5);
        // A parameter the file leaves out is 1 for a continuous emitter and 0 for a pulse.
        Assert.Equal(1f, flow.Evaluate(EmitterParameter.Gravity, 0));
        Assert.Equal((EmitterKind.Pulse, (byte)3, 5, 0.5f, 0f),
            (burst.Kind, burst.Particle, burst.NrOfParticles, burst.Evaluate(EmitterParameter.TriggerTime, 0), burst.Evaluate(EmitterParameter.RotationY, 0)));
    }

    [Fact]
    public void EffectFilesWithAFaultAreRefusedNamingTheFile()
    {
        using var missing = new ContentFolder().Write("Effects/Fire.xml", Fire().Replace("<RotationY value=\"90\"/>", ""));
        // Fire.xml and Old/fire.xml differ only in folder and case, so they claim one name and the
        // library refuses the later file, citing the first.
        using var twice = new ContentFolder().Write("Effects/Fire.xml", Fire()).Write("Effects/Old/fire.xml", Fire());

        Assert.Equal("Effects/Fire.xml: continuous emitter without RotationY",
            Assert.Throws<InvalidDataException>(() => EffectLibrary.Load(missing.Files)).Message);
        Assert.Contains("already loaded from Effects/Fire.xml", Assert.Throws<InvalidDataException>(() => EffectLibrary.Load(twice.Files)).Message);
    }
}
