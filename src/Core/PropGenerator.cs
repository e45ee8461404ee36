/*
 * Fills a terrain generation result with prop placements, one 2x2 cell at a time, and gives the
 * same output for the same seed. Each cell is sorted into one of five cases: erased by the manual
 * mask, bridge, avoided road, water, or land. Land cells turn settings, biome multipliers, noise
 * masks and shore, road and manual-mask adjustments into an expected count per category. Those
 * counts become whole numbers by hashed rolls, and weighted picks from catalog pools fill them.
 * Every scattered prop goes through one spacing check that uses stack buffers, which are reset for
 * each cell, while category counters and the set of distinct asset GUIDs build up across the whole
 * map. Water cells can get floating grass or a bed prop instead, and bridge cells get railings and
 * piers.
 */
using System;
using System.Collections.Generic;

namespace TSTerrainGenerator.Core
{
/// <summary>
/// Holds no mutable state: everything written goes into the passed result, and the static fields
/// are read-only lookup tables.
/// </summary>
public static class PropGenerator
    {
        /// <summary>
        /// Orthogonal neighbour offsets, indexed together with OrthoDz: index 0 is +Z (north), 1 is
        /// +X (east), 2 is -Z (south) and 3 is -X (west), matching the direction labels in the
        /// bridge code.
        /// </summary>
        private static readonly int[] OrthoDx = { 0, 1, 0, -1 };
        private static readonly int[] OrthoDz = { 1, 0, -1, 0 };

        /// <summary>Cell-local X,Z inset (world units).</summary>
        private const float CellMinInset = 0.22f;

        /// <summary>
        /// Mirror of CellMinInset across the 2-unit cell (2 - 0.22), so placements stay at least
        /// 0.22 from every cell edge.
        /// </summary>
        private const float CellMaxInset = 1.78f;

        /// <summary>Rock footprints at or above this radius count as wide rocks.</summary>
        private const float WideRockFootprintThreshold = 0.85f;

        /// <summary>Cell-local jitter for wide rocks.</summary>
        private const float WideRockMaxJitter = 0.25f;

        /// <summary>Cell-local jitter for generic large props.</summary>
        private const float LargePropMaxJitter = 0.42f;

        /// <summary>Wider cell-local jitter for compact/small props.</summary>
        private const float SmallPropMaxJitter = 0.76f;

        /// <summary>
        /// Order in which categories claim the per-cell slots when no manual priority is set, so
        /// trees get first call on a crowded cell and grass comes last.
        /// </summary>
        private static readonly PropCategory[] DefaultSpawnOrder =
        {
            PropCategory.Trees, PropCategory.Rocks, PropCategory.Debris, PropCategory.Grass
        };

