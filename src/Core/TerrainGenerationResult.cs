/*
 * Holds one terrain generation run on a grid of cells indexed [x, z] and turns it into a flat
 * preview image. The constructor sizes every per-cell grid to the same width and depth; the
 * generator then fills the cells, lists and counters. RenderPreviewPixels reads the cells, the
 * prop grids and MinElevationStep/MaxElevationStep to colour one pixel per cell, stored row by row
 * along x. Heightmap and BiomeMask each finish a cell early, and any other mode falls through to
 * shaded tile colours. GetWaterPreviewColor and ApplyPropPreviewDot are shared colour helpers for
 * the two later modes.
 */
using System;
using System.Collections.Generic;

namespace TSTerrainGenerator.Core
{
    /// <summary>
    /// Generated terrain result on a 2x2 micro-grid.
    /// </summary>
    public sealed class TerrainGenerationResult
    {
        /// <summary>One 2x2 tile contributes 2 world units on its horizontal side.</summary>
        public const float TileFootprintUnits = 2f;

        /// <summary>2x2 ground tiles add 0.5 world units per elevation step.</summary>
        public const float TileStepHeightUnits = 0.5f;

        public TerrainGenSettings SettingsSnapshot { get; }
        public int Width2x2 { get; }
        public int Depth2x2 { get; }
        public TerrainCell2x2[,] Cells { get; }
        public List<PlacedTile2x2> PlacedTiles { get; }
        public List<PropPlacement> Props { get; }
        public Dictionary<BiomeId, int> BiomeCellCounts { get; }

        /// <summary>
        /// Has the same [width, depth] shape as NormalizedHeightGrid and is filled by code that
        /// populates this result; rendering reads neither grid.
        /// </summary>
        public float[,] BaseNormalizedHeightGrid { get; }

        public float[,] NormalizedHeightGrid { get; }
        /// <summary>
        /// Each byte is cast to PropCategory when a prop dot is drawn, and it only matters where
        /// CellPropCount for the same cell is above zero.
        /// </summary>
        public byte[,] CellPropPreviewCategory { get; }
        public byte[,] CellPropCount { get; }

        public int WaterCellCount { get; set; }
        public int ManualWaterCellCount { get; set; }
        public int RoadCellCount { get; set; }
        public int BridgeCellCount { get; set; }
        public int TotalPropCount { get; set; }
        public int TreePropCount { get; set; }
        public int GrassPropCount { get; set; }
        public int RockPropCount { get; set; }
        public int DebrisPropCount { get; set; }
        /// <summary>
        /// The renderer normalizes each cell's ElevationStep against this value and
        /// MaxElevationStep, so both must be set before rendering. Left at zero, the range becomes
        /// 1 and a cell's normalized value equals its raw step.
        /// </summary>
        public int MinElevationStep { get; set; }
        public int MaxElevationStep { get; set; }
        public int UniqueTileAssetCount { get; set; }
        public int UniquePropAssetCount { get; set; }

        public int SurfaceCellCount => Width2x2 * Depth2x2;
        public int TotalPlacedTileCount => PlacedTiles.Count;
        /// <summary>
        /// Counts list entries directly, so it can differ from TotalPropCount and the other
        /// counters, which callers assign themselves.
        /// </summary>
        public int TotalPlaceableCount => PlacedTiles.Count + Props.Count;
        /// <summary>
        /// Example: a 64-cell-wide grid gives 64 * 2 = 128 world units.
        /// </summary>
        public float WorldWidthUnits => Width2x2 * TileFootprintUnits;
        public float WorldDepthUnits => Depth2x2 * TileFootprintUnits;
        /// <summary>
        /// Example: a MaxElevationStep of 10 gives 10 * 0.5 = 5 world units of height.
        /// </summary>
        public float MaxWorldHeightUnits => MaxElevationStep * TileStepHeightUnits;

        public TerrainGenerationResult(TerrainGenSettings settings, int width2x2, int depth2x2)
        {
            SettingsSnapshot = settings;
            Width2x2 = width2x2;
            Depth2x2 = depth2x2;
            Cells = new TerrainCell2x2[width2x2, depth2x2];
            BaseNormalizedHeightGrid = new float[width2x2, depth2x2];
            NormalizedHeightGrid = new float[width2x2, depth2x2];
            CellPropPreviewCategory = new byte[width2x2, depth2x2];
            CellPropCount = new byte[width2x2, depth2x2];
            // These capacities only reserve room: two tiles per cell and one prop per cell. The
            // lists start empty and can grow past them.
            PlacedTiles = new List<PlacedTile2x2>(width2x2 * depth2x2 * 2);
            Props = new List<PropPlacement>(width2x2 * depth2x2);
            BiomeCellCounts = new Dictionary<BiomeId, int>();
        }

