// A stand-in for FNA (the XNA 4.0 framework): the reader of D3D9 effect binaries behind Effect.
using System.Buffers.Binary;
using System.Text;

namespace Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Reads the parameter and technique tables of a compiled D3D9 effect (fx_2_0), the bytecode XNA's Effect
/// takes. The file is the tag 0xFEFF0901 and the offset of the tables; every offset after that counts
/// from the end of those two words. The tables are the parameter count, the technique count, a word of
/// unknown use and the object count, then each parameter (type offset, value offset, flags, annotation
/// count and two words per annotation), then each technique (name offset, annotation count, pass count,
/// annotations, and per pass its name offset, annotation and state counts, annotations and four words per
/// state). A type is the parameter type, class, name and semantic offsets and element count, then rows
/// and columns for numbers or a member count (the members' types follow inline) for structures. XNA's
/// own content pipeline puts a header of its own before the effect (0xBCF00BCF and its length); it is skipped.
/// </summary>
internal sealed class EffectBinary
{
    private const uint EffectTag = 0xFEFF0901;
    private const uint XnaHeaderTag = 0xBCF00BCF;

    // D3DXPARAMETER_CLASS and D3DXPARAMETER_TYPE values.
    private const uint ClassScalar = 0, ClassVector = 1, ClassMatrixRows = 2, ClassMatrixColumns = 3, ClassObject = 4, ClassStruct = 5;
    private const uint TypeTextureCube = 9, TypeSampler = 10, TypeSamplerCube = 14;

    private readonly byte[] data;
    private readonly int start;

    private EffectBinary(byte[] data, int start)
    {
        this.data = data;
        this.start = start;
    }

    /// <summary>The parameters the effect declares (samplers and shaders are not parameters to XNA).</summary>
    public List<EffectParameter> Parameters { get; } = [];

    /// <summary>Each technique's name and its passes' names, in order.</summary>
    public List<(string Name, List<string> Passes)> Techniques { get; } = [];

    /// <summary>Reads <paramref name="code"/>; throws InvalidOperationException when it is not an effect binary, or is cut short.</summary>
    public static EffectBinary Read(byte[] code)
    {
        try
        {
            int at = 0;
            if (code.Length >= 8 && BinaryPrimitives.ReadUInt32LittleEndian(code) == XnaHeaderTag)
                at = (int)BinaryPrimitives.ReadUInt32LittleEndian(code.AsSpan(4));
            if (code.Length < at + 8 || BinaryPrimitives.ReadUInt32LittleEndian(code.AsSpan(at)) != EffectTag)
                throw new InvalidOperationException("the bytecode is not a D3D9 effect (fx_2_0)");
            var binary = new EffectBinary(code, at + 8);
            binary.ReadTables(checked((int)binary.Word(-4)));
            return binary;
        }
        catch (Exception e) when (e is ArgumentOutOfRangeException or ArgumentException or OverflowException or IndexOutOfRangeException)
        {
            throw new InvalidOperationException("the effect bytecode is cut short or damaged", e);
        }
    }

    private void ReadTables(int tables)
    {
        int at = tables;
        int parameterCount = (int)Next(ref at), techniqueCount = (int)Next(ref at);
        at += 8; // a word of unknown use, then the object count
        for (int i = 0; i < parameterCount; i++)
        {
            int type = (int)Next(ref at), value = (int)Next(ref at);
            at += 4; // flags
            int annotations = (int)Next(ref at);
            at += 8 * annotations;
            int typeAt = type;
            Shape shape = ReadShape(ref typeAt);
            if (shape.Exposed)
                Parameters.Add(Build(shape, value));
        }
        for (int t = 0; t < techniqueCount; t++)
        {
            string name = Name((int)Next(ref at));
            int techniqueAnnotations = (int)Next(ref at), passCount = (int)Next(ref at);
            at += 8 * techniqueAnnotations;
            var passes = new List<string>();
            for (int p = 0; p < passCount; p++)
            {
                passes.Add(Name((int)Next(ref at)));
                int passAnnotations = (int)Next(ref at), states = (int)Next(ref at);
                at += 8 * passAnnotations + 16 * states;
            }
            Techniques.Add((name, passes));
        }
    }

