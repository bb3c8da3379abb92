// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls, with XNA's results.
using System.Runtime.CompilerServices;
using Numerics = System.Numerics;

namespace Microsoft.Xna.Framework;

/// <summary>
/// XNA's 4x4 float matrix: row-major fields M11..M44, used with row vectors on the left (v * M), so the
/// translation sits in M41..M43, and right-handed (Forward is -Z). System.Numerics.Matrix4x4 has the same
/// layout and the same conventions, so the builders hand their work to it.
/// </summary>
public struct Matrix : IEquatable<Matrix>
{
    /// <summary>Row 1, column 1.</summary>
    public float M11;
    /// <summary>Row 1, column 2.</summary>
    public float M12;
    /// <summary>Row 1, column 3.</summary>
    public float M13;
    /// <summary>Row 1, column 4.</summary>
    public float M14;
    /// <summary>Row 2, column 1.</summary>
    public float M21;
    /// <summary>Row 2, column 2.</summary>
    public float M22;
    /// <summary>Row 2, column 3.</summary>
    public float M23;
    /// <summary>Row 2, column 4.</summary>
    public float M24;
    /// <summary>Row 3, column 1.</summary>
    public float M31;
    /// <summary>Row 3, column 2.</summary>
    public float M32;
    /// <summary>Row 3, column 3.</summary>
    public float M33;
    /// <summary>Row 3, column 4.</summary>
    public float M34;
    /// <summary>Row 4, column 1 (translation X).</summary>
    public float M41;
    /// <summary>Row 4, column 2 (translation Y).</summary>
    public float M42;
    /// <summary>Row 4, column 3 (translation Z).</summary>
    public float M43;
    /// <summary>Row 4, column 4.</summary>
    public float M44;

    /// <summary>A matrix from its sixteen values, row by row.</summary>
    public Matrix(float m11, float m12, float m13, float m14, float m21, float m22, float m23, float m24,
        float m31, float m32, float m33, float m34, float m41, float m42, float m43, float m44)
    {
        M11 = m11; M12 = m12; M13 = m13; M14 = m14;
        M21 = m21; M22 = m22; M23 = m23; M24 = m24;
        M31 = m31; M32 = m32; M33 = m33; M34 = m34;
        M41 = m41; M42 = m42; M43 = m43; M44 = m44;
    }

    /// <summary>The identity matrix.</summary>
    public static Matrix Identity => new(1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f);

    /// <summary>The first row: the local X axis.</summary>
    public Vector3 Right
    {
        readonly get => new(M11, M12, M13);
        set { M11 = value.X; M12 = value.Y; M13 = value.Z; }
    }

    /// <summary>The second row: the local Y axis.</summary>
    public Vector3 Up
    {
        readonly get => new(M21, M22, M23);
        set { M21 = value.X; M22 = value.Y; M23 = value.Z; }
    }

    /// <summary>The negated third row: the direction the matrix faces (-Z).</summary>
    public Vector3 Forward
    {
        readonly get => new(-M31, -M32, -M33);
        set { M31 = -value.X; M32 = -value.Y; M33 = -value.Z; }
    }

    /// <summary>The third row: the local +Z axis.</summary>
    public Vector3 Backward
    {
        readonly get => new(M31, M32, M33);
        set { M31 = value.X; M32 = value.Y; M33 = value.Z; }
    }

    /// <summary>The fourth row's first three values: the translation.</summary>
    public Vector3 Translation
    {
        readonly get => new(M41, M42, M43);
        set { M41 = value.X; M42 = value.Y; M43 = value.Z; }
    }

    /// <summary>The determinant.</summary>
    public readonly float Determinant() => ToNumerics().GetDeterminant();

    /// <summary>The inverse (NaN values for a singular matrix, with no exception, as XNA gives).</summary>
    public static Matrix Invert(Matrix matrix)
    {
        Numerics.Matrix4x4.Invert(matrix.ToNumerics(), out Numerics.Matrix4x4 inverse);
        return From(inverse);
    }

