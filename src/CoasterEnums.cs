/*
 * Declares the value sets the coaster creator chooses among: coaster kinds, whether edits go to
 * the coaster or the terrain, terrain tools and ground paints, segment kinds, support, track and
 * turn styles, water looks and the outcomes of filling water. No member sets an explicit number,
 * so each value is its position counting from zero, and inserting or reordering members shifts the
 * numbers of those after it.
 */
namespace BrameNix.CoasterCreator
{
    public enum CoasterType
    {
        Steel,
        Wooden,
        Hanging,
        Flying,
        Hybrid,
        Water,
    }

    public enum EditMode
    {
        Coaster,
        Terrain,
    }

    public enum GroundType
    {
        Grass,
        Dirt,
        Sand,
        Rock,
        Snow,
    }

    public enum SegmentType
    {
        Track,
        ChainLift,
        Brakes,
        FrictionWheels,
        Launch,
    }

    public enum SupportStyle
    {
        None,
        SteelColumns,
        WoodenBents,
    }

    public enum TerrainTool
    {
        Push,
        Pull,
        FlattenHorizon,
        FlattenSurface,
        Smooth,
        Paint,
        Water,
    }

    public enum TrackStyle
    {
        HalfPipe,
        BM,
        Wooden,
        InvertedBM,
    }

    public enum TurnStyle
    {
        Snap30,
        Snap45,
        Snap90,
        Smooth,
    }

    public enum WaterResult
    {
        Filled,
        NoHole,
        Overflows,
    }

    public enum WaterType
    {
        Clear,
        Smooth,
        Choppy,
        Tropical,
        Dirty,
    }
}
