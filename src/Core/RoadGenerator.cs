/*
 * Turns a normalised height field into a road network on the same grid: it fills base step
 * heights, and when roads are enabled it plans automatic roads and merges a hand-painted road
 * mask. Automatic roads come from A* segments run between anchor points picked on borders, near
 * the centre or in valley regions, over a per-cell cost grid. Segments may cross narrow water
 * through precomputed bridge edges, and the resulting centerline is widened into a road mask. Road
 * heights are rebuilt from a thinned, smoothed one-cell spine, and the ground beside the road is
 * blended toward them. Flat arrays index cells as z * w + x, and one MinHeap type serves both A*
 * and the distance spreads.
 */
using System;
using System.Collections.Generic;

namespace TSTerrainGenerator.Core;

/// <summary>
/// Builds road networks on the 2×2 terrain grid using A*-planned, low-angle-biased road cells
/// and smoothly blended shoulders.
/// </summary>
public static class RoadGenerator
{
    /// <summary>
    /// Orthogonal offsets in the order +z, +x, -z, -x; OrthoDx and OrthoDz must stay paired index
    /// by index.
    /// </summary>
    private static readonly int[] OrthoDx = { 0, 1, 0, -1 };
    private static readonly int[] OrthoDz = { 1, 0, -1, 0 };
    /// <summary>
    /// The first four entries are the orthogonal moves and the last four the diagonals, so every
    /// "dir &lt; 4" test in this class means an orthogonal step.
    /// </summary>
    private static readonly int[] Dir8Dx = { 0, 1, 0, -1, 1, 1, -1, -1 };
    private static readonly int[] Dir8Dz = { 1, 0, -1, 0, 1, -1, -1, 1 };
    /// <summary>
    /// Move length per Dir8 entry, with √2 for the diagonal moves; it turns height differences into
    /// gradients and forms the edge weights of the distance spreads.
    /// </summary>
    private static readonly float[] Dir8StepLen = { 1f, 1f, 1f, 1f, 1.4142135f, 1.4142135f, 1.4142135f, 1.4142135f };
    /// <summary>
    /// Walks the eight neighbours in circular order starting at +z. Even indices are orthogonal and
    /// neighbouring indices touch, which IsSimpleSpinePoint84 relies on.
    /// </summary>
    private static readonly int[] Ring8Dx = { 0, 1, 1, 1, 0, -1, -1, -1 };
    private static readonly int[] Ring8Dz = { 1, 1, 0, -1, -1, -1, 0, 1 };

    /// <summary>
    /// Always returns a result whose FinalStepFloat is filled. precomputedStepFloat is used only
    /// when its size matches; otherwise each cell gets height × MaxElevationSteps, so 0.5 with 20
    /// steps gives 10. Roads are added only when EnableRoads is set and there is either an
    /// automatic layout or a manual road edit. Road cells and their shoulders are then reshaped in
    /// place.
    /// </summary>
    public static RoadNetworkResult Generate(TerrainGenSettings settings, float[,] combinedNormalizedHeight, bool[,] waterMask, TerrainPaintOverlay overlay, float[,] precomputedStepFloat = null)
    {
        int w = combinedNormalizedHeight.GetLength(0);
        int d = combinedNormalizedHeight.GetLength(1);
        RoadNetworkResult result = new RoadNetworkResult(w, d);
        bool usePrecomputed = precomputedStepFloat != null
            && precomputedStepFloat.GetLength(0) == w
            && precomputedStepFloat.GetLength(1) == d;
        // Negative MaxElevationSteps is clamped to 0, which makes every base height 0.
        float maxSteps = Math.Max(0, settings.MaxElevationSteps);

        for (int z = 0; z < d; z++)
        {
            for (int x = 0; x < w; x++)
            {
                result.FinalStepFloat[x, z] = usePrecomputed ? precomputedStepFloat[x, z] : combinedNormalizedHeight[x, z] * maxSteps;
            }
        }

        // With roads disabled the caller gets only the base heights, and all road masks stay
        // false.
        if (!settings.EnableRoads)
        {
            return result;
        }

        bool autoLayout = settings.AutoRoadLayout != AutoRoadLayout.Disabled;
        bool hasManualEdits = overlay != null && overlay.HasRoadEdits;
        if (!autoLayout && !hasManualEdits)
        {
            return result;
        }

        // The water distance field is built once and shared by planning and shoulder blending.
        // When the map has no water, every cell sits at the 999 cap and anyWater is false.
        float[,] waterDist = ComputeDistanceToMask8(waterMask, w, d, 999f, out bool anyWater);
        // The centerline stays all false without an automatic layout, so IsAutoRoad stays empty
        // and only manual cells can become road.
        bool[,] centerline = new bool[w, d];
        if (autoLayout)
        {
            BuildAutoRoadCenterlines(settings, combinedNormalizedHeight, result.FinalStepFloat, waterMask, waterDist, anyWater, centerline, w, d);
            ExpandCenterlineToWidth(centerline, result.IsAutoRoad, w, d, settings.RoadWidthCells);
        }

        int roadCount = 0;
        // The manual mask is read only when it exists and matches the grid size; otherwise every
        // cell is treated as having no manual value.
        bool useManualMask = overlay != null
            && overlay.ManualRoadMask != null
            && overlay.Width2x2 == w
            && overlay.Depth2x2 == d;
        for (int z = 0; z < d; z++)
        {
            for (int x = 0; x < w; x++)
            {
                byte manual = useManualMask ? overlay.ManualRoadMask[x, z] : (byte)0;
                bool isRoad;
                bool isManual = false;
                // A manual value of 2 erases a cell even where an automatic road runs, and 1
                // forces road and marks it manual. Any other value defers to the automatic mask.
                if (manual == 2)
                {
                    isRoad = false;
                }
                else if (manual == 1)
                {
                    isRoad = true;
                    isManual = true;
                }
                else
                {
                    isRoad = result.IsAutoRoad[x, z];
                }

                result.IsRoad[x, z] = isRoad;
                result.IsManualRoad[x, z] = isManual;
                if (isRoad)
                {
                    roadCount++;
                }
            }
        }

        result.RoadCellCount = roadCount;
        result.HasAnyRoads = roadCount > 0;
        // With no road cells left, the heights are returned unchanged and no shoulder work runs.
        if (!result.HasAnyRoads)
        {
            return result;
        }

        // This runs only when there is at least one road cell, and it overwrites FinalStepFloat on
        // road and shoulder cells.
        ApplyRoadElevationAndShoulders(settings, result, waterMask, waterDist, anyWater, w, d);
        return result;
    }

