namespace Prinodex.World.Isle
{
    // Who was here, which decides the sites (design/island-variety.md). The plan's
    // theme names are parsed into it (PlanIsland.Settings); one it doesn't name, the
    // plan's OldTemple among them, is Shattered: the weathered temples, halls and
    // columns of the old ruins.
    public enum IsleTheme
    {
        // The old ruins, broken up (the default: the two hand-built islands).
        Shattered,
        // A ring of houses round a yard (VillagePlan).
        Village,
        // A walled compound round a citadel (ThemePlan.KeepWalls).
        Keep,
        // Where ships were built (ThemePlan.SkyYard).
        SkyYard,
        // A ship broken in two (ThemePlan.Wreck).
        Wreck,
        // Nobody: no sites at all.
        Wild,
    }
}
