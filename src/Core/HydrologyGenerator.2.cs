/*
 * Turns a grid of float elevation steps into water. Generate copies the steps, optionally floods
 * everything at or below a sea-level step, runs one procedural preset, applies painted water tags,
 * grades the land around all water, assigns underwater depths and finally writes normalized
 * heights into combinedHeight. The procedural presets route channels with an A* search over a
 * per-cell cost grid (FindLowestValleyPath), turn each route into a sequence of whole water steps
 * that never rises, and stamp those steps into the HydrologyResult with small disk footprints.
 * Every stage reads and writes the same HydrologyResult arrays, so the order of the stages
 * matters: later stages see earlier water through IsWater, WaterKind and StepFloat, and every
 * stamping step skips forced-dry cells. The A* buffers, heap and search stamp are allocated once
 * per procedural run and passed through every routing call.
 */
using System;
using System.Collections.Generic;

namespace TSTerrainGenerator.Core
{
    public static class HydrologyGenerator
    {
        /// <summary>
        /// Four-neighbour offsets in the order +Z, +X, -Z, -X. Loops index OrthoDx and OrthoDz
        /// together, so both arrays must keep the same order.
        /// </summary>
        private static readonly int[] OrthoDx = { 0, 1, 0, -1 };
        private static readonly int[] OrthoDz = { 1, 0, -1, 0 };
        /// <summary>
        /// Eight-neighbour offsets. The first four entries repeat the orthogonal moves and the last
        /// four are diagonals, which is why code tests i &lt; 4 to tell orthogonal neighbours from
        /// diagonal ones.
        /// </summary>
        private static readonly int[] Dir8Dx = { 0, 1, 0, -1, 1, 1, -1, -1 };
        private static readonly int[] Dir8Dz = { 1, 0, -1, 0, 1, -1, -1, 1 };
        /// <summary>
        /// Length of each Dir8 move: 1 for orthogonal and the square root of two for diagonal. The
        /// distance fields and the path search use it as the edge weight, so its order must match
        /// Dir8Dx and Dir8Dz.
        /// </summary>
        private static readonly float[] Dir8StepLen =
        {
            1f, 1f, 1f, 1f,
            1.41421356f, 1.41421356f, 1.41421356f, 1.41421356f
        };
        /// <summary>
        /// Runs the whole water pipeline on a copy of initialStepFloat held in the result.
        /// combinedHeight is written only at the end, and only when MaxElevationSteps is positive.
        /// The grid size comes from initialStepFloat, and combinedHeight is indexed with the same
        /// bounds. The GreatLake and SeaCoast presets write flattened heights back into
        /// initialStepFloat, so the caller's array changes as well.
        /// </summary>
        public static HydrologyResult Generate(
            TerrainGenSettings settings,
            TerrainPaintOverlay overlay,
            float[,] combinedHeight,
            float[,] initialStepFloat)
        {
            int w = initialStepFloat.GetLength(0);
            int d = initialStepFloat.GetLength(1);

            HydrologyResult hydro = new HydrologyResult(w, d);
            // Painted edits are used only when the overlay reports water edits, has a mask and
            // matches the grid size exactly. Any mismatch turns the whole overlay off for this
            // run.
            bool hasOverlay = overlay != null && overlay.HasWaterEdits &&
                              overlay.ManualWaterMask != null &&
                              overlay.Width2x2 == w && overlay.Depth2x2 == d;

            // Range of the input steps, used by the procedural stage to normalize heights. On an
            // empty grid the starting values are never replaced, so they are reset to 0 below.
            float mapMin = float.MaxValue;
            float mapMax = float.MinValue;

            for (int gz = 0; gz < d; gz++)
            {
                for (int gx = 0; gx < w; gx++)
                {
                    float v = initialStepFloat[gx, gz];
                    hydro.StepFloat[gx, gz] = v;
                    if (v < mapMin) mapMin = v;
                    if (v > mapMax) mapMax = v;

                    // Tag 4 marks painted dry land. It is recorded here, before any water is
                    // placed, so the sea level and every procedural generator already skip these
                    // cells; ApplyManualWaterOverlay applies the same tag again later.
                    if (hasOverlay && overlay.ManualWaterMask[gx, gz] == 4)
                    {
                        hydro.ForcedDry[gx, gz] = true;
                    }
                }
            }

            if (mapMin == float.MaxValue) mapMin = 0f;
            if (mapMax == float.MinValue) mapMax = 0f;

            // Blurred copy of the input steps, taken before sea level flattens the water cells.
            // Routing and lake placement use it to see broad valleys rather than single-cell dips.
            float[,] macroStep = ComputeMacroSmoothedField(hydro.StepFloat, w, d, 3);

            // Global sea level
            if (settings.EnableWaterLevel)
            {
                for (int gz = 0; gz < d; gz++)
                {
                    for (int gx = 0; gx < w; gx++)
                    {
                        if (hydro.ForcedDry[gx, gz]) continue;

                        // Heights are rounded and clamped to 0..MaxElevationSteps before the
                        // comparison. With MaxElevationSteps 10 and WaterLevelStep 3, a cell at
                        // 3.4 rounds to 3 and floods, while a cell at 3.6 rounds to 4 and stays
                        // dry. When MaxElevationSteps is 0 or less, every cell counts as step 0.
                        int stepI = settings.MaxElevationSteps > 0
                            ? Math.Clamp((int)Math.Round(hydro.StepFloat[gx, gz]), 0, settings.MaxElevationSteps)
                            : 0;

                        if (stepI <= settings.WaterLevelStep)
                        {
                            hydro.IsWater[gx, gz] = true;
                            hydro.WaterKind[gx, gz] = WaterBodyKind.Natural;
                            // Flooded cells are levelled to the water step, so a cell at 1.2
                            // becomes exactly 3. MaxWaterStep tracks the highest water surface
                            // written by any stage.
                            hydro.StepFloat[gx, gz] = settings.WaterLevelStep;
                            if (settings.WaterLevelStep > hydro.MaxWaterStep) hydro.MaxWaterStep = settings.WaterLevelStep;
                        }
                    }
                }
            }

            // Runs after sea level because the procedural stage checks whether the borders are
            // already flooded, which decides between island and continental rivers.
            if (settings.WaterPreset != AutoWaterPreset.None)
            {
                GenerateProceduralHydrology(settings, hydro, initialStepFloat, macroStep, mapMin, mapMax, w, d);
            }

            // Painted water comes after procedural water, so painted lakes and channels overwrite
            // it and painted dry cells clear it.
            if (hasOverlay)
            {
                ApplyManualWaterOverlay(settings, overlay, hydro, initialStepFloat, macroStep, w, d);
            }

            // Grading must come before bathymetry. It rounds every water surface to a whole step,
            // and the depth pass reads those rounded surfaces and the final land heights around
            // them.
            GradeShorelineValleysAndComputeDistanceField(settings, hydro, w, d);
            ComputeUnderwaterBathymetry(settings, hydro, w, d);

            if (settings.MaxElevationSteps > 0)
            {
                // Converts steps back to 0..1 heights. With MaxElevationSteps 24 a step of 6
                // becomes 0.25, and values outside the range are clamped.
                float divisor = 1f / settings.MaxElevationSteps;
                for (int gz = 0; gz < d; gz++)
                {
                    for (int gx = 0; gx < w; gx++)
                    {
                        combinedHeight[gx, gz] = PerlinNoise2D.Clamp01(hydro.StepFloat[gx, gz] * divisor);
                    }
                }
            }

            return hydro;
        }

        /// <summary>
        /// Builds one routing cost per cell, allocates the search buffers shared by all routes,
        /// then hands off to exactly one preset. Lakeland, GreatLake and SeaCoast return after
        /// their own generator. Every other preset carves a main river, and only
        /// RiverAndTributaries adds tributaries.
        /// </summary>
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
            // Separate noise instance derived from the seed by XOR with a fixed constant, used
            // only to roughen the routing costs.
            PerlinNoise2D warpNoise = new PerlinNoise2D(settings.Seed ^ 0x3D6A91C7);

            // Noise frequency grows with map size but never drops below 12; a short side of 100
            // cells gives 32.
            float noiseFreq = Math.Max(12f, Math.Min(w, d) * 0.32f);
            // Height span used for normalization, at least 1 so a flat map does not divide by
            // zero.
            float span = Math.Max(1f, maxMapStep - minMapStep);

            float[] cellCost = new float[w * d];
            for (int gz = 0; gz < d; gz++)
            {
                for (int gx = 0; gx < w; gx++)
                {
                    int idx = gz * w + gx;
                    // Both heights are normalized to 0..1 over the input range. The blend gives
                    // the smoothed field 80 percent of the weight, so broad valleys count for more
                    // than small bumps. validSlope holds a normalized height, not a slope.
                    float macroNorm = PerlinNoise2D.Clamp01((macroStep[gx, gz] - minMapStep) / span);
                    float microNorm = PerlinNoise2D.Clamp01((origStepFloat[gx, gz] - minMapStep) / span);
                    float validSlope = macroNorm * 0.8f + microNorm * 0.2f;

                    float fbm = warpNoise.SampleFbm01(gx, gz, noiseFreq, 2, 0.45f, 2.0f);
                    // Cost starts at 1 plus a small noise term, then grows with a cubic in
                    // normalized height. At 0.5 the height terms add 4.75 + 9 + 11 = 24.75; at 1.0
                    // they add 9.5 + 36 + 88 = 133.5. Routes therefore strongly prefer low ground.
                    float cost = 1f + fbm * 1.25f;
                    cost += validSlope * 9.5f + validSlope * validSlope * 36f + validSlope * validSlope * validSlope * 88f;
                    // A large fixed surcharge keeps routes away from painted dry cells without
                    // making them impassable.
                    if (hydro.ForcedDry[gx, gz]) cost += 600f;
                    cellCost[idx] = cost;
                }
            }

            // Search buffers are sized to the whole grid and reused by every FindLowestValleyPath
            // call. The stamp counter, passed by reference, lets each search treat old entries as
            // unvisited without clearing the arrays.
            int area = w * d;
            float[] gScore = new float[area];
            int[] cameFrom = new int[area];
            int[] visitStamp = new int[area];
            int[] closedStamp = new int[area];
            MinHeap heap = new MinHeap(Math.Min(4096, area));
            int stamp = 0;

            // Checked on the sea-level water only, since no procedural water exists yet. It
            // decides island routing and whether channels must drain down to the floor step.
            bool bordersFlooded = AreBordersMostlyFlooded(hydro.IsWater, w, d);
            // Lowest step any channel or lake may sit at: the sea level when it is enabled,
            // otherwise 0.
            int minFloorStep = settings.EnableWaterLevel ? settings.WaterLevelStep : 0;

            if (settings.WaterPreset == AutoWaterPreset.Lakeland)
            {
                GenerateLakeland(settings, hydro, origStepFloat, macroStep, cellCost, minFloorStep, bordersFlooded, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, w, d);
                return;
            }
            if (settings.WaterPreset == AutoWaterPreset.GreatLake)
            {
                GenerateGreatBorderLake(settings, hydro, origStepFloat, macroStep, cellCost, minFloorStep, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, w, d);
                return;
            }
            if (settings.WaterPreset == AutoWaterPreset.SeaCoast)
            {
                GenerateSeaCoastline(settings, hydro, origStepFloat, macroStep, cellCost, minFloorStep, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, w, d);
                return;
            }

            // The remaining presets all start with a main river. When the borders are mostly
            // flooded it runs from an inland source to the sea; otherwise it crosses the map
            // between two border saddles.
            List<GridPt> riverPath = null;

            if (bordersFlooded)
            {
                riverPath = RouteIslandEstuaryRiver(settings, hydro, macroStep, origStepFloat, cellCost, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, w, d);
            }
            else
            {
                riverPath = RouteContinentalRiver(settings, macroStep, origStepFloat, cellCost, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, w, d);
            }

            if (riverPath == null || riverPath.Count == 0) return;

            // River steps never rise downstream. The total drop is capped at a quarter of
            // MaxElevationSteps and is at least 2 (24 gives 6), and beds are cut 1.45 steps below
            // the terrain. On an island the mouth is pinned to the floor step so the river meets
            // the sea; on a continent the mouth height comes from the terrain.
            int[] riverSteps = ComputeMonotonicChannelSteps(
                riverPath, origStepFloat, macroStep,
                minFloorStep,
                Math.Max(2, (int)Math.Round(settings.MaxElevationSteps * 0.25f)),
                1.45f,
                bordersFlooded ? minFloorStep : (int?)null);

            // -1 marks cells with no river. Stamping writes each river cell's step here so
            // tributaries can find the junction and its water level.
            int[,] riverStepLookup = new int[w, d];
            for (int gz = 0; gz < d; gz++)
            {
                for (int gx = 0; gx < w; gx++) riverStepLookup[gx, gz] = -1;
            }

            StampChannelWithCrossWidth(hydro, riverPath, riverSteps, settings.RiverWidthCells, WaterBodyKind.River, riverStepLookup, settings.Seed, w, d);

            if (settings.WaterPreset == AutoWaterPreset.RiverAndTributaries)
            {
                GenerateTributaryStreams(settings, hydro, riverPath, riverStepLookup, origStepFloat, macroStep, cellCost, minMapStep, span, minFloorStep, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, w, d);
            }
        }

        /// <summary>
        /// Finds the lowest saddle on each border and starts each pair at its higher saddle, so the
        /// path runs from the higher border point to the lower one. A fixed direction setting
        /// routes only that pair; otherwise both pairs are routed and compared.
        /// </summary>
        private static List<GridPt> RouteContinentalRiver(
            TerrainGenSettings settings, float[,] macroStep, float[,] origStepFloat,
            float[] cellCost, float[] gScore, int[] cameFrom, int[] visitStamp, int[] closedStamp,
            MinHeap heap, ref int stamp, int w, int d)
        {
            // Each side gets its own salt, so the hash jitter differs between borders.
            GridPt northSaddle = PickLowestBorderSaddle(BorderSide.North, macroStep, settings.Seed, 17, w, d);
            GridPt southSaddle = PickLowestBorderSaddle(BorderSide.South, macroStep, settings.Seed, 31, w, d);
            bool higherNS = macroStep[northSaddle.X, northSaddle.Z] >= macroStep[southSaddle.X, southSaddle.Z];
            GridPt startNS = higherNS ? northSaddle : southSaddle;
            GridPt goalNS = higherNS ? southSaddle : northSaddle;

            GridPt westSaddle = PickLowestBorderSaddle(BorderSide.West, macroStep, settings.Seed, 43, w, d);
            GridPt eastSaddle = PickLowestBorderSaddle(BorderSide.East, macroStep, settings.Seed, 59, w, d);
            bool higherWE = macroStep[westSaddle.X, westSaddle.Z] >= macroStep[eastSaddle.X, eastSaddle.Z];
            GridPt startWE = higherWE ? westSaddle : eastSaddle;
            GridPt goalWE = higherWE ? eastSaddle : westSaddle;

            if (settings.RiverDirection == RiverFlowDirection.TopToBottom)
            {
                return FindLowestValleyPath(startNS, goalNS, origStepFloat, cellCost, w, d, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, out float _);
            }
            if (settings.RiverDirection == RiverFlowDirection.Horizontal)
            {
                return FindLowestValleyPath(startWE, goalWE, origStepFloat, cellCost, w, d, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, out float _);
            }

            List<GridPt> pathNS = FindLowestValleyPath(startNS, goalNS, origStepFloat, cellCost, w, d, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, out float costNS);
            List<GridPt> pathWE = FindLowestValleyPath(startWE, goalWE, origStepFloat, cellCost, w, d, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, out float costWE);

            // Each cost is divided by the extent the route crosses: north-south by depth,
            // west-east by width. This lets maps that are much longer in one direction compare
            // fairly. The north-south figure is then scaled by 0.93 plus 0.14 times a seeded hash,
            // the lower figure wins, and ties go to north-south.
            float nsWorst = costNS / Math.Max(1f, d);
            float weWorst = costWE / Math.Max(1f, w);
            float seedRollingBias = 0.93f + PerlinNoise2D.Hash01(settings.Seed, 7, 13, 91) * 0.14f;

            return nsWorst * seedRollingBias <= weWorst ? pathNS : pathWE;
        }

