/*
 * Holds the per-cell output of a road network pass as parallel 2D arrays sized width by depth and
 * indexed [x, z]. Flags mark road, auto, manual and shoulder cells, and float maps hold distance,
 * cut and fill. HasAnyRoads and RoadCellCount are set by the caller and are not derived from the
 * arrays.
 */
namespace TSTerrainGenerator.Core
{
    /// <summary>Результат генерации сети дорог по ячейкам 2x2.</summary>
    public sealed class RoadNetworkResult
    {
        public int Width2x2 { get; }
        public int Depth2x2 { get; }
        public bool HasAnyRoads { get; set; }
        public int RoadCellCount { get; set; }
        public bool[,] IsRoad { get; }
        public bool[,] IsAutoRoad { get; }
        public bool[,] IsManualRoad { get; }
        public bool[,] IsRoadShoulder { get; }
        public float[,] FinalStepFloat { get; }
        public float[,] RoadDistance { get; }
        public float[,] RoadCutDepth { get; }
        public float[,] RoadFillHeight { get; }
        public float[,] NearbyRoadCut { get; }
        public float[,] NearbyRoadFill { get; }

        public RoadNetworkResult(int w, int d)
        {
            Width2x2 = w;
            Depth2x2 = d;
            IsRoad = new bool[w, d];
            IsAutoRoad = new bool[w, d];
            IsManualRoad = new bool[w, d];
            IsRoadShoulder = new bool[w, d];
            FinalStepFloat = new float[w, d];
            RoadDistance = new float[w, d];
            RoadCutDepth = new float[w, d];
            RoadFillHeight = new float[w, d];
            NearbyRoadCut = new float[w, d];
            NearbyRoadFill = new float[w, d];

            // RoadDistance starts at 999 rather than the default zero, so any cell that no pass
            // updates reads as far from road. All other arrays keep their zero or false defaults.
            for (int z = 0; z < d; z++)
                for (int x = 0; x < w; x++)
                    RoadDistance[x, z] = 999f;
        }
    }
}
