using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using TelreLin.Gameplay.Liquids;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Characters;
using TelreLin.Physics;

namespace TelreLin.Engine.Physics;

/// <summary>
/// Stands a part's collider mesh, and the meshes of its liquids, in their
/// place in the physics world, and tracks which bodies are resting on
/// them. Contacts come back through <see cref="StaticMesh"/>'s
/// <see cref="StaticMesh.Touched"/> handler; a contact whose normal points
/// roughly straight up means a body is resting on the part rather than
/// grazing past it, and such a body is carried by the same motion the
/// part makes until the <see cref="CarryTime"/> a contact grants runs out.
/// </summary>
public sealed class PartCollision
{
    /// <summary>
    /// How long a body stays carried after its last contact from above.
    /// This counts down by each frame's time; when it runs out, the body
    /// stops being carried.
    /// </summary>
    public const float CarryTime = 0.25f;

    /// <summary>
    /// The Y component of a <see cref="Touched"/> contact's normal above
    /// which a body counts as resting on the mesh (carried) rather than
    /// merely grazing past it.
    /// </summary>
    public const float OnTop = 0.7f;

    private readonly PhysicsWorld world;
    private readonly IReadOnlyList<(Liquid, StaticMesh)> liquids;
    /// <summary>
    /// Keyed by identity; the value is the carry time left. Positive infinity marks an attached
    /// body: infinity minus any frame time stays infinity, so it never expires.
    /// </summary>
    private readonly Dictionary<PhysicsBody, float> carried = new(ReferenceEqualityComparer.Instance);
    private Matrix4x4 last;
    private bool playing;

    /// <summary>
    /// Places <paramref name="mesh"/> and the meshes of
    /// <paramref name="liquids"/> at <paramref name="at"/> and hooks their
    /// contacts.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="world"/> is null.</exception>
    public PartCollision(PhysicsWorld world, StaticMesh? mesh, Matrix4x4 at, IReadOnlyList<(Liquid Liquid, StaticMesh? Mesh)>? liquids = null)
    {
        ArgumentNullException.ThrowIfNull(world);
        this.world = world;
        Mesh = mesh;
        last = at;
        this.liquids = liquids ?? [];

        if (mesh is not null)
        {
            world.PlaceStaticMesh(mesh, at);
            mesh.Touched = Touched;
        }

        foreach ((Liquid liquid, StaticMesh? lm) in this.liquids)
        {
            liquid.World = at;
            if (lm is not null)
            {
                world.PlaceStaticMesh(lm, at);
                lm.Touched = Touched;
            }
        }
    }

    /// <summary>
    /// Gets the collider mesh, or null for a part built without one.
    /// </summary>
    public StaticMesh? Mesh { get; }

    /// <summary>
    /// Gets the bodies currently carried by this collision.
    /// </summary>
    public IReadOnlyCollection<PhysicsBody> Carried => carried.Keys;

    /// <summary>
    /// Gets the bodies attached with <see cref="Attach"/> that have not
    /// been removed.
    /// </summary>
    public IReadOnlyList<PhysicsBody> Attached
    {
        get
        {
            List<PhysicsBody> attached = [];
            attached.AddRange(carried
                .Where(p => float.IsPositiveInfinity(p.Value) && !p.Key.IsRemoved)
                .Select(p => p.Key));
            
            return attached.AsReadOnly();
        }
    }

    /// <summary>
    /// <see langword="true"/> if this collision is carrying <paramref name="body"/>,
    /// meaning that this body will be moved with this collision
    /// </summary>
    public bool Touches(PhysicsBody body)
    {
        return carried.TryGetValue(body, out float value) && value > 0;
    }

    /// <summary>
    /// Attaches <paramref name="body"/> to this collision for good: it is
    /// carried until it is removed, and listed in <see cref="Attached"/>.
    /// </summary>
    /// <param name="body">The body you wish to manually attach</param>
    public void Attach(PhysicsBody body)
    {
        // Replaces any timed carry, and the Max in Touched never lowers it afterwards.
        carried[body ?? throw new ArgumentNullException(nameof(body))] = float.PositiveInfinity;
    }
    
