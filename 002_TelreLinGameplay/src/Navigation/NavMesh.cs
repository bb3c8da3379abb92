using System.Collections.Immutable;
using System.Numerics;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Navigation;

// What a character sees of the way.

public readonly record struct PathNode(Vector3 Position, NavMovement Movement);

// The level's walkable surface, and the animated surfaces joined to it.
//
// level is the level's own, in world space, its transform identity; parts are the animated
// ones, each with its own. A character walks the level and every part; an animated part
// walks the level, itself, and every part it touches.
//
// JoinDistance is how far a level facet may lie from a part's facet for the two to be
// taken as one and joined.
public sealed class NavMesh
{
	private const float Same = 0.001f;
	public const float JoinDistance = 0.25f;

	public NavMesh(NavSurface level)
	{
		ArgumentNullException.ThrowIfNull(level);
		// Search and JoinParts use the level's vertices as world positions, which holds only for
		// the identity transform.
		if(level.Transform != Matrix4x4.Identity)
			throw new ArgumentException("a level's own nav mesh stands where it is", nameof(level));

		Level = level;
		// This marks the level so that AddPart refuses it.
		level.IsFixed = true;
	}

	public NavSurface Level { get; }

	public IReadOnlyList<NavSurface> Parts => parts;
	private readonly List<NavSurface> parts = [];

	private readonly Dictionary<uint, List<Joint>> joints = [];
	private readonly List<int> candidates = [];
	private int[] joinedVersions = [];

	// Asked whether the water under a triangle is frozen, along a probe from above its centre to below it.
	public Func<Vector3, Vector3, bool>? IceAlong { get; set; }

	public int AddPart(NavSurface part)
	{
		ArgumentNullException.ThrowIfNull(part);
		if(part.IsFixed || parts.Contains(part))
			throw new ArgumentException("a mesh is the level's or a part's, once", nameof(part));
		// This keeps part indexes at or below 65533, so they fit a ushort and never take its top
		// two values.
		if(parts.Count >= ushort.MaxValue - 1)
			throw new InvalidOperationException("too many animated nav meshes");

		parts.Add(part);
		return parts.Count - 1;
	}

	public NavSurface Surface(ushort mesh) => mesh == NavRef.Level ? Level : parts[mesh];
	public NavTriangle Triangle(NavRef at) => Surface(at.Mesh).Triangles[at.Triangle];

	// Part by part, each closest facet kept as it is the nearest yet.
	public (Vector3 At, NavRef Triangle, float Distance)? Nearest(Vector3 point, NavMovement abilities = NavMovement.Default)
	{
		var distance = Level.Nearest(point, abilities, out var levelAt, out var levelIndex);
		(Vector3, NavRef)? best = levelIndex < 0 ? null : (levelAt, new(NavRef.Level, (ushort)levelIndex));

		for(var i = 0; i < parts.Count; i++)
		{
			var surface = parts[i];

			var local = surface.Nearest(surface.ToLocal(point), abilities, out var at, out var index, distance);
			// On a tie, the level or the earlier part wins.
			if(index >= 0 && local < distance)
			{
				distance = local;
				best = (surface.ToWorld(at), new((ushort)i, (ushort)index));
			}
		}

		return best is { } result ? (result.Item1, result.Item2, distance) : null;
	}

	public Vector3 NearestOr(Vector3 point, NavMovement abilities = NavMovement.Default) =>
		Nearest(point, abilities) is { } result ? result.At : point;

	public bool FindPath(Vector3 start, Vector3 end, NavMovement abilities, List<PathNode> path)
	{
		ArgumentNullException.ThrowIfNull(path);

		path.Clear();
		var triangles = new List<NavRef>();
		var reached = Search(start, end, abilities, triangles);

		// This runs even when the goal was not reached, so the path leads as far as the search
		// got.
		Straighten(start, end, triangles, path);
		return reached;
	}

