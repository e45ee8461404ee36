/*
 * Runs one terrain generation over the settings and the paint overlay. The heightmap comes from
 * PerlinNoise2D shaped by the relief profile, curve power and terraces, plus the overlay's painted
 * height offsets. HydrologyGenerator adds water and RoadGenerator adds roads over that field; the
 * final steps, biomes (one of the blend modes, with painted biomes on top) and tiles then fill each
 * cell, the placed-tile list gets one tile per step of every column, and PropGenerator scatters the
 * props last. The same settings, seed and overlay always give the same result.
 */
using System;
using System.Collections.Generic;

namespace TSTerrainGenerator.Core;

/// <summary>
/// Builds a TerrainGenerationResult from TerrainGenSettings and an optional TerrainPaintOverlay.
/// </summary>
public static class TerrainGeneratorEngine
{
    private static readonly int[] OrthoDx = { 0, 1, 0, -1 };
    private static readonly int[] OrthoDz = { 1, 0, -1, 0 };
    /// <summary>RoadCatalog direction bits in OrthoDx/OrthoDz order: +z north, +x east.</summary>
    private static readonly int[] OrthoDirBit = { RoadCatalog.DirNorth, RoadCatalog.DirEast, RoadCatalog.DirSouth, RoadCatalog.DirWest };

    public static TerrainGenerationResult Generate(TerrainGenSettings settings, TerrainPaintOverlay paintOverlay)
    {
        int w = Math.Clamp(settings.GridWidth2x2, TerrainGenSettings.MinGridSize2x2, TerrainGenSettings.MaxGridSize2x2);
        int d = Math.Clamp(settings.GridDepth2x2, TerrainGenSettings.MinGridSize2x2, TerrainGenSettings.MaxGridSize2x2);
        paintOverlay?.EnsureSize(w, d);
        var result = new TerrainGenerationResult(settings, w, d);
        int maxSteps = Math.Max(0, settings.MaxElevationSteps);

        // Heightmap: noise shaped by the relief profile, then the painted offsets.
        BuildBaseHeight(settings, result.BaseNormalizedHeightGrid, w, d);
        bool useHeightEdits = paintOverlay != null && paintOverlay.HasHeightEdits;
        float[,] combined = new float[w, d];
        float[,] stepFloat = new float[w, d];
        for (int z = 0; z < d; z++)
            for (int x = 0; x < w; x++)
            {
                float h = result.BaseNormalizedHeightGrid[x, z];
                if (useHeightEdits)
                    h = PerlinNoise2D.Clamp01(h + paintOverlay.HeightDeltaNorm[x, z]);
                combined[x, z] = h;
                stepFloat[x, z] = h * maxSteps;
            }

        HydrologyResult hydro = HydrologyGenerator.Generate(settings, paintOverlay, combined, stepFloat);
        RoadNetworkResult roads = RoadGenerator.Generate(settings, combined, hydro.IsWater, paintOverlay, hydro.StepFloat);

        FillCells(settings, paintOverlay, result, hydro, roads, w, d, maxSteps);
        if (!settings.FillVerticalGaps)
            ClampNeighbourSteps(result, w, d);
        PlaceTiles(settings, result, w, d);
        PropGenerator.PopulateProps(result, settings, paintOverlay);
        return result;
    }

