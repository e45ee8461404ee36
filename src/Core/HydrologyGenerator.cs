/*
 * Turns a grid of fractional elevation steps into a battle map with water. Generate copies the
 * steps into a HydrologyResult and floods each non-dry cell at or below the water level. It then
 * runs at most one procedural preset (a river with optional tributary streams, a chain of lakes, a
 * great lake on one border, or a sea coast) and applies the painted overlay. Routes come from an
 * A* search over a cost field built from a smoothed copy of the terrain, and each channel gets a
 * non-increasing integer step profile before it is stamped cell by cell. Every stage shares the
 * HydrologyResult arrays and one set of A* scratch buffers. Shore grading has to run after all
 * water is placed, and the bathymetry pass then reads the graded banks to set a depth of one to
 * four steps under each water cell.
 */
using System;
using System.Collections.Generic;

namespace TSTerrainGenerator.Core
{
    /// <summary>
    /// Hydrology pipeline:
    /// 1. Global sea level flooding
    /// 2. Procedural water preset (river, tributaries, lakes, great lake, sea coast) routed with A* on the full grid
    /// 3. Manual water overlay (force dry, lake basins, rivers and streams)
    /// 4. Shore smoothing via Dijkstra distance field + bank blending
    /// 5. Bathymetric underwater surface pass (inward distance field + local surface, keeps banks visible)
    /// </summary>
    public static class HydrologyGenerator
    {
        /// <summary>
        /// Eight-neighbour offsets. Indexes 0-3 are the orthogonal moves and 4-7 the diagonals.
        /// Several loops test k &lt; 4 to tell the two apart, so this order has to stay.
        /// </summary>
        private static readonly int[] Dir8Dx = { 0, 1, 0, -1, 1, 1, -1, -1 };
        private static readonly int[] Dir8Dz = { 1, 0, -1, 0, 1, -1, -1, 1 };
        /// <summary>
        /// Travel length for each Dir8 entry: 1 for orthogonal moves and about √2 for diagonals.
        /// The A* search and the shore distance field both add these values.
        /// </summary>
        private static readonly float[] Dir8StepLen = { 1f, 1f, 1f, 1f, 1.41421356f, 1.41421356f, 1.41421356f, 1.41421356f };
        /// <summary>
        /// Four-neighbour offsets, in the same order as the first four Dir8 entries. Flood fills
        /// and BFS passes use them so that water bodies and channels connect only through shared
        /// edges.
        /// </summary>
        private static readonly int[] OrthoDx = { 0, 1, 0, -1 };
        private static readonly int[] OrthoDz = { 1, 0, -1, 0 };

        /// <summary>
        /// Entry point. It returns the water data and, when MaxElevationSteps &gt; 0, overwrites
        /// combinedHeight in place with the final steps normalised to 0..1. initialStepFloat sets
        /// the grid size, and every array is indexed [x, z].
        /// </summary>
        public static HydrologyResult Generate(
            TerrainGenSettings settings,
            TerrainPaintOverlay? overlay,
            float[,] combinedHeight,
            float[,] initialStepFloat)
        {
            // w is the x extent (dimension 0) and d is the z extent (dimension 1). Every grid
            // passed along below must have this shape.
            int w = initialStepFloat.GetLength(0);
            int d = initialStepFloat.GetLength(1);

            var result = new HydrologyResult(w, d);

            // Painted edits are used only when the overlay has water edits, a water mask, and
            // exactly the same 2x2 grid size as this terrain. Otherwise every manual edit,
            // including force-dry, is ignored.
            bool hasOverlap = overlay != null
                              && overlay.HasWaterEdits
                              && overlay.ManualWaterMask != null
                              && overlay.Width2x2 == w
                              && overlay.Depth2x2 == d;

            // One pass does three jobs: it copies the input into the result, finds the height
            // range that normalises the routing costs, and marks force-dry cells early. Marking
            // them early means the sea-level flood and the procedural presets skip them.
            float mapMin = float.MaxValue, mapMax = float.MinValue;
            for (int z = 0; z < d; z++)
            {
                for (int x = 0; x < w; x++)
                {
                    float val = initialStepFloat[x, z];
                    result.StepFloat[x, z] = val;
                    if (val < mapMin) mapMin = val;
                    if (val > mapMax) mapMax = val;

                    if (hasOverlap && overlay!.ManualWaterMask![x, z] == TerrainPaintOverlay.WaterMaskErase)
                        result.ForcedDry[x, z] = true;
                }
            }
            // An empty grid never updates the sentinels, so they fall back to 0 rather than
            // carrying float extremes into the cost maths.
            if (mapMin == float.MaxValue) mapMin = 0f;
            if (mapMax == float.MinValue) mapMax = 0f;

            // Three passes of a weighted 3x3 blur. Routing, spring and saddle choices read this
            // broad shape so that single-cell bumps do not steer rivers.
            float[,] macroStep = ComputeMacroSmoothedField(result.StepFloat, w, d, 3);

            // Global sea level
            if (settings.EnableWaterLevel)
            {
                for (int z = 0; z < d; z++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        if (result.ForcedDry[x, z]) continue;
                        // The rounded step is clamped to 0..MaxElevationSteps. When
                        // MaxElevationSteps is 0 or less, every cell counts as step 0 and floods
                        // whenever WaterLevelStep is 0 or more. Example with a level of 2: a raw
                        // step of 2.4 rounds to 2 and floods, while 2.6 rounds to 3 and stays
                        // land.
                        int ws = settings.MaxElevationSteps > 0
                            ? Math.Clamp((int)Math.Round(result.StepFloat[x, z]), 0, settings.MaxElevationSteps)
                            : 0;
                        if (ws <= settings.WaterLevelStep)
                        {
                            result.IsWater[x, z] = true;
                            result.WaterKind[x, z] = WaterBodyKind.Natural;
                            // Flooded cells are set to the water level, which lowers cells
                            // slightly above it and raises deeper ones, so a water cell's
                            // StepFloat holds its surface height.
                            result.StepFloat[x, z] = settings.WaterLevelStep;
                            if (settings.WaterLevelStep > result.MaxWaterStep)
                                result.MaxWaterStep = settings.WaterLevelStep;
                        }
                    }
                }
            }

            // Procedural water runs after the sea flood. The island-river mode and the lake outlet
            // both look at which borders are already flooded.
            if (settings.WaterPreset != AutoWaterPreset.None)
                GenerateProceduralHydrology(settings, result, initialStepFloat, macroStep, mapMin, mapMax, w, d);

            // The overlay comes after the procedural water, so painted force-dry, lakes and
            // channels replace whatever the presets produced in those cells.
            if (hasOverlap)
                ApplyManualWaterOverlay(settings, overlay!, result, initialStepFloat, macroStep, w, d);

            // Shore grading rounds every water surface to a whole step and builds the distance
            // field that the bathymetry pass reads. It has to see the final set of water cells.
            GradeShorelineValleysAndComputeDistanceField(settings, result, w, d);
            // Bathymetry runs last among the water stages because it compares each water cell with
            // the graded land heights around it.
            ComputeUnderwaterBathymetry(settings, result, w, d);

            // Heights are written back as StepFloat / MaxElevationSteps, clamped to 0..1. With no
            // elevation steps configured, combinedHeight is left as it came in.
            if (settings.MaxElevationSteps > 0)
            {
                float invS = 1f / settings.MaxElevationSteps;
                for (int z = 0; z < d; z++)
                    for (int x = 0; x < w; x++)
                        combinedHeight[x, z] = PerlinNoise2D.Clamp01(result.StepFloat[x, z] * invS);
            }

            return result;
        }

        // ------------------------------------------------------------------ //
        // PROCEDURAL HYDROLOGY ENGINE
        // ------------------------------------------------------------------ //

        private static void GenerateProceduralHydrology(
            TerrainGenSettings settings,
            HydrologyResult hydro,
            float[,] origStepFloat,
            float[,] macroStep,
            float minMapStep,
            float maxMapStep,
            int w,
            int d)
        {
            // Builds a per-cell travel cost for A*. It then picks one preset: lakeland, great lake
            // and sea coast each return from their own generator, and every other preset routes a
            // main river and, for RiverAndTributaries, side streams. The noise is seeded from
            // settings.Seed, so the same seed gives the same costs.
            var tNoise = new PerlinNoise2D(settings.Seed ^ 0x3D6A91C7);
            // Noise scale grows with the shorter map side but never drops below 12 cells. Example:
            // a 64x48 map gives 48 * 0.32 = 15.36.
            float terrainScale = Math.Max(12f, Math.Min(w, d) * 0.32f);
            // span is at least 1, so a perfectly flat map does not divide by zero when heights are
            // normalised below.
            float span = Math.Max(1f, maxMapStep - minMapStep);

            // Routing cost field: high terrain and forced-dry cells are expensive to cross.
            float[] cellCost = new float[w * d];
            for (int z = 0; z < d; z++)
            {
                for (int x = 0; x < w; x++)
                {
                    int ci = z * w + x;
                    // Both heights are normalised to 0..1 over the map range. The mix is weighted
                    // 80% to the smoothed field, so broad valleys guide the route more than small
                    // dips.
                    float zt = PerlinNoise2D.Clamp01((macroStep[x, z] - minMapStep) / span);
                    float ti = PerlinNoise2D.Clamp01((origStepFloat[x, z] - minMapStep) / span);
                    float terrainMix = zt * 0.8f + ti * 0.2f;

                    float n = tNoise.SampleFbm01(x, z, terrainScale, 2, 0.45f, 2f);
                    float cost = 1f + n * 1.25f;
                    // The penalty is polynomial in height, so high ground is far costlier than low
                    // ground. At terrainMix 0 the cost is 1 to 2.25 from noise alone. At 0.5 it
                    // adds 4.75 + 9 + 11 = 24.75. At 1.0 it adds 9.5 + 36 + 88 = 133.5.
                    cost += terrainMix * 9.5f + terrainMix * terrainMix * 36f + terrainMix * terrainMix * terrainMix * 88f;
                    // A forced-dry cell gets +600, more than the largest terrain cost. Routes
                    // avoid it when any detour exists but can still cross it, so a search is never
                    // blocked outright.
                    if (hydro.ForcedDry[x, z])
                        cost += 600f;
                    cellCost[ci] = cost;
                }
            }

            // Scratch arrays for every A* call in this run. Each search increments stamp, and
            // entries tagged with an older stamp count as unvisited, so nothing has to be cleared
            // between searches.
            int cellCount = w * d;
            float[] gScore = new float[cellCount];
            int[] cameFrom = new int[cellCount];
            int[] visitStamp = new int[cellCount];
            int[] closedStamp = new int[cellCount];
            // The initial heap size is capped at 4096 entries. MinHeap doubles its arrays when
            // full, so large maps only pay a few resizes.
            var heap = new MinHeap(Math.Min(4096, cellCount));
            int stamp = 0;

            // When at least 55% of the border ring is already sea, the map is treated as an
            // island. The river then runs from an inland spring to the coast instead of crossing
            // from border to border.
            bool bordersFlooded = AreBordersMostlyFlooded(hydro.IsWater, w, d);
            // sea is the lowest step a channel may be carved to. It is 0 when the global water
            // level is off.
            int sea = settings.EnableWaterLevel ? settings.WaterLevelStep : 0;

            // The three body presets below each handle their own inflow rivers and return, so only
            // the river presets reach the main-river code.
            if (settings.WaterPreset == AutoWaterPreset.Lakeland)
            {
                GenerateLakeland(settings, hydro, origStepFloat, macroStep, cellCost, sea, bordersFlooded,
                    gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, w, d);
                return;
            }

            if (settings.WaterPreset == AutoWaterPreset.GreatLake)
            {
                GenerateGreatBorderLake(settings, hydro, origStepFloat, macroStep, cellCost, sea,
                    gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, w, d);
                return;
            }

            if (settings.WaterPreset == AutoWaterPreset.SeaCoast)
            {
                GenerateSeaCoastline(settings, hydro, origStepFloat, macroStep, cellCost, sea,
                    gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, w, d);
                return;
            }

            List<GridPt>? mainRiverPath = null;

            // Island maps route spring-to-coast. Other maps join the two lowest saddles on
            // opposite borders.
            if (bordersFlooded)
            {
                mainRiverPath = RouteIslandEstuaryRiver(settings, hydro, macroStep, origStepFloat, cellCost,
                    gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, w, d);
            }
            else
            {
                mainRiverPath = RouteContinentalRiver(settings, macroStep, origStepFloat, cellCost,
                    gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, w, d);
            }

            // A missing or empty route leaves the map with only the sea-level water.
            if (mainRiverPath == null || mainRiverPath.Count == 0)
                return;

            // Main river: monotonic downhill StepFloat toward the outlet (no isolated bowl, no uphill segments)
            int[] mainSteps = ComputeMonotonicChannelSteps(
                mainRiverPath, origStepFloat, macroStep, sea,
                maxTotalDrop: Math.Max(2, (int)Math.Round(settings.MaxElevationSteps * 0.25f)),
                carveDepth: 1.45f,
                forcedDownstreamStep: bordersFlooded ? (int?)sea : null);

            // Stamp with a per-config consistent cross-width.
            int wCells = settings.RiverWidthCells;
            // -1 marks cells that are not main river. StampChannelWithCrossWidth writes each
            // stamped cell's surface step here, and tributaries read it to learn the level at
            // which they join.
            var mainStepLookup = new int[w, d];
            for (int z = 0; z < d; z++)
                for (int x = 0; x < w; x++)
                    mainStepLookup[x, z] = -1;
            // mainSteps falls from source to mouth by at most a quarter of MaxElevationSteps (at
            // least 2 steps). Example: with 20 steps the drop is 5. On island maps the mouth is
            // forced to the sea level so the river meets the sea flush.
            StampChannelWithCrossWidth(hydro, mainRiverPath, mainSteps, wCells, WaterBodyKind.River,
                mainStepLookup, settings.Seed, w, d);

            // Tributaries need the filled lookup, so they run only after the main channel has been
            // stamped.
            if (settings.WaterPreset == AutoWaterPreset.RiverAndTributaries)
            {
                GenerateTributaryStreams(settings, hydro, mainRiverPath, mainStepLookup, origStepFloat, macroStep, cellCost,
                    minMapStep, span, sea, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, w, d);
            }
        }

        /// <summary>
        /// Finds the lowest saddle on each of the four borders, orients the north-south and
        /// east-west pairs from the higher saddle to the lower, and returns one A* path. Which pair
        /// it uses depends on RiverDirection or on comparing path costs.
        /// </summary>
        private static List<GridPt> RouteContinentalRiver(
            TerrainGenSettings settings,
            float[,] macroStep,
            float[,] origStepFloat,
            float[] cellCost,
            float[] gScore,
            int[] cameFrom,
            int[] visitStamp,
            int[] closedStamp,
            MinHeap heap,
            ref int stamp,
            int w,
            int d)
        {
            // Each side gets a different salt, so the hash jitter that breaks ties between similar
            // border cells differs from side to side.
            var northSaddle = PickLowestBorderSaddle(BorderSide.North, macroStep, settings.Seed, 17, w, d);
            var southSaddle = PickLowestBorderSaddle(BorderSide.South, macroStep, settings.Seed, 31, w, d);
            // The start is the higher of the two saddles, so the river runs from the higher border
            // toward the lower one. On equal heights the north saddle is the start.
            bool northHigher = macroStep[northSaddle.X, northSaddle.Z] >= macroStep[southSaddle.X, southSaddle.Z];
            var northToSouthStart = northHigher ? northSaddle : southSaddle;
            var northToSouthEnd = northHigher ? southSaddle : northSaddle;

            var westSaddle = PickLowestBorderSaddle(BorderSide.West, macroStep, settings.Seed, 43, w, d);
            var eastSaddle = PickLowestBorderSaddle(BorderSide.East, macroStep, settings.Seed, 59, w, d);
            bool westHigher = macroStep[westSaddle.X, westSaddle.Z] >= macroStep[eastSaddle.X, eastSaddle.Z];
            var eastToWestStart = westHigher ? westSaddle : eastSaddle;
            var eastToWestEnd = westHigher ? eastSaddle : westSaddle;

            // A fixed direction routes only the matching axis, whatever its cost.
            if (settings.RiverDirection == RiverFlowDirection.TopToBottom)
                return FindLowestValleyPath(northToSouthStart, northToSouthEnd, origStepFloat, cellCost,
                    w, d, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, out _);
            if (settings.RiverDirection == RiverFlowDirection.Horizontal)
                return FindLowestValleyPath(eastToWestStart, eastToWestEnd, origStepFloat, cellCost,
                    w, d, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, out _);

            // Otherwise both axes are routed. Each cost is divided by the length of the axis it
            // crosses (d for north-south, w for east-west), so a longer crossing is not rejected
            // just for being longer.
            var pathNS = FindLowestValleyPath(northToSouthStart, northToSouthEnd, origStepFloat, cellCost,
                w, d, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, out float costNS);
            var pathEW = FindLowestValleyPath(eastToWestStart, eastToWestEnd, origStepFloat, cellCost,
                w, d, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, out float costEW);
            float normNS = costNS / Math.Max(1f, d);
            float normEW = costEW / Math.Max(1f, w);
            // A seeded factor of 0.93 plus 0.14 times a hash scales the north-south score, so
            // near-equal axes are settled by the seed. Example: normNS 50 and normEW 50 with a
            // factor of 1.05 gives 52.5 > 50, so east-west wins. Exact ties go to north-south.
            float noise = 0.93f + PerlinNoise2D.Hash01(settings.Seed, 7, 13, 91) * 0.14f;
            return normNS * noise <= normEW ? pathNS : pathEW;
        }

