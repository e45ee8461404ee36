/*
 * Holds the per-cell terrain state produced for a map and turns it into preview pixels.
 * TerrainCell2x2 is one grid column. TerrainGenerationResult owns the [x, z] cell array, parallel
 * height and prop-preview grids, the flat tile and prop lists, and summary counters that are set
 * from outside after construction. RenderPreviewPixels reads the cells together with
 * MinElevationStep, MaxElevationStep and the settings snapshot, so these must be filled before
 * rendering. It draws one of three views: a height ramp, a flat biome and material mask, or a
 * colour view with slope shading and prop dots.
 */
using System;
using System.Collections.Generic;

namespace TSTerrainGenerator.Core;

/// <summary>
/// One fully resolved 2m x 2m column with deterministic biome blending and road state.
/// </summary>
public struct TerrainCell2x2
{
    public int GridX;
    public int GridZ;
    public float NormalizedHeight;
    /// <summary>
    /// Integer height level. Rendering normalises it against the result's MinElevationStep to
    /// MaxElevationStep range.
    /// </summary>
    public int ElevationStep;
    public float WorldY;
    public BiomeId ResolvedBiome;
    public float SecondaryBlendWeight;
    public float Temperature01;
    public float Moisture01;
    /// <summary>
    /// In the shaded view its preview colour is the land tint; a null tile falls back to the biome
    /// accent colour.
    /// </summary>
    public SurfaceTile2x2Def TopTile;
    public byte RotationCode;
    public bool IsWater;
    public bool IsManualWater;
    /// <summary>
    /// Chooses the water colour in every preview view; Sea cells also get depth-based shading.
    /// </summary>
    public WaterBodyKind WaterKind;
    /// <summary>
    /// Rendering groups this into 1, 2, 3 and 4 or more to lighten shallows and darken deep water.
    /// </summary>
    public int WaterDepthSteps;
    public int WaterBedStep;
    public float WaterInwardDistance;
    public SurfaceTile2x2Def BedTile;
    public byte BedRotationCode;
    public bool IsShoreline;
    public float ShoreDistance;
    public WaterBodyKind NearestWaterKind;
    public int ColumnStackCount;
    /// <summary>
    /// Alias of ElevationStep, not stored separately.
    /// </summary>
    public int TopStep => ElevationStep;
    public bool IsRoad;
    public bool IsManualRoad;
    public bool IsRoadShoulder;
    /// <summary>
    /// IsBridge takes priority over IsRoad in the height and shaded views. IsStoneBridge picks
    /// between the grey and brown bridge tones.
    /// </summary>
    public bool IsBridge;
    public bool IsBridgeOverWater;
    public bool IsStoneBridge;
    public int BridgeWaterStep;
    public int BridgeUnderGroundStep;
    public SurfaceTile2x2Def? UnderBridgeGroundTile;
    public byte UnderBridgeGroundRotCode;
    public float RoadDistance;
    public float RoadCutDepth;
    public float RoadFillHeight;
    public float NearbyRoadCut;
    public float NearbyRoadFill;
    /// <summary>
    /// When set, its preview colour replaces the road material colour in the shaded view.
    /// </summary>
    public RoadTileDef? RoadTile;
    public RoadMaterial RoadMaterial;
}

/// <summary>
/// Full deterministic terrain 2x2 output for tiles, props, and preview rendering.
/// </summary>
public sealed class TerrainGenerationResult
{
    /// <summary>
    /// World size of one cell's footprint and one elevation step. Example: a 64-cell-wide map is
    /// 128 units wide, and MaxElevationStep 40 is 20 units high.
    /// </summary>
    public const float TileFootprintUnits = 2f;
    public const float TileStepHeightUnits = 0.5f;