        public RgbColor[] RenderPreviewPixels(PreviewRenderMode mode)
        {
            return RenderPreviewPixels(mode, null);
        }

        /// <summary>
        /// Renders preview RGB into <paramref name="reuseBuffer"/> when its length matches <see cref="SurfaceCellCount"/>; otherwise allocates a new array.
        /// </summary>
        public RgbColor[] RenderPreviewPixels(PreviewRenderMode mode, RgbColor[] reuseBuffer)
        {
            int total = Width2x2 * Depth2x2;
            // A caller passing a buffer must use the returned array, because a buffer of the wrong
            // length is silently replaced by a new one.
            RgbColor[] pixels = reuseBuffer != null && reuseBuffer.Length == total ? reuseBuffer : new RgbColor[total];
            // Clamping the range to at least 1 avoids dividing by zero on a flat map, where every
            // cell then normalizes to 0.
            int stepRange = Math.Max(1, MaxElevationStep - MinElevationStep);
            // A null settings snapshot turns prop dots off instead of throwing.
            bool showProps = SettingsSnapshot != null && SettingsSnapshot.EnableProps && SettingsSnapshot.ShowPropsOnPreview;

            for (int z = 0; z < Depth2x2; z++)
            {
                for (int x = 0; x < Width2x2; x++)
                {
                    ref TerrainCell2x2 cell = ref Cells[x, z];
                    // Pixels are stored row by row along x. For example, with width 4, cell x=1,
                    // z=2 lands at index 2 * 4 + 1 = 9.
                    int index = z * Width2x2 + x;
                    // A cell counts as a road edge only if an in-grid neighbour in one of four
                    // directions is not road. Positions outside the map are never checked, so a
                    // road running off the border is not edged there.
                    bool isRoadEdge = cell.IsRoad && ((x > 0 && !Cells[x - 1, z].IsRoad) || (x + 1 < Width2x2 && !Cells[x + 1, z].IsRoad) || (z > 0 && !Cells[x, z - 1].IsRoad) || (z + 1 < Depth2x2 && !Cells[x, z + 1].IsRoad));
                    bool isWaterEdge = cell.IsWater && ((x > 0 && !Cells[x - 1, z].IsWater) || (x + 1 < Width2x2 && !Cells[x + 1, z].IsWater) || (z > 0 && !Cells[x, z - 1].IsWater) || (z + 1 < Depth2x2 && !Cells[x, z + 1].IsWater));

                    if (mode == PreviewRenderMode.Heightmap)
                    {
                        float elevationNorm = (cell.ElevationStep - MinElevationStep) / (float)stepRange;
                        // This maps normalized height 0..1 onto grey 28..248. For example, a value
                        // of 0.5 gives 28 + 110 = 138, with blue raised to 148 for a slight cool
                        // tint.
                        byte grayscaleRaw = (byte)Math.Clamp((int)Math.Round(28f + elevationNorm * 220f), 0, 255);
                        RgbColor baseColor = cell.IsWater
                            ? cell.WaterKind switch
                            {
                                WaterBodyKind.Stream => RgbColor.Lerp(new RgbColor(72, 168, 224), new RgbColor(138, 222, 255), elevationNorm),
                                WaterBodyKind.River => RgbColor.Lerp(new RgbColor(40, 126, 212), new RgbColor(86, 174, 242), elevationNorm),
                                WaterBodyKind.Lake => new RgbColor(30, 96, 174),
                                WaterBodyKind.Sea => new RgbColor(20, 78, 158),
                                _ => new RgbColor(46, 118, 192)
                            }
                            : new RgbColor(grayscaleRaw, grayscaleRaw, (byte)Math.Min(255, grayscaleRaw + 10));

                        // Bridges over water must not hide the water colour under a grey-brown spar tint.
                        if (cell.IsBridge)
                        {
                            RgbColor bridgeAccent = cell.IsStoneBridge
                                ? new RgbColor(220, 224, 236)
                                : new RgbColor(232, 168, 92);
                            // A bridge over water blends toward a fixed blue rather than
                            // baseColor, so a bridge cell gets the same water hue whatever its own
                            // water kind or elevation.
                            RgbColor under = cell.IsBridgeOverWater
                                ? new RgbColor(42, 132, 220)
                                : baseColor;
                            pixels[index] = RgbColor.Lerp(under, bridgeAccent, isRoadEdge ? 0.85f : 0.68f);
                        }
                        else if (cell.IsRoad)
                        {
                            RoadMaterialDef road = RoadCatalog.GetMaterial(cell.RoadMaterial);
                            // Road interiors blend toward a fixed amber instead of the material
                            // colour, so in this mode only the road border shows the material.
                            RgbColor accent = isRoadEdge ? road.BorderColor : new RgbColor(236, 188, 102);
                            pixels[index] = RgbColor.Lerp(baseColor, accent, isRoadEdge ? 0.48f : 0.42f);
                        }
                        else
                        {
                            pixels[index] = baseColor;
                        }
                        continue;
                    }

                    if (mode == PreviewRenderMode.BiomeMask)
                    {
                        RgbColor biomeColor;
                        // Roads are checked before water, so a cell flagged as both road and water
                        // shows road colours in this mode.
                        if (cell.IsRoad)
                        {
                            RoadMaterialDef road = RoadCatalog.GetMaterial(cell.RoadMaterial);
                            biomeColor = isRoadEdge ? RgbColor.Lerp(road.PreviewColor, road.BorderColor, 0.34f) : road.PreviewColor;
                        }
                        else if (cell.IsWater)
                        {
                            // Water here uses a fixed mid value of 0.5 instead of the cell's
                            // height, so every stream or river cell of one kind gets a single
                            // colour.
                            RgbColor w = GetWaterPreviewColor(cell.WaterKind, 0.5f);
                            biomeColor = isWaterEdge ? RgbColor.Lerp(w, new RgbColor(126, 204, 244), 0.25f) : w;
                        }
                        else
                        {
                            biomeColor = BiomeCatalog.GetBiome(cell.ResolvedBiome).AccentColor;
                        }

                        // The 0.55 strength keeps prop dots fainter than in tile mode, where the
                        // strength is 1. Road cells never get a dot.
                        if (showProps && !cell.IsRoad && CellPropCount[x, z] > 0)
                            biomeColor = ApplyPropPreviewDot(biomeColor, (PropCategory)CellPropPreviewCategory[x, z], CellPropCount[x, z], strengthScale: 0.55f);

                        pixels[index] = biomeColor;
                        continue;
                    }

                    RgbColor tileColor;
                    // Bridge is checked before road, and road before water, so the first matching
                    // flag decides the base tile colour.
                    if (cell.IsBridge)
                    {
                        tileColor = cell.RoadTile != null ? cell.RoadTile.PreviewColor : (cell.IsStoneBridge ? new RgbColor(176, 182, 194) : new RgbColor(146, 104, 64));
                        if (isRoadEdge)
                        {
                            RgbColor shadow = cell.IsStoneBridge ? new RgbColor(92, 98, 112) : new RgbColor(86, 56, 32);
                            tileColor = RgbColor.Lerp(tileColor, shadow, 0.45f);
                        }
                    }
                    else if (cell.IsRoad)
                    {
                        RoadMaterialDef road = RoadCatalog.GetMaterial(cell.RoadMaterial);
                        tileColor = cell.RoadTile != null ? cell.RoadTile.PreviewColor : road.PreviewColor;
                        if (isRoadEdge)
                            tileColor = RgbColor.Lerp(tileColor, road.BorderColor, 0.28f);
                    }
                    else if (cell.IsWater)
                    {
                        float elevationNorm = (cell.ElevationStep - MinElevationStep) / (float)stepRange;
                        RgbColor w0 = GetWaterPreviewColor(cell.WaterKind, elevationNorm);
                        // Sea cells branch on depth: depth 1 brightens, and more strongly on the
                        // shoreline edge; depth 2 tints lightly; depth 3, 0 or below darkens to
                        // 0.88; depth 4 and deeper darkens to 0.76.
                        if (cell.WaterKind == WaterBodyKind.Sea)
                        {
                            // Coastline: brighter surge water; deepest basin reads as open ocean.
                            if (cell.WaterDepthSteps == 1)
                                w0 = RgbColor.Lerp(w0, new RgbColor(92, 210, 232), isWaterEdge ? 0.46f : 0.28f);
                            else if (cell.WaterDepthSteps == 2)
                                w0 = RgbColor.Lerp(w0, new RgbColor(52, 162, 214), 0.22f);
                            else if (cell.WaterDepthSteps >= 4)
                                w0 = w0.Scale(0.76f);
                            else
                                w0 = w0.Scale(0.88f);
                        }
                        else if (cell.WaterDepthSteps == 1)
                            w0 = RgbColor.Lerp(w0, new RgbColor(116, 204, 242), isWaterEdge ? 0.28f : 0.14f);
                        else if (cell.WaterDepthSteps >= 3)
                            w0 = w0.Scale(0.84f);
                        else if (cell.WaterDepthSteps == 2)
                            w0 = w0.Scale(0.93f);
                        tileColor = w0;
                    }
                    else
                    {
                        tileColor = cell.TopTile != null ? cell.TopTile.PreviewColor : BiomeCatalog.GetBiome(cell.ResolvedBiome).AccentColor;
                    }

                    // Neighbour indices are clamped at the border, so an edge cell uses itself as
                    // its missing neighbour and the half-difference halves the slope there.
                    int leftStep = Cells[Math.Max(0, x - 1), z].ElevationStep;
                    int rightStep = Cells[Math.Min(Width2x2 - 1, x + 1), z].ElevationStep;
                    int downStep = Cells[x, Math.Max(0, z - 1)].ElevationStep;
                    int upStep = Cells[x, Math.Min(Depth2x2 - 1, z + 1)].ElevationStep;
                    float dxStep = (rightStep - leftStep) * 0.5f;
                    float dzStep = (upStep - downStep) * 0.5f;
                    // The shade lightens as ground rises toward +z and darkens as it rises toward
                    // +x. For example, a left step of 2 and a right step of 6 give dxStep 2, which
                    // takes off 0.22.
                    float slopeShade = 1f + (-dxStep * 0.11f + dzStep * 0.11f);
                    // This adds between -0.072 for the lowest cells and +0.108 for the highest, so
                    // higher ground reads slightly brighter.
                    float elevationShade = ((cell.ElevationStep - MinElevationStep) / (float)stepRange - 0.40f) * 0.18f;
                    float tileShade = PerlinNoise2D.Clamp(slopeShade + elevationShade, 0.58f, 1.32f);
                    // Any water-flagged cell overrides the ground shade, even when its colour came
                    // from the bridge or road branch. Rivers and streams keep a weak slope term,
                    // while lakes, seas and other kinds get a flat 0.96.
                    if (cell.IsWater)
                        tileShade = cell.WaterKind == WaterBodyKind.River || cell.WaterKind == WaterBodyKind.Stream
                            ? PerlinNoise2D.Clamp(0.94f + (-dxStep * 0.05f + dzStep * 0.05f), 0.86f, 1.10f)
                            : 0.96f;

                    RgbColor cellColor = tileColor.Scale(tileShade);
                    // The dot is blended after shading, so prop colours are not darkened by slope.
                    if (showProps && !cell.IsRoad && CellPropCount[x, z] > 0)
                        cellColor = ApplyPropPreviewDot(cellColor, (PropCategory)CellPropPreviewCategory[x, z], CellPropCount[x, z], strengthScale: 1f);
                    pixels[index] = cellColor;
                }
            }

            return pixels;
        }