	// The triangles run from the goal's back to the start's; the funnel walks them from the start.
	private void Straighten(Vector3 start, Vector3 end, List<NavRef> triangles, List<PathNode> path)
	{
		if(triangles.Count == 0) return;

		var last = triangles.Count - 1;
		var apex = OnTriangle(triangles[last], start);
		var goal = OnTriangle(triangles[0], end);

		path.Add(new(apex, Triangle(triangles[last]).Movement));

		var funnel = (Apex: apex, Left: apex, Right: apex, LeftAt: last, RightAt: last);
		// Turning a corner rewinds i, so the loop is capped at count² + 16 steps.
		var guard = (triangles.Count * triangles.Count) + 16;

		for(var i = last; i >= 0 && guard-- > 0; i--)
		{
			// The last step uses the goal as both sides, which closes the funnel on it.
			var (left, right) = i > 0 ? Portal(triangles[i], triangles[i - 1]) : (goal, goal);

			// A side still at the apex takes the new portal side unconditionally.
			if(Vector3.DistanceSquared(funnel.Apex, funnel.Right) < Same)
			{
				funnel.Right = right;
				funnel.RightAt = i;
			}
			else if(Geometry.Area2D(funnel.Apex, funnel.Right, right) <= 0)
			{
				if(Geometry.Area2D(funnel.Apex, funnel.Left, right) > 0)
				{
					funnel.Right = right;
					funnel.RightAt = i;
				}
				else
				{
					funnel.Apex = funnel.Left;
					// This rewinds to the triangle of the corner. The loop's i-- then resumes at
					// the portal after it.
					i = funnel.LeftAt;
					Corner(path, funnel.Apex, triangles[i]);
					funnel.Left = funnel.Right = funnel.Apex;
					funnel.LeftAt = funnel.RightAt = i;
					continue;
				}
			}

			if(Vector3.DistanceSquared(funnel.Apex, funnel.Left) < Same)
			{
				funnel.Left = left;
				funnel.LeftAt = i;
			}
			else if(Geometry.Area2D(funnel.Apex, funnel.Left, left) >= 0)
			{
				if(Geometry.Area2D(funnel.Apex, funnel.Right, left) < 0)
				{
					funnel.Left = left;
					funnel.LeftAt = i;
				}
				else
				{
					funnel.Apex = funnel.Right;
					i = funnel.RightAt;
					Corner(path, funnel.Apex, triangles[i]);
					funnel.Left = funnel.Right = funnel.Apex;
					funnel.LeftAt = funnel.RightAt = i;
				}
			}
		}

		path.Add(new(goal, Triangle(triangles[0]).Movement));
	}

	// The corner just turned, for the triangle it turned in; the node's own movement on arriving in it.
	private void Corner(List<PathNode> path, Vector3 at, NavRef triangle)
	{
		// Same is a squared distance: a corner within about 0.032 of the last node is not added.
		if(Vector3.DistanceSquared(path[^1].Position, at) < Same)
			return;

		path.Add(new(at, Triangle(triangle).Movement));
	}

	// The point of a triangle nearest a world position, back in world space.
	private Vector3 OnTriangle(NavRef at, Vector3 world)
	{
		var surface = Surface(at.Mesh);
		return surface.ToWorld(surface.Nearest(at.Triangle, surface.ToLocal(world)));
	}

	// The portal joining two triangles of the same mesh, in world space.
	private (Vector3 Left, Vector3 Right) Portal(NavRef at, NavRef next)
	{
		var surface = Surface(at.Mesh);
		var triangle = surface.Triangles[at.Triangle];

		// A portal between meshes shrinks to the centre of the transition triangle.
		if(at.Mesh != next.Mesh) // a transition triangle keeps its edges: a point stands for it.
		{
			var centre = surface.ToWorld((surface.Vertex(triangle.A) + surface.Vertex(triangle.B) + surface.Vertex(triangle.C)) * (1f / 3));
			return (centre, centre);
		}

		(ushort Left, ushort Right) portal;
		// Each edge is given in the order right then left, e.g. edge A–B gives Left B and Right A.
		// The funnel's side tests rely on this.
		if(next.Triangle == triangle.NeighbourA)
			portal = (triangle.B, triangle.A);
		else if(next.Triangle == triangle.NeighbourB)
			portal = (triangle.C, triangle.B);
		else if(next.Triangle == triangle.NeighbourC)
			portal = (triangle.A, triangle.C);
		else
			portal = (triangle.A, triangle.A);

		return (surface.ToWorld(surface.Vertex(portal.Left)), surface.ToWorld(surface.Vertex(portal.Right)));
	}