        /// <summary>
        /// Picks an inland head cell in the middle third of the map and routes from it to a border
        /// saddle. The route is cut once it has entered sea-level water, so the river ends at the
        /// coast instead of running along the seabed to the border.
        /// </summary>
        private static List<GridPt> RouteIslandEstuaryRiver(
            TerrainGenSettings settings, HydrologyResult hydro, float[,] macroStep, float[,] origStepFloat,
            float[] cellCost, float[] gScore, int[] cameFrom, int[] visitStamp, int[] closedStamp,
            MinHeap heap, ref int stamp, int w, int d)
        {
            // The inner window spans 34 to 66 percent of each axis and stays at least one cell
            // inside the border; for w = 100 that is x = 34..66.
            int innerLeft = Math.Clamp((int)(w * 0.34f), 1, w - 2);
            int innerRight = Math.Clamp((int)(w * 0.66f), innerLeft, w - 2);
            int innerTop = Math.Clamp((int)(d * 0.34f), 1, d - 2);
            int innerBottom = Math.Clamp((int)(d * 0.66f), innerTop, d - 2);

            // Falls back to the map centre when the window holds no dry, unflooded cell.
            GridPt headSource = new GridPt(w / 2, d / 2);
            float bestHeadScore = float.MaxValue;
            // The preferred head height sits above WaterLevelStep by 28 percent of the elevation
            // range, at least 1.5 steps; WaterLevelStep 3 with 24 steps gives 9.72. WaterLevelStep
            // is used here even when sea level is disabled.
            float targetHeadHeight = settings.WaterLevelStep + Math.Max(1.5f, settings.MaxElevationSteps * 0.28f);

            for (int iz = innerTop; iz <= innerBottom; iz++)
            {
                for (int ix = innerLeft; ix <= innerRight; ix++)
                {
                    if (!hydro.IsWater[ix, iz] && !hydro.ForcedDry[ix, iz])
                    {
                        // Only dry, non-forced cells qualify. The score is the distance from the
                        // preferred height plus half a seeded hash value, which breaks ties
                        // between similar cells.
                        float s = Math.Abs(macroStep[ix, iz] - targetHeadHeight) + PerlinNoise2D.Hash01(settings.Seed, ix, iz, 103) * 0.5f;
                        if (s < bestHeadScore)
                        {
                            bestHeadScore = s;
                            headSource = new GridPt(ix, iz);
                        }
                    }
                }
            }

            // A fixed direction picks one of its two sides from the seed's lowest bit. Otherwise
            // two seed bits select any side through the BorderSide order West, East, South, North.
            BorderSide exitSide;
            if (settings.RiverDirection == RiverFlowDirection.TopToBottom)
                exitSide = (settings.Seed & 1) == 0 ? BorderSide.South : BorderSide.North;
            else if (settings.RiverDirection == RiverFlowDirection.Horizontal)
                exitSide = (settings.Seed & 1) == 0 ? BorderSide.East : BorderSide.West;
            else
                exitSide = (BorderSide)((Math.Abs(settings.Seed) >> 2) & 3);

            GridPt exit = PickLowestBorderSaddle(exitSide, macroStep, settings.Seed, 127, w, d);

            List<GridPt> path = FindLowestValleyPath(headSource, exit, origStepFloat, cellCost, w, d, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, out float _);

            // Keeps cells up to and including the second sea-level (Natural) water cell crossed
            // and drops the rest. If the route meets fewer than two such cells, the whole path is
            // kept.
            List<GridPt> trimmed = new List<GridPt>(path.Count);
            int waterCrossCount = 0;
            for (int i = 0; i < path.Count; i++)
            {
                GridPt p = path[i];
                trimmed.Add(p);
                if (hydro.IsWater[p.X, p.Z] && hydro.WaterKind[p.X, p.Z] == WaterBodyKind.Natural)
                {
                    waterCrossCount++;
                    if (waterCrossCount >= 2) break;
                }
            }
            return trimmed;
        }

        /// <summary>
        /// Adds up to three streams that start on mid-height ground beside the main river and join
        /// it. Each start is chosen on a coarse lattice by its distance band from the river, its
        /// spacing from earlier starts and its bank. The start is routed to a junction, cut where
        /// it first touches water, graded to that water level and stamped one cell wide.
        /// </summary>
        private static void GenerateTributaryStreams(
            TerrainGenSettings settings, HydrologyResult hydro, List<GridPt> mainRiverPath,
            int[,] riverStepLookup, float[,] origStepFloat, float[,] macroStep,
            float[] cellCost, float minMapStep, float span, int minFloorStep,
            float[] gScore, int[] cameFrom, int[] visitStamp, int[] closedStamp,
            MinHeap heap, ref int stamp, int w, int d)
        {
            int minSide = Math.Min(w, d);
            // Count depends on the short side: under 44 gives 1, under 92 gives 2, otherwise 3.
            int tribCount = minSide < 44 ? 1 : minSide < 92 ? 2 : 3;
            // Main rivers shorter than 8 cells get no tributaries.
            if (mainRiverPath.Count < 8) return;

            // Breadth-first distance in four-neighbour steps from every main-river cell at once.
            // Each cell is enqueued once, when first reached, so the values are exact grid-step
            // distances, and every in-bounds cell gets one.
            int[,] distToMain = new int[w, d];
            Queue<GridPt> qq = new Queue<GridPt>(mainRiverPath.Count * 2);
            for (int gz = 0; gz < d; gz++)
            {
                for (int gx = 0; gx < w; gx++) distToMain[gx, gz] = -1;
            }
            for (int i = 0; i < mainRiverPath.Count; i++)
            {
                GridPt mp = mainRiverPath[i];
                if (distToMain[mp.X, mp.Z] == -1)
                {
                    distToMain[mp.X, mp.Z] = 0;
                    qq.Enqueue(mp);
                }
            }
            while (qq.Count > 0)
            {
                GridPt cur = qq.Dequeue();
                int nd = distToMain[cur.X, cur.Z] + 1;
                for (int i = 0; i < 4; i++)
                {
                    int nx = cur.X + OrthoDx[i];
                    int nz = cur.Z + OrthoDz[i];
                    if ((uint)nx < (uint)w && (uint)nz < (uint)d && distToMain[nx, nz] == -1)
                    {
                        distToMain[nx, nz] = nd;
                        qq.Enqueue(new GridPt(nx, nz));
                    }
                }
            }

            GridPt start = mainRiverPath[0];
            GridPt end = mainRiverPath[mainRiverPath.Count - 1];
            // Direction of the main river from source to mouth; a cross product with it tells
            // which bank a candidate lies on.
            float ex = end.X - start.X;
            float ez = end.Z - start.Z;

            // For a short side of 96, heads must lie 19 to 50 steps from the river, the lattice
            // starts 8 cells in from the edges, and every 3rd cell is sampled.
            int minRimDistFromMain = Math.Max(5, (int)Math.Round(minSide * 0.2f));
            int maxRimDistFromMain = Math.Max(minRimDistFromMain + 4, (int)Math.Round(minSide * 0.52f));
            int stampGridStride = Math.Max(2, minSide / 12);
            int localGap = Math.Max(1, minSide / 32);

            List<GridPt> selectedRims = new List<GridPt>(tribCount);

            for (int tIdx = 0; tIdx < tribCount; tIdx++)
            {
                // Alternates the preferred bank between tributaries; seed bit value 2 flips the
                // whole pattern.
                int offsetDir = (tIdx % 2 == 0) ? 1 : -1;
                if ((settings.Seed & 2) != 0) offsetDir = -offsetDir;

                float bestTribHeadScore = float.MaxValue;
                bool foundHead = false;
                GridPt rim = default;

                for (int iz = stampGridStride; iz < d - stampGridStride; iz += localGap)
                {
                    for (int ix = stampGridStride; ix < w - stampGridStride; ix += localGap)
                    {
                        if (hydro.IsWater[ix, iz] || hydro.ForcedDry[ix, iz]) continue;
                        int dm = distToMain[ix, iz];
                        if (dm < minRimDistFromMain || dm > maxRimDistFromMain) continue;

                        bool tooCloseToExisting = false;
                        for (int rr = 0; rr < selectedRims.Count; rr++)
                        {
                            int ddx = ix - selectedRims[rr].X;
                            int ddz = iz - selectedRims[rr].Z;
                            // Rejects candidates closer to an earlier head than 0.28 of the short
                            // side, about 26.9 cells for 96.
                            if (ddx * ddx + ddz * ddz < (minSide * 0.28f) * (minSide * 0.28f))
                            {
                                tooCloseToExisting = true;
                                break;
                            }
                        }
                        if (tooCloseToExisting) continue;

                        // The sign of the 2D cross product gives the bank: positive or zero counts
                        // as side 1, negative as side -1.
                        float crossProduct = ex * (iz - start.Z) - ez * (ix - start.X);
                        int currentSide = crossProduct >= 0f ? 1 : -1;

                        // Only the first two tributaries pay a 4.5 penalty for lying on the
                        // non-preferred bank, so the third may fall on either side.
                        float sideBonus = (tIdx < 2 && currentSide != offsetDir) ? 4.5f : 0f;

                        float macroNow = PerlinNoise2D.Clamp01((macroStep[ix, iz] - minMapStep) / span);
                        float jitter = PerlinNoise2D.Hash01(settings.Seed, ix, iz, 211 + tIdx * 37) * 1.4f;

                        // Lower is better. The score prefers normalized height near 0.44, adds 25
                        // per unit above 0.72 to avoid peaks, and adds the bank penalty and seeded
                        // jitter. Height 0.8, for example, scores 0.36 * 6 + 0.08 * 25 = 4.16
                        // before penalty and jitter.
                        float score = Math.Abs(macroNow - 0.44f) * 6.0f +
                                      (macroNow > 0.72f ? (macroNow - 0.72f) * 25f : 0f) +
                                      sideBonus + jitter;

                        if (score < bestTribHeadScore)
                        {
                            bestTribHeadScore = score;
                            rim = new GridPt(ix, iz);
                            foundHead = true;
                        }
                    }
                }

                // When no head is found, this tributary is skipped without adding a rim. The next
                // iteration searches the same lattice with a different bank preference and jitter
                // salt.
                if (!foundHead) continue;
                selectedRims.Add(rim);

                // Junctions are sought between 25 and 85 percent of the main path, sampled at
                // about 16 evenly spaced indices. The middle of that range is the default.
                int targetStart = Math.Clamp((int)(mainRiverPath.Count * 0.25f), 0, mainRiverPath.Count - 1);
                int targetEnd = Math.Clamp((int)(mainRiverPath.Count * 0.85f), targetStart, mainRiverPath.Count - 1);

                GridPt target = mainRiverPath[(targetStart + targetEnd) / 2];
                float bestEstScore = float.MaxValue;

                for (int k = targetStart; k <= targetEnd; k += Math.Max(1, (targetEnd - targetStart) / 16))
                {
                    GridPt mCheck = mainRiverPath[k];
                    float rdx = mCheck.X - rim.X;
                    float rdz = mCheck.Z - rim.Z;
                    float dEst = (float)Math.Sqrt(rdx * rdx + rdz * rdz);
                    // Slack shrinks linearly toward the mouth. With a 96-cell short side, a
                    // junction a quarter of the way down costs about 12.96 extra distance units,
                    // while one at the mouth would cost none, which pulls junctions downstream.
                    float elevSlack = (1f - (float)k / Math.Max(1, mainRiverPath.Count - 1)) * (minSide * 0.18f);
                    float joinScore = dEst + elevSlack;

                    if (joinScore < bestEstScore)
                    {
                        bestEstScore = joinScore;
                        target = mCheck;
                    }
                }

                // Routes from the head to the junction; segments shorter than 3 cells are
                // discarded.
                List<GridPt> segment = FindLowestValleyPath(rim, target, origStepFloat, cellCost, w, d, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, out float _);
                if (segment == null || segment.Count < 3) continue;

                // Walks the route downstream and stops at the first cell that is already main
                // river or any water, keeping that cell. Its step becomes the level the stream
                // must end at. If no water is touched, the floor step is used.
                List<GridPt> monotonicSegment = new List<GridPt>(segment.Count);
                int anchorStep = minFloorStep;
                for (int sIdx = 0; sIdx < segment.Count; sIdx++)
                {
                    GridPt sp = segment[sIdx];
                    monotonicSegment.Add(sp);
                    if (riverStepLookup[sp.X, sp.Z] >= 0)
                    {
                        anchorStep = riverStepLookup[sp.X, sp.Z];
                        break;
                    }
                    if (hydro.IsWater[sp.X, sp.Z])
                    {
                        anchorStep = Math.Max(0, (int)Math.Round(hydro.StepFloat[sp.X, sp.Z]));
                        break;
                    }
                }

                // Tributary grade: a drop of at most 3 steps above the junction level, beds cut
                // 0.95 below the terrain, and the mouth pinned to the junction level.
                int[] tribSteps = ComputeMonotonicChannelSteps(monotonicSegment, origStepFloat, macroStep, anchorStep, 3, 0.95f, anchorStep);
                // Stamped one cell wide as Stream without updating the river lookup. StampDiskCell
                // never overwrites river cells with stream, so the junction keeps the river's
                // water.
                StampChannelWithCrossWidth(hydro, monotonicSegment, tribSteps, 1, WaterBodyKind.Stream, null, settings.Seed ^ (1311 + tIdx * 97), w, d);
            }
        }

