using System.Numerics;
using Vec3 = System.Numerics.Vector3;

namespace TelreLin.Gameplay.Entities;

// A wrapped 16 by 16 grid of 8m cells over the XZ plane: far entities share cells, and the callers' distance test sorts them out.
internal sealed class EntityGrid
{
	public const int Cells = 16;
	public const float CellSize = 8;
	// The farthest an entity's footprint is spread, in cells.
	public const float MaxReachCells = CellSize;
	public const float Limit = 1e7f; // coordinates and radii beyond this stay out of the grid

	/// <summary>
	/// Cell (c, r) is list c * 16 + r, and both indices wrap, so the grid repeats every 128m in X
	/// and in Z.
	/// </summary>
	private readonly List<Entity>[] cells = Enumerable.Range(0, Cells * Cells).Select(_ => new List<Entity>()).ToArray();

	public void Rebuild(IReadOnlyList<Entity> entities)
	{
		foreach (var list in cells)
			list.Clear();
		foreach (var entity in entities)
			Place(entity);
	}

	private void Place(Entity entity)
	{
		// An entity out of range, or with a non-finite footprint, is left out of the grid.
		var at = entity.Position;
		if (!Within(at.X) || !Within(at.Z) || !Within(entity.Radius))
			return;

		float column = at.X / CellSize;
		float row = at.Z / CellSize;
		// A negative radius counts as a point, and the spread is capped at 8 cells, which is 64m.
		float distance = MathF.Max(0, entity.Radius / CellSize);
		float reach = MathF.Min(distance, MaxReachCells);
		for (int inside = (int)MathF.Floor(column - reach), outside = (int)MathF.Floor(column + reach); inside <= outside; inside++)
		{
			// The edge of this column nearest the centre. For a centre at column 3.3, column 5
			// gives 5, and a reach of 2 cells then covers sqrt(4 - 1.7²) ≈ 1.05 rows each way.
			float nearest = MathF.Abs(inside - column) < MathF.Abs(inside + 1 - column) ? inside : inside + 1;
			// Rounding can make this root NaN, and the line below then falls back to the full
			// distance.
			float half = MathF.Sqrt(distance * distance - (nearest - column) * (nearest - column));
			// The centre's own column takes the full reach; the others only the rows the circle touches at their nearest edge.
			float takes = inside <= column && column < inside + 1 ? reach : MathF.Min(float.IsNaN(half) ? distance : half, reach);
			for (int low = (int)MathF.Floor(row - takes), high = (int)MathF.Floor(row + takes); low <= high; low++)
				cells[Cell(inside, low)].Add(entity);
		}
	}

	public List<Entity> Near(Vec3 center, float radius)
	{
		var (inside, outside) = Span(center.X, radius);
		var (low, high) = Span(center.Z, radius);
		// An entity in several cells is returned once.
		var seen = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
		var result = new List<Entity>();
		for (int p = inside; p <= outside; p++)
			for (int q = low; q <= high; q++)
				foreach (var entity in cells[Cell(p, q)])
					if (seen.Add(entity))
						result.Add(entity);
		return result;
	}

	// The whole grid when the span covers more than every cell or the centre is out of range.
	private static (int Inside, int Outside) Span(float center, float radius)
	{
		// Doubles keep center ± radius from overflowing a float. The int casts happen only for
		// spans of at most 17 cells around a centre within the limit.
		double begin = Math.Floor((center - (double)radius) / CellSize), end = Math.Floor((center + (double)radius) / CellSize);
		return end - begin > Cells || !Within(center) ? (0, Cells - 1) : ((int)begin, (int)end);
	}

	private static bool Within(float value) => float.IsFinite(value) && MathF.Abs(value) <= Limit;

	private static int Cell(int column, int row) => Wrap(column) * Cells + Wrap(row);

	/// <summary>
	/// The double modulo maps negatives upward, so -1 becomes 15.
	/// </summary>
	private static int Wrap(int index) => ((index % Cells) + Cells) % Cells;
}