    private void Touched(PhysicsBody body, Contact contact)
    {
        // Negated so that a NaN normal also counts as not on top. While not playing, contacts
        // neither start nor refresh a carry.
        if (!playing || !(contact.Normal.Y > OnTop))
            return;

        // Max refreshes a body to CarryTime without shortening a longer time, so attached bodies
        // stay at infinity. A new body starts from 0 and gets CarryTime.
        carried[body] = MathF.Max(CarryTime, carried.GetValueOrDefault(body));
    }

    /// <summary>
    /// Re-places the meshes at this frame's pose, then carries the bodies
    /// that were resting on them through the same motion, measured since
    /// the previous frame. A carried body moves and turns with the part
    /// until the <see cref="CarryTime"/> a contact grants runs out.
    /// </summary>
    /// <param name="dt">The time that has passed since our last frame</param>
    /// <param name="at">The part's pose this frame</param>
    /// <param name="isPlaying">Whether contacts may start carrying bodies</param>
    public void Update(float dt, Matrix4x4 at, bool isPlaying)
    {
        playing = isPlaying;
        if (Mesh?.IsRemoved == true || world.IsDisposed)
        {
            // Attached bodies are dropped too. A part without a mesh stops here only once the
            // world is disposed.
            carried.Clear();
            return;
        }

        bool moved = at != last;
        // A still part with carried bodies goes on so that their times count down.
        if (!moved && carried.Count == 0)
            return;
        
        // Re-place the static meshes where the part now is
        if (moved && Matrix4x4.Decompose(at, out _, out _, out _))
        {
            // Only a pose that decomposes is given to the meshes. Otherwise they keep the last
            // pose, while bodies are still carried by the delta.
            if (Mesh is not null)
                world.PlaceStaticMesh(Mesh, at);

            foreach ((Liquid liquid, StaticMesh? lm) in liquids)
            {
                liquid.World = at;
                if (lm is not null)
                    world.PlaceStaticMesh(lm, at);
            }
        }

        // The move since last frame takes a point under the last pose to the same spot under this
        // pose. A last translation of (1,0,0) and a current one of (3,0,0) give a translation of
        // (2,0,0). A non-invertible last pose gives identity.
        Matrix4x4 delta = moved && Matrix4x4.Invert(last, out Matrix4x4 inverse)
            ? inverse * at
            : Matrix4x4.Identity;
        // Copied, since the loop removes and rewrites entries.
        foreach (PhysicsBody body in carried.Keys.ToList())
        {
            float remaining = carried[body] - dt;
            if (remaining <= 0 || body.IsRemoved)
                carried.Remove(body);
            else
                carried[body] = remaining;

            // A body whose time runs out this frame is still carried through this last move.
            if (moved && !body.IsRemoved)
                Carry(body, delta);
        }

        last = at;
    }

    private static void Carry(PhysicsBody body, Matrix4x4 delta)
    {
        if (body.Tag is WorldItem worldItem)
        {
            // An item carries itself
            worldItem.Carry(delta);
            return;
        }

        body.Position = Vector3.Transform(body.Position, delta);
        if (!Matrix4x4.Decompose(delta, out _, out Quaternion rotation, out _))
            return;
        if (body.Tag is Character character)
        {
            // A character's wanted direction turns with the part; its orientation is its own.
            Vector3 want = Vector3.TransformNormal(character.Body.WantedDirection, delta);
            // Kept horizontal. If flattening leaves it under 0.001 long, the old direction stays
            // rather than normalizing a near-zero vector.
            want.Y = 0;
            if (want.LengthSquared() > 1e-6f)
                character.Body.WantedDirection = Vector3.Normalize(want);
            return;
        }

        if (!body.IsStatic)
            body.Orientation = Quaternion.Normalize(Quaternion.Concatenate(body.Orientation, rotation));
    }
}