        /// <summary>
        /// Places up to three round, noise-warped lakes in the lowest open ground and levels each
        /// one. It then orders them so water steps never rise along the chain, links consecutive
        /// lakes with graded connectors, and drains the last lake to a border saddle.
        /// </summary>
        private static void GenerateLakeland(
            TerrainGenSettings settings, HydrologyResult hydro, float[,] origStepFloat, float[,] macroStep,
            float[] cellCost, int minFloorStep, bool bordersFlooded,
            float[] gScore, int[] cameFrom, int[] visitStamp, int[] closedStamp,
            MinHeap heap, ref int stamp, int w, int d)
        {
            int minSide = Math.Min(w, d);
            // Lake count by short side: under 36 gives 1, under 76 gives 2, otherwise 3.
            int lakeCount = minSide < 36 ? 1 : minSide < 76 ? 2 : 3;
            // The base radius is 13.5 percent of the short side, clamped to 3..11.5 cells. A
            // 64-cell side gives 8.64, and a margin of ceil(11.64) = 12 cells from each border.
            float baseR = PerlinNoise2D.Clamp(minSide * 0.135f, 3f, 11.5f);
            int borderMargin = Math.Clamp((int)Math.Ceiling(baseR + 3f), 2, Math.Max(2, w / 3));
            int borderMarginZ = Math.Clamp((int)Math.Ceiling(baseR + 3f), 2, Math.Max(2, d / 3));
            // Minimum distance between lake centres: 23.04 cells for a 64-cell side.
            float minSpacing = minSide * 0.36f;

            PerlinNoise2D rimNoise = new PerlinNoise2D(settings.Seed ^ 0x6C1E49B3);
            List<LakeBasin> lakes = new List<LakeBasin>(lakeCount);

            for (int L = 0; L < lakeCount; L++)
            {
                float bestLakeScore = float.MaxValue;
                int pX = -1;
                int pZ = -1;

                for (int gz = borderMarginZ; gz < d - borderMarginZ; gz++)
                {
                    for (int gx = borderMargin; gx < w - borderMargin; gx++)
                    {
                        if (hydro.IsWater[gx, gz] || hydro.ForcedDry[gx, gz]) continue;
                        bool tooClose = false;
                        for (int k = 0; k < lakes.Count; k++)
                        {
                            float ddx = gx - lakes[k].CenterX;
                            float ddz = gz - lakes[k].CenterZ;
                            if (ddx * ddx + ddz * ddz < minSpacing * minSpacing) { tooClose = true; break; }
                        }
                        if (tooClose) continue;

                        // A candidate centre scores its smoothed height plus 0.45 times a seeded
                        // hash. The lowest score wins, so lakes sit in basins.
                        float depComp = macroStep[gx, gz] + PerlinNoise2D.Hash01(settings.Seed, gx, gz, 313 + L * 41) * 0.45f;
                        if (depComp < bestLakeScore) { bestLakeScore = depComp; pX = gx; pZ = gz; }
                    }
                }

                // When no centre is eligible, later lakes cannot be placed either, so the loop
                // stops.
                if (pX < 0) break;

                // The first lake is the largest at 1.08 of the base radius, the second 0.86 and
                // the third 0.74, never below 2.6 cells.
                float radScale = L == 1 ? 0.86f : L == 0 ? 1.08f : 0.74f;
                float rad = Math.Max(2.6f, baseR * radScale);
                // The search box reaches 1.65 radii so shores that bulge outward still fit, and it
                // stays one cell inside the map.
                int extentX = (int)Math.Ceiling(rad * 1.65f);
                int extentZ = (int)Math.Ceiling(rad * 1.65f);
                int bboxMinX = Math.Max(1, pX - extentX);
                int bboxMaxX = Math.Min(w - 2, pX + extentX);
                int bboxMinZ = Math.Max(1, pZ - extentZ);
                int bboxMaxZ = Math.Min(d - 2, pZ + extentZ);

                // Cells more than a quarter of the elevation range (at least 2 steps) above the
                // centre's smoothed height are excluded, so lakes do not climb the surrounding
                // ridges.
                float localRidgeCeiling = macroStep[pX, pZ] + Math.Max(2f, settings.MaxElevationSteps * 0.25f);
                bool[,] rawMask = new bool[w, d];
                List<float> collectedRawSteps = new List<float>(128);

                for (int ez = bboxMinZ; ez <= bboxMaxZ; ez++)
                {
                    for (int ex = bboxMinX; ex <= bboxMaxX; ex++)
                    {
                        if (hydro.ForcedDry[ex, ez]) continue;

                        float rawDist = (float)Math.Sqrt((ex - pX) * (ex - pX) + (ez - pZ) * (ez - pZ));
                        // The warp offset is the noise value minus 0.5, times 0.72, and it scales
                        // the radius. The L offsets give each lake a different part of the noise
                        // field.
                        float warp = (rimNoise.SampleWarpedFbm01(ex + L * 53f, ez + L * 29f, Math.Max(5f, rad * 1.35f), 2, 0.5f, 2.0f, 0.45f) - 0.5f) * 0.72f;
                        float active = rad * (1f + warp);

                        if (rawDist <= active && macroStep[ex, ez] <= localRidgeCeiling)
                        {
                            rawMask[ex, ez] = true;
                            collectedRawSteps.Add(origStepFloat[ex, ez]);
                        }
                    }
                }

                // Fewer than four candidate cells is too small for a lake, so this lake index is
                // skipped.
                if (collectedRawSteps.Count < 4) continue;

                // Keeps only the part connected to the centre and fills one-cell notches; the raw
                // mask is not used after this.
                bool[,] cleanMask = ExtractConnectedLakeAndFillPinhole(rawMask, pX, pZ, bboxMinX, bboxMaxX, bboxMinZ, bboxMaxZ, hydro.ForcedDry, w, d);
                collectedRawSteps.Sort();
                // The water level is the 18th percentile of the raw terrain steps minus 0.85,
                // rounded and not below the floor. With 20 samples the sorted entry at index 3 is
                // used, so a value of 5.6 gives round(4.75) = 5.
                float drySample = collectedRawSteps[Math.Clamp((int)(collectedRawSteps.Count * 0.18f), 0, collectedRawSteps.Count - 1)];
                int localFlatStep = Math.Max(minFloorStep, (int)Math.Round(drySample - 0.85f));

                LakeBasin basin = new LakeBasin { CenterX = pX, CenterZ = pZ, LakeStep = localFlatStep };
                for (int ez = bboxMinZ; ez <= bboxMaxZ; ez++)
                {
                    for (int ex = bboxMinX; ex <= bboxMaxX; ex++)
                    {
                        if (cleanMask[ex, ez])
                        {
                            basin.Cells.Add(new GridPt(ex, ez));
                            hydro.IsWater[ex, ez] = true;
                            hydro.WaterKind[ex, ez] = WaterBodyKind.Lake;
                            hydro.StepFloat[ex, ez] = localFlatStep;
                            if (localFlatStep > hydro.MaxWaterStep) hydro.MaxWaterStep = localFlatStep;
                        }
                    }
                }

                // Rim cells are lake cells with at least one in-bounds four-neighbour outside the
                // mask; connectors start and end on them.
                for (int k = 0; k < basin.Cells.Count; k++)
                {
                    GridPt p = basin.Cells[k];
                    for (int dirIdx = 0; dirIdx < 4; dirIdx++)
                    {
                        int nx = p.X + OrthoDx[dirIdx];
                        int nz = p.Z + OrthoDz[dirIdx];
                        if ((uint)nx < (uint)w && (uint)nz < (uint)d && !cleanMask[nx, nz])
                        {
                            basin.RimCells.Add(p);
                            break;
                        }
                    }
                }

                // When the centre was not in the raw mask, the lake has no cells and is dropped.
                if (basin.Cells.Count > 0) lakes.Add(basin);
            }

            if (lakes.Count == 0) return;

            // Integer average of the lake centres, used to favour border exits near the group of
            // lakes.
            int avgCenterX = 0;
            int avgCenterZ = 0;
            for (int i = 0; i < lakes.Count; i++)
            {
                avgCenterX += lakes[i].CenterX;
                avgCenterZ += lakes[i].CenterZ;
            }
            avgCenterX /= lakes.Count;
            avgCenterZ /= lakes.Count;

            GridPt borderExit = default;
            PickLowestOverallBorderSaddle(settings, macroStep, avgCenterX, avgCenterZ, w, d, out borderExit);

            // Orders lakes from upstream to downstream. Higher water steps come first when two
            // steps differ by at least 2. Otherwise the lake farther from the exit comes first, so
            // the chain ends nearest the exit, and the step comparison breaks any remaining tie.
            lakes.Sort(delegate (LakeBasin a, LakeBasin b)
            {
                int byAltitude = b.LakeStep.CompareTo(a.LakeStep);
                if (Math.Abs(a.LakeStep - b.LakeStep) >= 2 && byAltitude != 0) return byAltitude;

                float da = Heuristic(a.CenterX, a.CenterZ, borderExit.X, borderExit.Z);
                float db = Heuristic(b.CenterX, b.CenterZ, borderExit.X, borderExit.Z);
                int res = db.CompareTo(da);
                return res != 0 ? res : byAltitude;
            });

            // Forces water steps never to rise along the chain. A lake higher than its predecessor
            // is lowered and its cells rewritten, so levels 5, 3, 4 become 5, 3, 3.
            for (int L = 1; L < lakes.Count; L++)
            {
                if (lakes[L].LakeStep > lakes[L - 1].LakeStep)
                {
                    lakes[L].LakeStep = lakes[L - 1].LakeStep;
                    for (int k = 0; k < lakes[L].Cells.Count; k++)
                    {
                        GridPt p = lakes[L].Cells[k];
                        hydro.StepFloat[p.X, p.Z] = lakes[L].LakeStep;
                    }
                }
            }

            // Each connector starts at the closest pair of rim cells and is graded linearly from
            // the upper lake's step to the lower one's.
            for (int L = 0; L + 1 < lakes.Count; L++)
            {
                LakeBasin upper = lakes[L];
                LakeBasin lower = lakes[L + 1];

                PickClosestRimPair(upper, lower, out GridPt rimA, out GridPt rimB);
                List<GridPt> streamPath = FindLowestValleyPath(rimA, rimB, origStepFloat, cellCost, w, d, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, out float _);

                // Connectors are one cell narrower than the main river setting, at least 1 cell.
                // Widths of 2 or more are marked River, and width 1 is marked Stream.
                int drainWidth = Math.Max(1, settings.RiverWidthCells - 1);
                WaterBodyKind drainKind = drainWidth >= 2 ? WaterBodyKind.River : WaterBodyKind.Stream;
                int[] drainSteps = ComputeLakeToTargetSteps(streamPath, upper.LakeStep, lower.LakeStep);

                // Connector stamps keep existing lake cells, so only the land between the lakes
                // changes.
                StampLakeConnector(hydro, streamPath, drainSteps, drainWidth, drainKind, settings.Seed ^ (1905 + L * 53), w, d);
            }

            LakeBasin finalLake = lakes[lakes.Count - 1];
            List<GridPt> exitStream = FindLowestValleyPath(PickRimClosestTo(finalLake, borderExit), borderExit, origStepFloat, cellCost, w, d, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, out float _);
            // Exit mouth level: the floor step when the borders are flooded. Otherwise it is 1.2
            // below the exit's smoothed height, rounded, but never above the last lake and never
            // below the floor.
            int borderStep = bordersFlooded
                ? minFloorStep
                : Math.Max(minFloorStep, Math.Min(finalLake.LakeStep, (int)Math.Round(macroStep[borderExit.X, borderExit.Z] - 1.2f)));

            int[] exitSteps = ComputeLakeToTargetSteps(exitStream, finalLake.LakeStep, borderStep);
            StampLakeConnector(hydro, exitStream, exitSteps, settings.RiverWidthCells, WaterBodyKind.River, settings.Seed ^ 2483, w, d);
        }

        /// <summary>
        /// Chooses the border whose inner row or column is lowest on average. Only the two sides
        /// allowed by a fixed direction are tried, or all four otherwise. Each side also gets 0.85
        /// times a seeded hash, so nearly equal sides are decided by the seed.
        /// </summary>
        private static BorderSide PickBestWaterEdgeSide(TerrainGenSettings settings, float[,] macroStep, int w, int d)
        {
            BorderSide[] sides;
            if (settings.RiverDirection == RiverFlowDirection.TopToBottom)
                sides = new[] { BorderSide.South, BorderSide.North };
            else if (settings.RiverDirection == RiverFlowDirection.Horizontal)
                sides = new[] { BorderSide.East, BorderSide.West };
            else
                sides = new[] { BorderSide.South, BorderSide.East, BorderSide.North, BorderSide.West };

            BorderSide best = sides[0];
            float bestAltitude = float.MaxValue;

            for (int s = 0; s < sides.Length; s++)
            {
                BorderSide side = sides[s];
                int edgeLen = (side == BorderSide.South || side == BorderSide.North) ? w : d;
                float sum = 0f;
                int count = 0;
                for (int i = 0; i < edgeLen; i++)
                {
                    // Samples the row or column one cell inside the border along the whole side.
                    int gx = side == BorderSide.South || side == BorderSide.North ? i : side == BorderSide.East ? Math.Max(0, w - 2) : 1;
                    int gz = side == BorderSide.East || side == BorderSide.West ? i : side == BorderSide.North ? Math.Max(0, d - 2) : 1;
                    sum += macroStep[gx, gz];
                    count++;
                }
                float avg = count > 0 ? sum / count : 0f;
                float tieBias = PerlinNoise2D.Hash01(settings.Seed, (int)side * 19 + 3, w, 613) * 0.85f;

                float score = avg + tieBias;
                if (score < bestAltitude)
                {
                    bestAltitude = score;
                    best = side;
                }
            }
            return best;
        }

        /// <summary>
        /// Maps a cell into the frame of the chosen edge. inland01 is 0 on that edge and 1 on the
        /// opposite edge, along01 runs along the edge, and both lie in 0..1. On an 11 by 11 grid
        /// with edge South, cell (5, 3) gives inland01 0.3 and along01 0.5. A dimension of one cell
        /// maps to 0.5.
        /// </summary>
        private static void ComputeEdgeCoordinates(BorderSide edgeSide, int gx, int gz, int w, int d, out float inland01, out float along01)
        {
            float xNorm = w > 1 ? (float)gx / (w - 1) : 0.5f;
            float zNorm = d > 1 ? (float)gz / (d - 1) : 0.5f;
            switch (edgeSide)
            {
                case BorderSide.South: inland01 = zNorm; along01 = xNorm; break;
                case BorderSide.North: inland01 = 1f - zNorm; along01 = xNorm; break;
                case BorderSide.West: inland01 = xNorm; along01 = zNorm; break;
                default: inland01 = 1f - xNorm; along01 = zNorm; break;
            }
        }