        /// <summary>
        /// Entry point. It clears all previous output, walks cells row by row and fills the
        /// result's prop list, per-cell counts, preview codes and totals. The overlay is optional
        /// and is used only when its masks exist and match the grid size.
        /// </summary>
        public static void PopulateProps(TerrainGenerationResult result, TerrainGenSettings settings, TerrainPaintOverlay overlay = null)
        {
            // Every counter and list is reset first, so calling this again on the same result
            // replaces the old props rather than adding to them.
            result.Props.Clear();
            result.TotalPropCount = 0;
            result.TreePropCount = 0;
            result.GrassPropCount = 0;
            result.RockPropCount = 0;
            result.DebrisPropCount = 0;
            result.UniquePropAssetCount = 0;

            int w = result.Width2x2;
            int d = result.Depth2x2;
            // The per-cell arrays are cleared before the disabled check, so turning props off
            // still leaves zero counts and empty previews behind.
            Array.Clear(result.CellPropCount, 0, result.CellPropCount.Length);
            Array.Clear(result.CellPropPreviewCategory, 0, result.CellPropPreviewCategory.Length);
            if (!settings.EnableProps || settings.MaxPropsPerCell <= 0)
            {
                return;
            }

            // Capped at 8 because the placement buffers below hold 8 entries and
            // TryPlacePropInCell refuses a ninth.
            int cellCap = Math.Clamp(settings.MaxPropsPerCell, 0, 8);
            // Large props per scattered cell: two only when TreesPerCell is above 1.2 and the cap
            // is at least 4, otherwise one. For example, TreesPerCell 1.5 with cap 6 allows 2, and
            // TreesPerCell 1.5 with cap 3 allows 1.
            int maxTreePropsForScatterCell = settings.TreesPerCell > 1.2f && cellCap > 3 ? 2 : 1;
            // The manual masks are indexed with the terrain's cell coordinates, so they are used
            // only when both exist, the overlay reports edits and its dimensions equal the
            // result's width and depth.
            bool useManualPropMasks = overlay != null
                                      && overlay.HasPropEdits
                                      && overlay.ManualPropCategoryMask != null
                                      && overlay.ManualPropDensityMask != null
                                      && overlay.Width2x2 == w
                                      && overlay.Depth2x2 == d;

            // Each noise field uses the seed XORed with its own constant, so forest, grass, rock,
            // debris and underwater patterns come out different from each other yet repeat for a
            // given seed.
            PerlinNoise2D forestNoise = new PerlinNoise2D(settings.Seed ^ 982630933);
            PerlinNoise2D grassNoise = new PerlinNoise2D(settings.Seed ^ 1833640435);
            PerlinNoise2D rockNoise = new PerlinNoise2D(settings.Seed ^ 434653821);
            PerlinNoise2D debrisNoise = new PerlinNoise2D(settings.Seed ^ 1388778395);
            PerlinNoise2D underwaterNoise = new PerlinNoise2D(settings.Seed ^ 1206040785);
            HashSet<Guid> uniquePropGuids = new HashSet<Guid>();
            // Scratch positions and radii for props already placed in the current cell. They are
            // reused for every cell because placedCount starts at 0 per cell, and only the first
            // placedCount entries are read.
            Span<float> placedX = stackalloc float[8];
            Span<float> placedZ = stackalloc float[8];
            Span<float> placedRadius = stackalloc float[8];
            Span<PropCategory> spawnOrder = stackalloc PropCategory[4];
            float globalDensity = PerlinNoise2D.Clamp01(settings.PropGlobalDensity);

            for (int cz = 0; cz < d; cz++)
            {
                for (int cx = 0; cx < w; cx++)
                {
                    ref TerrainCell2x2 cell = ref result.Cells[cx, cz];
                    // Manual mode codes as the code reads them: -2 means no manual mask applies,
                    // -1 erases the cell, 0 boosts every category, and 1 to 4 are cast directly to
                    // a PropCategory that gets priority.
                    sbyte manualCategoryMode = useManualPropMasks ? overlay.ManualPropCategoryMask![cx, cz] : (sbyte)(-2);
                    float manualDensity = useManualPropMasks ? PerlinNoise2D.Clamp01(overlay.ManualPropDensityMask![cx, cz]) : 0f;
                    // An erased cell is skipped before the bridge test, so it gets neither scatter
                    // nor bridge railings or piers.
                    if (manualCategoryMode == -1)
                    {
                        continue;
                    }

                    if (cell.IsBridge)
                    {
                        // Bridge cells get handrails and piers instead of scattered props.
                        PopulateBridgeStructureForCell(result, ref cell, cx, cz, w, d, settings.Seed, uniquePropGuids);
                        continue;
                    }

                    // A road cell is skipped only when roads are avoided and no manual mode is
                    // painted; any manual mode of 0 or above overrides road avoidance.
                    if (cell.IsRoad && settings.PropsAvoidRoads && manualCategoryMode < 0)
                    {
                        continue;
                    }

                    // Despite the name, this ends up as the largest elevation-step difference to
                    // any in-bounds orthogonal neighbour, so it acts as a local slope measure for
                    // trees and wide rocks.
                    int roadStepDiff = 0;
                    WaterBodyKind nearWaterKind = WaterBodyKind.None;
                    bool landNeighbor = false;
                    bool hasBridgePropClearance = false;
                    for (int n = 0; n < 4; n++)
                    {
                        int nx = cx + OrthoDx[n];
                        int nz = cz + OrthoDz[n];
                        // The unsigned cast turns -1 into a huge value, so one comparison per axis
                        // rejects both negative and too-large coordinates.
                        if ((uint)nx >= (uint)w || (uint)nz >= (uint)d)
                        {
                            continue;
                        }

                        ref TerrainCell2x2 n4 = ref result.Cells[nx, nz];
                        int diff = Math.Abs(cell.ElevationStep - n4.ElevationStep);
                        if (diff > roadStepDiff)
                        {
                            roadStepDiff = diff;
                        }

                        if (n4.IsWater)
                        {
                            // When several neighbours are water, PickPrimaryWaterKind keeps the
                            // kind with the higher enum value.
                            nearWaterKind = PickPrimaryWaterKind(nearWaterKind, n4.WaterKind);
                        }
                        else
                        {
                            landNeighbor = true;
                        }
                    }

                    // Looks for a bridge in any of the eight surrounding cells. The outer loop
                    // condition stops on the first hit, after the inner break, and a hit later
                    // blocks large props and wide rocks here.
                    for (int oz = -1; oz <= 1 && !hasBridgePropClearance; oz++)
                    {
                        int nz2 = cz + oz;
                        if ((uint)nz2 >= (uint)d)
                        {
                            continue;
                        }

                        for (int ox = -1; ox <= 1; ox++)
                        {
                            if (ox == 0 && oz == 0)
                            {
                                continue;
                            }

                            int nx2 = cx + ox;
                            if ((uint)nx2 >= (uint)w)
                            {
                                continue;
                            }

                            if (result.Cells[nx2, nz2].IsBridge)
                            {
                                hasBridgePropClearance = true;
                                break;
                            }
                        }
                    }

                    // A land cell close to the sea (shore distance up to 5.2) with no water
                    // neighbour is still treated as a sea edge, so sea-shore pools and mixing
                    // apply a few cells inland.
                    if (!cell.IsWater && cell.NearestWaterKind == WaterBodyKind.Sea && cell.ShoreDistance <= 5.2f &&
                        nearWaterKind == WaterBodyKind.None)
                    {
                        nearWaterKind = WaterBodyKind.Sea;
                    }

                    bool isWaterEdge = nearWaterKind != WaterBodyKind.None;
                    // With slope avoidance on, a step difference of 3 or more removes trees, and
                    // grass too, further down. Wide rocks need a difference of at most 1 whatever
                    // the setting.
                    bool allowTrees = !settings.PropsAvoidSteepSlopes || roadStepDiff < 3;
                    bool allowLargePropsByLocalSlope = roadStepDiff <= 1;
                    // Elevation steps are half a unit tall, so the top of step N is (N+1)*0.5. For
                    // example, step 3 gives a surface at 2.0.
                    float surfaceTopY = (cell.ElevationStep + 1) * 0.5f;
                    int placedCount = 0;
                    int largePlacedInCell = 0;
                    byte previewedMask = 0;

                    // Water cells never reach the land scatter. They can get at most one floating
                    // grass prop and, failing that, one bed prop, and then the loop moves on.
                    if (cell.IsWater)
                    {
                        // Floating grass needs a flat cell (no step difference). It is allowed on
                        // any lake, on natural water in swamp, and on natural water in jungle when
                        // at least one neighbour is land.
                        if (roadStepDiff == 0 &&
                            (cell.WaterKind == WaterBodyKind.Lake ||
                             (cell.WaterKind == WaterBodyKind.Natural && (cell.ResolvedBiome == BiomeId.Swamp ||
                                                                          (cell.ResolvedBiome == BiomeId.Jungle &&
                                                                           landNeighbor)))))
                        {
                            var lakeGrassPool = PropCatalog.GetWaterProps(PropCategory.Grass);
                            if (lakeGrassPool.Count > 0)
                            {
                                float lakeProb;
                                if (manualCategoryMode >= 0)
                                {
                                    // A painted mode of 0 or above gives 0.55 plus up to 0.45 from
                                    // the painted density. For example, density 0.5 gives 0.775.
                                    lakeProb = 0.55f + manualDensity * 0.45f;
                                }
                                else
                                {
                                    // Lakes with a land neighbour get 0.3 and open lake interior
                                    // gets 0.12. Natural water gets 0.26 in swamp and 0.15
                                    // otherwise.
                                    float waterBioMult = cell.WaterKind == WaterBodyKind.Lake
                                        ? (landNeighbor ? 0.3f : 0.12f)
                                        : (cell.ResolvedBiome == BiomeId.Swamp
                                            ? 0.26f
                                            : 0.15f);
                                    float clusterFeature = grassNoise.SampleFbm01(cx, cz, 8f, 2, 0.5f, 2f);
                                    float pondWeight = PerlinNoise2D.SmoothStep(0.36f, 0.84f, clusterFeature) * 1.5f;
                                    float expected = settings.GrassPerCell * globalDensity * waterBioMult * pondWeight;
                                    // The expected value is used directly as a probability and
                                    // capped at 0.85, so even dense settings leave some water
                                    // cells bare.
                                    lakeProb = Math.Min(0.85f, expected);
                                }

                                // Salt 211 keeps this roll apart from the other hashes of the same
                                // cell.
                                float lRoll = PerlinNoise2D.Hash01(settings.Seed, cx, cz, 211);
                                if (lRoll < lakeProb)
                                {
                                    // Both size flags are true here, so the whole water grass pool
                                    // can be picked. The pick is still checked for AllowOnWater
                                    // before placing.
                                    PropDef lPickA = PickWeightedProp(lakeGrassPool, true, true, settings.Seed, cx, cz,
                                        220);
                                    if (lPickA != null && lPickA.AllowOnWater &&
                                        TryPlacePropInCell(lPickA, cx, cz, surfaceTopY, settings.Seed, 300, placedX,
                                            placedZ, placedRadius, ref placedCount, out PropPlacement lPlaceA))
                                    {
                                        result.Props.Add(lPlaceA);
                                        uniquePropGuids.Add(lPlaceA.AssetId);
                                        result.GrassPropCount++;
                                        previewedMask =
                                            UpdateDominantPreviewCategory(previewedMask, lPlaceA.Category);
                                        // Set right away because the continue below skips the
                                        // per-cell writes at the end of the loop body.
                                        result.CellPropCount[cx, cz] = 1;
                                        result.CellPropPreviewCategory[cx, cz] = previewedMask;
                                    }
                                }
                            }
                        }

                        // A bed prop is tried only when no floating grass went in and the cell is
                        // at least one step deep. The placement buffers are passed on, so the bed
                        // prop would share the spacing check.
                        if (placedCount == 0 && cell.WaterDepthSteps >= 1)
                        {
                            TryPlaceUnderwaterBedProp(result, ref cell, cx, cz, w, d, settings.Seed, underwaterNoise,
                                placedX, placedZ, placedRadius, ref placedCount, uniquePropGuids);
                            if (placedCount > 0)
                            {
                                previewedMask = UpdateDominantPreviewCategory(previewedMask,
                                    result.Props[result.Props.Count - 1].Category);
                                result.CellPropCount[cx, cz] = (byte)placedCount;
                                result.CellPropPreviewCategory[cx, cz] = previewedMask;
                            }
                        }
                        continue;
                    }

                    // Biome multipliers are set first and scale every base count below. Unknown
                    // biomes get 1 for all four.
                    GetBiomeCategoryMultipliers(cell.ResolvedBiome, out float treeMult, out float grassMult, out float rockMult, out float debrisMult);

                    float forestMask = forestNoise.SampleFbm01(cx, cz, 14f, 3, 0.5f, 2f);
                    // Taiga adds 0.36 to its shaped forest term, so it keeps some trees even where
                    // the forest noise is low. Other biomes rely on the shaped term alone with a
                    // larger 2.10 gain.
                    float forestWeight = cell.ResolvedBiome == BiomeId.Taiga
                        ? (0.36f + PerlinNoise2D.SmoothStep(0.20f, 0.82f, forestMask) * 1.65f)
                        : (PerlinNoise2D.SmoothStep(0.26f, 0.82f, forestMask) * 2.10f);
                    float grassForestFeature = grassNoise.SampleFbm01(cx, cz, 9f, 2, 0.5f, 2f);
                    // A linear mapping: 0.25 plus 1.55 times the feature. For example, a feature
                    // of 0.5 gives 1.025. The debris weight below works the same way (0.20 +
                    // 0.5*1.65 = 1.025).
                    float grassMaskWeight = 0.25f + grassForestFeature * 1.55f;
                    float rockForestFeature = rockNoise.SampleFbm01(cx, cz, 11f, 2, 0.5f, 2f);
                    float rockMaskWeight = PerlinNoise2D.SmoothStep(0.28f, 0.84f, rockForestFeature) * 1.95f;
                    float debrisFeature = debrisNoise.SampleFbm01(cx, cz, 10f, 2, 0.5f, 2f);
                    float debrisMaskWeight = 0.20f + debrisFeature * 1.65f;

                    // Each base value is an expected prop count for the cell. For example,
                    // TreesPerCell 1, global density 1, Forest multiplier 1.65 and forest weight
                    // 0.8 give 1.32 expected trees.
                    float baseTree = settings.TreesPerCell * globalDensity * treeMult * forestWeight;
                    float baseGrass = settings.GrassPerCell * globalDensity * grassMult * grassMaskWeight;
                    float baseRocks = settings.RocksPerCell * globalDensity * rockMult * rockMaskWeight;
                    float baseDebris = settings.DebrisPerCell * globalDensity * debrisMult * debrisMaskWeight;

                    // The sandy wet-shore set applies when the cell's top tile belongs to the
                    // desert biome, except for desert cells more than 3.5 from a non-sea shore,
                    // which fall back to the normal sets.
                    bool hasNoisyTerrainLakeBorder = cell.TopTile != null && cell.TopTile.Biome == BiomeId.Desert;
                    bool pureLocalLakeBeachLike = cell.ResolvedBiome == BiomeId.Desert && cell.NearestWaterKind != WaterBodyKind.Sea && cell.ShoreDistance > 3.5f;
                    bool useSandyWetShoreSet = hasNoisyTerrainLakeBorder && !pureLocalLakeBeachLike;

                    // Pebble shoreline cells are those on the shoreline whose top tile matches one
                    // of three shore tile GUIDs. They later draw only from the shoreline pool.
                    bool isShorelinePebble = !useSandyWetShoreSet && cell.IsShoreline && cell.TopTile != null &&
                                             (cell.TopTile.Guid == BiomeCatalog.ShoreGravelPebble.Guid ||
                                              cell.TopTile.Guid == BiomeCatalog.ShoreRiverRock.Guid ||
                                              cell.TopTile.Guid == BiomeCatalog.ShoreDarkSlate.Guid);

                    // With no water neighbour, the cell's nearest water kind is used instead, and
                    // Lake is the default when neither gives a kind, so the pool lookups always
                    // get a concrete kind.
                    WaterBodyKind proximityWaterKind =
                        nearWaterKind != WaterBodyKind.None ? nearWaterKind : cell.NearestWaterKind;
                    if (proximityWaterKind == WaterBodyKind.None)
                    {
                        proximityWaterKind = WaterBodyKind.Lake;
                    }

                    if (useSandyWetShoreSet)
                    {
                        bool jungleOrDesertBiome = cell.ResolvedBiome == BiomeId.Jungle || cell.ResolvedBiome == BiomeId.Desert;
                        bool isNearSea = proximityWaterKind == WaterBodyKind.Sea;
                        
                        // Trees are removed within 2.0 of the shore. Beyond that they keep 24% in
                        // jungle or desert and 6% elsewhere.
                        baseTree = cell.ShoreDistance < 2.0f ? 0f : (baseTree * (jungleOrDesertBiome ? 0.24f : 0.06f));
                        
                        if (isNearSea)
                        {
                            // On sea beaches, grass survives only within 3.2 of the shore. Rocks
                            // and debris are raised to a floor tied to global density and then
                            // boosted close to the water. For example, with density 1 and shore
                            // distance 2, rocks become at least 0.22*1.25 = 0.275.
                            baseGrass = cell.ShoreDistance <= 3.2f ? (baseGrass * 0.36f) : 0f;
                            baseRocks = Math.Max(baseRocks, 0.22f * globalDensity) * (cell.ShoreDistance <= 2.6f ? 1.25f : 0.65f);
                            baseDebris = Math.Max(baseDebris, 0.30f * globalDensity) * (cell.ShoreDistance <= 3.0f ? 1.55f : 0.65f);
                        }
                        else
                        {
                            // Beaches by non-sea water keep grass only within 1.85 of the shore
                            // and scale rocks and debris by 0.85, with a debris floor of 0.18
                            // times the global density.
                            baseGrass = cell.ShoreDistance <= 1.85f ? (baseGrass * 0.95f) : 0f;
                            baseRocks *= 0.85f;
                            baseDebris = Math.Max(baseDebris, 0.18f * globalDensity) * 0.85f;
                        }
                    }
                    else if (cell.NearestWaterKind == WaterBodyKind.Sea && cell.ShoreDistance <= 6.2f)
                    {
                        bool jungleOrDesertBiome = cell.ResolvedBiome == BiomeId.Jungle || cell.ResolvedBiome == BiomeId.Desert;
                        baseTree *= jungleOrDesertBiome ? 0.6f : 0.28f;
                        baseGrass *= 0.85f;
                    }
                    else if (isWaterEdge)
                    {
                        // Cells next to water get more grass and rocks. Trees are trimmed only
                        // beside non-stream water: forest-type biomes keep 80%, others 28%.
                        baseGrass *= proximityWaterKind == WaterBodyKind.Stream ? 1.28f : 1.42f;
                        baseRocks *= proximityWaterKind == WaterBodyKind.Stream ? 1.32f : 1.18f;
                        bool bufferedForestBelt = cell.ResolvedBiome == BiomeId.Forest ||
                                                  cell.ResolvedBiome == BiomeId.Taiga ||
                                                  cell.ResolvedBiome == BiomeId.Jungle ||
                                                  cell.ResolvedBiome == BiomeId.Swamp;
                        if (proximityWaterKind != WaterBodyKind.Stream)
                        {
                            baseTree *= bufferedForestBelt ? 0.8f : 0.28f;
                        }
                    }
                    else if (cell.ShoreDistance > 1f && cell.ShoreDistance <= 2.8f)
                    {
                        baseGrass *= 1.18f;
                    }

                    // A concrete road is a road cell that reached this point, which means road
                    // avoidance is off and no manual mode is painted. Roads with a manual mode
                    // fall into neither road branch.
                    bool hasConcreteRoad = cell.IsRoad && !settings.PropsAvoidRoads && manualCategoryMode < 0;
                    // A verge is a non-road cell within 3.6 of a road, or a concrete road cell
                    // itself, and never a sandy or pebble shore cell.
                    bool hasRoadsideVerge = !useSandyWetShoreSet && !isShorelinePebble && ( hasConcreteRoad || (!cell.IsRoad && cell.RoadDistance > 0f && cell.RoadDistance <= 3.6f) );
                    float vergeFactor = 1f;

                    if (hasConcreteRoad)
                    {
                        // On the road surface trees go, and grass, rocks and debris drop to 42%,
                        // 30% and 25%. A verge factor of 0 also blocks large props and wide rocks
                        // later.
                        vergeFactor = 0f;
                        baseTree = 0f;
                        baseGrass *= 0.42f;
                        baseRocks = baseRocks * 0.30f;
                        baseDebris = baseDebris * 0.25f;
                    }
                    else if (hasRoadsideVerge)
                    {
                        // The factor is 0 right beside the road (1.65 or closer) and eases toward
                        // 1 at 3.6, where the cell's own values take over fully.
                        vergeFactor = cell.RoadDistance <= 1.65f
                            ? 0f
                            : PerlinNoise2D.SmoothStep(1.65f, 3.6f, cell.RoadDistance);
                        // Verge targets. Each one keeps a floor only when its setting is above
                        // 0.01, so a setting of zero stays zero. For example, TreesPerCell 1,
                        // density 1 and grass weight 1.025 give 0.5*(0.55+0.461) ≈ 0.506 trees.
                        float verdantTree = Math.Max(settings.TreesPerCell * 0.5f, 0.2f) * globalDensity * (0.55f + grassMaskWeight * 0.45f);
                        float forestGrass = Math.Max(settings.GrassPerCell * 0.92f, 0.55f * (settings.GrassPerCell > 0.01f ? 1f : 0f)) * globalDensity * grassMult * (0.65f + grassMaskWeight * 0.45f);
                        float aestheticRocks = Math.Max(settings.RocksPerCell * 0.95f, 0.26f * (settings.RocksPerCell > 0.01f ? 1f : 0f)) * globalDensity * (0.60f + rockMaskWeight * 0.45f);
                        float thinDebris = baseDebris * 0.30f;
                        // Linear blend from the verge target (factor 0) to the cell's own value
                        // (factor 1). For example, with a factor of 0.5, a base of 1.2 and a verge
                        // target of 0.5, the result is 0.85.
                        baseTree = verdantTree + (baseTree - verdantTree) * vergeFactor;
                        baseGrass = forestGrass + (baseGrass - forestGrass) * vergeFactor;
                        baseRocks = aestheticRocks + (baseRocks - aestheticRocks) * vergeFactor;
                        baseDebris = thinDebris + (baseDebris - thinDebris) * vergeFactor;
                    }

                    // AllBiome stands for no priority category and selects the default spawn
                    // order.
                    PropCategory manualPriority = PropCategory.AllBiome;
                    if (manualCategoryMode == 0)
                    {
                        // Mode 0 raises every category to at least its setting (with small floors)
                        // times the biome multiplier times a density of 0.55 to 2.2. For example,
                        // painted density 0.4 gives 1.21.
                        float density = 0.55f + manualDensity * 1.65f;
                        baseTree = Math.Max(baseTree, Math.Max(0.25f, settings.TreesPerCell) * treeMult * density);
                        baseGrass = Math.Max(baseGrass, Math.Max(0.6f, settings.GrassPerCell) * grassMult * density);
                        baseRocks = Math.Max(baseRocks, Math.Max(0.25f, settings.RocksPerCell) * rockMult * density);
                        baseDebris = Math.Max(baseDebris, Math.Max(0.2f, settings.DebrisPerCell) * debrisMult * density);
                    }
                    else if (manualCategoryMode >= 1 && manualCategoryMode <= 4)
                    {
                        manualPriority = (PropCategory)manualCategoryMode;
                        // A priority mode raises only that category. Trees use 0.9 plus up to 1.25
                        // from the painted density, and the others use 0.85 plus up to 1.9. The
                        // other categories keep their computed values.
                        float density = 0.85f + manualDensity * 1.9f;
                        switch (manualPriority)
                        {
                            case PropCategory.Trees:
                                baseTree = Math.Max(baseTree, 0.9f + manualDensity * 1.25f);
                                break;
                            case PropCategory.Grass:
                                baseGrass = Math.Max(baseGrass, density);
                                break;
                            case PropCategory.Rocks:
                                baseRocks = Math.Max(baseRocks, density);
                                break;
                            case PropCategory.Debris:
                                baseDebris = Math.Max(baseDebris, density);
                                break;
                        }
                    }

                    // Grass is cleared along with trees on steep cells.
                    if (!allowTrees)
                    {
                        baseTree = 0f;
                        baseGrass = 0f;
                    }

                    // A priority category moves to the front and the others keep their default
                    // relative order, so earlier categories claim slots first once the cap is
                    // near.
                    FillSpawnOrder(manualPriority, spawnOrder);
                    for (int orderIndex = 0; orderIndex < 4 && placedCount < cellCap; orderIndex++)
                    {
                        PropCategory slot = spawnOrder[orderIndex];
                        float expected = slot switch
                        {
                            PropCategory.Rocks => baseRocks,
                            PropCategory.Grass => baseGrass,
                            PropCategory.Trees => baseTree,
                            _ => baseDebris
                        };

                        // Near-zero expectations are skipped without spending a hash roll.
                        if (expected <= 0.001f)
                        {
                            continue;
                        }

                        // Each category gets its own salt spaced 97 apart, and per-prop offsets
                        // are added to it, so count, mask, pool and position rolls stay
                        // independent within a cell.
                        int salt = 400 + ((int)slot * 97);
                        int baseCount = StochasticCount(expected, settings.Seed, cx, cz, salt);
                        // A painted priority with an expectation of 0.75 or more always places at
                        // least one prop, even when the fractional roll fails.
                        if (manualPriority == slot && baseCount == 0 && expected >= 0.75f)
                        {
                            baseCount = 1;
                        }

                        if (baseCount <= 0)
                        {
                            continue;
                        }

                        IReadOnlyList<PropDef> pool = useSandyWetShoreSet
                            ? Core.PropCatalog.GetSandyBeachProps(proximityWaterKind, cell.ResolvedBiome, cell.ShoreDistance, slot)
                            : Core.PropCatalog.GetPropsForBiome(cell.ResolvedBiome, slot);

                        // Shoreline and verge pools are fetched only when they can apply. They
                        // stay null otherwise, and the null checks below rely on that.
                        var shorelinePool = !useSandyWetShoreSet && (isWaterEdge || isShorelinePebble)
                            ? Core.PropCatalog.GetShorelinePropsForWaterKind(cell.ResolvedBiome, proximityWaterKind, slot)
                            : null;
                        var vergePool = hasRoadsideVerge
                            ? Core.PropCatalog.GetRoadsideVergeProps(cell.ResolvedBiome, slot)
                            : null;

                        // A category is skipped only when every candidate pool is empty. A
                        // non-empty side pool can still stand in for an empty biome pool.
                        if (pool.Count == 0 && (shorelinePool == null || shorelinePool.Count == 0) && (vergePool == null || vergePool.Count == 0))
                        {
                            continue;
                        }

                        for (int i = 0; i < baseCount && placedCount < cellCap; i++)
                        {
                            // Large props stop once the per-cell large limit is reached, and both
                            // large props and wide rocks are banned beside a bridge. These flags
                            // only filter the weighted pick.
                            bool allowLargeProps = largePlacedInCell < maxTreePropsForScatterCell && !hasBridgePropClearance;
                            bool allowWideRocks = allowLargePropsByLocalSlope && !hasBridgePropClearance;
                            if (hasRoadsideVerge && manualCategoryMode < 0)
                            {
                                if (vergeFactor <= 0.01f)
                                {
                                    allowLargeProps = false;
                                    allowWideRocks = false;
                                }
                                else
                                {
                                    // Squaring the factor thins big props faster near the road.
                                    // For example, a factor of 0.5 keeps them with a chance of
                                    // 0.25.
                                    float keepProbability = vergeFactor * vergeFactor;
                                    if (PerlinNoise2D.Hash01(settings.Seed, cx, cz, salt + 3 + i * 11) >= keepProbability)
                                    {
                                        allowLargeProps = false;
                                        allowWideRocks = false;
                                    }
                                }
                            }
                            var currentPool = pool;
                            if (useSandyWetShoreSet && manualCategoryMode < 0)
                            {
                                currentPool = pool;
                            }
                            else if (isShorelinePebble && shorelinePool != null && shorelinePool.Count > 0 && manualCategoryMode < 0)
                            {
                                currentPool = shorelinePool;
                            }
                            else if (hasRoadsideVerge && vergePool != null && vergePool.Count > 0 && manualCategoryMode < 0)
                            {
                                // Right at the road (factor 0) the verge pool is always used, and
                                // at factor 1 it is still used 8% of the time. An empty biome pool
                                // forces the verge pool.
                                float vergeMixChance = 1f - (vergeFactor * 0.92f);
                                if (pool.Count == 0 || PerlinNoise2D.Hash01(settings.Seed, cx, cz, salt + 19 + i * 13) < vergeMixChance)
                                {
                                    currentPool = vergePool;
                                }
                            }
                            else if (shorelinePool != null && shorelinePool.Count > 0)
                            {
                                // Sea edges take shoreline assets 94% of the time and other water
                                // 65%. This branch has no manual-mode check, so painted cells
                                // beside water still mix in shore props.
                                float mixChance = proximityWaterKind == WaterBodyKind.Sea ? 0.94f : 0.65f;
                                if (pool.Count == 0 || PerlinNoise2D.Hash01(settings.Seed, cx, cz, salt + 13 + i * 7) < mixChance)
                                {
                                    currentPool = shorelinePool;
                                }
                            }

                            // Salt offsets vary with i, so repeated picks in one category can land
                            // on different assets.
                            PropDef prop = PickWeightedProp(currentPool, allowLargeProps, allowWideRocks, settings.Seed,
                                                            cx, cz, salt + 29 + i * 23);
                            if (prop != null &&
                                TryPlacePropInCell(prop, cx, cz, surfaceTopY, settings.Seed, salt + 500 + i * 37,
                                    placedX, placedZ, placedRadius, ref placedCount, out PropPlacement placement))
                            {
                                // largePlacedInCell counts every large prop that was placed, pines
                                // included, toward the per-cell limit.
                                if (prop.IsLarge)
                                {
                                    largePlacedInCell++;
                                }
                                // A modular pine replaces its own placement record with stacked
                                // part placements at the same spot. It still used one spacing slot
                                // and one unit of placedCount.
                                if (prop.IsModularTaigaPine)
                                {
                                    EmitModularTaigaPine(result, cx, cz, placement.RelX, surfaceTopY, placement.RelZ,
                                        placement.RotationCode, settings.Seed, salt + 600 + i * 43, uniquePropGuids);
                                }
                                else
                                {
                                    result.Props.Add(placement);
                                    uniquePropGuids.Add(placement.AssetId);
                                    switch (placement.Category)
                                    {
                                        case PropCategory.Trees:
                                            result.TreePropCount++;
                                            break;
                                        case PropCategory.Grass:
                                            result.GrassPropCount++;
                                            break;
                                        case PropCategory.Rocks:
                                            result.RockPropCount++;
                                            break;
                                        case PropCategory.Debris:
                                            result.DebrisPropCount++;
                                            break;
                                    }
                                }

                                // The preview keeps the highest-ranked category seen in the cell.
                                previewedMask = UpdateDominantPreviewCategory(previewedMask, placement.Category);
                            }
                        }
                    }

                    // Fits in a byte because placedCount never exceeds 8.
                    result.CellPropCount[cx, cz] = (byte)placedCount;
                    result.CellPropPreviewCategory[cx, cz] = previewedMask;
                }
            }

            // The total is taken from the list, so every pine part and bridge piece counts
            // separately.
            result.TotalPropCount = result.Props.Count;
            result.UniquePropAssetCount = uniquePropGuids.Count;
        }