    /// <summary>Element-wise linear interpolation.</summary>
    public static Matrix Lerp(Matrix a, Matrix b, float amount) => From(Numerics.Matrix4x4.Lerp(a.ToNumerics(), b.ToNumerics(), amount));

    /// <summary>A translation.</summary>
    public static Matrix CreateTranslation(Vector3 position) => From(Numerics.Matrix4x4.CreateTranslation(position.ToNumerics()));

    /// <summary>A translation.</summary>
    public static Matrix CreateTranslation(float x, float y, float z) => From(Numerics.Matrix4x4.CreateTranslation(x, y, z));

    /// <summary>A uniform scale.</summary>
    public static Matrix CreateScale(float scale) => From(Numerics.Matrix4x4.CreateScale(scale));

    /// <summary>A scale per axis.</summary>
    public static Matrix CreateScale(float x, float y, float z) => From(Numerics.Matrix4x4.CreateScale(x, y, z));

    /// <summary>A scale per axis.</summary>
    public static Matrix CreateScale(Vector3 scales) => From(Numerics.Matrix4x4.CreateScale(scales.ToNumerics()));

    /// <summary>A rotation about X (counter-clockwise looking down the axis toward the origin).</summary>
    public static Matrix CreateRotationX(float radians) => From(Numerics.Matrix4x4.CreateRotationX(radians));

    /// <summary>A rotation about Y.</summary>
    public static Matrix CreateRotationY(float radians) => From(Numerics.Matrix4x4.CreateRotationY(radians));

    /// <summary>A rotation of <paramref name="angle"/> radians about an axis.</summary>
    public static Matrix CreateFromAxisAngle(Vector3 axis, float angle) => From(Numerics.Matrix4x4.CreateFromAxisAngle(axis.ToNumerics(), angle));

    /// <summary>The rotation a quaternion describes.</summary>
    public static Matrix CreateFromQuaternion(Quaternion quaternion) => From(Numerics.Matrix4x4.CreateFromQuaternion(quaternion.ToNumerics()));

    /// <summary>A right-handed view matrix looking from <paramref name="cameraPosition"/> at <paramref name="cameraTarget"/>.</summary>
    public static Matrix CreateLookAt(Vector3 cameraPosition, Vector3 cameraTarget, Vector3 cameraUpVector) =>
        From(Numerics.Matrix4x4.CreateLookAt(cameraPosition.ToNumerics(), cameraTarget.ToNumerics(), cameraUpVector.ToNumerics()));

    /// <summary>
    /// A right-handed perspective projection with depth mapped to [0, 1]; throws for a field of view outside
    /// (0, π) or planes that are not 0 &lt; near &lt; far, as XNA does.
    /// </summary>
    public static Matrix CreatePerspectiveFieldOfView(float fieldOfView, float aspectRatio, float nearPlaneDistance,
        float farPlaneDistance) =>
        From(Numerics.Matrix4x4.CreatePerspectiveFieldOfView(fieldOfView, aspectRatio, nearPlaneDistance, farPlaneDistance));

    /// <summary>A right-handed orthographic projection of a box given by its sides.</summary>
    public static Matrix CreateOrthographicOffCenter(float left, float right, float bottom, float top,
        float zNearPlane, float zFarPlane) =>
        From(Numerics.Matrix4x4.CreateOrthographicOffCenter(left, right, bottom, top, zNearPlane, zFarPlane));

    /// <summary>A world matrix at <paramref name="position"/> facing <paramref name="forward"/> with <paramref name="up"/> as up.</summary>
    public static Matrix CreateWorld(Vector3 position, Vector3 forward, Vector3 up) =>
        From(Numerics.Matrix4x4.CreateWorld(position.ToNumerics(), forward.ToNumerics(), up.ToNumerics()));