    /// <summary>
    /// Builds a per-cell travel cost from meander noise, relative height, local gradient, nearness
    /// to water and border position. It then finds the bridge edges and routes A* segments between
    /// anchors chosen by the layout, writing each path into centerline. Every segment reuses the
    /// same scratch arrays and heap. Because later segments get cheaper travel on cells already
    /// marked, arms tend to merge.
    /// </summary>
    private static void BuildAutoRoadCenterlines(TerrainGenSettings settings, float[,] normHeight, float[,] stepField, bool[,] waterMask, float[,] waterDist, bool anyWaterOnMap, bool[,] centerline, int w, int d)
    {
        // The noise seed is settings.Seed XOR a constant, so the meander pattern follows the map
        // seed.
        PerlinNoise2D meanderNoise = new PerlinNoise2D(settings.Seed ^ 1245483447);
        // The noise scale is about a quarter of the shorter side but never below 8 cells; a 100 ×
        // 60 map gives 14.4.
        float meanderScale = Math.Max(8f, Math.Min(w, d) * 0.24f);
        // The winding layout raises meander strength to at least 0.45. A setting of 0.2 becomes
        // max(0.45, 0.29) = 0.45, while 0.5 becomes 0.725.
        float meanderStrength = settings.AutoRoadLayout == AutoRoadLayout.WindingValleyPath
            ? Math.Max(0.45f, settings.RoadMeanderStrength * 1.45f)
            : settings.RoadMeanderStrength;
        // Four passes of a 3 × 3 weighted blur give a broad height trend, used for relative height
        // and for the climb penalty in A*.
        float[,] macroStep = ComputeMacroSmoothedField(stepField, w, d, 4);

        float macroMin = float.MaxValue;
        float macroMax = float.MinValue;
        for (int z = 0; z < d; z++)
        {
            for (int x = 0; x < w; x++)
            {
                float value = macroStep[x, z];
                if (value < macroMin)
                {
                    macroMin = value;
                }
                if (value > macroMax)
                {
                    macroMax = value;
                }
            }
        }

        // The range is floored at 1 so a nearly flat map doesn't divide by a tiny number and blow
        // relative height up to full scale.
        float macroRange = Math.Max(1f, macroMax - macroMin);
        int cellCount = w * d;
        // The width is clamped to 1..3 here as well as in ExpandCenterlineToWidth, so planning and
        // widening use the same width.
        int roadWidth = Math.Clamp(settings.RoadWidthCells, 1, 3);
        float widthMargin = roadWidth == 1 ? 0.15f : 1.45f;
        float clearanceCap = 5f + widthMargin;
        // Clearance example: width 1 gives cap 5.15, and a 40 × 40 map gives min(5.15, max(2.5,
        // 11.2)) = 5.15, while a 10 × 10 map gives 2.8. Without water the clearance is 0, so every
        // waterDist check passes.
        float minWaterClearance = anyWaterOnMap
            ? Math.Min(clearanceCap, Math.Max(2.5f, Math.Min(w, d) * 0.28f))
            : 0f;
        float[,] localMaxGrad = new float[w, d];
        float[] cellCost = new float[cellCount];
        float slopeAvoidance = PerlinNoise2D.Clamp01(settings.RoadSlopeAvoidance);
        // Slope avoidance 0..1 maps to 0.22..1.0, so height and slope terms never fully vanish.
        float effAvoid = 0.22f + slopeAvoidance * 0.78f;

        for (int z = 0; z < d; z++)
        {
            bool edgeRow = z == 0 || z == d - 1;
            for (int x = 0; x < w; x++)
            {
                int idx = z * w + x;
                float here = stepField[x, z];
                float maxGrad = 0f;
                // Steepest drop to any in-bounds neighbour, with diagonal differences divided by
                // √2. It is stored for the bridge and anchor scoring as well as used here.
                for (int dir = 0; dir < 8; dir++)
                {
                    int nx = x + Dir8Dx[dir];
                    int nz = z + Dir8Dz[dir];
                    if ((uint)nx < (uint)w && (uint)nz < (uint)d)
                    {
                        float grad = Math.Abs(stepField[nx, nz] - here) / Dir8StepLen[dir];
                        if (grad > maxGrad)
                        {
                            maxGrad = grad;
                        }
                    }
                }

                localMaxGrad[x, z] = maxGrad;

                float meander = meanderNoise.SampleFbm01(x, z, meanderScale, 2, 0.5f, 2f);
                // The cost starts at 1, and meander noise adds up to 2.6 × strength, so the
                // cheapest route wanders instead of running straight.
                float cost = 1f + meander * meanderStrength * 2.6f;
                float relHeight = PerlinNoise2D.Clamp01((macroStep[x, z] - macroMin) / macroRange);
                // Relative height 0.5 adds effAvoid × (1.5 + 2.125) = 3.625 × effAvoid, so high
                // ground costs more and more.
                cost += effAvoid * (relHeight * 3f + relHeight * relHeight * 8.5f);
                // Above 76% of the height range a steep extra term starts, reaching 58 × effAvoid
                // at the very top.
                if (relHeight > 0.76f)
                {
                    float peak = (relHeight - 0.76f) / 0.24f;
                    cost += effAvoid * peak * peak * 58f;
                }

                // Gradients above 0.95 steps per cell add cost, and from 2.1 up a further (grad −
                // 2)² × 65 term applies. For grad 2.5 the extras are 85.87 and 16.25, each times
                // effAvoid.
                if (maxGrad > 0.95f)
                {
                    float excess = maxGrad - 0.95f;
                    cost += effAvoid * (excess * 12f + excess * excess * 28f);
                    if (maxGrad >= 2.1f)
                    {
                        float steep = maxGrad - 2f;
                        cost += effAvoid * steep * steep * 65f;
                    }
                }

                float distToWater = waterDist[x, z];
                // Only cells in the 2.5-wide band just outside the clearance pay this. The extra
                // falls from 3.2 at the clearance edge to 0 at its outer edge; cells inside the
                // clearance are kept out by A* instead.
                if (distToWater >= minWaterClearance && distToWater < minWaterClearance + 2.5f)
                {
                    float nearWater = 1f - (distToWater - minWaterClearance) / 2.5f;
                    cost += nearWater * nearWater * 3.2f;
                }

                // Every border cell costs 0.65 more, which keeps routes from running along the map
                // edge.
                if (edgeRow || x == 0 || x == w - 1)
                {
                    cost += 0.65f;
                }

                cellCost[idx] = cost;
            }
        }

        // It stays null when the map has no water or bridges are off, and A* then never looks for
        // bridge edges.
        Dictionary<int, List<BridgePortalEdge>> bridgePortals = null;
        if (anyWaterOnMap && settings.RoadAllowBridgesOverWater)
        {
            bridgePortals = BuildOrthogonalBridgePortals(waterMask, waterDist, stepField, localMaxGrad, minWaterClearance, roadWidth, effAvoid, w, d);
        }

        // These arrays are sized to the grid and shared by every Route call. The stamp counter
        // marks which entries belong to the current search, so they are never cleared between
        // segments.
        float[] gScore = new float[cellCount];
        int[] cameFrom = new int[cellCount];
        bool[] viaPortal = new bool[cellCount];
        int[] visitStamp = new int[cellCount];
        int[] closedStamp = new int[cellCount];
        MinHeap heap = new MinHeap(Math.Min(4096, cellCount));
        int stamp = 0;

        // A side counts as water when at least 72% of its cells are water or inside the clearance.
        // The layouts use these flags to re-orient routes or choose coastal landings.
        bool westWater = IsBorderMostlyWater(BorderSide.West, waterMask, waterDist, minWaterClearance, w, d);
        bool eastWater = IsBorderMostlyWater(BorderSide.East, waterMask, waterDist, minWaterClearance, w, d);
        bool southWater = IsBorderMostlyWater(BorderSide.South, waterMask, waterDist, minWaterClearance, w, d);
        bool northWater = IsBorderMostlyWater(BorderSide.North, waterMask, waterDist, minWaterClearance, w, d);

        // Every layout draws through this wrapper, so all segments share the cost grid, portals
        // and scratch state and add to one centerline.
        void Route(GridPoint from, GridPoint to)
        {
            RunAStarSegment(from, to, stepField, macroStep, cellCost, waterDist, minWaterClearance, bridgePortals, effAvoid, w, d,
                gScore, cameFrom, viaPortal, visitStamp, closedStamp, heap, ref stamp, centerline);
        }

        GridPoint BorderPoint(BorderSide side, int salt)
        {
            return PickBestBorderPoint(side, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, salt);
        }

        switch (settings.AutoRoadLayout)
        {
            case AutoRoadLayout.SingleThroughRoad:
            {
                // The route runs along the longer axis, and ties go to east–west on an even seed.
                // It switches axis when its own ends are water and the other pair of sides is dry.
                bool eastWest = w > d || (w == d && (settings.Seed & 1) == 0);
                if (eastWest && (westWater | eastWater) && !southWater && !northWater)
                {
                    eastWest = false;
                }
                else if (!eastWest && (southWater | northWater) && !westWater && !eastWater)
                {
                    eastWest = true;
                }

                if (eastWest)
                {
                    // The salts only vary the hash jitter in the border scoring, so the two ends
                    // don't share the same tie-breaking noise.
                    GridPoint west = BorderPoint(BorderSide.West, 11);
                    GridPoint east = BorderPoint(BorderSide.East, 29);
                    Route(west, east);
                    return;
                }

                GridPoint south = BorderPoint(BorderSide.South, 13);
                GridPoint north = BorderPoint(BorderSide.North, 31);
                Route(south, north);
                return;
            }
            case AutoRoadLayout.Crossroads:
            {
                // The hub lies in the central 24–76% box. Each arm ends on a border point, or on
                // the first dry inland cell when that side is water.
                GridPoint hub = PickCentralHub(normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, w, d);
                BorderSide[] sides = { BorderSide.West, BorderSide.East, BorderSide.South, BorderSide.North };
                bool[] sideIsWater = { westWater, eastWater, southWater, northWater };
                // Each side gets its own salt, so the jitter that breaks near-ties differs per
                // arm.
                int[] salts = { 17, 37, 53, 71 };
                for (int i = 0; i < 4; i++)
                {
                    GridPoint end = sideIsWater[i]
                        ? PickDryCoastalLanding(sides[i], hub, normHeight, localMaxGrad, waterDist, minWaterClearance, settings, w, d)
                        : BorderPoint(sides[i], salts[i]);
                    Route(hub, end);
                }
                return;
            }
            case AutoRoadLayout.ForkThreeWay:
            {
                GridPoint hub = PickCentralHub(normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, w, d);
                // Sides are listed W, N, E, S. The first water side in that order is the one left
                // out, or, with no water side, seed mod 4 normalised to 0..3. Seed −5 gives (−1 +
                // 4) % 4 = 3, so South is skipped.
                BorderSide[] sides = { BorderSide.West, BorderSide.North, BorderSide.East, BorderSide.South };
                bool[] sideIsWater = { westWater, northWater, eastWater, southWater };
                int skipped = -1;
                for (int i = 0; i < 4; i++)
                {
                    if (sideIsWater[i])
                    {
                        skipped = i;
                        break;
                    }
                }
                if (skipped < 0)
                {
                    skipped = (settings.Seed % 4 + 4) % 4;
                }

                for (int i = 0; i < 4; i++)
                {
                    if (i == skipped)
                    {
                        continue;
                    }

                    GridPoint end = sideIsWater[i]
                        ? PickDryCoastalLanding(sides[i], hub, normHeight, localMaxGrad, waterDist, minWaterClearance, settings, w, d)
                        : BorderPoint(sides[i], 19 + i * 23);
                    // Arms run from the border to the hub. Cells already on the centerline cost
                    // less, so later arms tend to join earlier ones near the hub.
                    Route(end, hub);
                }
                return;
            }
            case AutoRoadLayout.WindingValleyPath:
            {
                // Seed parity chooses which corner stretches and bend boxes are used. The route
                // runs south to north instead of west to east when the west or east side is water
                // and neither south nor north is.
                bool flipped = (settings.Seed & 1) != 0;
                BorderSide startSide = BorderSide.West;
                BorderSide endSide = BorderSide.East;
                if ((westWater | eastWater) && !southWater && !northWater)
                {
                    startSide = BorderSide.South;
                    endSide = BorderSide.North;
                }

                GridPoint start, end, firstBend, secondBend;
                if (!flipped)
                {
                    // The ends sit on opposite sides in offset stretches, and the bends sit in
                    // staggered boxes, so the three legs zigzag across the map.
                    start = PickCornerBorderPoint(startSide, 0.12f, 0.44f, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, 41);
                    end = PickCornerBorderPoint(endSide, 0.56f, 0.88f, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, 67);
                    firstBend = PickRegionValleyPoint(0.24f, 0.46f, 0.52f, 0.84f, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, w, d);
                    secondBend = PickRegionValleyPoint(0.54f, 0.76f, 0.16f, 0.48f, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, w, d);
                }
                else
                {
                    start = PickCornerBorderPoint(startSide, 0.56f, 0.88f, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, 43);
                    end = PickCornerBorderPoint(endSide, 0.12f, 0.44f, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, 73);
                    firstBend = PickRegionValleyPoint(0.24f, 0.46f, 0.16f, 0.48f, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, w, d);
                    secondBend = PickRegionValleyPoint(0.54f, 0.76f, 0.52f, 0.84f, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, w, d);
                }

                // Each leg starts where the last one ended, and later legs see the earlier
                // centerline discount.
                Route(start, firstBend);
                Route(firstBend, secondBend);
                Route(secondBend, end);
                return;
            }
            default:
                return;
        }
    }

    /// <summary>
    /// Scans every row and column for water runs of at most six cells. A run is used only if water
    /// also continues on both sides of its midpoint across the travel direction. Landing cells
    /// landingOffset beyond each end must meet the clearance, and the approach strips across the
    /// road band must be dry. Each accepted crossing becomes a pair of directed edges keyed by the
    /// flat index of the landing they leave from.
    /// </summary>
    private static Dictionary<int, List<BridgePortalEdge>> BuildOrthogonalBridgePortals(bool[,] waterMask, float[,] waterDist, float[,] stepField, float[,] localMaxGrad, float minWaterClearance, int roadWidthCells, float effAvoid, int w, int d)
    {
        Dictionary<int, List<BridgePortalEdge>> portals = new Dictionary<int, List<BridgePortalEdge>>(64);

        // Creates the edge list for a landing the first time it is used; one landing can carry
        // several crossings.
        void AddEdge(int fromIdx, int toIdx, float cost)
        {
            if (!portals.TryGetValue(fromIdx, out List<BridgePortalEdge> edges))
            {
                edges = new List<BridgePortalEdge>(2);
                portals[fromIdx] = edges;
            }
            edges.Add(new BridgePortalEdge { TargetIdx = toIdx, Cost = cost });
        }

        void AddPortal(int ax, int az, int bx, int bz, int waterSpan)
        {
            int fromIdx = az * w + ax;
            int toIdx = bz * w + bx;
            float length = Math.Abs(bx - ax) + Math.Abs(bz - az);
            float stepDelta = Math.Abs(stepField[bx, bz] - stepField[ax, az]);
            float avgGrad = 0.5f * (localMaxGrad[ax, az] + localMaxGrad[bx, bz]);
            // For a 3-cell span with landingOffset 3, the length is 8 and the base cost is 8 ×
            // 1.85 + 3 × 14.5 = 58.3, plus slope terms. A bridge therefore costs more than walking
            // the same cells on flat dry ground.
            float cost = length * 1.85f + waterSpan * 14.5f + effAvoid * (stepDelta * 4.5f + avgGrad * 5f);
            AddEdge(fromIdx, toIdx, cost);
            AddEdge(toIdx, fromIdx, cost);
        }

        // Landings lie at least 3 cells past the water, and further when the clearance is larger;
        // a clearance of 5.15 gives 6.
        int landingOffset = Math.Max(3, (int)Math.Ceiling(minWaterClearance));
        // The checked rows match the widening: width 1 checks offset 0, width 2 checks 0..1, and
        // width 3 checks −1..1, as ExpandCenterlineToWidth grows width 2 toward +x/+z and width 3
        // both ways.
        int bandLow = roadWidthCells == 3 ? -1 : 0;
        int bandHigh = roadWidthCells >= 2 ? 1 : 0;

        // Spans crossing water along X.
        for (int z = Math.Max(2, -bandLow + 1); z < d - Math.Max(2, bandHigh + 1); z++)
        {
            // The outer loop bounds keep z − 1, z + 1 and every band row on the map. Scanning x
            // from 1 to w − 2 keeps spanStart − 1 and spanEnd + 1 in bounds.
            int x = 1;
            while (x < w - 1)
            {
                if (!waterMask[x, z])
                {
                    x++;
                    continue;
                }

                int spanStart = x;
                // After this loop x rests on the first dry cell past the run, or on w − 1, so the
                // scan resumes after the run whether or not it is accepted.
                while (x < w - 1 && waterMask[x, z])
                {
                    x++;
                }
                int spanEnd = x - 1;
                int span = spanEnd - spanStart + 1;
                // Runs longer than six cells are never bridged.
                if (span > 6)
                {
                    continue;
                }

                // The run must have water directly above or below its midpoint, on either diagonal
                // side, in both neighbouring rows. This means the water body continues on both
                // sides of the crossing rather than ending at it.
                int mid = (spanStart + spanEnd) >> 1;
                bool waterBefore = waterMask[mid, z - 1]
                    || (mid > 0 && waterMask[mid - 1, z - 1])
                    || (mid + 1 < w && waterMask[mid + 1, z - 1]);
                bool waterAfter = waterMask[mid, z + 1]
                    || (mid > 0 && waterMask[mid - 1, z + 1])
                    || (mid + 1 < w && waterMask[mid + 1, z + 1]);
                if (!waterBefore || !waterAfter)
                {
                    continue;
                }

                // Landings off the map or inside the clearance drop the crossing, with 0.05 of
                // slack for the chamfer distance values.
                int landA = spanStart - landingOffset;
                int landB = spanEnd + landingOffset;
                if (landA < 0 || landB >= w
                    || waterDist[landA, z] + 0.05f < minWaterClearance
                    || waterDist[landB, z] + 0.05f < minWaterClearance)
                {
                    continue;
                }

                // Every band row from landA to two cells short of the water must be dry. The cell
                // right next to the water on the centre row must also be dry, on both banks.
                bool approachesDry = true;
                for (int offset = bandLow; offset <= bandHigh && approachesDry; offset++)
                {
                    int row = z + offset;
                    for (int ax = landA; ax <= spanStart - 2; ax++)
                    {
                        if (waterMask[ax, row])
                        {
                            approachesDry = false;
                            break;
                        }
                    }
                    if (waterMask[spanStart - 1, z])
                    {
                        approachesDry = false;
                    }
                    for (int ax = spanEnd + 2; ax <= landB && approachesDry; ax++)
                    {
                        if (waterMask[ax, row])
                        {
                            approachesDry = false;
                            break;
                        }
                    }
                    if (waterMask[spanEnd + 1, z])
                    {
                        approachesDry = false;
                    }
                }

                if (approachesDry)
                {
                    // The span length is passed in so that wider water costs more to cross.
                    AddPortal(landA, z, landB, z, span);
                }
            }
        }

        // Spans crossing water along Z.
        for (int x = Math.Max(2, -bandLow + 1); x < w - Math.Max(2, bandHigh + 1); x++)
        {
            // Same test with the axes swapped: runs go along z within one column, and the band
            // offsets move across columns.
            int z = 1;
            while (z < d - 1)
            {
                if (!waterMask[x, z])
                {
                    z++;
                    continue;
                }

                int spanStart = z;
                while (z < d - 1 && waterMask[x, z])
                {
                    z++;
                }
                int spanEnd = z - 1;
                int span = spanEnd - spanStart + 1;
                if (span > 6)
                {
                    continue;
                }

                int mid = (spanStart + spanEnd) >> 1;
                bool waterBefore = waterMask[x - 1, mid]
                    || (mid > 0 && waterMask[x - 1, mid - 1])
                    || (mid + 1 < d && waterMask[x - 1, mid + 1]);
                bool waterAfter = waterMask[x + 1, mid]
                    || (mid > 0 && waterMask[x + 1, mid - 1])
                    || (mid + 1 < d && waterMask[x + 1, mid + 1]);
                if (!waterBefore || !waterAfter)
                {
                    continue;
                }

                int landA = spanStart - landingOffset;
                int landB = spanEnd + landingOffset;
                if (landA < 0 || landB >= d
                    || waterDist[x, landA] + 0.05f < minWaterClearance
                    || waterDist[x, landB] + 0.05f < minWaterClearance)
                {
                    continue;
                }

                bool approachesDry = true;
                for (int offset = bandLow; offset <= bandHigh && approachesDry; offset++)
                {
                    int column = x + offset;
                    for (int az = landA; az <= spanStart - 2; az++)
                    {
                        if (waterMask[column, az])
                        {
                            approachesDry = false;
                            break;
                        }
                    }
                    if (waterMask[x, spanStart - 1])
                    {
                        approachesDry = false;
                    }
                    for (int az = spanEnd + 2; az <= landB && approachesDry; az++)
                    {
                        if (waterMask[column, az])
                        {
                            approachesDry = false;
                            break;
                        }
                    }
                    if (waterMask[x, spanEnd + 1])
                    {
                        approachesDry = false;
                    }
                }

                if (approachesDry)
                {
                    AddPortal(x, landA, x, landB, span);
                }
            }
        }

        return portals;
    }

