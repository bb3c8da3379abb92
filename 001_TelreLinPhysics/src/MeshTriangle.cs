using System.Numerics;
using System.Runtime.CompilerServices;
using Jitter2;
using Jitter2.Collision;
using Jitter2.Collision.Shapes;
using Jitter2.Dynamics;
using Jitter2.DataStructures;
using Jitter2.LinearMath;

namespace TelreLin.Physics;

/// <summary>One triangle's three vertex indices.</summary>
public readonly record struct MeshTriangle(int A, int B, int C);
