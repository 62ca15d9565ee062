namespace Prinodex.Ship
{
    /// <summary>The owner's line on a ship's name plate: whose the ship is, in words.</summary>
    public static class ShipNamePlate
    {
        /// <summary>The line a plate was last given.</summary>
        public static string LastOwnerLine { get; private set; } = "";

        /// <summary>"Owned by" the owner's name (a player, or a captain's crew), or unclaimed.</summary>
        public static string OwnerLine(ShipController ship)
        {
            // Stores the line as well as returning it, so LastOwnerLine holds whichever ship was
            // asked last, across all ships.
            LastOwnerLine = ship.Owned ? "Owned by " + ship.OwnerName : "Unclaimed";
            return LastOwnerLine;
        }
    }
}
