using Microsoft.Xna.Framework;
using TelreLin.Content.Particles;
using TelreLin.Engine.Particles;
using Xunit;

namespace TelreLin.Tests.Engine;

/// <summary>Emitters spawning into the pool as an effect's timeline runs, and the pool living them out.</summary>
public class ParticleEmitterTests
{
	/// <summary>An emitter standing at its effect's origin, with the given parameters held constant.</summary>
	static EmitterContent Emitter(EmitterKind kind, int count, params (EmitterParameter, float)[] values)
	{
		var parameters = new Dictionary<EmitterParameter, ParameterCurve>
		{
			[EmitterParameter.EmitterRotY] = ParameterCurve.Constant(0),
			[EmitterParameter.EmitterPositionX] = ParameterCurve.Constant(0),
			[EmitterParameter.EmitterPositionY] = ParameterCurve.Constant(0),
			[EmitterParameter.EmitterPositionZ] = ParameterCurve.Constant(0),
			[EmitterParameter.EmitterOffsetX] = ParameterCurve.Constant(0),
			[EmitterParameter.EmitterOffsetY] = ParameterCurve.Constant(0),
			[EmitterParameter.EmitterOffsetZ] = ParameterCurve.Constant(0),
		};
		foreach (var (parameter, value) in values)
		{
			parameters[parameter] = ParameterCurve.Constant(value);
		}

		return new EmitterContent(kind, EmitterFlags.None, 3, count, parameters);
	}

	static VisualEffectInstance Started(VisualEffectType type, float duration, EmitterContent emitter)
	{
		var effect = new VisualEffectInstance(new VisualEffectContent(type, duration, [emitter], EffectLightContent.Off), 7);
		effect.Start(Matrix.Identity);
		return effect;
	}

	[Fact]
	public void AContinuousEmitterSpawnsItsRateAndTheParticlesLiveOutTheirLifetime()
	{
		var pool = new ParticlePool(64);
		var effect = Started(VisualEffectType.Loop, 10, Emitter(EmitterKind.Continuous, 0,
			(EmitterParameter.ParticlePerSecond, 10),
			(EmitterParameter.MinLifetime, 2), (EmitterParameter.MaxLifetime, 2),
			(EmitterParameter.MinStartingSize, 2), (EmitterParameter.MaxStartingSize, 2),
			(EmitterParameter.MinEndingSize, 4), (EmitterParameter.MaxEndingSize, 4)));

		// Ten a second over four quarter steps: 2, 3, 2 and 3, the fractions carried over.
		var spawned = new List<int>();
		for (var i = 0; i < 4; i++)
		{
			effect.Update(0.25f, pool);
			spawned.Add(pool.LastActive + 1);
		}

		Assert.Equal([2, 5, 7, 10], spawned);
		Assert.All(pool.Instances[..10].ToArray(), p => Assert.Equal(3, p.Sprite));

		// Halfway through its life each particle is halfway from its starting size to its ending size.
		pool.Update(1);
		Assert.All(pool.Instances[..10].ToArray(), p =>
		{
			Assert.Equal(0.5f, p.NormalizedLifetime, 3);
			Assert.Equal(3, p.Radius, 3);
		});

		pool.Update(1.5f);
		Assert.Equal(-1, pool.LastActive);
	}

	[Fact]
	public void APulseEmitterBurstsEachTimeTheTimelineCrossesItsMomentAndAFullPoolDrops()
	{
		var pool = new ParticlePool(8);
		var effect = Started(VisualEffectType.Loop, 1, Emitter(EmitterKind.Pulse, 5,
			(EmitterParameter.PulseTime, 0.5f),
			(EmitterParameter.MinLifetime, 9), (EmitterParameter.MaxLifetime, 9)));

		// Reaching 0.5 exactly is not crossing it; the step that ends past it bursts.
		effect.Update(0.25f, pool);
		effect.Update(0.25f, pool);
		Assert.Equal(-1, pool.LastActive);
		effect.Update(0.25f, pool);
		Assert.Equal(4, pool.LastActive);
		effect.Update(0.25f, pool);
		Assert.Equal(4, pool.LastActive);

		// The loop wraps to 0 and crosses the moment again; only three of the five find a slot.
		for (var i = 0; i < 3; i++)
		{
			effect.Update(0.25f, pool);
		}

		Assert.Equal(7, pool.LastActive);
		Assert.True(effect.IsActive);
	}

	[Fact]
	public void APlainPulseBurstTakesTheAlphaRangeAndTheEmittersColorize()
	{
		var pool = new ParticlePool(8);
		var effect = Started(VisualEffectType.Loop, 1, Emitter(EmitterKind.Pulse, 2,
			(EmitterParameter.PulseTime, 0.5f),
			(EmitterParameter.MinLifetime, 9), (EmitterParameter.MaxLifetime, 9),
			(EmitterParameter.MinAlpha, 0.6f), (EmitterParameter.MaxAlpha, 0.6f)) with { Flags = EmitterFlags.Colorize });

		effect.Update(0.75f, pool);

		// Not HSV: the alpha comes from the plain range, and colorize holds as in the stream (5).
		Assert.Equal(1, pool.LastActive);
		Assert.All(pool.Instances[..2].ToArray(), p =>
		{
			Assert.Equal(0.6f, p.Color.W, 3);
			Assert.Equal(5, p.HsvColorize);
		});
	}
}