        /// <summary>
        /// Builds one pine on a terrain cell out of stacked modular parts: a stump, zero to three trunk
        /// sections and one to three foliage tops.
        /// </summary>
        private static void EmitModularTaigaPine(
            TerrainGenerationResult result,
            int gx,
            int gz,
            float relX,
            float surfaceTopY,
            float relZ,
            byte baseRotCode,
            int seed,
            int baseSalt,
            HashSet<Guid> uniquePropGuids)
        {
            // Common shapes: full-height pines, slightly shorter pines, bare-topped pines and the occasional
            // slim pine. Foliage count stays coherent with height.
            float shapeRoll = PerlinNoise2D.Hash01(seed, gx, gz, baseSalt + 3);
            // Shape table by hash roll: 12% no upper trunk with 2 tops, 8% 1/1, 30% 1/2, 26% 1/3,
            // 15% 2/2, 7% 2/3, and 2% 3/3.
            int upperTrunkStacks;
            int foliageCount;
            if (shapeRoll < 0.12f)
            {
                upperTrunkStacks = 0;
                foliageCount = 2;
            }
            else if (shapeRoll < 0.20f)
            {
                upperTrunkStacks = 1;
                foliageCount = 1;
            }
            else if (shapeRoll < 0.50f)
            {
                upperTrunkStacks = 1;
                foliageCount = 2;
            }
            else if (shapeRoll < 0.76f)
            {
                upperTrunkStacks = 1;
                foliageCount = 3;
            }
            else if (shapeRoll < 0.91f)
            {
                upperTrunkStacks = 2;
                foliageCount = 2;
            }
            else if (shapeRoll < 0.98f)
            {
                upperTrunkStacks = 2;
                foliageCount = 3;
            }
            else
            {
                upperTrunkStacks = 3;
                foliageCount = 3;
            }

            // Only the stump adds its own EmbedY here. Trunk and top heights below come from fixed
            // spacings.
            AddTreePartPlacement(result, PropCatalog.PineStackStump, gx, gz, relX,
                surfaceTopY + PropCatalog.PineStackStump.EmbedY, relZ, baseRotCode, uniquePropGuids);

            for (int trunkStack = 0; trunkStack < upperTrunkStacks; trunkStack++)
            {
                // The topmost trunk section uses an upper-trunk part; lower sections use bare trunks.
                PropDef[] trunkDefs = trunkStack == upperTrunkStacks - 1
                    ? PropCatalog.PineStackUpperTrunks
                    : PropCatalog.PineStackBareTrunks;
                // Multiplying the hash by the array length picks an index, and the modulo keeps it
                // in range if the hash ever reaches 1.0.
                int trunkIndex = (int)((uint)(PerlinNoise2D.Hash01(seed, gx, gz, baseSalt + 17 + trunkStack * 13) *
                                              trunkDefs.Length) % (uint)trunkDefs.Length);
                PropDef trunkDef = trunkDefs[trunkIndex];
                // Each trunk section turns by a jump of 5 to 15 codes per level, stacked, so
                // sections don't line up. For example, base 4, jump 7, second section: (4 + 2*7) %
                // 24 = 18.
                int rotationJump = 5 + (int)((uint)(PerlinNoise2D.Hash01(seed, gx, gz,
                    baseSalt + 29 + trunkStack * 19) * 11f) % 11u);
                byte trunkRot = (byte)((baseRotCode + (trunkStack + 1) * rotationJump) % 24);
                // Sections sit 1.24 apart starting one spacing above the surface. For example, on
                // a surface at 2.0 the first upper section sits at 3.24 and the second at 4.48.
                float trunkBaseY = surfaceTopY + 1.24f * (trunkStack + 1);
                AddTreePartPlacement(result, trunkDef, gx, gz, relX, trunkBaseY, relZ, trunkRot, uniquePropGuids);
            }

            // Tops start just above the last trunk level and are pulled down 0.18 for overlap, but
            // never below 0.65 over the surface. For example, surface 2.0 with one trunk gives a
            // start of 4.53 and a first top at 4.35.
            float foliageStart = surfaceTopY + 1.29f + upperTrunkStacks * 1.24f;
            float foliageOverlap = Math.Max(surfaceTopY + 0.65f, foliageStart - 0.18f);
            // Each tree gets its own spacing between tops, from 1.16 up to about 1.36, so stacked
            // tops don't all look the same height apart.
            float foliageStep = 1.16f + PerlinNoise2D.Hash01(seed, gx, gz, baseSalt + 71) * 0.20f;
            int foliageRot = (baseRotCode + 3) % 24;
            for (int i = 0; i < foliageCount; i++)
            {
                float y = foliageOverlap + i * foliageStep;
                if (i > 0)
                {
                    // The first top keeps the base rotation plus 3. Each later top turns a further
                    // 5 to 10 codes, modulo 24.
                    int foliageRotJump = 5 + (int)((uint)(PerlinNoise2D.Hash01(seed, gx, gz,
                        baseSalt + 89 + i * 23) * 6f) % 6u);
                    foliageRot = (foliageRot + foliageRotJump) % 24;
                }

                AddTreePartPlacement(result, PropCatalog.PineStackTop, gx, gz, relX, y, relZ, (byte)foliageRot,
                    uniquePropGuids);
            }
        }

