namespace TelreLin.Gameplay.Navigation;

/// <summary>
/// One triangle of a nav mesh and its neighbourhood.
/// </summary>
/// <remarks>
/// <para>
/// Edge <i>i</i> is the one between corners <i>i</i> and the corner after it, and
/// <see cref="Neighbour(int)"/> names the triangle across it. Stored by index rather than by
/// reference so a mesh is two flat arrays and a route through it is a string of integers.
/// </para>
///
/// <para>
/// <see cref="CostAB"/> through <see cref="CostCA"/> are the costs stored with the triangle's
/// edges; <see cref="CostFrom(ushort, int)"/> reads one of them by the neighbour a search came
/// from and the edge it leaves by.
/// </para>
/// </remarks>
public readonly record struct NavTriangle(
    ushort A, ushort B, ushort C,
    ushort NeighbourA, ushort NeighbourB, ushort NeighbourC,
    float CostAB, float CostBC, float CostCA,
    NavMovement Movement)
{
    /// <summary>
    /// A neighbour slot holding this value has no triangle across that edge.
    /// </summary>
    public const ushort None = ushort.MaxValue;

    /// <summary>
    /// Whether a creature with these abilities may be here at all. A plain triangle's zero movement
    /// admits everyone; otherwise the creature must share one of the triangle's movement flags.
    /// </summary>
    public bool Admits(NavMovement abilities) => Movement == 0 || (Movement & abilities) != 0;

    /// <summary>
    /// Any index other than 0 or 1 gives C.
    /// </summary>
    public ushort Corner(int i) => i switch { 0 => A, 1 => B, _ => C };

    public ushort Neighbour(int edge) => edge switch { 0 => NeighbourA, 1 => NeighbourB, _ => NeighbourC };

    /// <summary>
    /// The cost of leaving along edge <i>i</i> having come in from <paramref name="from"/>, or
    /// <c>null</c> where <paramref name="from"/> is none of the neighbours across the other edges.
    /// </summary>
    public float? CostFrom(ushort from, int edge)
    {
        // Each cost covers a pair of edges. CostAB joins edges AB and BC, CostBC joins BC and CA,
        // and CostCA joins CA and AB. So entering from NeighbourB and leaving by edge 0 reads the
        // same CostAB as the reverse. When two neighbour slots hold the same index, the first test
        // listed here wins.
        return edge switch
        {
            0 => from == NeighbourB ? CostAB : from == NeighbourC ? CostCA : null,
            1 => from == NeighbourA ? CostAB : from == NeighbourC ? CostBC : null,
            _ => from == NeighbourA ? CostCA : from == NeighbourB ? CostBC : null,
        };
    }
}
