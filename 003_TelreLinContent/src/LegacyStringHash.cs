namespace TelreLin.Content;

/// <summary>
/// The string hash the original game keys its names by: the 32-bit .NET Framework
/// <c>String.GetHashCode</c>, which the files' hashed ids were made with. Today's runtime hashes
/// strings differently on every run, so the old algorithm is kept here.
/// </summary>
public static class LegacyStringHash
{
    /// <summary>
    /// The hash of <paramref name="text"/> as it is, case included. The characters are taken in
    /// pairs as 32-bit words, two pairs per round, and the string's terminating zero counts as a
    /// character where a pair runs past the end.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="text"/> is null.</exception>
    public static int Compute(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Unchecked: the algorithm relies on the arithmetic wrapping.
        unchecked
        {
            int hash1 = (5381 << 16) + 5381;
            int hash2 = hash1;
            int index = 0;
            int length = text.Length;
            while (length > 2)
            {
                hash1 = ((hash1 << 5) + hash1 + (hash1 >> 27)) ^ Pair(text, index);
                hash2 = ((hash2 << 5) + hash2 + (hash2 >> 27)) ^ Pair(text, index + 2);
                index += 4;
                length -= 4;
            }
            if (length > 0)
                hash1 = ((hash1 << 5) + hash1 + (hash1 >> 27)) ^ Pair(text, index);
            return hash1 + hash2 * 1566083941;
        }
    }

    /// <summary>
    /// The hash of <paramref name="text"/> lower-cased with the invariant culture, the form the
    /// game uses for names that match in any case.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="text"/> is null.</exception>
    public static int Lower(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return Compute(text.ToLowerInvariant());
    }

    /// <summary>
    /// Characters <paramref name="index"/> and the one after as one little-endian word; past the
    /// end a character reads as zero, the terminator the original read there.
    /// </summary>
    private static int Pair(string text, int index) => Char(text, index) | Char(text, index + 1) << 16;

    private static int Char(string text, int index) => index < text.Length ? text[index] : 0;
}