    public TerrainGenSettings SettingsSnapshot { get; }
    public int Width2x2 { get; }
    public int Depth2x2 { get; }
    /// <summary>
    /// All grids are indexed [x, z], with dimensions Width2x2 by Depth2x2.
    /// </summary>
    public TerrainCell2x2[,] Cells { get; }
    public List<PlacedTile2x2> PlacedTiles { get; }
    public List<PropPlacement> Props { get; }
    public Dictionary<BiomeId, int> BiomeCellCounts { get; }

    public float[,] BaseNormalizedHeightGrid { get; }
    public float[,] NormalizedHeightGrid { get; }
    /// <summary>
    /// Per-cell prop preview data. The category byte is cast to PropCategory, and a count above
    /// zero draws a dot on non-road cells.
    /// </summary>
    public byte[,] CellPropPreviewCategory { get; }
    public byte[,] CellPropCount { get; }

    public int SurfaceCellCount => Width2x2 * Depth2x2;
    public int TotalPlacedTileCount => PlacedTiles.Count;
    public int TotalPlaceableCount => PlacedTiles.Count + Props.Count;
    public float WorldWidthUnits => Width2x2 * TileFootprintUnits;
    public float WorldDepthUnits => Depth2x2 * TileFootprintUnits;
    public float MaxWorldHeightUnits => MaxElevationStep * TileStepHeightUnits;