        /// <summary>
        /// Creates one large lake against the lowest border. It picks a level from the near-shore
        /// terrain, flattens a band of land toward that level, marks the warped area nearest the
        /// edge as water, then routes an inflow river from the opposite border.
        /// </summary>
        private static void GenerateGreatBorderLake(
            TerrainGenSettings settings, HydrologyResult hydro, float[,] origStepFloat, float[,] macroStep,
            float[] cellCost, int minFloorStep, float[] gScore, int[] cameFrom, int[] visitStamp, int[] closedStamp,
            MinHeap heap, ref int stamp, int w, int d)
        {
            BorderSide waterSide = PickBestWaterEdgeSide(settings, macroStep, w, d);

            PerlinNoise2D bigWarpNoise = new PerlinNoise2D(settings.Seed ^ 0x52A91E47);
            PerlinNoise2D rimNoise = new PerlinNoise2D(settings.Seed ^ 0x1D8C472B);

            int inlandLen = (waterSide == BorderSide.South || waterSide == BorderSide.North) ? d : w;
            int along = (waterSide == BorderSide.South || waterSide == BorderSide.North) ? w : d;

            float noiseFreq = 24f;
            // With 80 cells inland, the rim extends 20.8 cells and the beach fade band 17.6 cells;
            // both are clamped for very small or very large maps.
            float baseRimExtent = PerlinNoise2D.Clamp(inlandLen * 0.26f, 6f, 40f);
            float beachFadeBand = PerlinNoise2D.Clamp(inlandLen * 0.22f, 8f, 34f);

            // The lake centre along the edge sits at along01 = 0.38 plus 0.24 times a seeded hash.
            float alongCenter = 0.38f + PerlinNoise2D.Hash01(settings.Seed, 17, 29, 701) * 0.24f;

            // Collects raw terrain steps from the near-shore zone, within 90 percent of the rim
            // extent and within 0.42 of the centre along the edge, to pick the lake level.
            List<float> edgeMicro = new List<float>(along * 3);
            for (int gz = 0; gz < d; gz++)
            {
                for (int gx = 0; gx < w; gx++)
                {
                    ComputeEdgeCoordinates(waterSide, gx, gz, w, d, out float inland01, out float a01);
                    float inlandCell = inland01 * Math.Max(1, inlandLen - 1);
                    if (inlandCell <= baseRimExtent * 0.9f && Math.Abs(a01 - alongCenter) <= 0.42f)
                    {
                        edgeMicro.Add(origStepFloat[gx, gz]);
                    }
                }
            }
            edgeMicro.Sort();
            float drySample = edgeMicro.Count > 0 ? edgeMicro[Math.Clamp((int)(edgeMicro.Count * 0.16f), 0, edgeMicro.Count - 1)] : minFloorStep;
            // The level is 65 percent of the 16th-percentile sample. It is capped at a quarter of
            // the elevation range (at least floor plus 1) and kept at or above the floor. With
            // floor 0, 24 steps and a sample of 8: round(5.2) = 5, the cap is 6, so the level is
            // 5.
            int lakeStep = Math.Max(minFloorStep, Math.Min(Math.Max(minFloorStep + 1, settings.MaxElevationSteps / 4), (int)Math.Round(drySample * 0.65f)));

            bool[,] rawGreatMask = new bool[w, d];
            int seedX = w / 2;
            int seedZ = d / 2;
            float seedScore = float.MaxValue;

            for (int gz = 0; gz < d; gz++)
            {
                for (int gx = 0; gx < w; gx++)
                {
                    if (hydro.ForcedDry[gx, gz]) continue;

                    ComputeEdgeCoordinates(waterSide, gx, gz, w, d, out float inland01, out float along01);
                    float inlandCell = inland01 * Math.Max(1, inlandLen - 1);
                    // The along-edge profile shrinks the lake away from its centre. It is 1 at the
                    // centre, 0.55 at 0.58 away, and never below 0.45.
                    float alongDist = Math.Abs(along01 - alongCenter) / 0.58f;
                    float alongProfile = Math.Max(0.45f, 1f - alongDist * alongDist * 0.45f);

                    float bigWarp = (bigWarpNoise.SampleWarpedFbm01(gx, gz, noiseFreq, 3, 0.5f, 2.0f, 0.45f) - 0.5f) * (baseRimExtent * 0.52f);
                    float rimWarp = (rimNoise.SampleFbm01(gx + 31f, gz + 17f, 10f, 2, 0.5f, 2f) - 0.5f) * (baseRimExtent * 0.22f);
                    // How far the rim reaches inland: the base extent plus large and small noise
                    // warps, times the profile, at least 3.5 cells.
                    float activeRimEnd = Math.Max(3.5f, (baseRimExtent + bigWarp + rimWarp) * alongProfile);
                    float closureLimit = activeRimEnd + beachFadeBand;

                    // Land inside the rim plus the beach band is pulled toward the lake level. The
                    // fade stays at 0 until 85 percent of the rim, then rises over the remaining
                    // distance (at least 4 cells) through smoothstep. Heights are only ever
                    // lowered.
                    if (inlandCell < closureLimit)
                    {
                        float fade = PerlinNoise2D.Clamp01((inlandCell - activeRimEnd * 0.85f) / Math.Max(4f, closureLimit - activeRimEnd * 0.85f));
                        float smoothFade = fade * fade * (3.0f - 2.0f * fade);
                        float flatenedTarget = lakeStep + (hydro.StepFloat[gx, gz] - lakeStep) * smoothFade;

                        hydro.StepFloat[gx, gz] = Math.Min(hydro.StepFloat[gx, gz], flatenedTarget);
                        // The flattened heights go into the raw and smoothed fields as well.
                        // Inflow routing, later stages and the painted-water overlay therefore see
                        // the lowered shore.
                        origStepFloat[gx, gz] = hydro.StepFloat[gx, gz];
                        macroStep[gx, gz] = Math.Min(macroStep[gx, gz], lakeStep + (macroStep[gx, gz] - lakeStep) * smoothFade);
                    }

                    // Higher surrounding ground, normalized against 65 percent of the range (at
                    // least 2 steps), pulls the waterline back by up to 20 percent of the rim
                    // extent.
                    float dryNorm = settings.MaxElevationSteps > 0 ? PerlinNoise2D.Clamp01((macroStep[gx, gz] - lakeStep) / Math.Max(2f, settings.MaxElevationSteps * 0.65f)) : 0f;
                    float activeRim = Math.Max(2.5f, activeRimEnd - dryNorm * (baseRimExtent * 0.20f));

                    if (inlandCell <= activeRim)
                    {
                        rawGreatMask[gx, gz] = true;
                        // The seed for the connectivity fill is the mask cell that best combines
                        // nearness to the edge and to the centre line, with along-edge offset
                        // weighted by 6.
                        float score = inlandCell + Math.Abs(along01 - alongCenter) * 6f;
                        if (score < seedScore) { seedScore = score; seedX = gx; seedZ = gz; }
                    }
                }
            }

            // Only water connected to the seed survives, so isolated warped patches do not become
            // separate ponds.
            bool[,] cleanGreatMask = ExtractConnectedLakeAndFillPinhole(rawGreatMask, seedX, seedZ, 0, w - 1, 0, d - 1, hydro.ForcedDry, w, d);
            LakeBasin lake = new LakeBasin { CenterX = seedX, CenterZ = seedZ, LakeStep = lakeStep };

            for (int gz = 0; gz < d; gz++)
            {
                for (int gx = 0; gx < w; gx++)
                {
                    if (cleanGreatMask[gx, gz])
                    {
                        lake.Cells.Add(new GridPt(gx, gz));
                        hydro.IsWater[gx, gz] = true;
                        hydro.WaterKind[gx, gz] = WaterBodyKind.Lake;
                        hydro.StepFloat[gx, gz] = lakeStep;
                        if (lakeStep > hydro.MaxWaterStep) hydro.MaxWaterStep = lakeStep;
                    }
                }
            }

            for (int k = 0; k < lake.Cells.Count; k++)
            {
                GridPt p = lake.Cells[k];
                for (int i = 0; i < 4; i++)
                {
                    int nx = p.X + OrthoDx[i];
                    int nz = p.Z + OrthoDz[i];
                    if ((uint)nx < (uint)w && (uint)nz < (uint)d && !cleanGreatMask[nx, nz])
                    {
                        lake.RimCells.Add(p);
                        break;
                    }
                }
            }

            // The inflow river runs from the opposite border into the lake and is graded to end at
            // the lake level.
            RouteInflowRiversToCoastalBody(settings, hydro, lake, waterSide, lakeStep, origStepFloat, macroStep, cellCost, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, w, d);
        }

        /// <summary>
        /// Works like the great lake, but for the sea. It draws a noisy shoreline parallel to the
        /// lowest border, grades land down to the sea step across a transition band, marks every
        /// shore-side cell Sea, then routes an inflow river from the opposite border.
        /// </summary>
        private static void GenerateSeaCoastline(
            TerrainGenSettings settings, HydrologyResult hydro, float[,] origStepFloat, float[,] macroStep,
            float[] cellCost, int minFloorStep, float[] gScore, int[] cameFrom, int[] visitStamp, int[] closedStamp,
            MinHeap heap, ref int stamp, int w, int d)
        {
            BorderSide waterSide = PickBestWaterEdgeSide(settings, macroStep, w, d);

            PerlinNoise2D bayNoise = new PerlinNoise2D(settings.Seed ^ 0x7B3E19A5);
            PerlinNoise2D microNoise = new PerlinNoise2D(settings.Seed ^ 0x2F64D813);

            int inlandLen = (waterSide == BorderSide.South || waterSide == BorderSide.North) ? d : w;
            int along = (waterSide == BorderSide.South || waterSide == BorderSide.North) ? w : d;
            // Both the shore depth and the transition band are 28 percent of the inland length,
            // clamped to 6..44 and 10..42 cells. 80 cells inland gives 22.4 for both.
            float baseShoreDepth = PerlinNoise2D.Clamp(inlandLen * 0.28f, 6f, 44f);
            float transitionBand = PerlinNoise2D.Clamp(inlandLen * 0.28f, 10f, 42f);
            // The sea-level setting wins when enabled. Otherwise the level is a sixth of the
            // elevation range capped at 2, not below the floor, which is 0 in that case: 24 steps
            // gives 2 and 6 steps gives 1.
            int seaStep = settings.EnableWaterLevel ? settings.WaterLevelStep : Math.Max(minFloorStep, Math.Min(2, settings.MaxElevationSteps / 6));

            bool[,] rawSeaMask = new bool[w, d];
            int bestSeedX = 0;
            int bestSeedZ = 0;
            bool foundSeed = false;

            for (int gz = 0; gz < d; gz++)
            {
                for (int gx = 0; gx < w; gx++)
                {
                    if (hydro.ForcedDry[gx, gz]) continue;

                    ComputeEdgeCoordinates(waterSide, gx, gz, w, d, out float inland01, out float along01);
                    float inlandCell = inland01 * Math.Max(1, inlandLen - 1);
                    float alongCell = along01 * Math.Max(1, along - 1);

                    float bayOffset = (bayNoise.SampleWarpedFbm01(gx, gz, 30f, 3, 0.5f, 2.0f, 0.5f) - 0.5f) * (baseShoreDepth * 0.55f);
                    float microOffset = (microNoise.SampleFbm01(gx + 47f, gz + 83f, 11f, 2, 0.5f, 2f) - 0.5f) * (baseShoreDepth * 0.20f);
                    // A slow sine along the coast, with a 44-cell period and a phase taken from
                    // the seed's lowest three bits, shifts the shoreline by up to 14 percent of
                    // the shore depth.
                    float largeArc = (float)Math.Sin(((alongCell / 44.0) * Math.PI * 2.0) + ((settings.Seed & 7) * 0.7)) * (baseShoreDepth * 0.14f);

                    // Distance of the shoreline from the edge after all offsets. It is bounded
                    // below by 4 cells or 52 percent of the base depth, and above by 48 percent of
                    // the inland length or 1.48 times the base depth.
                    float localLandDistance = PerlinNoise2D.Clamp(baseShoreDepth + bayOffset + microOffset + largeArc, Math.Max(4f, baseShoreDepth * 0.52f), Math.Min(inlandLen * 0.48f, baseShoreDepth * 1.48f));

                    float localMicroAltitude = settings.MaxElevationSteps > 0 ? PerlinNoise2D.Clamp01(macroStep[gx, gz] / Math.Max(1f, settings.MaxElevationSteps)) : 0f;
                    // High ground, with normalized smoothed height above 0.68, pushes the
                    // shoreline toward the edge, so cliffs meet the sea closer in.
                    float pierCompression = localMicroAltitude > 0.68f ? (localMicroAltitude - 0.68f) * (baseShoreDepth * 0.45f) : 0f;
                    float activePierDepth = Math.Max(3.5f, localLandDistance - pierCompression);
                    float totalTransitionClosure = activePierDepth + transitionBand;

                    if (inlandCell < totalTransitionClosure)
                    {
                        float fade = PerlinNoise2D.Clamp01((inlandCell - activePierDepth) / Math.Max(5f, totalTransitionClosure - activePierDepth));
                        // The fade curve, fade squared times (0.55 + 0.45 fade), keeps land low
                        // longer than smoothstep does: fade 0.5 gives 0.194. On high ground past
                        // fade 0.12 it is multiplied by 1.35 and capped at 1, so the slope rises
                        // sooner.
                        float smoothFade = fade * fade * (0.55f + 0.45f * fade);

                        if (localMicroAltitude > 0.75f && fade > 0.12f)
                        {
                            smoothFade = Math.Min(1f, smoothFade * 1.35f);
                        }

                        float flattenedTarget = seaStep + (hydro.StepFloat[gx, gz] - seaStep) * smoothFade;
                        hydro.StepFloat[gx, gz] = Math.Min(hydro.StepFloat[gx, gz], flattenedTarget);
                        // As with the great lake, the flattened values are copied into the raw and
                        // smoothed fields.
                        origStepFloat[gx, gz] = hydro.StepFloat[gx, gz];
                        macroStep[gx, gz] = Math.Min(macroStep[gx, gz], seaStep + (macroStep[gx, gz] - seaStep) * smoothFade);
                    }

                    if (inlandCell <= activePierDepth)
                    {
                        rawSeaMask[gx, gz] = true;
                        // The connectivity seed is the first mask cell in scan order within 1.5
                        // cells of the edge.
                        if (!foundSeed && inlandCell <= 1.5f)
                        {
                            bestSeedX = gx;
                            bestSeedZ = gz;
                            foundSeed = true;
                        }
                    }
                }
            }

            // If no mask cell lies that close, the middle cell of the chosen border is forced into
            // the mask and used as the seed.
            if (!foundSeed)
            {
                int safeBorderX = (waterSide == BorderSide.East) ? w - 1 : (waterSide == BorderSide.West) ? 0 : w / 2;
                int safeBorderZ = (waterSide == BorderSide.North) ? d - 1 : (waterSide == BorderSide.South) ? 0 : d / 2;
                bestSeedX = safeBorderX;
                bestSeedZ = safeBorderZ;
                rawSeaMask[bestSeedX, bestSeedZ] = true;
            }

            bool[,] cleanSeaMask = ExtractConnectedLakeAndFillPinhole(rawSeaMask, bestSeedX, bestSeedZ, 0, w - 1, 0, d - 1, hydro.ForcedDry, w, d);
            LakeBasin sea = new LakeBasin { CenterX = bestSeedX, CenterZ = bestSeedZ, LakeStep = seaStep };

            for (int gz = 0; gz < d; gz++)
            {
                for (int gx = 0; gx < w; gx++)
                {
                    if (cleanSeaMask[gx, gz])
                    {
                        sea.Cells.Add(new GridPt(gx, gz));
                        hydro.IsWater[gx, gz] = true;
                        hydro.WaterKind[gx, gz] = WaterBodyKind.Sea;
                        hydro.StepFloat[gx, gz] = seaStep;
                        if (seaStep > hydro.MaxWaterStep) hydro.MaxWaterStep = seaStep;
                    }
                }
            }

            for (int k = 0; k < sea.Cells.Count; k++)
            {
                GridPt p = sea.Cells[k];
                for (int i = 0; i < 4; i++)
                {
                    int nx = p.X + OrthoDx[i];
                    int nz = p.Z + OrthoDz[i];
                    if ((uint)nx < (uint)w && (uint)nz < (uint)d && !cleanSeaMask[nx, nz])
                    {
                        sea.RimCells.Add(p);
                        break;
                    }
                }
            }

            RouteInflowRiversToCoastalBody(settings, hydro, sea, waterSide, seaStep, origStepFloat, macroStep, cellCost, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, w, d);
        }

        /// <summary>
        /// Routes one river from the lowest saddle on the border opposite the water body to the
        /// body's nearest rim cell. The river is graded down to the water step and stamped with a
        /// wider mouth, and larger maps also get tributaries.
        /// </summary>
        private static void RouteInflowRiversToCoastalBody(
            TerrainGenSettings settings, HydrologyResult hydro, LakeBasin targetBasin,
            BorderSide waterSide, int waterStep, float[,] origStepFloat, float[,] macroStep,
            float[] cellCost, float[] gScore, int[] cameFrom, int[] visitStamp, int[] closedStamp,
            MinHeap heap, ref int stamp, int w, int d)
        {
            // No rim means the body has no cells, so there is nothing to flow into.
            if (targetBasin.RimCells.Count == 0) return;

            BorderSide inboundBorderSide = waterSide == BorderSide.North ? BorderSide.South : waterSide == BorderSide.South ? BorderSide.North : waterSide == BorderSide.East ? BorderSide.West : BorderSide.East;
            GridPt inboundBorder = PickLowestBorderSaddle(inboundBorderSide, macroStep, settings.Seed, 739, w, d);
            GridPt target = PickRimClosestTo(targetBasin, inboundBorder);

            List<GridPt> path = FindLowestValleyPath(inboundBorder, target, origStepFloat, cellCost, w, d, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, out float _);

            // Routes shorter than 5 cells are not stamped.
            if (path == null || path.Count < 5) return;

            // The route is cut at the first lake or sea cell after its first two cells, so the
            // river ends at the shore instead of crossing the basin.
            List<GridPt> visiblePath = new List<GridPt>(path.Count);
            for (int i = 0; i < path.Count; i++)
            {
                GridPt p = path[i];
                visiblePath.Add(p);
                if (i >= 2)
                {
                    if (hydro.IsWater[p.X, p.Z] && (hydro.WaterKind[p.X, p.Z] == WaterBodyKind.Sea || hydro.WaterKind[p.X, p.Z] == WaterBodyKind.Lake))
                        break;
                }
            }

            // The drop is capped at a quarter of the elevation range (at least 2 steps), the carve
            // depth is 1.35, and the mouth is pinned to the water step.
            int[] pathSteps = ComputeMonotonicChannelSteps(visiblePath, origStepFloat, macroStep, waterStep, Math.Max(2, (int)Math.Round(settings.MaxElevationSteps * 0.25f)), 1.35f, waterStep);

            int[,] riverStepLookup = new int[w, d];
            for (int gz = 0; gz < d; gz++)
            {
                for (int gx = 0; gx < w; gx++) riverStepLookup[gx, gz] = -1;
            }

            int pathCount = visiblePath.Count;
            for (int i = 0; i < pathCount; i++)
            {
                int effectiveWidth = settings.RiverWidthCells;
                // On routes of 8 or more cells, the last four cells are stamped one width larger,
                // up to 4, to widen the mouth.
                if (pathCount >= 8 && i >= pathCount - 4)
                {
                    effectiveWidth = Math.Min(4, effectiveWidth + 1);
                }
                // Stamping writes into a fresh river lookup, so tributaries can find junction
                // levels on this river.
                StampDiskCell(hydro, visiblePath[i].X, visiblePath[i].Z, effectiveWidth, pathSteps[i], WaterBodyKind.River, true, riverStepLookup, settings.Seed ^ 2625, i, w, d);
            }

            // Tributaries need a short side of at least 44 and a river of at least 10 cells. The
            // height range is recomputed from the smoothed field because shore flattening has
            // changed it.
            if (Math.Min(w, d) >= 44 && visiblePath.Count >= 10)
            {
                float mapMin = float.MaxValue;
                float mapMax = float.MinValue;
                for (int gz = 0; gz < d; gz++)
                {
                    for (int gx = 0; gx < w; gx++)
                    {
                        float m = macroStep[gx, gz];
                        if (m < mapMin) mapMin = m;
                        if (m > mapMax) mapMax = m;
                    }
                }
                GenerateTributaryStreams(settings, hydro, visiblePath, riverStepLookup, origStepFloat, macroStep, cellCost, mapMin, Math.Max(1f, mapMax - mapMin), waterStep, gScore, cameFrom, visitStamp, closedStamp, heap, ref stamp, w, d);
            }
        }

