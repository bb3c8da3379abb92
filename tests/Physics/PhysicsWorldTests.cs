/*
 * Tests for PhysicsWorld: bodies falling onto static meshes, segment casts, a CharacterBody
 * standing and walking on a slope, contact listener responses, and liquid surfaces. Each test
 * builds its own world and floors, then steps it at 1/60 s. A CharacterBody passed to Run gets
 * BeforeStep before each world step and AfterStep after it.
 */
using System.Numerics;
using TelreLin.Physics;
using TelreLin.Physics.Characters;
using Xunit;

namespace TelreLin.Tests.Physics;

public class PhysicsWorldTests
{
	const float Dt = 1 / 60f;

	/// <summary>A square floor of two triangles at height <paramref name="y"/>, facing up, tilted by <paramref name="rise"/> along X.</summary>
	static StaticMesh Floor(PhysicsWorld world, float y = 0, float size = 50, float rise = 0, int material = 3, IMeshSurface? surface = null) =>
		world.AddStaticMesh(material,
			[new(-size, y - rise * size, -size), new(size, y + rise * size, -size), new(size, y + rise * size, size), new(-size, y - rise * size, size)],
			[new(0, 2, 1), new(0, 3, 2)], surface: surface);

	/// <summary>
	/// t grows by Dt while it stays below seconds, so 0.3 s takes about 18 steps, or one more if
	/// the float sum falls just short.
	/// </summary>
	static void Run(PhysicsWorld world, float seconds, CharacterBody? character = null)
	{
		for (var t = 0f; t < seconds; t += Dt)
		{
			character?.BeforeStep(Dt);
			world.Step(Dt);
			character?.AfterStep();
		}
	}

	[Fact]
	public void BodyFallsAndComesToRestOnStaticMesh()
	{
		using var world = new PhysicsWorld();
		Floor(world);
		// The later rest check of 0.4 to 0.6 puts the box's centre about half a unit above the
		// floor at height 0.
		var box = world.AddBody(new BoxShape(Vector3.One), new Vector3(0, 5, 0), 1);

		Run(world, 0.3f);
		Assert.True(box.Velocity.Y < -1, "gravity pulls the box down");

		Run(world, 4);
		Assert.InRange(box.Position.Y, 0.4f, 0.6f);
		Assert.True(box.Velocity.Length() < 0.1f);
	}

	[Fact]
	public void SegmentCastHitsNearestSurfaceAndReportsItsBody()
	{
		using var world = new PhysicsWorld();
		Floor(world, material: 7);
		var near = world.AddBody(new SphereShape(1), new Vector3(0, 0, -5), 1, BodyOptions.Static);
		// A second sphere sits behind the first on the same line, so only the nearer one can be
		// the hit.
		world.AddBody(new SphereShape(1), new Vector3(0, 0, -10), 1, BodyOptions.Static);

		var hit = world.CastSegment(new Vector3(0, 0.5f, 0), new Vector3(0, 0.5f, -20));
		Assert.NotNull(hit);
		Assert.Same(near, hit.Value.Body);
		// The near sphere at z = -5 with radius 1 has its front at -4; the range leaves slack
		// around that.
		Assert.InRange(hit.Value.Position.Z, -4.2f, -3.9f);
		Assert.True(hit.Value.Normal.Z > 0.5f, "the normal points back at the caster");

		// Only the level is seen with levelOnly, and the mesh's material is reported.
		var down = world.CastSegment(new Vector3(0, 5, -5), new Vector3(0, -5, -5), levelOnly: true);
		// The material comes from the floor built with 7, and with levelOnly no body is reported.
		Assert.Equal(7, down!.Value.Material);
		Assert.Null(down.Value.Body);
		Assert.Equal(0, down.Value.Position.Y, 3);

		// The caster's own body is skipped.
		Assert.NotSame(near, world.CastSegment(new Vector3(0, 0.5f, -5), new Vector3(0, 0.5f, -20), near)?.Body);
	}

