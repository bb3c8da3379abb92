namespace TelreLin.Content.Xnb;

public sealed partial class XnbUnsupportedReaderException
{
    /// <summary>
    /// A file's type-reader table names <paramref name="readerKey"/>, which the registry has no
    /// implementation for.
    /// </summary>
    public XnbUnsupportedReaderException(string readerKey)
        : base($"no reader for XNB type reader '{readerKey}'")
    {
        ReaderKey = readerKey;
    }
}