    /// <summary>
    /// Writes the noise height, stretched to the full 0..1 range over the map, shaped by the relief
    /// profile, the curve power and the terrace count.
    /// </summary>
    private static void BuildBaseHeight(TerrainGenSettings s, float[,] height, int w, int d)
    {
        var noise = new PerlinNoise2D(s.Seed);
        float scale = Math.Max(1f, s.NoiseScale);
        int octaves = Math.Max(1, s.Octaves);
        float min = float.MaxValue, max = float.MinValue;
        for (int z = 0; z < d; z++)
            for (int x = 0; x < w; x++)
            {
                float n = noise.SampleWarpedFbm01(x, z, scale, octaves, s.Persistence, s.Lacunarity, s.DomainWarpStrength);
                if (s.Profile == ReliefProfile.MountainRidges)
                    n = n * 0.4f + noise.SampleRidged01(x, z, scale, octaves, s.Persistence, s.Lacunarity) * 0.6f;
                else if (s.Profile == ReliefProfile.ValleyCanyon)
                    n *= 0.25f + 0.75f * PerlinNoise2D.SmoothStep(0f, 0.35f, 1f - noise.SampleRidged01(x + 311f, z + 173f, scale * 1.6f, 2, 0.5f, 2f));
                height[x, z] = n;
                min = Math.Min(min, n);
                max = Math.Max(max, n);
            }

        float range = Math.Max(0.0001f, max - min);
        for (int z = 0; z < d; z++)
            for (int x = 0; x < w; x++)
            {
                float h = (height[x, z] - min) / range;
                if (s.Profile == ReliefProfile.Island)
                {
                    float dx = (x + 0.5f) / w - 0.5f, dz = (z + 0.5f) / d - 0.5f;
                    h *= 1f - PerlinNoise2D.SmoothStep(0.5f, 1f, MathF.Sqrt(dx * dx + dz * dz) * 2f);
                }
                h = MathF.Pow(h, Math.Max(0.05f, s.ElevationCurvePower));
                if (s.TerraceSteps > 0)
                    h = MathF.Round(h * s.TerraceSteps) / s.TerraceSteps;
                height[x, z] = PerlinNoise2D.Clamp01(h);
            }
    }