    /// <summary>
    /// Summary counters are plain settable properties that the constructor leaves at zero.
    /// MinElevationStep and MaxElevationStep also drive preview normalisation.
    /// </summary>
    public int WaterCellCount { get; set; }
    public int ManualWaterCellCount { get; set; }
    public int RoadCellCount { get; set; }
    public int BridgeCellCount { get; set; }
    public int TotalPropCount { get; set; }
    public int TreePropCount { get; set; }
    public int GrassPropCount { get; set; }
    public int RockPropCount { get; set; }
    public int DebrisPropCount { get; set; }
    public int MinElevationStep { get; set; }
    public int MaxElevationStep { get; set; }
    public int UniqueTileAssetCount { get; set; }
    public int UniquePropAssetCount { get; set; }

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
        // Capacity hints only, two tiles and one prop per cell; the lists grow beyond this as
        // needed.
        PlacedTiles = new List<PlacedTile2x2>(width2x2 * depth2x2 * 2);
        Props = new List<PropPlacement>(width2x2 * depth2x2);
        BiomeCellCounts = new Dictionary<BiomeId, int>();
    }

    /// <summary>
    /// Returns Width2x2 × Depth2x2 colours in row-major order (index gz × Width2x2 + gx). Each
    /// pixel depends only on its own cell and its four neighbours, and nothing in the result is
    /// modified.
    /// </summary>
    public RgbColor[] RenderPreviewPixels(PreviewRenderMode mode)
    {
        RgbColor[] pixels = new RgbColor[Width2x2 * Depth2x2];
        // Kept at least 1, so flat terrain (Min equal to Max) normalises every cell to 0 instead
        // of dividing by zero.
        int levelSpan = Math.Max(1, MaxElevationStep - MinElevationStep);
        // Prop dots need a settings snapshot with both EnableProps and ShowPropsOnPreview turned
        // on; the height view never draws them.
        bool showProps = SettingsSnapshot != null && SettingsSnapshot.EnableProps && SettingsSnapshot.ShowPropsOnPreview;

        for (int gz = 0; gz < Depth2x2; gz++)
        {
            for (int gx = 0; gx < Width2x2; gx++)
            {
                ref TerrainCell2x2 cell = ref Cells[gx, gz];
                int idx = (gz * Width2x2) + gx;

                // Edges use the four direct neighbours. A neighbour outside the map is skipped, so
                // the map border alone does not make a road or water edge.
                bool isRoadEdge = cell.IsRoad &&
                                  ((gx > 0 && !Cells[gx - 1, gz].IsRoad) ||
                                   (gx + 1 < Width2x2 && !Cells[gx + 1, gz].IsRoad) ||
                                   (gz > 0 && !Cells[gx, gz - 1].IsRoad) ||
                                   (gz + 1 < Depth2x2 && !Cells[gx, gz + 1].IsRoad));

                bool isWaterEdge = cell.IsWater &&
                                   ((gx > 0 && !Cells[gx - 1, gz].IsWater) ||
                                    (gx + 1 < Width2x2 && !Cells[gx + 1, gz].IsWater) ||
                                    (gz > 0 && !Cells[gx, gz - 1].IsWater) ||
                                    (gz + 1 < Depth2x2 && !Cells[gx, gz + 1].IsWater));

                if (mode == PreviewRenderMode.Heightmap)
                {
                    float elevNorm = (float)(cell.ElevationStep - MinElevationStep) / levelSpan;
                    // Grey ramp from 28 at the lowest step to 248 at the highest, with blue 10
                    // higher for a cool tint. Example: elevNorm 0.5 gives 28 + 110 = 138, with
                    // blue 148.
                    byte heightShade = (byte)Math.Clamp((int)Math.Round(28f + (elevNorm * 220f)), 0, 255);
                    RgbColor hmColor;
                    if (cell.IsWater)
                    {
                        switch (cell.WaterKind)
                        {
                            case WaterBodyKind.Stream:
                                hmColor = RgbColor.Lerp(new RgbColor(72, 168, 224), new RgbColor(138, 222, 255), elevNorm);
                                break;
                            case WaterBodyKind.River:
                                hmColor = RgbColor.Lerp(new RgbColor(40, 126, 212), new RgbColor(86, 174, 242), elevNorm);
                                break;
                            case WaterBodyKind.Lake:
                                hmColor = new RgbColor(30, 96, 174);
                                break;
                            case WaterBodyKind.Sea:
                                hmColor = new RgbColor(20, 78, 158);
                                break;
                            default:
                                hmColor = new RgbColor(46, 118, 192);
                                break;
                        }
                    }
                    else
                    {
                        hmColor = new RgbColor(heightShade, heightShade, (byte)Math.Min(255, heightShade + 10));
                    }

                    // Bridges ignore the height colour and blend a fixed blue toward the stone or
                    // wood tone, more strongly on road edges. Roads blend the height colour toward
                    // the material border on edges or a fixed tan inside.
                    if (cell.IsBridge)
                    {
                        RgbColor bridgeTone = cell.IsStoneBridge ? new RgbColor(220, 224, 236) : new RgbColor(232, 168, 92);
                        pixels[idx] = RgbColor.Lerp(new RgbColor(42, 132, 220), bridgeTone, isRoadEdge ? 0.85f : 0.68f);
                    }
                    else if (cell.IsRoad)
                    {
                        RoadMaterialDef matDef = RoadCatalog.GetMaterial(cell.RoadMaterial);
                        RgbColor roadTone = isRoadEdge ? matDef.BorderColor : new RgbColor(236, 188, 102);
                        pixels[idx] = RgbColor.Lerp(hmColor, roadTone, isRoadEdge ? 0.48f : 0.42f);
                    }
                    else
                    {
                        pixels[idx] = hmColor;
                    }

                    continue;
                }

                // Flat view with no slope shading. Road material comes first, then water kind,
                // then biome accent, and prop dots are drawn at 0.55 strength.
                if (mode == PreviewRenderMode.BiomeMask)
                {
                    RgbColor biomeMask;
                    if (cell.IsRoad)
                    {
                        RoadMaterialDef matDef = RoadCatalog.GetMaterial(cell.RoadMaterial);
                        biomeMask = isRoadEdge ? RgbColor.Lerp(matDef.PreviewColor, matDef.BorderColor, 0.34f) : matDef.PreviewColor;
                    }
                    else if (cell.IsWater)
                    {
                        RgbColor waterTone = GetWaterPreviewColor(cell.WaterKind, 0.5f);
                        biomeMask = isWaterEdge ? RgbColor.Lerp(waterTone, new RgbColor(126, 204, 244), 0.25f) : waterTone;
                    }
                    else
                    {
                        biomeMask = BiomeCatalog.GetBiome(cell.ResolvedBiome).AccentColor;
                    }

                    if (showProps && !cell.IsRoad && CellPropCount[gx, gz] > 0)
                    {
                        biomeMask = ApplyPropPreviewDot(biomeMask, (PropCategory)CellPropPreviewCategory[gx, gz], CellPropCount[gx, gz], 0.55f);
                    }

                    pixels[idx] = biomeMask;
                    continue;
                }

                // Shaded view: picks a base tint by priority (bridge, road, water, then land) and
                // then applies slope shading and prop dots.
                RgbColor tint;
                if (cell.IsBridge)
                {
                    tint = cell.RoadTile != null
                        ? cell.RoadTile.PreviewColor
                        : cell.IsStoneBridge
                            ? new RgbColor(176, 182, 194)
                            : new RgbColor(146, 104, 64);
                    if (isRoadEdge)
                    {
                        RgbColor lip = cell.IsStoneBridge
                            ? new RgbColor(92, 98, 112)
                            : new RgbColor(86, 56, 32);
                        tint = RgbColor.Lerp(tint, lip, 0.45f);
                    }
                }
                else if (cell.IsRoad)
                {
                    RoadMaterialDef matDef = RoadCatalog.GetMaterial(cell.RoadMaterial);
                    tint = cell.RoadTile != null
                        ? cell.RoadTile.PreviewColor
                        : matDef.PreviewColor;
                    if (isRoadEdge)
                    {
                        tint = RgbColor.Lerp(tint, matDef.BorderColor, 0.28f);
                    }
                }
                else if (cell.IsWater)
                {
                    float elevT = (float)(cell.ElevationStep - MinElevationStep) / levelSpan;
                    RgbColor waterTone = GetWaterPreviewColor(cell.WaterKind, elevT);
                    // Sea shading by depth: 1 step is lightened toward cyan (more on edges), 2
                    // steps slightly, 4 or more are scaled to 76%, and any other value to 88%.
                    // Other water: 1 step is lightened, 2 scaled to 93%, 3 or more to 84%, and
                    // anything else is left unchanged.
                    if (cell.WaterKind == WaterBodyKind.Sea)
                    {
                        if (cell.WaterDepthSteps == 1)
                        {
                            waterTone = RgbColor.Lerp(waterTone, new RgbColor(92, 210, 232), isWaterEdge ? 0.46f : 0.28f);
                        }
                        else if (cell.WaterDepthSteps == 2)
                        {
                            waterTone = RgbColor.Lerp(waterTone, new RgbColor(52, 162, 214), 0.22f);
                        }
                        else if (cell.WaterDepthSteps >= 4)
                        {
                            waterTone = waterTone.Scale(0.76f);
                        }
                        else
                        {
                            waterTone = waterTone.Scale(0.88f);
                        }
                    }
                    else if (cell.WaterDepthSteps == 1)
                    {
                        waterTone = RgbColor.Lerp(waterTone, new RgbColor(116, 204, 242), isWaterEdge ? 0.28f : 0.14f);
                    }
                    else if (cell.WaterDepthSteps >= 3)
                    {
                        waterTone = waterTone.Scale(0.84f);
                    }
                    else if (cell.WaterDepthSteps == 2)
                    {
                        waterTone = waterTone.Scale(0.93f);
                    }

                    tint = waterTone;
                }
                else
                {
                    tint = cell.TopTile != null
                        ? cell.TopTile.PreviewColor
                        : BiomeCatalog.GetBiome(cell.ResolvedBiome).AccentColor;
                }

                // Central differences with edge clamping. At the border the missing side reuses
                // the cell itself, which gives half the one-sided slope.
                int hl = Cells[Math.Max(0, gx - 1), gz].ElevationStep;
                int hr = Cells[Math.Min(Width2x2 - 1, gx + 1), gz].ElevationStep;
                int hd = Cells[gx, Math.Max(0, gz - 1)].ElevationStep;
                int hu = Cells[gx, Math.Min(Depth2x2 - 1, gz + 1)].ElevationStep;
                float hgx = (hr - hl) * 0.5f;
                float hgz = (hu - hd) * 0.5f;
                // Rising toward +X darkens and rising toward +Z brightens, at 0.11 per step of
                // gradient. Example: hl 4 and hr 8 with hd equal to hu give hgx 2 and a shade of
                // 0.78.
                float shade = 1f + ((-hgx * 0.11f) + (hgz * 0.11f));
                float heightNorm = ((float)(cell.ElevationStep - MinElevationStep) / levelSpan);
                // Adds a height bias from -0.072 at the lowest step to +0.108 at the highest, so
                // high ground reads brighter. The sum is clamped to 0.58–1.32.
                float quantizeBias = (heightNorm - 0.4f) * 0.18f;
                float combinedShade = PerlinNoise2D.Clamp(shade + quantizeBias, 0.58f, 1.32f);
                // Water replaces the land shading. Rivers and streams get a gentler 0.05 slope
                // term clamped to 0.86–1.10; other water gets a flat 0.96.
                if (cell.IsWater)
                {
                    combinedShade = cell.WaterKind == WaterBodyKind.River || cell.WaterKind == WaterBodyKind.Stream
                        ? PerlinNoise2D.Clamp(0.94f + ((-hgx * 0.05f) + (hgz * 0.05f)), 0.86f, 1.10f)
                        : 0.96f;
                }

                RgbColor shadedTint = tint.Scale(combinedShade);
                // Dots use full strength here, compared with 0.55 in the biome view.
                if (showProps && !cell.IsRoad && CellPropCount[gx, gz] > 0)
                {
                    shadedTint = ApplyPropPreviewDot(
                        shadedTint,
                        (PropCategory)CellPropPreviewCategory[gx, gz],
                        CellPropCount[gx, gz],
                        strengthScale: 1f);
                }

                pixels[idx] = shadedTint;
            }
        }

        return pixels;
    }

    /// <summary>
    /// As elevation rises, stream and river colours move only part of the way toward their lighter
    /// end, at most 55% and 45%. Natural and unknown kinds use the catalog water tile colour.
    /// </summary>
    private static RgbColor GetWaterPreviewColor(WaterBodyKind kind, float elevNorm01)
    {
        switch (kind)
        {
            case WaterBodyKind.Stream:
                return RgbColor.Lerp(new RgbColor(76, 178, 232), new RgbColor(112, 204, 246), elevNorm01 * 0.55f);
            case WaterBodyKind.River:
                return RgbColor.Lerp(new RgbColor(42, 132, 220), new RgbColor(64, 156, 236), elevNorm01 * 0.45f);
            case WaterBodyKind.Lake:
                return new RgbColor(32, 98, 178);
            case WaterBodyKind.Sea:
                return new RgbColor(24, 86, 168);
            case WaterBodyKind.Natural:
            default:
                return BiomeCatalog.WaterTile2x2.PreviewColor;
        }
    }

    /// <summary>
    /// Blends the cell colour toward the category's dot colour by a fixed per-category strength
    /// times strengthScale. Trees get a stronger dot when the cell holds two or more props.
    /// Example: two or more trees in the biome view give 0.46 × 0.55 ≈ 0.25.
    /// </summary>
    private static RgbColor ApplyPropPreviewDot(RgbColor baseColor, PropCategory cat, byte count, float strengthScale)
    {
        RgbColor dot = PropCatalog.GetCategoryPreviewColor(cat);
        float strength = cat switch
        {
            PropCategory.Trees => count >= 2 ? 0.46f : 0.38f,
            PropCategory.Rocks => 0.30f,
            PropCategory.Debris => 0.28f,
            PropCategory.Grass => 0.18f,
            _ => 0.22f
        };
        return RgbColor.Lerp(baseColor, dot, PerlinNoise2D.Clamp01(strength * strengthScale));
    }
}