        /// <summary>
        /// Adds one pine part directly to the result and counts it as a tree. Only Y is rounded to
        /// hundredths and kept at or above 0, since X and Z arrive already rounded from
        /// TryPlacePropInCell.
        /// </summary>
        private static void AddTreePartPlacement(
            TerrainGenerationResult result,
            PropDef part,
            int gx,
            int gz,
            float x,
            float y,
            float z,
            byte rotCode,
            HashSet<Guid> uniquePropGuids)
        {
            var placement = new PropPlacement
            {
                AssetId = part.AssetId,
                GridX = gx,
                GridZ = gz,
                RelX = x,
                RelY = (float)Math.Round(Math.Max(0f, y) * 100f) / 100f,
                RelZ = z,
                RotationCode = rotCode,
                Category = PropCategory.Trees,
                AssetName = part.AssetName
            };
            result.Props.Add(placement);
            uniquePropGuids.Add(placement.AssetId);
            result.TreePropCount++;
        }

        /// <summary>
        /// Tries to put one prop on the bed of a water cell. It works out a density from water kind
        /// and depth, rolls against it, filters the pool by fit, picks by weight and places through
        /// the shared spacing check.
        /// </summary>
        private static void TryPlaceUnderwaterBedProp(
            TerrainGenerationResult result,
            ref TerrainCell2x2 cell,
            int gx,
            int gz,
            int w,
            int d,
            int seed,
            PerlinNoise2D underwaterNoise,
            Span<float> placedX,
            Span<float> placedZ,
            Span<float> placedRadius,
            ref int placedCount,
            HashSet<Guid> uniquePropGuids)
        {
            IReadOnlyList<PropDef> pool = PropCatalog.GetUnderwaterBedProps(cell.ResolvedBiome, cell.WaterKind);
            if (pool == null || pool.Count == 0)
            {
                return;
            }

            // Base chance by water kind. Shallow rivers (depth 1 or less) use 0.42, lakes drop to
            // 0.24 beyond depth 2, and sea or other water near the edge (inward distance up to 5.5
            // or 4.5) is far denser than open water.
            float baseDensity = cell.WaterKind switch
            {
                WaterBodyKind.Stream => 0.36f,
                WaterBodyKind.River => cell.WaterDepthSteps <= 1 ? 0.42f : 0.36f,
                WaterBodyKind.Lake => cell.WaterDepthSteps <= 2 ? 0.36f : 0.24f,
                WaterBodyKind.Sea => cell.WaterInwardDistance <= 5.5f ? 0.40f : 0.08f,
                _ => cell.WaterInwardDistance <= 4.5f ? 0.34f : 0.09f
            };
            float clusterNoise = underwaterNoise.SampleFbm01(gx, gz, 6.5f, 2, 0.5f, 2f);
            // Noise scales the base by 0.48 plus up to 1.05, and the result is clamped to a
            // probability. For example, sea near the edge at 0.40 with noise 0.5 gives 0.402.
            float density = PerlinNoise2D.Clamp01(baseDensity * (0.48f + clusterNoise * 1.05f));
            if (PerlinNoise2D.Hash01(seed, gx, gz, 733) >= density)
            {
                return;
            }

            // The bed counts as flat only when every in-bounds orthogonal neighbour sits at the
            // same step as this bed, using a water neighbour's bed or a land neighbour's ground.
            // Without that, large props and footprints of 0.7 or more are excluded.
            bool hasFlatSupport = true;
            for (int n = 0; n < 4; n++)
            {
                int nx = gx + OrthoDx[n];
                int nz = gz + OrthoDz[n];
                if ((uint)nx >= (uint)w || (uint)nz >= (uint)d)
                {
                    continue;
                }

                ref TerrainCell2x2 neighbor = ref result.Cells[nx, nz];
                int neighborBedStep = neighbor.IsWater ? neighbor.WaterBedStep : neighbor.ElevationStep;
                if (neighborBedStep != cell.WaterBedStep)
                {
                    hasFlatSupport = false;
                    break;
                }
            }

            // Water depth in units, at least half a unit. Candidates must fit 0.05 below the
            // surface. For example, elevation 6 over bed 3 gives 1.5, so height plus embed may
            // reach 1.45.
            float waterHeight = Math.Max(1, cell.ElevationStep - cell.WaterBedStep) * 0.5f;
            float eligibleWeight = 0f;
            for (int i = 0; i < pool.Count; i++)
            {
                PropDef candidate = pool[i];
                // This filter must stay identical to the one in the selection loop, or the rolled
                // weight would not match the candidates walked.
                if (candidate.Height + candidate.EmbedY > waterHeight - 0.05f || (!hasFlatSupport && (candidate.IsLarge || candidate.FootprintRadius >= 0.7f)))
                {
                    continue;
                }

                // Weights are floored at 0.01, so zero-weight entries can still be picked.
                eligibleWeight += Math.Max(0.01f, candidate.Weight);
            }

            if (eligibleWeight <= 0.00001f)
            {
                return;
            }

            float roll = PerlinNoise2D.Hash01(seed, gx, gz, 761) * eligibleWeight;
            float cursor = 0f;
            PropDef selected = null;
            for (int i = 0; i < pool.Count; i++)
            {
                PropDef candidate = pool[i];
                if (candidate.Height + candidate.EmbedY > waterHeight - 0.05f || (!hasFlatSupport && (candidate.IsLarge || candidate.FootprintRadius >= 0.7f)))
                {
                    continue;
                }

                // Each eligible candidate is remembered as it passes, so if rounding leaves the
                // roll above the final cursor, the last eligible candidate is used.
                selected = candidate;
                cursor += Math.Max(0.01f, candidate.Weight);
                if (roll <= cursor)
                {
                    break;
                }
            }

            if (selected == null)
            {
                return;
            }

            // The prop sits on top of the bed step, not on the water surface. Salt 811 is fixed
            // because at most one bed prop is tried per cell.
            float bedTopY = (cell.WaterBedStep + 1) * 0.5f;
            if (TryPlacePropInCell(selected, gx, gz, bedTopY, seed, 811, placedX, placedZ, placedRadius,
                    ref placedCount, out PropPlacement placement))
            {
                result.Props.Add(placement);
                uniquePropGuids.Add(placement.AssetId);
                switch (placement.Category)
                {
                    case PropCategory.Trees:
                        result.TreePropCount++;
                        break;
                    case PropCategory.Grass:
                        result.GrassPropCount++;
                        break;
                    case PropCategory.Rocks:
                        result.RockPropCount++;
                        break;
                    case PropCategory.Debris:
                        result.DebrisPropCount++;
                        break;
                }
            }
        }

