/*
 * Holds the generated terrain for one grid cell as a mutable struct of public fields: position,
 * height, biome and climate values, the chosen surface tile and its rotation, and the water,
 * shoreline, road and bridge data.
 */
namespace TSTerrainGenerator.Core
{
    /// <summary>
    /// One direct-output terrain cell.
    /// One cell equals one placed 2 m × 2 m surface tile XZ footprint.
    /// </summary>
    public struct TerrainCell2x2
    {
        /// <summary>
        /// Being a struct, a cell read from a List or into a local variable is a copy, so setting
        /// fields on it leaves the stored cell unchanged.
        /// </summary>
        public int GridX;
        public int GridZ;

        public float NormalizedHeight;
        public int ElevationStep;
        public float WorldY;

        public BiomeId ResolvedBiome;
        public float SecondaryBlendWeight;

        public float Temperature01;
        public float Moisture01;

        public SurfaceTile2x2Def TopTile;
        public byte RotationCode;

        public bool IsWater;
        public bool IsManualWater;
        public WaterBodyKind WaterKind;
        public int WaterDepthSteps;
        public int WaterBedStep;
        public float WaterInwardDistance;
        public SurfaceTile2x2Def BedTile;
        public byte BedRotationCode;
        public bool IsShoreline;
        public float ShoreDistance;
        public WaterBodyKind NearestWaterKind;

        public int ColumnStackCount;

        public bool IsRoad;
        public bool IsManualRoad;
        public bool IsRoadShoulder;
        public bool IsBridge;
        public bool IsBridgeOverWater;
        public bool IsStoneBridge;
        public int BridgeWaterStep;
        public int BridgeUnderGroundStep;
        public SurfaceTile2x2Def UnderBridgeGroundTile;
        public byte UnderBridgeGroundRotCode;
        public float RoadDistance;
        public float RoadCutDepth;
        public float RoadFillHeight;
        public float NearbyRoadCut;
        public float NearbyRoadFill;
        public RoadTileDef RoadTile;
        public RoadMaterial RoadMaterial;

        /// <summary>
        /// Read-only alias with no storage of its own; it always returns ElevationStep.
        /// </summary>
        public int TopStep => ElevationStep;
    }
}