        /// <summary>
        /// Picks an inland spring at mid height, routes it by A* to the lowest saddle on a chosen
        /// border, and cuts the path off once it has run into the sea.
        /// </summary>
        private static List<GridPt>? RouteIslandEstuaryRiver(
            TerrainGenSettings settings,
            HydrologyResult hydro,
            float[,] macroStep,
            float[,] origStepFloat,
            float[] cellCost,
            float[] gScore,
            int[] cameFrom,
            int[] visitStamp,
            int[] closedStamp,
            MinHeap heap,
            ref int stamp,
            int w,
            int d)
        {
            // Restrict interior spring to the middle third so the river has room to travel
            int innerMinX = Math.Clamp((int)(w * 0.34f), 1, w - 2);
            // Example for w = 60: x runs from 20 to 39. The clamps keep the box at least one cell
            // away from each border even on tiny maps.
            int innerMaxX = Math.Clamp((int)(w * 0.66f), innerMinX, w - 2);
            int innerMinZ = Math.Clamp((int)(d * 0.34f), 1, d - 2);
            int innerMaxZ = Math.Clamp((int)(d * 0.66f), innerMinZ, d - 2);

            // If every candidate is water or forced dry, the spring stays at the map centre.
            var bestSpring = new GridPt(w / 2, d / 2);
            float bestCost = float.MaxValue;
            // Target spring height is the water level plus 28% of the elevation range, at least
            // 1.5 steps. The spring therefore sits on mid slopes rather than on peaks or at the
            // shore.
            float targetMid = settings.WaterLevelStep + Math.Max(1.5f, settings.MaxElevationSteps * 0.28f);

            for (int z = innerMinZ; z <= innerMaxZ; z++)
                for (int x = innerMinX; x <= innerMaxX; x++)
                {
                    if (hydro.IsWater[x, z] || hydro.ForcedDry[x, z]) continue;
                    // Distance from the target height, plus up to 0.5 of seeded jitter, so equally
                    // suitable cells are chosen by seed rather than by scan order.
                    float diff = Math.Abs(macroStep[x, z] - targetMid)
                                 + PerlinNoise2D.Hash01(settings.Seed, x, z, 103) * 0.5f;
                    if (diff < bestCost)
                    {
                        bestCost = diff;
                        bestSpring = new GridPt(x, z);
                    }
                }

            BorderSide outletSide;
            // A fixed direction picks one of its two sides by the seed's lowest bit. Free
            // direction uses bits 2-3 of |Seed| as an index into BorderSide, whose declaration
            // order West, East, South, North maps 0..3.
            if (settings.RiverDirection == RiverFlowDirection.TopToBottom)
                outletSide = (settings.Seed & 1) == 0 ? BorderSide.South : BorderSide.North;
            else if (settings.RiverDirection == RiverFlowDirection.Horizontal)
                outletSide = (settings.Seed & 1) != 0 ? BorderSide.West : BorderSide.East;
            else
                outletSide = (BorderSide)((Math.Abs(settings.Seed) >> 2) & 3);

            // A different salt from the continental picks keeps this outlet's jitter separate from
            // theirs.
            var outlet = PickLowestBorderSaddle(outletSide, macroStep, settings.Seed, 127, w, d);

            var rawPath = FindLowestValleyPath(bestSpring, outlet, origStepFloat, cellCost,
                w, d, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, out _);

            // The path is kept up to and including the second sea-flooded (Natural) cell it
            // reaches, so the river ends just inside the sea instead of running along under it to
            // the border. The count is of cells, not of separate water bodies.
            var truncated = new List<GridPt>(rawPath.Count);
            int lakesEntered = 0;
            foreach (var pt in rawPath)
            {
                truncated.Add(pt);
                if (hydro.IsWater[pt.X, pt.Z] && hydro.WaterKind[pt.X, pt.Z] == WaterBodyKind.Natural)
                {
                    lakesEntered += 1;
                    if (lakesEntered >= 2)
                        break;
                }
            }

            return truncated;
        }

        /// <summary>
        /// Adds up to three one-cell streams that feed a given channel. Mouths are chosen in a
        /// distance band beside the channel, alternating sides, and each mouth is routed by A* to a
        /// point on the middle stretch of the channel. The route is cut off where it first meets
        /// water and is stamped as Stream, so existing river cells are not overwritten.
        /// </summary>
        private static void GenerateTributaryStreams(
            TerrainGenSettings settings,
            HydrologyResult hydro,
            List<GridPt> mainRiverPath,
            int[,] riverStepLookup,
            float[,] origStepFloat,
            float[,] macroStep,
            float[] cellCost,
            float minMapStep,
            float span,
            int minFloorStep,
            float[] gScore,
            int[] cameFrom,
            int[] visitStamp,
            int[] closedStamp,
            MinHeap heap,
            ref int stamp,
            int w,
            int d)
        {
            int minSpan = Math.Min(w, d);
            // Stream count by the shorter map side: under 44 gives 1, under 92 gives 2, otherwise
            // 3.
            int streamCount = minSpan < 44 ? 1 : (minSpan < 92 ? 2 : 3);
            // A main path shorter than 8 cells is too short for side streams.
            if (mainRiverPath.Count < 8) return;

            // Main-path proximity BFS (orthogonal steps) for tributary mouth falloff
            var proximity = new int[w, d];
            // Multi-source BFS: every main-path cell starts at 0, and each other cell gets its
            // 4-neighbour step count to the nearest path cell over the whole grid. Water does not
            // block it.
            var queue = new Queue<GridPt>(mainRiverPath.Count * 2);
            for (int z = 0; z < d; z++)
                for (int x = 0; x < w; x++) proximity[x, z] = -1;

            foreach (var pt in mainRiverPath)
            {
                if (proximity[pt.X, pt.Z] == -1)
                {
                    proximity[pt.X, pt.Z] = 0;
                    queue.Enqueue(pt);
                }
            }
            while (queue.Count > 0)
            {
                var pt = queue.Dequeue();
                int nextDist = proximity[pt.X, pt.Z] + 1;
                for (int k = 0; k < 4; k++)
                {
                    int nx = pt.X + OrthoDx[k];
                    int nz = pt.Z + OrthoDz[k];
                    if ((uint)nx < (uint)w && (uint)nz < (uint)d && proximity[nx, nz] == -1)
                    {
                        proximity[nx, nz] = nextDist;
                        queue.Enqueue(new GridPt(nx, nz));
                    }
                }
            }

            var start = mainRiverPath[0];
            var end = mainRiverPath[mainRiverPath.Count - 1];
            // Direction from the river's first cell to its last. A cross product with it below
            // tells which side of the river a candidate lies on.
            float dirX = end.X - start.X;
            float dirZ = end.Z - start.Z;

            // Confluence band along the mainstem — narrower = tributaries look "near" the river
            int minDistBand = Math.Max(5, (int)Math.Round(minSpan * 0.20f));
            // Example for a shorter side of 64: mouths must be 13 to 33 orthogonal steps from the
            // river, the scan keeps 5 cells off the borders, and it samples every 2nd cell.
            int maxDistBand = Math.Max(minDistBand + 4, (int)Math.Round(minSpan * 0.52f));
            int minSpacing = Math.Max(2, minSpan / 12);
            int sampleStep = Math.Max(1, minSpan / 32);
            var confluencesUsed = new List<GridPt>(streamCount);

            for (int s = 0; s < streamCount; s++)
            {
                // Even-numbered streams aim for one side and odd ones for the other. Seed bit 2
                // flips both, so the first two streams land on opposite banks.
                int targetSide = (s % 2 == 0) ? 1 : -1;
                if ((settings.Seed & 2) != 0) targetSide = -targetSide;

                float bestCost = float.MaxValue;
                bool found = false;
                GridPt bestStart = default;

                for (int z = minSpacing; z < d - minSpacing; z += sampleStep)
                {
                    for (int x = minSpacing; x < w - minSpacing; x += sampleStep)
                    {
                        if (hydro.IsWater[x, z] || hydro.ForcedDry[x, z]) continue;
                        int dist = proximity[x, z];
                        if (dist < minDistBand || dist > maxDistBand) continue;

                        bool tooClose = false;
                        for (int i = 0; i < confluencesUsed.Count; i++)
                        {
                            int dx = x - confluencesUsed[i].X;
                            int dz = z - confluencesUsed[i].Z;
                            // A candidate is rejected when it lies within 0.28 of the shorter side
                            // of a start already used, so streams spread apart. Example: 17.92
                            // cells on a 64-cell side.
                            if (dx * dx + dz * dz < (float)(minSpan * 0.28f) * (minSpan * 0.28f))
                            {
                                tooClose = true;
                                break;
                            }
                        }
                        if (tooClose) continue;

                        // The sign of the 2D cross product of the river direction with the offset
                        // from the river start gives the side: 0 or more is +1 and negative is -1.
                        float cross = dirX * (z - start.Z) - dirZ * (x - start.X);
                        int thisSide = cross >= 0f ? 1 : -1;
                        // The side preference applies only to the first two streams. A third
                        // stream may start on either bank.
                        float sidePenalty = (s < 2 && thisSide != targetSide) ? 4.5f : 0f;

                        float terrainFactor = PerlinNoise2D.Clamp01((macroStep[x, z] - minMapStep) / span);
                        // Cost favours mid-height ground near 0.44 of the normalised range and
                        // adds a steep penalty above 0.72. Example: at 0.8, |0.36| * 6 = 2.16 plus
                        // 0.08 * 25 = 2.0, giving 4.16 before the side penalty and up to 1.4 of
                        // jitter.
                        float cost = Math.Abs(terrainFactor - 0.44f) * 6f
                                   + (terrainFactor > 0.72f ? (terrainFactor - 0.72f) * 25f : 0f)
                                   + sidePenalty
                                   + PerlinNoise2D.Hash01(settings.Seed, x, z, 211 + s * 37) * 1.4f;

                        if (cost < bestCost)
                        {
                            bestCost = cost;
                            bestStart = new GridPt(x, z);
                            found = true;
                        }
                    }
                }

                // With no candidate this stream is skipped and no start is recorded, so later
                // streams are unaffected.
                if (!found) continue;

                confluencesUsed.Add(bestStart);

                // The join point is searched between 25% and 85% of the main path, so streams do
                // not meet the river at its source or right at its mouth.
                int idxS = Math.Clamp((int)(mainRiverPath.Count * 0.25f), 0, mainRiverPath.Count - 1);
                int idxE = Math.Clamp((int)(mainRiverPath.Count * 0.85f), idxS, mainRiverPath.Count - 1);
                var bestTarget = mainRiverPath[(idxS + idxE) / 2];
                float closestToStart = float.MaxValue;

                // About 16 samples over that stretch. Example: a 100-cell path samples indexes 25,
                // 28, ..., 85.
                for (int k = idxS; k <= idxE; k += Math.Max(1, (idxE - idxS) / 16))
                {
                    var t = mainRiverPath[k];
                    float dxT = t.X - bestStart.X;
                    float dzT = t.Z - bestStart.Z;
                    float d2t = (float)Math.Sqrt(dxT * dxT + dzT * dzT);
                    // The bonus term shrinks toward the mouth, so for equal straight-line distance
                    // a join further downstream wins. Example on a 64-cell side: index 25 of 100
                    // adds 8.61, index 85 adds 1.63.
                    float downstreamFactor = (1f - k / (float)Math.Max(1, mainRiverPath.Count - 1)) * (minSpan * 0.18f);
                    float score = d2t + downstreamFactor;
                    if (score < closestToStart)
                    {
                        closestToStart = score;
                        bestTarget = t;
                    }
                }

                var tribPath = FindLowestValleyPath(bestStart, bestTarget, origStepFloat, cellCost,
                    w, d, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, out _);

                // Fewer than three cells cannot form a visible stream, so it is dropped.
                if (tribPath == null || tribPath.Count < 3) continue;

                // The route is cut at the first cell that is already river (it takes that cell's
                // recorded step) or any other water (it takes the rounded surface). If it never
                // meets either, joinStep stays at the floor.
                var truncated = new List<GridPt>(tribPath.Count);
                int joinStep = minFloorStep;
                foreach (var pt in tribPath)
                {
                    truncated.Add(pt);
                    if (riverStepLookup[pt.X, pt.Z] >= 0)
                    {
                        joinStep = riverStepLookup[pt.X, pt.Z];
                        break;
                    }
                    if (hydro.IsWater[pt.X, pt.Z])
                    {
                        joinStep = Math.Max(0, (int)Math.Round(hydro.StepFloat[pt.X, pt.Z]));
                        break;
                    }
                }

                // A stream may fall at most 3 steps, and its last cell is forced to the join
                // level, so it enters the river without a step up or down.
                int[] tribSteps = ComputeMonotonicChannelSteps(truncated, origStepFloat, macroStep, joinStep,
                    maxTotalDrop: 3,
                    carveDepth: 0.95f,
                    forcedDownstreamStep: joinStep);

                // Width 1 keeps streams one cell wide. Mixing the stream index into the seed
                // varies the stamp seed from stream to stream.
                StampChannelWithCrossWidth(hydro, truncated, tribSteps, 1, WaterBodyKind.Stream,
                    null, settings.Seed ^ (1311 + s * 97), w, d);
            }
        }

