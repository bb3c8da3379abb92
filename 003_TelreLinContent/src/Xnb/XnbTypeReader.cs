namespace TelreLin.Content.Xnb;

/// <summary>
/// One entry in an XNB file's reader table: a type reader's name and version, as written by the
/// content pipeline.
/// </summary>
public sealed record XnbTypeReader(string Name, int Version)
{
    /// <summary>
    /// The name without its namespace and assembly reference; generic arguments are kept whole.
    /// </summary>
    public string ShortName
    {
        get
        {
            // Only the first "[[" and the last "]]" count, so nested argument lists stay inside
            // the kept span.
            var instanceStart = Name.IndexOf("[[", StringComparison.Ordinal);
            var instanceEnd = instanceStart < 0 ? -1 : Name.LastIndexOf("]]", StringComparison.Ordinal);
            if (instanceEnd <= instanceStart)
                instanceStart = -1; // a stray "[[" that is not the balanced pair that opens the argument list
            var end = instanceStart >= 0
                ? instanceEnd + 2 // keep the enclosed argument list whole
                : Name.IndexOf(',');
            // Without an argument list the name is cut at the first comma, dropping the assembly
            // reference. With no comma, or a comma first, the whole name is kept.
            var name = end > 0 ? Name[..end] : Name;
            if (name.Length is 0)
                return name;
            // The search for the last dot starts before the argument list, so dots inside
            // arguments are ignored. "Microsoft.Xna.Framework.Content.ListReader`1[[System.Int32,
            // mscorlib]], Microsoft.Xna.Framework" gives "ListReader`1[[System.Int32, mscorlib]]".
            var last = name.LastIndexOf('.', Math.Min(instanceStart >= 0 ? instanceStart : name.Length - 1, name.Length - 1));
            return name[(last + 1)..];
        }
    }

    /// <summary>
    /// The registry key: the type name without namespace or assembly, with its generic arguments
    /// and array marks, when <see cref="Name"/> parses to one; otherwise the whole
    /// <see cref="Name"/>.
    /// </summary>
    public string Key
    {
        get
        {
            var position = 0;
            var shortName = TypeKey(Name, ref position);
            var rest = Name.AsSpan(position).TrimStart();
            // Anything left other than an assembly reference means the name did not parse, and the
            // raw Name becomes the key. The ListReader name above keys as "ListReader<Int32>".
            return shortName is not null && (rest.IsEmpty || rest[0] is ',') ? shortName : Name;
        }
    }

    /// <summary>
    /// <paramref name="name"/> parsed as a type from <paramref name="position"/>: the part after
    /// the last dot, followed by its generic arguments and array marks; <c>null</c> when no usable
    /// name is there. The generic arguments themselves parse with this same grammar.
    /// </summary>
    private static string? TypeKey(string name, ref int position)
    {
        var start = position;
        while (position < name.Length && name[position] is not (',' or '[' or ']' or '`')) position++;
        var type = name[start..position].Trim();
        if (type.Length is 0)
            return null;
        var key = type[(type.LastIndexOf('.') + 1)..];
        // The arity after the backtick must match the number of parsed arguments; otherwise the
        // whole key falls back to Name.
        if (position < name.Length && name[position] is '`')
        {
            position++;
            var digits = position;
            while (position < name.Length && char.IsAsciiDigit(name[position])) position++;
            if (!int.TryParse(name.AsSpan(digits, position - digits), out var arity) || arity < 1)
                return null;
            var arguments = GenericArguments(name, ref position);
            if (arguments is null || arguments.Count != arity)
                return null;
            key += $"<{string.Join(',', arguments)}>";
        }
        // Each "[]" pair adds an array mark, so "Int32[][]" keeps both.
        while (position + 1 < name.Length && name[position] is '[' && name[position + 1] is ']')
        {
            key += "[]";
            position += 2;
        }
        return key;
    }

    /// <summary>
    /// The generic arguments the pipeline writes with the instance syntax: one <c>[inner,
    /// assembly]</c> per argument, and <c>null</c> on anything that is not one.
    /// </summary>
    private static List<string>? GenericArguments(string name, ref int position)
    {
        if (position >= name.Length || name[position] is not '[')
            return null;
        position++;
        var arguments = new List<string>();
        while (true)
        {
            if (position >= name.Length || name[position] is not '[')
                return null;
            position++;
            // Each argument is a type name parsed by recursing into TypeKey. Its own assembly
            // reference is then skipped up to its closing bracket.
            if (TypeKey(name, ref position) is not { } argument || !SkipAssembly(name, ref position))
                return null;
            arguments.Add(argument);
            if (position >= name.Length || name[position] is not ',')
                break;
            position++;
        }
        if (position >= name.Length || name[position] is not ']')
            return null;
        position++;
        return arguments;
    }

    /// <summary>
    /// Past an argument's assembly reference; argument lists nest, as an argument may itself
    /// carry one.
    /// </summary>
    private static bool SkipAssembly(string name, ref int position)
    {
        // Brackets opened inside the assembly part are counted, so only the argument's own closing
        // bracket ends the skip.
        var nesting = 0;
        while (position < name.Length)
        {
            switch (name[position])
            {
                case '[':
                    nesting++;
                    break;
                case ']' when nesting is 0:
                    position++;
                    return true;
                case ']':
                    nesting--;
                    break;
            }
            position++;
        }
        // The input ended before that closing bracket.
        return false;
    }
}
