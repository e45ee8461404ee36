/*
 * A sealed container of parallel per-cell arrays, all indexed [x, z] and sized w by d in the
 * constructor. The array properties are get-only, so their cells can be written but the arrays
 * cannot be replaced, while MaxWaterStep alone is settable.
 */
namespace TSTerrainGenerator.Core
{
    /// <summary>
    /// Resultas del anàlisi hidrològic sobre la graella virtual 2x2.
    /// </summary>
    public sealed class HydrologyResult
    {
        public int Width2x2 { get; }
        public int Depth2x2 { get; }
        public bool[,] IsWater { get; }
        public bool[,] IsManualWater { get; }
        public WaterBodyKind[,] WaterKind { get; }
        public bool[,] ForcedDry { get; }
        public float[,] StepFloat { get; }
        public float[,] ShoreDistance { get; }
        public int[,] NearestWaterStep { get; }
        public WaterBodyKind[,] NearestWaterKind { get; }
        public int[,] WaterDepthSteps { get; }
        public float[,] InwardWaterDistance { get; }
        /// <summary>
        /// Unlike the arrays, this can be reassigned after construction; the constructor leaves it
        /// at zero.
        /// </summary>
        public int MaxWaterStep { get; set; }

        public HydrologyResult(int w, int d)
        {
            Width2x2 = w;
            Depth2x2 = d;
            IsWater = new bool[w, d];
            IsManualWater = new bool[w, d];
            WaterKind = new WaterBodyKind[w, d];
            ForcedDry = new bool[w, d];
            StepFloat = new float[w, d];
            ShoreDistance = new float[w, d];
            NearestWaterStep = new int[w, d];
            NearestWaterKind = new WaterBodyKind[w, d];
            WaterDepthSteps = new int[w, d];
            InwardWaterDistance = new float[w, d];
            // Only ShoreDistance leaves its zero default: every cell gets 999, so a 4 by 3 grid
            // holds 12 cells at 999.
            for (int z = 0; z < d; z++)
                for (int x = 0; x < w; x++)
                {
                    ShoreDistance[x, z] = 999f;
                    NearestWaterStep[x, z] = 0;
                }
        }
    }
}
