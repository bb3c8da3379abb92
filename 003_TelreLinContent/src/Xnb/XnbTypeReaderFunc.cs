namespace TelreLin.Content.Xnb;

/// <summary>
/// A type reader's implementation: reads one object of its type from the object section, at the
/// reader's position, and returns it (boxed where it is a value).
/// </summary>
public delegate object? XnbTypeReaderFunc(XnbContentReader reader);