    /// <summary>
    /// Counts border cells that are water or closer than the clearance. Example: 36 of 50 cells
    /// gives 0.72, which counts as water. A zero-length side returns false.
    /// </summary>
    private static bool IsBorderMostlyWater(BorderSide side, bool[,] waterMask, float[,] waterDist, float minWaterClearance, int w, int d)
    {
        int length = side == BorderSide.West || side == BorderSide.East ? d : w;
        int wetCount = 0;
        for (int i = 0; i < length; i++)
        {
            int x = side switch
            {
                BorderSide.East => w - 1,
                BorderSide.West => 0,
                _ => i
            };
            int z = side switch
            {
                BorderSide.North => d - 1,
                BorderSide.South => 0,
                _ => i
            };
            if (waterMask[x, z] || waterDist[x, z] < minWaterClearance)
            {
                wetCount++;
            }
        }

        return length > 0 && (float)wetCount / length >= 0.72f;
    }

    /// <summary>
    /// Samples positions across the middle 20–80% of the sea side, about 28 samples for long sides.
    /// For each, it walks inward to the first cell that meets the clearance. Candidates are scored
    /// by height, gradient, distance from the hub along the side and hash jitter, and the lowest
    /// score wins. If no sample finds a dry cell, the hub itself is returned.
    /// </summary>
    private static GridPoint PickDryCoastalLanding(BorderSide seaSide, GridPoint hub, float[,] normHeight, float[,] localMaxGrad, float[,] waterDist, float minWaterClearance, TerrainGenSettings settings, int w, int d)
    {
        bool alongZ = seaSide == BorderSide.West || seaSide == BorderSide.East;
        int length = alongZ ? d : w;
        int from = Math.Clamp((int)(length * 0.2f), 1, length - 2);
        int to = Math.Clamp((int)(length * 0.8f), from, length - 2);
        GridPoint best = hub;
        float bestScore = float.MaxValue;

        // The stride is length / 28 and at least 1; a side of 100 cells samples every 3 cells from
        // 20 to 80.
        for (int along = from; along <= to; along += Math.Max(1, length / 28))
        {
            int depth = alongZ ? w : d;
            int foundX = -1;
            int foundZ = -1;
            // The inward walk goes at most depth − 2 cells, so a fully wet line is skipped rather
            // than landing on the far border.
            for (int inward = 0; inward < depth - 2; inward++)
            {
                int x = seaSide switch
                {
                    BorderSide.East => w - 1 - inward,
                    BorderSide.West => inward,
                    _ => along
                };
                int z = seaSide switch
                {
                    BorderSide.North => d - 1 - inward,
                    BorderSide.South => inward,
                    _ => along
                };
                if (waterDist[x, z] >= minWaterClearance)
                {
                    foundX = x;
                    foundZ = z;
                    break;
                }
            }

            if (foundX < 0)
            {
                continue;
            }

            // The offset from the hub is measured only along the side and normalised by that
            // side's grid dimension, so landings opposite the hub are favoured.
            float hubOffset = alongZ
                ? (float)Math.Abs(foundZ - hub.Z) / Math.Max(1, d)
                : (float)Math.Abs(foundX - hub.X) / Math.Max(1, w);
            float score = normHeight[foundX, foundZ] * 3f
                + localMaxGrad[foundX, foundZ] * 3.5f
                + hubOffset * 1.4f
                + PerlinNoise2D.Hash01(settings.Seed, foundX, foundZ, 787) * 0.35f;
            if (score < bestScore)
            {
                bestScore = score;
                best = new GridPoint(foundX, foundZ);
            }
        }

        return best;
    }