	// The joints between the level's dynamic facets and the parts', and between parts,
	// made again whenever a part's version changes.
	private void JoinParts()
	{
		// Joints are rebuilt only when the part count or any part's version has changed.
		if(joinedVersions.Length == parts.Count && joinedVersions.SequenceEqual(parts.Select(p => p.Version)))
			return;

		joinedVersions = [.. parts.Select(p => p.Version)];
		joints.Clear();

		foreach(var triangle in Level.Dynamic)
		{
			var (a, b, c) = Corners(Level, triangle);
			for(var i = 0; i < parts.Count; i++)
			{
				var part = parts[i];

				Join(new(NavRef.Level, (ushort)triangle), (part.ToLocal(a), part.ToLocal(b), part.ToLocal(c)), (ushort)i, part);
			}
		}

		for(var i = 0; i < parts.Count; i++)
		{
			var part = parts[i];

			foreach(var triangle in part.Dynamic)
			{
				var (acorner, bcorner, ccorner) = Corners(part, triangle);
				var a = part.ToWorld(acorner);
				var b = part.ToWorld(bcorner);
				var c = part.ToWorld(ccorner);

				// Starting at i + 1 takes each pair of parts once; Join records both directions.
				for(var j = i + 1; j < parts.Count; j++)
				{
					var other = parts[j];
					Join(new((ushort)i, (ushort)triangle), (other.ToLocal(a), other.ToLocal(b), other.ToLocal(c)), (ushort)j, other);
				}
			}
		}
	}

	private void Join(NavRef from, (Vector3 A, Vector3 B, Vector3 C) corners, ushort mesh, NavSurface placer)
	{
		var surface = parts[mesh];

		// The facets in the part's frame: the corners were brought into it.
		var margin = new Vector3(JoinDistance);
		// The box is widened by JoinDistance, so facets up to that far away are still found.
		var lower = Vector3.Min(corners.A, Vector3.Min(corners.B, corners.C)) - margin;
		var upper = Vector3.Max(corners.A, Vector3.Max(corners.B, corners.C)) + margin;

		var centre = (corners.A + corners.B + corners.C) * (1f / 3);

		candidates.Clear();
		surface.DynamicIn(lower, upper, candidates);

		foreach(var triangle in candidates)
		{
			var (a, b, c) = Corners(surface, triangle);

			// Both sides are squared: 0.25² = 0.0625.
			if(Geometry.TriangleTriangleSquared(a, b, c, corners.A, corners.B, corners.C) > JoinDistance * JoinDistance)
				continue;

			var middle = (a + b + c) * (1f / 3);
			var distance = Vector3.Distance(centre, middle);
			var at = placer.ToWorld(middle); // back to world space, for being walked by.

			var near = new NavRef(mesh, (ushort)triangle);
			Across(from).Add(new(near, distance, at));
			Across(near).Add(new(from, distance, at));
		}
	}

	// The joints leading out of a triangle, made on first asking.
	private List<Joint> Across(NavRef at)
	{
		if(!joints.TryGetValue(at.Key, out var list))
			joints[at.Key] = list = [];

		return list;
	}

	private static (Vector3, Vector3, Vector3) Corners(NavSurface surface, int triangle)
	{
		var facet = surface.Triangles[triangle];
		return (surface.Vertex(facet.A), surface.Vertex(facet.B), surface.Vertex(facet.C));
	}