        /// <summary>
        /// Linear grade between two water levels. It always starts at the higher level and ends at
        /// the lower, whichever argument holds it. A running minimum and a floor of 0 stop it from
        /// rising; 5 cells from 6 to 2 give 6, 5, 4, 3, 2.
        /// </summary>
        private static int[] ComputeLakeToTargetSteps(List<GridPt> path, int startStep, int endStep)
        {
            int pathLen = path.Count;
            int[] steps = new int[pathLen];
            int cLow = Math.Min(startStep, endStep);
            int cHigh = Math.Max(startStep, endStep);
            for (int i = 0; i < pathLen; i++)
            {
                float frac = pathLen > 1 ? (float)i / (pathLen - 1) : 1f;
                int st = (int)Math.Round(cHigh + (cLow - cHigh) * frac);
                if (i > 0 && st > steps[i - 1]) st = steps[i - 1];
                steps[i] = Math.Max(0, st);
            }
            return steps;
        }

        /// <summary>
        /// Stamps every path cell at its step, with the width clamped to 1..4, keeping lake and sea
        /// cells as they are.
        /// </summary>
        private static void StampLakeConnector(HydrologyResult hydro, List<GridPt> path, int[] steps, int widthCells, WaterBodyKind kind, int seed, int w, int d)
        {
            int width = Math.Clamp(widthCells, 1, 4);
            for (int i = 0; i < path.Count; i++)
            {
                int gx = path[i].X;
                int gz = path[i].Z;
                int currentStep = steps[i];
                StampDiskCell(hydro, gx, gz, width, currentStep, kind, true, null, seed, i, w, d);
            }
        }

        /// <summary>
        /// Turns a route into whole water steps that never rise from the source (index 0) to the
        /// mouth (last index). It sets a mouth level and a source level at most maxTotalDrop above
        /// it. Each cell then follows the lower of terrain minus carveDepth and a straight line
        /// between the two, and the result is smoothed and rounded. An empty path returns an empty
        /// array.
        /// </summary>
        private static int[] ComputeMonotonicChannelSteps(
            List<GridPt> path, float[,] origStepFloat, float[,] macroStep,
            int minFloorStep, int maxTotalDrop, float carveDepth, int? forcedDownstreamStep)
        {
            int pathLen = path.Count;
            float[] fGrade = new float[pathLen];
            if (pathLen == 0) return System.Array.Empty<int>();

            // Without a forced mouth, the starting value is the lower of the mouth cell's smoothed
            // and raw heights minus the carve depth, not below the floor.
            float anchor = forcedDownstreamStep.HasValue ? forcedDownstreamStep.Value :
                           Math.Max(minFloorStep, Math.Min(macroStep[path[pathLen - 1].X, path[pathLen - 1].Z], origStepFloat[path[pathLen - 1].X, path[pathLen - 1].Z]) - carveDepth);

            // The mouth level becomes the lowest carved smoothed height over the last 40 percent
            // of the route, including that starting value. A forced value skips this scan.
            float lowest = anchor;
            for (int i = (int)(pathLen * 0.6f); i < pathLen; i++)
            {
                float m = Math.Max(minFloorStep, macroStep[path[i].X, path[i].Z] - carveDepth);
                if (!forcedDownstreamStep.HasValue && m < lowest) lowest = m;
            }

            float downstreamAnchor = forcedDownstreamStep.HasValue ? forcedDownstreamStep.Value : lowest;
            // Caps the source level at maxTotalDrop above the mouth, with a drop of at least 1
            // step.
            float maxUpstream = downstreamAnchor + Math.Max(1, maxTotalDrop);

            // The source estimate uses 85 percent of the carve depth and is clamped between the
            // mouth and the cap. With mouth 2, drop 4, source smoothed height 10 and carve 1.45:
            // 10 - 1.2325 = 8.77, which clamps to 6.
            float upstreamEst = Math.Max(minFloorStep, macroStep[path[0].X, path[0].Z] - carveDepth * 0.85f);
            upstreamEst = Math.Max(downstreamAnchor, Math.Min(maxUpstream, upstreamEst));

            for (int i = 0; i < pathLen; i++)
            {
                float fraction = pathLen > 1 ? (float)i / (pathLen - 1) : 1f;
                float target = upstreamEst + (downstreamAnchor - upstreamEst) * fraction;
                // Each cell takes the lower of the carved terrain and the straight line from
                // source to mouth, never below the mouth level, then the running minimum. The
                // mouth floor stops a deep dip from taking the channel below its own mouth.
                float local = Math.Min(Math.Max(minFloorStep, origStepFloat[path[i].X, path[i].Z] - carveDepth), target);
                if (local < downstreamAnchor) local = downstreamAnchor;
                fGrade[i] = i == 0 ? local : Math.Min(local, fGrade[i - 1]);
            }
            // Every value so far is at or above the mouth level, so setting the last cell to it
            // can only lower or keep that cell.
            fGrade[pathLen - 1] = downstreamAnchor;

            if (pathLen > 3)
            {
                float[] smoothed = new float[pathLen];
                // Six passes of a 1-2-1 average, each followed by a running minimum, soften kinks
                // while keeping the grade from rising. Both ends are held fixed during averaging.
                for (int pass = 0; pass < 6; pass++)
                {
                    smoothed[0] = fGrade[0];
                    smoothed[pathLen - 1] = fGrade[pathLen - 1];
                    for (int idx = 1; idx < pathLen - 1; idx++) smoothed[idx] = (fGrade[idx - 1] + fGrade[idx] * 2f + fGrade[idx + 1]) * 0.25f;
                    for (int idx = 1; idx < pathLen; idx++) fGrade[idx] = Math.Min(smoothed[idx], fGrade[idx - 1]);
                }
            }

            int[] rSteps = new int[pathLen];
            for (int i = 0; i < pathLen; i++)
            {
                int step = Math.Max(minFloorStep, (int)Math.Round(fGrade[i]));
                if (i > 0 && step > rSteps[i - 1]) step = rSteps[i - 1];
                rSteps[i] = step;
            }
            // A forced mouth value caps the last step again after rounding.
            if (forcedDownstreamStep.HasValue) rSteps[pathLen - 1] = Math.Min(rSteps[pathLen - 1], forcedDownstreamStep.Value);
            return rSteps;
        }

        /// <summary>
        /// Stamps each path cell with the given width clamped to 1..4. At width 3 or more, a cell
        /// whose seeded hash falls below 0.18 is stamped one size wider, up to 4, which roughens
        /// the banks.
        /// </summary>
        private static void StampChannelWithCrossWidth(HydrologyResult hydro, List<GridPt> path, int[] steps, int widthCells, WaterBodyKind kind, int[,] stepLookupOut, int seed, int w, int d)
        {
            int widthVal = Math.Clamp(widthCells, 1, 4);

            for (int i = 0; i < path.Count; i++)
            {
                int gx = path[i].X;
                int gz = path[i].Z;
                int currentStep = steps[i];

                int sampleWidth = widthVal;
                if (widthVal >= 3 && PerlinNoise2D.Hash01(seed, gx, gz, 409) < 0.18f)
                {
                    sampleWidth = Math.Min(4, widthVal + 1);
                }
                StampDiskCell(hydro, gx, gz, sampleWidth, currentStep, kind, true, stepLookupOut, seed, i, w, d);
            }
        }

        /// <summary>
        /// Writes water around one path cell. Each width selects an offset box and a squared-radius
        /// cap, and only offsets within the cap are stamped: width 1 is the single cell, width 2
        /// the 2 by 2 block toward +X and +Z. Cells off the map or painted dry are skipped.
        /// </summary>
        private static void StampDiskCell(
            HydrologyResult hydro, int cx, int cz, int width, int wStep,
            WaterBodyKind kind, bool preserveLakes, int[,] stepLookupOut, int seed, int pathIdx, int w, int d)
        {
            int minX, maxX, minZ, maxZ;
            float maxRSq;

            if (width <= 1)
            {
                minX = 0; maxX = 0; minZ = 0; maxZ = 0;
                maxRSq = 0.5f;
            }
            else if (width == 2)
            {
                minX = 0; maxX = 1; minZ = 0; maxZ = 1;
                maxRSq = 2.5f;
            }
            else if (width == 3)
            {
                minX = -1; maxX = 1; minZ = -1; maxZ = 1;
                maxRSq = 2.1f;
            }
            else
            {
                minX = -1; maxX = 2; minZ = -1; maxZ = 2;
                maxRSq = 3.2f;
            }

            for (int iz = minZ; iz <= maxZ; iz++)
            {
                int gz = cz + iz;
                if ((uint)gz >= (uint)d) continue;
                for (int ix = minX; ix <= maxX; ix++)
                {
                    int gx = cx + ix;
                    if ((uint)gx >= (uint)w) continue;

                    float rawSq = ix * ix + iz * iz;
                    if (rawSq > maxRSq) continue;
                    if (hydro.ForcedDry[gx, gz]) continue;

                    // With preserveLakes set, existing lake and sea cells are never overwritten,
                    // so channels end at their shore.
                    if (preserveLakes && hydro.IsWater[gx, gz] && (hydro.WaterKind[gx, gz] == WaterBodyKind.Lake || hydro.WaterKind[gx, gz] == WaterBodyKind.Sea))
                        continue;

                    // A stream never replaces a river cell, so tributaries leave the main
                    // channel's level and kind unchanged.
                    if (hydro.IsWater[gx, gz] && hydro.WaterKind[gx, gz] == WaterBodyKind.River && kind == WaterBodyKind.Stream)
                        continue;

                    int writtenStep = wStep;
                    // Where channel water already exists, the lower of the two levels wins, so
                    // crossings never raise water. Sea-level Natural water is simply replaced by
                    // the channel step.
                    if (hydro.IsWater[gx, gz] && hydro.WaterKind[gx, gz] != WaterBodyKind.Natural)
                    {
                        writtenStep = Math.Min((int)Math.Round(hydro.StepFloat[gx, gz]), wStep);
                    }

                    hydro.IsWater[gx, gz] = true;
                    hydro.WaterKind[gx, gz] = kind;
                    hydro.StepFloat[gx, gz] = writtenStep;
                    // The kind is overwritten by the new stamp, and the optional lookup records
                    // the level actually written.
                    if (writtenStep > hydro.MaxWaterStep) hydro.MaxWaterStep = writtenStep;

                    if (stepLookupOut != null) stepLookupOut[gx, gz] = writtenStep;
                }
            }
        }