        /// <summary>
        /// Places up to three lakes in separated low spots, fills each to one level, orders them
        /// from the highest level toward the lowest border exit, and joins neighbours with
        /// connectors. An outlet river runs from the last lake to the border. basinMask and isLake
        /// are scratch grids reused for every lake and cleared box by box.
        /// </summary>
        private static void GenerateLakeland(
            TerrainGenSettings settings,
            HydrologyResult hydro,
            float[,] origStepFloat,
            float[,] macroStep,
            float[] cellCost,
            int minFloorStep,
            bool bordersFlooded,
            float[] gScore,
            int[] cameFrom,
            int[] visitStamp,
            int[] closedStamp,
            MinHeap heap,
            ref int stamp,
            int w,
            int d)
        {
            int span = Math.Min(w, d);
            // Lake count by the shorter map side: under 36 gives 1, under 76 gives 2, otherwise 3.
            int lakeCount = span < 36 ? 1 : (span < 76 ? 2 : 3);

            // Carve depth grows with map size between 1.2 and 3 steps. Any side of 9 or more gives
            // 3.
            float carveDepth = Math.Min(3f, Math.Max(1.2f, span * 0.35f));
            // Largest lake radius: 13.5% of the shorter side, clamped between the carve depth and
            // 11.5. Example: a 64-cell side gives 8.64.
            float maxBasin = PerlinNoise2D.Clamp(span * 0.135f, carveDepth, 11.5f);
            int minMargin = w <= 5 ? 1 : 2;
            int minMarginZ = d <= 5 ? 1 : 2;
            int marginMaxX = Math.Max(minMargin, (w - 1) / 3);
            int marginMaxZ = Math.Max(minMarginZ, (d - 1) / 3);
            // Margin keeps lake centres a full radius plus 3 cells from the border, capped at a
            // third of the axis. Example for 64: ceil(11.64) = 12, with a cap of 21, so centres
            // are scanned from 12 to 51.
            int marginX = Math.Clamp((int)Math.Ceiling(maxBasin + 3f), minMargin, marginMaxX);
            int marginZ = Math.Clamp((int)Math.Ceiling(maxBasin + 3f), minMarginZ, marginMaxZ);
            // Centres of different lakes must be at least 36% of the shorter side apart. Example:
            // 23.04 cells on a 64-cell side.
            float minSeparation = span * 0.36f;
            int step = Math.Max(1, span / 36);

            var noise = new PerlinNoise2D(settings.Seed ^ 0x6C1E49B3);
            var lakes = new List<LakeBasin>(lakeCount);
            var basinMask = new bool[w, d];
            var isLake = new bool[w, d];

            for (int lakeIdx = 0; lakeIdx < lakeCount; lakeIdx++)
            {
                // Each lake takes the lowest smoothed cell, with up to 0.45 of jitter, that is dry
                // and far enough from the lakes already placed.
                float bestMacro = float.MaxValue;
                int bx = -1;
                int bz = -1;

                for (int z = marginZ; z < d - marginZ; z += step)
                {
                    for (int x = marginX; x < w - marginX; x += step)
                    {
                        if (hydro.IsWater[x, z] || hydro.ForcedDry[x, z]) continue;

                        bool tooClose = false;
                        foreach (var previous in lakes)
                        {
                            float dx = x - previous.CenterX;
                            float dz = z - previous.CenterZ;
                            if ((dx * dx + dz * dz) < minSeparation * minSeparation)
                            {
                                tooClose = true;
                                break;
                            }
                        }
                        if (tooClose) continue;

                        float localMinMacro = macroStep[x, z]
                                              + PerlinNoise2D.Hash01(settings.Seed, x, z, 313 + lakeIdx * 41) * 0.45f;
                        if (localMinMacro < bestMacro)
                        {
                            bestMacro = localMinMacro;
                            bx = x;
                            bz = z;
                        }
                    }
                }

                // With no valid centre left, no further lakes are tried.
                if (bx < 0) break;

                // Later lakes are smaller: 108%, 86%, then 74% of the base radius. A rejected lake
                // still uses up its index, so the next lake is sized as the later one.
                float sizeScale = lakeIdx switch
                {
                    0 => 1.08f,
                    1 => 0.86f,
                    _ => 0.74f
                };
                float depthScale = sizeScale;
                // basinDepth is used as the lake radius in cells. Example on a 64-cell side for
                // lake 0: max(2.6, 8.64 * 1.08 = 9.33) = 9.33.
                float basinDepth = Math.Max(Math.Min(2.6f, Math.Max(1.1f, span * 0.32f)), maxBasin * depthScale);
                // The work box spans 1.65 radii, which is enough for the rim noise to push the
                // edge out by 36%. The box is clamped one cell inside the grid, so a lake never
                // touches the outer ring.
                int compactRadius = (int)Math.Ceiling(basinDepth * 1.65f);
                int minX = Math.Max(1, bx - compactRadius);
                int maxX = Math.Min(w - 2, bx + compactRadius);
                int minZ = Math.Max(1, bz - compactRadius);
                int maxZ = Math.Min(d - 2, bz + compactRadius);
                // Cells whose smoothed height is more than a quarter of the elevation range (at
                // least 2 steps) above the centre are left out, so the lake does not climb onto
                // nearby hills.
                float interiorCeiling = macroStep[bx, bz] + Math.Max(2f, settings.MaxElevationSteps * 0.25f);

                var rawHeights = new List<float>(128);
                for (int z = minZ; z <= maxZ; z++)
                {
                    for (int x = minX; x <= maxX; x++)
                    {
                        // Both scratch grids are reset inside this box before use. They still hold
                        // nothing from earlier lakes, because each lake clears its own box when it
                        // finishes.
                        basinMask[x, z] = false;
                        isLake[x, z] = false;
                        if (hydro.ForcedDry[x, z]) continue;

                        float dx = x - bx;
                        float dz = z - bz;
                        float dist = (float)Math.Sqrt(dx * dx + dz * dz);
                        float rimNoise = (noise.SampleWarpedFbm01(
                            x + lakeIdx * 53f,
                            z + lakeIdx * 29f,
                            Math.Max(5f, basinDepth * 1.35f),
                            2,
                            0.5f,
                            2f,
                            0.45f) - 0.5f) * 0.72f;
                        // Noise scales the radius by 0.64 to 1.36, giving an irregular shore
                        // instead of a circle.
                        float boundaryRadius = basinDepth * (1f + rimNoise);

                        if (dist > boundaryRadius || macroStep[x, z] > interiorCeiling) continue;
                        basinMask[x, z] = true;
                        rawHeights.Add(origStepFloat[x, z]);
                    }
                }

                // A lake needs at least 4 candidate cells on any map whose shorter side is 5 or
                // more. Otherwise the box is cleared and the next lake is tried.
                int minLakeCells = Math.Min(4, Math.Max(2, span - 1));
                if (rawHeights.Count < minLakeCells)
                {
                    ClearMaskBox(basinMask, minX, maxX, minZ, maxZ);
                    continue;
                }

                // Only cells 4-connected to the centre stay, and small notches are filled, so one
                // lake never splits into separate pools.
                ExtractConnectedLakeAndFillPinholeInto(basinMask, isLake, bx, bz, minX, maxX, minZ, maxZ, hydro.ForcedDry, w, d);

                rawHeights.Sort();
                // The surface comes from the 18th-percentile height of the candidate cells,
                // lowered by 0.85 and rounded, and it never goes below the floor. Example: 20
                // sorted heights, index 3 = 6.4, gives round(5.55) = 6.
                float source = rawHeights[Math.Clamp((int)(rawHeights.Count * 0.18f), 0, rawHeights.Count - 1)];
                int lakeStep = Math.Max(minFloorStep, (int)Math.Round(source - 0.85f));
                var basin = new LakeBasin
                {
                    CenterX = bx,
                    CenterZ = bz,
                    LakeStep = lakeStep
                };

                // Only the connected lake cells are written. They become Lake water at one flat
                // level.
                for (int z = minZ; z <= maxZ; z++)
                {
                    for (int x = minX; x <= maxX; x++)
                    {
                        if (!isLake[x, z]) continue;
                        basin.Cells.Add(new GridPt(x, z));
                        hydro.IsWater[x, z] = true;
                        hydro.WaterKind[x, z] = WaterBodyKind.Lake;
                        hydro.StepFloat[x, z] = lakeStep;
                        if (lakeStep > hydro.MaxWaterStep) hydro.MaxWaterStep = lakeStep;
                    }
                }

                // Rim cells are lake cells with an in-grid orthogonal neighbour outside the lake.
                // Connectors and the outlet start from them, so channels leave the lake at its
                // shore.
                for (int i = 0; i < basin.Cells.Count; i++)
                {
                    var pt = basin.Cells[i];
                    for (int k = 0; k < 4; k++)
                    {
                        int nx = pt.X + OrthoDx[k];
                        int nz = pt.Z + OrthoDz[k];
                        if ((uint)nx < (uint)w && (uint)nz < (uint)d && !isLake[nx, nz])
                        {
                            basin.RimCells.Add(pt);
                            break;
                        }
                    }
                }

                // Clearing only this box resets everything the lake touched, which keeps the
                // shared scratch grids empty for the next lake.
                ClearMaskBox(basinMask, minX, maxX, minZ, maxZ);
                ClearMaskBox(isLake, minX, maxX, minZ, maxZ);

                if (basin.Cells.Count > 0) lakes.Add(basin);
            }

            // If no lake was placed, no connectors or outlet are built.
            if (lakes.Count == 0) return;

            // River outlet toward lowest overall border saddle
            int refX = 0, refZ = 0;
            // The integer average of the lake centres is the reference point for choosing the
            // border exit.
            for (int i = 0; i < lakes.Count; i++)
            {
                refX += lakes[i].CenterX;
                refZ += lakes[i].CenterZ;
            }
            refX /= lakes.Count;
            refZ /= lakes.Count;

            // Only the exit point is used here; the returned side is discarded.
            PickLowestOverallBorderSaddle(settings, macroStep, refX, refZ, w, d, out var borderExit);

            // Lakes whose levels differ by 2 or more are ordered highest first. Closer levels are
            // ordered by distance to the exit, farthest first, with level as the tie-break. The
            // chain therefore runs from a head lake toward the exit.
            lakes.Sort((a, b) =>
            {
                int lvlCmp = b.LakeStep.CompareTo(a.LakeStep);
                if (Math.Abs(a.LakeStep - b.LakeStep) >= 2 && lvlCmp != 0)
                    return lvlCmp;

                float da = Heuristic(a.CenterX, a.CenterZ, borderExit.X, borderExit.Z);
                float db = Heuristic(b.CenterX, b.CenterZ, borderExit.X, borderExit.Z);
                int distCmp = db.CompareTo(da);
                return distCmp != 0 ? distCmp : lvlCmp;
            });

            // Monotonic lake surfaces: first lake is highest/head, later lakes are never higher
            for (int i = 1; i < lakes.Count; i++)
            {
                // After sorting, each lake is lowered to at most the level of the lake before it,
                // and its cells are rewritten, so the surfaces never rise along the chain.
                if (lakes[i].LakeStep > lakes[i - 1].LakeStep)
                {
                    lakes[i].LakeStep = lakes[i - 1].LakeStep;
                    for (int k = 0; k < lakes[i].Cells.Count; k++)
                    {
                        var pt = lakes[i].Cells[k];
                        hydro.StepFloat[pt.X, pt.Z] = lakes[i].LakeStep;
                    }
                }
            }

            // Each consecutive pair is joined from the closest pair of rim cells. The connector is
            // one cell narrower than the river setting (at least 1) and counts as River only when
            // 2 or more cells wide.
            for (int i = 0; i + 1 < lakes.Count; i++)
            {
                var a = lakes[i];
                var b = lakes[i + 1];
                PickClosestRimPair(a, b, out var rimA, out var rimB);
                var path = FindLowestValleyPath(rimA, rimB, origStepFloat, cellCost,
                    w, d, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, out _);

                int width = Math.Max(1, settings.RiverWidthCells - 1);
                var kind = width >= 2 ? WaterBodyKind.River : WaterBodyKind.Stream;
                // The connector steps fall evenly from the upper lake's level to the lower one's
                // and never rise.
                int[] steps = ComputeLakeToTargetSteps(path, a.LakeStep, b.LakeStep);
                StampLakeConnector(hydro, path, steps, width, kind, settings.Seed ^ (1905 + i * 53), w, d);
            }

            var lastLake = lakes[lakes.Count - 1];
            // The outlet starts at the last lake's rim cell nearest the exit and ends on the
            // border.
            var finalPath = FindLowestValleyPath(PickRimClosestTo(lastLake, borderExit), borderExit, origStepFloat, cellCost,
                w, d, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, out _);
            // On an island map the outlet runs down to the floor. Otherwise it ends 1.2 below the
            // exit's smoothed height, rounded, but no higher than the lake. Example: lake 6 and
            // exit 4.5 give round(3.3) = 3.
            int outletFloor = bordersFlooded
                ? minFloorStep
                : Math.Max(minFloorStep, Math.Min(lastLake.LakeStep, (int)Math.Round(macroStep[borderExit.X, borderExit.Z] - 1.2f)));
            int[] outletSteps = ComputeLakeToTargetSteps(finalPath, lastLake.LakeStep, outletFloor);
            StampLakeConnector(hydro, finalPath, outletSteps, settings.RiverWidthCells, WaterBodyKind.River,
                settings.Seed ^ 2483, w, d);
        }

        // ------------------------------------------------------------------ //
        // SEACOAST / GREAT LAKE — interior depth follows presentation side
        // ------------------------------------------------------------------ //

