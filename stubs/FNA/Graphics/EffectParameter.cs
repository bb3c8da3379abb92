// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>
/// A uniform an effect declares: its name, shape and type as the effect binary gives them, and the value set
/// on it (starting from the binary's initial value). Array elements and structure members are parameters
/// too, and share their parent's storage, so setting the array and reading an element agree.
/// </summary>
public sealed class EffectParameter
{
    private readonly float[] store;
    private readonly int offset;
    private object? objectValue;

    internal EffectParameter(string name, string semantic, EffectParameterClass parameterClass,
        EffectParameterType parameterType, int rowCount, int columnCount, float[] store, int offset,
        IReadOnlyList<EffectParameter> elements, IReadOnlyList<EffectParameter> structureMembers)
    {
        Name = name;
        Semantic = semantic;
        ParameterClass = parameterClass;
        ParameterType = parameterType;
        RowCount = rowCount;
        ColumnCount = columnCount;
        this.store = store;
        this.offset = offset;
        Elements = new EffectParameterCollection(elements);
        StructureMembers = new EffectParameterCollection(structureMembers);
    }

    /// <summary>The name the effect gives it.</summary>
    public string Name { get; }

    /// <summary>Its semantic (empty when it has none).</summary>
    public string Semantic { get; }

    /// <summary>Its shape: scalar, vector, matrix, object or structure.</summary>
    public EffectParameterClass ParameterClass { get; }

    /// <summary>Its element type.</summary>
    public EffectParameterType ParameterType { get; }

    /// <summary>Rows of a vector or matrix (1 for a scalar).</summary>
    public int RowCount { get; }

    /// <summary>Columns of a vector or matrix (1 for a scalar).</summary>
    public int ColumnCount { get; }

    /// <summary>The elements when it is an array (empty otherwise).</summary>
    public EffectParameterCollection Elements { get; }

    /// <summary>The members when it is a structure (empty otherwise).</summary>
    public EffectParameterCollection StructureMembers { get; }

    /// <summary>Sets a boolean (stored as 1 or 0).</summary>
    public void SetValue(bool value) => Write([value ? 1f : 0f]);

    /// <summary>Sets an integer.</summary>
    public void SetValue(int value) => Write([value]);

    /// <summary>Sets a float.</summary>
    public void SetValue(float value) => Write([value]);

    /// <summary>Sets a two-component vector.</summary>
    public void SetValue(Vector2 value) => Write([value.X, value.Y]);

    /// <summary>Sets a three-component vector.</summary>
    public void SetValue(Vector3 value) => Write([value.X, value.Y, value.Z]);

    /// <summary>Sets a four-component vector.</summary>
    public void SetValue(Vector4 value) => Write([value.X, value.Y, value.Z, value.W]);

    /// <summary>Sets a matrix: the parameter keeps the rows and columns it declares, row by row.</summary>
    public void SetValue(Matrix value)
    {
        Numeric();
        Span<float> all = [value.M11, value.M12, value.M13, value.M14, value.M21, value.M22, value.M23, value.M24,
            value.M31, value.M32, value.M33, value.M34, value.M41, value.M42, value.M43, value.M44];
        for (int row = 0; row < Math.Min(RowCount, 4); row++)
        for (int column = 0; column < Math.Min(ColumnCount, 4); column++)
            store[offset + row * ColumnCount + column] = all[row * 4 + column];
    }

    /// <summary>Sets the first elements of an array of matrices (as many as the array holds).</summary>
    public void SetValue(Matrix[] value)
    {
        ArgumentNullException.ThrowIfNull(value);
        for (int i = 0; i < Math.Min(value.Length, Elements.Count); i++)
            Elements[i].SetValue(value[i]);
    }

    /// <summary>Sets the first elements of an array of vectors (as many as the array holds).</summary>
    public void SetValue(Vector4[] value)
    {
        ArgumentNullException.ThrowIfNull(value);
        for (int i = 0; i < Math.Min(value.Length, Elements.Count); i++)
            Elements[i].SetValue(value[i]);
    }

    /// <summary>Binds a texture (or none) to a texture parameter.</summary>
    public void SetValue(Texture? value)
    {
        if (ParameterClass != EffectParameterClass.Object || ParameterType < EffectParameterType.Texture)
            throw new InvalidCastException($"{Name} is not a texture parameter");
        objectValue = value;
    }

    /// <summary>The value as a boolean (any non-zero value is true).</summary>
    public bool GetValueBoolean() => Read(1)[0] != 0f;

    /// <summary>The value as an integer.</summary>
    public int GetValueInt32() => (int)Read(1)[0];

    /// <summary>The value as a float.</summary>
    public float GetValueSingle() => Read(1)[0];

    /// <summary>The value as a two-component vector.</summary>
    public Vector2 GetValueVector2()
    {
        float[] v = Read(2);
        return new Vector2(v[0], v[1]);
    }

    /// <summary>The value as a three-component vector.</summary>
    public Vector3 GetValueVector3()
    {
        float[] v = Read(3);
        return new Vector3(v[0], v[1], v[2]);
    }

    /// <summary>The value as a four-component vector.</summary>
    public Vector4 GetValueVector4()
    {
        float[] v = Read(4);
        return new Vector4(v[0], v[1], v[2], v[3]);
    }

    /// <summary>The value as a matrix: the declared rows and columns, the rest zero.</summary>
    public Matrix GetValueMatrix()
    {
        Numeric();
        var all = new float[16];
        for (int row = 0; row < Math.Min(RowCount, 4); row++)
        for (int column = 0; column < Math.Min(ColumnCount, 4); column++)
            all[row * 4 + column] = store[offset + row * ColumnCount + column];
        return new Matrix(all[0], all[1], all[2], all[3], all[4], all[5], all[6], all[7],
            all[8], all[9], all[10], all[11], all[12], all[13], all[14], all[15]);
    }

    /// <summary>The first <paramref name="count"/> elements of an array of matrices.</summary>
    public Matrix[] GetValueMatrixArray(int count) => Elements.Take(count).Select(e => e.GetValueMatrix()).ToArray();

    /// <summary>The first <paramref name="count"/> elements of an array of vectors.</summary>
    public Vector4[] GetValueVector4Array(int count) => Elements.Take(count).Select(e => e.GetValueVector4()).ToArray();

    /// <summary>The 2D texture bound to a texture parameter (null when none is, or another kind is).</summary>
    public Texture2D? GetValueTexture2D() => objectValue as Texture2D;

    /// <summary>The number of floats one value of this shape takes.</summary>
    private int Size => RowCount * ColumnCount;

    private void Write(ReadOnlySpan<float> values)
    {
        Numeric();
        values[..Math.Min(values.Length, Size)].CopyTo(store.AsSpan(offset));
    }

    private float[] Read(int count)
    {
        Numeric();
        var values = new float[count];
        store.AsSpan(offset, Math.Min(count, Size)).CopyTo(values);
        return values;
    }

    /// <summary>
    /// Refuses a number for a texture or structure, as XNA does; on an array, a single value lands in the
    /// first element, where FNA writes it.
    /// </summary>
    private void Numeric()
    {
        if (ParameterClass is EffectParameterClass.Object or EffectParameterClass.Struct)
            throw new InvalidCastException($"{Name} is a {ParameterClass} parameter, not a number");
    }
}