        /// <summary>
        /// Decorates a bridge cell with a railing on each qualifying side and, over a large enough
        /// drop, support piers under those sides. It then records the cell's count and a debris
        /// preview.
        /// </summary>
        private static void PopulateBridgeStructureForCell(
            TerrainGenerationResult result,
            ref TerrainCell2x2 cell,
            int gx,
            int gz,
            int w,
            int d,
            int seed,
            HashSet<Guid> uniquePropGuids)
        {
            float minX = gx * 2f;
            float minZ = gz * 2f;
            // Despite the names, these are the cell centre (origin + 1). Each side case below
            // moves one axis to that edge and leaves the other centred.
            float maxX = minX + 1f;
            float maxZ = minZ + 1f;

            // The deck spans one half-unit step: its underside is at step*0.5 and its top at
            // (step+1)*0.5.
            float bridgeBaseY = cell.ElevationStep * 0.5f;
            float bridgeTopY = (cell.ElevationStep + 1) * 0.5f;

            // Piers stand on the water bed for bridges over water and on the recorded ground step
            // otherwise. The bottom is lifted 0.02 and kept at or above 0.
            int bedStep = cell.IsBridgeOverWater ? cell.WaterBedStep : cell.BridgeUnderGroundStep;
            float columnBottomY = Math.Max(0f, bedStep * 0.5f + 0.02f);
            float columnTopY = (bedStep + 1) * 0.5f;

            bool isStone = cell.IsStoneBridge;
            PropDef handrailProp = isStone
                ? (cell.ResolvedBiome == BiomeId.AncientRuins
                    ? PropCatalog.BridgeStoneRopeFence2m
                    : PropCatalog.BridgeStoneParapet2m)
                : (cell.NearestWaterKind == WaterBodyKind.Sea
                    ? PropCatalog.BridgeHarborRailing2m
                    : PropCatalog.BridgeWoodRailing2m);

            // Stone railings sit further in from the edge (0.26) than wood or harbour ones (0.15).
            // For example, a stone north rail in cell z=3 sits at z = 6 + 2 - 0.26 = 7.74.
            float handrailInset = isStone ? 0.26f : 0.15f;
            int connectMask = 0;
            int placedInCell = 0;

            for (int dir = 0; dir < 4; dir++)
            {
                int nx = gx + OrthoDx[dir];
                int nz = gz + OrthoDz[dir];

                float propX = maxX;
                float propZ = maxZ;
                switch (dir)
                {
                    case 0: // North
                        propZ = minZ + 2f - handrailInset;
                        break;
                    case 1: // East
                        propX = minX + 2f - handrailInset;
                        break;
                    case 2: // South
                        propZ = minZ + handrailInset;
                        break;
                    case 3: // West
                        propX = minX + handrailInset;
                        break;
                }

                // A railing goes on each side whose neighbour is inside the map and not a road.
                // Map-edge sides and road sides stay open, and each railed side sets its bit in
                // connectMask.
                if ((uint)nx < (uint)w && (uint)nz < (uint)d && !result.Cells[nx, nz].IsRoad)
                {
                    connectMask |= (1 << dir);
                    // Rotation codes run 0 to 23, so dir*6 gives the four sides rotations 0, 6, 12
                    // and 18.
                    byte rotCode = (byte)(dir * 6);
                    AddExactStructuralProp(result, handrailProp, gx, gz, propX, bridgeTopY, propZ, rotCode, uniquePropGuids);
                    placedInCell++;
                }
            }

            // Piers need the deck at least two steps above the bed, that is one world unit.
            bool hasBigHeightDiff = (cell.ElevationStep - bedStep) >= 2;
            // Mask bits 1 and 3 are the east and west sides. If either is railed, the z coordinate
            // is tested, otherwise x, and stone bridges get piers only on even values of it, so
            // only every other cell has them.
            int directAxis = (connectMask & 0b1010) != 0 ? gz : gx;
            bool allowPierColumns = hasBigHeightDiff && (!isStone || (directAxis & 1) == 0);

            if (allowPierColumns && connectMask != 0)
            {
                for (int dir = 0; dir < 4; dir++)
                {
                    if ((connectMask & (1 << dir)) == 0)
                    {
                        continue;
                    }

                    // Pier columns sit slightly further in than the railings: 0.34 for stone and
                    // 0.24 for wood.
                    float colRelX = isStone ? 0.34f : 0.24f;
                    float pierX = maxX;
                    float pierZ = maxZ;

                    switch (dir)
                    {
                        case 0: // North
                            pierZ = minZ + 2f - colRelX;
                            break;
                        case 1: // East
                            pierX = minX + 2f - colRelX;
                            break;
                        case 2: // South
                            pierZ = minZ + colRelX;
                            break;
                        case 3: // West
                            pierX = minX + colRelX;
                            break;
                    }

                    PlaceBridgePierColumn(result, isStone, gx, gz, pierX, pierZ, columnBottomY, columnTopY, bridgeBaseY, bridgeTopY, uniquePropGuids, ref placedInCell);
                }
            }

            if (placedInCell > 0)
            {
                // Clamped to 8 so the byte count stays in the same range as scattered cells. The
                // preview code is always Debris here.
                result.CellPropCount[gx, gz] = (byte)Math.Min(8, placedInCell);
                result.CellPropPreviewCategory[gx, gz] = (byte)PropCategory.Debris;
            }
        }

