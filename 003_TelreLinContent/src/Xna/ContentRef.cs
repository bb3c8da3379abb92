using System;

namespace TelreLin.Content.Xna;

/// <summary>
/// A reference carried by parent content records for an XNB (XNA binary) child
/// (texture, font, effect, or model).
/// </summary>
/// <remarks>
/// XNA content has two distinct ways to hold a sub-object reference, and we model
/// both so records stay serialisation-agnostic:
/// <list type="bullet">
///   <item><term>Inline</term><description>The child is a nested XNB (its own header +
///   type string + data) embedded in the parent's byte stream.</description></item>
///   <item><term>External</term><description>The parent stores an <see cref="ExternalReference"/>
///   — a string path that gets resolved against the consumer's baseDirectory at
///   runtime. Carried through content without being loaded.</description></item>
/// </list>
/// </remarks>
public readonly record struct ContentRef<T> : IEquatable<ContentRef<T>>
    where T : class
{
    private readonly T? inline;
    private readonly ExternalReference? external;

    /// <summary>
    /// Private so every instance comes from a factory, which keeps inline and external from both
    /// being set.
    /// </summary>
    private ContentRef(T? inline, ExternalReference? external)
    {
        this.inline = inline;
        this.external = external;
    }

    public T? Inline => this.inline;
    public ExternalReference? External => this.external;

    /// <summary>
    /// Only a default(ContentRef&lt;T&gt;) reports null, because both factories reject null
    /// arguments and each sets exactly one side.
    /// </summary>
    public bool IsNull => this.inline is null && this.external is null;

    /// <summary>Build a reference that holds an embedded inline child.</summary>
    public static ContentRef<T> FromInline(T inline)
    {
        // The throw comes before construction, so a half-built reference never escapes.
        T resolved = inline ?? throw new ArgumentNullException(nameof(inline));
        return new ContentRef<T>(resolved, null);
    }

    /// <summary>Build a reference that holds an external path resolved at runtime.</summary>
    public static ContentRef<T> FromExternal(ExternalReference external)
    {
        return new ContentRef<T>(null, external ?? throw new ArgumentNullException(nameof(external)));
    }
}
