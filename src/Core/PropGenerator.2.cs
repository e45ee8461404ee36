/*
 * Scatters decorative props over terrain cells in a deterministic way. Every random choice reads
 * PerlinNoise2D.Hash01 with the seed, the cell coordinates and a salt that belongs to that one
 * choice, so the same seed always gives the same props. Each placer appends PropPlacement records
 * to result.Props, adds the asset id to the shared uniquePropGuids set, and increments a category
 * counter. Some placers also write the per-cell preview arrays. Stacked pines, underwater bed
 * props, bridge rails and piers, and roadside pieces each have their own placer. They share
 * helpers for weighted picks, jittered in-cell sampling, stochastic counts, spawn order and biome
 * multipliers. A grid cell spans 2 units, and one elevation step is 0.5 units.
 */
namespace TSTerrainGenerator.Core;

using System;
using System.Collections.Generic;

public static class PropGenerator
{
    /// <summary>
    /// Direction index 0..3 stands for +Z, +X, -Z, -X. The bridge placer depends on this order when
    /// it maps each edge to rotation codes 0, 6, 12 and 18.
    /// </summary>
    private static readonly int[] OrthoDx = [0, 1, 0, -1];
    private static readonly int[] OrthoDz = [1, 0, -1, 0];
    /// <summary>
    /// Allowed offsets inside a 2-unit cell for jittered props. Positions are clamped to 0.22..1.78
    /// from the cell's minimum corner.
    /// </summary>
    private const float CellMinInset = 0.22f;
    private const float CellMaxInset = 1.78f;
    /// <summary>
    /// Rocks with a footprint radius of at least 0.85 count as wide. They get the smallest jitter,
    /// PickWeightedProp can exclude them, and TryPlacePropInCell clamps every footprint to this
    /// value.
    /// </summary>
    private const float WideRockFootprintThreshold = 0.85f;
    private const float WideRockMaxJitter = 0.25f;
    /// <summary>
    /// Largest offset from the cell centre on each axis. Large props stay closer to the centre than
    /// small ones.
    /// </summary>
    private const float LargePropMaxJitter = 0.42f;
    private const float SmallPropMaxJitter = 0.76f;

    /// <summary>
    /// Сборная хвойная ель из стопки деталей: пень, голые стволы с шагом 1.24 м и ярусы кроны сверху.
    /// </summary>
    private static void EmitModularTaigaPine(TerrainGenerationResult result, int gx, int gz, float relX, float surfaceTopY, float relZ, byte baseRotCode, int seed, int baseSalt, HashSet<System.Guid> uniquePropGuids)
    {
        // The cumulative thresholds give these odds for (bare, crown) counts: 12% (0,2), 8% (1,1),
        // 30% (1,2), 26% (1,3), 15% (2,2), 7% (2,3) and 2% (3,3).
        float variant = PerlinNoise2D.Hash01(seed, gx, gz, baseSalt + 3);
        int bareCount;
        int upperCount;
        if (variant < 0.12f)
        {
            bareCount = 0;
            upperCount = 2;
        }
        else if (variant < 0.20f)
        {
            bareCount = 1;
            upperCount = 1;
        }
        else if (variant < 0.50f)
        {
            bareCount = 1;
            upperCount = 2;
        }
        else if (variant < 0.76f)
        {
            bareCount = 1;
            upperCount = 3;
        }
        else if (variant < 0.91f)
        {
            bareCount = 2;
            upperCount = 2;
        }
        else if (variant < 0.98f)
        {
            bareCount = 2;
            upperCount = 3;
        }
        else
        {
            bareCount = 3;
            upperCount = 3;
        }

        // Only the stump adds its EmbedY. Trunks and crowns are placed by centre height alone.
        AddTreePartPlacement(result, PropCatalog.PineStackStump, gx, gz, relX, surfaceTopY + PropCatalog.PineStackStump.EmbedY, relZ, baseRotCode, uniquePropGuids);

        for (int i = 0; i < bareCount; i++)
        {
            // The last bare segment, the one right below the crown, comes from the upper-trunk
            // set. Lower segments come from the bare-trunk set.
            PropDef[] trunkChoices = i == bareCount - 1 ? PropCatalog.PineStackUpperTrunks : PropCatalog.PineStackBareTrunks;
            // The modulo keeps the index in range even if the scaled hash reaches the array
            // length.
            int trunkIdx = (int)(PerlinNoise2D.Hash01(seed, gx, gz, baseSalt + 17 + i * 13) * trunkChoices.Length) % trunkChoices.Length;
            PropDef trunk = trunkChoices[trunkIdx];
            // yawStep falls in 5..15 rotation codes.
            int yawStep = 5 + (int)(PerlinNoise2D.Hash01(seed, gx, gz, baseSalt + 29 + i * 19) * 11f) % 11;
            // Segment i turns (i+1)*yawStep codes from the base, wrapping at 24. For example, base
            // 4, step 7 and i=1 give 18.
            byte yaw = (byte)((baseRotCode + (i + 1) * yawStep) % 24);
            // Trunk centres sit at 1.24, 2.48 and 3.72 above the surface for the first three
            // segments.
            float centerY = surfaceTopY + 1.24f * (i + 1);
            AddTreePartPlacement(result, trunk, gx, gz, relX, centerY, relZ, yaw, uniquePropGuids);
        }

        // For example, with two bare segments the crown base is 1.29+2.48=3.77 above the surface.
        float crownBaseCenterY = surfaceTopY + 1.29f + bareCount * 1.24f;
        // The first crown sits 0.18 below the crown base but never less than 0.65 above the
        // surface. With no bare trunk it sits at 1.11.
        float crownFirstCenterY = Math.Max(surfaceTopY + 0.65f, crownBaseCenterY - 0.18f);
        // Crown tiers are spaced 1.16..1.36 apart, using one step for the whole tree.
        float crownStep = 1.16f + PerlinNoise2D.Hash01(seed, gx, gz, baseSalt + 71) * 0.20f;
        // The lowest crown is offset 3 codes from the stump yaw. Each higher tier then turns
        // another 5..10 codes from the tier below.
        int crownYaw = (baseRotCode + 3) % 24;
        for (int i = 0; i < upperCount; i++)
        {
            float centerY = crownFirstCenterY + i * crownStep;
            if (i > 0)
            {
                int transition = 5 + (int)(PerlinNoise2D.Hash01(seed, gx, gz, baseSalt + 89 + i * 23) * 6f) % 6;
                crownYaw = (crownYaw + transition) % 24;
            }

            AddTreePartPlacement(result, PropCatalog.PineStackTop, gx, gz, relX, centerY, relZ, (byte)crownYaw, uniquePropGuids);
        }
    }