    /// <summary>
    /// Fills every cell from the water and road passes: steps, biome, climate, water, road and
    /// bridge data, and the surface tile; also sets the counters that do not depend on tiles.
    /// </summary>
    private static void FillCells(TerrainGenSettings s, TerrainPaintOverlay overlay, TerrainGenerationResult result,
        HydrologyResult hydro, RoadNetworkResult roads, int w, int d, int maxSteps)
    {
        var biomeNoise = new PerlinNoise2D(s.Seed ^ 0x5A17B10E);
        var tempNoise = new PerlinNoise2D(s.Seed ^ 0x2C6E9F31);
        var moistNoise = new PerlinNoise2D(s.Seed ^ 0x71D3A4C5);
        var patchNoise = new PerlinNoise2D(s.Seed ^ 0x0BADC0DE);
        float biomeScale = Math.Max(1f, s.BiomeNoiseScale);
        bool useBiomeEdits = overlay != null && overlay.HasBiomeEdits;
        float maxStepsF = Math.Max(1, maxSteps);
        bool stoneBridge = RoadCatalog.ResolveBridgeIsStone(s.RoadBridgeStyle, s.RoadType, s.RoadMaterial);

        for (int z = 0; z < d; z++)
            for (int x = 0; x < w; x++)
            {
                ref TerrainCell2x2 cell = ref result.Cells[x, z];
                cell.GridX = x;
                cell.GridZ = z;
                int groundStep = Math.Max(0, (int)MathF.Round(hydro.StepFloat[x, z]));
                float finalStep = roads.FinalStepFloat[x, z];
                float heightNorm = PerlinNoise2D.Clamp01(finalStep / maxStepsF);
                result.NormalizedHeightGrid[x, z] = heightNorm;
                cell.NormalizedHeight = heightNorm;
                cell.ElevationStep = Math.Max(0, (int)MathF.Round(finalStep));

                // Climate: temperature falls with height, moisture rises near water.
                float shore = hydro.ShoreDistance[x, z];
                cell.ShoreDistance = shore;
                cell.NearestWaterKind = hydro.NearestWaterKind[x, z];
                cell.Temperature01 = PerlinNoise2D.Clamp01(tempNoise.SampleFbm01(x, z, biomeScale * 1.6f, 3, 0.5f, 2f) - (heightNorm - 0.5f) * 0.35f);
                cell.Moisture01 = PerlinNoise2D.Clamp01(moistNoise.SampleFbm01(x, z, biomeScale * 1.4f, 3, 0.5f, 2f) + (shore < 6f ? (1f - shore / 6f) * 0.25f : 0f));
                cell.ResolvedBiome = SelectBiome(s, biomeNoise, ref cell, x, z, w, d);
                sbyte painted = useBiomeEdits ? overlay.BiomeOverride[x, z] : TerrainPaintOverlay.BiomeNone;
                if (painted != TerrainPaintOverlay.BiomeNone && BiomeCatalog.IsValidBiomeId(painted))
                    cell.ResolvedBiome = (BiomeId)painted;
                result.BiomeCellCounts.TryGetValue(cell.ResolvedBiome, out int biomeCount);
                result.BiomeCellCounts[cell.ResolvedBiome] = biomeCount + 1;

                float micro = PerlinNoise2D.Hash01(s.Seed, x, z, 11);
                float dither = PerlinNoise2D.Hash01(s.Seed, x, z, 23);
                cell.RotationCode = s.RandomizeTileRotation ? PerlinNoise2D.HashRotation90Code(s.Seed, x, z, 5) : (byte)0;

                // Water: the step holds the surface, the bed lies WaterDepthSteps below it (under step 0
                // for water at the lowest level).
                cell.IsWater = hydro.IsWater[x, z];
                cell.IsManualWater = hydro.IsManualWater[x, z];
                if (cell.IsWater)
                {
                    cell.WaterKind = hydro.WaterKind[x, z];
                    cell.WaterDepthSteps = Math.Max(1, hydro.WaterDepthSteps[x, z]);
                    cell.WaterInwardDistance = hydro.InwardWaterDistance[x, z];
                    cell.WaterBedStep = groundStep - cell.WaterDepthSteps;
                    cell.BedTile = BiomeCatalog.SelectUnderwaterBedTile(cell.ResolvedBiome, cell.WaterKind, cell.WaterDepthSteps, micro);
                    cell.BedRotationCode = cell.RotationCode;
                    cell.TopTile = BiomeCatalog.WaterTile2x2;
                    if (!roads.IsRoad[x, z])
                        cell.ElevationStep = groundStep;
                    result.WaterCellCount++;
                    if (cell.IsManualWater)
                        result.ManualWaterCellCount++;
                }

                cell.IsRoad = roads.IsRoad[x, z];
                cell.IsManualRoad = roads.IsManualRoad[x, z];
                cell.IsRoadShoulder = roads.IsRoadShoulder[x, z];
                cell.RoadDistance = roads.RoadDistance[x, z];
                cell.RoadCutDepth = roads.RoadCutDepth[x, z];
                cell.RoadFillHeight = roads.RoadFillHeight[x, z];
                cell.NearbyRoadCut = roads.NearbyRoadCut[x, z];
                cell.NearbyRoadFill = roads.NearbyRoadFill[x, z];
                cell.RoadMaterial = s.RoadMaterial;
                if (cell.IsRoad)
                {
                    result.RoadCellCount++;
                    int mask = RoadNeighbourMask(roads.IsRoad, x, z, w, d);
                    // A road over water is a bridge whose deck RoadGenerator already raised.
                    if (cell.IsWater)
                    {
                        cell.IsBridge = true;
                        cell.IsBridgeOverWater = true;
                        cell.IsStoneBridge = stoneBridge;
                        cell.BridgeWaterStep = groundStep;
                        cell.ElevationStep = Math.Max(cell.ElevationStep, cell.BridgeWaterStep + 1);
                        cell.RoadTile = RoadCatalog.SelectBridgeDeckTile(stoneBridge, s.RoadMaterial, mask, s.Seed, x, z, s.RandomizeTileRotation, out cell.RotationCode);
                        result.BridgeCellCount++;
                    }
                    else
                    {
                        cell.RoadTile = RoadCatalog.SelectRoadTile(s.RoadMaterial, mask, s.Seed, x, z, s.RandomizeTileRotation, out cell.RotationCode);
                    }
                    cell.TopTile = cell.RoadTile.AsSurfaceTileDef;
                }
                else if (!cell.IsWater)
                {
                    cell.TopTile = SelectLandTile(s, patchNoise, ref cell, hydro, x, z, w, d, heightNorm, micro, dither);
                }
                cell.WorldY = cell.ElevationStep * TerrainGenerationResult.TileStepHeightUnits;
            }

        // Road cells beside a bridge whose deck stands two or more steps over the ground become
        // bridge spans over land.
        for (int z = 0; z < d; z++)
            for (int x = 0; x < w; x++)
            {
                ref TerrainCell2x2 cell = ref result.Cells[x, z];
                if (!cell.IsRoad || cell.IsWater)
                    continue;
                int ground = Math.Max(0, (int)MathF.Round(hydro.StepFloat[x, z]));
                if (cell.ElevationStep - ground < 2 || !HasNeighbour(result, x, z, w, d, c => c.IsBridgeOverWater))
                    continue;
                cell.IsBridge = true;
                cell.IsStoneBridge = stoneBridge;
                cell.BridgeUnderGroundStep = ground;
                cell.UnderBridgeGroundTile = BiomeCatalog.SelectTileForBiome(cell.ResolvedBiome, ground / maxStepsF, PerlinNoise2D.Hash01(s.Seed, x, z, 11));
                cell.UnderBridgeGroundRotCode = s.RandomizeTileRotation ? PerlinNoise2D.HashRotation90Code(s.Seed, x, z, 5) : (byte)0;
                cell.RoadTile = RoadCatalog.SelectBridgeDeckTile(stoneBridge, s.RoadMaterial, RoadNeighbourMask(roads.IsRoad, x, z, w, d), s.Seed, x, z, s.RandomizeTileRotation, out cell.RotationCode);
                cell.TopTile = cell.RoadTile.AsSurfaceTileDef;
                result.BridgeCellCount++;
            }
    }