        /// <summary>
        /// Applies the painted tags: 4 forces dry land, 3 paints lakes, and 1 and 2 paint channels.
        /// Dry tags are applied first so they override all water. Lakes and channels are then
        /// handled one four-connected component at a time.
        /// </summary>
        private static void ApplyManualWaterOverlay(
            TerrainGenSettings settings, TerrainPaintOverlay overlay, HydrologyResult hydro,
            float[,] origStepFloat, float[,] macroStep, int w, int d)
        {
            byte[,] mask = overlay.ManualWaterMask;
            short[,] targets = overlay.ManualWaterTargetStep;

            for (int gz = 0; gz < d; gz++)
            {
                for (int gx = 0; gx < w; gx++)
                {
                    if (mask[gx, gz] == 4)
                    {
                        hydro.ForcedDry[gx, gz] = true;
                        hydro.IsWater[gx, gz] = false;
                        hydro.IsManualWater[gx, gz] = false;
                        hydro.WaterKind[gx, gz] = WaterBodyKind.None;
                        // Painted-dry cells return to the raw terrain height. When sea level is on
                        // they sit at least one step above it, so water step 3 and height 2.4 give
                        // 4.
                        hydro.StepFloat[gx, gz] = origStepFloat[gx, gz];
                        if (settings.EnableWaterLevel && hydro.StepFloat[gx, gz] < settings.WaterLevelStep + 1f) hydro.StepFloat[gx, gz] = settings.WaterLevelStep + 1f;
                    }
                }
            }

            bool[,] visitedLakes = new bool[w, d];
            Queue<GridPt> floodQueue = new Queue<GridPt>(128);
            List<GridPt> componentCells = new List<GridPt>(128);
            List<float> raw = new List<float>(128);

            for (int iz = 0; iz < d; iz++)
            {
                for (int ix = 0; ix < w; ix++)
                {
                    // Each unvisited tag-3 cell starts a flood fill over its four-connected tag-3
                    // region.
                    if (mask[ix, iz] == 3 && !visitedLakes[ix, iz])
                    {
                        componentCells.Clear();
                        raw.Clear();
                        visitedLakes[ix, iz] = true;
                        floodQueue.Enqueue(new GridPt(ix, iz));

                        int minTagStepExplicit = int.MaxValue;
                        int minNeighborBoundaryStep = int.MaxValue;

                        while (floodQueue.Count > 0)
                        {
                            GridPt p = floodQueue.Dequeue();
                            componentCells.Add(p);
                            raw.Add(origStepFloat[p.X, p.Z]);

                            // short.MinValue means no painted target. Other targets are clamped to
                            // 0..36, and the lowest in the region is kept.
                            if (targets[p.X, p.Z] != short.MinValue)
                            {
                                int clampedTag = Math.Clamp((int)targets[p.X, p.Z], 0, 36);
                                if (clampedTag < minTagStepExplicit) minTagStepExplicit = clampedTag;
                            }

                            for (int i = 0; i < 4; i++)
                            {
                                int nx = p.X + OrthoDx[i];
                                int nz = p.Z + OrthoDz[i];
                                if ((uint)nx >= (uint)w || (uint)nz >= (uint)d) continue;

                                // Records the lowest adjacent water that is not part of this
                                // painted lake, so the lake does not sit far above water it
                                // touches.
                                if (hydro.IsWater[nx, nz] && mask[nx, nz] != 3)
                                {
                                    int naturalNeighborStep = Math.Max(0, (int)Math.Round(hydro.StepFloat[nx, nz]));
                                    if (naturalNeighborStep < minNeighborBoundaryStep)
                                        minNeighborBoundaryStep = naturalNeighborStep;
                                }

                                if (!visitedLakes[nx, nz] && mask[nx, nz] == 3)
                                {
                                    visitedLakes[nx, nz] = true;
                                    floodQueue.Enqueue(new GridPt(nx, nz));
                                }
                            }
                        }

                        raw.Sort();
                        // The level is the 18th-percentile raw height minus 1, rounded, not below
                        // 0, and lowered to any adjacent water. A painted target can lower it or
                        // raise it by at most one step. Percentile 7.2 gives 6, an adjacent river
                        // at 5 lowers it to 5, and a target of 9 gives min(9, 6) = 6.
                        float drySample = raw[Math.Clamp((int)(raw.Count * 0.18f), 0, raw.Count - 1)];
                        int anchorStep = Math.Max(0, (int)Math.Round(drySample - 1f));
                        
                        if (minNeighborBoundaryStep < int.MaxValue)
                            anchorStep = Math.Min(anchorStep, minNeighborBoundaryStep);

                        int finalizedLakeStep = minTagStepExplicit < int.MaxValue ? Math.Min(minTagStepExplicit, anchorStep + 1) : anchorStep;

                        for (int k = 0; k < componentCells.Count; k++)
                        {
                            GridPt p = componentCells[k];
                            hydro.IsWater[p.X, p.Z] = true;
                            hydro.IsManualWater[p.X, p.Z] = true;
                            hydro.WaterKind[p.X, p.Z] = WaterBodyKind.Lake;
                            hydro.StepFloat[p.X, p.Z] = finalizedLakeStep;
                            if (finalizedLakeStep > hydro.MaxWaterStep) hydro.MaxWaterStep = finalizedLakeStep;
                        }
                    }
                }
            }

            // Channel tags 1 and 2 form shared components; distA and distB hold each cell's
            // distance from the two far ends of its component.
            bool[,] visitedChannels = new bool[w, d];
            int[,] distA = new int[w, d];
            int[,] distB = new int[w, d];

            for (int iz = 0; iz < d; iz++)
            {
                for (int ix = 0; ix < w; ix++)
                {
                    byte tag = mask[ix, iz];
                    if (tag == 1 || tag == 2)
                    {
                        if (!visitedChannels[ix, iz])
                        {
                            componentCells.Clear();
                            raw.Clear();
                            visitedChannels[ix, iz] = true;
                            floodQueue.Enqueue(new GridPt(ix, iz));
                            bool selectedStream = false;
                            int bestStepBound = int.MaxValue;
                            GridPt bound = new GridPt(ix, iz);
                            bool foundBound = false;

                            while (floodQueue.Count > 0)
                            {
                                GridPt p = floodQueue.Dequeue();
                                componentCells.Add(p);
                                // Any tag-2 cell marks the whole component as selectedStream. Its
                                // end heights are then taken 1.5 below the smoothed terrain
                                // instead of 1, and its height range is capped at 2 instead of 4.
                                // The written kind is still chosen per cell: Stream for tag 1,
                                // River for tag 2.
                                if (mask[p.X, p.Z] == 2) selectedStream = true;
                                float narrow = mask[p.X, p.Z] == 2 ? 1.5f : 1f;
                                raw.Add(Math.Max(0f, origStepFloat[p.X, p.Z] - narrow));

                                for (int i = 0; i < 4; i++)
                                {
                                    int nx = p.X + OrthoDx[i];
                                    int nz = p.Z + OrthoDz[i];
                                    if ((uint)nx >= (uint)w || (uint)nz >= (uint)d) continue;

                                    byte nt = mask[nx, nz];
                                    // The component cell next to the lowest outside water becomes
                                    // the bound, the point where the painted channel drains.
                                    if (nt != 1 && nt != 2 && hydro.IsWater[nx, nz])
                                    {
                                        int nS = Math.Max(0, (int)Math.Round(hydro.StepFloat[nx, nz]));
                                        if (nS < bestStepBound) { bestStepBound = nS; bound = p; foundBound = true; }
                                    }

                                    if ((nt == 1 || nt == 2) && !visitedChannels[nx, nz])
                                    {
                                        visitedChannels[nx, nz] = true;
                                        floodQueue.Enqueue(new GridPt(nx, nz));
                                    }
                                }
                            }

                            // Two breadth-first sweeps find the far ends: endB is farthest from
                            // the start, and endA is farthest from endB. A third sweep gives
                            // distances from endA, and distB is left holding distances from endB.
                            GridPt bfsStart = foundBound ? bound : componentCells[0];
                            GridPt endB = RunComponentBfs(componentCells, bfsStart, distB, w, d, out int _);
                            GridPt endA = RunComponentBfs(componentCells, endB, distB, w, d, out int maxDistB);
                            RunComponentBfs(componentCells, endA, distA, w, d, out int maxDistA);
                            float rawEndA = Math.Max(0f, macroStep[endA.X, endA.Z] - (selectedStream ? 1.5f : 1f));
                            float rawEndB = Math.Max(0f, macroStep[endB.X, endB.Z] - (selectedStream ? 1.5f : 1f));

                            // The ends are arranged so endA is upstream and endB is the mouth.
                            // With an outside water bound, endB is the end not farther from it,
                            // and its level may not exceed that water. Without a bound, the higher
                            // end becomes endA.
                            if (foundBound)
                            {
                                int distBoundB = distB[bound.X, bound.Z];
                                if (distA[bound.X, bound.Z] < distBoundB)
                                {
                                    SwapChannelEnds(componentCells, ref endA, ref endB, ref rawEndA, ref rawEndB, distA, distB, ref maxDistA, ref maxDistB);
                                }
                                rawEndB = Math.Min(rawEndB, bestStepBound);
                            }
                            else if (rawEndA < rawEndB)
                            {
                                SwapChannelEnds(componentCells, ref endA, ref endB, ref rawEndA, ref rawEndB, distA, distB, ref maxDistA, ref maxDistB);
                            }

                            raw.Sort();
                            // The mouth level is the lower of the endB height and the
                            // 15th-percentile sample, never above the bound water. The source
                            // level sits at most 2 (selectedStream) or 4 steps above it: mouth 3,
                            // source height 9 and cap 4 give 7.
                            float drySample = raw[Math.Clamp((int)(raw.Count * 0.15f), 0, raw.Count - 1)];
                            float upperStep = Math.Max(0f, Math.Min(rawEndB, drySample));
                            if (foundBound) upperStep = Math.Min(upperStep, bestStepBound);

                            float elementCap = selectedStream ? 2f : 4f;
                            float lowerStep = Math.Max(upperStep, Math.Min(rawEndA, upperStep + elementCap));

                            // Cells are grouped into rings by distance from endA. Each ring keeps
                            // its lowest carved terrain, and rings without cells fall back to the
                            // straight line.
                            int targetWidth = Math.Max(1, maxDistA + 1);
                            float[] strictLocalTerrain = new float[targetWidth];
                            for (int i = 0; i < targetWidth; i++) strictLocalTerrain[i] = float.MaxValue;

                            for (int k = 0; k < componentCells.Count; k++)
                            {
                                GridPt p = componentCells[k];
                                int isoIdx = Math.Clamp(distA[p.X, p.Z], 0, targetWidth - 1);
                                float locN = mask[p.X, p.Z] == 2 ? 1.5f : 1f;
                                float rawSample = Math.Max(0f, origStepFloat[p.X, p.Z] - locN);
                                if (rawSample < strictLocalTerrain[isoIdx]) strictLocalTerrain[isoIdx] = rawSample;
                            }

                            // Each ring's grade is the lower of its terrain and the line from
                            // source to mouth, not below the mouth, followed by a running minimum.
                            // The last ring is set to the mouth level. The rounded steps get
                            // another running minimum, and every cell takes its ring's step.
                            float[] targetGrade = new float[targetWidth];
                            for (int i = 0; i < targetWidth; i++)
                            {
                                float frac = targetWidth > 1 ? (float)i / (targetWidth - 1) : 1f;
                                float ideal = lowerStep + (upperStep - lowerStep) * frac;
                                float sample = strictLocalTerrain[i] < float.MaxValue ? strictLocalTerrain[i] : ideal;
                                float clamped = Math.Max(upperStep, Math.Min(sample, ideal));
                                targetGrade[i] = i == 0 ? clamped : Math.Min(clamped, targetGrade[i - 1]);
                            }
                            targetGrade[targetWidth - 1] = upperStep;

                            int[] isoSteps = new int[targetWidth];
                            for (int i = 0; i < targetWidth; i++)
                            {
                                int s = Math.Max(0, (int)Math.Round(targetGrade[i]));
                                if (i > 0 && s > isoSteps[i - 1]) s = isoSteps[i - 1];
                                isoSteps[i] = s;
                            }

                            for (int k = 0; k < componentCells.Count; k++)
                            {
                                GridPt p = componentCells[k];
                                int isoIdx = Math.Clamp(distA[p.X, p.Z], 0, targetWidth - 1);
                                int finStep = isoSteps[isoIdx];
                                WaterBodyKind finKind = mask[p.X, p.Z] == 1 ? WaterBodyKind.Stream : WaterBodyKind.River;

                                hydro.IsWater[p.X, p.Z] = true;
                                hydro.IsManualWater[p.X, p.Z] = true;
                                hydro.WaterKind[p.X, p.Z] = finKind;
                                hydro.StepFloat[p.X, p.Z] = finStep;
                                if (finStep > hydro.MaxWaterStep) hydro.MaxWaterStep = finStep;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Breadth-first search limited to one component. Its cells are marked -2 as unvisited
        /// members, so the walk never passes through cells holding other values. Returns the last
        /// farthest cell found and its distance; members never reached are reset to 0.
        /// </summary>
        private static GridPt RunComponentBfs(List<GridPt> comp, GridPt start, int[,] distOut, int w, int d, out int maxDist)
        {
            for (int k = 0; k < comp.Count; k++) distOut[comp[k].X, comp[k].Z] = -2;

            Queue<GridPt> q = new Queue<GridPt>(comp.Count);
            distOut[start.X, start.Z] = 0;
            q.Enqueue(start);
            GridPt farthest = start;
            maxDist = 0;

            while (q.Count > 0)
            {
                GridPt p = q.Dequeue();
                int cd = distOut[p.X, p.Z];
                if (cd > maxDist) { maxDist = cd; farthest = p; }

                for (int i = 0; i < 4; i++)
                {
                    int nx = p.X + OrthoDx[i];
                    int nz = p.Z + OrthoDz[i];
                    if ((uint)nx >= (uint)w || (uint)nz >= (uint)d) continue;
                    if (distOut[nx, nz] != -2) continue;
                    distOut[nx, nz] = cd + 1;
                    q.Enqueue(new GridPt(nx, nz));
                }
            }
            for (int k = 0; k < comp.Count; k++)
                if (distOut[comp[k].X, comp[k].Z] < 0) distOut[comp[k].X, comp[k].Z] = 0;
            return farthest;
        }

        /// <summary>
        /// Swaps the two ends, their heights, their maximum distances and the per-cell distance
        /// maps, so afterwards distA again measures from endA.
        /// </summary>
        private static void SwapChannelEnds(List<GridPt> comp, ref GridPt endA, ref GridPt endB, ref float rawEndA, ref float rawEndB, int[,] distA, int[,] distB, ref int maxDistA, ref int maxDistB)
        {
            GridPt tA = endA; endA = endB; endB = tA;
            float tS = rawEndA; rawEndA = rawEndB; rawEndB = tS;
            int tDmax = maxDistA; maxDistA = maxDistB; maxDistB = tDmax;
            for (int k = 0; k < comp.Count; k++)
            {
                GridPt p = comp[k];
                int tmp = distA[p.X, p.Z];
                distA[p.X, p.Z] = distB[p.X, p.Z];
                distB[p.X, p.Z] = tmp;
            }
        }

        /// <summary>
        /// Spreads water outward over land in four passes. A Dijkstra pass records each land cell's
        /// distance to the nearest water, and that water's kind and surface level. A second pass
        /// refines the surface level. A third lowers land into shelves and slopes toward the water.
        /// A last pass smooths a band near the shore.
        /// </summary>
        private static void GradeShorelineValleysAndComputeDistanceField(TerrainGenSettings settings, HydrologyResult hydro, int w, int d)
        {
            // Sea coasts and great lakes reach farther inland: with ShoreBlendCells 4 the reach is
            // 18.5 cells for them and 12 cells for other presets.
            float wetDistance = settings.WaterPreset == AutoWaterPreset.SeaCoast || settings.WaterPreset == AutoWaterPreset.GreatLake 
                ? Math.Max(settings.ShoreBlendCells * 1.85f + 6.5f, 18.5f) 
                : Math.Max(settings.ShoreBlendCells + 4.5f, 12f);

            MinHeap wetPass = new MinHeap(Math.Min(4096, w * d));
            float[,] predictedLakeSurface = new float[w, d];
            bool foundLake = false;

            for (int gz = 0; gz < d; gz++)
            {
                for (int gx = 0; gx < w; gx++)
                {
                    if (hydro.IsWater[gx, gz])
                    {
                        foundLake = true;
                        // Water surfaces are rounded to whole steps here, and the bathymetry pass
                        // relies on that.
                        float rounded = (float)Math.Round(hydro.StepFloat[gx, gz]);
                        hydro.StepFloat[gx, gz] = rounded;
                        hydro.ShoreDistance[gx, gz] = 0f;
                        hydro.NearestWaterStep[gx, gz] = Math.Max(0, (int)rounded);
                        hydro.NearestWaterKind[gx, gz] = hydro.WaterKind[gx, gz];
                        predictedLakeSurface[gx, gz] = rounded;

                        wetPass.Push(gz * w + gx, 0f);
                    }
                }
            }

            if (!foundLake) return;

            List<GridPt> wetNodes = new List<GridPt>(w * d / 2);

            while (wetPass.Count > 0)
            {
                int popped = wetPass.Pop(out float pDist);
                int cx = popped % w;
                int cz = popped / w;
                // Heap entries whose distance has since been improved are stale and skipped; the
                // tolerance absorbs float rounding.
                if (pDist > hydro.ShoreDistance[cx, cz] + 1e-4f) continue;
                // Land cells are recorded in the order they are settled, which is increasing
                // distance. Later passes rely on this: every closer neighbour is refined before a
                // farther cell reads it.
                if (pDist > 0f) wetNodes.Add(new GridPt(cx, cz));
                // Propagation stops at the reach limit. Cells beyond it keep whatever
                // ShoreDistance they held and are never graded.
                if (pDist >= wetDistance) continue;

                for (int i = 0; i < 8; i++)
                {
                    int nx = cx + Dir8Dx[i];
                    int nz = cz + Dir8Dz[i];
                    if ((uint)nx >= (uint)w || (uint)nz >= (uint)d) continue;
                    float nd = pDist + Dir8StepLen[i];
                    // A land cell inherits the kind and surface of the neighbour it was reached
                    // through. An update must beat the stored distance by more than the tolerance.
                    if (nd + 1e-4f < hydro.ShoreDistance[nx, nz] && nd <= wetDistance)
                    {
                        hydro.ShoreDistance[nx, nz] = nd;
                        hydro.NearestWaterKind[nx, nz] = hydro.NearestWaterKind[cx, cz];
                        predictedLakeSurface[nx, nz] = predictedLakeSurface[cx, cz];
                        wetPass.Push(nz * w + nx, nd);
                    }
                }
            }

            for (int k = 0; k < wetNodes.Count; k++)
            {
                int gx = wetNodes[k].X;
                int gz = wetNodes[k].Z;
                float currentDist = hydro.ShoreDistance[gx, gz];

                float pushSum = 0f, pullWeightSum = 0f;
                float maxContactSurface = float.MinValue;
                WaterBodyKind nearbyKind = hydro.NearestWaterKind[gx, gz];

                for (int i = 0; i < 8; i++)
                {
                    int nx = gx + Dir8Dx[i];
                    int nz = gz + Dir8Dz[i];
                    if ((uint)nx >= (uint)w || (uint)nz >= (uint)d) continue;

                    float nd = hydro.ShoreDistance[nx, nz];
                    
                    // Orthogonal water neighbours, at distance about 0, set the surface to the
                    // highest level touched. A cell between a lake at 5 and a river at 3 therefore
                    // grades to 5.
                    if (i < 4 && nd <= 0.01f)
                    {
                        if (predictedLakeSurface[nx, nz] > maxContactSurface)
                            maxContactSurface = predictedLakeSurface[nx, nz];
                    }

                    // Cells with no direct water contact average the surfaces of clearly closer
                    // neighbours, with orthogonal weight 1 and diagonal weight 0.7. They take the
                    // greatest WaterBodyKind value found among those neighbours.
                    if (nd < currentDist - 0.15f)
                    {
                        float weight = i < 4 ? 1.0f : 0.7f;
                        pushSum += predictedLakeSurface[nx, nz] * weight;
                        pullWeightSum += weight;
                        if (hydro.NearestWaterKind[nx, nz] > nearbyKind) nearbyKind = hydro.NearestWaterKind[nx, nz];
                    }
                }

                if (maxContactSurface > float.MinValue)
                {
                    predictedLakeSurface[gx, gz] = maxContactSurface;
                    hydro.NearestWaterKind[gx, gz] = nearbyKind;
                }
                else if (pullWeightSum > 1e-5f)
                {
                    predictedLakeSurface[gx, gz] = pushSum / pullWeightSum;
                    hydro.NearestWaterKind[gx, gz] = nearbyKind;
                }

                // NearestWaterStep is published as the rounded refined surface, not below 0.
                hydro.NearestWaterStep[gx, gz] = Math.Max(0, (int)Math.Round(predictedLakeSurface[gx, gz]));
            }

            PerlinNoise2D plateauNoise = new PerlinNoise2D(settings.Seed ^ 0x4E81B235);
            
            // The blend width used by every distance threshold below is clamped to 1..14.
            int safeShoreBlend = Math.Clamp(settings.ShoreBlendCells, 1, 14);
            bool isGreatLake = settings.WaterPreset == AutoWaterPreset.GreatLake;

            for (int k = 0; k < wetNodes.Count; k++)
            {
                int gx = wetNodes[k].X;
                int gz = wetNodes[k].Z;
                float shoreDist = hydro.ShoreDistance[gx, gz];
                WaterBodyKind kind = hydro.NearestWaterKind[gx, gz];
                float lake = predictedLakeSurface[gx, gz];
                float land = hydro.StepFloat[gx, gz];

                // Radius within which land is shaped toward the water, set by kind. With blend 4,
                // a sea gets 10.6 cells, a plain lake 6 and a river 5. It is then scaled by 0.86
                // plus 0.28 times a noise value.
                float panicRadius;
                switch (kind)
                {
                    case WaterBodyKind.Sea: panicRadius = safeShoreBlend * 1.65f + 4.0f; break;
                    case WaterBodyKind.Lake: panicRadius = isGreatLake ? safeShoreBlend * 1.35f + 3.0f : safeShoreBlend + 2.0f; break;
                    case WaterBodyKind.Natural: panicRadius = safeShoreBlend * 1.25f + 2.5f; break;
                    case WaterBodyKind.River: panicRadius = safeShoreBlend + 1.0f; break;
                    default: panicRadius = Math.Max(1.8f, safeShoreBlend * 0.65f); break;
                }

                float panicModulation = plateauNoise.SampleFbm01(gx, gz, 9.0f, 2, 0.5f, 2.0f);
                float panicThreshold = panicRadius * (0.86f + panicModulation * 0.28f);

                // Land within 2.5 cells that lies below the water surface is raised toward it:
                // fully at 1 cell or less, not at all at 2.5. At 1.75 cells, land 2 and water 4
                // become 3. Painted-dry cells aim 0.6 above the surface when sea level is on.
                if (shoreDist <= 2.5f && land < lake)
                {
                    float floorFade = PerlinNoise2D.Clamp01((2.5f - shoreDist) / 1.5f);
                    float floodTarget = (hydro.ForcedDry[gx, gz] && settings.EnableWaterLevel) ? lake + 0.6f : lake;
                    land += (floodTarget - land) * floorFade;
                    hydro.StepFloat[gx, gz] = land;
                }

                // Only land above the water and inside the shaping radius is reshaped, and from
                // here on land can only be lowered.
                if (shoreDist > panicThreshold || land <= lake) continue;

                // Inner shelf width: up to 3.2 cells for the sea, 1.85 for a great lake and 1.15
                // otherwise. Shelf cells are capped at the water level plus a small noisy
                // roughness.
                float innerGap;
                if (kind == WaterBodyKind.Sea) innerGap = Math.Min(3.2f, 1.4f + safeShoreBlend * 0.22f);
                else if (kind == WaterBodyKind.Lake && isGreatLake) innerGap = 1.85f;
                else innerGap = 1.15f;

                float roughness;
                if (safeShoreBlend <= 1) roughness = 0.25f + panicModulation * 0.55f;
                else if (shoreDist <= 1.08f) roughness = panicModulation * 0.38f;
                else if (kind == WaterBodyKind.Sea && shoreDist <= innerGap) roughness = ((shoreDist - 1.08f) / Math.Max(0.4f, innerGap - 1.08f)) * 0.44f + panicModulation * 0.22f;
                else if (kind == WaterBodyKind.Stream) roughness = 0.12f + panicModulation * 0.52f;
                else roughness = panicModulation * 0.46f;

                if (shoreDist <= innerGap)
                {
                    hydro.StepFloat[gx, gz] = Math.Min(land, lake + roughness);
                    continue;
                }

                // Beyond the shelf, u runs from 0 at the shelf edge to 1 at the radius. The blend
                // mixes 45 percent smoothstep with 55 percent u raised to a power (1.55 for sea,
                // 1.45 otherwise), so land rises from the shelf top toward its original height.
                float fallOffDistStep = (shoreDist - innerGap) / Math.Max(0.8f, panicThreshold - innerGap);
                float uClamped = PerlinNoise2D.Clamp01(fallOffDistStep);
                float smoothCult = uClamped * uClamped * (3f - 2f * uClamped);
                float steepCult = (float)Math.Pow(uClamped, kind == WaterBodyKind.Sea ? 1.55f : 1.45f);
                float blend = 0.45f * smoothCult + 0.55f * steepCult;

                float plateauTop = lake + roughness;
                float naturalBlend = plateauTop + (land - plateauTop) * blend;

                // A straight escarpment rises from the shelf top at a fixed slope per cell: 0.58
                // for the sea, and from 0.78 to 1.45 for other water as the blend width shrinks.
                // Below u 0.75 the lower of the two curves is mixed in through SmoothStep between
                // u 0.35 and 0.75, so it caps land near the shore.
                float escarpmentSlope = kind == WaterBodyKind.Sea ? 0.58f : (safeShoreBlend >= 5 ? 0.78f : (safeShoreBlend >= 3 ? 1.02f : 1.45f));
                float cliffBlend = plateauTop + (shoreDist - innerGap + 0.2f) * escarpmentSlope;

                if (uClamped < 0.75f)
                {
                    float cliffMask = 1f - PerlinNoise2D.SmoothStep(0.35f, 0.75f, uClamped);
                    float envelopeMin = Math.Min(naturalBlend, cliffBlend);
                    naturalBlend += (envelopeMin - naturalBlend) * cliffMask;
                }

                // Worked example: water 4, roughness 0.2, land 10, shelf 1.15, radius 6 and
                // distance 3.575 give u 0.5, a blend of about 0.43 and a height of about 6.7. The
                // escarpment gives about 6.9, so about 6.7 is kept.
                hydro.StepFloat[gx, gz] = Math.Min(land, naturalBlend);
            }

            // Smoothing reads the current heights and writes into a snapshot, so the result does
            // not depend on visiting order. It covers the band from just past the shelf to blend
            // plus 2.2 cells.
            float[,] releaseSnapshot = (float[,])hydro.StepFloat.Clone();
            for (int k = 0; k < wetNodes.Count; k++)
            {
                int gx = wetNodes[k].X;
                int gz = wetNodes[k].Z;
                float sDist = hydro.ShoreDistance[gx, gz];
                if (sDist <= 1.15f || sDist > safeShoreBlend + 2.2f) continue;

                float sum = hydro.StepFloat[gx, gz] * 2.5f;
                float weightSum = 2.5f;
                for (int i = 0; i < 8; i++)
                {
                    int nx = gx + Dir8Dx[i];
                    int nz = gz + Dir8Dz[i];
                    if ((uint)nx >= (uint)w || (uint)nz >= (uint)d) continue;
                    float cw = i < 4 ? 1.0f : 0.6f;
                    sum += hydro.StepFloat[nx, nz] * cw;
                    weightSum += cw;
                }
                // Weighted 3 by 3 average with centre 2.5, orthogonal 1 and diagonal 0.6, never
                // below the refined water surface.
                releaseSnapshot[gx, gz] = Math.Max(predictedLakeSurface[gx, gz], sum / weightSum);
            }

            for (int k = 0; k < wetNodes.Count; k++)
            {
                int gx = wetNodes[k].X;
                int gz = wetNodes[k].Z;
                float sDist = hydro.ShoreDistance[gx, gz];
                if (sDist > 1.15f && sDist <= safeShoreBlend + 2.2f) hydro.StepFloat[gx, gz] = releaseSnapshot[gx, gz];
            }
        }

        /// <summary>
        /// Gives each water cell a depth of 1 to 4 steps. It measures each water cell's distance
        /// from land, picks a target depth per kind from that distance, then limits beds so they
        /// rise toward shores and toward shallower neighbours.
        /// </summary>
        private static void ComputeUnderwaterBathymetry(TerrainGenSettings settings, HydrologyResult hydro, int w, int d)
        {
            MinHeap distancePass = new MinHeap(Math.Min(4096, w * d));
            bool hasWater = false;
            bool hasLand = false;

            for (int gz = 0; gz < d; gz++)
            {
                for (int gx = 0; gx < w; gx++)
                {
                    if (hydro.IsWater[gx, gz])
                    {
                        hasWater = true;
                        // Water starts at the 18-cell cap and land at 0. A Dijkstra pass from all
                        // land cells, moving only into water, lowers each water cell to its
                        // distance from land. On a map with no land every water cell stays at 18.
                        hydro.InwardWaterDistance[gx, gz] = 18f;
                    }
                    else
                    {
                        hasLand = true;
                        hydro.InwardWaterDistance[gx, gz] = 0f;
                        distancePass.Push(gz * w + gx, 0f);
                    }
                }
            }

            if (!hasWater) return;
            if (hasLand)
            {
                while (distancePass.Count > 0)
                {
                    int node = distancePass.Pop(out float pd);
                    int cx = node % w;
                    int cz = node / w;
                    // Same stale-entry skip as the shore pass; distances stop growing at 18.
                    if (pd > hydro.InwardWaterDistance[cx, cz] + 1e-4f) continue;
                    if (pd >= 18f) continue;

                    for (int i = 0; i < 8; i++)
                    {
                        int nx = cx + Dir8Dx[i];
                        int nz = cz + Dir8Dz[i];
                        if ((uint)nx >= (uint)w || (uint)nz >= (uint)d) continue;
                        // Only water cells receive distances; land stays at 0.
                        if (!hydro.IsWater[nx, nz]) continue;
                        float nd = pd + Dir8StepLen[i];
                        if (nd + 1e-4f < hydro.InwardWaterDistance[nx, nz] && nd <= 18f)
                        {
                            hydro.InwardWaterDistance[nx, nz] = nd;
                            distancePass.Push(nz * w + nx, nd);
                        }
                    }
                }
            }

            PerlinNoise2D breakupNoise = new PerlinNoise2D(settings.Seed ^ 0x2B97C41D);
            int[,] rawDepthSteps = new int[w, d];

            for (int gz = 0; gz < d; gz++)
            {
                for (int gx = 0; gx < w; gx++)
                {
                    if (hydro.IsWater[gx, gz])
                    {
                        int surfaceStep = (int)Math.Round(hydro.StepFloat[gx, gz]);
                        float pushStep = hydro.InwardWaterDistance[gx, gz];
                        WaterBodyKind kindAt = hydro.WaterKind[gx, gz];

                        float noiseMod = breakupNoise.SampleFbm01(gx, gz, 7.5f, 2, 0.5f, 2f);
                        int active;
                        // Target depth by kind. Streams get 1. Rivers get 1 near the bank and 2
                        // from 1.85 cells out, with noise deciding in between. The sea gets 1 to 4
                        // and other water 1 to 3 over noise-shifted distance bands; a sea cell 5
                        // cells from land with noise near 0 gets depth 3.
                        if (kindAt == WaterBodyKind.Stream) active = 1;
                        else if (kindAt == WaterBodyKind.River)
                        {
                            if (pushStep <= 1.15f) active = 1;
                            else if (pushStep >= 1.85f) active = 2;
                            else active = noiseMod > 0.34f ? 2 : 1;
                        }
                        else if (kindAt == WaterBodyKind.Sea)
                        {
                            if (pushStep <= 1.65f) active = 1;
                            else if (pushStep <= 3.8f + noiseMod * 0.85f) active = 2;
                            else if (pushStep <= 7.2f + noiseMod * 1.1f) active = 3;
                            else active = 4;
                        }
                        else
                        {
                            if (pushStep <= 1.25f) active = 1;
                            else if (pushStep <= 2.8f + noiseMod * 0.7f) active = 2;
                            else active = 3;
                        }

                        rawDepthSteps[gx, gz] = surfaceStep - active;
                    }
                }
            }

            // Three in-place passes raise each bed to at least one step below each water
            // neighbour's bed and one step below adjacent land, capped at the surface minus 1. A
            // bed next to land at or above the surface therefore ends at depth 1. Updating in
            // place lets a raise spread several cells per pass in scan order.
            for (int pass = 0; pass < 3; pass++)
            {
                for (int gz = 0; gz < d; gz++)
                {
                    for (int gx = 0; gx < w; gx++)
                    {
                        if (!hydro.IsWater[gx, gz]) continue;
                        int surf = (int)Math.Round(hydro.StepFloat[gx, gz]);
                        int localCeil = surf - 1;

                        for (int i = 0; i < 4; i++)
                        {
                            int nx = gx + OrthoDx[i];
                            int nz = gz + OrthoDz[i];
                            if ((uint)nx >= (uint)w || (uint)nz >= (uint)d) continue;

                            if (!hydro.IsWater[nx, nz])
                            {
                                int landStep = (int)Math.Round(hydro.StepFloat[nx, nz]);
                                int creep = Math.Min(localCeil, landStep - 1);
                                if (rawDepthSteps[gx, gz] < creep) rawDepthSteps[gx, gz] = creep;
                            }
                            else
                            {
                                int creep = Math.Min(localCeil, rawDepthSteps[nx, nz] - 1);
                                if (rawDepthSteps[gx, gz] < creep) rawDepthSteps[gx, gz] = creep;
                            }
                        }
                    }
                }
            }

            for (int gz = 0; gz < d; gz++)
            {
                for (int gx = 0; gx < w; gx++)
                {
                    if (hydro.IsWater[gx, gz])
                    {
                        int surf = (int)Math.Round(hydro.StepFloat[gx, gz]);
                        // Depth is surface minus bed, clamped to 1..4.
                        hydro.WaterDepthSteps[gx, gz] = Math.Clamp(surf - rawDepthSteps[gx, gz], 1, 4);
                    }
                }
            }
        }

        /// <summary>
        /// A* search over the 8-neighbour grid from start to goal, using the per-cell costs, an
        /// uphill penalty on stepField and a straight-line heuristic. The shared buffers are
        /// checked against the stamp instead of being cleared. The result is turned into a
        /// 4-connected path, and if the goal is never reached a straight orthogonal line is
        /// returned.
        /// </summary>
        private static List<GridPt> FindLowestValleyPath(
            GridPt start, GridPt goal, float[,] stepField, float[] cellCost,
            int w, int d, float[] gScore, int[] cameFrom, int[] visitStamp, int[] closedStamp,
            MinHeap heap, ref int stamp, out float totalCost)
        {
            stamp++;
            heap.Clear();
            totalCost = 0f;

            int startIdx = start.Z * w + start.X;
            int goalIdx = goal.Z * w + goal.X;
            // A start equal to the goal returns just that cell, with zero cost.
            if (startIdx == goalIdx) return new List<GridPt> { start };

            visitStamp[startIdx] = stamp;
            gScore[startIdx] = 0f;
            cameFrom[startIdx] = -1;
            heap.Push(startIdx, Heuristic(start.X, start.Z, goal.X, goal.Z));

            bool pathReached = false;
            while (heap.Count > 0)
            {
                int curr = heap.Pop(out float _);
                // The heap may hold several entries per cell; only the first pop is expanded and
                // later ones are stale.
                if (closedStamp[curr] == stamp) continue;
                closedStamp[curr] = stamp;

                if (curr == goalIdx)
                {
                    pathReached = true;
                    totalCost = gScore[curr];
                    break;
                }

                int cx = curr % w;
                int cz = curr / w;
                float currH = stepField[cx, cz];
                float currG = gScore[curr];

                for (int i = 0; i < 8; i++)
                {
                    int nx = cx + Dir8Dx[i];
                    int nz = cz + Dir8Dz[i];
                    if ((uint)nx >= (uint)w || (uint)nz >= (uint)d) continue;

                    int next = nz * w + nx;
                    if (closedStamp[next] == stamp) continue;

                    float len = Dir8StepLen[i];
                    float deltaH = stepField[nx, nz] - currH;
                    // Climbing is expensive and descending is cheap: a rise of 1 step adds 22 + 42
                    // = 64, while a drop of 1 adds 0.35.
                    float climbPenalty = deltaH > 0f ? (deltaH * 22f) + (deltaH * deltaH * 42f) : Math.Abs(deltaH) * 0.35f;
                    // A diagonal move costs the average of the target cell and the cheaper of the
                    // two corner cells, times 1.414, so paths avoid cutting past an expensive
                    // corner.
                    float move = (i < 4 ? cellCost[next] : 0.5f * (cellCost[next] + Math.Min(cellCost[cz * w + nx], cellCost[nz * w + cx]))) * len + climbPenalty;
                    float tentative = currG + move;

                    // A cell not touched in this search counts as unvisited, whatever its old
                    // gScore holds.
                    if (visitStamp[next] != stamp || tentative < gScore[next])
                    {
                        visitStamp[next] = stamp;
                        gScore[next] = tentative;
                        cameFrom[next] = curr;
                        heap.Push(next, tentative + Heuristic(nx, nz, goal.X, goal.Z));
                    }
                }
            }

            if (!pathReached) return RasterizeOrthogonalFallback(start, goal);

            List<GridPt> reversed = new List<GridPt>(w + d);
            int step = goalIdx;
            // Walks back through cameFrom; the guard limits the walk to the number of cells.
            int guard = (w * d) + 4;
            while (step >= 0 && guard-- > 0)
            {
                reversed.Add(new GridPt(step % w, step / w));
                if (step == startIdx) break;
                step = cameFrom[step];
            }
            reversed.Reverse();

            List<GridPt> orthogonalSmoothedPath = new List<GridPt>(reversed.Count * 2);
            for (int i = 0; i < reversed.Count; i++)
            {
                if (i > 0)
                {
                    GridPt prev = reversed[i - 1];
                    GridPt curr = reversed[i];
                    // Each diagonal step gets an extra corner cell, the lower of the two on
                    // stepField, so consecutive path cells share an edge and stamped channels stay
                    // connected.
                    if (prev.X != curr.X && prev.Z != curr.Z)
                    {
                        float hOptA = stepField[curr.X, prev.Z];
                        float hOptB = stepField[prev.X, curr.Z];
                        orthogonalSmoothedPath.Add(hOptA <= hOptB ? new GridPt(curr.X, prev.Z) : new GridPt(prev.X, curr.Z));
                    }
                }
                orthogonalSmoothedPath.Add(reversed[i]);
            }

            return orthogonalSmoothedPath;
        }

        /// <summary>
        /// Straight-line distance between two cells, also used as plain distance when ranking lakes
        /// and border exits.
        /// </summary>
        private static float Heuristic(int x, int z, int gx, int gz)
        {
            float dx = gx - x;
            float dz = gz - z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Steps along whichever axis has the larger remaining distance, X on ties: (0,0) to (2,1)
        /// gives (0,0), (1,0), (2,0), (2,1).
        /// </summary>
        private static List<GridPt> RasterizeOrthogonalFallback(GridPt start, GridPt goal)
        {
            List<GridPt> pts = new List<GridPt>(Math.Abs(goal.X - start.X) + Math.Abs(goal.Z - start.Z) + 1);
            int curX = start.X, curZ = start.Z;
            pts.Add(new GridPt(curX, curZ));
            while (curX != goal.X || curZ != goal.Z)
            {
                if (Math.Abs(goal.X - curX) >= Math.Abs(goal.Z - curZ)) curX += Math.Sign(goal.X - curX);
                else curZ += Math.Sign(goal.Z - curZ);
                pts.Add(new GridPt(curX, curZ));
            }
            return pts;
        }

        /// <summary>
        /// Member order matters, because RouteIslandEstuaryRiver casts a 0..3 value to this enum.
        /// </summary>
        private enum BorderSide { West, East, South, North }

        /// <summary>
        /// Scans the middle of one border, from 16 to 84 percent of its length (8..42 for 50
        /// cells). Each cell scores 0.55 of its height plus 0.45 of the height two cells inside,
        /// plus 0.35 times a seeded hash, and the lowest-scoring border cell is returned.
        /// </summary>
        private static GridPt PickLowestBorderSaddle(BorderSide side, float[,] macroStep, int seed, int salt, int w, int d)
        {
            int edgeLen = (side == BorderSide.South || side == BorderSide.North) ? w : d;
            int lo = Math.Clamp((int)Math.Floor(edgeLen * 0.16f), 0, edgeLen - 1);
            int hi = Math.Clamp((int)Math.Ceiling(edgeLen * 0.84f), lo, edgeLen - 1);
            float best = float.MaxValue;
            GridPt pick = new GridPt(w / 2, d / 2);
            for (int i = lo; i <= hi; i++)
            {
                int gx = (side == BorderSide.East) ? (w - 1) : (side == BorderSide.West) ? 0 : i;
                int gz = (side == BorderSide.North) ? (d - 1) : (side == BorderSide.South) ? 0 : i;
                int gxIn = (side == BorderSide.East) ? Math.Max(0, w - 3) : (side == BorderSide.West) ? Math.Min(w - 1, 2) : gx;
                int gzIn = (side == BorderSide.North) ? Math.Max(0, d - 3) : (side == BorderSide.South) ? Math.Min(d - 1, 2) : gz;
                float s = 0.55f * macroStep[gx, gz] + 0.45f * macroStep[gxIn, gzIn] + PerlinNoise2D.Hash01(seed, gx, gz, salt) * 0.35f;
                if (s < best) { best = s; pick = new GridPt(gx, gz); }
            }
            return pick;
        }

        /// <summary>
        /// Tries the saddle on each allowed border. Each scores its smoothed height times 2.2 plus
        /// 0.65 times its distance from the reference point in short-side units. The lowest score
        /// wins, and earlier sides win ties.
        /// </summary>
        private static BorderSide PickLowestOverallBorderSaddle(TerrainGenSettings settings, float[,] macroStep, int refX, int refZ, int w, int d, out GridPt bestPoint)
        {
            BorderSide[] order;
            if (settings.RiverDirection == RiverFlowDirection.TopToBottom)
                order = new[] { BorderSide.South, BorderSide.North };
            else if (settings.RiverDirection == RiverFlowDirection.Horizontal)
                order = new[] { BorderSide.West, BorderSide.East };
            else
                order = new[] { BorderSide.South, BorderSide.North, BorderSide.West, BorderSide.East };

            BorderSide baseline = order[0];
            bestPoint = PickLowestBorderSaddle(order[0], macroStep, settings.Seed, 501, w, d);
            float bestAlt = float.MaxValue;
            for (int i = 0; i < order.Length; i++)
            {
                GridPt candidate = PickLowestBorderSaddle(order[i], macroStep, settings.Seed, 501 + i * 29, w, d);
                float dist = Heuristic(refX, refZ, candidate.X, candidate.Z) / Math.Max(1f, Math.Min(w, d));
                float adjustedAltitude = macroStep[candidate.X, candidate.Z] * 2.2f + dist * 0.65f;
                if (adjustedAltitude < bestAlt) { bestAlt = adjustedAltitude; baseline = order[i]; bestPoint = candidate; }
            }
            return baseline;
        }

        /// <summary>
        /// Flood-fills the raw mask from the seed through four-neighbours, staying inside the box;
        /// a seed outside the raw mask gives an empty result. One scan then fills non-dry cells
        /// that have at least three wet neighbours. Because the scan writes in place, a newly
        /// filled cell counts for cells scanned after it.
        /// </summary>
        private static bool[,] ExtractConnectedLakeAndFillPinhole(bool[,] rawMask, int seedX, int seedZ, int x0, int x1, int z0, int z1, bool[,] forcedDry, int w, int d)
        {
            bool[,] r = new bool[w, d];
            if (!rawMask[seedX, seedZ]) return r;
            Queue<GridPt> q = new Queue<GridPt>(64);
            r[seedX, seedZ] = true;
            q.Enqueue(new GridPt(seedX, seedZ));
            while (q.Count > 0)
            {
                GridPt p = q.Dequeue();
                for (int i = 0; i < 4; i++)
                {
                    int nx = p.X + OrthoDx[i];
                    int nz = p.Z + OrthoDz[i];
                    if (nx < x0 || nx > x1 || nz < z0 || nz > z1) continue;
                    if (r[nx, nz] || !rawMask[nx, nz]) continue;
                    r[nx, nz] = true;
                    q.Enqueue(new GridPt(nx, nz));
                }
            }
            for (int gz = z0; gz <= z1; gz++)
            {
                for (int gx = x0; gx <= x1; gx++)
                {
                    if (r[gx, gz] || forcedDry[gx, gz]) continue;
                    int wetNeighbors = 0;
                    for (int i = 0; i < 4; i++)
                    {
                        int nx = gx + OrthoDx[i];
                        int nz = gz + OrthoDz[i];
                        if ((uint)nx >= (uint)w || (uint)nz >= (uint)d) continue;
                        if (r[nx, nz]) wetNeighbors++;
                    }
                    if (wetNeighbors >= 3) r[gx, gz] = true;
                }
            }
            return r;
        }

        /// <summary>
        /// Finds the closest pair of rim cells between two basins. It falls back to all cells when
        /// a rim list is empty, and to the centres when nothing is compared. Lists are sampled with
        /// a stride that leaves about 24 or more samples each, so 100 rim cells use every 4th.
        /// </summary>
        private static void PickClosestRimPair(LakeBasin a, LakeBasin b, out GridPt rimA, out GridPt rimB)
        {
            rimA = new GridPt(a.CenterX, a.CenterZ);
            rimB = new GridPt(b.CenterX, b.CenterZ);
            float best = float.MaxValue;
            List<GridPt> ra = a.RimCells.Count > 0 ? a.RimCells : a.Cells;
            List<GridPt> rb = b.RimCells.Count > 0 ? b.RimCells : b.Cells;
            int stepA = Math.Max(1, ra.Count / 24);
            int stepB = Math.Max(1, rb.Count / 24);
            for (int ia = 0; ia < ra.Count; ia += stepA)
            {
                for (int ib = 0; ib < rb.Count; ib += stepB)
                {
                    float dx = ra[ia].X - rb[ib].X;
                    float dz = ra[ia].Z - rb[ib].Z;
                    float sq = dx * dx + dz * dz;
                    if (sq < best) { best = sq; rimA = ra[ia]; rimB = rb[ib]; }
                }
            }
        }

        /// <summary>
        /// Scans every rim cell for the one nearest the target, falling back to all cells and then
        /// to the centre.
        /// </summary>
        private static GridPt PickRimClosestTo(LakeBasin lake, GridPt target)
        {
            List<GridPt> rim = lake.RimCells.Count > 0 ? lake.RimCells : lake.Cells;
            GridPt best = new GridPt(lake.CenterX, lake.CenterZ);
            float bestD = float.MaxValue;
            for (int i = 0; i < rim.Count; i++)
            {
                float dx = rim[i].X - target.X;
                float dz = rim[i].Z - target.Z;
                float sq = dx * dx + dz * dz;
                if (sq < bestD) { bestD = sq; best = rim[i]; }
            }
            return best;
        }

        /// <summary>
        /// Share of flooded border cells, with corners counted once through the top and bottom
        /// rows. A 10 by 10 map has 36 border cells, so 20 flooded cells are needed to reach 55
        /// percent.
        /// </summary>
        private static bool AreBordersMostlyFlooded(bool[,] isWater, int w, int d)
        {
            int total = 0, wet = 0;
            for (int gx = 0; gx < w; gx++) { total += 2; if (isWater[gx, 0]) wet++; if (isWater[gx, d - 1]) wet++; }
            for (int gz = 1; gz < d - 1; gz++) { total += 2; if (isWater[0, gz]) wet++; if (isWater[w - 1, gz]) wet++; }
            return total > 0 && (float)wet / (float)total >= 0.55f;
        }

        /// <summary>
        /// Repeated 3 by 3 blur with weights 4 for the centre, 2 orthogonal and 1 diagonal. It
        /// divides by the weights actually inside the map, so borders are not pulled toward zero. A
        /// single 10 surrounded by zeros becomes 40 / 16 = 2.5 after one pass. The source is
        /// cloned, and two buffers swap roles each pass.
        /// </summary>
        private static float[,] ComputeMacroSmoothedField(float[,] src, int w, int d, int passes)
        {
            float[,] buffer = (float[,])src.Clone();
            float[,] temp = new float[w, d];

            for (int pass = 0; pass < passes; pass++)
            {
                for (int gz = 0; gz < d; gz++)
                {
                    for (int gx = 0; gx < w; gx++)
                    {
                        float s = 0f;
                        float sw = 0f;
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            int nz = gz + dz;
                            if ((uint)nz >= (uint)d) continue;
                            for (int dx = -1; dx <= 1; dx++)
                            {
                                int nx = gx + dx;
                                if ((uint)nx >= (uint)w) continue;
                                float weight = (dx == 0 && dz == 0) ? 4f : (dx == 0 || dz == 0) ? 2f : 1f;
                                s += buffer[nx, nz] * weight;
                                sw += weight;
                            }
                        }
                        temp[gx, gz] = s / sw;
                    }
                }
                float[,] swap = buffer; buffer = temp; temp = swap;
            }
            return buffer;
        }

        /// <summary>
        /// Grid coordinate; Z is the second array index.
        /// </summary>
        private struct GridPt
        {
            public int X;
            public int Z;
            public GridPt(int x, int z) { X = x; Z = z; }
        }

        /// <summary>
        /// One placed water body: its centre, its level (which lake chaining may lower), all its
        /// cells and the subset on the shore.
        /// </summary>
        private sealed class LakeBasin
        {
            public int CenterX, CenterZ, LakeStep;
            public List<GridPt> Cells = new List<GridPt>();
            public List<GridPt> RimCells = new List<GridPt>();
        }

        /// <summary>
        /// Binary min-heap of cell indices keyed by float priority. It has no decrease-key, so
        /// callers push a cell again with a better priority and skip stale pops. Capacity starts at
        /// 64 or more and doubles when full.
        /// </summary>
        private sealed class MinHeap
        {
            private int[] nodes;
            private float[] priorities;
            private int count;
            public int Count => count;

            public MinHeap(int initialCapacity)
            {
                int capacity = Math.Max(64, initialCapacity);
                nodes = new int[capacity];
                priorities = new float[capacity];
            }

            /// <summary>
            /// Clear only resets the count, and the storage is reused.
            /// </summary>
            public void Clear() { count = 0; }

            public void Push(int node, float priority)
            {
                if (count == nodes.Length)
                {
                    int newSize = nodes.Length * 2;
                    Array.Resize(ref nodes, newSize);
                    Array.Resize(ref priorities, newSize);
                }

                // Sift-up: the new entry moves up while its parent has a larger priority.
                int i = count++;
                nodes[i] = node;
                priorities[i] = priority;

                while (i > 0)
                {
                    int p = (i - 1) >> 1;
                    if (priorities[p] <= priorities[i]) break;
                    Swap(i, p);
                    i = p;
                }
            }

            /// <summary>
            /// Callers check Count first. The last entry replaces the root and sifts down.
            /// </summary>
            public int Pop(out float priority)
            {
                int result = nodes[0];
                priority = priorities[0];

                int last = --count;
                if (last > 0)
                {
                    nodes[0] = nodes[last];
                    priorities[0] = priorities[last];
                    SiftDown(0);
                }

                return result;
            }

            private void SiftDown(int i)
            {
                while (true)
                {
                    int left = (i << 1) + 1;
                    if (left >= count) break;
                    int right = left + 1;
                    int smallest = (right < count && priorities[right] < priorities[left]) ? right : left;
                    if (priorities[i] <= priorities[smallest]) break;
                    Swap(i, smallest);
                    i = smallest;
                }
            }

            private void Swap(int a, int b)
            {
                int tempNode = nodes[a];
                nodes[a] = nodes[b];
                nodes[b] = tempNode;

                float tempPriority = priorities[a];
                priorities[a] = priorities[b];
                priorities[b] = tempPriority;
            }
        }
    }
}