    /// <summary>A parameter's declared shape, read from its type record.</summary>
    private sealed record Shape(uint Type, uint Class, string Name, int Elements, int Rows, int Columns,
        List<Shape> Members)
    {
        /// <summary>Numbers, strings and textures are parameters; samplers and shaders are not, to XNA.</summary>
        public bool Exposed => Type <= TypeTextureCube;

        /// <summary>Floats one element takes in the value store (objects take none).</summary>
        public int ElementSize => Class switch
        {
            ClassStruct => Members.Sum(m => m.Size),
            ClassObject => 0,
            _ => Rows * Columns,
        };

        /// <summary>Floats the whole parameter takes.</summary>
        public int Size => ElementSize * Math.Max(1, Elements);
    }

    private Shape ReadShape(ref int at)
    {
        uint type = Next(ref at), cls = Next(ref at);
        string name = Name((int)Next(ref at));
        Next(ref at); // the semantic's offset, which nothing reads
        int elements = (int)Next(ref at), rows = 0, columns = 0;
        var members = new List<Shape>();
        if (cls <= ClassMatrixColumns)
        {
            columns = (int)Next(ref at);
            rows = (int)Next(ref at);
        }
        else if (cls == ClassStruct)
        {
            int count = (int)Next(ref at);
            for (int i = 0; i < count; i++)
                members.Add(ReadShape(ref at));
        }
        else if (cls != ClassObject)
        {
            throw new InvalidOperationException($"parameter {name} has an unknown class {cls}");
        }
        return new Shape(type, cls, name, elements, rows, columns, members);
    }

    /// <summary>Builds the parameter and its initial value (read from <paramref name="valueAt"/>) over one store.</summary>
    private EffectParameter Build(Shape shape, int valueAt)
    {
        var store = new float[shape.Size];
        int read = valueAt, filled = 0;
        ReadValue(shape, store, ref read, ref filled);
        return Instantiate(shape, store, 0, shape.Elements);
    }

    private void ReadValue(Shape shape, float[] store, ref int at, ref int filled)
    {
        for (int element = 0; element < Math.Max(1, shape.Elements); element++)
        {
            switch (shape.Class)
            {
                case ClassStruct:
                    foreach (Shape member in shape.Members)
                        ReadValue(member, store, ref at, ref filled);
                    break;
                case ClassObject:
                    // Samplers keep a state count and four words per state; other objects an object index.
                    if (shape.Type is >= TypeSampler and <= TypeSamplerCube)
                    {
                        int states = (int)Next(ref at);
                        at += 16 * states;
                    }
                    else
                        at += 4;
                    break;
                default:
                    for (int i = 0; i < shape.Rows * shape.Columns; i++)
                    {
                        uint word = Next(ref at);
                        // Booleans and integers are stored as integers, floats as floats.
                        store[filled++] = shape.Type == 3 ? BitConverter.UInt32BitsToSingle(word) : (int)word;
                    }
                    break;
            }
        }
    }

    private static EffectParameter Instantiate(Shape shape, float[] store, int offset, int elements)
    {
        var elementList = new List<EffectParameter>();
        for (int i = 0; i < elements; i++)
            elementList.Add(Instantiate(shape, store, offset + i * shape.ElementSize, 0));
        return new EffectParameter(shape.Name, XnaClass(shape.Class), (EffectParameterType)shape.Type,
            shape.Rows, shape.Columns, store, offset, elementList);
    }

    private static EffectParameterClass XnaClass(uint cls) => cls switch
    {
        ClassScalar => EffectParameterClass.Scalar,
        ClassVector => EffectParameterClass.Vector,
        ClassMatrixRows or ClassMatrixColumns => EffectParameterClass.Matrix,
        ClassObject => EffectParameterClass.Object,
        _ => EffectParameterClass.Struct,
    };

    /// <summary>The word at <paramref name="at"/> (relative to the tables' base), moving past it.</summary>
    private uint Next(ref int at)
    {
        uint word = Word(at);
        at += 4;
        return word;
    }

    private uint Word(int at) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(start + at, 4));

    /// <summary>A string stored as its byte length (the terminating zero included) and its bytes; offset 0 or length 0 is empty.</summary>
    private string Name(int at)
    {
        if (at == 0)
            return string.Empty;
        int length = (int)Word(at);
        if (length == 0)
            return string.Empty;
        ReadOnlySpan<byte> bytes = data.AsSpan(start + at + 4, length);
        int end = bytes.IndexOf((byte)0);
        return Encoding.Latin1.GetString(end < 0 ? bytes : bytes[..end]);
    }
}