        /// <summary>
        /// Builds one pier column. With a low clearance under the deck it places a single short
        /// piece. Otherwise it hangs a long piece from the deck and stacks more long pieces upward
        /// from the bed to fill the gap.
        /// </summary>
        private static void PlaceBridgePierColumn(
            TerrainGenerationResult result,
            bool isStone,
            int gx,
            int gz,
            float px,
            float pz,
            float bedFloorY,
            float bedTopY,
            float deckBottomY,
            float deckTopY,
            HashSet<Guid> uniquePropGuids,
            ref int placedInCell)
        {
            PropDef wideProp = isStone ? PropCatalog.RoadStoneBollard : PropCatalog.BridgeWoodPile1m;
            PropDef longProp = isStone ? PropCatalog.BridgeStonePier2m : PropCatalog.RoadShoringPillar2m;

            // Gap between the bed top and the deck underside. For example, deck underside 3.0 over
            // bed top 2.0 gives 1.0, which takes the short-piece branch.
            float clearance = deckBottomY - bedTopY;
            // Pieces aim to end 0.12 below the deck top, and any piece reaching above deck top
            // minus 0.05 is dropped.
            float minSlotTopY = deckTopY - 0.12f;

            if (clearance <= 1.02f)
            {
                // Hangs the short piece from the slot top and clamps it between the bed floor and
                // the deck underside. For example, slot top 3.38 and height 1.0 give 2.38, and its
                // top at 3.38 passes the 3.45 limit.
                float rawY = minSlotTopY - wideProp.Height;
                float placeY = PerlinNoise2D.Clamp(rawY, bedFloorY, deckBottomY);
                if (placeY + wideProp.Height <=
                    deckTopY - 0.05f)
                {
                    AddExactStructuralProp(result, wideProp, gx, gz, px, placeY, pz, 0, uniquePropGuids);
                    placedInCell++;
                }

                return;
            }

            // The long piece hangs from the slot top but never starts below the bed floor.
            float longPropY = Math.Max(bedFloorY, minSlotTopY - longProp.Height);
            if (longPropY + longProp.Height <= deckTopY - 0.05f)
            {
                AddExactStructuralProp(result, longProp, gx, gz, px, longPropY, pz, 0, uniquePropGuids);
                placedInCell++;
            }

            // Filler pieces start at the bed top and go up 1.85 each time while they begin more
            // than 0.35 below the hanging piece. There are at most 4, and each still has to pass
            // the deck-top limit.
            float currentStackY = bedTopY;
            int heightLoop = 4;
            while (currentStackY + 0.35f < longPropY && heightLoop-- > 0)
            {
                if (currentStackY + longProp.Height <= deckTopY - 0.05f)
                {
                    AddExactStructuralProp(result, longProp, gx, gz, px, currentStackY, pz, 0, uniquePropGuids);
                    placedInCell++;
                }

                currentStackY += 1.85f;
            }
        }

