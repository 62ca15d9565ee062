namespace Prinodex.World.Isle
{
    // What an island's body is, each with its own way through its height
    // (design/island-variety.md). The plan's shapes are parsed into it
    // (PlanIsland.Form); Mountains and Hills are round islands.
    public enum IsleForm
    {
        // A round top over a tapering underside.
        Round,
        // Stepped tables, a road climbing each step.
        Mesa,
        // A ring round an open bay, with a span across it.
        Crescent,
        // Fragments at different heights joined by arched bridges.
        Shattered,
        // A needle with a road winding up to its summit.
        Spire,
    }
}