    /// <summary>
    /// A* over eight-neighbour moves plus bridge edges. Cells inside the water clearance are closed
    /// except for moves that climb out of it, and diagonals may not cut past such cells. Each step
    /// costs the cell cost plus slope and climb penalties times step length, and existing
    /// centerline cells are discounted. An unreachable goal falls back to the visited dry cell
    /// nearest it. The path is then relaxed with bridge ends held fixed and drawn into centerline
    /// as a 4-connected line.
    /// </summary>
    private static void RunAStarSegment(GridPoint start, GridPoint goal, float[,] stepField, float[,] macroStep, float[] cellCost, float[,] waterDist, float minWaterClearance, Dictionary<int, List<BridgePortalEdge>> bridgePortals, float effAvoid, int w, int d, float[] gScore, int[] cameFrom, bool[] viaPortal, int[] visitStamp, int[] closedStamp, MinHeap heap, ref int stamp, bool[,] centerline)
    {
        // A segment whose start and goal both lie in water draws nothing.
        if (waterDist[start.X, start.Z] <= 0.01f && waterDist[goal.X, goal.Z] <= 0.01f)
        {
            return;
        }

        // Raising the stamp makes every gScore, cameFrom and closed flag from the previous segment
        // count as unvisited without clearing the arrays.
        stamp++;
        heap.Clear();
        int startIdx = start.Z * w + start.X;
        int goalIdx = goal.Z * w + goal.X;
        // A one-cell segment marks its cell only when that cell meets the clearance.
        if (startIdx == goalIdx)
        {
            if (waterDist[start.X, start.Z] >= minWaterClearance)
            {
                centerline[start.X, start.Z] = true;
            }
            return;
        }

        visitStamp[startIdx] = stamp;
        gScore[startIdx] = 0f;
        cameFrom[startIdx] = -1;
        viaPortal[startIdx] = false;
        heap.Push(startIdx, Heuristic(start.X, start.Z, goal.X, goal.Z));

        float startMacro = macroStep[start.X, start.Z];
        float goalMacro = macroStep[goal.X, goal.Z];
        float totalDist = Math.Max(1f, Heuristic(start.X, start.Z, goal.X, goal.Z));
        bool reached = false;
        // Only cells meeting the clearance can become the fallback end, so a partial road never
        // ends in water.
        int closestIdx = startIdx;
        float closestDist = Heuristic(start.X, start.Z, goal.X, goal.Z);

        while (heap.Count > 0)
        {
            int current = heap.Pop(out _);
            // The heap may hold several entries for one cell; only the first pop of that cell in
            // this search expands it.
            if (closedStamp[current] == stamp)
            {
                continue;
            }

            closedStamp[current] = stamp;
            if (current == goalIdx)
            {
                reached = true;
                break;
            }

            int cx = current % w;
            int cz = current / w;
            float toGoal = Heuristic(cx, cz, goal.X, goal.Z);
            if (toGoal < closestDist && waterDist[cx, cz] >= minWaterClearance)
            {
                closestDist = toGoal;
                closestIdx = current;
            }

            float currentStep = stepField[cx, cz];
            float currentMacro = macroStep[cx, cz];
            float currentWater = waterDist[cx, cz];
            float currentG = gScore[current];

            for (int dir = 0; dir < 8; dir++)
            {
                int nx = cx + Dir8Dx[dir];
                int nz = cz + Dir8Dz[dir];
                if ((uint)nx >= (uint)w || (uint)nz >= (uint)d)
                {
                    continue;
                }

                int neighborIdx = nz * w + nx;
                if (closedStamp[neighborIdx] == stamp)
                {
                    continue;
                }

                float neighborWater = waterDist[nx, nz];
                // A cell inside the clearance may move to a neighbour more than 0.2 further from
                // water. With clearance 5 and the current cell at 1.0, a neighbour at 1.4 is
                // allowed and one at 1.1 is not, so a start inside the band can walk out.
                bool leavingWater = currentWater < minWaterClearance && neighborWater > currentWater + 0.2f;
                if (neighborWater < minWaterClearance && !leavingWater)
                {
                    continue;
                }

                // A diagonal step needs both corner cells it passes to meet the clearance, so
                // paths cannot slip between water cells at a corner.
                if (dir >= 4 && (waterDist[nx, cz] < minWaterClearance || waterDist[cx, nz] < minWaterClearance))
                {
                    continue;
                }

                float stepLen = Dir8StepLen[dir];
                float neighborMacro = macroStep[nx, nz];
                float localSlope = Math.Abs(stepField[nx, nz] - currentStep) / stepLen;
                float macroSlope = Math.Abs(neighborMacro - currentMacro) / stepLen;
                // Slope mixes 65% of the local step change with 35% of the broad trend, so small
                // bumps matter less than sustained climbs.
                float slope = localSlope * 0.65f + macroSlope * 0.35f;
                // Slope 1.5 gives 16.5 + 67.5 + 0.0225 × 65 ≈ 85.5 times effAvoid; the third term
                // starts only above 1.35.
                float slopePenalty = effAvoid * (slope * 11f + slope * slope * 30f
                    + (slope > 1.35f ? (slope - 1.35f) * (slope - 1.35f) * 65f : 0f));
                // Progress is how much closer the neighbour is to the goal than the start was,
                // from 0 to 1. The expected trend height is interpolated along it. With start 2,
                // goal 6 and progress 0.5, the expectation is 4, so a neighbour at 5 pays 1.85 ×
                // effAvoid.
                float progress = PerlinNoise2D.Clamp01(1f - Heuristic(nx, nz, goal.X, goal.Z) / totalDist);
                float expectedMacro = startMacro + (goalMacro - startMacro) * progress;
                float climbPenalty = effAvoid * Math.Max(0f, neighborMacro - expectedMacro) * 1.85f;
                // A diagonal step averages the target cell with the cheaper of its two corner
                // cells.
                float baseCost = dir < 4
                    ? cellCost[neighborIdx]
                    : 0.5f * (cellCost[neighborIdx] + Math.Min(cellCost[cz * w + nx], cellCost[nz * w + cx]));
                if (centerline[nx, nz])
                {
                    // Reusing a marked centerline cell costs 45% but never below 1. A cost of 4
                    // drops to 1.8, and 1.5 drops to 1.
                    baseCost = Math.Max(1f, baseCost * 0.45f);
                }

                float tentative = currentG + baseCost * stepLen + (slopePenalty + climbPenalty) * stepLen;
                if (visitStamp[neighborIdx] != stamp || tentative < gScore[neighborIdx])
                {
                    visitStamp[neighborIdx] = stamp;
                    gScore[neighborIdx] = tentative;
                    cameFrom[neighborIdx] = current;
                    viaPortal[neighborIdx] = false;
                    heap.Push(neighborIdx, tentative + Heuristic(nx, nz, goal.X, goal.Z));
                }
            }

            // Bridge edges jump straight from one landing to the other at their fixed cost, and
            // the arrival cell is marked as reached by a bridge.
            if (bridgePortals != null && bridgePortals.TryGetValue(current, out List<BridgePortalEdge> edges))
            {
                for (int e = 0; e < edges.Count; e++)
                {
                    BridgePortalEdge edge = edges[e];
                    int target = edge.TargetIdx;
                    if (closedStamp[target] == stamp)
                    {
                        continue;
                    }

                    float tentative = currentG + edge.Cost;
                    if (visitStamp[target] != stamp || tentative < gScore[target])
                    {
                        visitStamp[target] = stamp;
                        gScore[target] = tentative;
                        cameFrom[target] = current;
                        viaPortal[target] = true;
                        heap.Push(target, tentative + Heuristic(target % w, target / w, goal.X, goal.Z));
                    }
                }
            }
        }

        // Without reaching the goal the path ends at the fallback cell. If that is still the
        // start, nothing is drawn.
        int endIdx = reached ? goalIdx : closestIdx;
        if (endIdx == startIdx)
        {
            return;
        }

        List<GridPoint> path = new List<GridPoint>(w + d);
        List<bool> pathViaPortal = new List<bool>(w + d);
        // The guard bounds the walk back through cameFrom to the cell count plus a few.
        int guard = w * d + 4;
        for (int idx = endIdx; idx >= 0 && guard-- > 0; idx = cameFrom[idx])
        {
            path.Add(new GridPoint(idx % w, idx / w));
            pathViaPortal.Add(viaPortal[idx]);
            if (idx == startIdx)
            {
                break;
            }
        }

        path.Reverse();
        pathViaPortal.Reverse();

        // Bridge ends stay fixed while the rest of the path is relaxed.
        List<bool> pinned = new List<bool>(path.Count);
        // The cell reached by a bridge and the landing before it are both pinned, so relaxation
        // cannot pull either bank end off its landing.
        for (int i = 0; i < path.Count; i++)
        {
            pinned.Add(false);
        }
        for (int i = 0; i < path.Count; i++)
        {
            if (pathViaPortal[i])
            {
                pinned[i] = true;
                if (i > 0)
                {
                    pinned[i - 1] = true;
                }
            }
        }

        // Paths shorter than four points are not relaxed.
        if (path.Count >= 4)
        {
            int count = path.Count;
            float[] px = new float[count];
            float[] pz = new float[count];
            float[] nextX = new float[count];
            float[] nextZ = new float[count];
            for (int i = 0; i < count; i++)
            {
                px[i] = path[i].X;
                pz[i] = path[i].Z;
            }

            for (int iteration = 0; iteration < 6; iteration++)
            {
                nextX[0] = px[0];
                nextZ[0] = pz[0];
                nextX[count - 1] = px[count - 1];
                nextZ[count - 1] = pz[count - 1];
                for (int i = 1; i < count - 1; i++)
                {
                    if (pinned[i])
                    {
                        nextX[i] = px[i];
                        nextZ[i] = pz[i];
                        continue;
                    }

                    // Each free point moves halfway toward the midpoint of its neighbours. Points
                    // (0,0), (1,1), (2,0) move the middle one to (1, 0.5).
                    float candX = 0.5f * px[i] + 0.25f * (px[i - 1] + px[i + 1]);
                    float candZ = 0.5f * pz[i] + 0.25f * (pz[i - 1] + pz[i + 1]);
                    int candGridX = Math.Clamp((int)Math.Round(candX), 0, w - 1);
                    int candGridZ = Math.Clamp((int)Math.Round(candZ), 0, d - 1);
                    int curGridX = Math.Clamp((int)Math.Round(px[i]), 0, w - 1);
                    int curGridZ = Math.Clamp((int)Math.Round(pz[i]), 0, d - 1);
                    // A move is refused when the rounded candidate cell falls inside the water
                    // clearance or differs from the current cell by more than 2.2 steps. The point
                    // then stays put for this round.
                    bool intoWater = waterDist[candGridX, candGridZ] < minWaterClearance;
                    bool overCliff = Math.Abs(stepField[candGridX, candGridZ] - stepField[curGridX, curGridZ]) > 2.2f;
                    if (!intoWater && !overCliff)
                    {
                        nextX[i] = candX;
                        nextZ[i] = candZ;
                    }
                    else
                    {
                        nextX[i] = px[i];
                        nextZ[i] = pz[i];
                    }
                }

                // Every point in a round is computed from the previous round's positions, so the
                // result doesn't depend on loop order.
                Array.Copy(nextX, px, count);
                Array.Copy(nextZ, pz, count);
            }

            // Relaxed points are rounded back to cells, and repeats of the previous cell are
            // dropped.
            path.Clear();
            for (int i = 0; i < count; i++)
            {
                GridPoint point = new GridPoint(
                    Math.Clamp((int)Math.Round(px[i]), 0, w - 1),
                    Math.Clamp((int)Math.Round(pz[i]), 0, d - 1));
                if (path.Count == 0 || path[path.Count - 1].X != point.X || path[path.Count - 1].Z != point.Z)
                {
                    path.Add(point);
                }
            }
        }

        // Rasterise as a 4-connected line, preferring dry and cheaper cells at diagonal steps.
        for (int i = 0; i < path.Count; i++)
        {
            // The first point is marked on its own; each later point is reached from the one
            // before.
            if (i == 0)
            {
                centerline[path[0].X, path[0].Z] = true;
                continue;
            }

            int x = path[i - 1].X;
            int z = path[i - 1].Z;
            int targetX = path[i].X;
            int targetZ = path[i].Z;
            while (x != targetX || z != targetZ)
            {
                int dx = targetX - x;
                int dz = targetZ - z;
                // A diagonal move is split into two orthogonal steps so the centerline stays
                // 4-connected. A dry side wins over a wet one. Otherwise the axis with more
                // distance left moves first, and equal distances go to the cheaper cell, with x
                // winning a tie.
                if (dx != 0 && dz != 0)
                {
                    int stepX = x + Math.Sign(dx);
                    int stepZ = z + Math.Sign(dz);
                    bool xStepDry = waterDist[stepX, z] >= minWaterClearance;
                    bool zStepDry = waterDist[x, stepZ] >= minWaterClearance;
                    float xStepCost = cellCost[z * w + stepX] + (xStepDry ? 0f : 5000f);
                    float zStepCost = cellCost[stepZ * w + x] + (zStepDry ? 0f : 5000f);
                    if (xStepDry != zStepDry)
                    {
                        if (xStepDry)
                        {
                            x = stepX;
                        }
                        else
                        {
                            z = stepZ;
                        }
                    }
                    else if (Math.Abs(dx) > Math.Abs(dz) || (Math.Abs(dx) == Math.Abs(dz) && xStepCost <= zStepCost))
                    {
                        x = stepX;
                    }
                    else
                    {
                        z = stepZ;
                    }
                }
                else if (dx != 0)
                {
                    x += Math.Sign(dx);
                }
                else
                {
                    z += Math.Sign(dz);
                }

                // Every cell crossed is marked, including those between points more than one cell
                // apart after relaxation.
                centerline[x, z] = true;
            }
        }
    }