        /// <summary>
        /// Adds one bridge piece at an exact position, with no jitter or spacing check. X, Y and Z
        /// are rounded to hundredths, and the prop's EmbedY is added before Y is clamped at 0.
        /// Every piece is tallied as debris whatever its category.
        /// </summary>
        private static void AddExactStructuralProp(
            TerrainGenerationResult result,
            PropDef prop,
            int gx,
            int gz,
            float x,
            float y,
            float z,
            byte rotCode,
            HashSet<Guid> uniquePropGuids)
        {
            var placement = new PropPlacement
            {
                AssetId = prop.AssetId,
                GridX = gx,
                GridZ = gz,
                RelX = (float)Math.Round(x * 100f) / 100f,
                RelY = (float)Math.Round(Math.Max(0f, y + prop.EmbedY) * 100f) / 100f,
                RelZ = (float)Math.Round(z * 100f) / 100f,
                RotationCode = rotCode,
                Category = prop.Category,
                AssetName = prop.AssetName
            };
            result.Props.Add(placement);
            uniquePropGuids.Add(placement.AssetId);
            result.DebrisPropCount++;
        }

        /// <summary>
        /// Ignores None and otherwise keeps the kind with the higher enum value. The result doesn't
        /// depend on the order neighbours are visited.
        /// </summary>
        private static WaterBodyKind PickPrimaryWaterKind(WaterBodyKind current, WaterBodyKind candidate)
        {
            if (candidate == WaterBodyKind.None)
            {
                return current;
            }

            if (current == WaterBodyKind.None)
            {
                return candidate;
            }

            return candidate > current ? candidate : current;
        }

        /// <summary>
        /// Finds a jittered spot for a prop inside its own 2x2 cell that keeps its distance from
        /// props already in the cell. It tries up to six hashed offsets, records the first that
        /// fits in the shared buffers and builds its placement. It returns false when the buffers
        /// are full or all six tries collide.
        /// </summary>
        private static bool TryPlacePropInCell(
            PropDef prop,
            int gx,
            int gz,
            float surfaceTopY,
            int seed,
            int baseSalt,
            Span<float> placedX,
            Span<float> placedZ,
            Span<float> placedRadius,
            ref int placedCount,
            out PropPlacement placement)
        {
            placement = default;
            if (placedCount >= 8)
            {
                return false;
            }

            // Bigger footprint => keep the asset closer to this cell center. Small props can wander more. Wide
            // boulders still get a small positional roll, clamped so they never leave this cell.
            float jitter = prop.Category == PropCategory.Rocks && prop.FootprintRadius >= WideRockFootprintThreshold
                ? WideRockMaxJitter
                : prop.IsLarge ? LargePropMaxJitter : SmallPropMaxJitter;
            // Positions are in map units that include the cell origin (grid index times 2), and
            // the candidate is centred at origin + 1.
            float cellMinX = gx * 2.0f;
            float cellMinZ = gz * 2.0f;
            float minRelX = cellMinX + CellMinInset;
            float maxRelX = cellMinX + CellMaxInset;
            float minRelZ = cellMinZ + CellMinInset;
            float maxRelZ = cellMinZ + CellMaxInset;
            // The radius used for spacing is clamped to 0.16 to 0.85, so tiny props still reserve
            // room and huge ones don't block the whole cell.
            float footprintSpacing = Math.Clamp(prop.FootprintRadius, 0.16f, WideRockFootprintThreshold);

            for (int attempt = 0; attempt < 6; attempt++)
            {
                int attemptSalt = baseSalt + attempt * 11;
                // The hash maps to an offset of up to plus or minus the jitter. For example, a
                // hash of 0.9 with small-prop jitter 0.76 gives dx = 0.608, so X = origin + 1.608,
                // inside the 0.22 to 1.78 band.
                float dx = (PerlinNoise2D.Hash01(seed, gx, gz, attemptSalt) * 2f - 1f) * jitter;
                float dz = (PerlinNoise2D.Hash01(seed, gx, gz, attemptSalt + 3) * 2f - 1f) * jitter;
                float relX = PerlinNoise2D.Clamp(cellMinX + 1f + dx, minRelX, maxRelX);
                float relZ = PerlinNoise2D.Clamp(cellMinZ + 1f + dz, minRelZ, maxRelZ);
                bool tooClose = false;

                // Props stay inside their own 2x2 cell, so spacing is only checked against props already
                // placed in this cell.
                for (int i = 0; i < placedCount; i++)
                {
                    float dxPrev = relX - placedX[i];
                    float dzPrev = relZ - placedZ[i];
                    // Required spacing is 55% of the two radii combined, clamped to 0.34 to 0.82.
                    // For example, radii 0.3 and 0.5 need 0.44. Squared distances are compared,
                    // which avoids a square root.
                    float spacing = Math.Clamp((footprintSpacing + placedRadius[i]) * 0.55f, 0.34f, 0.82f);
                    float sq = dxPrev * dxPrev + dzPrev * dzPrev;
                    float spacingSq = spacing * spacing;
                    if (sq < spacingSq)
                    {
                        tooClose = true;
                        break;
                    }
                }

                if (tooClose)
                {
                    continue;
                }

                float roundedX = (float)Math.Round(relX * 100f) / 100f;
                float roundedZ = (float)Math.Round(relZ * 100f) / 100f;
                // Y adds the prop's EmbedY to the given surface, keeps the result at or above 0
                // and rounds it to hundredths.
                float placedY = (float)Math.Round(Math.Max(0f, surfaceTopY + prop.EmbedY) * 100f) / 100f;
                // Rotation codes fall in 0 to 23. The modulo keeps a hash of 1.0 from producing
                // 24.
                byte rot = (byte)((uint)(PerlinNoise2D.Hash01(seed, gx, gz, attemptSalt + 7) * 24f) % 24u);
                // Rounded coordinates are stored, so later spacing checks measure against the
                // exact emitted positions.
                placedX[placedCount] = roundedX;
                placedZ[placedCount] = roundedZ;
                placedRadius[placedCount] = footprintSpacing;
                placedCount++;

                placement = new PropPlacement
                {
                    AssetId = prop.AssetId,
                    GridX = gx,
                    GridZ = gz,
                    RelX = roundedX,
                    RelY = placedY,
                    RelZ = roundedZ,
                    RotationCode = rot,
                    Category = prop.Category,
                    AssetName = prop.AssetName
                };
                return true;
            }

            return false;
        }