        /// <summary>
        /// Stream and river colours shift slightly with height, by at most 55% and 45% of their
        /// small colour span. Lakes and seas are constant, and any other kind falls back to the
        /// water tile's preview colour.
        /// </summary>
        private static RgbColor GetWaterPreviewColor(WaterBodyKind kind, float elevNorm01)
        {
            return kind switch
            {
                WaterBodyKind.Stream => RgbColor.Lerp(new RgbColor(76, 178, 232), new RgbColor(112, 204, 246), elevNorm01 * 0.55f),
                WaterBodyKind.River => RgbColor.Lerp(new RgbColor(42, 132, 220), new RgbColor(64, 156, 236), elevNorm01 * 0.45f),
                WaterBodyKind.Lake => new RgbColor(32, 98, 178),
                WaterBodyKind.Sea => new RgbColor(24, 86, 168),
                _ => BiomeCatalog.WaterTile2x2.PreviewColor
            };
        }

        /// <summary>
        /// Blends the cell toward the category colour by a fixed density times strengthScale,
        /// clamped to 0..1. For example, grass in biome mode gives 0.18 * 0.55 = 0.099, and two or
        /// more trees in tile mode give 0.46.
        /// </summary>
        private static RgbColor ApplyPropPreviewDot(RgbColor baseColor, PropCategory cat, byte count, float strengthScale)
        {
            RgbColor dot = PropCatalog.GetCategoryPreviewColor(cat);
            float density = cat switch
            {
                PropCategory.Trees => count >= 2 ? 0.46f : 0.38f,
                PropCategory.Rocks => 0.30f,
                PropCategory.Debris => 0.28f,
                PropCategory.Grass => 0.18f,
                _ => 0.22f
            };
            return RgbColor.Lerp(baseColor, dot, PerlinNoise2D.Clamp01(density * strengthScale));
        }
    }
}
