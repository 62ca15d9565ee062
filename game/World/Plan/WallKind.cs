namespace Prinodex.World.Plan
{
    /// <summary>
    /// What a wall is made of: the edge storm round the world's rim, or between two zones
    /// wind, storm or sand by how far apart their tiers are (WallLines). Its name is the
    /// WorldKit.WallLook it is drawn with.
    /// </summary>
    public enum WallKind
    {
        /// <summary>
        /// Looks are found by these names, so renaming a member changes which look it finds.
        /// </summary>
        Edge,
        Wind,
        Storm,
        Sand,
    }
}
