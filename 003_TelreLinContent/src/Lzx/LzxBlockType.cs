namespace TelreLin.Content.Lzx;

/// <summary>A block's coding, the first three bits of a block header.</summary>
internal enum LzxBlockType {
	/// <summary>
	/// No member is zero, so a header of 0, or 4 through 7, matches none.
	/// </summary>
	Verbatim = 1,
	Aligned = 2,
	Uncompressed = 3,
}