    /// <summary>
    /// Straight-line distance in cells, used as the A* estimate and as the progress measure.
    /// </summary>
    private static float Heuristic(int x, int z, int gx, int gz)
    {
        float dx = gx - x;
        float dz = gz - z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// A border anchor chosen anywhere in the middle 14–86% of the side.
    /// </summary>
    private static GridPoint PickBestBorderPoint(BorderSide side, float[,] normHeight, float[,] macroStep, float[,] localMaxGrad, float[,] waterDist, float minWaterClearance, TerrainGenSettings settings, int salt)
    {
        return PickCornerBorderPoint(side, 0.14f, 0.86f, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, salt);
    }

    /// <summary>
    /// Scores each border cell in the stretch together with the cell two steps inward: 55% and 45%
    /// of the anchor penalty plus up to 0.45 of hash jitter. A candidate counts as dry when both
    /// cells meet the clearance, and any dry candidate beats every wet one. If nothing dry is
    /// found, the lowest-scoring wet cell is returned.
    /// </summary>
    private static GridPoint PickCornerBorderPoint(BorderSide side, float minFrac, float maxFrac, float[,] normHeight, float[,] macroStep, float[,] localMaxGrad, float[,] waterDist, float minWaterClearance, TerrainGenSettings settings, int salt)
    {
        int w = normHeight.GetLength(0);
        int d = normHeight.GetLength(1);
        int length = side == BorderSide.West || side == BorderSide.East ? d : w;
        // The fractions are floored and ceiled and then clamped to the side, so the stretch always
        // holds at least one cell.
        int from = Math.Clamp((int)Math.Floor(length * minFrac), 0, length - 1);
        int to = Math.Clamp((int)Math.Ceiling(length * maxFrac), from, length - 1);
        float bestScore = float.MaxValue;
        GridPoint best = new GridPoint(0, 0);
        bool bestIsDry = false;

        // First pass scans the requested stretch; the second scans the whole side if nothing dry was found.
        for (int pass = 0; pass < 2 && !bestIsDry; pass++)
        {
            // The second pass runs only when the first found no dry cell, and it scans the whole
            // side.
            int low = pass == 0 ? from : 0;
            int high = pass == 0 ? to : length - 1;
            for (int i = low; i <= high; i++)
            {
                int x = side switch
                {
                    BorderSide.East => w - 1,
                    BorderSide.West => 0,
                    _ => i
                };
                int z = side switch
                {
                    BorderSide.North => d - 1,
                    BorderSide.South => 0,
                    _ => i
                };
                // The inner sample sits two cells in from the border, clamped to the map on very
                // narrow sides.
                int innerX = side switch
                {
                    BorderSide.East => Math.Max(0, w - 3),
                    BorderSide.West => Math.Min(w - 1, 2),
                    _ => x
                };
                int innerZ = side switch
                {
                    BorderSide.North => Math.Max(0, d - 3),
                    BorderSide.South => Math.Min(d - 1, 2),
                    _ => z
                };

                bool dry = waterDist[x, z] >= minWaterClearance && waterDist[innerX, innerZ] >= minWaterClearance;
                if (bestIsDry && !dry)
                {
                    continue;
                }

                float score = 0.55f * EvaluateAnchorPenalty(x, z, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings)
                    + 0.45f * EvaluateAnchorPenalty(innerX, innerZ, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings);
                score += PerlinNoise2D.Hash01(settings.Seed, x, z, salt) * 0.45f;
                // The first dry candidate replaces a wet best whatever its score. After that, wet
                // candidates are skipped and dry ones must score lower.
                if ((dry && !bestIsDry) || score < bestScore)
                {
                    bestIsDry = dry;
                    bestScore = score;
                    best = new GridPoint(x, z);
                }
            }
        }

        return best;
    }

    /// <summary>
    /// The hub is the best valley point in the central box from 24% to 76% of each axis.
    /// </summary>
    private static GridPoint PickCentralHub(float[,] normHeight, float[,] macroStep, float[,] localMaxGrad, float[,] waterDist, float minWaterClearance, TerrainGenSettings settings, int w, int d)
    {
        return PickRegionValleyPoint(0.24f, 0.76f, 0.24f, 0.76f, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, w, d);
    }

    /// <summary>
    /// Samples a box on a stride sized to give about 22 samples along its shorter side. Each sample
    /// is scored by the anchor penalty plus 0.7 × its distance from the box centre over the box
    /// diagonal, and the lowest score wins. For w = d = 100 and 24–76%, the box is 24..76 and the
    /// stride is 52 / 22 = 2.
    /// </summary>
    private static GridPoint PickRegionValleyPoint(float minXFrac, float maxXFrac, float minZFrac, float maxZFrac, float[,] normHeight, float[,] macroStep, float[,] localMaxGrad, float[,] waterDist, float minWaterClearance, TerrainGenSettings settings, int w, int d)
    {
        int minX = Math.Clamp((int)Math.Floor(w * minXFrac), 0, w - 1);
        int maxX = Math.Clamp((int)Math.Ceiling(w * maxXFrac), minX, w - 1);
        int minZ = Math.Clamp((int)Math.Floor(d * minZFrac), 0, d - 1);
        int maxZ = Math.Clamp((int)Math.Ceiling(d * maxZFrac), minZ, d - 1);
        float centerX = (minX + maxX) * 0.5f;
        float centerZ = (minZ + maxZ) * 0.5f;
        float diagonal = Math.Max(1f, (float)Math.Sqrt((maxX - minX) * (maxX - minX) + (maxZ - minZ) * (maxZ - minZ)));
        int stride = Math.Max(1, Math.Min(maxX - minX, maxZ - minZ) / 22);
        float bestScore = float.MaxValue;
        GridPoint best = new GridPoint((minX + maxX) / 2, (minZ + maxZ) / 2);

        for (int z = minZ; z <= maxZ; z += stride)
        {
            for (int x = minX; x <= maxX; x += stride)
            {
                float centerOffset = (float)Math.Sqrt((x - centerX) * (x - centerX) + (z - centerZ) * (z - centerZ)) / diagonal;
                float score = EvaluateAnchorPenalty(x, z, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings)
                    + centerOffset * 0.7f;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = new GridPoint(x, z);
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Any cell inside the clearance pays 5000 plus 1000 per cell of shortfall, so such anchors
    /// lose to every dry one. With clearance 3, distance 1 gives 7000 and distance 4 gives 2.5.
    /// Height, gradient and gradient above 1.2 add terms scaled by a slope-avoidance factor of
    /// 0.25..1.
    /// </summary>
    private static float EvaluateAnchorPenalty(int gx, int gz, float[,] normHeight, float[,] macroStep, float[,] localMaxGrad, float[,] waterDist, float minWaterClearance, TerrainGenSettings settings)
    {
        float distToWater = waterDist[gx, gz];
        float waterPenalty = distToWater < minWaterClearance
            ? 5000f + (minWaterClearance - distToWater) * 1000f
            : distToWater < minWaterClearance + 2f
                ? (minWaterClearance + 2f - distToWater) * 2.5f
                : 0f;
        float avoid = 0.25f + PerlinNoise2D.Clamp01(settings.RoadSlopeAvoidance) * 0.75f;
        float grad = localMaxGrad[gx, gz];
        float steepPenalty = grad > 1.2f ? (grad - 1.2f) * (grad - 1.2f) * 18f : 0f;
        return waterPenalty + normHeight[gx, gz] * (avoid * 4.5f) + grad * (avoid * 5f) + steepPenalty * avoid;
    }

    /// <summary>
    /// Width 1 copies the centerline. Width 2 adds the +x, +z and diagonal cells, forming a 2 × 2
    /// block, and width 3 adds the full 3 × 3 block. Blocks are clipped to the map. It only ever
    /// sets cells, so earlier marks in roadMask are kept.
    /// </summary>
    private static void ExpandCenterlineToWidth(bool[,] centerline, bool[,] roadMask, int w, int d, int widthCells)
    {
        int width = Math.Clamp(widthCells, 1, 3);
        for (int z = 0; z < d; z++)
        {
            for (int x = 0; x < w; x++)
            {
                if (!centerline[x, z])
                {
                    continue;
                }

                if (width == 1)
                {
                    roadMask[x, z] = true;
                }
                else if (width == 2)
                {
                    int maxX = Math.Min(w - 1, x + 1);
                    int maxZ = Math.Min(d - 1, z + 1);
                    for (int rz = z; rz <= maxZ; rz++)
                    {
                        for (int rx = x; rx <= maxX; rx++)
                        {
                            roadMask[rx, rz] = true;
                        }
                    }
                }
                else
                {
                    int minX = Math.Max(0, x - 1);
                    int maxX = Math.Min(w - 1, x + 1);
                    int minZ = Math.Max(0, z - 1);
                    int maxZ = Math.Min(d - 1, z + 1);
                    for (int rz = minZ; rz <= maxZ; rz++)
                    {
                        for (int rx = minX; rx <= maxX; rx++)
                        {
                            roadMask[rx, rz] = true;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Keeps a copy of the pre-road heights and finds each road cell's distance inward from the
    /// road edge. It thins the road to a one-cell spine and builds a graph from it. Each road cell
    /// is assigned to its nearest spine node. The node heights are averaged, raised over water,
    /// smoothed and grade-limited. Road cells take heights projected from the spine, and nearby
    /// ground is blended toward the nearest road height with cut and fill recorded.
    /// </summary>
    private static void ApplyRoadElevationAndShoulders(TerrainGenSettings settings, RoadNetworkResult net, bool[,] waterMask, float[,] waterDist, bool anyWater, int w, int d)
    {
        // Later steps compare against these pre-road heights, so changes already written into
        // FinalStepFloat don't feed back into the blending.
        float[,] original = (float[,])net.FinalStepFloat.Clone();
        List<GridPoint> roadCells = new List<GridPoint>(net.RoadCellCount);
        float[,] inwardDist = new float[w, d];
        // The heap is sized from the road cell count and is reused by both distance spreads below.
        MinHeap heap = new MinHeap(Math.Min(4096, Math.Max(64, net.RoadCellCount * 4)));
        bool anyNonRoad = false;

        for (int z = 0; z < d; z++)
        {
            for (int x = 0; x < w; x++)
            {
                if (net.IsRoad[x, z])
                {
                    roadCells.Add(new GridPoint(x, z));
                    // Road cells start at 999 and non-road cells at 0, so the chamfer sweep gives
                    // each road cell its distance to the nearest non-road cell.
                    inwardDist[x, z] = 999f;
                }
                else
                {
                    anyNonRoad = true;
                    inwardDist[x, z] = 0f;
                }
            }
        }

        if (roadCells.Count == 0)
        {
            return;
        }

        // When the whole map is road there is nothing to measure from, so every cell gets the same
        // depth of 1.
        if (anyNonRoad)
        {
            RunChamferSweep8(inwardDist, w, d, 999f);
        }
        else
        {
            for (int i = 0; i < roadCells.Count; i++)
            {
                inwardDist[roadCells[i].X, roadCells[i].Z] = 1f;
            }
        }

        // Thin the road area down to a one-cell spine, peeling from the edges inward.
        bool[,] spine = new bool[w, d];
        // Thinning starts from the full road mask and removes cells, so the spine is always a
        // subset of the road.
        for (int i = 0; i < roadCells.Count; i++)
        {
            spine[roadCells[i].X, roadCells[i].Z] = true;
        }

        GridPoint[] thinOrder = new GridPoint[roadCells.Count];
        float[] thinKeys = new float[roadCells.Count];
        for (int i = 0; i < roadCells.Count; i++)
        {
            GridPoint cell = roadCells[i];
            thinOrder[i] = cell;
            // The key is the inward distance plus a hashed jitter below 0.0001. Cells at equal
            // depth are therefore ordered in a fixed scattered way, and the ascending sort puts
            // edge cells first.
            thinKeys[i] = inwardDist[cell.X, cell.Z]
                + ((cell.X * 73856093 ^ cell.Z * 19349663) & 65535) / 65536f * 0.0001f;
        }
        Array.Sort(thinKeys, thinOrder);

        bool changed = true;
        // At most max(24, w + d) thinning passes run, and the loop stops early after a pass that
        // removes nothing.
        int thinPassesLeft = Math.Max(24, w + d);
        while (changed && thinPassesLeft-- > 0)
        {
            changed = false;
            for (int i = 0; i < thinOrder.Length; i++)
            {
                int x = thinOrder[i].X;
                int z = thinOrder[i].Z;
                // Removal happens in place, so later cells in the same pass are judged against the
                // already thinned mask.
                if (spine[x, z] && IsSimpleSpinePoint84(spine, x, z, w, d))
                {
                    spine[x, z] = false;
                    changed = true;
                }
            }
        }

        // Short side branches are cut after thinning so they don't pull junction heights around.
        TrimShortSpineSpurs(spine, inwardDist, w, d);

        List<GridPoint> spinePoints = new List<GridPoint>(Math.Max(16, roadCells.Count / 2));
        int[,] spineIndex = new int[w, d];
        for (int z = 0; z < d; z++)
        {
            for (int x = 0; x < w; x++)
            {
                spineIndex[x, z] = -1;
            }
        }
        for (int z = 0; z < d; z++)
        {
            for (int x = 0; x < w; x++)
            {
                if (spine[x, z])
                {
                    spineIndex[x, z] = spinePoints.Count;
                    spinePoints.Add(new GridPoint(x, z));
                }
            }
        }

        // If thinning and trimming left nothing, the deepest road cell, last in the sorted order,
        // becomes a single-node spine.
        if (spinePoints.Count == 0)
        {
            GridPoint deepest = thinOrder[thinOrder.Length - 1];
            spine[deepest.X, deepest.Z] = true;
            spineIndex[deepest.X, deepest.Z] = 0;
            spinePoints.Add(deepest);
        }

        int spineCount = spinePoints.Count;
        int[] adjCounts = new int[spineCount];
        // Each node has eight adjacency slots, one per possible neighbour.
        int[] adjList = new int[spineCount * 8];
        float[] spineX = new float[spineCount];
        float[] spineZPos = new float[spineCount];
        for (int i = 0; i < spineCount; i++)
        {
            int x = spinePoints[i].X;
            int z = spinePoints[i].Z;
            spineX[i] = x;
            spineZPos[i] = z;
            int neighbors = 0;
            for (int dir = 0; dir < 8; dir++)
            {
                int nx = x + Dir8Dx[dir];
                int nz = z + Dir8Dz[dir];
                if ((uint)nx >= (uint)w || (uint)nz >= (uint)d)
                {
                    continue;
                }

                int neighbor = spineIndex[nx, nz];
                if (neighbor < 0)
                {
                    continue;
                }

                // A diagonal neighbour is linked only when neither corner cell is on the spine. An
                // L-shaped corner then yields a path of two edges instead of a triangle.
                if (dir < 4 || (!spine[nx, z] && !spine[x, nz]))
                {
                    adjList[i * 8 + neighbors++] = neighbor;
                }
            }
            adjCounts[i] = neighbors;
        }

        // Only nodes with exactly two links are moved, so ends and junctions keep their cell
        // positions. These smoothed positions drive the distance weights and projections below.
        if (spineCount >= 3)
        {
            float[] nextX = new float[spineCount];
            float[] nextZ = new float[spineCount];
            for (int iteration = 0; iteration < 4; iteration++)
            {
                for (int i = 0; i < spineCount; i++)
                {
                    if (adjCounts[i] == 2)
                    {
                        int a = adjList[i * 8];
                        int b = adjList[i * 8 + 1];
                        nextX[i] = 0.5f * spineX[i] + 0.25f * (spineX[a] + spineX[b]);
                        nextZ[i] = 0.5f * spineZPos[i] + 0.25f * (spineZPos[a] + spineZPos[b]);
                    }
                    else
                    {
                        nextX[i] = spineX[i];
                        nextZ[i] = spineZPos[i];
                    }
                }
                Array.Copy(nextX, spineX, spineCount);
                Array.Copy(nextZ, spineZPos, spineCount);
            }
        }

        // Assign every road cell to its nearest spine node.
        int[,] owner = new int[w, d];
        // Each road cell is owned by the nearest spine node, measured along eight-neighbour steps
        // that stay on road cells; the spread never enters non-road cells.
        float[,] ownerDist = new float[w, d];
        for (int z = 0; z < d; z++)
        {
            for (int x = 0; x < w; x++)
            {
                owner[x, z] = -1;
                ownerDist[x, z] = 999f;
            }
        }

        heap.Clear();
        for (int i = 0; i < spineCount; i++)
        {
            int x = spinePoints[i].X;
            int z = spinePoints[i].Z;
            owner[x, z] = i;
            ownerDist[x, z] = 0f;
            heap.Push(z * w + x, 0f);
        }

        while (heap.Count > 0)
        {
            int node = heap.Pop(out float dist);
            int x = node % w;
            int z = node / w;
            // Stale heap entries with a distance above the stored best are skipped.
            if (dist > ownerDist[x, z] + 0.0001f)
            {
                continue;
            }

            int nodeOwner = owner[x, z];
            for (int dir = 0; dir < 8; dir++)
            {
                int nx = x + Dir8Dx[dir];
                int nz = z + Dir8Dz[dir];
                if ((uint)nx < (uint)w && (uint)nz < (uint)d && net.IsRoad[nx, nz])
                {
                    float nextDist = dist + Dir8StepLen[dir];
                    if (nextDist + 0.0001f < ownerDist[nx, nz])
                    {
                        ownerDist[nx, nz] = nextDist;
                        owner[nx, nz] = nodeOwner;
                        heap.Push(nz * w + nx, nextDist);
                    }
                }
            }
        }

        float[] heightSum = new float[spineCount];
        int[] heightCount = new int[spineCount];
        float[] minDeck = new float[spineCount];
        for (int i = 0; i < spineCount; i++)
        {
            // −999 means the node has no bridge deck limit; the checks below treat anything above
            // −100 as a real limit.
            minDeck[i] = -999f;
        }

        for (int i = 0; i < roadCells.Count; i++)
        {
            int x = roadCells[i].X;
            int z = roadCells[i].Z;
            int nodeOwner = owner[x, z];
            if (nodeOwner < 0)
            {
                continue;
            }

            float height = original[x, z];
            // For a water cell the deck sits above the water top: 2 steps above, or 2.25 when at
            // least two orthogonal neighbours are water. With the water level on at 4 and the cell
            // at 3, the top is 4 and an inner cell's deck is 6.25.
            if (waterMask[x, z])
            {
                float waterTop = settings.EnableWaterLevel ? Math.Max(height, (float)settings.WaterLevelStep) : height;
                int wetNeighbors = 0;
                for (int dir = 0; dir < 4; dir++)
                {
                    int nx = x + OrthoDx[dir];
                    int nz = z + OrthoDz[dir];
                    if ((uint)nx < (uint)w && (uint)nz < (uint)d && waterMask[nx, nz])
                    {
                        wetNeighbors++;
                    }
                }

                float clearance = wetNeighbors >= 2 ? 2.25f : 2f;
                float deck = waterTop + clearance;
                // A node's deck limit is the highest deck among the water cells it owns.
                if (deck > minDeck[nodeOwner])
                {
                    minDeck[nodeOwner] = deck;
                }
                height = Math.Max(height, deck);
            }

            heightSum[nodeOwner] += height;
            heightCount[nodeOwner]++;
        }

        float[] baseHeight = new float[spineCount];
        float[] spineHeight = new float[spineCount];
        for (int i = 0; i < spineCount; i++)
        {
            int x = spinePoints[i].X;
            int z = spinePoints[i].Z;
            // A node takes the mean of its owned cells' heights, with water cells already raised.
            // A node that owns none falls back to its own original height, and the deck limit is
            // then applied.
            float height = heightCount[i] > 0 ? heightSum[i] / heightCount[i] : original[x, z];
            if (minDeck[i] > -100f)
            {
                height = Math.Max(height, minDeck[i]);
            }
            baseHeight[i] = height;
            spineHeight[i] = height;
        }

        if (spineCount > 1)
        {
            // The profile smoothing runs 52 passes, or 10 when RoadSmoothProfile is off.
            int smoothPasses = settings.RoadSmoothProfile ? 52 : 10;
            float[] scratch = new float[spineCount];
            for (int pass = 0; pass < smoothPasses; pass++)
            {
                for (int i = 0; i < spineCount; i++)
                {
                    int degree = adjCounts[i];
                    if (degree == 0)
                    {
                        scratch[i] = spineHeight[i];
                        continue;
                    }

                    // The node itself weighs 2, or 2.4 at an end, and each neighbour weighs the
                    // inverse of its distance, floored at 0.75. For a node at 10 with neighbours
                    // 12 and 8 one cell away, the average is (20 + 12 + 8) / 4 = 10.
                    float selfWeight = degree == 1 ? 2.4f : 2f;
                    float sum = spineHeight[i] * selfWeight;
                    float weight = selfWeight;
                    for (int k = 0; k < degree; k++)
                    {
                        int neighbor = adjList[i * 8 + k];
                        float dx = spineX[neighbor] - spineX[i];
                        float dz = spineZPos[neighbor] - spineZPos[i];
                        float neighborWeight = 1f / Math.Max(0.75f, (float)Math.Sqrt(dx * dx + dz * dz));
                        sum += spineHeight[neighbor] * neighborWeight;
                        weight += neighborWeight;
                    }

                    float average = sum / weight;
                    if (degree == 1)
                    {
                        // Ends are pulled 6% back toward their own base height each pass, so road
                        // ends stay tied to the ground they meet.
                        average = average * 0.94f + baseHeight[i] * 0.06f;
                    }
                    // No pass may lower a bridge node below its deck.
                    if (minDeck[i] > -100f && average < minDeck[i])
                    {
                        average = minDeck[i];
                    }
                    scratch[i] = average;
                }
                Array.Copy(scratch, spineHeight, spineCount);
            }

            if (settings.RoadSmoothProfile)
            {
                // The largest height change allowed per cell of spine distance: 0.27 for highways,
                // 0.4 for trails, and 0.33 for country roads and other types.
                float maxGrade;
                switch (settings.RoadType)
                {
                    case RoadType.IntercityHighway:
                        maxGrade = 0.27f;
                        break;
                    case RoadType.Trail:
                        maxGrade = 0.4f;
                        break;
                    case RoadType.CountryRoad:
                    default:
                        maxGrade = 0.33f;
                        break;
                }

                // 28 passes alternate forward and backward, and each edge is handled once through
                // j > i. Any excess grade is split between both ends. With grade 0.33 over
                // distance 1 and a difference of 1, each end moves 0.335, leaving exactly 0.33.
                for (int pass = 0; pass < 28; pass++)
                {
                    bool forward = (pass & 1) == 0;
                    for (int k = 0; k < spineCount; k++)
                    {
                        int i = forward ? k : spineCount - 1 - k;
                        int degree = adjCounts[i];
                        for (int e = 0; e < degree; e++)
                        {
                            int j = adjList[i * 8 + e];
                            if (j <= i)
                            {
                                continue;
                            }

                            float dx = spineX[j] - spineX[i];
                            float dz = spineZPos[j] - spineZPos[i];
                            // Node distance is floored at 0.85, so nodes pulled close by position
                            // smoothing still allow a small height change.
                            float dist = Math.Max(0.85f, (float)Math.Sqrt(dx * dx + dz * dz));
                            float allowed = maxGrade * dist;
                            float diff = spineHeight[j] - spineHeight[i];
                            if (Math.Abs(diff) <= allowed)
                            {
                                continue;
                            }

                            float excess = Math.Abs(diff) - allowed;
                            float sign = diff > 0f ? 1f : -1f;
                            spineHeight[i] += sign * excess * 0.5f;
                            spineHeight[j] -= sign * excess * 0.5f;
                            // The deck limit is applied again, so grade limiting can raise a slope
                            // but never sink a bridge.
                            if (minDeck[i] > -100f && spineHeight[i] < minDeck[i])
                            {
                                spineHeight[i] = minDeck[i];
                            }
                            if (minDeck[j] > -100f && spineHeight[j] < minDeck[j])
                            {
                                spineHeight[j] = minDeck[j];
                            }
                        }
                    }
                }

                // Three light passes, weighing the node 3 and each neighbour 1, round off kinks
                // left by grade limiting. Ends and isolated nodes are not changed here.
                for (int pass = 0; pass < 3; pass++)
                {
                    for (int i = 0; i < spineCount; i++)
                    {
                        int degree = adjCounts[i];
                        if (degree < 2)
                        {
                            scratch[i] = spineHeight[i];
                            continue;
                        }

                        float sum = spineHeight[i] * 3f;
                        float weight = 3f;
                        for (int e = 0; e < degree; e++)
                        {
                            sum += spineHeight[adjList[i * 8 + e]];
                            weight++;
                        }

                        float average = sum / weight;
                        if (minDeck[i] > -100f && average < minDeck[i])
                        {
                            average = minDeck[i];
                        }
                        scratch[i] = average;
                    }
                    Array.Copy(scratch, spineHeight, spineCount);
                }
            }
        }

        // The ceiling is MaxElevationSteps plus the positive part of the road offset plus 2, and
        // never more than 36. With 20 steps and an offset of 1, that gives 23.
        float maxHeight = Math.Min(36f, Math.Max(settings.MaxElevationSteps, 0) + Math.Max(0, settings.RoadElevationOffsetSteps) + 2f);
        for (int i = 0; i < spineCount; i++)
        {
            // The road offset is added after smoothing and can be negative. Deck limits and the
            // 0..maxHeight clamp still apply after it.
            float height = spineHeight[i] + settings.RoadElevationOffsetSteps;
            if (minDeck[i] > -100f && height < minDeck[i])
            {
                height = minDeck[i];
            }
            spineHeight[i] = PerlinNoise2D.Clamp(height, 0f, maxHeight);
        }

        for (int i = 0; i < roadCells.Count; i++)
        {
            int x = roadCells[i].X;
            int z = roadCells[i].Z;
            // The height comes from projecting the cell onto spine segments near its owner node,
            // so wide roads follow the spine slope instead of stepping between nodes.
            float height = EvaluateProjectedSpineHeight(x, z, owner[x, z], spineX, spineZPos, spineHeight, adjCounts, adjList);
            if (waterMask[x, z])
            {
                // Road cells over water stay at least 2 steps above the water top, whatever the
                // projected spine height.
                float waterTop = settings.EnableWaterLevel ? Math.Max(original[x, z], (float)settings.WaterLevelStep) : original[x, z];
                height = Math.Max(height, waterTop + 2f);
            }

            height = PerlinNoise2D.Clamp(height, 0f, maxHeight);
            net.FinalStepFloat[x, z] = height;
            net.RoadDistance[x, z] = 0f;
            float ground = original[x, z];
            float cut = Math.Max(0f, ground - height);
            float fill = Math.Max(0f, height - ground);
            net.RoadCutDepth[x, z] = cut;
            net.RoadFillHeight[x, z] = fill;
            // The nearby cut and fill start equal to the road cell's own values so the spread
            // below can carry them outward.
            net.NearbyRoadCut[x, z] = cut;
            net.NearbyRoadFill[x, z] = fill;
        }

        // Spread the nearest road height outward to the shoulder band.
        float[,] nearestRoadHeight = new float[w, d];
        // Every road cell is seeded at distance 0, so the spread gives each nearby cell its
        // distance to the closest road cell. The distance is stored in RoadDistance, and the
        // nearest road's height, cut and fill are copied along the same steps.
        List<GridPoint> shoulderCells = new List<GridPoint>(Math.Min(w * d, roadCells.Count * 6));
        heap.Clear();
        for (int i = 0; i < roadCells.Count; i++)
        {
            int x = roadCells[i].X;
            int z = roadCells[i].Z;
            nearestRoadHeight[x, z] = net.FinalStepFloat[x, z];
            heap.Push(z * w + x, 0f);
        }

        while (heap.Count > 0)
        {
            int node = heap.Pop(out float dist);
            int x = node % w;
            int z = node / w;
            // Stale entries are skipped by comparing against RoadDistance, which holds the best
            // distance found so far.
            if (dist > net.RoadDistance[x, z] + 0.0001f)
            {
                continue;
            }

            if (dist > 0f)
            {
                shoulderCells.Add(new GridPoint(x, z));
            }

            // Cells at 11.5 or more are still recorded but never spread further. This caps the
            // shoulder band at 11.5 cells.
            if (dist >= 11.5f)
            {
                continue;
            }

            for (int dir = 0; dir < 8; dir++)
            {
                int nx = x + Dir8Dx[dir];
                int nz = z + Dir8Dz[dir];
                if ((uint)nx >= (uint)w || (uint)nz >= (uint)d)
                {
                    continue;
                }

                float nextDist = dist + Dir8StepLen[dir];
                if (nextDist + 0.0001f < net.RoadDistance[nx, nz] && nextDist <= 11.5f)
                {
                    net.RoadDistance[nx, nz] = nextDist;
                    nearestRoadHeight[nx, nz] = nearestRoadHeight[x, z];
                    net.NearbyRoadCut[nx, nz] = net.NearbyRoadCut[x, z];
                    net.NearbyRoadFill[nx, nz] = net.NearbyRoadFill[x, z];
                    heap.Push(nz * w + nx, nextDist);
                }
            }
        }

        // Cells come in the order the spread settled them, nearest first. Each one averages the
        // values of neighbours at least 0.15 closer to the road, which were themselves averaged
        // first. This softens the seams where nearest-road ownership switches.
        for (int i = 0; i < shoulderCells.Count; i++)
        {
            int x = shoulderCells[i].X;
            int z = shoulderCells[i].Z;
            float dist = net.RoadDistance[x, z];
            float heightSumNear = 0f;
            float cutSum = 0f;
            float fillSum = 0f;
            float weightSum = 0f;
            for (int dir = 0; dir < 8; dir++)
            {
                int nx = x + Dir8Dx[dir];
                int nz = z + Dir8Dz[dir];
                if ((uint)nx < (uint)w && (uint)nz < (uint)d && net.RoadDistance[nx, nz] < dist - 0.15f)
                {
                    float weight = dir < 4 ? 1f : 0.7f;
                    heightSumNear += nearestRoadHeight[nx, nz] * weight;
                    cutSum += net.NearbyRoadCut[nx, nz] * weight;
                    fillSum += net.NearbyRoadFill[nx, nz] * weight;
                    weightSum += weight;
                }
            }

            if (weightSum > 1e-05f)
            {
                nearestRoadHeight[x, z] = heightSumNear / weightSum;
                net.NearbyRoadCut[x, z] = cutSum / weightSum;
                net.NearbyRoadFill[x, z] = fillSum / weightSum;
            }
        }

        // Blend width is clamped to 0..5. At 0, heights are left alone, and only non-water cells
        // within 1.15 of the road are flagged as shoulder.
        int blendCells = Math.Clamp(settings.RoadShoulderBlendCells, 0, 5);
        if (blendCells <= 0)
        {
            for (int i = 0; i < shoulderCells.Count; i++)
            {
                int x = shoulderCells[i].X;
                int z = shoulderCells[i].Z;
                if (net.RoadDistance[x, z] <= 1.15f && !waterMask[x, z])
                {
                    net.IsRoadShoulder[x, z] = true;
                }
            }
            return;
        }

        // Blend width 2 gives 1.58 of reach per step of height gap and a near-road grade of 0.92;
        // widths of 3 and above use 0.76, and width 1 uses 1.2.
        float reachPerStep = 0.9f + blendCells * 0.34f;
        float shoulderGrade = blendCells >= 3 ? 0.76f : blendCells == 2 ? 0.92f : 1.2f;
        for (int i = 0; i < shoulderCells.Count; i++)
        {
            int x = shoulderCells[i].X;
            int z = shoulderCells[i].Z;
            if (waterMask[x, z])
            {
                continue;
            }

            float dist = net.RoadDistance[x, z];
            float ground = original[x, z];
            float road = nearestRoadHeight[x, z];
            float delta = ground - road;
            float absDelta = Math.Abs(delta);
            // The reach grows with the height gap. With width 2 and a 3-step gap, it is max(2.75,
            // 3 × 1.58 + 0.85) = 5.59, clamped to 1.45..10.5. Cells further out keep their ground
            // height.
            float reach = PerlinNoise2D.Clamp(Math.Max(blendCells + 0.75f, absDelta * reachPerStep + 0.85f), 1.45f, 10.5f);
            if (dist > reach)
            {
                continue;
            }

            float height;
            // Gaps under 0.08 steps are left as ground.
            if (absDelta < 0.08f)
            {
                height = ground;
            }
            else if (delta > 0f)
            {
                // Cut: the ground is above the road.
                float t = PerlinNoise2D.Clamp01(dist / reach);
                // The cut profile mixes smoothstep with t^1.28. Close to the road (t below 0.72),
                // it is pulled toward a fixed-grade bank rising at shoulderGrade per cell, with
                // that pull fading between t 0.32 and 0.72. The result stays between the road and
                // ground heights.
                float smooth = t * t * (3f - 2f * t);
                float eased = (float)Math.Pow(t, 1.28f);
                float blend = 0.55f * smooth + 0.45f * eased;
                height = road + delta * blend;
                float gradeLimited = road + dist * shoulderGrade;
                if (t < 0.72f)
                {
                    float k = 1f - PerlinNoise2D.SmoothStep(0.32f, 0.72f, t);
                    float limited = Math.Min(height, gradeLimited);
                    height += (limited - height) * k;
                }
                height = Math.Min(ground, Math.Max(road, height));
            }
            else
            {
                // Fill: the ground is below the road.
                float t = PerlinNoise2D.Clamp01(dist / reach);
                // Fill uses plain smoothstep and a bank that falls at shoulderGrade per cell, and
                // the result stays between the ground and road heights.
                float smooth = t * t * (3f - 2f * t);
                height = road + delta * smooth;
                float gradeLimited = road - dist * shoulderGrade;
                if (t < 0.72f)
                {
                    float k = 1f - PerlinNoise2D.SmoothStep(0.32f, 0.72f, t);
                    float limited = Math.Max(height, gradeLimited);
                    height += (limited - height) * k;
                }
                height = Math.Max(ground, Math.Min(road, height));
                // Within 5.6 cells of water, raised fill fades back to ground, and it is fully
                // removed inside 2.2 cells.
                if (anyWater && height > ground && waterDist[x, z] < 5.6f)
                {
                    float fade = PerlinNoise2D.SmoothStep(2.2f, 5.6f, waterDist[x, z]);
                    height = ground + (height - ground) * fade;
                }
            }

            // A shoulder cell is never left below the original height of an orthogonally adjacent
            // water cell.
            for (int dir = 0; dir < 4; dir++)
            {
                int nx = x + OrthoDx[dir];
                int nz = z + OrthoDz[dir];
                if ((uint)nx < (uint)w && (uint)nz < (uint)d && waterMask[nx, nz] && height < original[nx, nz])
                {
                    height = original[nx, nz];
                }
            }

            height = PerlinNoise2D.Clamp(height, 0f, maxHeight);
            net.FinalStepFloat[x, z] = height;
            // A cell is flagged as shoulder when it lies within max(1.45, width + 0.35) of the
            // road or was moved by at least 0.16 steps.
            if (dist <= Math.Max(1.45f, blendCells + 0.35f) || Math.Abs(height - ground) >= 0.16f)
            {
                net.IsRoadShoulder[x, z] = true;
            }
        }

        // The average reads the current heights and writes to a copy, so one smoothed cell doesn't
        // feed its neighbours' averages. Cells in the first ring, within 1.05 of the road, are
        // skipped so the road edge is kept.
        float[,] smoothed = (float[,])net.FinalStepFloat.Clone();
        for (int i = 0; i < shoulderCells.Count; i++)
        {
            int x = shoulderCells[i].X;
            int z = shoulderCells[i].Z;
            if (!net.IsRoadShoulder[x, z] || waterMask[x, z] || net.RoadDistance[x, z] <= 1.05f)
            {
                continue;
            }

            float sum = net.FinalStepFloat[x, z] * 2.6f;
            float weight = 2.6f;
            for (int dir = 0; dir < 8; dir++)
            {
                int nx = x + Dir8Dx[dir];
                int nz = z + Dir8Dz[dir];
                if ((uint)nx >= (uint)w || (uint)nz >= (uint)d || waterMask[nx, nz])
                {
                    continue;
                }

                // Road cells within 4.2 of water are left out of the average, so raised decks
                // don't lift the banks beside them.
                if (anyWater && net.IsRoad[nx, nz] && waterDist[nx, nz] < 4.2f)
                {
                    continue;
                }

                float neighborWeight = dir < 4 ? 1f : 0.65f;
                sum += net.FinalStepFloat[nx, nz] * neighborWeight;
                weight += neighborWeight;
            }
            smoothed[x, z] = sum / weight;
        }

        // Every recorded shoulder-band cell gets its cut and fill recomputed against the original
        // ground, including cells the blend did not change.
        for (int i = 0; i < shoulderCells.Count; i++)
        {
            int x = shoulderCells[i].X;
            int z = shoulderCells[i].Z;
            if (waterMask[x, z])
            {
                continue;
            }

            if (net.IsRoadShoulder[x, z] && net.RoadDistance[x, z] > 1.05f)
            {
                float height = smoothed[x, z];
                for (int dir = 0; dir < 4; dir++)
                {
                    int nx = x + OrthoDx[dir];
                    int nz = z + OrthoDz[dir];
                    if ((uint)nx < (uint)w && (uint)nz < (uint)d && waterMask[nx, nz] && height < original[nx, nz])
                    {
                        height = original[nx, nz];
                    }
                }
                net.FinalStepFloat[x, z] = height;
            }

            float final = net.FinalStepFloat[x, z];
            float ground = original[x, z];
            net.RoadCutDepth[x, z] = Math.Max(0f, ground - final);
            net.RoadFillHeight[x, z] = Math.Max(0f, final - ground);
        }
    }

    /// <summary>
    /// Distance from each cell to the nearest true cell of the mask, measured with eight-neighbour
    /// chamfer steps and capped at maxDist. An empty mask leaves every cell at maxDist and reports
    /// anySeed false.
    /// </summary>
    private static float[,] ComputeDistanceToMask8(bool[,] seedMask, int w, int d, float maxDist, out bool anySeed)
    {
        float[,] dist = new float[w, d];
        anySeed = false;
        for (int z = 0; z < d; z++)
        {
            for (int x = 0; x < w; x++)
            {
                if (seedMask[x, z])
                {
                    dist[x, z] = 0f;
                    anySeed = true;
                }
                else
                {
                    dist[x, z] = maxDist;
                }
            }
        }

        if (anySeed)
        {
            RunChamferSweep8(dist, w, d, maxDist);
        }
        return dist;
    }

    /// <summary>
    /// A two-pass chamfer transform with orthogonal steps of 1 and diagonal steps of √2. The
    /// forward pass takes values from the left and the row below, the backward pass from the right
    /// and the row above. Cells at 0 or below are seeds and are never changed. A cell two diagonal
    /// steps from a seed ends at 2.83.
    /// </summary>
    private static void RunChamferSweep8(float[,] dist, int w, int d, float maxDist)
    {
        for (int z = 0; z < d; z++)
        {
            for (int x = 0; x < w; x++)
            {
                float value = dist[x, z];
                if (value <= 0f)
                {
                    continue;
                }

                if (x > 0)
                {
                    value = Math.Min(value, dist[x - 1, z] + 1f);
                }
                if (z > 0)
                {
                    value = Math.Min(value, dist[x, z - 1] + 1f);
                    if (x > 0)
                    {
                        value = Math.Min(value, dist[x - 1, z - 1] + 1.4142135f);
                    }
                    if (x + 1 < w)
                    {
                        value = Math.Min(value, dist[x + 1, z - 1] + 1.4142135f);
                    }
                }
                if (value > maxDist)
                {
                    value = maxDist;
                }
                dist[x, z] = value;
            }
        }

        for (int z = d - 1; z >= 0; z--)
        {
            for (int x = w - 1; x >= 0; x--)
            {
                float value = dist[x, z];
                if (value <= 0f)
                {
                    continue;
                }

                if (x + 1 < w)
                {
                    value = Math.Min(value, dist[x + 1, z] + 1f);
                }
                if (z + 1 < d)
                {
                    value = Math.Min(value, dist[x, z + 1] + 1f);
                    if (x + 1 < w)
                    {
                        value = Math.Min(value, dist[x + 1, z + 1] + 1.4142135f);
                    }
                    if (x > 0)
                    {
                        value = Math.Min(value, dist[x - 1, z + 1] + 1.4142135f);
                    }
                }
                if (value > maxDist)
                {
                    value = maxDist;
                }
                dist[x, z] = value;
            }
        }
    }

    /// <summary>
    /// Projects the cell onto every spine segment from the owner node to its neighbours and from
    /// those neighbours onward, two hops in all, and interpolates the height on the closest one. A
    /// cell with no owner gets 0, and an isolated node gives its own height. The spineZ parameter
    /// receives the node heights.
    /// </summary>
    private static float EvaluateProjectedSpineHeight(int gx, int gz, int s0, float[] sx, float[] sz, float[] spineZ, int[] adjCounts, int[] adjList)
    {
        if (s0 < 0)
        {
            return 0f;
        }

        int degree = adjCounts[s0];
        if (degree == 0)
        {
            return spineZ[s0];
        }

        float bestDistSq = float.MaxValue;
        float bestZ = spineZ[s0];
        for (int i = 0; i < degree; i++)
        {
            int neighbor = adjList[s0 * 8 + i];
            ProjectOntoSegment(gx, gz, s0, neighbor, sx, sz, spineZ, ref bestDistSq, ref bestZ);
            int neighborDegree = adjCounts[neighbor];
            for (int k = 0; k < neighborDegree; k++)
            {
                int next = adjList[neighbor * 8 + k];
                if (next != s0)
                {
                    ProjectOntoSegment(gx, gz, neighbor, next, sx, sz, spineZ, ref bestDistSq, ref bestZ);
                }
            }
        }

        return bestZ;
    }

    /// <summary>
    /// Clamps the projection parameter to the segment, and a segment of near-zero length uses its
    /// first end. With u at (0,0) height 4, v at (2,0) height 6 and the cell at (1,1): t = 0.5,
    /// distance² = 1, height 5. It updates bestZ only when this segment is strictly closer.
    /// </summary>
    private static void ProjectOntoSegment(int gx, int gz, int u, int v, float[] sx, float[] sz, float[] spineZ, ref float bestDistSq, ref float bestZ)
    {
        float ax = sx[u];
        float az = sz[u];
        float dx = sx[v] - ax;
        float dz = sz[v] - az;
        float lengthSq = dx * dx + dz * dz;
        float t = lengthSq > 1e-05f ? PerlinNoise2D.Clamp01(((gx - ax) * dx + (gz - az) * dz) / lengthSq) : 0f;
        float px = ax + t * dx;
        float pz = az + t * dz;
        float ox = gx - px;
        float oz = gz - pz;
        float distSq = ox * ox + oz * oz;
        if (distSq < bestDistSq)
        {
            bestDistSq = distSq;
            bestZ = spineZ[u] + t * (spineZ[v] - spineZ[u]);
        }
    }

    /// <summary>
    /// A spine cell may be removed only if it has at least two spine neighbours, at least one empty
    /// orthogonal neighbour so it lies on the road edge, and its spine neighbours form one
    /// connected group around it. Line ends with one neighbour are therefore kept. A cell in a
    /// one-wide line, with neighbours on opposite sides, is also kept because those neighbours form
    /// two groups.
    /// </summary>
    private static bool IsSimpleSpinePoint84(bool[,] spineMask, int gx, int gz, int w, int d)
    {
        Span<bool> ring = stackalloc bool[8];
        int filled = 0;
        bool hasOpenOrthogonal = false;
        for (int i = 0; i < 8; i++)
        {
            int nx = gx + Ring8Dx[i];
            int nz = gz + Ring8Dz[i];
            bool set = (uint)nx < (uint)w && (uint)nz < (uint)d && spineMask[nx, nz];
            ring[i] = set;
            if (set)
            {
                filled++;
            }
            else if ((i & 1) == 0)
            {
                hasOpenOrthogonal = true;
            }
        }

        if (filled < 2 || !hasOpenOrthogonal)
        {
            return false;
        }

        int first = -1;
        for (int i = 0; i < 8; i++)
        {
            if (ring[i])
            {
                first = i;
                break;
            }
        }

        // The point is removable only if its set neighbours form a single 8-connected group.
        Span<bool> visited = stackalloc bool[8];
        // A depth-first walk around the ring treats two ring cells as touching when their offsets
        // differ by at most one on each axis.
        Span<int> stack = stackalloc int[8];
        visited[first] = true;
        stack[0] = first;
        int top = 1;
        int reached = 0;
        while (top > 0)
        {
            int current = stack[--top];
            reached++;
            int cx = Ring8Dx[current];
            int cz = Ring8Dz[current];
            for (int i = 0; i < 8; i++)
            {
                if (ring[i] && !visited[i]
                    && Math.Max(Math.Abs(cx - Ring8Dx[i]), Math.Abs(cz - Ring8Dz[i])) <= 1)
                {
                    visited[i] = true;
                    stack[top++] = i;
                }
            }
        }

        return reached == filled;
    }

    /// <summary>
    /// Up to three passes. Each walks from every spine end along cells with two neighbours until it
    /// reaches a cell with three or more, which is not part of the walk. The walk is removed when
    /// its length is at most ceil(junction depth + 1.15), and never less than 2. A junction with
    /// inward depth 2 removes spurs of up to 4 cells. Walks that end at another dead end, or run
    /// past 17 cells, are kept.
    /// </summary>
    private static void TrimShortSpineSpurs(bool[,] spineMask, float[,] inwardDist, int w, int d)
    {
        List<GridPoint> spur = new List<GridPoint>(16);
        for (int pass = 0; pass < 3; pass++)
        {
            List<GridPoint> endpoints = new List<GridPoint>(32);
            for (int z = 0; z < d; z++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (spineMask[x, z] && CountSpineNeighbors8(spineMask, x, z, w, d) == 1)
                    {
                        endpoints.Add(new GridPoint(x, z));
                    }
                }
            }

            bool trimmed = false;
            for (int e = 0; e < endpoints.Count; e++)
            {
                GridPoint current = endpoints[e];
                // An earlier trim in the same pass may have removed this end or changed its
                // neighbour count, so it is checked again.
                if (!spineMask[current.X, current.Z] || CountSpineNeighbors8(spineMask, current.X, current.Z, w, d) != 1)
                {
                    continue;
                }

                spur.Clear();
                GridPoint previous = new GridPoint(-1, -1);
                int junctionDegree = 0;
                GridPoint junction = current;
                while (spur.Count <= 16)
                {
                    spur.Add(current);
                    int neighbors = 0;
                    GridPoint next = default;
                    for (int dir = 0; dir < 8; dir++)
                    {
                        int nx = current.X + Dir8Dx[dir];
                        int nz = current.Z + Dir8Dz[dir];
                        if ((uint)nx < (uint)w && (uint)nz < (uint)d && spineMask[nx, nz])
                        {
                            neighbors++;
                            if (nx != previous.X || nz != previous.Z)
                            {
                                next = new GridPoint(nx, nz);
                            }
                        }
                    }

                    if (spur.Count > 1 && neighbors != 2)
                    {
                        junctionDegree = neighbors;
                        junction = current;
                        break;
                    }
                    if (spur.Count == 1 && neighbors != 1)
                    {
                        break;
                    }

                    previous = current;
                    current = next;
                    int nextDegree = CountSpineNeighbors8(spineMask, current.X, current.Z, w, d);
                    if (nextDegree >= 3)
                    {
                        junctionDegree = nextDegree;
                        junction = current;
                        break;
                    }
                    if (nextDegree <= 1)
                    {
                        junctionDegree = 1;
                        break;
                    }
                }

                if (junctionDegree >= 3)
                {
                    int maxSpurLength = Math.Max(2, (int)Math.Ceiling(inwardDist[junction.X, junction.Z] + 1.15f));
                    if (spur.Count <= maxSpurLength)
                    {
                        for (int i = 0; i < spur.Count; i++)
                        {
                            spineMask[spur[i].X, spur[i].Z] = false;
                        }
                        trimmed = true;
                    }
                }
            }

            // Passing stops as soon as a pass removes nothing.
            if (!trimmed)
            {
                break;
            }
        }
    }

    private static int CountSpineNeighbors8(bool[,] spineMask, int gx, int gz, int w, int d)
    {
        int count = 0;
        for (int dir = 0; dir < 8; dir++)
        {
            int nx = gx + Dir8Dx[dir];
            int nz = gz + Dir8Dz[dir];
            if ((uint)nx < (uint)w && (uint)nz < (uint)d && spineMask[nx, nz])
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Runs repeated 3 × 3 blurs with weights 4 for the centre, 2 for orthogonal neighbours and 1
    /// for diagonals. Weights are renormalised at the edges so border cells are not pulled toward
    /// zero. The two buffers swap after each pass, and zero passes returns a copy of the source.
    /// </summary>
    private static float[,] ComputeMacroSmoothedField(float[,] src, int w, int d, int passes)
    {
        float[,] current = (float[,])src.Clone();
        float[,] next = new float[w, d];
        for (int pass = 0; pass < passes; pass++)
        {
            for (int z = 0; z < d; z++)
            {
                for (int x = 0; x < w; x++)
                {
                    float sum = 0f;
                    float weight = 0f;
                    for (int oz = -1; oz <= 1; oz++)
                    {
                        int nz = z + oz;
                        if ((uint)nz >= (uint)d)
                        {
                            continue;
                        }

                        for (int ox = -1; ox <= 1; ox++)
                        {
                            int nx = x + ox;
                            if ((uint)nx >= (uint)w)
                            {
                                continue;
                            }

                            float k = ox == 0 && oz == 0 ? 4f : ox == 0 || oz == 0 ? 2f : 1f;
                            sum += current[nx, nz] * k;
                            weight += k;
                        }
                    }
                    next[x, z] = sum / weight;
                }
            }

            float[,] swap = current;
            current = next;
            next = swap;
        }
        return current;
    }

    private struct GridPoint
    {
        public int X;
        public int Z;

        public GridPoint(int x, int z)
        {
            X = x;
            Z = z;
        }
    }

    /// <summary>
    /// A binary min-heap of cell indices keyed by float priority. It allows duplicate entries,
    /// which callers skip as stale when popped. Capacity starts at 64 or more and doubles when
    /// full, and Clear only resets the count so the storage is reused.
    /// </summary>
    private sealed class MinHeap
    {
        private int[] _nodes;
        private float[] _priorities;
        private int _count;

        public int Count => _count;

        public MinHeap(int initialCapacity)
        {
            int capacity = Math.Max(64, initialCapacity);
            _nodes = new int[capacity];
            _priorities = new float[capacity];
            _count = 0;
        }

        public void Clear()
        {
            _count = 0;
        }

        public void Push(int node, float priority)
        {
            if (_count == _nodes.Length)
            {
                int newSize = _nodes.Length * 2;
                Array.Resize(ref _nodes, newSize);
                Array.Resize(ref _priorities, newSize);
            }

            int i = _count++;
            _nodes[i] = node;
            _priorities[i] = priority;
            while (i > 0)
            {
                // A node sifts up while its parent has a strictly larger priority, so equal
                // priorities keep their order in the tree.
                int parent = (i - 1) >> 1;
                if (_priorities[parent] <= _priorities[i])
                {
                    break;
                }
                Swap(i, parent);
                i = parent;
            }
        }

        public int Pop(out float priority)
        {
            int node = _nodes[0];
            priority = _priorities[0];
            _count--;
            if (_count > 0)
            {
                _nodes[0] = _nodes[_count];
                _priorities[0] = _priorities[_count];
                SiftDown(0);
            }
            return node;
        }

        private void SiftDown(int i)
        {
            while (true)
            {
                int left = (i << 1) + 1;
                if (left >= _count)
                {
                    break;
                }

                int right = left + 1;
                // On equal priorities the left child is chosen.
                int smallest = right < _count && _priorities[right] < _priorities[left] ? right : left;
                if (_priorities[i] <= _priorities[smallest])
                {
                    break;
                }
                Swap(i, smallest);
                i = smallest;
            }
        }

        private void Swap(int a, int b)
        {
            int node = _nodes[a];
            _nodes[a] = _nodes[b];
            _nodes[b] = node;
            float priority = _priorities[a];
            _priorities[a] = _priorities[b];
            _priorities[b] = priority;
        }
    }

    private enum BorderSide
    {
        West = 0,
        East = 1,
        South = 2,
        North = 3,
    }

    /// <summary>
    /// TargetIdx is the flat z * w + x index of the far landing, and Cost is the whole crossing
    /// cost added in one A* step.
    /// </summary>
    private struct BridgePortalEdge
    {
        public int TargetIdx;
        public float Cost;
    }
}