    /// <summary>
    /// Writes one pine piece as a Trees placement. X and Z pass through unchanged, and Y is clamped
    /// at 0 and rounded to two decimals. TreePropCount goes up once per piece, so a pine with 2
    /// bare trunks and 3 crowns adds 6.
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
            AssetName = part.AssetName,
        };
        result.Props.Add(placement);
        uniquePropGuids.Add(placement.AssetId);
        result.TreePropCount++;
    }

    /// <summary>
    /// Подводный декор на дне водоёма — только в самой клетке воды.
    /// Шанс зависит от типа водоёма, глубины и расстояния от берега.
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
        // The catalog chooses the candidates by biome and water kind. A null or empty pool places
        // nothing.
        IReadOnlyList<PropDef> pool = PropCatalog.GetUnderwaterBedProps(cell.ResolvedBiome, cell.WaterKind);
        if (pool == null || pool.Count == 0)
        {
            return;
        }

        // Sets the base chance by water kind. Shallow rivers (≤1 step) and shallow lakes (≤2
        // steps) score higher than deep ones, and near-shore sea or other water scores far higher
        // than open water.
        float depthBoost = cell.WaterKind switch
        {
            WaterBodyKind.Stream => 0.36f,
            WaterBodyKind.River => cell.WaterDepthSteps <= 1 ? 0.42f : 0.36f,
            WaterBodyKind.Lake => cell.WaterDepthSteps <= 2 ? 0.36f : 0.24f,
            WaterBodyKind.Sea => cell.WaterInwardDistance <= 5.5f ? 0.40f : 0.08f,
            _ => cell.WaterInwardDistance <= 4.5f ? 0.34f : 0.09f,
        };

        // Low-frequency fBm makes props cluster in patches instead of spreading evenly.
        float patch = underwaterNoise.SampleFbm01(gx, gz, 6.5f, 2, 0.5f, 2f);
        // For example, a boost of 0.36 and a patch of 0.5 give 0.36*(0.48+0.525)≈0.362.
        float chance = PerlinNoise2D.Clamp01(depthBoost * (0.48f + patch * 1.05f));
        if (PerlinNoise2D.Hash01(seed, gx, gz, 733) >= chance)
        {
            return;
        }

        // Ровное дно: все соседи в пределах карты имеют ту же отметку дна (WaterBedStep).
        bool strictWaterDepth = true;
        // Neighbours outside the map are skipped, so an edge cell is judged only by the neighbours
        // it has.
        for (int i = 0; i < 4; i++)
        {
            int nx = gx + OrthoDx[i];
            int nz = gz + OrthoDz[i];
            if ((uint)nx >= (uint)w || (uint)nz >= (uint)d)
            {
                continue;
            }

            ref TerrainCell2x2 nb = ref result.Cells[nx, nz];
            // A land neighbour is compared by its surface step, so a cell next to a bank counts as
            // uneven unless the bank is at bed level.
            int nbBed = nb.IsWater ? nb.WaterBedStep : nb.ElevationStep;
            if (nbBed != cell.WaterBedStep)
            {
                strictWaterDepth = false;
                break;
            }
        }

        // Объект должен уместиться в толще воды этой клетки с небольшим зазором.
        float immersionHi = Math.Max(1, cell.ElevationStep - cell.WaterBedStep) * 0.5f - 0.05f;

        // Candidates must fit the water column: immersionHi is (surface step − bed step)*0.5 −
        // 0.05, at least 0.45. Steps 6 over bed 3 give 1.45. On an uneven bed, large props and
        // footprints of 0.7 or more are dropped. This filter must match the selection loop below.
        float totalEligible = 0f;
        for (int i = 0; i < pool.Count; i++)
        {
            PropDef p = pool[i];
            if (p.Height + p.EmbedY > immersionHi)
            {
                continue;
            }

            if (!strictWaterDepth && (p.IsLarge || p.FootprintRadius >= 0.7f))
            {
                continue;
            }

            // Each weight is floored at 0.01, so a zero-weight candidate can still be picked.
            totalEligible += Math.Max(0.01f, p.Weight);
        }

        if (totalEligible <= 1e-5f)
        {
            return;
        }

        // The roll is scaled to the eligible total. The walk keeps the last eligible prop in case
        // float rounding leaves the roll above the final sum.
        float roll = PerlinNoise2D.Hash01(seed, gx, gz, 761) * totalEligible;
        float acc = 0f;
        PropDef? chosen = null;
        for (int i = 0; i < pool.Count; i++)
        {
            PropDef p = pool[i];
            if (p.Height + p.EmbedY > immersionHi)
            {
                continue;
            }

            if (!strictWaterDepth && (p.IsLarge || p.FootprintRadius >= 0.7f))
            {
                continue;
            }

            chosen = p;
            acc += Math.Max(0.01f, p.Weight);
            if (roll <= acc)
            {
                break;
            }
        }

        if (chosen == null)
        {
            return;
        }

        // Props stand on top of the bed step. Bed step 3 gives Y 2.0.
        float bedCenterY = (cell.WaterBedStep + 1) * 0.5f;
        // Uses salt 811. Placement fails if the cell already holds 8 props or all six sampled
        // spots crowd earlier ones. The placed* spans carry earlier placements for this cell.
        if (!TryPlacePropInCell(chosen, gx, gz, bedCenterY, seed, 811, placedX, placedZ, placedRadius, ref placedCount, out PropPlacement woven))
        {
            return;
        }

        result.Props.Add(woven);
        uniquePropGuids.Add(woven.AssetId);
        // Only the four listed categories are counted.
        switch (woven.Category)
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

    /// <summary>
    /// Декор моста: ограждения ставятся точно по краям клетки, опоры — под огороженными краями.
    /// Каменные мосты получают парапет (в древних руинах — каменное ограждение с верёвкой),
    /// деревянные — деревянные перила (у моря — портовые).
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
        // A cell covers [origin, origin+2) on each axis. t1 and b1 are the cell centre and keep
        // the coordinate that an edge does not move.
        float originX = gx * 2f;
        float originZ = gz * 2f;
        float t0 = originX;
        float t1 = originX + 1f;
        float b0 = originZ;
        float b1 = originZ + 1f;

        // baseElevationY is the bottom of the deck step and deckTopY its top. For example, step 5
        // gives 2.5 and 3.0.
        float baseElevationY = cell.ElevationStep * 0.5f;
        float deckTopY = (cell.ElevationStep + 1) * 0.5f;
        // Piers rest on the water bed over water, otherwise on the recorded ground step under the
        // bridge.
        int foundationStep = cell.IsBridgeOverWater ? cell.WaterBedStep : cell.BridgeUnderGroundStep;
        float foundationBottomY = Math.Max(0f, foundationStep * 0.5f + 0.02f);
        float foundationTopY = (foundationStep + 1) * 0.5f;

        bool isStone = cell.IsStoneBridge;
        // Stone bridges get a rope fence in AncientRuins and a parapet elsewhere. Wooden bridges
        // get harbour railing when the nearest water is sea and wood railing otherwise.
        PropDef railProp = isStone
            ? (cell.ResolvedBiome == BiomeId.AncientRuins ? PropCatalog.BridgeStoneRopeFence2m : PropCatalog.BridgeStoneParapet2m)
            : (cell.NearestWaterKind == WaterBodyKind.Sea ? PropCatalog.BridgeHarborRailing2m : PropCatalog.BridgeWoodRailing2m);

        float railInset = isStone ? 0.26f : 0.15f;

        // railMask keeps one bit per direction index for the edges that got a railing, and the
        // pier pass reads it.
        int railMask = 0;
        int placedInCell = 0;

        // Railing on every edge whose neighbour lies inside the map and is not road.
        for (int dir = 0; dir < 4; dir++)
        {
            int nx = gx + OrthoDx[dir];
            int nz = gz + OrthoDz[dir];
            // Edges that face off-map or a road cell get no railing.
            bool neighborSupported = (uint)nx < (uint)w && (uint)nz < (uint)d && !result.Cells[nx, nz].IsRoad;
            if (!neighborSupported)
            {
                continue;
            }

            railMask |= 1 << dir;
            float rx = t1;
            float rz = b1;
            byte rotCode;
            // Each edge moves the rail inside the cell by railInset from that edge. The rotation
            // code turns a quarter (6 codes) per direction.
            switch (dir)
            {
                case 0: // +Z
                    rz = b0 + 2f - railInset;
                    rotCode = 0;
                    break;
                case 1: // +X
                    rx = t0 + 2f - railInset;
                    rotCode = 6;
                    break;
                case 2: // -Z
                    rz = b0 + railInset;
                    rotCode = 12;
                    break;
                default: // -X
                    rx = t0 + railInset;
                    rotCode = 18;
                    break;
            }

            // The rail stands on the deck top. AddExactStructuralProp adds the rail's EmbedY.
            AddExactStructuralProp(result, railProp, gx, gz, rx, deckTopY, rz, rotCode, uniquePropGuids);
            placedInCell++;
        }

        // Add understructure piers to railed edges with a drop of at least two steps. Stone
        // bridges place piers only on a checkerboard of cells.
        if (cell.ElevationStep - foundationStep >= 2 && (!isStone || (gx + gz & 1) == 0) && railMask != 0)
        {
            // Piers go only under edges with a railing, using the same direction offsets with a
            // deeper inset.
            for (int dir = 0; dir < 4; dir++)
            {
                if ((railMask & (1 << dir)) == 0)
                {
                    continue;
                }

                float pierInset = isStone ? 0.34f : 0.24f;
                float px = t1;
                float pz = b1;
                switch (dir)
                {
                    case 0:
                        pz = b0 + 2f - pierInset;
                        break;
                    case 1:
                        px = t0 + 2f - pierInset;
                        break;
                    case 2:
                        pz = b0 + pierInset;
                        break;
                    default:
                        px = t0 + pierInset;
                        break;
                }

                // The foundation bottom and top are passed as the bed floor and bed top, and the
                // bottom of the deck step as the deck bottom.
                PlaceBridgePierColumn(result, isStone, gx, gz, px, pz, foundationBottomY, foundationTopY, baseElevationY, deckTopY, uniquePropGuids, ref placedInCell);
            }
        }

        // The count is capped at 8. Preview code 4 is the same value the road placer writes for
        // structural props.
        if (placedInCell > 0)
        {
            result.CellPropCount[gx, gz] = (byte)Math.Min(8, placedInCell);
            result.CellPropPreviewCategory[gx, gz] = 4;
        }
    }

    /// <summary>
    /// Ставит вертикальную опору моста между дном (<paramref name="bedFloorY"/>) и настилом
    /// (<paramref name="deckBottomY"/>). При малом зазоре — одна короткая опора, иначе высокая опора
    /// под настилом и дополнительные высокие опоры от верха основания.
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
        // Stone bridges use a bollard for the short pier and a stone pier for the tall one. Wooden
        // bridges use a 1 m pile and a shoring pillar.
        PropDef shortPier = isStone ? PropCatalog.RoadStoneBollard : PropCatalog.BridgeWoodPile1m;
        PropDef tallPier = isStone ? PropCatalog.BridgeStonePier2m : PropCatalog.RoadShoringPillar2m;
        // For example, foundation step 2 under deck step 5 gives bed top 1.5 and deck bottom 2.5.
        // Available height 1.0 is at most 1.02, so only a short pier is placed.
        float availableTall = deckBottomY - bedTopY;
        // Pier tops aim 0.12 below the deck top. A pier is added only if its top stays at least
        // 0.05 below the deck top.
        float topY = deckTopY - 0.12f;
        if (availableTall <= 1.02f)
        {
            float shortY = PerlinNoise2D.Clamp(topY - shortPier.Height, bedFloorY, deckBottomY);
            if (shortY + shortPier.Height <= deckTopY - 0.05f)
            {
                AddExactStructuralProp(result, shortPier, gx, gz, px, shortY, pz, 0, uniquePropGuids);
                placedInCell++;
            }

            return;
        }

        // The tall pier hangs down from topY and is never lowered below the bed floor.
        float tallY = Math.Max(bedFloorY, topY - tallPier.Height);
        if (tallY + tallPier.Height <= deckTopY - 0.05f)
        {
            AddExactStructuralProp(result, tallPier, gx, gz, px, tallY, pz, 0, uniquePropGuids);
            placedInCell++;
        }

        // Stack further tall pieces upward from the bed top in 1.85 m steps, at most four.
        float y = bedTopY;
        // guard caps the filler loop at four pieces.
        int guard = 4;
        // Filler pieces start at the bed top and stop once a start comes within 0.35 of the
        // hanging pier. With bed top 1.5, deck top 6.0 and pier height 2, tallY is 3.88, and
        // pieces start at 1.5 and 3.35.
        while (y + 0.35f < tallY && guard-- > 0)
        {
            if (y + tallPier.Height <= deckTopY - 0.05f)
            {
                AddExactStructuralProp(result, tallPier, gx, gz, px, y, pz, 0, uniquePropGuids);
                placedInCell++;
            }

            y += 1.85f;
        }
    }

    /// <summary>
    /// Adds EmbedY to Y and keeps the prop's own category. It always counts into DebrisPropCount
    /// and leaves the preview arrays for the caller to set.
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
        // Round the placement to two decimals.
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
            AssetName = prop.AssetName,
        };
        result.Props.Add(placement);
        uniquePropGuids.Add(placement.AssetId);
        result.DebrisPropCount++;
    }

    /// <summary>
    /// Ставит не более одной детали у дороги: у конца моста — тумбу, факел или верёвочное ограждение,
    /// иначе — подпорку глубокой выемки или ограждение высокой насыпи.
    /// </summary>
    private static void TryPlaceRoadEarthworkProp(
        TerrainGenerationResult result,
        ref TerrainCell2x2 cell,
        int gx,
        int gz,
        int w,
        int d,
        int seed,
        HashSet<Guid> uniquePropGuids)
    {
        // Within 1.45 of a road, looks for a bridge among the eight neighbours. The scan stops at
        // the first bridge cell it finds, scanning rows from −Z, and takes the stone flag from
        // that cell.
        if (cell.RoadDistance <= 1.45f)
        {
            bool roadAtBridgeEnd = false;
            bool stoneBridge = false;
            for (int dzStep = -1; dzStep <= 1; dzStep++)
            {
                int cz = gz + dzStep;
                if ((uint)cz >= (uint)d)
                {
                    continue;
                }

                for (int dxStep = -1; dxStep <= 1; dxStep++)
                {
                    if (dxStep == 0 && dzStep == 0)
                    {
                        continue;
                    }

                    int cx = gx + dxStep;
                    if ((uint)cx < (uint)w && result.Cells[cx, cz].IsBridge)
                    {
                        roadAtBridgeEnd = true;
                        stoneBridge = result.Cells[cx, cz].IsStoneBridge;
                        break;
                    }
                }

                if (roadAtBridgeEnd)
                {
                    break;
                }
            }

            // 65% of bridge-end cells get an end piece (salt 887).
            if (roadAtBridgeEnd && PerlinNoise2D.Hash01(seed, gx, gz, 887) < 0.65f)
            {
                // Stone bridges get a bollard. Wooden bridges get a torch 28% of the time (salt
                // 889) and a rope guard otherwise.
                PropDef? endProp = stoneBridge
                    ? PropCatalog.RoadStoneBollard
                    : PerlinNoise2D.Hash01(seed, gx, gz, 889) < 0.28f ? PropCatalog.BridgeEntryTorch : PropCatalog.RoadRopeGuard;
                float endDeckTopY = (cell.ElevationStep + 1) * 0.5f;
                float endCenterX = gx * 2f + 1f;
                float endCenterZ = gz * 2f + 1f;
                AddExactStructuralProp(result, endProp, gx, gz, endCenterX, endDeckTopY, endCenterZ, 0, uniquePropGuids);
                // The count is set to 1 rather than incremented, and the early return keeps this
                // to one prop per cell.
                result.CellPropCount[gx, gz] = 1;
                result.CellPropPreviewCategory[gx, gz] = 4;
                return;
            }
        }

        // Reached when there is no bridge end, or when the bridge-end roll failed. Such a cell can
        // still get an earthwork piece.
        if (cell.RoadDistance > 1.55f)
        {
            return;
        }

        // Nearby earthwork counts at 85%. For example, an own cut of 1.0 and a nearby cut of 2.2
        // give 1.87, which meets the 1.75 cut threshold.
        float effectiveCutDepth = Math.Max(cell.RoadCutDepth, cell.NearbyRoadCut * 0.85f);
        float effectiveFillHeight = Math.Max(cell.RoadFillHeight, cell.NearbyRoadFill * 0.85f);

        // A cut takes precedence. A fill also needs the cell within 1.42 of the road and a height
        // of at least 1.9.
        bool cutEarthwork = effectiveCutDepth >= 1.75f;
        bool fillEarthwork = !cutEarthwork && effectiveFillHeight >= 1.9f && cell.RoadDistance <= 1.42f;
        if (!cutEarthwork && !fillEarthwork)
        {
            return;
        }

        // Deeper cuts and higher fills (2.8 or more) are more likely to get a piece.
        float spawnChance = cutEarthwork
            ? (effectiveCutDepth >= 2.8f ? 0.36f : 0.26f)
            : (effectiveFillHeight >= 2.8f ? 0.24f : 0.16f);
        if (PerlinNoise2D.Hash01(seed, gx, gz, 907) >= spawnChance)
        {
            return;
        }

        // Picks from the retaining pool for cuts, using its deeper variant at 2.6 or more, and
        // from the guard pool for fills. Large props and wide rocks are excluded (salt 929).
        PropDef? earthProp = PickWeightedProp(
            cutEarthwork
                ? PropCatalog.GetRoadCutRetainingProps(cell.ResolvedBiome, effectiveCutDepth >= 2.6f)
                : PropCatalog.GetRoadEmbankmentGuardProps(cell.ResolvedBiome),
            allowLarge: false,
            allowWideRocks: false,
            seed: seed,
            gx: gx,
            gz: gz,
            salt: 929);
        if (earthProp == null)
        {
            return;
        }

        // Weighted direction toward the neighbouring road cells. Cut pieces shift away from it,
        // fill pieces slightly toward it.
        float outwardX = 0f;
        // Orthogonal road neighbours weigh 1.5 and diagonal ones 0.7. For example, roads at +X and
        // at +X+Z sum to (2.2, 0.7) before normalising.
        float outwardZ = 0f;
        for (int dzStep = -1; dzStep <= 1; dzStep++)
        {
            int cz = gz + dzStep;
            if ((uint)cz >= (uint)d)
            {
                continue;
            }

            for (int dxStep = -1; dxStep <= 1; dxStep++)
            {
                if (dxStep == 0 && dzStep == 0)
                {
                    continue;
                }

                int cx = gx + dxStep;
                if ((uint)cx >= (uint)w || !result.Cells[cx, cz].IsRoad)
                {
                    continue;
                }

                float directionWeight = dxStep == 0 || dzStep == 0 ? 1.5f : 0.7f;
                outwardX += dxStep * directionWeight;
                outwardZ += dzStep * directionWeight;
            }
        }

        float length = (float)Math.Sqrt(outwardX * outwardX + outwardZ * outwardZ);
        // If no road neighbour exists or the neighbours cancel out, the vector stays zero. The
        // piece then sits at the centre plus jitter with a random yaw.
        if (length > 1e-4f)
        {
            outwardX /= length;
            outwardZ /= length;
        }

        float cellMinX = gx * 2f;
        float cellMinZ = gz * 2f;
        // A negative inset moves cut pieces 0.18 away from the road. Fill pieces move 0.22 toward
        // it.
        float inset = cutEarthwork ? -0.18f : CellMinInset;
        float jitterX = (PerlinNoise2D.Hash01(seed, gx, gz, 941) * 2f - 1f) * 0.22f;
        float jitterZ = (PerlinNoise2D.Hash01(seed, gx, gz, 947) * 2f - 1f) * 0.22f;
        // Jitter is ±0.22 per axis, and the result is clamped to 0.36..1.64 inside the cell.
        float x = PerlinNoise2D.Clamp(cellMinX + 1f + outwardX * inset + jitterX, cellMinX + 0.36f, cellMinX + 1.64f);
        float z = PerlinNoise2D.Clamp(cellMinZ + 1f + outwardZ * inset + jitterZ, cellMinZ + 0.36f, cellMinZ + 1.64f);
        float deckTopY = (cell.ElevationStep + 1) * 0.5f;
        float relX = (float)Math.Round(x * 100f) / 100f;
        float relZ = (float)Math.Round(z * 100f) / 100f;
        float relY = (float)Math.Round(Math.Max(0f, deckTopY + earthProp.EmbedY) * 100f) / 100f;

        byte rotCode;
        if (length > 1e-4f)
        {
            // Converts the direction to degrees in 0..360 with −Z as the sine axis. For example,
            // (1,0) gives 0° and code 0, and (0,1) gives 270° and code 18.
            float yawDeg = (float)(Math.Atan2(-outwardZ, outwardX) * (180.0 / Math.PI));
            if (yawDeg < 0f)
            {
                yawDeg += 360f;
            }

            // Each code is 15°. The modulo folds 352.5° and above back to code 0.
            int cell24 = (int)Math.Round(yawDeg / 15f) % 24;
            // Support beams are turned 90° so their length runs along the cut face.
            if (string.Equals(earthProp.AssetName, "support beam 1x1", StringComparison.Ordinal))
            {
                cell24 = (cell24 + 6) % 24;
            }

            // Deterministically flip half of the pieces to face the other way.
            if (PerlinNoise2D.Hash01(seed, gx, gz, 953) < 0.50f)
            {
                cell24 = (cell24 + 12) % 24;
            }

            rotCode = (byte)cell24;
        }
        else
        {
            // Salt 953 serves both this random yaw and the half flip above.
            rotCode = (byte)((uint)(PerlinNoise2D.Hash01(seed, gx, gz, 953) * 24f) % 24u);
        }

        // Builds the placement from the already-rounded values. Like AddExactStructuralProp, it
        // counts as debris, and it marks the cell with count 1 and preview code 4.
        var placement = new PropPlacement
        {
            AssetId = earthProp.AssetId,
            GridX = gx,
            GridZ = gz,
            RelX = relX,
            RelY = relY,
            RelZ = relZ,
            RotationCode = rotCode,
            Category = earthProp.Category,
            AssetName = earthProp.AssetName,
        };
        result.Props.Add(placement);
        uniquePropGuids.Add(placement.AssetId);
        result.DebrisPropCount++;
        result.CellPropCount[gx, gz] = 1;
        result.CellPropPreviewCategory[gx, gz] = 4;
    }

    /// <summary>
    /// Jitters a prop around the cell centre and rejects spots too close to props already in the
    /// parallel placed* spans. Those spans hold at most 8 entries per cell. On success the spot is
    /// recorded and the count increases.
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
        // When this returns false, placement holds no usable value.
        placement = default!;
        if (placedCount >= 8)
        {
            return false;
        }

        // Wide rocks get 0.25, large props 0.42 and others 0.76.
        float jitterLimit = prop.Category == PropCategory.Rocks && prop.FootprintRadius >= WideRockFootprintThreshold
            ? WideRockMaxJitter
            : prop.IsLarge ? LargePropMaxJitter : SmallPropMaxJitter;

        float cellMinX = gx * 2f;
        float cellMinZ = gz * 2f;
        float minX = cellMinX + CellMinInset;
        float maxX = cellMinX + CellMaxInset;
        float minZ = cellMinZ + CellMinInset;
        float maxZ = cellMinZ + CellMaxInset;
        // The footprint is clamped to 0.16..0.85 for spacing. The clamped value is stored for
        // later checks.
        float fp = Math.Clamp(prop.FootprintRadius, 0.16f, WideRockFootprintThreshold);

        // Rejection-sample positions so no prop crowds the ones already placed in the cell.
        for (int attempt = 0; attempt < 6; attempt++)
        {
            // Attempts use salts baseSalt, +11, +22 and so on. Each attempt reads h, h+3 and h+7
            // for X, Z and yaw.
            int h = baseSalt + attempt * 11;
            float offsetX = (PerlinNoise2D.Hash01(seed, gx, gz, h) * 2f - 1f) * jitterLimit;
            float offsetZ = (PerlinNoise2D.Hash01(seed, gx, gz, h + 3) * 2f - 1f) * jitterLimit;
            float px = PerlinNoise2D.Clamp(cellMinX + 1f + offsetX, minX, maxX);
            float pz = PerlinNoise2D.Clamp(cellMinZ + 1f + offsetZ, minZ, maxZ);

            bool overlaps = false;
            for (int i = 0; i < placedCount; i++)
            {
                float dx = px - placedX[i];
                float dz = pz - placedZ[i];
                // The gap is 55% of the summed radii, clamped to 0.34..0.82. For example, 0.5 and
                // 0.4 give 0.495.
                float minDist = Math.Clamp((fp + placedRadius[i]) * 0.55f, 0.34f, 0.82f);
                if (dx * dx + dz * dz < minDist * minDist)
                {
                    overlaps = true;
                    break;
                }
            }

            if (overlaps)
            {
                continue;
            }

            float relX = (float)Math.Round(px * 100f) / 100f;
            float relZ = (float)Math.Round(pz * 100f) / 100f;
            float relY = (float)Math.Round(Math.Max(0f, surfaceTopY + prop.EmbedY) * 100f) / 100f;
            byte rotCode = (byte)((uint)(PerlinNoise2D.Hash01(seed, gx, gz, h + 7) * 24f) % 24u);

            // Stores the rounded position, so later spacing checks use the same values that were
            // emitted.
            placedX[placedCount] = relX;
            placedZ[placedCount] = relZ;
            placedRadius[placedCount] = fp;
            placedCount++;

            placement = new PropPlacement
            {
                AssetId = prop.AssetId,
                GridX = gx,
                GridZ = gz,
                RelX = relX,
                RelY = relY,
                RelZ = relZ,
                RotationCode = rotCode,
                Category = prop.Category,
                AssetName = prop.AssetName,
            };
            return true;
        }

        return false;
    }

    /// <summary>
    /// The default kind never replaces a set one. Between two set kinds the larger enum value wins,
    /// so the result does not depend on order.
    /// </summary>
    private static WaterBodyKind PickPrimaryWaterKind(WaterBodyKind current, WaterBodyKind candidate)
    {
        if (candidate == default)
        {
            return current;
        }

        if (current == default)
        {
            return candidate;
        }

        return candidate > current ? candidate : current;
    }

    /// <summary>
    /// Returns a weight-proportional pick using the same floors and filters as the underwater
    /// picker. It returns null for an empty pool or when every prop is filtered out. If rounding
    /// leaves the roll above the sum, the last eligible prop is returned.
    /// </summary>
    private static PropDef? PickWeightedProp(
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
            PropDef p = pool[i];
            if (!allowLarge && p.IsLarge)
            {
                continue;
            }

            if (!allowWideRocks && p.Category == PropCategory.Rocks && p.FootprintRadius >= WideRockFootprintThreshold)
            {
                continue;
            }

            total += Math.Max(0.01f, p.Weight);
        }

        if (total <= 1e-5f)
        {
            return null;
        }

        float roll = PerlinNoise2D.Hash01(seed, gx, gz, salt) * total;
        float acc = 0f;
        PropDef? chosen = null;
        for (int i = 0; i < pool.Count; i++)
        {
            PropDef p = pool[i];
            if (!allowLarge && p.IsLarge)
            {
                continue;
            }

            if (!allowWideRocks && p.Category == PropCategory.Rocks && p.FootprintRadius >= WideRockFootprintThreshold)
            {
                continue;
            }

            chosen = p;
            acc += Math.Max(0.01f, p.Weight);
            if (roll <= acc)
            {
                return p;
            }
        }

        return chosen;
    }

    /// <summary>
    /// Rounds an expected count stochastically. For example, 2.3 gives 2, plus 1 with 30% odds, so
    /// the average matches the expectation. Zero or negative input gives 0.
    /// </summary>
    private static int StochasticCount(float expected, int seed, int gx, int gz, int salt)
    {
        if (expected <= 0f)
        {
            return 0;
        }

        int n = (int)Math.Floor(expected);
        float frac = expected - n;
        if (frac > 1e-4f && PerlinNoise2D.Hash01(seed, gx, gz, salt) < frac)
        {
            n++;
        }

        return n;
    }

    /// <summary>
    /// Puts the priority category first and then the other three in Trees, Rocks, Debris, Grass
    /// order. With no priority the fixed order is used. The span must hold four entries.
    /// </summary>
    private static void FillSpawnOrder(PropCategory priority, Span<PropCategory> order)
    {
        if (priority == default)
        {
            order[0] = PropCategory.Trees;
            order[1] = PropCategory.Rocks;
            order[2] = PropCategory.Debris;
            order[3] = PropCategory.Grass;
            return;
        }

        order[0] = priority;
        int k = 1;
        PropCategory[] fixed4 = [PropCategory.Trees, PropCategory.Rocks, PropCategory.Debris, PropCategory.Grass];
        for (int i = 0; i < 4; i++)
        {
            if (fixed4[i] != priority)
            {
                order[k++] = fixed4[i];
            }
        }
    }

    /// <summary>
    /// Zero marks a cell with no preview yet. A candidate replaces the current category only with
    /// strictly higher priority, so ties keep the current one.
    /// </summary>
    private static byte UpdateDominantPreviewCategory(byte current, PropCategory candidate)
    {
        byte candidateByte = (byte)candidate;
        if (current == 0)
        {
            return candidateByte;
        }

        int currentPriority = CategoryPreviewPriority(current);
        int candidatePriority = CategoryPreviewPriority(candidateByte);
        return candidatePriority > currentPriority ? candidateByte : current;
    }

    /// <summary>
    /// Trees outrank Rocks, then Debris, then Grass. Any other code ranks 0.
    /// </summary>
    private static int CategoryPreviewPriority(byte cat)
    {
        return (PropCategory)cat switch
        {
            PropCategory.Trees => 4,
            PropCategory.Rocks => 3,
            PropCategory.Debris => 2,
            PropCategory.Grass => 1,
            _ => 0,
        };
    }

    /// <summary>
    /// Gives per-biome scale factors for the four categories. Unknown biomes get 1 for all.
    /// </summary>
    private static void GetBiomeCategoryMultipliers(BiomeId biome, out float trees, out float grass, out float rocks, out float debris)
    {
        switch (biome)
        {
            case BiomeId.Grassland:
                trees = 0.25f;
                grass = 1.2f;
                rocks = 0.45f;
                debris = 0.55f;
                break;
            case BiomeId.Forest:
                trees = 1.65f;
                grass = 1.35f;
                rocks = 0.50f;
                debris = 1.25f;
                break;
            case BiomeId.Taiga:
                trees = 2.35f;
                grass = 1.00f;
                rocks = 0.70f;
                debris = 1.15f;
                break;
            case BiomeId.Jungle:
                trees = 1.65f;
                grass = 1.55f;
                rocks = 0.60f;
                debris = 1.10f;
                break;
            case BiomeId.Swamp:
                trees = 0.72f;
                grass = 0.75f;
                rocks = 0.50f;
                debris = 0.72f;
                break;
            case BiomeId.Desert:
                trees = 0.45f;
                grass = 0.45f;
                rocks = 1.05f;
                debris = 0.90f;
                break;
            case BiomeId.Snow:
                trees = 0.75f;
                grass = 0.35f;
                rocks = 1.10f;
                debris = 0.65f;
                break;
            case BiomeId.RockyHighlands:
                trees = 0.40f;
                grass = 0.35f;
                rocks = 1.75f;
                debris = 1.00f;
                break;
            case BiomeId.Volcanic:
                trees = 0.35f;
                grass = 0.45f;
                rocks = 1.65f;
                debris = 1.15f;
                break;
            case BiomeId.AncientRuins:
                trees = 0.70f;
                // The 0.85 constant serves here as the value for AncientRuins grass and rocks.
                grass = WideRockFootprintThreshold;
                rocks = WideRockFootprintThreshold;
                debris = 1.85f;
                break;
            case BiomeId.Aberration:
                trees = 0.9f;
                grass = 1.3f;
                rocks = 1.35f;
                debris = 1.25f;
                break;
            default:
                trees = 1f;
                grass = 1f;
                rocks = 1f;
                debris = 1f;
                break;
        }
    }
}
