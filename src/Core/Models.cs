/*
 * Declares the enums and value-type records that the generator's settings, brushes and output
 * share. None of these types carries logic or shared state. Each enum member's integer is its
 * position in the declaration, counting from 0. Inserting or reordering members therefore shifts
 * the stored numbers and changes which member a zero or default value means. The two structs
 * describe one placed tile or prop by its grid cell, a float offset and a rotation byte.
 */
using System;

namespace TSTerrainGenerator.Core
{
    /// <summary>
    /// RollingHills is member 0, so an unset or default ReliefProfile means rolling hills.
    /// </summary>
    public enum ReliefProfile
    {
        RollingHills,
        Plains,
        MountainRidges,
        TerracedPlateau,
        ValleyCanyon,
        Island
    }

    public enum BiomeId
    {
        Grassland,
        Jungle,
        Desert,
        Snow,
        Swamp,
        RockyHighlands,
        Volcanic,
        AncientRuins,
        Aberration,
        Forest,
        Taiga
    }

    public enum RoadType
    {
        Trail,
        CountryRoad,
        IntercityHighway
    }

    public enum RoadMaterial
    {
        GrassyTrail,
        GravelDirt,
        SandstoneTrack,
        Cobblestone,
        MedievalFlagstone,
        AncientPaved
    }

    public enum BridgeStyle
    {
        AutoByRoad,
        Wooden,
        Stone
    }

    /// <summary>
    /// None is member 0, so a zero-initialised WaterBodyKind means no water body.
    /// </summary>
    public enum WaterBodyKind
    {
        None,
        Natural,
        Stream,
        River,
        Lake,
        Sea
    }

    public enum RiverFlowDirection
    {
        AutoByRelief,
        TopToBottom,
        Horizontal
    }

    public enum PropCategory
    {
        AllBiome,
        Trees,
        Grass,
        Rocks,
        Debris
    }

    public enum BiomeBlendMode
    {
        SingleBiome,
        DualPerlinPatches,
        DualElevation,
        DualGradient,
        DualRadial,
        MultiBiomeClimate
    }

    public enum UiLanguage
    {
        English,
        Russian
    }

    /// <summary>
    /// Disabled is 0, so a default layout places no automatic roads.
    /// </summary>
    public enum AutoRoadLayout
    {
        Disabled,
        SingleThroughRoad,
        Crossroads,
        ForkThreeWay,
        WindingValleyPath
    }

    public enum AutoWaterPreset
    {
        None,
        ThroughRiver,
        RiverAndTributaries,
        Lakeland,
        GreatLake,
        SeaCoast
    }

    public enum RoadTilePieceKind
    {
        Surface,
        Straight,
        Corner,
        TJunction,
        Crossroad,
        Edge,
        Foundation
    }

    public enum PreviewRenderMode
    {
        BiomeAndRelief,
        Heightmap,
        BiomeMask
    }

    /// <summary>
    /// None is member 0, so default(PaintToolMode) leaves every brush off.
    /// </summary>
    public enum PaintToolMode
    {
        None,
        HeightRaise,
        HeightLower,
        HeightFlatten,
        HeightSmooth,
        BiomePaint,
        BiomeErase,
        RoadPaint,
        RoadErase,
        WaterPaint,
        WaterErase,
        PropPaint,
        PropErase
    }

    public enum WaterBrushType
    {
        Stream,
        River,
        Lake
    }

    /// <summary>
    /// As a struct, default(PlacedTile2x2) has a null TileGuid, grid cell (0, 0), Grassland biome
    /// and RotationCode 0. The tile id is kept as a string here, unlike the Guid in PropPlacement.
    /// </summary>
    public struct PlacedTile2x2
    {
        public string TileGuid;
        public BiomeId Biome;
        public int GridX;
        public int GridZ;
        public int ElevationStep;
        public float RelX;
        public float RelY;
        public float RelZ;
        /// <summary>
        /// A byte, so the code can only hold 0 to 255.
        /// </summary>
        public byte RotationCode;
    }

    /// <summary>
    /// default(PropPlacement) has a null AssetName, grid cell (0, 0) and Category AllBiome, which
    /// is member 0.
    /// </summary>
    public struct PropPlacement
    {
        public Guid AssetId;
        public int GridX;
        public int GridZ;
        public float RelX;
        public float RelY;
        public float RelZ;
        public byte RotationCode;
        public PropCategory Category;
        public string AssetName;
    }
}
