// The stand-in Magicka install's writer (see Program.cs): compiled D3D9 effects (fx_2_0) that
// declare their names and hold no shaders.
using System.Buffers.Binary;
using System.Text;
using TelreLin.Tests.Content;

namespace TelreLin.StandIn;

/// <summary>
/// Writes compiled D3D9 effects (fx_2_0) that declare parameters and techniques and hold no
/// shaders: what the stand-in's renderer asks an effect for is its names, since its draw calls
/// draw nothing. The layout is the one the effect readers take: the tag and the offset of the
/// tables, then the strings, type records and values, then the tables (parameters, techniques
/// with their passes) and the empty object and resource lists; every offset counts from after the
/// first two words.
/// </summary>
internal static class EffectsFx
{
    private const uint Tag = 0xFEFF0901;

    // D3DXPARAMETER_CLASS and D3DXPARAMETER_TYPE values.
    private const uint Scalar = 0, Vector = 1, MatrixRows = 2, Object = 4;
    private const uint Bool = 1, Int = 2, Float = 3, Texture = 5, Texture2D = 7, Texture3D = 8, TextureCube = 9;

    /// <summary>Marks a parameter shared between effects, as the renderer's globals are.</summary>
    private const uint SharedFlag = 1;

    /// <summary>One declared parameter: its type record's words and the words of its value.</summary>
    private sealed record Parameter(string Name, uint Type, uint Class, int Columns, int Rows, int Elements, bool Shared);

    /// <summary>
    /// An effect XNB (XNA 3.1's EffectReader) over <see cref="Effect"/>.
    /// </summary>
    public static byte[] Xnb(string parameters, params string[] techniques)
    {
        byte[] effect = Effect(parameters, techniques);
        var xnb = new XnbWriter();
        return xnb.Id(xnb.Reader("Microsoft.Xna.Framework.Content.EffectReader"))
            .UInt((uint)effect.Length).Bytes(effect).Uncompressed();
    }

    /// <summary>
    /// The effect declaring <paramref name="parameters"/>, written as HLSL declarations
    /// ("shared float4x4 View, Projection; texture Texture; float4 Points[16]": bool, int, float,
    /// floatN, float4x4, texture, texture2D, texture3D, textureCUBE), and <paramref name="techniques"/>,
    /// each "Name" (one pass, "Pass0") or "Name: PassA, PassB".
    /// </summary>
    public static byte[] Effect(string parameters, params string[] techniques)
    {
        var declared = Parse(parameters);
        var words = new List<uint> { 0 }; // offset 0 is "no name"
        var names = new Dictionary<string, uint>(StringComparer.Ordinal);
        uint Text(string text)
        {
            if (names.TryGetValue(text, out uint known)) return known;
            uint at = (uint)words.Count * 4;
            byte[] bytes = Encoding.ASCII.GetBytes(text + "\0");
            words.Add((uint)bytes.Length);
            var padded = new byte[(bytes.Length + 3) & ~3];
            bytes.CopyTo(padded, 0);
            for (int i = 0; i < padded.Length; i += 4) words.Add(BinaryPrimitives.ReadUInt32LittleEndian(padded.AsSpan(i)));
            return names[text] = at;
        }

        // Each texture's value is the id of the object it stands for; ids start at 1.
        uint objects = 1;
        var records = new List<(uint Type, uint Value, uint Flags)>();
        foreach (var p in declared)
        {
            uint name = Text(p.Name);
            uint type = (uint)words.Count * 4;
            words.AddRange([p.Type, p.Class, name, 0, (uint)p.Elements]);
            if (p.Class != Object) words.AddRange([(uint)p.Columns, (uint)p.Rows]);
            uint value = (uint)words.Count * 4;
            for (int element = 0; element < Math.Max(1, p.Elements); element++)
            {
                if (p.Class == Object) words.Add(objects++);
                else words.AddRange(new uint[p.Columns * p.Rows]);
            }
            records.Add((type, value, p.Shared ? SharedFlag : 0));
        }

        var passes = techniques.Select(t =>
        {
            string[] parts = t.Split(':', 2);
            string[] passNames = parts.Length > 1 ? parts[1].Split(',', StringSplitOptions.TrimEntries) : ["Pass0"];
            return (Name: Text(parts[0].Trim()), Passes: passNames.Select(Text).ToArray());
        }).ToArray();

        uint tables = (uint)words.Count * 4;
        words.AddRange([(uint)records.Count, (uint)passes.Length, 0, objects]);
        foreach (var (type, value, flags) in records) words.AddRange([type, value, flags, 0]);
        foreach (var (name, list) in passes)
        {
            words.AddRange([name, 0, (uint)list.Length]);
            foreach (uint pass in list) words.AddRange([pass, 0, 0]); // no annotations, no states
        }
        words.AddRange([0, 0]); // no object data, no shaders

        var effect = new byte[8 + words.Count * 4];
        BinaryPrimitives.WriteUInt32LittleEndian(effect, Tag);
        BinaryPrimitives.WriteUInt32LittleEndian(effect.AsSpan(4), tables);
        for (int i = 0; i < words.Count; i++) BinaryPrimitives.WriteUInt32LittleEndian(effect.AsSpan(8 + i * 4), words[i]);
        return effect;
    }

    /// <summary>Reads the declarations: statements split by ';', names by ','.</summary>
    private static List<Parameter> Parse(string declarations)
    {
        var parameters = new List<Parameter>();
        foreach (string statement in declarations.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            string[] head = statement.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            bool shared = head[0] == "shared";
            string type = shared ? head[1] : head[0];
            string list = string.Join(' ', head.Skip(shared ? 2 : 1));
            foreach (string entry in list.Split(',', StringSplitOptions.TrimEntries))
            {
                // "Name[16]" declares an array of 16.
                int bracket = entry.IndexOf('[');
                string name = bracket < 0 ? entry : entry[..bracket];
                int elements = bracket < 0 ? 0 : int.Parse(entry[(bracket + 1)..^1]);
                parameters.Add(Shape(type, name, elements, shared));
            }
        }
        return parameters;
    }

    private static Parameter Shape(string type, string name, int elements, bool shared) => type switch
    {
        "bool" => new(name, Bool, Scalar, 1, 1, elements, shared),
        "int" => new(name, Int, Scalar, 1, 1, elements, shared),
        "float" => new(name, Float, Scalar, 1, 1, elements, shared),
        "float2" or "float3" or "float4" => new(name, Float, Vector, type[^1] - '0', 1, elements, shared),
        "float4x4" => new(name, Float, MatrixRows, 4, 4, elements, shared),
        "texture" => new(name, Texture, Object, 0, 0, elements, shared),
        "texture2D" => new(name, Texture2D, Object, 0, 0, elements, shared),
        "texture3D" => new(name, Texture3D, Object, 0, 0, elements, shared),
        "textureCUBE" => new(name, TextureCube, Object, 0, 0, elements, shared),
        _ => throw new ArgumentException($"no parameter type {type} (for {name})"),
    };
}