    /// <summary>RoadCatalog direction bits of the orthogonal neighbours that are road.</summary>
    private static int RoadNeighbourMask(bool[,] isRoad, int x, int z, int w, int d)
    {
        int mask = 0;
        for (int k = 0; k < 4; k++)
        {
            int nx = x + OrthoDx[k], nz = z + OrthoDz[k];
            if ((uint)nx < (uint)w && (uint)nz < (uint)d && isRoad[nx, nz])
                mask |= OrthoDirBit[k];
        }
        return mask;
    }

    private static bool HasNeighbour(TerrainGenerationResult result, int x, int z, int w, int d, Func<TerrainCell2x2, bool> test)
    {
        for (int oz = -1; oz <= 1; oz++)
            for (int ox = -1; ox <= 1; ox++)
            {
                int nx = x + ox, nz = z + oz;
                if ((ox != 0 || oz != 0) && (uint)nx < (uint)w && (uint)nz < (uint)d && test(result.Cells[nx, nz]))
                    return true;
            }
        return false;
    }

    /// <summary>
    /// Picks the biome for one cell by the blend mode and records the secondary weight. The dual
    /// modes turn a 0..1 field into a weight around the balance threshold; sharper borders narrow
    /// the band and the per-cell dither mixes the two biomes inside it.
    /// </summary>
    private static BiomeId SelectBiome(TerrainGenSettings s, PerlinNoise2D biomeNoise, ref TerrainCell2x2 cell, int x, int z, int w, int d)
    {
        float u = (x + 0.5f) / w - 0.5f, v = (z + 0.5f) / d - 0.5f;
        float patch = PerlinNoise2D.Clamp01((biomeNoise.SampleFbm01(x, z, Math.Max(1f, s.BiomeNoiseScale), 3, 0.5f, 2f) - 0.5f) * 2.2f + 0.5f);
        float field;
        switch (s.BlendMode)
        {
            case BiomeBlendMode.SingleBiome:
                return s.PrimaryBiome;
            case BiomeBlendMode.MultiBiomeClimate:
                return SelectClimateBiome(s, cell, x, z);
            case BiomeBlendMode.DualElevation:
                field = cell.NormalizedHeight;
                break;
            case BiomeBlendMode.DualGradient:
                float rad = s.GradientAngleDegrees * MathF.PI / 180f;
                float c = MathF.Cos(rad), sn = MathF.Sin(rad);
                field = (u * c + v * sn) / Math.Max(0.001f, Math.Abs(c) + Math.Abs(sn)) + 0.5f + (patch - 0.5f) * 0.15f;
                break;
            case BiomeBlendMode.DualRadial:
                field = MathF.Sqrt(u * u + v * v) * 1.41421356f + (patch - 0.5f) * 0.15f;
                break;
            default:
                field = patch;
                break;
        }

        float threshold = 1f - PerlinNoise2D.Clamp01(s.BiomeMixBalance);
        float band = 0.02f + (1f - PerlinNoise2D.Clamp01(s.BiomeTransitionSharpness)) * 0.18f;
        cell.SecondaryBlendWeight = PerlinNoise2D.SmoothStep(threshold - band, threshold + band, field);
        return cell.SecondaryBlendWeight > PerlinNoise2D.Hash01(s.Seed, x, z, 31) ? s.SecondaryBiome : s.PrimaryBiome;
    }

