namespace TelreLin.Gameplay.Spells
{
    /// <summary>
    /// How the casters' elements lay out as a row of eleven.
    /// </summary>
    /// <remarks>Singles first, in bit order, then the magick.</remarks>
    public static class ElementIndex
    {
        /// <summary>The count of columns in the queue.</summary>
        public const int Count = 11;

        /// <summary>The column of a magick.</summary>
        public const int Magick = 15;

        /// <summary>
        /// Gets which column an element lives at.
        /// </summary>
        /// <param name="element">A single element.</param>
        /// <returns>A column.</returns>
        public static int Of(Elements element)
        {
            if (element == Elements.All)
            {
                return Magick;
            }

            // Zero and negative values throw; Elements.All alone goes to the magick column. For
            // one bit the log is whole: 1 gives 0, 8 gives 3, 1024 gives 10. Adding a half before
            // truncating rounds to the nearest.
            ArgumentOutOfRangeException.ThrowIfLessThanOrEqual((int)element, 0, nameof(element));

            /* log2 through the double path, rounded to the nearest column. */
            return (int)(Math.Log2((int)element) + 0.5);
        }

        /// <summary>
        /// Gets whether a value is one element and nothing else.
        /// </summary>
        /// <param name="element">The value.</param>
        /// <returns>Whether it takes one bit.</returns>
        public static bool IsSingle(Elements element) =>
            (int)element > 0 && (int)element <= 1 << (Count - 1) && ((int)element & ((int)element - 1)) == 0;
    }
}
