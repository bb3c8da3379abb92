// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>
/// A uniform an effect declares: its name, shape and type as the effect binary gives them, and the value set
/// on it (starting from the binary's initial value). Array elements are parameters too, and share their
/// parent's storage, so setting the array sets its elements.
/// </summary>
public sealed class EffectParameter
{
    private readonly float[] store;
    private readonly int offset;
    private object? objectValue;

    internal EffectParameter(string name, EffectParameterClass parameterClass,
        EffectParameterType parameterType, int rowCount, int columnCount, float[] store, int offset,
        IReadOnlyList<EffectParameter> elements)
    {
        Name = name;
        ParameterClass = parameterClass;
        ParameterType = parameterType;
        RowCount = rowCount;
        ColumnCount = columnCount;
        this.store = store;
        this.offset = offset;
        Elements = new EffectParameterCollection(elements);
    }

    /// <summary>The name the effect gives it.</summary>
    public string Name { get; }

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

    /// <summary>The 2D texture bound to a texture parameter (null when none is, or another kind is).</summary>
    public Texture2D? GetValueTexture2D() => objectValue as Texture2D;

    /// <summary>The number of floats one value of this shape takes.</summary>
    private int Size => RowCount * ColumnCount;

    private void Write(ReadOnlySpan<float> values)
    {
        Numeric();
        values[..Math.Min(values.Length, Size)].CopyTo(store.AsSpan(offset));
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