    /// <summary>
    /// A billboard at <paramref name="objectPosition"/> that turns only about <paramref name="rotateAxis"/> to face
    /// the camera. When the camera sits on the object, <paramref name="cameraForwardVector"/> (or Forward) gives
    /// the facing; when the facing runs along the axis, <paramref name="objectForwardVector"/> (or Forward, or
    /// Right when Forward also runs along it) stands in, as XNA does.
    /// </summary>
    public static Matrix CreateConstrainedBillboard(Vector3 objectPosition, Vector3 cameraPosition, Vector3 rotateAxis,
        Vector3? cameraForwardVector, Vector3? objectForwardVector)
    {
        // cos(3.5°): closer than this to the axis, the facing cannot fix the turn.
        const float Parallel = 0.9982547f;
        Vector3 toObject = objectPosition - cameraPosition;
        float lengthSquared = toObject.LengthSquared();
        toObject = lengthSquared < 0.0001f
            ? cameraForwardVector.HasValue ? -cameraForwardVector.Value : Vector3.Forward
            : toObject * (1f / MathF.Sqrt(lengthSquared));

        Vector3 right, backward;
        if (MathF.Abs(Vector3.Dot(rotateAxis, toObject)) > Parallel)
        {
            backward = objectForwardVector ?? Vector3.Forward;
            if (MathF.Abs(Vector3.Dot(rotateAxis, backward)) > Parallel)
                backward = MathF.Abs(Vector3.Dot(rotateAxis, Vector3.Forward)) > Parallel ? Vector3.Right : Vector3.Forward;
            right = Vector3.Normalize(Vector3.Cross(rotateAxis, backward));
            backward = Vector3.Normalize(Vector3.Cross(right, rotateAxis));
        }
        else
        {
            right = Vector3.Normalize(Vector3.Cross(rotateAxis, toObject));
            backward = Vector3.Normalize(Vector3.Cross(right, rotateAxis));
        }

        return new Matrix(right.X, right.Y, right.Z, 0f, rotateAxis.X, rotateAxis.Y, rotateAxis.Z, 0f,
            backward.X, backward.Y, backward.Z, 0f, objectPosition.X, objectPosition.Y, objectPosition.Z, 1f);
    }

    /// <summary>The product: first <paramref name="a"/>, then <paramref name="b"/> (row vectors).</summary>
    public static Matrix operator *(Matrix a, Matrix b) => From(Numerics.Matrix4x4.Multiply(a.ToNumerics(), b.ToNumerics()));

    /// <summary>Exact equality of all sixteen values.</summary>
    public static bool operator ==(Matrix a, Matrix b) => a.ToNumerics() == b.ToNumerics();

    /// <summary>Any value differs.</summary>
    public static bool operator !=(Matrix a, Matrix b) => !(a == b);

    /// <summary>The same matrix as System.Numerics holds it (same layout and convention).</summary>
    internal readonly Numerics.Matrix4x4 ToNumerics() => Unsafe.As<Matrix, Numerics.Matrix4x4>(ref Unsafe.AsRef(in this));

    /// <summary>A System.Numerics matrix as XNA's (same layout and convention).</summary>
    internal static Matrix From(Numerics.Matrix4x4 value) => Unsafe.As<Numerics.Matrix4x4, Matrix>(ref value);

    /// <inheritdoc/>
    public readonly bool Equals(Matrix other) => this == other;

    /// <inheritdoc/>
    public override readonly bool Equals(object? obj) => obj is Matrix other && this == other;

    /// <inheritdoc/>
    public override readonly int GetHashCode() => ToNumerics().GetHashCode();

    /// <summary>XNA's text form, row by row.</summary>
    public override readonly string ToString() =>
        $"{{ {{M11:{M11} M12:{M12} M13:{M13} M14:{M14}}} {{M21:{M21} M22:{M22} M23:{M23} M24:{M24}}} " +
        $"{{M31:{M31} M32:{M32} M33:{M33} M34:{M34}}} {{M41:{M41} M42:{M42} M43:{M43} M44:{M44}}} }}";
}