	[Fact]
	public void CharacterWalksAndStandsOnSlope()
	{
		using var world = new PhysicsWorld();
		// About 17 degrees: within the ground slope, so the character stands and walks.
		Floor(world, rise: 0.3f);
		var character = new CharacterBody(world, new Vector3(0, 2, 0), new CharacterShape(0.5f, 1, 80, 4));

		Run(world, 2, character);
		Assert.True(character.IsTouchingGround);
		// 3 is the material Floor uses by default.
		Assert.Equal(3, character.GroundMaterial);
		var standing = character.Body.Position;
		Run(world, 1, character);
		Assert.True(Vector3.Distance(standing, character.Body.Position) < 0.1f, "it does not slide down");

		character.Movement = Vector3.UnitZ;
		Run(world, 1, character);
		// A second of walking along +Z moves the character more than two units up the slope.
		Assert.True(character.Body.Position.Z - standing.Z > 2, "it walks");
		Assert.True(character.Facing.Z > 0.9f, "it turns to its way");
		Assert.True(character.IsTouchingGround);
	}

	sealed class Listener(ContactResponse response) : IContactListener
	{
		public List<Contact> Heard { get; } = [];
		public ContactResponse OnContact(PhysicsBody body, in Contact contact)
		{
			lock (Heard) Heard.Add(contact);
			return response;
		}
	}

	[Theory]
	[InlineData(ContactResponse.Collide, true)]
	[InlineData(ContactResponse.PassThrough, false)]
	[InlineData(ContactResponse.Ignore, false)]
	public void ContactListenersResponseIsObeyed(ContactResponse response, bool heldUp)
	{
		using var world = new PhysicsWorld();
		var floor = Floor(world);
		var touched = 0;
		// Touched counts the callbacks on the mesh's side, apart from what the box's listener
		// hears.
		floor.Touched = (_, _) => touched++;
		var box = world.AddBody(new BoxShape(Vector3.One), new Vector3(0, 2, 0), 1);
		var listener = new Listener(response);
		box.Listener = listener;

		Run(world, 2);

		Assert.NotEmpty(listener.Heard);
		Assert.Same(floor, listener.Heard[0].OtherMesh);
		Assert.True(listener.Heard[0].Normal.Y > 0.9f, "the floor is below the box");
		// Only Collide holds the box above the floor; PassThrough and Ignore let it fall below 0.
		Assert.Equal(heldUp, box.Position.Y > 0);
		// Ignore is the only response that also keeps the mesh's Touched from firing.
		Assert.Equal(response != ContactResponse.Ignore, touched > 0);
	}

	sealed class HalfFrozen : IMeshSurface
	{
		/// <summary>
		/// No triangle is solid, so the whole mesh is liquid of material 2 and holds nothing up.
		/// </summary>
		public bool IsSolid(int a, int b, int c) => false;
		public int LiquidMaterial => 2;
		public bool Slippery => true;
	}

	[Fact]
	public void LiquidHoldsNothingUpAndIsFeltOnlyByThoseThatFeelIt()
	{
		using var world = new PhysicsWorld();
		// A solid floor at -0.8 lies under the liquid at 0; the character sinks onto it, which
		// gives a depth of about 0.8.
		Floor(world, y: -0.8f);
		Floor(world, material: 4, surface: new HalfFrozen());
		var character = new CharacterBody(world, new Vector3(0, 1.2f, 0), new CharacterShape(0.5f, 1, 80, 4));
		var box = world.AddBody(new BoxShape(Vector3.One), new Vector3(5, 1, 0), 1);
		var listener = new Listener(ContactResponse.Collide);
		box.Listener = listener;

		Run(world, 2, character);

		Assert.True(box.Position.Y < 0, "the liquid does not hold the box");
		Assert.True(character.Body.Position.Y < 0.5f, "nor the character");
		Assert.True(character.IsInWater, "the character wades");
		Assert.InRange(character.WaterDepth, 0.7f, 0.9f);
		Assert.Equal(2, character.LiquidMaterial);
		// The box sank through the liquid, yet its listener heard no contact flagged as liquid.
		Assert.DoesNotContain(listener.Heard, c => c.Liquid);
	}
}