        private static BorderSide PickBestWaterEdgeSide(TerrainGenSettings settings, float[,] macroStep, int w, int d)
        {
            // Picks the border for a great lake or sea. Each candidate side scores the average
            // smoothed height of the line one cell in from that border, plus up to 0.85 of seeded
            // jitter, and the lowest score wins. RiverDirection limits the candidates to one axis.
            BorderSide[] candidates;
            if (settings.RiverDirection == RiverFlowDirection.TopToBottom)
            {
                candidates = new[] { BorderSide.South, BorderSide.North };
            }
            else if (settings.RiverDirection == RiverFlowDirection.Horizontal)
            {
                candidates = new[] { BorderSide.East, BorderSide.West };
            }
            else
            {
                candidates = new[] { BorderSide.South, BorderSide.East, BorderSide.North, BorderSide.West };
            }

            var best = candidates[0];
            float bestScore = float.MaxValue;
            foreach (var side in candidates)
            {
                // Sample count is the border's length: d for the west and east sides, w for the
                // south and north sides.
                int len = side == BorderSide.West || side == BorderSide.East ? d : w;
                float avgMacro = 0f;
                int n = 0;
                for (int i = 0; i < len; i++)
                {
                    // The second row or column in from the border is sampled rather than the outer
                    // one.
                    int x = side switch
                    {
                        BorderSide.East => Math.Max(0, w - 2),
                        BorderSide.West => 1,
                        _ => i
                    };
                    int z = side switch
                    {
                        BorderSide.North => Math.Max(0, d - 2),
                        BorderSide.South => 1,
                        _ => i
                    };
                    avgMacro += macroStep[x, z];
                    n++;
                }
                float avgNorm = n > 0 ? avgMacro / n : 0f;
                // The jitter depends on the seed, the side and the map width, so near-equal
                // borders are chosen consistently for a given seed and size.
                float jitter = PerlinNoise2D.Hash01(settings.Seed, (int)side * 19 + 3, w, 613) * 0.85f;
                float score = avgNorm + jitter;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = side;
                }
            }
            return best;
        }

        /// <summary>
        /// Maps a cell to the chosen edge's frame. inland01 is 0 on that edge and 1 on the opposite
        /// edge, and along01 runs along the edge. Example: for South with d = 51, a cell at z = 10
        /// has inland01 0.2.
        /// </summary>
        private static void ComputeEdgeCoordinates(BorderSide edgeSide, int gx, int gz, int w, int d,
            out float inland01, out float along01)
        {
            // gx, gz are interior grid cell coordinates (0 .. w-1, 0 .. d-1)
            float alongX = w > 1 ? (float)gx / (w - 1) : 0.5f;
            float alongZ = d > 1 ? (float)gz / (d - 1) : 0.5f;

            // The north and east edges count inland from the far end, so 0 always means "on the
            // water side".
            switch (edgeSide)
            {
                case BorderSide.South:
                    inland01 = alongZ;
                    along01 = alongX;
                    break;
                case BorderSide.North:
                    inland01 = 1f - alongZ;
                    along01 = alongX;
                    break;
                case BorderSide.West:
                    inland01 = alongX;
                    along01 = alongZ;
                    break;
                default: // East
                    inland01 = 1f - alongX;
                    along01 = alongZ;
                    break;
            }
        }

        /// <summary>
        /// Floods a lake along one border. A noisy boundary sets how far the water reaches inland,
        /// a smoothstep ramp lowers the land behind it toward the lake level, the connected water
        /// is extracted from a seed near the edge, and an inflow river is routed in from the
        /// opposite border. The lowered heights are written into origStepFloat and macroStep as
        /// well, so later routing sees the shaped slope.
        /// </summary>
        private static void GenerateGreatBorderLake(
            TerrainGenSettings settings,
            HydrologyResult hydro,
            float[,] origStepFloat,
            float[,] macroStep,
            float[] cellCost,
            int minFloorStep,
            float[] gScore,
            int[] cameFrom,
            int[] visitStamp,
            int[] closedStamp,
            MinHeap heap,
            ref int stamp,
            int w,
            int d)
        {
            // Two separate noise fields shape the boundary: a warped one for large bays and a
            // finer one for small wiggles.
            var edgeSide = PickBestWaterEdgeSide(settings, macroStep, w, d);
            var edgeNoise = new PerlinNoise2D(settings.Seed ^ 0x52A91E47);
            var coastNoise = new PerlinNoise2D(settings.Seed ^ 0x1D8C472B);

            // alongLen is the grid length on the inland axis (d for a south or north edge).
            // inland01 * (alongLen - 1) is therefore the number of cells from the water edge.
            int alongLen = edgeSide == BorderSide.South || edgeSide == BorderSide.North ? d : w;
            int inlandLen = edgeSide == BorderSide.South || edgeSide == BorderSide.North ? w : d;

            float coastScale = 24f;
            // Example with alongLen 64: maxInlandDepth 26.46, minDepth 6, depth clamp(16.64, 6,
            // 26.46) = 16.64, and rimWidth 14.08.
            float maxInlandDepth = Math.Max(1.2f, (alongLen - 1) * 0.42f);
            float minDepth = Math.Min(6f, Math.Max(1f, (alongLen - 1) * 0.2f));
            float depth = PerlinNoise2D.Clamp(alongLen * 0.26f, minDepth, Math.Min(40f, maxInlandDepth));
            float rimWidth = PerlinNoise2D.Clamp(alongLen * 0.22f,
                Math.Min(8f, Math.Max(1.5f, alongLen * 0.22f)), 34f);

            // Pick a coastline position roughly in the middle-ish third of the edge
            float coastTarget = 0.38f + PerlinNoise2D.Hash01(settings.Seed, 17, 29, 701) * 0.24f;

            // Compute a water level from the shallowest portion of the edge band
            var edgeHeights = new List<float>(inlandLen * 3);
            // The level is sampled from cells within 90% of the reach and within 0.42 of
            // coastTarget, a seeded point between 0.38 and 0.62 along the edge, so the water
            // follows the heights where the lake actually sits.
            for (int z = 0; z < d; z++)
            {
                for (int x = 0; x < w; x++)
                {
                    ComputeEdgeCoordinates(edgeSide, x, z, w, d, out float inland01, out float along01);
                    float edgeInlandDepth = inland01 * Math.Max(1, alongLen - 1);
                    if (edgeInlandDepth > depth * 0.9f) continue;
                    if (Math.Abs(along01 - coastTarget) > 0.42f) continue;
                    edgeHeights.Add(origStepFloat[x, z]);
                }
            }
            edgeHeights.Sort();

            // The 16th percentile picks a low but not extreme height. With no samples the floor is
            // used.
            float waterSourceStep = edgeHeights.Count > 0
                ? edgeHeights[Math.Clamp((int)(edgeHeights.Count * 0.16f), 0, edgeHeights.Count - 1)]
                : minFloorStep;

            // The lake level is 65% of that height, rounded, capped at a quarter of the elevation
            // range (at least floor + 1), and never below the floor. Example: floor 0, 20 steps
            // and a sample of 6 give min(5, round(3.9) = 4) = 4.
            int sea = Math.Max(minFloorStep, Math.Min(
                Math.Max(minFloorStep + 1, settings.MaxElevationSteps / 4),
                (int)Math.Round(waterSourceStep * 0.65f)));

            // FIRST PASS: shape the shore slope and mark cells within reach of the border
            var rawWaterMask = new bool[w, d];
            int seedX = w / 2;
            int seedZ = d / 2;
            float bestSeedScore = float.MaxValue;

            for (int z = 0; z < d; z++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (hydro.ForcedDry[x, z]) continue;

                    ComputeEdgeCoordinates(edgeSide, x, z, w, d, out float inland01, out float along01);
                    float edgeInlandDepth = inland01 * Math.Max(1, alongLen - 1);
                    // edgeStrength is 1 at coastTarget and falls with distance along the edge, but
                    // never below 0.45, so the water reaches furthest inland near the middle of
                    // the coast.
                    float offAxis = Math.Abs(along01 - coastTarget) / 0.58f;
                    float edgeStrength = Math.Max(0.45f, 1f - offAxis * offAxis * 0.45f);

                    // The large noise moves the boundary by up to ±26% of depth, the fine wave by
                    // up to ±11%.
                    float boundaryNoise = (edgeNoise.SampleWarpedFbm01(
                        x, z,
                        coastScale,
                        3,
                        0.5f,
                        2f,
                        0.45f) - 0.5f) * (depth * 0.52f);
                    float coastWave = (coastNoise.SampleFbm01(
                        x + 31f,
                        z + 17f,
                        10f,
                        2, 0.5f, 2f) - 0.5f) * (depth * 0.22f);
                    // Boundary limits: at least 0.8 to 3.5 cells from the edge, and at most 52% of
                    // the inland axis, so the lake never covers more than about half the map.
                    float minBoundary = Math.Min(3.5f, Math.Max(0.8f, depth * 0.65f));
                    float maxBoundary = Math.Max(minBoundary, (alongLen - 1) * 0.52f);
                    float boundary = PerlinNoise2D.Clamp(
                        (depth + boundaryNoise + coastWave) * edgeStrength,
                        minBoundary,
                        maxBoundary);

                    // Cells up to rimWidth beyond the boundary form the slope zone. There land is
                    // pulled toward the lake level and can only go down.
                    float slopeLimit = boundary + rimWidth;
                    if (edgeInlandDepth < slopeLimit)
                    {
                        // The ramp starts at 85% of the boundary and spans at least 4 cells.
                        // Example: boundary 10, rim 14, cell at 15 gives t = 6.5 / 15.5 = 0.419
                        // and smoothstep 0.380. A step of 12 over a level of 5 becomes 5 + 7 *
                        // 0.38 = 7.66.
                        float t = PerlinNoise2D.Clamp01((edgeInlandDepth - boundary * 0.85f) / Math.Max(4f, slopeLimit - boundary * 0.85f));
                        float smoothstep = t * t * (3f - 2f * t);
                        float shaped = sea + (hydro.StepFloat[x, z] - sea) * smoothstep;
                        hydro.StepFloat[x, z] = Math.Min(hydro.StepFloat[x, z], shaped);
                        // origStepFloat is the array the caller passed to Generate, so this
                        // lowering persists there and is what A*, force-dry restore and later
                        // reads use.
                        origStepFloat[x, z] = hydro.StepFloat[x, z];
                        macroStep[x, z] = Math.Min(macroStep[x, z], sea + (macroStep[x, z] - sea) * smoothstep);
                    }

                    // High plateaus near the coast pull the water line inward, by up to 20% of
                    // depth, instead of being drowned.
                    float localPlateauPenalty = settings.MaxElevationSteps > 0
                        ? PerlinNoise2D.Clamp01((macroStep[x, z] - sea) / Math.Max(2f, settings.MaxElevationSteps * 0.65f))
                        : 0f;
                    // A floor of min(2.5, 0.8 of the minimum boundary) keeps at least a thin strip
                    // of water along the edge.
                    float connectionDepth = Math.Max(Math.Min(2.5f, minBoundary * 0.8f),
                        boundary - localPlateauPenalty * (depth * 0.2f));

                    if (edgeInlandDepth <= connectionDepth)
                    {
                        rawWaterMask[x, z] = true;
                        // The seed is the water cell closest to the edge and to coastTarget, with
                        // along-edge offset weighted 6, so extraction starts inside the main body.
                        float seedScore = edgeInlandDepth + Math.Abs(along01 - coastTarget) * 6f;
                        if (seedScore < bestSeedScore)
                        {
                            bestSeedScore = seedScore;
                            seedX = x;
                            seedZ = z;
                        }
                    }
                }
            }

            // Only water connected to the seed is kept, with notches filled, over the whole grid.
            // If nothing was marked the seed cell is not in the mask and the result is empty.
            var basinMask = ExtractConnectedLakeAndFillPinhole(
                rawWaterMask, seedX, seedZ,
                0, w - 1, 0, d - 1,
                hydro.ForcedDry, w, d);

            // The lake's cells and rim are recorded in a LakeBasin so the inflow router can aim at
            // the shore.
            var basin = new LakeBasin { CenterX = seedX, CenterZ = seedZ, LakeStep = sea };
            for (int z = 0; z < d; z++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (!basinMask[x, z]) continue;
                    basin.Cells.Add(new GridPt(x, z));
                    hydro.IsWater[x, z] = true;
                    hydro.WaterKind[x, z] = WaterBodyKind.Lake;
                    hydro.StepFloat[x, z] = sea;
                    if (sea > hydro.MaxWaterStep) hydro.MaxWaterStep = sea;
                }
            }

            for (int i = 0; i < basin.Cells.Count; i++)
            {
                var pt = basin.Cells[i];
                for (int k = 0; k < 4; k++)
                {
                    int nx = pt.X + OrthoDx[k];
                    int nz = pt.Z + OrthoDz[k];
                    if ((uint)nx < (uint)w && (uint)nz < (uint)d && !basinMask[nx, nz])
                    {
                        basin.RimCells.Add(pt);
                        break;
                    }
                }
            }

            // An empty basin has no rim cells, and the router then returns without routing.
            RouteInflowRiversToCoastalBody(settings, hydro, basin, edgeSide, sea,
                origStepFloat, macroStep, cellCost, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, w, d);
        }

        /// <summary>
        /// Builds a sea along one border in the same way as the great lake: a noisy boundary, a
        /// shaped shore slope, connected extraction from an edge seed, then one inflow river. It
        /// differs in the level it uses, its extra sine "tide" term, a plateau rule based on
        /// absolute height, and tagging its cells as Sea.
        /// </summary>
        private static void GenerateSeaCoastline(
            TerrainGenSettings settings,
            HydrologyResult hydro,
            float[,] origStepFloat,
            float[,] macroStep,
            float[] cellCost,
            int minFloorStep,
            float[] gScore,
            int[] cameFrom,
            int[] visitStamp,
            int[] closedStamp,
            MinHeap heap,
            ref int stamp,
            int w,
            int d)
        {
            var edgeSide = PickBestWaterEdgeSide(settings, macroStep, w, d);
            var edgeNoise = new PerlinNoise2D(settings.Seed ^ 0x7B3E19A5);
            var coastNoise = new PerlinNoise2D(settings.Seed ^ 0x2F64D813);

            // As in the great lake, alongLen is the inland-axis length and inlandLen the length
            // along the edge.
            int alongLen = edgeSide == BorderSide.South || edgeSide == BorderSide.North ? d : w;
            int inlandLen = edgeSide == BorderSide.South || edgeSide == BorderSide.North ? w : d;
            float maxInlandDepth = Math.Max(1.3f, (alongLen - 1) * 0.44f);
            float minDepth = Math.Min(6f, Math.Max(1f, (alongLen - 1) * 0.22f));
            // Example with alongLen 64: depth clamp(17.92, 6, 27.72) = 17.92 and rimWidth 17.92.
            float depth = PerlinNoise2D.Clamp(alongLen * 0.28f, minDepth, Math.Min(44f, maxInlandDepth));
            float rimWidth = PerlinNoise2D.Clamp(alongLen * 0.28f,
                Math.Min(10f, Math.Max(1.5f, alongLen * 0.28f)), 42f);
            // With the water level enabled the sea sits exactly at it. Otherwise it is at most 2
            // and at most a sixth of the elevation range. Example: 20 steps give min(2, 3) = 2.
            int sea = settings.EnableWaterLevel ? settings.WaterLevelStep : Math.Max(minFloorStep, Math.Min(2, settings.MaxElevationSteps / 6));

            var basinMask = new bool[w, d];
            int seedX = 0;
            int seedZ = 0;
            bool foundSeed = false;
            for (int z = 0; z < d; z++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (hydro.ForcedDry[x, z]) continue;
                    ComputeEdgeCoordinates(edgeSide, x, z, w, d, out float inland01, out float along01);
                    float edgeInlandDepth = inland01 * Math.Max(1, alongLen - 1);
                    // Cell position along the edge, which sets the tide wave's phase.
                    float alongCells = along01 * Math.Max(1, inlandLen - 1);
                    float boundaryNoise = (edgeNoise.SampleWarpedFbm01(
                        x, z,
                        30f,
                        3, 0.5f, 2f, 0.5f) - 0.5f) * (depth * 0.55f);
                    float coastWave = (coastNoise.SampleFbm01(
                        x + 47f,
                        z + 83f,
                        11f,
                        2, 0.5f, 2f) - 0.5f) * (depth * 0.2f);
                    // A sine with a 44-cell period along the coast, an amplitude of 14% of depth
                    // and a phase from the seed's low three bits adds long regular bays.
                    float tideWave = (float)(Math.Sin((alongCells / 44d) * Math.PI * 2d + (settings.Seed & 7) * 0.7) * (depth * 0.14f));
                    // Example for alongLen 64 and depth 17.92: the boundary may run from 9.32 to
                    // 26.52 cells inland.
                    float maxBoundary = Math.Min((alongLen - 1) * 0.52f, depth * 1.48f);
                    float minBoundary = Math.Min(maxBoundary, Math.Max(Math.Min(4f, minDepth * 0.75f), depth * 0.52f));
                    float boundary = PerlinNoise2D.Clamp(
                        depth + boundaryNoise + coastWave + tideWave,
                        minBoundary,
                        maxBoundary);
                    // Absolute smoothed height as a fraction of the elevation range. Above 0.68
                    // the boundary pulls back, so high ground stays out of the sea.
                    float presentationHeight = settings.MaxElevationSteps > 0
                        ? PerlinNoise2D.Clamp01(macroStep[x, z] / Math.Max(1f, settings.MaxElevationSteps))
                        : 0f;
                    float plateauPenalty = presentationHeight > 0.68f
                        ? (presentationHeight - 0.68f) * (depth * 0.45f)
                        : 0f;
                    // At least min(3.5, minBoundary) of sea remains however high the land is.
                    float forcedBoundary = Math.Max(Math.Min(3.5f, minBoundary), boundary - plateauPenalty);
                    float slopeLimit = forcedBoundary + rimWidth;

                    if (edgeInlandDepth < slopeLimit)
                    {
                        // Unlike the lake, the ramp starts at the boundary itself and spans at
                        // least 5 cells.
                        float t = PerlinNoise2D.Clamp01((edgeInlandDepth - forcedBoundary) / Math.Max(5f, slopeLimit - forcedBoundary));
                        // t²(0.55 + 0.45t) reaches 1 at t = 1 but stays low near the shore, giving
                        // a wide gentle beach. Example: t = 0.5 gives 0.194.
                        float smoothstep = t * t * (0.55f + 0.45f * t);
                        // High land more than 0.12 into the ramp keeps 35% more of its height
                        // (capped at 1), so cliffs stay steep behind the beach.
                        if (presentationHeight > 0.75f && t > 0.12f) smoothstep = Math.Min(1f, smoothstep * 1.35f);
                        float shaped = sea + (hydro.StepFloat[x, z] - sea) * smoothstep;
                        hydro.StepFloat[x, z] = Math.Min(hydro.StepFloat[x, z], shaped);
                        // As in the great lake, the lowered height is also written to the caller's
                        // array and to the smoothed field.
                        origStepFloat[x, z] = hydro.StepFloat[x, z];
                        macroStep[x, z] = Math.Min(macroStep[x, z], sea + (macroStep[x, z] - sea) * smoothstep);
                    }

                    if (edgeInlandDepth <= forcedBoundary)
                    {
                        basinMask[x, z] = true;
                        // The seed is the first cell in z-then-x scan order that lies within 1.5
                        // cells of the edge.
                        if (!foundSeed && edgeInlandDepth <= 1.5f)
                        {
                            seedX = x;
                            seedZ = z;
                            foundSeed = true;
                        }
                    }
                }
            }

            // If no seed was found, the middle cell of the chosen border row or column is forced
            // into the mask so extraction has a start.
            if (!foundSeed)
            {
                seedX = edgeSide switch
                {
                    BorderSide.East => w - 1,
                    BorderSide.West => 0,
                    _ => w / 2
                };
                seedZ = edgeSide switch
                {
                    BorderSide.North => d - 1,
                    BorderSide.South => 0,
                    _ => d / 2
                };
                basinMask[seedX, seedZ] = true;
            }

            // Extraction keeps only sea that is connected to the seed and fills notches.
            var extracted = ExtractConnectedLakeAndFillPinhole(
                basinMask, seedX, seedZ,
                0, w - 1, 0, d - 1,
                hydro.ForcedDry, w, d);

            var basin = new LakeBasin { CenterX = seedX, CenterZ = seedZ, LakeStep = sea };
            for (int z = 0; z < d; z++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (!extracted[x, z]) continue;
                    basin.Cells.Add(new GridPt(x, z));
                    hydro.IsWater[x, z] = true;
                    // Sea kind sets the deeper bathymetry bands, the wider shore scale, and
                    // protects these cells from being overwritten by river stamps.
                    hydro.WaterKind[x, z] = WaterBodyKind.Sea;
                    hydro.StepFloat[x, z] = sea;
                    if (sea > hydro.MaxWaterStep) hydro.MaxWaterStep = sea;
                }
            }

            for (int i = 0; i < basin.Cells.Count; i++)
            {
                var pt = basin.Cells[i];
                for (int k = 0; k < 4; k++)
                {
                    int nx = pt.X + OrthoDx[k];
                    int nz = pt.Z + OrthoDz[k];
                    if ((uint)nx < (uint)w && (uint)nz < (uint)d && !extracted[nx, nz])
                    {
                        basin.RimCells.Add(pt);
                        break;
                    }
                }
            }

            // The inflow river starts from the lowest saddle on the opposite border.
            RouteInflowRiversToCoastalBody(settings, hydro, basin, edgeSide, sea,
                origStepFloat, macroStep, cellCost, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, w, d);
        }

        /// <summary>
        /// Routes one river from the lowest saddle on the border opposite the water to the nearest
        /// rim cell of the coastal body. It then sets a falling step profile that ends at the water
        /// level, stamps the river with a wider mouth, and, on larger maps with a long enough
        /// river, adds tributaries that feed it.
        /// </summary>
        private static void RouteInflowRiversToCoastalBody(
            TerrainGenSettings settings,
            HydrologyResult hydro,
            LakeBasin targetBasin,
            BorderSide waterSide,
            int waterStep,
            float[,] origStepFloat,
            float[,] macroStep,
            float[] cellCost,
            float[] gScore,
            int[] cameFrom,
            int[] visitStamp,
            int[] closedStamp,
            MinHeap heap,
            ref int stamp,
            int w,
            int d)
        {
            // A body with no rim cells is empty, so there is nowhere to aim.
            if (targetBasin.RimCells.Count == 0) return;

            BorderSide upstreamSide = waterSide switch
            {
                BorderSide.West => BorderSide.East,
                BorderSide.East => BorderSide.West,
                BorderSide.South => BorderSide.North,
                _ => BorderSide.South
            };

            var upstreamSaddle = PickLowestBorderSaddle(upstreamSide, macroStep, settings.Seed, 739, w, d);
            // The target is the rim cell nearest the saddle by straight-line distance.
            var bestRim = PickRimClosestTo(targetBasin, upstreamSaddle);

            var path = FindLowestValleyPath(upstreamSaddle, bestRim, origStepFloat, cellCost,
                w, d, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, out _);

            // Routes under 5 cells are skipped. Such a route means the saddle is already at the
            // shore.
            if (path == null || path.Count < 5) return;

            // The path stops at the first sea or lake cell once it holds at least 3 cells. The
            // river therefore ends where it reaches the body, even if A* would have continued
            // along the shore.
            var truncated = new List<GridPt>(path.Count);
            foreach (var pt in path)
            {
                truncated.Add(pt);
                if (hydro.IsWater[pt.X, pt.Z] &&
                    (hydro.WaterKind[pt.X, pt.Z] == WaterBodyKind.Sea ||
                     hydro.WaterKind[pt.X, pt.Z] == WaterBodyKind.Lake) &&
                    truncated.Count >= 3)
                    break;
            }

            // Positional arguments: floor waterStep, drop at most a quarter of the range (at least
            // 2), carve depth 1.35, and mouth forced to waterStep.
            int[] drainSteps = ComputeMonotonicChannelSteps(truncated, origStepFloat, macroStep,
                waterStep, System.Math.Max(2, (int)System.Math.Round(settings.MaxElevationSteps * 0.25f)),
                1.35f, waterStep);

            int count = truncated.Count;
            // Stamped steps are recorded here so tributaries can join at the river's own level.
            var stepLookup = new int[w, d];
            for (int z = 0; z < d; z++)
                for (int x = 0; x < w; x++)
                    stepLookup[x, z] = -1;
            for (int i = 0; i < count; i++)
            {
                int width = settings.RiverWidthCells;
                // On rivers of 8 or more cells the last 4 cells are one cell wider (at most 4),
                // giving a flared mouth. Example: width 2 becomes 3 near the coast.
                if (count >= 8 && i >= count - 4) width = Math.Min(4, width + 1);

                // preserveLakes is true, so the stamp does not overwrite the sea or lake it flows
                // into.
                StampDiskCell(hydro, truncated[i].X, truncated[i].Z, width, drainSteps[i],
                    WaterBodyKind.River, true, stepLookup, settings.Seed ^ 2625, i, w, d);
            }

            // The height range is measured again because the coast shaping lowered part of
            // macroStep. Tributaries are added only when the shorter side is at least 44 and the
            // river has 10 or more cells.
            if (System.Math.Min(w, d) >= 44 && count >= 10)
            {
                float minMacro = float.MaxValue;
                float maxMacro = float.MinValue;
                for (int z = 0; z < d; z++)
                    for (int x = 0; x < w; x++)
                    {
                        float m = macroStep[x, z];
                        if (m < minMacro) minMacro = m;
                        if (m > maxMacro) maxMacro = m;
                    }

                GenerateTributaryStreams(settings, hydro, truncated, stepLookup,
                    origStepFloat, macroStep, cellCost, minMacro,
                    System.Math.Max(1f, maxMacro - minMacro), waterStep,
                    gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, w, d);
            }
        }

        /// <summary>
        /// Evenly spaced integer steps from the higher of the two levels down to the lower. The
        /// result never rises and never goes below 0, whatever order the two levels are passed in.
        /// </summary>
        private static int[] ComputeLakeToTargetSteps(List<GridPt> path, int startStep, int endStep)
        {
            int n = path.Count;
            var steps = new int[n];
            int finalStep = Math.Min(startStep, endStep);
            int outletStep = Math.Max(startStep, endStep);
            for (int i = 0; i < n; i++)
            {
                float t = n > 1 ? i / (float)(n - 1) : 1f;
                // Math.Round rounds halves to even. Example: 5 cells from 6 to 3 give 6, 5, 4
                // (from 4.5), 4 (from 3.75), 3.
                int step = (int)Math.Round(outletStep + (finalStep - outletStep) * t);
                // Stops rounding from producing a one-step rise.
                if (i > 0 && step > steps[i - 1]) step = steps[i - 1];
                steps[i] = Math.Max(0, step);
            }
            return steps;
        }

        /// <summary>
        /// Stamps a fixed-width lake connector or outlet (width clamped to 1..4) with preserveLakes
        /// on, so it runs up to the lakes without overwriting them. No step lookup is recorded.
        /// </summary>
        private static void StampLakeConnector(HydrologyResult hydro, List<GridPt> path, int[] steps,
            int widthCells, WaterBodyKind kind, int seed, int w, int d)
        {
            int width = Math.Clamp(widthCells, 1, 4);
            for (int i = 0; i < path.Count; i++)
            {
                int cx = path[i].X;
                int cz = path[i].Z;
                int wStep = steps[i];
                StampDiskCell(hydro, cx, cz, width, wStep, kind, true, null, seed, i, w, d);
            }
        }

        // ------------------------------------------------------------------ //
        // MONOTONIC CHANNEL HEIGHT PROFILE (prevents dry plateaus / isolated bowls)
        // ------------------------------------------------------------------ //

        private static int[] ComputeMonotonicChannelSteps(
            List<GridPt> path,
            float[,] origStepFloat,
            float[,] macroStep,
            int minFloorStep,
            int maxTotalDrop,
            float carveDepth,
            int? forcedDownstreamStep)
        {
            // Builds a non-increasing integer step for each path cell. An outlet level comes
            // first, then a start at most maxTotalDrop above it, then a ramp that follows the
            // carved terrain where it is lower. Six smoothing passes follow, then rounding, and
            // each stage clamps again so no cell is higher than the one before it.
            int n = path.Count;
            float[] continuous = new float[n];
            // An empty path returns an empty profile.
            if (n == 0) return Array.Empty<int>();

            // Without a forced value the outlet is the lower of the two heights at the last cell,
            // minus the carve depth, and not below the floor.
            float endpoint = forcedDownstreamStep.HasValue
                ? forcedDownstreamStep.Value
                : Math.Max(minFloorStep, Math.Min(macroStep[path[n - 1].X, path[n - 1].Z], origStepFloat[path[n - 1].X, path[n - 1].Z]) - carveDepth);

            // Use the lowest carved downstream part of the path to set the outlet
            for (int i = (int)(n * 0.6f); i < n; i++)
            {
                // The last 40% of the path can lower the outlet further to its lowest carved
                // smoothed height, so a dip just before the end does not leave water standing
                // above the outlet. Example: a 50-cell path checks indexes 30 to 49.
                float tailStep = Math.Max(minFloorStep, macroStep[path[i].X, path[i].Z] - carveDepth);
                if (!forcedDownstreamStep.HasValue && tailStep < endpoint)
                    endpoint = tailStep;
            }

            // At least a one-step drop, so the channel always has some fall.
            float drop = Math.Max(1, maxTotalDrop);
            float start = endpoint + drop;
            // The start is capped by the head cell's own carved height (85% of the carve depth),
            // but not below the outlet. Example: outlet 3 and drop 5 give 8, but head 7.2 - 1.23 =
            // 5.97, so the start is 5.97.
            float startCap = Math.Max(endpoint, Math.Min(start,
                Math.Max(minFloorStep, macroStep[path[0].X, path[0].Z] - carveDepth * 0.85f)));

            for (int i = 0; i < n; i++)
            {
                float t = n > 1 ? i / (float)(n - 1) : 1f;
                // The straight ramp from start to outlet is the ceiling. Lower carved terrain is
                // followed below it.
                float linear = startCap + (endpoint - startCap) * t;
                float carved = Math.Min(Math.Max(minFloorStep, origStepFloat[path[i].X, path[i].Z] - carveDepth), linear);
                // No interior cell dips below the outlet, so the channel drains.
                if (carved < endpoint) carved = endpoint;
                // Running minimum: each cell is at most the one before it.
                continuous[i] = i == 0 ? carved : Math.Min(carved, continuous[i - 1]);
            }

            // Force monotonic descent along the channel — avoids dry plateau / uphill on the centerline
            continuous[n - 1] = endpoint;
            if (n > 3)
            {
                var smoothed = new float[n];
                for (int pass = 0; pass < 6; pass++)
                {
                    smoothed[0] = continuous[0];
                    smoothed[n - 1] = continuous[n - 1];
                    // Weights 1-2-1 over three cells soften sharp drops. The ends are held fixed,
                    // and the running minimum afterwards keeps the descent.
                    for (int i = 1; i < n - 1; i++)
                        smoothed[i] = (continuous[i - 1] + continuous[i] * 2f + continuous[i + 1]) * 0.25f;
                    for (int i = 1; i < n; i++)
                        continuous[i] = Math.Min(smoothed[i], continuous[i - 1]);
                }
            }

            // Rounding alone could make a later cell higher than an earlier one. Clamping to the
            // previous value keeps integer steps non-increasing.
            var result = new int[n];
            for (int i = 0; i < n; i++)
            {
                int step = Math.Max(minFloorStep, (int)Math.Round(continuous[i]));
                if (i > 0 && step > result[i - 1]) step = result[i - 1];
                result[i] = step;
            }

            // Guarantees the mouth is at or below the forced level, even if the floor lifted it.
            if (forcedDownstreamStep.HasValue)
                result[n - 1] = Math.Min(result[n - 1], forcedDownstreamStep.Value);

            return result;
        }

        // ------------------------------------------------------------------ //
        // CHANNEL STAMPING (contiguity-critical)
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Stamps a river/stream channel with a cross-width taken from config.
        /// Wider config = thicker continuous channel; channels of width 3 or more
        /// occasionally widen by one cell.
        /// </summary>
        private static void StampChannelWithCrossWidth(
            HydrologyResult hydro,
            List<GridPt> path,
            int[] steps,
            int widthCells,
            WaterBodyKind kind,
            int[,]? stepLookupOut,
            int seed,
            int w, int d)
        {
            // Width is limited to 1..4. From width 3 up, cells whose seeded hash is below 0.18
            // stamp one wider (width 4 becomes 5), which gives the river occasional bulges that
            // stay the same for a given seed.
            int width = Math.Clamp(widthCells, 1, 4);
            for (int i = 0; i < path.Count; i++)
            {
                int cx = path[i].X;
                int cz = path[i].Z;
                int wStep = steps[i];
                int wWidth = width;
                if (width >= 3 && PerlinNoise2D.Hash01(seed, cx, cz, 409) < 0.18f)
                    wWidth = Math.Min(5, width + 1);

                StampDiskCell(hydro, cx, cz, wWidth, wStep, kind, true, stepLookupOut, seed, i, w, d);
            }
        }

        /// <summary>
        /// Writes one channel footprint centred on a path cell. The footprint is chosen by width
        /// and trimmed by a squared-radius limit. It skips forced-dry cells, lake and sea cells
        /// when preserveLakes is true, and river cells when stamping a stream. Where water from
        /// another channel is already present it keeps the lower of the two surfaces.
        /// </summary>
        private static void StampDiskCell(HydrologyResult hydro, int cx, int cz, int width, int wStep,
            WaterBodyKind kind, bool preserveLakes, int[,]? stepLookupOut, int seed, int pathIdx, int w, int d)
        {
            int offMin, offMax, zMin, zMax;
            float radiusBump = 0f;
            float radiusLimit;

            // Width 1 is the path cell alone.
            if (width <= 1)
            {
                offMin = 0; offMax = 0; zMin = 0; zMax = 0;
                radiusLimit = 0.5f;
            }
            else if (width == 2)
            {
                // Width 2 is a 2x2 block toward +x and +z. The largest distance squared, 2, is
                // under 2.5, so all 4 cells are kept.
                offMin = 0; offMax = 1; zMin = 0; zMax = 1;
                radiusLimit = 2.5f;
            }
            else if (width == 3)
            {
                // Width 3 is the full 3x3 block, since the corners at 2 are under 2.1.
                offMin = -1; offMax = 1; zMin = -1; zMax = 1;
                radiusLimit = 2.1f;
            }
            else if (width == 4)
            {
                // Width 4 is a 4x4 block offset by half a cell. The corners at 1.5² + 1.5² = 4.5
                // exceed 3.6 and are dropped, leaving 12 cells.
                offMin = -1; offMax = 2; zMin = -1; zMax = 2;
                radiusBump = 0.5f;
                radiusLimit = 3.6f;
            }
            else
            {
                // Width 5 is a 5x5 block. Only the corners at 8 exceed 5.2, so 21 cells are kept.
                offMin = -2; offMax = 2; zMin = -2; zMax = 2;
                radiusLimit = 5.2f;
            }

            for (int dz = zMin; dz <= zMax; dz++)
            {
                int nz = cz + dz;
                if ((uint)nz >= (uint)d) continue;
                float dz2 = dz - radiusBump;
                for (int ox = offMin; ox <= offMax; ox++)
                {
                    int nx = cx + ox;
                    if ((uint)nx >= (uint)w) continue;
                    float dx2 = ox - radiusBump;
                    float dist2 = dx2 * dx2 + dz2 * dz2;
                    if (dist2 > radiusLimit) continue;

                    // Painted force-dry cells block every stamp.
                    if (hydro.ForcedDry[nx, nz]) continue;
                    if (preserveLakes && hydro.IsWater[nx, nz] &&
                        (hydro.WaterKind[nx, nz] == WaterBodyKind.Lake ||
                         hydro.WaterKind[nx, nz] == WaterBodyKind.Sea))
                        continue;
                    // a stream never overwrites cells that are already river
                    if (hydro.IsWater[nx, nz] && hydro.WaterKind[nx, nz] == WaterBodyKind.River &&
                        kind == WaterBodyKind.Stream)
                        continue;

                    // Where another channel or lake is already water, the lower surface wins, so
                    // crossings never raise existing water. Sea-level (Natural) cells simply take
                    // the new step.
                    int stepAssign = hydro.IsWater[nx, nz] && hydro.WaterKind[nx, nz] != WaterBodyKind.Natural
                        ? Math.Min((int)Math.Round(hydro.StepFloat[nx, nz]), wStep)
                        : wStep;

                    hydro.IsWater[nx, nz] = true;
                    hydro.WaterKind[nx, nz] = kind;
                    hydro.StepFloat[nx, nz] = stepAssign;
                    if (stepAssign > hydro.MaxWaterStep) hydro.MaxWaterStep = stepAssign;
                    // The lookup records the surface actually assigned, which may be lower than
                    // wStep.
                    if (stepLookupOut != null) stepLookupOut[nx, nz] = stepAssign;
                }
            }
        }

        // ------------------------------------------------------------------ //
        // MANUAL OVERLAY
        // ------------------------------------------------------------------ //

        private static void ApplyManualWaterOverlay(
            TerrainGenSettings settings,
            TerrainPaintOverlay overlay,
            HydrologyResult hydro,
            float[,] origStepFloat,
            float[,] macroStep,
            int w,
            int d)
        {
            // Applies painted water in three phases: force-dry cells first, then each connected
            // painted lake as one flat level, then each connected painted river or stream with a
            // falling profile from a high end to a low end or an outlet into existing water. Both
            // overlay arrays are read for every cell, so both are expected to be present and sized
            // w by d.
            byte[,] mask = overlay.ManualWaterMask!;
            short[,] targetSteps = overlay.ManualWaterTargetStep!;

            // Phase 1: Force Dry
            for (int z = 0; z < d; z++)
            {
                for (int x = 0; x < w; x++)
                {
                    byte type = mask[x, z];
                    // Force-dry clears any water placed earlier and restores the pre-water height.
                    if (type == TerrainPaintOverlay.WaterMaskErase)
                    {
                        hydro.ForcedDry[x, z] = true;
                        hydro.IsWater[x, z] = false;
                        hydro.IsManualWater[x, z] = false;
                        hydro.WaterKind[x, z] = WaterBodyKind.None;
                        hydro.StepFloat[x, z] = origStepFloat[x, z];
                        // With a water level on, dry cells are lifted to at least one step above
                        // it, so they stay visibly above the surrounding water.
                        if (settings.EnableWaterLevel && hydro.StepFloat[x, z] < settings.WaterLevelStep + 1f)
                            hydro.StepFloat[x, z] = settings.WaterLevelStep + 1f;
                    }
                }
            }

            // Visited flags for painted lake components, so each component is filled once.
            var components = new bool[w, d];
            var cellQueue = new Queue<GridPt>(128);
            var compCells = new List<GridPt>(128);
            var compHeights = new List<float>(128);

            // Phase 2: LakeBasin
            for (int z = 0; z < d; z++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Each unvisited painted lake cell starts a 4-connected BFS that collects its
                    // whole component.
                    if (mask[x, z] == TerrainPaintOverlay.WaterMaskLake && !components[x, z])
                    {
                        compCells.Clear();
                        compHeights.Clear();
                        components[x, z] = true;
                        cellQueue.Enqueue(new GridPt(x, z));

                        int minTarget = int.MaxValue;
                        int minAdjWater = int.MaxValue;

                        while (cellQueue.Count > 0)
                        {
                            var pt = cellQueue.Dequeue();
                            compCells.Add(pt);
                            compHeights.Add(origStepFloat[pt.X, pt.Z]);

                            // short.MinValue means no target height was painted on this cell.
                            // Painted targets are clamped to 0..36, and the lowest in the
                            // component wins.
                            if (targetSteps[pt.X, pt.Z] != short.MinValue)
                            {
                                int tStep = Math.Clamp((int)targetSteps[pt.X, pt.Z], 0, 36);
                                if (tStep < minTarget) minTarget = tStep;
                            }

                            for (int k = 0; k < 4; k++)
                            {
                                int nx = pt.X + OrthoDx[k];
                                int nz = pt.Z + OrthoDz[k];
                                if ((uint)nx < (uint)w && (uint)nz < (uint)d)
                                {
                                    // Existing water next to the component, other than painted
                                    // lake, limits the level so the painted lake does not sit
                                    // above water it touches.
                                    if (hydro.IsWater[nx, nz] && mask[nx, nz] != TerrainPaintOverlay.WaterMaskLake)
                                    {
                                        int nStep = Math.Max(0, (int)Math.Round(hydro.StepFloat[nx, nz]));
                                        if (nStep < minAdjWater) minAdjWater = nStep;
                                    }

                                    if (!components[nx, nz] && mask[nx, nz] == TerrainPaintOverlay.WaterMaskLake)
                                    {
                                        components[nx, nz] = true;
                                        cellQueue.Enqueue(new GridPt(nx, nz));
                                    }
                                }
                            }
                        }

                        compHeights.Sort();
                        // Natural level: the 18th-percentile ground height minus 1, rounded, at
                        // least 0. Example: 10 sorted heights with index 1 = 4.1 give 3.
                        float sourceH = compHeights[Math.Clamp((int)(compHeights.Count * 0.18f), 0, compHeights.Count - 1)] - 1f;
                        int naturalSurf = Math.Max(0, (int)Math.Round(sourceH));

                        // Any water touching the component caps the level at the lowest adjacent
                        // surface.
                        if (minAdjWater < int.MaxValue)
                            naturalSurf = Math.Min(naturalSurf, minAdjWater);

                        // A painted target can lower the level freely but raise it by at most one
                        // step. Example: natural level 3 with target 7 gives 4, and with target 2
                        // gives 2.
                        int finalSurf = minTarget < int.MaxValue
                            ? Math.Min(minTarget, naturalSurf + 1)
                            : naturalSurf;

                        foreach (var pt in compCells)
                        {
                            hydro.IsWater[pt.X, pt.Z] = true;
                            hydro.IsManualWater[pt.X, pt.Z] = true;
                            hydro.WaterKind[pt.X, pt.Z] = WaterBodyKind.Lake;
                            hydro.StepFloat[pt.X, pt.Z] = finalSurf;
                            if (finalSurf > hydro.MaxWaterStep) hydro.MaxWaterStep = finalSurf;
                        }
                    }
                }
            }

            // Phase 3: River & Stream
            var rsComponents = new bool[w, d];
            // distA and distB hold BFS distances inside the current component from its two chosen
            // ends. They are overwritten for each component.
            var distA = new int[w, d];
            var distB = new int[w, d];

            for (int z = 0; z < d; z++)
            {
                for (int x = 0; x < w; x++)
                {
                    byte type = mask[x, z];
                    // River and stream cells form one component when they touch, and a component
                    // containing any river cell is carved deeper.
                    if ((type == TerrainPaintOverlay.WaterMaskRiver ||
                         type == TerrainPaintOverlay.WaterMaskStream) && !rsComponents[x, z])
                    {
                        compCells.Clear();
                        compHeights.Clear();
                        rsComponents[x, z] = true;
                        cellQueue.Enqueue(new GridPt(x, z));

                        bool hasAnyRiver = false;
                        int lowestOutlet = int.MaxValue;
                        GridPt bestEdgeEnd = new GridPt(x, z);
                        bool hasEdgeEnd = false;

                        while (cellQueue.Count > 0)
                        {
                            var pt = cellQueue.Dequeue();
                            compCells.Add(pt);

                            byte currType = mask[pt.X, pt.Z];
                            if (currType == TerrainPaintOverlay.WaterMaskRiver) hasAnyRiver = true;

                            // River cells are carved 1.5 below ground and stream cells 1.0.
                            float bump = currType == TerrainPaintOverlay.WaterMaskRiver ? 1.5f : 1f;
                            compHeights.Add(Math.Max(0f, origStepFloat[pt.X, pt.Z] - bump));

                            for (int k = 0; k < 4; k++)
                            {
                                int nx = pt.X + OrthoDx[k];
                                int nz = pt.Z + OrthoDz[k];
                                if ((uint)nx < (uint)w && (uint)nz < (uint)d)
                                {
                                    byte nType = mask[nx, nz];
                                    bool isRs = nType == TerrainPaintOverlay.WaterMaskRiver ||
                                                nType == TerrainPaintOverlay.WaterMaskStream;

                                    // Edge Outlet: Neighbor is NOT part of this river/stream, BUT is already an existing water body
                                    if (!isRs && hydro.IsWater[nx, nz])
                                    {
                                        // Among component cells that touch existing water outside
                                        // the component, the one next to the lowest surface
                                        // becomes the outlet.
                                        int neighborStep = Math.Max(0, (int)Math.Round(hydro.StepFloat[nx, nz]));
                                        if (neighborStep < lowestOutlet)
                                        {
                                            lowestOutlet = neighborStep;
                                            bestEdgeEnd = pt;
                                            hasEdgeEnd = true;
                                        }
                                    }

                                    if (isRs && !rsComponents[nx, nz])
                                    {
                                        rsComponents[nx, nz] = true;
                                        cellQueue.Enqueue(new GridPt(nx, nz));
                                    }
                                }
                            }
                        }

                        // Two BFS sweeps find the two far ends of the component: endB is the
                        // farthest cell from the outlet (or from the first cell), and endA is the
                        // farthest cell from endB. distA, measured from endA, then grows toward
                        // endB, so endA is treated as the source.
                        GridPt firstEnd = hasEdgeEnd ? bestEdgeEnd : compCells[0];
                        GridPt endB = RunComponentBfs(compCells, firstEnd, distB, w, d, out _);
                        GridPt endA = RunComponentBfs(compCells, endB, distB, w, d, out int maxDistB);
                        RunComponentBfs(compCells, endA, distA, w, d, out int maxDistA);

                        // Raw end heights use the smoothed field minus the carve bump.
                        float endBump = hasAnyRiver ? 1.5f : 1f;
                        float rawEndA = Math.Max(0f, macroStep[endA.X, endA.Z] - endBump);
                        float rawEndB = Math.Max(0f, macroStep[endB.X, endB.Z] - endBump);

                        if (hasEdgeEnd)
                        {
                            int edgeDistB = distB[bestEdgeEnd.X, bestEdgeEnd.Z];
                            int edgeDistA = distA[bestEdgeEnd.X, bestEdgeEnd.Z];
                            // When the outlet is more than one step from both ends, the branch is
                            // rebuilt around it. Distances are counted back from the cell farthest
                            // from the outlet, so the index grows toward the outlet and the outlet
                            // becomes the low end.
                            if (edgeDistA > 1 && edgeDistB > 1)
                            {
                                // Outlet lies mid-channel: measure from the farthest cell so distance grows toward the outlet
                                GridPt farEnd = RunComponentBfs(compCells, bestEdgeEnd, distB, w, d, out int farDist);
                                foreach (var pt in compCells)
                                    distA[pt.X, pt.Z] = farDist - distB[pt.X, pt.Z];
                                maxDistA = farDist;
                                rawEndA = Math.Max(0f, macroStep[farEnd.X, farEnd.Z] - endBump);
                                // That low end is capped by the outlet's water surface.
                                rawEndB = Math.Min(Math.Max(0f, macroStep[bestEdgeEnd.X, bestEdgeEnd.Z] - endBump), lowestOutlet);
                            }
                            else
                            {
                                // With the outlet near an end, the ends are swapped when needed so
                                // the outlet is always endB, the downstream end.
                                if (edgeDistA < edgeDistB)
                                    SwapChannelEnds(compCells, ref endA, ref endB, ref rawEndA, ref rawEndB, distA, distB, ref maxDistA, ref maxDistB);
                                // The downstream end is capped by the outlet's water surface.
                                rawEndB = Math.Min(rawEndB, lowestOutlet);
                            }
                        }
                        else if (rawEndA < rawEndB)
                        {
                            // With no outlet, the higher raw end becomes the source.
                            SwapChannelEnds(compCells, ref endA, ref endB, ref rawEndA, ref rawEndB, distA, distB, ref maxDistA, ref maxDistB);
                        }

                        // The 15th-percentile carved height is a floor reference for the
                        // downstream level.
                        compHeights.Sort();
                        float baseSource = compHeights[Math.Clamp((int)(compHeights.Count * 0.15f), 0, compHeights.Count - 1)];

                        // The downstream level is the lower of the low end and that reference, at
                        // least 0, and no higher than the outlet's water.
                        float downstreamStep = Math.Max(0f, Math.Min(rawEndB, baseSource));
                        if (hasEdgeEnd) downstreamStep = Math.Min(downstreamStep, lowestOutlet);

                        // Total fall is at least 2 for a component with river cells or 4 for
                        // streams only, and grows by 0.2 per cell of length. Example: 30 cells
                        // give 6.
                        float totalDrop = Math.Max(hasAnyRiver ? 2f : 4f, maxDistA * 0.2f);
                        // The source is no lower than the mouth and no higher than its raw end.
                        float upstreamStep = Math.Max(downstreamStep, Math.Min(rawEndA, downstreamStep + totalDrop));

                        // One slot per distance index along the channel. Each slot keeps the
                        // lowest carved ground among the cells at that distance.
                        int finalSpan = Math.Max(1, maxDistA + 1);
                        var depthToSurface = new float[finalSpan];
                        for (int i = 0; i < finalSpan; i++) depthToSurface[i] = float.MaxValue;

                        // Lowest carved height per distance step along the channel
                        for (int i = 0; i < compCells.Count; i++)
                        {
                            var pt = compCells[i];
                            int step = Math.Clamp(distA[pt.X, pt.Z], 0, finalSpan - 1);
                            float b = mask[pt.X, pt.Z] == TerrainPaintOverlay.WaterMaskRiver ? 1.5f : 1f;
                            float c = Math.Max(0f, origStepFloat[pt.X, pt.Z] - b);
                            if (c < depthToSurface[step]) depthToSurface[step] = c;
                        }

                        var normalized = new float[finalSpan];
                        for (int i = 0; i < finalSpan; i++)
                        {
                            float t = finalSpan > 1 ? i / (float)(finalSpan - 1) : 1f;
                            // As in the procedural profile, a straight ramp from source to mouth
                            // is the ceiling, lower ground is followed below it, and the mouth is
                            // the floor.
                            float linearTarget = upstreamStep + (downstreamStep - upstreamStep) * t;
                            float localHeight = depthToSurface[i] < float.MaxValue ? depthToSurface[i] : linearTarget;
                            float guardedHeight = Math.Max(downstreamStep, Math.Min(localHeight, linearTarget));
                            // Running minimum keeps the surface non-increasing toward the mouth.
                            normalized[i] = i == 0 ? guardedHeight : Math.Min(guardedHeight, normalized[i - 1]);
                        }
                        // The last index is pinned to the downstream level.
                        normalized[finalSpan - 1] = downstreamStep;

                        var steps = new int[finalSpan];
                        for (int i = 0; i < finalSpan; i++)
                        {
                            // Clamping after rounding stops a one-step rise between neighbouring
                            // indexes.
                            int step = Math.Max(0, (int)Math.Round(normalized[i]));
                            if (i > 0 && step > steps[i - 1]) step = steps[i - 1];
                            steps[i] = step;
                        }

                        foreach (var pt in compCells)
                        {
                            int step = Math.Clamp(distA[pt.X, pt.Z], 0, finalSpan - 1);
                            // Every cell takes the step of its distance index, so cells side by
                            // side at the same distance share one surface.
                            int targetStep = steps[step];
                            var kind = mask[pt.X, pt.Z] == TerrainPaintOverlay.WaterMaskRiver
                                ? WaterBodyKind.River
                                : WaterBodyKind.Stream;

                            hydro.IsWater[pt.X, pt.Z] = true;
                            hydro.IsManualWater[pt.X, pt.Z] = true;
                            hydro.WaterKind[pt.X, pt.Z] = kind;
                            hydro.StepFloat[pt.X, pt.Z] = targetStep;
                            if (targetStep > hydro.MaxWaterStep) hydro.MaxWaterStep = targetStep;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// BFS over the given component only: its cells are marked -2 as open, start gets 0, and
        /// the cell first reached at the greatest distance is returned with that distance.
        /// Afterwards any -2 is reset to 0, leaving non-negative distances in the component cells.
        /// </summary>
        private static GridPt RunComponentBfs(List<GridPt> comp, GridPt start, int[,] distOut, int w, int d, out int maxDist)
        {
            foreach (var c in comp)
                distOut[c.X, c.Z] = -2;

            var q = new Queue<GridPt>(comp.Count);
            distOut[start.X, start.Z] = 0;
            q.Enqueue(start);

            GridPt bestEnd = start;
            maxDist = 0;

            while (q.Count > 0)
            {
                var pt = q.Dequeue();
                int d1 = distOut[pt.X, pt.Z];
                // The strict > keeps the first cell found at the maximum distance, so ties go to
                // BFS order.
                if (d1 > maxDist)
                {
                    maxDist = d1;
                    bestEnd = pt;
                }

                for (int k = 0; k < 4; k++)
                {
                    int nx = pt.X + OrthoDx[k];
                    int nz = pt.Z + OrthoDz[k];
                    // Only cells still at -2 are entered. Cells outside the component hold
                    // non-negative values from earlier use, so the walk cannot leave the
                    // component.
                    if ((uint)nx < (uint)w && (uint)nz < (uint)d && distOut[nx, nz] == -2)
                    {
                        distOut[nx, nz] = d1 + 1;
                        q.Enqueue(new GridPt(nx, nz));
                    }
                }
            }
            foreach (var c in comp)
                distOut[c.X, c.Z] = Math.Max(0, distOut[c.X, c.Z]);
            return bestEnd;
        }

        /// <summary>
        /// Swaps the roles of the two ends, including their heights, their distance grids and their
        /// maxima, so distA always counts from the source end afterwards.
        /// </summary>
        private static void SwapChannelEnds(List<GridPt> comp, ref GridPt endA, ref GridPt endB,
            ref float rawEndA, ref float rawEndB, int[,] distA, int[,] distB, ref int maxDistA, ref int maxDistB)
        {
            var tempEnd = endA; endA = endB; endB = tempEnd;
            float tempRaw = rawEndA; rawEndA = rawEndB; rawEndB = tempRaw;
            int tempMax = maxDistA; maxDistA = maxDistB; maxDistB = tempMax;
            foreach (var pt in comp)
            {
                int tempDist = distA[pt.X, pt.Z];
                distA[pt.X, pt.Z] = distB[pt.X, pt.Z];
                distB[pt.X, pt.Z] = tempDist;
            }
        }

        // ------------------------------------------------------------------ //
        // SHORELINE / NATURAL BANKS (distance field + bank blending)
        // ------------------------------------------------------------------ //

        private static void GradeShorelineValleysAndComputeDistanceField(
            TerrainGenSettings settings,
            HydrologyResult hydro,
            int w, int d)
        {
            // Shore reach in cells. Sea and great-lake presets reach at least 18.5 cells; other
            // presets reach at least 12 cells. Example: a blend of 4 gives 18.5 or 12.
            float maxShoreDist = settings.WaterPreset == AutoWaterPreset.SeaCoast
                                 || settings.WaterPreset == AutoWaterPreset.GreatLake
                ? Math.Max(settings.ShoreBlendCells * 1.85f + 6.5f, 18.5f)
                : Math.Max(settings.ShoreBlendCells + 4.5f, 12f);
            // Grades the land near water. A Dijkstra pass from every water cell gives each land
            // cell its distance to water, the nearest water kind and level; the level is then
            // refined, and land is capped to a noisy bank profile above that level. A final
            // averaging pass smooths the middle of the banks.
            var pq = new MinHeap(Math.Min(4096, w * d));
            // Carries the water surface level of the nearest water outward with the distance
            // front.
            var nearestRaw = new float[w, d];
            bool hasWater = false;

            for (int z = 0; z < d; z++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Each water cell is a distance-0 source whose level is its surface rounded to
                    // a whole step. Land cells are updated only when a shorter distance arrives,
                    // so the field depends on ShoreDistance starting above maxShoreDist for land.
                    if (hydro.IsWater[x, z])
                    {
                        hasWater = true;
                        float quantStep = (float)Math.Round(hydro.StepFloat[x, z]);
                        hydro.StepFloat[x, z] = quantStep;
                        hydro.ShoreDistance[x, z] = 0f;
                        hydro.NearestWaterStep[x, z] = Math.Max(0, (int)quantStep);
                        hydro.NearestWaterKind[x, z] = hydro.WaterKind[x, z];
                        nearestRaw[x, z] = quantStep;
                        pq.Push(z * w + x, 0f);
                    }
                }
            }

            // With no water anywhere the shore fields are left untouched.
            if (!hasWater) return;

            var interiorCells = new List<GridPt>(w * d / 2);
            while (pq.Count > 0)
            {
                int packed = pq.Pop(out float curDist);
                int x = packed % w;
                int z = packed / w;

                // Stale heap entries, pushed before a shorter distance was found, are skipped.
                if (curDist > hydro.ShoreDistance[x, z] + 0.0001f) continue;
                // Land cells are collected in the order they are settled, which is increasing
                // distance. The refinement loop relies on that order.
                if (curDist > 0f) interiorCells.Add(new GridPt(x, z));
                // The front stops at maxShoreDist, so land beyond it keeps its height.
                if (curDist >= maxShoreDist) continue;

                for (int k = 0; k < 8; k++)
                {
                    int nx = x + Dir8Dx[k];
                    int nz = z + Dir8Dz[k];
                    if ((uint)nx < (uint)w && (uint)nz < (uint)d)
                    {
                        float nextDist = curDist + Dir8StepLen[k];
                        if (nextDist + 0.0001f < hydro.ShoreDistance[nx, nz] && nextDist <= maxShoreDist)
                        {
                            hydro.ShoreDistance[nx, nz] = nextDist;
                            hydro.NearestWaterKind[nx, nz] = hydro.NearestWaterKind[x, z];
                            nearestRaw[nx, nz] = nearestRaw[x, z];
                            pq.Push(nz * w + nx, nextDist);
                        }
                    }
                }
            }

            // Refines the level each land cell inherits. A cell orthogonally next to water takes
            // the highest adjacent surface; otherwise it takes a weighted average over neighbours
            // that are nearer the water. Those neighbours were settled earlier, so their values
            // are already refined. Example: a cell beside a river at 5 and a lake at 3 takes 5.
            for (int i = 0; i < interiorCells.Count; i++)
            {
                int x = interiorCells[i].X;
                int z = interiorCells[i].Z;
                float dist = hydro.ShoreDistance[x, z];
                float weightedSum = 0f, totalWeight = 0f;
                float maxWaterNeighbor = float.MinValue;
                var chosenKind = hydro.NearestWaterKind[x, z];

                for (int k = 0; k < 8; k++)
                {
                    int nx = x + Dir8Dx[k];
                    int nz = z + Dir8Dz[k];
                    if ((uint)nx < (uint)w && (uint)nz < (uint)d)
                    {
                        float nDist = hydro.ShoreDistance[nx, nz];
                        if (k < 4 && nDist <= 0.01f && nearestRaw[nx, nz] > maxWaterNeighbor)
                            maxWaterNeighbor = nearestRaw[nx, nz];

                        if (nDist < dist - 0.15f)
                        {
                            // Orthogonal neighbours count 1 and diagonal ones 0.7.
                            float weight = k < 4 ? 1f : 0.7f;
                            weightedSum += nearestRaw[nx, nz] * weight;
                            totalWeight += weight;
                            // The kind with the larger enum value among nearer neighbours is kept,
                            // so mixed shores take one consistent shore style.
                            if (hydro.NearestWaterKind[nx, nz] > chosenKind)
                                chosenKind = hydro.NearestWaterKind[nx, nz];
                        }
                    }
                }

                if (maxWaterNeighbor > float.MinValue)
                {
                    nearestRaw[x, z] = maxWaterNeighbor;
                    hydro.NearestWaterKind[x, z] = chosenKind;
                }
                else if (totalWeight > 0.00001f)
                {
                    nearestRaw[x, z] = weightedSum / totalWeight;
                    hydro.NearestWaterKind[x, z] = chosenKind;
                }

                hydro.NearestWaterStep[x, z] = Math.Max(0, (int)Math.Round(nearestRaw[x, z]));
            }

            var noise = new PerlinNoise2D(settings.Seed ^ 0x4E81B235);
            // Blend width limited to 1..14 cells.
            int effectiveBlend = Math.Clamp(settings.ShoreBlendCells, 1, 14);

            bool isExplicitGreatLake = settings.WaterPreset == AutoWaterPreset.GreatLake;
            for (int i = 0; i < interiorCells.Count; i++)
            {
                int x = interiorCells[i].X;
                int z = interiorCells[i].Z;
                float dist = hydro.ShoreDistance[x, z];
                var kind = hydro.NearestWaterKind[x, z];
                float nearest = nearestRaw[x, z];
                float baseStep = hydro.StepFloat[x, z];

                // Shore width by kind. Example with blend 4: Sea 10.6, Lake 6 (8.4 for the
                // great-lake preset), Natural 7.5, River 5, Stream and others 2.6.
                float shoreScale = kind switch
                {
                    WaterBodyKind.Sea => effectiveBlend * 1.65f + 4f,
                    WaterBodyKind.Lake => isExplicitGreatLake ? effectiveBlend * 1.35f + 3f : effectiveBlend + 2f,
                    WaterBodyKind.Natural => effectiveBlend * 1.25f + 2.5f,
                    WaterBodyKind.River => effectiveBlend + 1f,
                    _ => Math.Max(1.8f, effectiveBlend * 0.65f)
                };

                // Keep banks deliberately irregular and coastal, not band-like contour wraps.
                float varPattern = noise.SampleFbm01(x, z, 9f, 2, 0.5f, 2f);
                // Noise varies the width by 0.86 to 1.14 so banks are not even bands.
                float shoreScaleVaried = shoreScale * (0.86f + varPattern * 0.28f);

                // Force-dry land lying below its nearest water is raised to that level (plus 0.6
                // with a water level on), so painted dry ground is not left lower than the water
                // beside it.
                if (hydro.ForcedDry[x, z] && baseStep < nearest)
                {
                    baseStep = settings.EnableWaterLevel ? nearest + 0.6f : nearest;
                    hydro.StepFloat[x, z] = baseStep;
                }
                else if (dist <= 2.5f && baseStep < nearest)
                {
                    // Other low land within 2.5 cells is partly raised toward the water level:
                    // fully at 1 cell, none at 2.5. Example: at 1.41 cells the strength is 0.727.
                    float strength = PerlinNoise2D.Clamp01((2.5f - dist) / 1.5f);
                    baseStep = baseStep + (nearest - baseStep) * strength;
                    hydro.StepFloat[x, z] = baseStep;
                }

                // Land beyond the shore width, or not above the water, is left as is.
                if (dist > shoreScaleVaried || baseStep <= nearest) continue;

                // Inside this distance the bank is capped hard at the water level plus a small
                // noisy height.
                float shoreFullReach = kind == WaterBodyKind.Sea
                    ? System.Math.Min(3.2f, 1.4f + effectiveBlend * 0.22f)
                    : kind == WaterBodyKind.Lake && isExplicitGreatLake
                        ? 1.85f
                        : 1.15f;

                float maxBankDepth;
                // With a blend of 1 the first bank cells sit 0.25 to 0.8 above water, so even a
                // tight blend shows a lip.
                if (effectiveBlend <= 1)
                {
                    maxBankDepth = 0.25f + varPattern * 0.55f;
                }
                else if (dist <= 1.08f)
                {
                    // Cells next to water keep at most 0.38 of noisy height above it.
                    maxBankDepth = varPattern * 0.38f;
                }
                else if (kind == WaterBodyKind.Sea && dist <= shoreFullReach)
                {
                    // Sea banks rise gradually across their wider full-reach band. Example with
                    // blend 4: reach 2.28, and at 1.5 cells the base is 0.35 * 0.44 = 0.154 plus
                    // noise.
                    float gated = ((dist - 1.08f) / System.Math.Max(0.4f, shoreFullReach - 1.08f)) * 0.44f + varPattern * 0.22f;
                    maxBankDepth = gated;
                }
                else if (kind == WaterBodyKind.Stream)
                {
                    maxBankDepth = 0.12f + varPattern * 0.52f;
                }
                else
                {
                    maxBankDepth = varPattern * 0.46f;
                }

                // Grading only lowers land: the cell keeps its height when that is already below
                // the cap.
                if (dist <= shoreFullReach)
                {
                    hydro.StepFloat[x, z] = System.Math.Min(baseStep, nearest + maxBankDepth);
                    continue;
                }

                // Beyond the hard band, land blends back toward its own height across the rest of
                // the shore width.
                float tBlend = PerlinNoise2D.Clamp01((dist - shoreFullReach) / Math.Max(0.8f, shoreScaleVaried - shoreFullReach));
                float smoothstep = tBlend * tBlend * (3f - 2f * tBlend);
                float coastAccent = (float)Math.Pow(tBlend, kind switch
                {
                    WaterBodyKind.Sea => 1.55f,
                    WaterBodyKind.Stream => 1.45f,
                    _ => 1.45f
                });
                // Mixes a smoothstep with a power curve so the bank stays low longer. Example: at
                // tBlend 0.5, 0.45 * 0.5 + 0.55 * 0.366 = 0.426.
                float shoreBlendFrac = 0.45f * smoothstep + 0.55f * coastAccent;
                float gatedCap = nearest + maxBankDepth;
                float blendedTarget = gatedCap + (baseStep - gatedCap) * shoreBlendFrac;
                // Largest rise per cell of distance: 0.58 for sea, and for other water 0.78, 1.02
                // or 1.45 as the blend narrows, so narrow shores may be steeper.
                float hardRiverSlope = kind == WaterBodyKind.Sea
                    ? 0.58f
                    : effectiveBlend >= 5 ? 0.78f : effectiveBlend >= 3 ? 1.02f : 1.45f;
                // Slope cap. Example for a river with blend 4, reach 1.15 and a cell at 3: up to
                // 2.05 * 1.02 = 2.09 above the bank cap.
                float maxAllowed = gatedCap + (dist - shoreFullReach + 0.2f) * hardRiverSlope;

                // Tame terraces at lobe edges when shoreline rim is noisy/terraced.
                if (tBlend < 0.75f)
                {
                    // The slope cap is fully applied below tBlend 0.35 and fades out by 0.75, so
                    // the far banks keep their own shape.
                    float terraceCtl = 1f - PerlinNoise2D.SmoothStep(0.35f, 0.75f, tBlend);
                    float tightened = Math.Min(blendedTarget, maxAllowed);
                    blendedTarget += (tightened - blendedTarget) * terraceCtl;
                }

                // Only lowering again: the blended target never lifts land.
                hydro.StepFloat[x, z] = Math.Min(baseStep, blendedTarget);
            }

            // Second bank smoothing pass writes into a snapshot so every cell reads first-pass heights
            var bankSnapshot = (float[,])hydro.StepFloat.Clone();
            for (int i = 0; i < interiorCells.Count; i++)
            {
                int x = interiorCells[i].X;
                int z = interiorCells[i].Z;
                float dist = hydro.ShoreDistance[x, z];
                // Only the middle of the bank is smoothed: beyond the first 1.15 cells and within
                // blend + 2.2 cells of water.
                if (dist <= 1.15f || dist > effectiveBlend + 2.2f) continue;

                // The centre weighs 2.5, orthogonal neighbours 1 and diagonal ones 0.6.
                float weightedSum = hydro.StepFloat[x, z] * 2.5f;
                float totalWeight = 2.5f;
                for (int k = 0; k < 8; k++)
                {
                    int nx = x + Dir8Dx[k];
                    int nz = z + Dir8Dz[k];
                    if ((uint)nx < (uint)w && (uint)nz < (uint)d)
                    {
                        float weight = k < 4 ? 1f : 0.6f;
                        weightedSum += hydro.StepFloat[nx, nz] * weight;
                        totalWeight += weight;
                    }
                }
                // Smoothing never pushes a bank below its nearest water level.
                bankSnapshot[x, z] = Math.Max(nearestRaw[x, z], weightedSum / totalWeight);
            }
            // Results are copied back only after every cell has been computed from the unsmoothed
            // heights, so the order of processing does not matter.
            for (int i = 0; i < interiorCells.Count; i++)
            {
                int x = interiorCells[i].X;
                int z = interiorCells[i].Z;
                float dist = hydro.ShoreDistance[x, z];
                if (dist <= 1.15f || dist > effectiveBlend + 2.2f) continue;
                hydro.StepFloat[x, z] = bankSnapshot[x, z];
            }
        }

        /// <summary>
        /// Sets how many steps below its surface each water cell's bed lies. A two-pass chamfer
        /// transform measures each water cell's distance to land, capped at 18. A per-kind rule
        /// turns distance into a drop, and three sweeps limit how far the bed may fall next to land
        /// or between neighbouring water cells. The depth is finally clamped to 1..4 steps.
        /// </summary>
        private static void ComputeUnderwaterBathymetry(TerrainGenSettings settings, HydrologyResult hydro, int w, int d)
        {
            bool hasWater = false;
            bool hasLand = false;
            // The distance is computed in place in the result's InwardWaterDistance grid.
            var distance = hydro.InwardWaterDistance;

            for (int z = 0; z < d; z++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (hydro.IsWater[x, z])
                    {
                        hasWater = true;
                        // 18 stands for "far from land" and also caps the distance.
                        distance[x, z] = 18f;
                    }
                    else
                    {
                        hasLand = true;
                        distance[x, z] = 0f;
                    }
                }
            }

            // No water means nothing to deepen.
            if (!hasWater) return;

            // With no land at all, every water cell keeps distance 18 and gets the deepest band
            // for its kind.
            if (hasLand)
            {
                for (int z = 0; z < d; z++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        float best = distance[x, z];
                        if (best <= 0f) continue;
                        // The forward sweep reads the left, lower and lower diagonal neighbours.
                        // The backward sweep below reads the mirrored set. Together they give
                        // distances with orthogonal steps of 1 and diagonal steps of √2. The map
                        // edge does not count as land.
                        if (x > 0) best = Math.Min(best, distance[x - 1, z] + 1f);
                        if (z > 0)
                        {
                            best = Math.Min(best, distance[x, z - 1] + 1f);
                            if (x > 0) best = Math.Min(best, distance[x - 1, z - 1] + 1.41421356f);
                            if (x + 1 < w) best = Math.Min(best, distance[x + 1, z - 1] + 1.41421356f);
                        }
                        distance[x, z] = Math.Min(18f, best);
                    }
                }

                for (int z = d - 1; z >= 0; z--)
                {
                    for (int x = w - 1; x >= 0; x--)
                    {
                        float best = distance[x, z];
                        if (best <= 0f) continue;
                        if (x + 1 < w) best = Math.Min(best, distance[x + 1, z] + 1f);
                        if (z + 1 < d)
                        {
                            best = Math.Min(best, distance[x, z + 1] + 1f);
                            if (x + 1 < w) best = Math.Min(best, distance[x + 1, z + 1] + 1.41421356f);
                            if (x > 0) best = Math.Min(best, distance[x - 1, z + 1] + 1.41421356f);
                        }
                        distance[x, z] = Math.Min(18f, best);
                    }
                }
            }

            var noise = new PerlinNoise2D(settings.Seed ^ 0x2B97C41D);
            var surface = new int[w, d];
            for (int z = 0; z < d; z++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (!hydro.IsWater[x, z]) continue;
                    int waterStep = (int)Math.Round(hydro.StepFloat[x, z]);
                    float dist = hydro.InwardWaterDistance[x, z];
                    var kind = hydro.WaterKind[x, z];
                    float wave = noise.SampleFbm01(x, z, 7.5f, 2, 0.5f, 2f);
                    int drop;

                    // Streams are always one step deep.
                    if (kind == WaterBodyKind.Stream)
                    {
                        drop = 1;
                    }
                    else if (kind == WaterBodyKind.River)
                    {
                        // River cells touching land are 1 deep and cells 1.85 or more away are 2.
                        // Between them, noise chooses. Example: in a 3-wide river the centre is 2
                        // from land, so it is 2 deep and its edges 1.
                        drop = dist <= 1.15f ? 1 : (dist >= 1.85f ? 2 : (wave > 0.34f ? 2 : 1));
                    }
                    else if (kind == WaterBodyKind.Sea)
                    {
                        // Sea deepens in four bands with noisy edges. Example: at distance 5 with
                        // wave 0.5 the bands end at 4.225 and 7.75, so the drop is 3.
                        if (dist <= 1.65f) drop = 1;
                        else if (dist <= 3.8f + wave * 0.85f) drop = 2;
                        else if (dist <= 7.2f + wave * 1.1f) drop = 3;
                        else drop = 4;
                    }
                    else
                    {
                        // Lakes and other water use three bands.
                        if (dist <= 1.25f) drop = 1;
                        else if (dist <= 2.8f + wave * 0.7f) drop = 2;
                        else drop = 3;
                    }

                    surface[x, z] = waterStep - drop;
                }
            }

            // Three sweeps update in place, so each sweep can carry a limit a few cells further.
            for (int pass = 0; pass < 3; pass++)
            {
                for (int z = 0; z < d; z++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        if (!hydro.IsWater[x, z]) continue;
                        // A bed is never forced higher than one step below its own surface.
                        int neighCap = (int)Math.Round(hydro.StepFloat[x, z]) - 1;
                        for (int k = 0; k < 4; k++)
                        {
                            int nx = x + OrthoDx[k];
                            int nz = z + OrthoDz[k];
                            if ((uint)nx >= (uint)w || (uint)nz >= (uint)d) continue;

                            if (!hydro.IsWater[nx, nz])
                            {
                                int landStep = (int)Math.Round(hydro.StepFloat[nx, nz]);
                                // Next to land the bed rises to at least one below the bank (or
                                // one below the surface), so the bank stays visible above the bed.
                                int gapCap = Math.Min(neighCap, landStep - 1);
                                if (surface[x, z] < gapCap) surface[x, z] = gapCap;
                            }
                            else
                            {
                                // A bed may sit at most one step below a neighbouring water cell's
                                // bed, so the floor shelves down one step at a time.
                                int waterCap = Math.Min(neighCap, surface[nx, nz] - 1);
                                if (surface[x, z] < waterCap) surface[x, z] = waterCap;
                            }
                        }
                    }
                }
            }

            for (int z = 0; z < d; z++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (!hydro.IsWater[x, z]) continue;
                    int waterStep = (int)Math.Round(hydro.StepFloat[x, z]);
                    // Depth is the surface minus the bed, clamped to 1..4 steps.
                    hydro.WaterDepthSteps[x, z] = Math.Clamp(waterStep - surface[x, z], 1, 4);
                }
            }
        }

        // ------------------------------------------------------------------ //
        // ROUTING: LOWEST-VALLEY PATH (A* on full grid — backtrack = contiguity)
        // ------------------------------------------------------------------ //

        private static List<GridPt> FindLowestValleyPath(
            GridPt start, GridPt goal,
            float[,] stepField, float[] cellCost,
            int w, int d,
            float[] gScore, int[] cameFrom, int[] visitStamp, int[] closedStamp,
            MinHeap heap, ref int stamp,
            out float totalCost)
        {
            // A* over all eight neighbours with a straight-line heuristic. Each step costs the
            // cell cost times the step length, plus a large climbing penalty from stepField. The
            // result is expanded so that consecutive cells share an edge. Incrementing stamp
            // invalidates everything earlier searches left in the shared arrays.
            stamp++;
            heap.Clear();
            totalCost = 0f;

            // A start equal to the goal returns a single-cell path with cost 0.
            if (start.X == goal.X && start.Z == goal.Z)
                return new List<GridPt> { start };

            int goalIdx = goal.Z * w + goal.X;
            int startIdx = start.Z * w + start.X;
            visitStamp[startIdx] = stamp;
            gScore[startIdx] = 0f;
            cameFrom[startIdx] = -1;
            // The start's priority is its heuristic alone, since its cost so far is 0.
            heap.Push(startIdx, Heuristic(start.X, start.Z, goal.X, goal.Z));

            bool found = false;

            while (heap.Count > 0)
            {
                int current = heap.Pop(out _);
                // A node can sit in the heap several times. Entries for nodes already expanded in
                // this search are dropped.
                if (closedStamp[current] == stamp) continue;
                closedStamp[current] = stamp;

                // The cost is reported when the goal is expanded. The continental router compares
                // these costs between axes.
                if (current == goalIdx)
                {
                    found = true;
                    totalCost = gScore[current];
                    break;
                }

                int cx = current % w;
                int cz = current / w;

                float hereStep = stepField[cx, cz];
                float curG = gScore[current];

                for (int k = 0; k < 8; k++)
                {
                    int nx = cx + Dir8Dx[k];
                    int nz = cz + Dir8Dz[k];
                    if ((uint)nx >= (uint)w || (uint)nz >= (uint)d) continue;

                    int nIdx = nz * w + nx;
                    if (closedStamp[nIdx] == stamp) continue;

                    float stepLen = Dir8StepLen[k];
                    float there = stepField[nx, nz];
                    float raise = there - hereStep;
                    // Climbing costs 22 per step plus 42 times the square of the rise, while
                    // descending costs only 0.35 per step. Routes therefore hug valley floors.
                    // Example: a rise of 1 costs 64, a rise of 2 costs 212, and a fall of 2 costs
                    // 0.7.
                    float riseEnergy = raise > 0f ? raise * 22f + raise * raise * 42f : Math.Abs(raise) * 0.35f;
                    // A diagonal move averages the target's cost with the cheaper of the two
                    // corner cells it passes, so a route cannot slip diagonally between two
                    // expensive cells for free.
                    float edgeCost = (k < 4 ? cellCost[nIdx] : (cellCost[nIdx] + Math.Min(cellCost[cz * w + nx], cellCost[nz * w + cx])) * 0.5f) * stepLen
                                     + riseEnergy;

                    float tentative = curG + edgeCost;
                    // A node whose stamp is stale counts as unvisited and always takes the new
                    // cost.
                    if (visitStamp[nIdx] != stamp || tentative < gScore[nIdx])
                    {
                        visitStamp[nIdx] = stamp;
                        gScore[nIdx] = tentative;
                        cameFrom[nIdx] = current;
                        float nh = Heuristic(nx, nz, goal.X, goal.Z);
                        heap.Push(nIdx, tentative + nh);
                    }
                }
            }

            // If the heap empties without reaching the goal, a straight orthogonal line is
            // returned instead.
            if (!found)
                return RasterizeOrthogonalFallback(start, goal);

            // Reconstruct
            var path = new List<GridPt>(w + d);
            int cur = goalIdx;
            // The walk back is bounded by the cell count, so a broken parent chain cannot loop
            // forever.
            int safety = w * d + 4;
            while (cur >= 0 && safety-- > 0)
            {
                path.Add(new GridPt(cur % w, cur / w));
                if (cur == startIdx) break;
                cur = cameFrom[cur];
            }
            path.Reverse();

            // Insert an orthogonal elbow between diagonal neighbours so the path stays 4-connected.
            var contiguous = new List<GridPt>(path.Count * 2);
            // Each diagonal step gets an orthogonal corner cell inserted before it. One-cell
            // channels then connect through cell edges. The lower of the two corners is used.
            // Example: from (2,3) to (3,4), (3,3) is chosen if it is no higher than (2,4).
            for (int i = 0; i < path.Count; i++)
            {
                if (i > 0)
                {
                    var a = path[i - 1];
                    var b = path[i];
                    int dx = b.X - a.X;
                    int dz = b.Z - a.Z;
                    if (dx != 0 && dz != 0)
                    {
                        // pick the lower elbow
                        float costA = stepField[b.X, a.Z];
                        float costB = stepField[a.X, b.Z];
                        contiguous.Add(costA <= costB ? new GridPt(b.X, a.Z) : new GridPt(a.X, b.Z));
                    }
                }
                contiguous.Add(path[i]);
            }

            return contiguous;
        }

        /// <summary>
        /// Straight-line distance in cells.
        /// </summary>
        private static float Heuristic(int x, int z, int gx, int gz)
        {
            float dx = gx - x, dz = gz - z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Walks one cell at a time toward the target, always moving along the axis with the larger
        /// remaining distance, so the line is 4-connected. Example: (0,0) to (3,1) gives (1,0),
        /// (2,0), (3,0), (3,1).
        /// </summary>
        private static List<GridPt> RasterizeOrthogonalFallback(GridPt a, GridPt b)
        {
            var result = new List<GridPt>((Math.Abs(b.X - a.X) + Math.Abs(b.Z - a.Z)) + 1);
            int cx = a.X, cz = a.Z;
            result.Add(new GridPt(cx, cz));
            while (cx != b.X || cz != b.Z)
            {
                if (Math.Abs(b.X - cx) >= Math.Abs(b.Z - cz))
                    cx += Math.Sign(b.X - cx);
                else
                    cz += Math.Sign(b.Z - cz);
                result.Add(new GridPt(cx, cz));
            }
            return result;
        }

        // ------------------------------------------------------------------ //
        // BORDER SADDLES
        // ------------------------------------------------------------------ //

        private static GridPt PickLowestBorderSaddle(BorderSide side, float[,] macroStep, int seed, int salt, int w, int d)
        {
            // Scans the middle of one border, from 16% to 84% of its length, so the saddle is not
            // in a corner. Example: a 40-cell border scans indexes 6 to 34.
            int length = side == BorderSide.North || side == BorderSide.South ? w : d;
            int lower = Math.Clamp((int)Math.Floor(length * 0.16f), 0, length - 1);
            int upper = Math.Clamp((int)Math.Ceiling(length * 0.84f), lower, length - 1);
            float best = float.MaxValue;
            var bestPt = new GridPt(w / 2, d / 2);

            for (int idx = lower; idx <= upper; idx++)
            {
                int ex = side switch { BorderSide.East => w - 1, BorderSide.West => 0, _ => idx };
                int ez = side switch { BorderSide.North => d - 1, BorderSide.South => 0, _ => idx };
                // The cell two in from the border (clamped on tiny maps) is sampled as well, so
                // the chosen gap is low going inland and not only at the rim.
                int insX = side switch { BorderSide.East => Math.Max(0, w - 3), BorderSide.West => Math.Min(w - 1, 2), _ => ex };
                int insZ = side switch { BorderSide.North => Math.Max(0, d - 3), BorderSide.South => Math.Min(d - 1, 2), _ => ez };

                // Score: 55% border height plus 45% inner height, plus up to 0.35 of seeded
                // jitter, so equally low cells are chosen by seed and salt.
                float cm = 0.55f * macroStep[ex, ez] + 0.45f * macroStep[insX, insZ]
                           + PerlinNoise2D.Hash01(seed, ex, ez, salt) * 0.35f;
                if (cm < best)
                {
                    best = cm;
                    // The returned point is always on the border row or column itself.
                    bestPt = new GridPt(ex, ez);
                }
            }
            return bestPt;
        }

        /// <summary>
        /// Finds the lowest saddle on each allowed side and scores it by 2.2 times its smoothed
        /// height plus a distance penalty of 0.65 per shorter-side length from the reference point.
        /// The best side is returned and its saddle is written to bestPoint. Height outweighs
        /// distance, so a lower exit wins unless it is far away.
        /// </summary>
        private static BorderSide PickLowestOverallBorderSaddle(
            TerrainGenSettings settings,
            float[,] macroStep,
            int refX, int refZ,
            int w, int d,
            out GridPt bestPoint)
        {
            BorderSide[] candidates;

            // RiverDirection limits the sides as elsewhere: south and north, west and east, or all
            // four.
            if (settings.RiverDirection == RiverFlowDirection.TopToBottom)
            {
                candidates = new[] { BorderSide.South, BorderSide.North };
            }
            else if (settings.RiverDirection == RiverFlowDirection.Horizontal)
            {
                candidates = new[] { BorderSide.West, BorderSide.East };
            }
            else
            {
                candidates = new[] { BorderSide.South, BorderSide.North, BorderSide.West, BorderSide.East };
            }

            var best = candidates[0];
            // The first side is computed twice with the same salt. The loop always replaces this
            // value, because any finite score beats float.MaxValue.
            bestPoint = PickLowestBorderSaddle(candidates[0], macroStep, settings.Seed, 501, w, d);
            float bestScore = float.MaxValue;

            for (int side = 0; side < candidates.Length; side++)
            {
                // Each side gets its own salt so the jitter differs between sides.
                var pt = PickLowestBorderSaddle(candidates[side], macroStep, settings.Seed, 501 + side * 29, w, d);
                float distPenalty = Heuristic(refX, refZ, pt.X, pt.Z) / Math.Max(1f, Math.Min(w, d));
                float score = macroStep[pt.X, pt.Z] * 2.2f + distPenalty * 0.65f;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = candidates[side];
                    bestPoint = pt;
                }
            }
            return best;
        }

        // ------------------------------------------------------------------ //
        // CONNECTED MASKS & PINHOLE FILL
        // ------------------------------------------------------------------ //

        private static void ClearMaskBox(bool[,] mask, int x0, int x1, int z0, int z1)
        {
            // Clears an inclusive box.
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                    mask[x, z] = false;
        }

        /// <summary>
        /// Same as ExtractConnectedLakeAndFillPinholeInto, writing into a fresh grid that it
        /// returns.
        /// </summary>
        private static bool[,] ExtractConnectedLakeAndFillPinhole(
            bool[,] rawMask, int seedX, int seedZ,
            int x0, int x1, int z0, int z1,
            bool[,] forcedDry, int w, int d)
        {
            var connected = new bool[w, d];
            ExtractConnectedLakeAndFillPinholeInto(rawMask, connected, seedX, seedZ, x0, x1, z0, z1, forcedDry, w, d);
            return connected;
        }

        /// <summary>
        /// Flood-fills from the seed over 4-connected mask cells inside the inclusive box, adding
        /// them to connected. One more pass over the box then adds any non-dry cell with at least 3
        /// orthogonal neighbours already in connected, which fills one-cell notches and holes. If
        /// the seed is not in the mask, nothing is written.
        /// </summary>
        private static void ExtractConnectedLakeAndFillPinholeInto(
            bool[,] rawMask, bool[,] connected, int seedX, int seedZ,
            int x0, int x1, int z0, int z1,
            bool[,] forcedDry, int w, int d)
        {
            if (!rawMask[seedX, seedZ]) return;

            var queue = new Queue<GridPt>(64);
            connected[seedX, seedZ] = true;
            queue.Enqueue(new GridPt(seedX, seedZ));

            while (queue.Count > 0)
            {
                var cur = queue.Dequeue();
                for (int k = 0; k < 4; k++)
                {
                    int nx = cur.X + OrthoDx[k];
                    int nz = cur.Z + OrthoDz[k];
                    // The fill cannot leave the box, so a lake never links to water beyond its
                    // work area.
                    if (nx < x0 || nx > x1 || nz < z0 || nz > z1) continue;
                    if (connected[nx, nz] || !rawMask[nx, nz]) continue;
                    connected[nx, nz] = true;
                    queue.Enqueue(new GridPt(nx, nz));
                }
            }

            // The fill pass updates connected as it scans, so a cell filled earlier in the pass
            // counts toward its later neighbours.
            for (int z = z0; z <= z1; z++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    if (connected[x, z] || forcedDry[x, z]) continue;
                    int water4 = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        int nx = x + OrthoDx[k];
                        int nz = z + OrthoDz[k];
                        if ((uint)nx < (uint)w && (uint)nz < (uint)d && connected[nx, nz]) water4++;
                    }
                    if (water4 >= 3) connected[x, z] = true;
                }
            }
        }

        /// <summary>
        /// Finds the closest pair of shore cells between two lakes by squared distance. Each list
        /// is sampled at a stride giving about 24 candidates, so the cost stays bounded on large
        /// lakes. Lakes without rim cells fall back to all their cells, and empty lakes to their
        /// centres.
        /// </summary>
        private static void PickClosestRimPair(LakeBasin a, LakeBasin b, out GridPt rimA, out GridPt rimB)
        {
            rimA = new GridPt(a.CenterX, a.CenterZ);
            rimB = new GridPt(b.CenterX, b.CenterZ);
            float best = float.MaxValue;
            var rimACandidates = a.RimCells.Count > 0 ? a.RimCells : a.Cells;
            var rimBCandidates = b.RimCells.Count > 0 ? b.RimCells : b.Cells;
            int strideA = Math.Max(1, rimACandidates.Count / 24);
            int strideB = Math.Max(1, rimBCandidates.Count / 24);

            for (int i = 0; i < rimACandidates.Count; i += strideA)
            {
                for (int j = 0; j < rimBCandidates.Count; j += strideB)
                {
                    float dx = rimACandidates[i].X - rimBCandidates[j].X;
                    float dz = rimACandidates[i].Z - rimBCandidates[j].Z;
                    float cost = dx * dx + dz * dz;
                    if (cost < best)
                    {
                        best = cost;
                        rimA = rimACandidates[i];
                        rimB = rimBCandidates[j];
                    }
                }
            }
        }

        /// <summary>
        /// Nearest rim cell to a target by squared distance, falling back to all cells and then to
        /// the centre.
        /// </summary>
        private static GridPt PickRimClosestTo(LakeBasin lake, GridPt target)
        {
            var candidates = lake.RimCells.Count > 0 ? lake.RimCells : lake.Cells;
            var best = new GridPt(lake.CenterX, lake.CenterZ);
            float bestCost = float.MaxValue;
            for (int i = 0; i < candidates.Count; i++)
            {
                float dx = candidates[i].X - target.X;
                float dz = candidates[i].Z - target.Z;
                float cost = dx * dx + dz * dz;
                if (cost < bestCost)
                {
                    bestCost = cost;
                    best = candidates[i];
                }
            }
            return best;
        }

        /// <summary>
        /// Counts water on the border ring: the top and bottom rows in full, then the left and
        /// right columns without their corners. It returns true when at least 55% is water.
        /// Example: a 10x10 map has 36 border samples and needs 20 of them flooded.
        /// </summary>
        private static bool AreBordersMostlyFlooded(bool[,] isWater, int w, int d)
        {
            int sample = 0;
            int flooded = 0;
            for (int x = 0; x < w; x++)
            {
                sample += 2;
                if (isWater[x, 0]) flooded++;
                if (isWater[x, d - 1]) flooded++;
            }
            for (int z = 1; z < d - 1; z++)
            {
                sample += 2;
                if (isWater[0, z]) flooded++;
                if (isWater[w - 1, z]) flooded++;
            }
            return sample > 0 && (float)flooded / sample >= 0.55f;
        }

        /// <summary>
        /// Declaration order fixes the integer values West 0, East 1, South 2, North 3. The island
        /// router casts seed bits to this enum.
        /// </summary>
        private enum BorderSide { West, East, South, North }

        /// <summary>
        /// Repeated weighted 3x3 blur with kernel weights centre 4, edge 2 and corner 1. Cells off
        /// the grid are left out and the weights renormalised. Example: an interior cell divides by
        /// 16 and a corner cell by 9. The source is cloned, so the input grid is not changed.
        /// </summary>
        private static float[,] ComputeMacroSmoothedField(float[,] src, int w, int d, int passes)
        {
            var cur = (float[,])src.Clone();
            var next = new float[w, d];
            for (int pass = 0; pass < passes; pass++)
            {
                for (int z = 0; z < d; z++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        float sum = 0f, weight = 0f;
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            int nz = z + dz;
                            if ((uint)nz >= (uint)d) continue;
                            for (int dx = -1; dx <= 1; dx++)
                            {
                                int nx = x + dx;
                                if ((uint)nx >= (uint)w) continue;
                                // The centre-heavy kernel keeps ridges roughly in place while
                                // removing single-cell noise.
                                float k = (dx == 0 && dz == 0) ? 4f : (dx == 0 || dz == 0) ? 2f : 1f;
                                sum += cur[nx, nz] * k;
                                weight += k;
                            }
                        }
                        next[x, z] = sum / weight;
                    }
                }
                (cur, next) = (next, cur);
            }
            // The buffers swap after every pass, so cur holds the last pass when the loop ends.
            return cur;
        }

        // ------------------------------------------------------------------ //
        // DATA STRUCTS
        // ------------------------------------------------------------------ //

        private struct GridPt
        {
            /// <summary>
            /// A grid cell coordinate in the same [x, z] order as the arrays.
            /// </summary>
            public int X, Z;
            public GridPt(int x, int z) { X = x; Z = z; }
        }

        private sealed class LakeBasin
        {
            /// <summary>
            /// LakeStep can be lowered after creation when the lake chain is made non-increasing.
            /// Cells and RimCells list the lake's water and its shore cells.
            /// </summary>
            public int CenterX, CenterZ, LakeStep;
            public List<GridPt> Cells = new List<GridPt>();
            public List<GridPt> RimCells = new List<GridPt>();
        }

        /// <summary>
        /// Binary min-heap of integer nodes keyed by float priority. The same node may be pushed
        /// more than once, so callers skip stale entries when popping. Clear only resets the count.
        /// </summary>
        private sealed class MinHeap
        {
            private int[] _nodes;
            private float[] _priorities;
            private int _count;

            public int Count => _count;

            public MinHeap(int initialCapacity)
            {
                // At least 64 slots.
                int size = Math.Max(64, initialCapacity);
                _nodes = new int[size];
                _priorities = new float[size];
            }

            public void Clear() => _count = 0;

            public void Push(int node, float priority)
            {
                // Full arrays double in size, so pushes never fail.
                if (_count == _nodes.Length)
                {
                    int newSize = _nodes.Length * 2;
                    Array.Resize(ref _nodes, newSize);
                    Array.Resize(ref _priorities, newSize);
                }
                int c = _count++;
                _nodes[c] = node;
                _priorities[c] = priority;
                // Sift up: a node moves above its parent only when strictly smaller, so equal
                // priorities keep their order.
                while (c > 0)
                {
                    int parent = (c - 1) >> 1;
                    if (_priorities[parent] <= _priorities[c]) break;
                    Swap(c, parent);
                    c = parent;
                }
            }

            public int Pop(out float priority)
            {
                int result = _nodes[0];
                priority = _priorities[0];
                // Moves the last entry to the root and sifts it down, unless the heap is now
                // empty.
                if (--_count > 0)
                {
                    _nodes[0] = _nodes[_count];
                    _priorities[0] = _priorities[_count];
                    SiftDown(0);
                }
                return result;
            }

            private void SiftDown(int i)
            {
                while (true)
                {
                    int l = (i << 1) + 1;
                    if (l >= _count) break;
                    int r = l + 1;
                    // Sift down toward the smaller child. On a tie the left child is chosen.
                    int m = (r < _count && _priorities[r] < _priorities[l]) ? r : l;
                    if (_priorities[i] <= _priorities[m]) break;
                    Swap(i, m);
                    i = m;
                }
            }

            private void Swap(int a, int b)
            {
                int t1 = _nodes[a];
                _nodes[a] = _nodes[b];
                _nodes[b] = t1;
                float t2 = _priorities[a];
                _priorities[a] = _priorities[b];
                _priorities[b] = t2;
            }
        }
    }
}