	// An A* search over triangles, across edges and joints; the path goes from the goal's triangle back to the start's.
	private bool Search(Vector3 start, Vector3 end, NavMovement abilities, List<NavRef> path)
	{
		// A sum is not finite if any coordinate is NaN or infinite, or if the coordinates are
		// large enough to overflow together, e.g. 3e38 + 3e38.
		if(!float.IsFinite(start.X + start.Y + start.Z) || !float.IsFinite(end.X + end.Y + end.Z))
			return false;

		JoinParts();

		// Water and dynamic triangles are let into the search here: Walkable admits water only
		// where IceAlong reports ice, and joints lead only out of dynamic triangles.
		abilities |= NavMovement.Water | NavMovement.Dynamic;

		if(Nearest(start, abilities) is not { } began || Nearest(end, abilities) is not { } ended)
			return false;

		var (from, to) = (began.At, ended.At);

		var open = new OpenList();
		var costs = new Dictionary<uint, float>();
		var parents = new Dictionary<uint, SearchNode>();

		// The start's parent has the start's mesh and NoParent as its triangle, so the walk back
		// through parents stops there.
		var first = new SearchNode(0, Geometry.Manhattan(from, to), began.Triangle, new NavRef(began.Triangle.Mesh, NavRef.NoParent).Key);
		open.Push(first);
		var best = first;

		var reached = false;

		while(!open.IsEmpty)
		{
			var node = open.Pop();
			// Relax may push one triangle several times. Only its first pop, the cheapest, is
			// expanded; later pops are dropped.
			if(!parents.TryAdd(node.At.Key, node)) continue;

			if(node.At == ended.Triangle)
			{
				best = node;
				reached = true;
				break;
			}

			var surface = Surface(node.At.Mesh);
			var triangle = surface.Triangles[node.At.Triangle];

			for(var edge = 0; edge < 3; edge++)
			{
				var neighbour = triangle.Neighbour(edge);
				var at = new NavRef(node.At.Mesh, neighbour);

				if(neighbour == NavRef.NoParent || neighbour >= surface.Triangles.Count || parents.ContainsKey(at.Key) || !Walkable(surface, neighbour, abilities))
					continue;

				var middle = (surface.Vertex(triangle.Corner(edge)) + surface.Vertex(triangle.Corner((edge + 1) % 3))) * 0.5f;
				// The level's transform is identity, so its local points are already in world
				// space.
				var local = node.At.Mesh != NavRef.Level ? surface.ToWorld(middle) : middle;

				// As read here, a key's low 16 bits hold the triangle and its high 16 bits the
				// mesh. A parent whose triangle is NoParent marks the start, which is costed from
				// the start point. A parent on another mesh means the node came over a joint,
				// which costs a flat 0.5.
				var cost = (node.Parent & 0xffffu) != NavRef.NoParent
					? (ushort)(node.Parent >> 16) == node.At.Mesh ? triangle.CostFrom((ushort)node.Parent, edge) ?? Vector3.Distance(surface.ToWorld(surface.Centre(node.At.Triangle)), local) : 0.5f
					: Vector3.Distance(from, local);
				// The distance into the goal point counts only on the step into the goal's
				// triangle.
				var stepped = cost + (at == ended.Triangle ? Vector3.Distance(local, to) : 0);
				Relax(open, costs, new(stepped + node.Cost, stepped + node.Cost + Geometry.Manhattan(local, to), at, node.At.Key), ref best);
			}

			// The joints made at JoinParts lead only out of dynamic triangles.
			if((triangle.Movement & NavMovement.Dynamic) != 0 && joints.TryGetValue(node.At.Key, out var across))
				foreach(var option in across)
				{
					if(parents.ContainsKey(option.To.Key) || !Triangle(option.To).Admits(abilities))
						continue;

					var cost = (node.Parent & 0xffffu) != NavRef.NoParent ? option.Cost : Vector3.Distance(from, option.EdgePos);
					var stepped = cost + (option.To == ended.Triangle ? Vector3.Distance(option.EdgePos, to) : 0);
					Relax(open, costs, new(stepped + node.Cost, stepped + node.Cost + Geometry.Manhattan(option.EdgePos, to), option.To, node.At.Key), ref best);
				}
		}

		// The goal's triangle, or the best the search reached, back through its parents.
		var key = best.At.Key;
		// A low half equal to NoParent ends the walk. When the goal was not reached, the walk runs
		// back from the node with the least total.
		while((ushort)key != NavRef.NoParent && parents.TryGetValue(key, out var step))
		{
			path.Add(NavRef.Of(key));
			key = step.Parent;
		}

		return reached;
	}

	// Water is walkable only where it is frozen.
	private bool Walkable(NavSurface surface, ushort triangle, NavMovement abilities)
	{
		var tile = surface.Triangles[triangle];
		if(!tile.Admits(abilities))
			return false;

		if((tile.Movement & NavMovement.Water) == 0)
			return true;

		var centre = surface.ToWorld(surface.Centre(triangle));
		// With no IceAlong set, water is never walkable.
		return IceAlong?.Invoke(centre + Vector3.UnitY, centre - Vector3.UnitY * 3f) ?? false;
	}

	// Kept only while cheaper than a recorded one; the best node is the one of least total yet.
	private static void Relax(OpenList open, Dictionary<uint, float> costs, SearchNode node, ref SearchNode best)
	{
		// A node is kept only if it is strictly cheaper than the cost already recorded.
		if(costs.TryGetValue(node.At.Key, out var cheapest) && cheapest <= node.Cost)
			return;

		costs[node.At.Key] = node.Cost;
		open.Push(node);

		// Best is the fallback end when the goal is never reached.
		if(node.Total < best.Total) best = node;
	}

	internal readonly record struct Joint(NavRef To, float Cost, Vector3 EdgePos);

	internal readonly record struct SearchNode(float Cost, float Total, NavRef At, uint Parent);
}