    /// <summary>The enabled biome whose ideal temperature, moisture and elevation lie nearest.</summary>
    private static BiomeId SelectClimateBiome(TerrainGenSettings s, TerrainCell2x2 cell, int x, int z)
    {
        float jitter = (1f - PerlinNoise2D.Clamp01(s.BiomeTransitionSharpness)) * 0.04f;
        BiomeId best = s.PrimaryBiome;
        float bestScore = float.MaxValue;
        foreach (BiomeDefinition biome in BiomeCatalog.AllBiomes)
        {
            if (!s.IsBiomeEnabledInMultiMode(biome.Id))
                continue;
            float dt = cell.Temperature01 - biome.IdealTemperature;
            float dm = cell.Moisture01 - biome.IdealMoisture;
            float de = cell.NormalizedHeight - biome.IdealElevation;
            float score = dt * dt + dm * dm + 0.5f * de * de + PerlinNoise2D.Hash01(s.Seed, x, z, 37 + (int)biome.Id) * jitter;
            if (score < bestScore)
            {
                bestScore = score;
                best = biome.Id;
            }
        }
        return best;
    }

    /// <summary>Shoreline band first, then road cut and fill slopes, then the biome's own pool.</summary>
    private static SurfaceTile2x2Def SelectLandTile(TerrainGenSettings s, PerlinNoise2D patchNoise,
        ref TerrainCell2x2 cell, HydrologyResult hydro, int x, int z, int w, int d, float heightNorm, float micro, float dither)
    {
        if (s.BlendShorelineTiles && cell.NearestWaterKind != WaterBodyKind.None)
        {
            float patch = patchNoise.SampleFbm01(x, z, 6f, 2, 0.5f, 2f);
            SurfaceTile2x2Def shoreTile = BiomeCatalog.TrySelectShorelineTile(cell.ResolvedBiome, cell.NearestWaterKind, cell.ShoreDistance,
                cell.ElevationStep - hydro.NearestWaterStep[x, z], s.ShoreBlendCells, patch, micro, dither);
            if (shoreTile != null)
            {
                cell.IsShoreline = true;
                return shoreTile;
            }
        }

        if (cell.RoadDistance <= 9.5f)
        {
            int maxDelta = 0;
            for (int k = 0; k < 4; k++)
            {
                int nx = x + OrthoDx[k], nz = z + OrthoDz[k];
                if ((uint)nx < (uint)w && (uint)nz < (uint)d)
                    maxDelta = Math.Max(maxDelta, Math.Abs((int)MathF.Round(hydro.StepFloat[nx, nz]) - cell.ElevationStep));
            }
            SurfaceTile2x2Def earthwork = BiomeCatalog.TrySelectRoadEarthworkTile(cell.ResolvedBiome, cell.RoadDistance, cell.RoadCutDepth,
                cell.RoadFillHeight, cell.NearbyRoadCut, cell.NearbyRoadFill, maxDelta, micro, dither);
            if (earthwork != null)
                return earthwork;
        }

        return BiomeCatalog.SelectTileForBiome(cell.ResolvedBiome, heightNorm, micro);
    }

    /// <summary>
    /// With gap filling off, land cells are lowered until no orthogonal neighbour lies more than
    /// one step below them, so the surface steps one slab at a time.
    /// </summary>
    private static void ClampNeighbourSteps(TerrainGenerationResult result, int w, int d)
    {
        bool changed = true;
        while (changed)
        {
            changed = false;
            for (int z = 0; z < d; z++)
                for (int x = 0; x < w; x++)
                {
                    ref TerrainCell2x2 cell = ref result.Cells[x, z];
                    if (cell.IsWater || cell.IsBridge)
                        continue;
                    for (int k = 0; k < 4; k++)
                    {
                        int nx = x + OrthoDx[k], nz = z + OrthoDz[k];
                        if ((uint)nx >= (uint)w || (uint)nz >= (uint)d)
                            continue;
                        int limit = SolidTopStep(result.Cells[nx, nz]) + 1;
                        if (cell.ElevationStep > limit)
                        {
                            cell.ElevationStep = limit;
                            cell.WorldY = limit * TerrainGenerationResult.TileStepHeightUnits;
                            changed = true;
                        }
                    }
                }
        }
    }

    /// <summary>The step of the top solid tile in a column: the bed under water, the ground under a bridge.</summary>
    private static int SolidTopStep(in TerrainCell2x2 cell)
    {
        if (cell.IsWater)
            return cell.WaterBedStep;
        return cell.IsBridge ? cell.BridgeUnderGroundStep : cell.ElevationStep;
    }