        /// <summary>
        /// Picks one prop from a pool by cumulative weight, after dropping large props and wide
        /// rocks when they aren't allowed. It returns null for a null or empty pool or when nothing
        /// passes the filter.
        /// </summary>
        private static PropDef PickWeightedProp(
            IReadOnlyList<PropDef> pool,
            bool allowLarge,
            bool allowWideRocks,
            int seed,
            int gx,
            int gz,
            int salt)
        {
            if (pool == null || pool.Count == 0)
            {
                return null;
            }

            float total = 0f;
            for (int i = 0; i < pool.Count; i++)
            {
                PropDef prop = pool[i];
                if (!allowLarge && prop.IsLarge)
                {
                    continue;
                }

                if (!allowWideRocks && prop.Category == PropCategory.Rocks && prop.FootprintRadius >= WideRockFootprintThreshold)
                {
                    continue;
                }

                // This filter must match the selection loop so the total equals the weight walked.
                // Weights are floored at 0.01.
                total += Math.Max(0.01f, prop.Weight);
            }

            if (total <= 0.00001f)
            {
                return null;
            }

            // For example, eligible weights 1 and 3 give a total of 4, and a hash of 0.5 gives a
            // roll of 2.0. The cursor reaches 1 and then 4, so the second prop is chosen.
            float roll = PerlinNoise2D.Hash01(seed, gx, gz, salt) * total;
            float cursor = 0f;
            PropDef fallback = null;
            for (int i = 0; i < pool.Count; i++)
            {
                PropDef prop = pool[i];
                if (!allowLarge && prop.IsLarge)
                {
                    continue;
                }

                if (!allowWideRocks && prop.Category == PropCategory.Rocks && prop.FootprintRadius >= WideRockFootprintThreshold)
                {
                    continue;
                }

                fallback = prop;
                cursor += Math.Max(0.01f, prop.Weight);
                if (roll <= cursor)
                {
                    return prop;
                }
            }

            // Catches a roll that float rounding leaves above the final cursor, returning the last
            // eligible prop.
            return fallback;
        }

        /// <summary>
        /// Turns an expected count into a whole count: the floor, plus one when a hash roll falls
        /// under the fractional part. For example, 2.3 gives 2, or 3 when the roll is under 0.3.
        /// Near-integer fractions skip the roll.
        /// </summary>
        private static int StochasticCount(float expected, int seed, int gx, int gz, int salt)
        {
            if (expected <= 0f)
            {
                return 0;
            }

            int whole = (int)Math.Floor(expected);
            float frac = expected - whole;
            if (frac > 0.0001f && PerlinNoise2D.Hash01(seed, gx, gz, salt) < frac)
            {
                whole++;
            }

            return whole;
        }

        /// <summary>
        /// Writes the four categories into the given span. With no priority it copies the default
        /// order. Otherwise the priority comes first and the other defaults follow in order, so
        /// Rocks as priority gives Rocks, Trees, Debris, Grass.
        /// </summary>
        private static void FillSpawnOrder(PropCategory priority, Span<PropCategory> order)
        {
            if (priority == PropCategory.AllBiome)
            {
                order[0] = PropCategory.Trees;
                order[1] = PropCategory.Rocks;
                order[2] = PropCategory.Debris;
                order[3] = PropCategory.Grass;
                return;
            }

            order[0] = priority;
            int next = 1;
            for (int i = 0; i < 4; i++)
            {
                if (DefaultSpawnOrder[i] == priority)
                {
                    continue;
                }

                order[next++] = DefaultSpawnOrder[i];
            }
        }

        /// <summary>
        /// Keeps whichever category ranks higher for the cell preview, with 0 meaning none yet. A
        /// tie keeps the current value, so the first category seen at a given rank stays.
        /// </summary>
        private static byte UpdateDominantPreviewCategory(byte current, PropCategory candidate)
        {
            byte candidateCode = (byte)candidate;
            if (current == 0)
            {
                return candidateCode;
            }

            int currentPriority = CategoryPreviewPriority(current);
            int candidatePriority = CategoryPreviewPriority(candidateCode);
            if (candidatePriority <= currentPriority)
            {
                return current;
            }

            return candidateCode;
        }

        /// <summary>
        /// Preview ranking: Trees 4, Rocks 3, Debris 2, Grass 1, and any other code 0.
        /// </summary>
        private static int CategoryPreviewPriority(byte cat)
        {
            switch ((PropCategory)cat)
            {
                case PropCategory.Trees:
                    return 4;
                case PropCategory.Rocks:
                    return 3;
                case PropCategory.Debris:
                    return 2;
                case PropCategory.Grass:
                    return 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Per-biome scaling for tree, grass, rock and debris expectations. Two entries reuse
        /// constants for their values: Grassland trees take 0.25 and AncientRuins grass and rocks
        /// take 0.85. Biomes not listed get 1 for all four.
        /// </summary>
        private static void GetBiomeCategoryMultipliers(
            BiomeId biome,
            out float trees,
            out float grass,
            out float rocks,
            out float debris)
        {
            switch (biome)
            {
                case BiomeId.Grassland:
                    trees = 0.25f; grass = 1.20f; rocks = 0.45f; debris = 0.55f;
                    break;
                case BiomeId.Forest:
                    trees = 1.65f; grass = 1.35f; rocks = 0.50f; debris = 1.25f;
                    break;
                case BiomeId.Taiga:
                    trees = 2.35f; grass = 1.00f; rocks = 0.70f; debris = 1.15f;
                    break;
                case BiomeId.Jungle:
                    trees = 1.65f; grass = 1.55f; rocks = 0.60f; debris = 1.10f;
                    break;
                case BiomeId.Swamp:
                    trees = 0.72f; grass = 0.75f; rocks = 0.50f; debris = 0.72f;
                    break;
                case BiomeId.Desert:
                    trees = 0.45f; grass = 0.45f; rocks = 1.05f; debris = 0.90f;
                    break;
                case BiomeId.Snow:
                    trees = 0.75f; grass = 0.35f; rocks = 1.10f; debris = 0.65f;
                    break;
                case BiomeId.RockyHighlands:
                    trees = 0.40f; grass = 0.35f; rocks = 1.75f; debris = 1.00f;
                    break;
                case BiomeId.Volcanic:
                    trees = 0.35f; grass = 0.45f; rocks = 1.65f; debris = 1.15f;
                    break;
                case BiomeId.AncientRuins:
                    trees = 0.70f; grass = 0.85f; rocks = 0.85f; debris = 1.85f;
                    break;
                case BiomeId.Aberration:
                    trees = 0.90f; grass = 1.30f; rocks = 1.35f; debris = 1.25f;
                    break;
                default:
                    trees = grass = rocks = debris = 1f;
                    break;
            }
        }
    }
}
