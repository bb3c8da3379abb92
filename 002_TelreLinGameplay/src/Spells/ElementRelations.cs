namespace TelreLin.Gameplay.Spells
{
    /// <summary>
    /// Which elements run into each other in a queue.
    /// </summary>
    public static class ElementRelations
    {
        /// <summary>
        /// Gets whether two elements cancel each other into nothing.
        /// </summary>
        /// <param name="a">One element.</param>
        /// <param name="b">The other.</param>
        /// <returns>Whether they are opposite: arcane and life, fire and
        /// cold, earth and lightning, water and lightning, shields against each other.</returns>
        public static bool Opposites(Elements a, Elements b) =>
            Pair(a, b, Elements.Arcane, Elements.Life) ||
            Pair(a, b, Elements.Fire, Elements.Cold) ||
            Pair(a, b, Elements.Earth, Elements.Lightning) ||
            Pair(a, b, Elements.Water, Elements.Lightning) ||
            Has(a, Elements.Shield) && Has(b, Elements.Shield);

        /// <summary>
        /// Gets whether two elements are opposite, or are fire and water.
        /// </summary>
        /// <param name="a">One element.</param>
        /// <param name="b">The other.</param>
        /// <returns>Whether they are opposite or a fire meets a water.</returns>
        public static bool InclusiveOpposites(Elements a, Elements b) =>
            Opposites(a, b) || Pair(a, b, Elements.Fire, Elements.Water);

        /// <summary>
        /// Gets whether two elements turn each other into another: cold with steam, fire with
        /// ice.
        /// </summary>
        /// <param name="a">One element.</param>
        /// <param name="b">The other.</param>
        /// <returns>Whether they are revertable.</returns>
        public static bool Revertable(Elements a, Elements b) =>
            Either(a, b, Elements.Cold, Elements.Steam) || Either(a, b, Elements.Ice, Elements.Fire);

        /// <summary>
        /// Gets whether two elements melt into one: water and cold make ice, water and fire make
        /// steam.
        /// </summary>
        /// <param name="a">One element.</param>
        /// <param name="b">The other.</param>
        /// <returns>Whether they are combinable.</returns>
        public static bool Combinable(Elements a, Elements b) =>
            Either(a, b, Elements.Water, Elements.Cold) || Either(a, b, Elements.Water, Elements.Fire);

        /// <summary>
        /// Gets whether a spell backfires on its caster: lightning while wet, unless allowed,
        /// fire while greased.
        /// </summary>
        /// <param name="element">The spell's elements.</param>
        /// <param name="wet">Whether the caster is in or under water.</param>
        /// <param name="greased">Whether anything greases the caster.</param>
        /// <param name="wetLightningAllowed">Whether lightning is allowed while wet.</param>
        /// <returns>Whether the spell backfires.</returns>
        public static bool Backfires(Elements element, bool wet, bool greased, bool wetLightningAllowed) =>
            (Has(element, Elements.Lightning) && wet && !wetLightningAllowed) ||
            (Has(element, Elements.Fire) && greased);

        /// <summary>
        /// Gets whether a set contains a flag.
        /// </summary>
        /// <param name="set">The set.</param>
        /// <param name="flag">The flag.</param>
        /// <returns>Whether.</returns>
        private static bool Has(Elements set, Elements flag) => (set & flag) == flag;

        /// <summary>
        /// Gets whether a pair of elements meets another, either way round.
        /// </summary>
        /// <param name="a">One element.</param>
        /// <param name="b">The other.</param>
        /// <param name="x">One of the pair.</param>
        /// <param name="y">The other.</param>
        /// <returns>Whether.</returns>
        private static bool Pair(Elements a, Elements b, Elements x, Elements y) =>
            (Has(a, x) || Has(b, x)) && (Has(a, y) || Has(b, y));

        /// <summary>
        /// Gets whether a pair of elements is a pair, either way round.
        /// </summary>
        /// <param name="a">One element.</param>
        /// <param name="b">The other.</param>
        /// <param name="x">One of the pair.</param>
        /// <param name="y">The other.</param>
        /// <returns>Whether.</returns>
        private static bool Either(Elements a, Elements b, Elements x, Elements y) =>
            (Has(a, x) && Has(b, y)) || (Has(b, x) && Has(a, y));
    }
}