    /// <summary>
    /// Lists every tile: the solid top (surface, bed or ground under a bridge) with the supports
    /// under it when gap filling is on, the water column from the bed up to the surface, and the
    /// bridge deck. Tiles sit at RelY = step * 0.5; half-thick road tiles sit flush with the top.
    /// </summary>
    private static void PlaceTiles(TerrainGenSettings s, TerrainGenerationResult result, int w, int d)
    {
        var guids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int minStep = int.MaxValue, maxStep = int.MinValue;
        int overlap = Math.Clamp(s.UnderSlabOverlapLayers, 1, 4);
        int cap = Math.Max(1, s.MaxColumnStackCap);
        for (int z = 0; z < d; z++)
            for (int x = 0; x < w; x++)
            {
                ref TerrainCell2x2 cell = ref result.Cells[x, z];
                minStep = Math.Min(minStep, cell.ElevationStep);
                maxStep = Math.Max(maxStep, cell.ElevationStep);
                int solid = SolidTopStep(cell);
                SurfaceTile2x2Def solidTile = cell.IsWater ? cell.BedTile : cell.IsBridge ? cell.UnderBridgeGroundTile : cell.TopTile;
                byte solidRot = cell.IsWater ? cell.BedRotationCode : cell.IsBridge ? cell.UnderBridgeGroundRotCode : cell.RotationCode;
                bool halfRoad = cell.IsRoad && !cell.IsBridge && cell.RoadTile != null && cell.RoadTile.IsHalfThickness;
                AddTile(result, guids, solidTile.Guid, cell, solid, solidRot, halfRoad ? 0.25f : 0f);

                int supports = 0;
                if (s.FillVerticalGaps)
                {
                    int lowest = solid;
                    for (int k = 0; k < 4; k++)
                    {
                        int nx = x + OrthoDx[k], nz = z + OrthoDz[k];
                        if ((uint)nx < (uint)w && (uint)nz < (uint)d)
                            lowest = Math.Min(lowest, SolidTopStep(result.Cells[nx, nz]));
                    }
                    // Supports reach down to the lowest neighbour, and below step 0 only beside a bed there.
                    if (solid > lowest)
                        supports = Math.Min(Math.Min(solid - lowest - 1 + overlap, cap - 1), solid - Math.Min(0, lowest));
                }
                string supportGuid = cell.IsRoad && !cell.IsBridge
                    ? RoadCatalog.SelectRetainingFoundationGuid(cell.RoadMaterial, cell.ResolvedBiome, true, cell.RoadFillHeight, cell.RoadCutDepth)
                    : solidTile.Guid;
                for (int i = 1; i <= supports; i++)
                    AddTile(result, guids, supportGuid, cell, solid - i, solidRot, 0f);
                cell.ColumnStackCount = 1 + supports;

                if (cell.IsWater)
                {
                    int surface = cell.IsBridge ? cell.BridgeWaterStep : cell.ElevationStep;
                    for (int step = cell.WaterBedStep + 1; step <= surface; step++)
                        AddTile(result, guids, BiomeCatalog.WaterTile2x2.Guid, cell, step, 0, 0f);
                }
                if (cell.IsBridge)
                    AddTile(result, guids, cell.RoadTile.Guid, cell, cell.ElevationStep, cell.RotationCode, 0f);
            }

        result.MinElevationStep = minStep;
        result.MaxElevationStep = maxStep;
        result.UniqueTileAssetCount = guids.Count;
    }

    private static void AddTile(TerrainGenerationResult result, HashSet<string> guids, string guid, in TerrainCell2x2 cell, int step, byte rotation, float liftY)
    {
        guids.Add(guid);
        result.PlacedTiles.Add(new PlacedTile2x2
        {
            TileGuid = guid,
            Biome = cell.ResolvedBiome,
            GridX = cell.GridX,
            GridZ = cell.GridZ,
            ElevationStep = step,
            RelX = cell.GridX * TerrainGenerationResult.TileFootprintUnits,
            RelY = step * TerrainGenerationResult.TileStepHeightUnits + liftY,
            RelZ = cell.GridZ * TerrainGenerationResult.TileFootprintUnits,
            RotationCode = rotation
        });
    }
}
