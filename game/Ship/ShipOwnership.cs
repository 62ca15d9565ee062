namespace Prinodex.Ship
{
    /// <summary>Who owns a ship, as it is saved: a crew's id for a crew's ship, or the tag of the player
    /// whose it is, and the name on its plate. The default value is nobody's.</summary>
    public struct ShipOwnership
    {
        /// <summary>
        /// A struct: changing a field of a copy leaves the stored value untouched.
        /// </summary>
        public int Crew;
        public string Tag;
        public string Name;
    }
}
