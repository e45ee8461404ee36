/*
 * Plans and shapes roads on a grid of height steps: Generate copies terrain heights into a
 * RoadNetworkResult, optionally traces automatic roads, merges a painted override mask, and then
 * reshapes road and nearby cells. Automatic roads are built by picking anchor cells on borders or
 * in interior regions, scoring every cell for steepness, height, meander noise and water
 * proximity, and joining anchors with A* searches; the found paths are smoothed and rasterised
 * into one shared centerline grid, which is then widened. Later segments find earlier centerline
 * cells cheaper, so spokes tend to merge. Elevation works in stages: thin the road mask to a
 * skeleton graph, average and grade-limit heights along it, project those heights back onto road
 * cells, and blend shoulders outward over a distance field. The A* scratch arrays and heap are
 * shared across segments and invalidated by an incrementing stamp rather than cleared.
 */
using System;
using System.Collections.Generic;
using TSTerrainGenerator.UI;

namespace TSTerrainGenerator.Core
{
    /// <summary>Generates an auto-road network and merges manual paint overlay.</summary>
    public static partial class RoadGenerator
    {
        /// <summary>8-connected neighbour offsets: four orthogonal, then four diagonal.</summary>
        private static readonly int[] Dir8Dx  = { 0, 1, 0, -1, 1, 1, -1, -1 };
        private static readonly int[] Dir8Dz  = { 1, 0, -1, 0, 1, -1, -1, 1 };
        /// <summary>
        /// Distance moved by each Dir8 direction: 1 for orthogonal steps, the square root of two
        /// for diagonals. Dividing a height difference by it turns it into a slope per unit
        /// distance, and adding it in the Dijkstra expansions below gives near-Euclidean path
        /// distances (two diagonal steps count about 2.83, not 2).
        /// </summary>
        private static readonly float[] Dir8StepLen = { 1f, 1f, 1f, 1f, 1.41421356f, 1.41421356f, 1.41421356f, 1.41421356f };
        /// <summary>
        /// Neighbour offsets in rotational order, starting at +z and turning toward +x, unlike
        /// Dir8, which lists the orthogonal directions before the diagonals.
        /// </summary>
        private static readonly int[] Ring8Dx = { 0, 1, 1, 1, 0, -1, -1, -1 };
        private static readonly int[] Ring8Dz = { 1, 1, 0, -1, -1, -1, 0, 1 };

        /// <summary>
        /// Integer cell coordinate, X along the first array dimension and Z along the second.
        /// Wherever a cell is used as a heap node or a flat array index it is flattened as Z *
        /// width + X, and recovered with % and /.
        /// </summary>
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
        /// Binary min-heap of integer node ids keyed by float priorities, kept in two parallel
        /// arrays. It has no decrease-key and no duplicate check: every caller pushes a node again
        /// when its distance improves and, on popping, skips entries whose priority is above the
        /// best distance already stored for that node. The heap may therefore hold several entries
        /// per node, and it grows as needed.
        /// </summary>
        private sealed class MinHeap
        {
            private int[] _nodes;
            private float[] _priorities;
            private int _count;

            public int Count => _count;

            public MinHeap(int initialCapacity)
            {
                // Starts with at least 64 slots whatever the caller asks for; growth in Push
                // doubles from there, so the reserve passed by callers only saves early resizes.
                var cap = Math.Max(64, initialCapacity);
                _nodes = new int[cap];
                _priorities = new float[cap];
                _count = 0;
            }

            /// <summary>
            /// Drops all entries by resetting the count while keeping the arrays, so one heap can
            /// serve successive searches without reallocating.
            /// </summary>
            public void Clear()
            {
                _count = 0;
            }

            /// <summary>
            /// Appends at the end and sifts up. The comparison uses &lt;=, so an entry with the
            /// same priority as its parent stays below it and ties are never swapped.
            /// </summary>
            public void Push(int node, float priority)
            {
                if (_count == _nodes.Length)
                {
                    var newCap = _nodes.Length * 2;
                    Array.Resize(ref _nodes, newCap);
                    Array.Resize(ref _priorities, newCap);
                }

                var i = _count++;
                _nodes[i] = node;
                _priorities[i] = priority;

                while (i > 0)
                {
                    var parent = (i - 1) >> 1;
                    if (_priorities[parent] <= _priorities[i])
                        break;
                    Swap(i, parent);
                    i = parent;
                }
            }

            /// <summary>
            /// Removes the root, moves the last entry into its place and sifts it down. It does not
            /// check for emptiness; every caller tests Count &gt; 0 before calling.
            /// </summary>
            public int Pop(out float priority)
            {
                var node = _nodes[0];
                priority = _priorities[0];
                var last = --_count;
                if (last > 0)
                {
                    _nodes[0] = _nodes[last];
                    _priorities[0] = _priorities[last];
                    SiftDown(0);
                }

                return node;
            }

            /// <summary>
            /// The right child is chosen only when strictly smaller than the left; the loop stops
            /// once the parent is no larger than that child or has no child inside the count.
            /// </summary>
            private void SiftDown(int i)
            {
                for (;;)
                {
                    var left = (i << 1) + 1;
                    if (left >= _count) break;
                    var right = left + 1;
                    var smallest = right < _count && _priorities[right] < _priorities[left] ? right : left;
                    if (_priorities[i] <= _priorities[smallest])
                        break;
                    Swap(i, smallest);
                    i = smallest;
                }
            }

            private void Swap(int a, int b)
            {
                var ni = _nodes[a];
                _nodes[a] = _nodes[b];
                _nodes[b] = ni;
                var pr = _priorities[a];
                _priorities[a] = _priorities[b];
                _priorities[b] = pr;
            }
        }

        /// <summary>
        /// The four map edges as the border lookups below map them: West is x = 0, East is x =
        /// width - 1, South is z = 0 and North is z = depth - 1.
        /// </summary>
        private enum BorderSide
        {
            West,
            East,
            South,
            North
        }

        /// <summary>
        /// One direction of a bridge jump: the flattened index of the far bank cell and the fixed
        /// path cost of the crossing. Each crossing is stored twice, once under each bank cell, so
        /// searches can use it either way.
        /// </summary>
        private struct BridgePortalEdge
        {
            public int TargetIdx;
            public float Cost;
        }

        /// <summary>
        /// Returns a result whose FinalStepFloat always holds terrain heights; road masks, cut/fill
        /// and shoulders are filled only when roads are enabled, some source of roads exists and at
        /// least one road cell survives the painted mask. The water mask is indexed with the height
        /// field's coordinates throughout, so it must have the same dimensions.
        /// </summary>
        public static RoadNetworkResult Generate(
            TerrainGenSettings settings,
            float[,] combinedNormalizedHeight,
            bool[,] waterMask,
            TerrainPaintOverlay overlay,
            float[,] precomputedStepFloat = null)
        {
            // The first array dimension is x (width) and the second is z (depth); every grid in
            // this class follows that order.
            var width = combinedNormalizedHeight.GetLength(0);
            var depth = combinedNormalizedHeight.GetLength(1);
            var result = new RoadNetworkResult(width, depth);

            // A precomputed step field is used only when its dimensions match the height field
            // exactly; any mismatch silently falls back to scaling the normalised heights.
            var usePrecomputed = precomputedStepFloat != null &&
                                 precomputedStepFloat.GetLength(0) == width &&
                                 precomputedStepFloat.GetLength(1) == depth;

            // The fallback multiplies the normalised height by the step count, e.g. 0.5 with
            // MaxElevationSteps 20 gives 10 steps. A negative setting is clamped to 0, which puts
            // every cell at height 0.
            var maxSteps = Math.Max(0, settings.MaxElevationSteps);
            for (var z = 0; z < depth; z++)
            for (var x = 0; x < width; x++)
                result.FinalStepFloat[x, z] = usePrecomputed
                    ? precomputedStepFloat[x, z]
                    : combinedNormalizedHeight[x, z] * maxSteps;

            // With roads disabled, or with no auto layout and no painted edits, the result carries
            // only the copied heights and every road mask keeps its initial value.
            if (!settings.EnableRoads)
                return result;

            var hasAuto = settings.AutoRoadLayout != AutoRoadLayout.None;
            var hasManualEdits = overlay != null && overlay.HasRoadEdits;

            if (!hasAuto && !hasManualEdits)
                return result;

            // Single-cell-wide path marks shared by every auto-road segment; they are widened into
            // IsAutoRoad first, so the painted mask below acts on the widened road.
            var centerline = new bool[width, depth];
            if (hasAuto)
            {
                BuildAutoRoadCenterlines(settings, combinedNormalizedHeight, result.FinalStepFloat, waterMask, centerline, width, depth);
                ExpandCenterlineToWidth(centerline, result.IsAutoRoad, width, depth, settings.RoadWidthCells);
            }

            var roadCount = 0;
            // The painted mask is honoured only when its grid size equals this grid; otherwise
            // every cell behaves as unpainted.
            var hasManualMask = overlay != null
                                && overlay.ManualRoadMask != null
                                && overlay.Width2x2 == width
                                && overlay.Depth2x2 == depth;

            for (var z = 0; z < depth; z++)
            for (var x = 0; x < width; x++)
            {
                var overlayVal = hasManualMask ? overlay.ManualRoadMask[x, z] : (byte)0;
                bool roadCell;
                var manualRoad = false;

                // Mask value 2 erases a road even where the auto layout put one, 1 forces a road
                // and marks it as manual, and any other value, 0 included, keeps the auto-road
                // decision. For example, a cell on the auto road painted with 2 ends up as plain
                // terrain and is not counted.
                if (overlayVal == 2)
                {
                    roadCell = false;
                }
                else if (overlayVal == 1)
                {
                    roadCell = true;
                    manualRoad = true;
                }
                else
                {
                    roadCell = result.IsAutoRoad[x, z];
                }

                result.IsRoad[x, z] = roadCell;
                result.IsManualRoad[x, z] = manualRoad;

                if (roadCell)
                    roadCount++;
            }

            // The count sizes the road-cell list later on; HasAnyRoads gates the elevation pass,
            // so a network fully erased by paint leaves terrain heights untouched.
            result.RoadCellCount = roadCount;
            result.HasAnyRoads = roadCount > 0;

            if (!result.HasAnyRoads)
                return result;

            ApplyRoadElevationAndShoulders(settings, result, waterMask, width, depth);
            return result;
        }

        /// <summary>
        /// Fills the centerline grid for the chosen layout. It first builds the inputs every search
        /// shares: a blurred macro height field, distance to water, the minimum water clearance,
        /// per-cell steepness and a per-cell base cost, plus optional bridge portals. The layout
        /// switch then picks anchor cells and joins them with RunAStarSegment, which writes into
        /// the same centerline grid in call order.
        /// </summary>
        private static void BuildAutoRoadCenterlines(
            TerrainGenSettings settings,
            float[,] normHeight,
            float[,] stepField,
            bool[,] waterMask,
            bool[,] centerline,
            int w,
            int d)
        {
            // Meander noise is seeded from the map seed mixed with a fixed value, so the same seed
            // always gives the same road wiggles.
            var noise = new PerlinNoise2D(settings.Seed ^ 0x4A3C_91B7);
            // The noise scale follows map size with a floor of 8 cells, e.g. a 100 by 60 map gives
            // 60 * 0.24 = 14.4, while maps whose smaller side is under about 34 cells stay at 8.
            var slowScale = Math.Max(8f, Math.Min(w, d) * 0.24f);
            // The winding layout boosts meander by 45% with a floor of 0.45, e.g. a setting of 0.2
            // becomes max(0.45, 0.29) = 0.45 and 0.5 becomes 0.725; other layouts use the setting
            // unchanged.
            var meanderStrength = settings.AutoRoadLayout == AutoRoadLayout.WindingValleyPath
                ? Math.Max(0.45f, settings.RoadMeanderStrength * 1.45f)
                : settings.RoadMeanderStrength;

            // Four passes of the weighted 3 by 3 blur give a broad height trend; its min and max
            // are found next so heights can be normalised into 0..1 below.
            var macroStep = ComputeMacroSmoothedField(stepField, w, d, 4);
            float minM = float.MaxValue;
            float maxM = float.MinValue;
            for (var gz = 0; gz < d; gz++)
            for (var gx = 0; gx < w; gx++)
            {
                var v = macroStep[gx, gz];
                if (v < minM) minM = v;
                if (v > maxM) maxM = v;
            }
            // The range is floored at 1 step, which avoids dividing by zero on flat maps and keeps
            // gentle maps from being stretched to the full 0..1 span; a map whose blurred heights
            // vary by only 0.4 normalises to at most 0.4.
            var macroRange = Math.Max(1f, maxM - minM);

            var total = w * d;

            // Multi-source Dijkstra over 8 neighbours gives each cell its path distance to the
            // nearest water cell, with water cells at 0. Cells never reached keep 999, which
            // happens only when the map has no water, and then every clearance test below passes.
            var waterDist = new float[w, d];
            var waterHeap = new MinHeap(Math.Min(4096, total));
            var hasWater = false;

            for (var z = 0; z < d; z++)
            for (var x = 0; x < w; x++)
            {
                if (waterMask[x, z])
                {
                    waterDist[x, z] = 0f;
                    waterHeap.Push(z * w + x, 0f);
                    hasWater = true;
                }
                else
                {
                    waterDist[x, z] = 999f;
                }
            }

            if (hasWater)
            {
                while (waterHeap.Count > 0)
                {
                    var node = waterHeap.Pop(out var pr);
                    var cx = node % w;
                    var cz = node / w;
                    // Skips stale heap entries left behind when a cell's distance improved after
                    // being pushed; the small tolerance absorbs float noise.
                    if (pr > waterDist[cx, cz] + 1e-4f) continue;
                    for (var k = 0; k < 8; k++)
                    {
                        var nx = cx + Dir8Dx[k];
                        var nz = cz + Dir8Dz[k];
                        if ((uint)nx >= (uint)w || (uint)nz >= (uint)d) continue;
                        var nd = pr + Dir8StepLen[k];
                        // Only distances better by more than the tolerance are recorded and
                        // pushed, which bounds how often a cell re-enters the heap.
                        if (nd + 1e-4f >= waterDist[nx, nz]) continue;
                        waterDist[nx, nz] = nd;
                        waterHeap.Push(nz * w + nx, nd);
                    }
                }
            }

            // Road width clamped to 1..3 cells; it drives both the clearance kept from water and
            // the lane footprint checked for bridges.
            var width = Math.Clamp(settings.RoadWidthCells, 1, 3);
            // Clearance from water is 5.15 cells for one-cell roads and 6.45 for wider ones,
            // capped at 28% of the smaller map side but never below 2.5. For a 20 by 20 map with a
            // 2-wide road this is min(6.45, max(2.5, 5.6)) = 5.6; on a 10 by 10 map it is 2.8.
            // Without water it is 0, so no cell counts as too close.
            var clearanceExtra = width == 1 ? 0.15f : 1.45f;
            var preferredClearance = 5f + clearanceExtra;
            var minWaterClearance = hasWater
                ? Math.Min(preferredClearance, Math.Max(2.5f, Math.Min(w, d) * 0.28f))
                : 0f;

            var localMaxGrad = new float[w, d];
            var cellCost = new float[total];
            // Slope avoidance clamped to 0..1 scales every terrain penalty through gradMul, from
            // 0.22 at 0 up to 1.0 at 1; the same factor is handed to the bridge and A* costs as
            // effAvoid.
            var effLow = PerlinNoise2D.Clamp01(settings.RoadSlopeAvoidance);
            var gradMul = 0.22f + effLow * 0.78f;

            for (var gz = 0; gz < d; gz++)
            {
                var isBorderRow = gz == 0 || gz == d - 1;
                for (var gx = 0; gx < w; gx++)
                {
                    var idx = gz * w + gx;
                    var h0 = stepField[gx, gz];
                    float maxGrad = 0f;

                    // Steepest slope to any in-bounds neighbour as step difference per unit
                    // distance, so a diagonal rise of 2 steps counts as about 1.41.
                    for (var k = 0; k < 8; k++)
                    {
                        var nx = gx + Dir8Dx[k];
                        var nz = gz + Dir8Dz[k];
                        if ((uint)nx >= (uint)w || (uint)nz >= (uint)d) continue;
                        var g = Math.Abs(stepField[nx, nz] - h0) / Dir8StepLen[k];
                        if (g > maxGrad) maxGrad = g;
                    }

                    localMaxGrad[gx, gz] = maxGrad;

                    // Base cost starts at 1 and fractal noise adds a slowly varying surcharge, so
                    // paths bend around cheaper patches; with meander 0.45 and noise 0.5 the base
                    // becomes about 1.59.
                    var n = noise.SampleFbm01(gx, gz, slowScale, 2, 0.5f, 2f);
                    float c = 1f + n * meanderStrength * 2.6f;

                    // High ground in the broad trend costs more, growing faster than linearly: at
                    // normalised height 0.5 the surcharge is gradMul * (1.5 + 2.125) = 3.625 *
                    // gradMul.
                    var mn = PerlinNoise2D.Clamp01((macroStep[gx, gz] - minM) / macroRange);
                    c += gradMul * (mn * 3f + mn * mn * 8.5f);

                    // Above 0.76 of the range a steep extra term applies: at the very top t is 1
                    // and the cell gains another 58 * gradMul.
                    if (mn > 0.76f)
                    {
                        var t = (mn - 0.76f) / 0.24f;
                        c += gradMul * t * t * 58f;
                    }

                    // Cells whose steepest slope exceeds 0.95 steps per cell pay a linear plus
                    // quadratic surcharge, and from 2.1 on a further quadratic term measured from
                    // 2. For maxGrad 2.5, ex = 1.55 adds 18.6 + 67.27 and ex2 = 0.5 adds 16.25,
                    // about 102 * gradMul in total.
                    if (maxGrad > 0.95f)
                    {
                        var ex = maxGrad - 0.95f;
                        c += gradMul * (ex * 12f + ex * ex * 28f);
                        if (maxGrad >= 2.1f)
                        {
                            var ex2 = maxGrad - 2f;
                            c += gradMul * ex2 * ex2 * 65f;
                        }
                    }

                    // A band 2.5 cells wide just outside the clearance costs up to 3.2 extra,
                    // fading quadratically: at the clearance edge t is 1 (+3.2), halfway out t is
                    // 0.5 (+0.8). Cells inside the clearance get nothing here because the search
                    // enters them only to climb out (see the neighbour test in RunAStarSegment).
                    var wd = waterDist[gx, gz];
                    if (wd >= minWaterClearance && wd < minWaterClearance + 2.5f)
                    {
                        var t = 1f - (wd - minWaterClearance) / 2.5f;
                        c += t * t * 3.2f;
                    }

                    // Edge rows and columns cost 0.65 more, which discourages paths from running
                    // along the map border.
                    if (isBorderRow || gx == 0 || gx == w - 1)
                        c += 0.65f;

                    cellCost[idx] = c;
                }
            }

            // Portals exist only when there is water and bridges are allowed; with null portals
            // the search never jumps water and must route around it or stop short.
            Dictionary<int, List<BridgePortalEdge>> bridgePortals = null;
            if (hasWater && settings.RoadAllowBridgesOverWater)
            {
                bridgePortals = BuildOrthogonalBridgePortals(waterMask, waterDist, stepField, localMaxGrad, minWaterClearance, width, gradMul, w, d);
            }

            // Search scratch shared by every segment of the layout. Instead of clearing these
            // arrays between searches, each search bumps stamp; a cell's gScore and cameFrom count
            // only when its visitStamp matches, and the cell is closed only when its closedStamp
            // matches.
            var gScore = new float[total];
            var cameFrom = new int[total];
            var viaPortal = new bool[total];
            var visitStamp = new int[total];
            var closedStamp = new int[total];
            var heap = new MinHeap(Math.Min(4096, total));
            var stamp = 0;

            // These local functions rescan a border every time they are called; the layouts below
            // call each one at most a few times.
            bool borderMostlyWaterWest() => IsBorderMostlyWater(BorderSide.West, waterMask, waterDist, minWaterClearance, w, d);
            bool borderMostlyWaterEast() => IsBorderMostlyWater(BorderSide.East, waterMask, waterDist, minWaterClearance, w, d);
            bool borderMostlyWaterSouth() => IsBorderMostlyWater(BorderSide.South, waterMask, waterDist, minWaterClearance, w, d);
            bool borderMostlyWaterNorth() => IsBorderMostlyWater(BorderSide.North, waterMask, waterDist, minWaterClearance, w, d);

            switch (settings.AutoRoadLayout)
            {
                case AutoRoadLayout.SingleThroughRoad:
                {
                    // A through road runs along the longer axis, with square maps choosing by seed
                    // parity. The axis flips only when one of its own endpoints is mostly water
                    // while neither end of the other axis is; if both axes have wet borders the
                    // first choice stands.
                    var horizontal = w > d || (w == d && (settings.Seed & 1) == 0);
                    if (horizontal && (borderMostlyWaterWest() || borderMostlyWaterEast()) && !(borderMostlyWaterSouth() || borderMostlyWaterNorth()))
                        horizontal = false;
                    else if (!horizontal && (borderMostlyWaterSouth() || borderMostlyWaterNorth()) && !(borderMostlyWaterWest() || borderMostlyWaterEast()))
                        horizontal = true;

                    GridPoint a;
                    GridPoint b;
                    if (horizontal)
                    {
                        // Each endpoint gets its own salt, so the random jitter in its score
                        // differs from the other end's even on a symmetric map.
                        a = PickBestBorderPoint(BorderSide.West, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, salt: 11);
                        b = PickBestBorderPoint(BorderSide.East, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, salt: 29);
                    }
                    else
                    {
                        a = PickBestBorderPoint(BorderSide.South, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, salt: 13);
                        b = PickBestBorderPoint(BorderSide.North, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, salt: 31);
                    }

                    // One search joins the two borders; if the far side is unreachable the path
                    // still runs to the closest dry cell the search found.
                    RunAStarSegment(a, b, stepField, macroStep, cellCost, waterDist, minWaterClearance, bridgePortals, gradMul, w, d, gScore, cameFrom, viaPortal, visitStamp, closedStamp, heap, ref stamp, centerline);
                    break;
                }
                // Four spokes from a central hub. A mostly-water side gets its endpoint from
                // PickDryCoastalLanding, on the first dry land walking inland from that side,
                // instead of on the border itself.
                case AutoRoadLayout.Crossroads:
                {
                    var hub = PickCentralHub(normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, w, d);
                    var sides = new[] { BorderSide.West, BorderSide.East, BorderSide.South, BorderSide.North };
                    var hasLandlocked = new[]
                        {
                            borderMostlyWaterWest(),
                            borderMostlyWaterEast(),
                            borderMostlyWaterSouth(),
                            borderMostlyWaterNorth()
                        };
                    for (var si = 0; si < 4; si++)
                    {
                        var side = sides[si];
                        GridPoint end;
                        if (hasLandlocked[si])
                        {
                            end = PickDryCoastalLanding(side, hub, normHeight, localMaxGrad, waterDist, minWaterClearance, settings, w, d);
                        }
                        else
                        {
                            int[] salts = { 17, 37, 53, 71 };
                            end = PickBestBorderPoint(side, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, salt: salts[si]);
                        }

                        // Spokes run in West, East, South, North order; later searches find
                        // earlier centerline cells cheaper, so spokes often share road near the
                        // hub.
                        RunAStarSegment(hub, end, stepField, macroStep, cellCost, waterDist, minWaterClearance, bridgePortals, gradMul, w, d, gScore, cameFrom, viaPortal, visitStamp, closedStamp, heap, ref stamp, centerline);
                    }

                    break;
                }
                // Three spokes from the hub. Sides are ordered West, North, East, South; the first
                // mostly-water side is the one dropped, or, with no wet side, the seed picks it.
                case AutoRoadLayout.ForkThreeWay:
                {
                    var hub = PickCentralHub(normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, w, d);
                    var sides = new[] { BorderSide.West, BorderSide.North, BorderSide.East, BorderSide.South };
                    var hasLandlocked = new[]
                        {
                            borderMostlyWaterWest(),
                            borderMostlyWaterNorth(),
                            borderMostlyWaterEast(),
                            borderMostlyWaterSouth()
                        };

                    var skippedIndex = -1;
                    for (var i = 0; i < 4; i++)
                    {
                        if (hasLandlocked[i])
                        {
                            skippedIndex = i;
                            break;
                        }
                    }

                    // The double modulo keeps the index in 0..3 for negative seeds, e.g. seed -3
                    // gives (-3 + 4) % 4 = 1, dropping North.
                    if (skippedIndex < 0)
                        skippedIndex = ((settings.Seed % 4) + 4) % 4;

                    for (var oi = 0; oi < 4; oi++)
                    {
                        if (oi == skippedIndex)
                            continue;
                        // Only the first wet side is dropped, so any other mostly-water side still
                        // gets a spoke, ending at a coastal landing.
                        var start = hasLandlocked[oi]
                            ? PickDryCoastalLanding(sides[oi], hub, normHeight, localMaxGrad, waterDist, minWaterClearance, settings, w, d)
                            : PickBestBorderPoint(sides[oi], normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, salt: 19 + oi * 23);
                        // Searches here run from the outer endpoint to the hub, the reverse of
                        // Crossroads; the overshoot term depends on which end is the start, so the
                        // chosen path can differ.
                        RunAStarSegment(start, hub, stepField, macroStep, cellCost, waterDist, minWaterClearance, bridgePortals, gradMul, w, d, gScore, cameFrom, viaPortal, visitStamp, closedStamp, heap, ref stamp, centerline);
                    }

                    break;
                }
                // A three-leg route: border start, an interior waypoint, a second interior
                // waypoint, border end. The two border points sit in opposite portions of their
                // edges and the waypoints in opposite halves of the depth range, which forces an
                // S-shaped route; seed parity mirrors the pattern.
                case AutoRoadLayout.WindingValleyPath:
                {
                    var swap = (settings.Seed & 1) != 0;

                    var side1 = BorderSide.West;
                    var side2 = BorderSide.East;
                    // The route turns to run between south and north only when an east or west
                    // border is mostly water and neither the south nor the north border is.
                    if ((borderMostlyWaterWest() || borderMostlyWaterEast()) && !(borderMostlyWaterSouth() || borderMostlyWaterNorth()))
                    {
                        side1 = BorderSide.South;
                        side2 = BorderSide.North;
                    }

                    GridPoint t1Start;
                    GridPoint t1End;
                    GridPoint t2Start;
                    GridPoint t2End;
                    if (!swap)
                    {
                        t1Start = PickCornerBorderPoint(side1, 0.12f, 0.44f, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, salt: 41);
                        t1End = PickCornerBorderPoint(side2, 0.56f, 0.88f, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, salt: 67);
                        t2Start = PickRegionValleyPoint(0.24f, 0.46f, 0.52f, 0.84f, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, w, d);
                        t2End = PickRegionValleyPoint(0.54f, 0.76f, 0.16f, 0.48f, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, w, d);
                    }
                    else
                    {
                        t1Start = PickCornerBorderPoint(side1, 0.56f, 0.88f, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, salt: 43);
                        t1End = PickCornerBorderPoint(side2, 0.12f, 0.44f, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, salt: 73);
                        t2Start = PickRegionValleyPoint(0.24f, 0.46f, 0.16f, 0.48f, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, w, d);
                        t2End = PickRegionValleyPoint(0.54f, 0.76f, 0.52f, 0.84f, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, w, d);
                    }

                    // Legs are searched in order, so the second and third legs can reuse cells
                    // already marked by earlier legs at reduced cost.
                    RunAStarSegment(t1Start, t2Start, stepField, macroStep, cellCost, waterDist, minWaterClearance, bridgePortals, gradMul, w, d, gScore, cameFrom, viaPortal, visitStamp, closedStamp, heap, ref stamp, centerline);
                    RunAStarSegment(t2Start, t2End, stepField, macroStep, cellCost, waterDist, minWaterClearance, bridgePortals, gradMul, w, d, gScore, cameFrom, viaPortal, visitStamp, closedStamp, heap, ref stamp, centerline);
                    RunAStarSegment(t2End, t1End, stepField, macroStep, cellCost, waterDist, minWaterClearance, bridgePortals, gradMul, w, d, gScore, cameFrom, viaPortal, visitStamp, closedStamp, heap, ref stamp, centerline);
                    break;
                }
            }
        }

        /// <summary>
        /// Four orthogonal offsets in the same order as the first four entries of Dir8: +z, +x, -z,
        /// -x.
        /// </summary>
        private static readonly int[] OrthoDx = { 0, 1, 0, -1 };
        private static readonly int[] OrthoDz = { 1, 0, -1, 0 };

        /// <summary>
        /// Finds short straight water crossings and returns them as cost-weighted jumps between dry
        /// bank cells. It scans each row for runs of water along x, then each column for runs along
        /// z. A run qualifies only if it is at most 6 cells long, water extends beyond the row on
        /// both sides of the run's middle, both jump endpoints lie approachLen cells beyond the
        /// banks and clear the water clearance, and every lane of the road footprint is dry on the
        /// approaches.
        /// </summary>
        private static Dictionary<int, List<BridgePortalEdge>> BuildOrthogonalBridgePortals(
            bool[,] waterMask, float[,] waterDist, float[,] stepField, float[,] localMaxGrad,
            float minWaterClearance, int roadWidthCells, float effAvoid, int w, int d)
        {
            var portals = new Dictionary<int, List<BridgePortalEdge>>(64);

            // Adds one crossing in both directions. Cost grows with distance, water span and
            // slope; for a 3-cell span with approachLen 7 the endpoints are 16 cells apart, giving
            // 16 * 1.85 + 3 * 14.5 = 73.1 before the slope terms, which effAvoid scales.
            void AddPortal(int gx, int gz, int tx, int tz, int waterSpan)
            {
                var a = gz * w + gx;
                var b = tz * w + tx;
                var manhattan = Math.Abs(tx - gx) + Math.Abs(tz - gz);
                var stepDelta = Math.Abs(stepField[tx, tz] - stepField[gx, gz]);
                var maxGradEndpoints = 0.5f * (localMaxGrad[gx, gz] + localMaxGrad[tx, tz]);
                var cost = manhattan * 1.85f
                         + waterSpan * 14.5f
                         + effAvoid * (stepDelta * 4.5f + maxGradEndpoints * 5f);

                // A bank cell can own several crossings (one from its row, one from its column, or
                // spans sharing an endpoint), so edges are kept in a list per cell; repeated pairs
                // are not merged.
                if (!portals.TryGetValue(a, out var edgesA))
                {
                    edgesA = new List<BridgePortalEdge>(2);
                    portals[a] = edgesA;
                }

                edgesA.Add(new BridgePortalEdge { TargetIdx = b, Cost = cost });

                if (!portals.TryGetValue(b, out var edgesB))
                {
                    edgesB = new List<BridgePortalEdge>(2);
                    portals[b] = edgesB;
                }

                edgesB.Add(new BridgePortalEdge { TargetIdx = a, Cost = cost });
            }

            const int maxWaterSpan = 6;
            // Endpoints stand at least 3 cells, or the clearance rounded up, beyond each bank,
            // e.g. clearance 6.45 gives 7, which places both ends where the search may stand.
            var approachLen = Math.Max(3, (int)Math.Ceiling(minWaterClearance));
            // Lane offsets matching the widened road footprint: one-cell roads check only the
            // crossing row, two-cell roads add the row on the +1 side, three-cell roads rows
            // -1..+1, the same offsets ExpandCenterlineToWidth stamps.
            var segBottom = roadWidthCells == 3 ? -1 : 0;
            var segTop = roadWidthCells >= 2 ? 1 : 0;

            // Row bounds keep z - 1, z + 1 and every lane offset inside the grid; a depth of 50
            // scans rows 2 through 47.
            for (var z = Math.Max(2, -segBottom + 1); z < d - Math.Max(2, segTop + 1); z++)
            {
                // Runs are found from column 1 to width - 2; after a run is read x already points
                // past it, so a rejected run simply lets the scan continue.
                var x = 1;
                while (x < w - 1)
                {
                    if (!waterMask[x, z])
                    {
                        x++;
                        continue;
                    }

                    var spanStart = x;
                    while (x < w - 1 && waterMask[x, z])
                        x++;
                    var spanEnd = x - 1;
                    var waterSpan = spanEnd - spanStart + 1;
                    if (waterSpan > maxWaterSpan)
                        continue;

                    // The run's middle must have water in one of the three cells of the row below
                    // (z - 1) and one of the three of the row above (z + 1).
                    var midX = (spanStart + spanEnd) / 2;
                    var northWet = waterMask[midX, z - 1] || (midX > 0 && waterMask[midX - 1, z - 1]) || (midX + 1 < w && waterMask[midX + 1, z - 1]);
                    var southWet = waterMask[midX, z + 1] || (midX > 0 && waterMask[midX - 1, z + 1]) || (midX + 1 < w && waterMask[midX + 1, z + 1]);
                    if (!(northWet && southWet))
                        continue;

                    // Endpoints that would fall outside the grid reject the crossing.
                    var left = spanStart - approachLen;
                    var right = spanEnd + approachLen;
                    if (left < 0 || right >= w)
                        continue;

                    // Both endpoints must clear the water clearance, with 0.05 of slack for float
                    // distances.
                    if (waterDist[left, z] + 0.05f < minWaterClearance || waterDist[right, z] + 0.05f < minWaterClearance)
                        continue;

                    // For each lane, cells from the endpoint up to two cells before the water must
                    // be dry, and the bank cell right next to the run in the crossing row must be
                    // dry too. Any wet cell marks the crossing hostile and it is skipped.
                    var hostile = false;
                    for (var segOffset = segBottom; segOffset <= segTop && !hostile; segOffset++)
                    {
                        for (var sx = left; sx <= spanStart - 2; sx++)
                        {
                            if (waterMask[sx, z + segOffset])
                            {
                                hostile = true;
                                break;
                            }
                        }

                        if (waterMask[spanStart - 1, z])
                            hostile = true;

                        for (var sx = spanEnd + 2; sx <= right && !hostile; sx++)
                        {
                            if (waterMask[sx, z + segOffset])
                            {
                                hostile = true;
                                break;
                            }
                        }

                        if (waterMask[spanEnd + 1, z])
                            hostile = true;
                    }

                    if (hostile)
                        continue;

                    // The jump links the two endpoints in this row; the approach and water cells
                    // between them become centerline when the path is rasterised.
                    AddPortal(left, z, right, z, waterSpan);
                }
            }

            // Column pass: the same tests with the axes exchanged, producing crossings along z.
            for (var x = Math.Max(2, -segBottom + 1); x < w - Math.Max(2, segTop + 1); x++)
            {
                var z = 1;
                while (z < d - 1)
                {
                    if (!waterMask[x, z])
                    {
                        z++;
                        continue;
                    }

                    var spanStart = z;
                    while (z < d - 1 && waterMask[x, z])
                        z++;
                    var spanEnd = z - 1;
                    var waterSpan = spanEnd - spanStart + 1;
                    if (waterSpan > maxWaterSpan)
                        continue;

                    var midZ = (spanStart + spanEnd) / 2;
                    var westWet = waterMask[x - 1, midZ] || (midZ > 0 && waterMask[x - 1, midZ - 1]) || (midZ + 1 < d && waterMask[x - 1, midZ + 1]);
                    var eastWet = waterMask[x + 1, midZ] || (midZ > 0 && waterMask[x + 1, midZ - 1]) || (midZ + 1 < d && waterMask[x + 1, midZ + 1]);
                    if (!(westWet && eastWet))
                        continue;

                    var up = spanStart - approachLen;
                    var down = spanEnd + approachLen;
                    if (up < 0 || down >= d)
                        continue;

                    if (waterDist[x, up] + 0.05f < minWaterClearance || waterDist[x, down] + 0.05f < minWaterClearance)
                        continue;

                    var hostile = false;
                    for (var segOffset = segBottom; segOffset <= segTop && !hostile; segOffset++)
                    {
                        for (var sz = up; sz <= spanStart - 2; sz++)
                        {
                            if (waterMask[x + segOffset, sz])
                            {
                                hostile = true;
                                break;
                            }
                        }

                        if (waterMask[x, spanStart - 1])
                            hostile = true;

                        for (var sz = spanEnd + 2; sz <= down && !hostile; sz++)
                        {
                            if (waterMask[x + segOffset, sz])
                            {
                                hostile = true;
                                break;
                            }
                        }

                        if (waterMask[x, spanEnd + 1])
                            hostile = true;
                    }

                    if (hostile)
                        continue;

                    AddPortal(x, up, x, down, waterSpan);
                }
            }

            return portals;
        }

        /// <summary>
        /// Reports whether at least 72% of a border's cells are water or inside the water
        /// clearance, e.g. 36 of 50 cells. With no water the clearance is 0 and distances are 999,
        /// so the result is false.
        /// </summary>
        private static bool IsBorderMostlyWater(
            BorderSide side,
            bool[,] waterMask,
            float[,] waterDist,
            float minWaterClearance,
            int w,
            int d)
        {
            var isEW = side == BorderSide.East || side == BorderSide.West;
            var len = isEW ? d : w;
            int wet = 0;
            for (var k = 0; k < len; k++)
            {
                var bx = side switch
                {
                    BorderSide.East => w - 1,
                    BorderSide.West => 0,
                    _ => k,
                };
                var bz = side switch
                {
                    BorderSide.North => d - 1,
                    BorderSide.South => 0,
                    _ => k,
                };
                if (waterMask[bx, bz] || waterDist[bx, bz] < minWaterClearance)
                    wet++;
            }

            return len > 0 && wet / (float)len >= 0.72f;
        }

        /// <summary>
        /// Chooses an endpoint for a side that is mostly water. It sweeps lines perpendicular to
        /// that side, from 20% to 80% along it, walking inland from the sea side to the first cell
        /// that clears the water clearance. Candidates are scored by height, steepness, sideways
        /// offset from the hub and a small seeded jitter, and the cheapest wins. If no line finds
        /// dry land the hub itself is returned, and the segment search then draws at most the hub
        /// cell.
        /// </summary>
        private static GridPoint PickDryCoastalLanding(
            BorderSide seaSide,
            GridPoint hub,
            float[,] normHeight,
            float[,] localMaxGrad,
            float[,] waterDist,
            float minWaterClearance,
            TerrainGenSettings settings,
            int w,
            int d)
        {
            var useLateralKey = seaSide == BorderSide.West || seaSide == BorderSide.East;
            var skeletonLen = useLateralKey ? d : w;
            // For a side 50 cells long the sweep covers positions 10 to 40 with stride 1 (50 / 28
            // rounds down to 1); a 100-cell side covers 20 to 80 with stride 3.
            var tLo = Math.Clamp((int)(skeletonLen * 0.2f), 1, skeletonLen - 2);
            var tHi = Math.Clamp((int)(skeletonLen * 0.8f), tLo, skeletonLen - 2);

            var best = hub;
            var bestCost = float.MaxValue;

            for (var lat = tLo; lat <= tHi; lat += Math.Max(1, skeletonLen / 28))
            {
                var innerLen = useLateralKey ? w : d;
                var bx = -1;
                var bz = -1;
                // The inland walk stops two cells short of the far border, so a line that is wet
                // almost all the way across yields no candidate.
                for (var idx = 0; idx < innerLen - 2; idx++)
                {
                    var sx = seaSide switch
                    {
                        BorderSide.East => w - 1 - idx,
                        BorderSide.West => idx,
                        _ => lat,
                    };
                    var sz = seaSide switch
                    {
                        BorderSide.North => d - 1 - idx,
                        BorderSide.South => idx,
                        _ => lat,
                    };
                    if (waterDist[sx, sz] >= minWaterClearance)
                    {
                        bx = sx;
                        bz = sz;
                        break;
                    }
                }

                if (bx < 0)
                    continue;

                // Sideways offset from the hub as a fraction of the map size along that side, e.g.
                // 10 cells off on a 50-cell side adds 0.2 * 1.4 = 0.28.
                float proj = useLateralKey
                    ? Math.Abs(bz - hub.Z) / (float)Math.Max(1, d)
                    : Math.Abs(bx - hub.X) / (float)Math.Max(1, w);

                var cost = normHeight[bx, bz] * 3f + localMaxGrad[bx, bz] * 3.5f + proj * 1.4f
                         + PerlinNoise2D.Hash01(settings.Seed, bx, bz, 787) * 0.35f;
                if (cost < bestCost)
                {
                    bestCost = cost;
                    best = new GridPoint(bx, bz);
                }
            }

            return best;
        }

        /// <summary>
        /// A* between two cells over 8 neighbours with a straight-line heuristic. A step costs the
        /// target's base cost (reduced on existing centerline) plus a slope penalty and a penalty
        /// for rising above a straight height ramp from start to goal, all times the step length;
        /// portal jumps add their fixed cost. The found path, or the path to the closest reachable
        /// dry cell if the goal is never reached, is smoothed and rasterised into centerline as an
        /// orthogonally connected chain.
        /// </summary>
        private static void RunAStarSegment(
            GridPoint start,
            GridPoint goal,
            float[,] stepField,
            float[,] macroStep,
            float[] cellCost,
            float[,] waterDist,
            float minWaterClearance,
            Dictionary<int, List<BridgePortalEdge>> bridgePortals,
            float effAvoid,
            int w,
            int d,
            float[] gScore,
            int[] cameFrom,
            bool[] viaPortal,
            int[] visitStamp,
            int[] closedStamp,
            MinHeap heap,
            ref int stamp,
            bool[,] centerline)
        {
            // When both endpoints are water cells there is nothing to join, and the call returns
            // before touching the stamp or heap.
            if (waterDist[start.X, start.Z] <= 0.01f && waterDist[goal.X, goal.Z] <= 0.01f)
                return;

            // A fresh stamp invalidates every visit and closed mark left by earlier searches
            // without touching the arrays.
            stamp++;
            heap.Clear();

            var startIdx = start.Z * w + start.X;
            var goalIdx = goal.Z * w + goal.X;

            // A start equal to the goal marks just that cell, and only when it clears the water
            // clearance.
            if (startIdx == goalIdx)
            {
                if (waterDist[start.X, start.Z] >= minWaterClearance)
                    centerline[start.X, start.Z] = true;
                return;
            }

            visitStamp[startIdx] = stamp;
            gScore[startIdx] = 0f;
            cameFrom[startIdx] = -1;
            viaPortal[startIdx] = false;
            heap.Push(startIdx, Heuristic(start.X, start.Z, goal.X, goal.Z));

            // Endpoint heights in the broad trend and the straight-line distance (at least 1) feed
            // the overshoot ramp used for every step.
            var hA = macroStep[start.X, start.Z];
            var hB = macroStep[goal.X, goal.Z];
            var hDx = Math.Max(1f, Heuristic(start.X, start.Z, goal.X, goal.Z));

            var reachedGoal = false;
            // Fallback end: the explored dry cell closest in straight-line distance to the goal.
            // It only moves on a strictly smaller distance and starts at the start cell, so if no
            // closer dry cell is ever explored nothing is drawn.
            var bestNearIdx = startIdx;
            var bestH = Heuristic(start.X, start.Z, goal.X, goal.Z);
            while (heap.Count > 0)
            {
                var node = heap.Pop(out _);
                // A node may sit in the heap several times; only its first pop is processed and
                // later ones are skipped.
                if (closedStamp[node] == stamp)
                    continue;
                closedStamp[node] = stamp;

                if (node == goalIdx)
                {
                    reachedGoal = true;
                    break;
                }

                var gx = node % w;
                var gz = node / w;

                var curH = Heuristic(gx, gz, goal.X, goal.Z);
                if (curH < bestH && waterDist[gx, gz] >= minWaterClearance)
                {
                    bestH = curH;
                    bestNearIdx = node;
                }

                var f0 = stepField[gx, gz];
                var h0s = macroStep[gx, gz];
                var dist0 = waterDist[gx, gz];

                var g0 = gScore[node];

                for (var ring = 0; ring < 8; ring++)
                {
                    var nx = gx + Dir8Dx[ring];
                    var nz = gz + Dir8Dz[ring];
                    if ((uint)nx >= (uint)w || (uint)nz >= (uint)d)
                        continue;

                    var nIdx = nz * w + nx;
                    if (closedStamp[nIdx] == stamp) continue;

                    var d1 = waterDist[nx, nz];
                    // Cells inside the water clearance are entered only to climb out: the current
                    // cell must itself be too close, and the neighbour must be more than 0.2
                    // farther from water. From a cell at distance 1.0, a neighbour at 1.0 is
                    // refused and one at 2.0 allowed; from a dry cell no such neighbour is ever
                    // entered.
                    if (d1 < minWaterClearance)
                    {
                        if (!(dist0 < minWaterClearance) || d1 <= dist0 + 0.2f)
                            continue;
                    }

                    // A diagonal step is refused when either orthogonal cell it squeezes past is
                    // too close to water, so paths cannot cut a wet corner.
                    if (ring >= 4)
                    {
                        if (waterDist[nx, gz] < minWaterClearance || waterDist[gx, nz] < minWaterClearance)
                            continue;
                    }

                    var stepLen = Dir8StepLen[ring];
                    var f1 = stepField[nx, nz];
                    var h1s = macroStep[nx, nz];
                    // Slope mixes 65% local and 35% broad-trend height change per unit distance.
                    // The penalty is effAvoid * (11m + 30m^2), plus 65 * (m - 1.35)^2 above 1.35:
                    // m = 1 gives 41 * effAvoid, m = 2 about 169 * effAvoid.
                    var dh = Math.Abs(f1 - f0) / stepLen;
                    var dhMacro = Math.Abs(h1s - h0s) / stepLen;
                    var mix = dh * 0.65f + dhMacro * 0.35f;
                    var slopePen = effAvoid * (mix * 11f + mix * mix * 30f + (mix > 1.35f ? (mix - 1.35f) * (mix - 1.35f) * 65f : 0f));

                    // t measures progress by remaining straight-line distance to the goal, and
                    // hTarget interpolates the endpoint trend heights by it. Only rising above
                    // that ramp is penalised, 1.85 per step of excess; staying below it is free.
                    // Example: endpoints at 2 and 6, a neighbour halfway with trend height 7
                    // exceeds the ramp value 4 by 3, adding 5.55 * effAvoid.
                    var t = PerlinNoise2D.Clamp01(1f - Heuristic(nx, nz, goal.X, goal.Z) / hDx);
                    var hTarget = hA + (hB - hA) * t;
                    var overshoot = Math.Max(0f, h1s - hTarget);
                    var overshootPen = effAvoid * overshoot * 1.85f;

                    // Diagonals pay the average of the target cell and the cheaper of the two
                    // cells they pass between, so the cost of the corner cells partly carries into
                    // the diagonal step.
                    var baseCost = ring < 4
                        ? cellCost[nIdx]
                        : 0.5f * (cellCost[nIdx] + Math.Min(cellCost[gz * w + nx], cellCost[nz * w + gx]));

                    // Cells already on the centerline cost 45% of their base, floored at 1, so
                    // later segments tend to follow roads already drawn instead of laying parallel
                    // ones.
                    if (centerline[nx, nz])
                        baseCost = Math.Max(1f, baseCost * 0.45f);

                    // Every term is multiplied by the step length, so a diagonal step costs about
                    // 1.41 times the same terms on an orthogonal step.
                    var stepIncrement = baseCost * stepLen + (slopePen + overshootPen) * stepLen;

                    var candidate = g0 + stepIncrement;
                    if (visitStamp[nIdx] != stamp || candidate < gScore[nIdx])
                    {
                        visitStamp[nIdx] = stamp;
                        gScore[nIdx] = candidate;
                        cameFrom[nIdx] = node;
                        viaPortal[nIdx] = false;
                        heap.Push(nIdx, candidate + Heuristic(nx, nz, goal.X, goal.Z));
                    }
                }

                // Bridge jumps from this cell are relaxed like neighbours, with viaPortal
                // recording that the target was reached by a jump; the jump cost is fixed, with no
                // slope or overshoot term added.
                if (bridgePortals != null && bridgePortals.TryGetValue(node, out var jumps))
                {
                    for (var ji = 0; ji < jumps.Count; ji++)
                    {
                        var jump = jumps[ji];
                        var tIdx = jump.TargetIdx;
                        if (closedStamp[tIdx] == stamp)
                            continue;

                        int tx = tIdx % w;
                        int tz = tIdx / w;
                        var candidate = g0 + jump.Cost;
                        if (visitStamp[tIdx] != stamp || candidate < gScore[tIdx])
                        {
                            visitStamp[tIdx] = stamp;
                            gScore[tIdx] = candidate;
                            cameFrom[tIdx] = node;
                            viaPortal[tIdx] = true;
                            heap.Push(tIdx, candidate + Heuristic(tx, tz, goal.X, goal.Z));
                        }
                    }
                }
            }

            // With neither the goal nor any closer dry cell reached, the start itself is the end
            // and nothing is drawn.
            var reconstructEnd = reachedGoal ? goalIdx : bestNearIdx;
            if (reconstructEnd == startIdx)
                return;

            var path = new List<GridPoint>(w + d);
            var viaPortalAtIdx = new List<bool>(w + d);
            var u = reconstructEnd;
            // Bounds the backward walk to the cell count plus a small margin.
            var safety = w * d + 4;
            while (u >= 0 && safety-- > 0)
            {
                var entryViaPortal = viaPortal[u];
                path.Add(new GridPoint(u % w, u / w));
                viaPortalAtIdx.Add(entryViaPortal);

                if (u == startIdx)
                    break;

                var prev = cameFrom[u];
                // A cell reached by a jump is followed by its jump source, and both are flagged so
                // smoothing keeps both bridge ends fixed; the walk then continues from the
                // source's own predecessor.
                if (entryViaPortal && prev >= 0 && viaPortalAtIdx.Count > 0)
                {
                    u = prev;
                    path.Add(new GridPoint(u % w, u / w));
                    viaPortalAtIdx.Add(true);

                    if (u == startIdx)
                        break;

                    u = cameFrom[u];
                    continue;
                }

                u = prev;
            }
            // The walk collected cells goal-first; reversing both lists puts the path in
            // start-to-goal order with the flags still aligned.
            path.Reverse();
            viaPortalAtIdx.Reverse();

            // Paths of four or more cells get six passes of 1/4-1/2-1/4 averaging on float
            // coordinates. Endpoints and bridge ends stay fixed, and a point keeps its old
            // position if the move would land in a cell inside the water clearance or differ by
            // more than 2.2 steps in height from its current cell. Example: neighbours (0,0) and
            // (2,0) around (1,1) move it to (1, 0.5), which rounds to (1,0) since Math.Round sends
            // halves to even.
            if (path.Count >= 4)
            {
                var count = path.Count;
                var ix = new float[count];
                var iz = new float[count];
                var ox = new float[count];
                var oz = new float[count];
                for (var i = 0; i < count; i++)
                {
                    ix[i] = path[i].X;
                    iz[i] = path[i].Z;
                }

                const int smoothPasses = 6;
                for (var sp = 0; sp < smoothPasses; sp++)
                {
                    ox[0] = ix[0];
                    oz[0] = iz[0];
                    ox[count - 1] = ix[count - 1];
                    oz[count - 1] = iz[count - 1];
                    for (var i = 1; i < count - 1; i++)
                    {
                        if (viaPortalAtIdx[i])
                        {
                            ox[i] = ix[i];
                            oz[i] = iz[i];
                            continue;
                        }

                        var nx = 0.5f * ix[i] + 0.25f * (ix[i - 1] + ix[i + 1]);
                        var nz = 0.5f * iz[i] + 0.25f * (iz[i - 1] + iz[i + 1]);
                        var nxi = Math.Clamp((int)Math.Round(nx), 0, w - 1);
                        var nzi = Math.Clamp((int)Math.Round(nz), 0, d - 1);
                        var oxi = Math.Clamp((int)Math.Round(ix[i]), 0, w - 1);
                        var ozi = Math.Clamp((int)Math.Round(iz[i]), 0, d - 1);
                        var nearWater = waterDist[nxi, nzi] < minWaterClearance;
                        var slopeJump = Math.Abs(stepField[nxi, nzi] - stepField[oxi, ozi]) > 2.2f;
                        if (!nearWater && !slopeJump)
                        {
                            ox[i] = nx;
                            oz[i] = nz;
                        }
                        else
                        {
                            ox[i] = ix[i];
                            oz[i] = iz[i];
                        }
                    }

                    // Each pass reads only the previous pass's positions, since results go to
                    // ox/oz first, so moving one point does not affect its neighbours within the
                    // same pass.
                    Array.Copy(ox, ix, count);
                    Array.Copy(oz, iz, count);
                }

                // Smoothed points are rounded back to cells and consecutive duplicates dropped;
                // gaps between the remaining points are filled by the rasteriser below.
                path.Clear();
                for (var i = 0; i < count; i++)
                {
                    var p = new GridPoint(
                        Math.Clamp((int)Math.Round(ix[i]), 0, w - 1),
                        Math.Clamp((int)Math.Round(iz[i]), 0, d - 1));
                    if (path.Count == 0 || path[path.Count - 1].X != p.X || path[path.Count - 1].Z != p.Z)
                        path.Add(p);
                }
            }

            // Draws each pair of consecutive points as a 4-connected staircase, so the centerline
            // has no diagonal-only joins. On a diagonal move the dry candidate of the two wins; if
            // both are dry or both wet, the axis with more remaining distance moves first, and on
            // equal distance the cheaper cell, with x winning ties. Long straight gaps, such as
            // the two ends of a bridge jump, are filled cell by cell, which puts a crossing's
            // water cells on the centerline.
            for (var idx = 0; idx < path.Count; idx++)
            {
                if (idx == 0)
                {
                    centerline[path[0].X, path[0].Z] = true;
                    continue;
                }

                int px = path[idx - 1].X;
                int pz = path[idx - 1].Z;
                int nx = path[idx].X;
                int nz = path[idx].Z;
                while (px != nx || pz != nz)
                {
                    var dx = nx - px;
                    var dz = nz - pz;

                    if (dx != 0 && dz != 0)
                    {
                        var candidateHX = px + Math.Sign(dx);
                        var candidateHZ = pz;
                        var candidateVX = px;
                        var candidateVZ = pz + Math.Sign(dz);

                        var hDry = waterDist[candidateHX, candidateHZ] >= minWaterClearance;
                        var vDry = waterDist[candidateVX, candidateVZ] >= minWaterClearance;

                        var hCost = cellCost[candidateHZ * w + candidateHX] + (hDry ? 0f : 5000f);
                        var vCost = cellCost[candidateVZ * w + candidateVX] + (vDry ? 0f : 5000f);

                        if (hDry != vDry)
                        {
                            if (hDry)
                                px = candidateHX;
                            else
                                pz = candidateVZ;
                        }
                        else if (Math.Abs(dx) > Math.Abs(dz) || (Math.Abs(dx) == Math.Abs(dz) && hCost <= vCost))
                        {
                            px = candidateHX;
                        }
                        else
                        {
                            pz = candidateVZ;
                        }
                    }
                    else if (dx != 0)
                    {
                        px += Math.Sign(dx);
                    }
                    else
                    {
                        pz += Math.Sign(dz);
                    }

                    centerline[px, pz] = true;
                }
            }
        }

        /// <summary>
        /// Straight-line distance between two cells, squared in double so large offsets cannot
        /// overflow int arithmetic; used both as the A* heuristic and as the progress measure for
        /// the overshoot ramp.
        /// </summary>
        private static float Heuristic(int x, int z, int gx, int gz)
        {
            var dx = gx - x;
            var dz = gz - z;
            return (float)Math.Sqrt(dx * (double)dx + dz * (double)dz);
        }

        /// <summary>
        /// Best point within the middle 72% of a side, from 14% to 86% along it.
        /// </summary>
        private static GridPoint PickBestBorderPoint(
            BorderSide side,
            float[,] normHeight,
            float[,] macroStep,
            float[,] localMaxGrad,
            float[,] waterDist,
            float minWaterClearance,
            TerrainGenSettings settings,
            int salt)
            => PickCornerBorderPoint(side, 0.14f, 0.86f, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, salt);

        /// <summary>
        /// Picks a border cell within a fraction window of one side. Each candidate scores 55% of
        /// its own anchor penalty, 45% of the penalty of the cell two steps inward, plus seeded
        /// jitter up to 0.45. A candidate counts as dry only if both cells clear the water
        /// clearance; the first dry candidate replaces any wet best, after which wet ones are
        /// skipped and the lowest score wins. If the window holds no dry candidate the whole side
        /// is searched; if that fails too, the lowest-scoring wet cell is returned.
        /// </summary>
        private static GridPoint PickCornerBorderPoint(
            BorderSide side,
            float minFrac,
            float maxFrac,
            float[,] normHeight,
            float[,] macroStep,
            float[,] localMaxGrad,
            float[,] waterDist,
            float minWaterClearance,
            TerrainGenSettings settings,
            int salt)
        {
            var w = normHeight.GetLength(0);
            var d = normHeight.GetLength(1);
            var edgeLen = (side == BorderSide.West || side == BorderSide.East) ? d : w;
            // For a 50-cell side and window 0.14..0.86 this gives positions 7 to 43; maxT never
            // falls below minT.
            var minT = Math.Clamp((int)Math.Floor(edgeLen * minFrac), 0, edgeLen - 1);
            var maxT = Math.Clamp((int)Math.Ceiling(edgeLen * maxFrac), minT, edgeLen - 1);

            var bestScore = float.MaxValue;
            var best = new GridPoint(0, 0);
            var foundDry = false;

            for (var pass = 0; pass < 2 && !foundDry; pass++)
            {
                var from = pass == 0 ? minT : 0;
                var to = pass == 0 ? maxT : edgeLen - 1;

                for (var t = from; t <= to; t++)
                {
                    var bx = side switch
                    {
                        BorderSide.East => w - 1,
                        BorderSide.West => 0,
                        _ => t,
                    };
                    var bz = side switch
                    {
                        BorderSide.North => d - 1,
                        BorderSide.South => 0,
                        _ => t,
                    };

                    // The inward cell sits two cells in from the border, clamped so tiny maps stay
                    // in range, and shares the border cell's position along the side.
                    var ix = side switch
                    {
                        BorderSide.East => Math.Max(0, w - 1 - 2),
                        BorderSide.West => Math.Min(w - 1, 2),
                        _ => bx,
                    };
                    var iz = side switch
                    {
                        BorderSide.North => Math.Max(0, d - 1 - 2),
                        BorderSide.South => Math.Min(d - 1, 2),
                        _ => bz,
                    };

                    var dryBorder = waterDist[bx, bz] >= minWaterClearance && waterDist[ix, iz] >= minWaterClearance;
                    if (foundDry && !dryBorder)
                        continue;

                    var penBorder = 0.55f * EvaluateAnchorPenalty(bx, bz, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings)
                                    + 0.45f * EvaluateAnchorPenalty(ix, iz, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings);
                    penBorder += PerlinNoise2D.Hash01(settings.Seed, bx, bz, salt) * 0.45f;

                    if (dryBorder && !foundDry || penBorder < bestScore)
                    {
                        foundDry = dryBorder;
                        bestScore = penBorder;
                        best = new GridPoint(bx, bz);
                    }
                }
            }

            return best;
        }

        private static GridPoint PickCentralHub(
            float[,] normHeight,
            float[,] macroStep,
            float[,] localMaxGrad,
            float[,] waterDist,
            float minWaterClearance,
            TerrainGenSettings settings,
            int w,
            int d)
            => PickRegionValleyPoint(0.24f, 0.76f, 0.24f, 0.76f, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings, w, d);

        /// <summary>
        /// Samples a box given as fractions of width and depth on a coarse grid and returns the
        /// sample with the lowest anchor penalty plus a pull toward the box centre. Example for a
        /// 100 by 100 map and box 0.24..0.76: x and z run from 24 to 76 in steps of 2, the radius
        /// is about 73.5, and a corner sample 36.8 from the centre adds 0.5 * 0.7 = 0.35.
        /// </summary>
        private static GridPoint PickRegionValleyPoint(
            float minXFrac,
            float maxXFrac,
            float minZFrac,
            float maxZFrac,
            float[,] normHeight,
            float[,] macroStep,
            float[,] localMaxGrad,
            float[,] waterDist,
            float minWaterClearance,
            TerrainGenSettings settings,
            int w,
            int d)
        {
            var minX = Math.Clamp((int)Math.Floor(w * minXFrac), 0, w - 1);
            var maxX = Math.Clamp((int)Math.Ceiling(w * maxXFrac), minX, w - 1);
            var minZ = Math.Clamp((int)Math.Floor(d * minZFrac), 0, d - 1);
            var maxZ = Math.Clamp((int)Math.Ceiling(d * maxZFrac), minZ, d - 1);

            var cx = (minX + maxX) * 0.5f;
            var cz = (minZ + maxZ) * 0.5f;
            var radius = Math.Max(1f, (float)Math.Sqrt((maxX - minX) * (maxX - minX) + (maxZ - minZ) * (maxZ - minZ)));
            var stride = Math.Max(1, Math.Min(maxX - minX, maxZ - minZ) / 22);

            var bestScore = float.MaxValue;
            var best = new GridPoint((minX + maxX) / 2, (minZ + maxZ) / 2);

            for (var z = minZ; z <= maxZ; z += stride)
            for (var x = minX; x <= maxX; x += stride)
            {
                var dist = (float)Math.Sqrt((x - cx) * (x - cx) + (z - cz) * (z - cz));
                var distPenalty = dist / radius;
                var score = EvaluateAnchorPenalty(x, z, normHeight, macroStep, localMaxGrad, waterDist, minWaterClearance, settings) + distPenalty * 0.7f;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = new GridPoint(x, z);
                }
            }

            return best;
        }

        /// <summary>
        /// Anchor cost for one cell. Cells inside the water clearance get 5000 plus 1000 per cell
        /// of shortfall; cells within 2 beyond it pay up to 5. Height and steepness are weighted by
        /// low, 0.25 to 1.0 with slope avoidance, and slopes above 1.2 add a quadratic cliff term.
        /// Example with clearance 5.6: distance 3.6 costs 7000 and distance 6.6 costs 2.5 before
        /// the terrain terms.
        /// </summary>
        private static float EvaluateAnchorPenalty(
            int gx,
            int gz,
            float[,] normHeight,
            float[,] macroStep,
            float[,] localMaxGrad,
            float[,] waterDist,
            float minWaterClearance,
            TerrainGenSettings settings)
        {
            var wd = waterDist[gx, gz];
            var wetPen = wd < minWaterClearance ? 5000f + (minWaterClearance - wd) * 1000f : wd < minWaterClearance + 2f ? (minWaterClearance + 2f - wd) * 2.5f : 0f;

            var low = 0.25f + PerlinNoise2D.Clamp01(settings.RoadSlopeAvoidance) * 0.75f;
            var lg = localMaxGrad[gx, gz];
            var cliffPen = lg > 1.2f ? (lg - 1.2f) * (lg - 1.2f) * 18f : 0f;
            return wetPen + normHeight[gx, gz] * (low * 4.5f) + lg * (low * 5f) + cliffPen * low;
        }

        /// <summary>
        /// Stamps the road footprint for each centerline cell: width 1 is the cell itself, width 2
        /// a 2 by 2 block extending toward +x and +z, width 3 a 3 by 3 block centred on it. Blocks
        /// are clipped at the map edge and out-of-range widths clamped to 1..3. Cells are only ever
        /// set, so the output grid accumulates.
        /// </summary>
        private static void ExpandCenterlineToWidth(bool[,] centerline, bool[,] roadMask, int w, int d, int widthCells)
        {
            var half = Math.Clamp(widthCells, 1, 3);
            for (var z = 0; z < d; z++)
            for (var x = 0; x < w; x++)
            {
                if (!centerline[x, z]) continue;

                if (half == 1)
                {
                    roadMask[x, z] = true;
                }
                else if (half == 2)
                {
                    var x1 = Math.Min(w - 1, x + 1);
                    var z1 = Math.Min(d - 1, z + 1);
                    for (var zz = z; zz <= z1; zz++)
                    for (var xx = x; xx <= x1; xx++)
                        roadMask[xx, zz] = true;
                }
                else
                {
                    var xMin = Math.Max(0, x - 1);
                    var xMax = Math.Min(w - 1, x + 1);
                    var zMin = Math.Max(0, z - 1);
                    var zMax = Math.Min(d - 1, z + 1);
                    for (var zz = zMin; zz <= zMax; zz++)
                    for (var xx = xMin; xx <= xMax; xx++)
                        roadMask[xx, zz] = true;
                }
            }
        }

        /// <summary>
        /// Reshapes heights for road cells and their surroundings in a fixed order: distance to
        /// water and inward distance to the road edge; thinning the road mask into a skeleton
        /// graph; assigning each road cell to its nearest skeleton node; averaging, smoothing and
        /// grade-limiting node heights; projecting heights from the nearest spine segment onto road
        /// cells; then carrying road heights outward and blending and smoothing shoulder cells
        /// toward terrain. All cut and fill values compare against the untouched copy baseStep.
        /// </summary>
        private static void ApplyRoadElevationAndShoulders(
            TerrainGenSettings settings,
            RoadNetworkResult net,
            bool[,] waterMask,
            int w,
            int d)
        {
            // Untouched terrain heights; every later step reads terrain from this copy while
            // writing into FinalStepFloat.
            var baseStep = (float[,])net.FinalStepFloat.Clone();
            var roadCells = new List<GridPoint>(net.RoadCellCount);
            var inwardDist = new float[w, d];
            // The same multi-source distance-to-water field as in the centerline builder, computed
            // again here; it gates shoulder raising and smoothing near water.
            var distToWater = new float[w, d];
            var waterHeap = new MinHeap(Math.Min(4096, w * d));
            var hasNonRoad = false;
            var hasWater = false;

            for (var z = 0; z < d; z++)
            for (var x = 0; x < w; x++)
            {
                if (waterMask[x, z])
                {
                    distToWater[x, z] = 0f;
                    waterHeap.Push(z * w + x, 0f);
                    hasWater = true;
                }
                else
                {
                    distToWater[x, z] = 999f;
                }
            }

            if (hasWater)
            {
                while (waterHeap.Count > 0)
                {
                    var node = waterHeap.Pop(out var pr);
                    var cx = node % w;
                    var cz = node / w;
                    if (pr > distToWater[cx, cz] + 1e-4f) continue;
                    for (var k = 0; k < 8; k++)
                    {
                        var nx = cx + Dir8Dx[k];
                        var nz = cz + Dir8Dz[k];
                        if ((uint)nx >= (uint)w || (uint)nz >= (uint)d) continue;
                        var nd = pr + Dir8StepLen[k];
                        if (nd + 1e-4f >= distToWater[nx, nz]) continue;
                        distToWater[nx, nz] = nd;
                        waterHeap.Push(nz * w + nx, nd);
                    }
                }
            }
            // The heap is empty after the water pass and is reused: every non-road cell is a
            // source at 0 and expansion only enters road cells, so inwardDist becomes each road
            // cell's distance to the nearest non-road cell. On a straight 3-wide road the edge
            // rows get 1 and the middle row 2.
            for (var z = 0; z < d; z++)
            for (var x = 0; x < w; x++)
            {
                if (net.IsRoad[x, z])
                {
                    roadCells.Add(new GridPoint(x, z));
                    inwardDist[x, z] = 999f;
                }
                else
                {
                    hasNonRoad = true;
                    inwardDist[x, z] = 0f;
                    waterHeap.Push(z * w + x, 0f);
                }
            }
            if (roadCells.Count == 0)
                return;

            if (hasNonRoad)
            {
                while (waterHeap.Count > 0)
                {
                    var node = waterHeap.Pop(out var pr);
                    var cx = node % w;
                    var cz = node / w;
                    if (pr > inwardDist[cx, cz] + 1e-4f) continue;
                    for (var k = 0; k < 8; k++)
                    {
                        var nx = cx + Dir8Dx[k];
                        var nz = cz + Dir8Dz[k];
                        if ((uint)nx >= (uint)w || (uint)nz >= (uint)d) continue;
                        if (!net.IsRoad[nx, nz]) continue;
                        var nd = pr + Dir8StepLen[k];
                        if (nd + 1e-4f >= inwardDist[nx, nz]) continue;
                        inwardDist[nx, nz] = nd;
                        waterHeap.Push(nz * w + nx, nd);
                    }
                }
            }
            else
            {
                // If the whole map is road there is no edge to measure from, so every road cell
                // gets 1.
                for (var i = 0; i < roadCells.Count; i++)
                    inwardDist[roadCells[i].X, roadCells[i].Z] = 1f;
            }

            var spineMask = new bool[w, d];
            for (var i = 0; i < roadCells.Count; i++)
                spineMask[roadCells[i].X, roadCells[i].Z] = true;

            // Road cells are ordered by inward distance so thinning strips outer cells first. The
            // added term, at most 0xffff * 1e-7 (about 0.0066), comes from a deterministic
            // per-cell hash and orders cells whose distances are equal.
            var pruneOrder = new GridPoint[roadCells.Count];
            var pruneScore = new float[roadCells.Count];
            for (var i = 0; i < roadCells.Count; i++)
            {
                var p = roadCells[i];
                pruneOrder[i] = p;
                pruneScore[i] = inwardDist[p.X, p.Z] + ((p.X * 73856093 ^ p.Z * 19349663) & 0xffff) * 1e-7f;
            }

            // Array.Sort with a keys array reorders pruneOrder together with the scores.
            Array.Sort(pruneScore, pruneOrder);

            // Thinning: each pass removes every spine cell that IsSimpleSpinePoint84 accepts for
            // the current mask. Passes repeat until one removes nothing, at most 24 times;
            // removals take effect immediately, so the outer-first order decides which cells
            // survive.
            var pruned = true;
            var minimalPasses = 24;
            while (pruned && minimalPasses-- > 0)
            {
                pruned = false;
                for (var i = 0; i < pruneOrder.Length; i++)
                {
                    var p = pruneOrder[i];
                    if (!spineMask[p.X, p.Z])
                        continue;
                    if (!IsSimpleSpinePoint84(spineMask, p.X, p.Z, w, d))
                        continue;
                    spineMask[p.X, p.Z] = false;
                    pruned = true;
                }
            }

            // Short branches left by thinning are cut next, with inward distance deciding what
            // counts as short.
            TrimShortSpineSpurs(spineMask, inwardDist, w, d);

            // Spine cells are numbered in row-major order; skelIndex maps a cell to its node
            // number or -1.
            var skel = new List<GridPoint>(Math.Max(16, roadCells.Count / 2));
            var skelIndex = new int[w, d];
            for (var z = 0; z < d; z++)
            for (var x = 0; x < w; x++)
                skelIndex[x, z] = -1;

            for (var z = 0; z < d; z++)
            for (var x = 0; x < w; x++)
            {
                if (!spineMask[x, z]) continue;
                skelIndex[x, z] = skel.Count;
                skel.Add(new GridPoint(x, z));
            }

            // If thinning left nothing, the cell deepest inside the road (last in sorted order)
            // becomes a single node, so later steps always have at least one node.
            if (skel.Count == 0)
            {
                var seed = pruneOrder[pruneOrder.Length - 1];
                spineMask[seed.X, seed.Z] = true;
                skelIndex[seed.X, seed.Z] = 0;
                skel.Add(seed);
            }

            // Builds the spine graph: each node's neighbour numbers go into gadjEncoded[i * 8 ...]
            // with their count in gtheta. A diagonal link is dropped when either orthogonal cell
            // between the two is also spine, so an L-shaped corner links through its corner cell
            // instead of forming a triangle. spx and spy start as the cell coordinates.
            var sm = skel.Count;
            var gtheta = new int[sm];
            var gadjEncoded = new int[sm * 8];
            var spx = new float[sm];
            var spy = new float[sm];
            for (var i = 0; i < sm; i++)
            {
                int sx = skel[i].X, sz = skel[i].Z;
                spx[i] = sx;
                spy[i] = sz;
                var cnt = 0;
                for (var dir = 0; dir < 8; dir++)
                {
                    var nx = sx + Dir8Dx[dir];
                    var nz = sz + Dir8Dz[dir];
                    if ((uint)nx >= (uint)w || (uint)nz >= (uint)d) continue;
                    var ni = skelIndex[nx, nz];
                    if (ni < 0) continue;
                    if (dir >= 4 && (spineMask[nx, sz] || spineMask[sx, nz]))
                        continue;
                    gadjEncoded[i * 8 + cnt++] = ni;
                }

                gtheta[i] = cnt;
            }

            // Nodes with exactly two links move toward their neighbours in four passes, weight 1/2
            // self and 1/4 each neighbour, read from the previous pass; ends and junctions stay
            // fixed. These float positions only shape segment lengths and the projection below,
            // not cell ownership.
            if (sm >= 3)
            {
                var tpx = new float[sm];
                var tpy = new float[sm];
                int passes = 4;
                while (passes-- > 0)
                {
                    for (var i = 0; i < sm; i++)
                    {
                        if (gtheta[i] != 2)
                        {
                            tpx[i] = spx[i];
                            tpy[i] = spy[i];
                            continue;
                        }

                        var a = gadjEncoded[i * 8];
                        var b = gadjEncoded[i * 8 + 1];
                        tpx[i] = 0.5f * spx[i] + 0.25f * (spx[a] + spx[b]);
                        tpy[i] = 0.5f * spy[i] + 0.25f * (spy[a] + spy[b]);
                    }

                    Array.Copy(tpx, spx, sm);
                    Array.Copy(tpy, spy, sm);
                }
            }

            // Assigns every road cell to the nearest spine node by multi-source Dijkstra from all
            // nodes, restricted to road cells, copying the owner along with each improvement. Road
            // cells not reachable from any node through road cells keep -1; they are skipped when
            // averaging and get 0 from the projection.
            var nodeAtColumn = new int[w, d];
            var waterDistAtNode = new float[w, d];
            for (var z = 0; z < d; z++)
            for (var x = 0; x < w; x++)
            {
                nodeAtColumn[x, z] = -1;
                waterDistAtNode[x, z] = 999f;
            }

            waterHeap.Clear();
            for (var i = 0; i < sm; i++)
            {
                var sx = skel[i].X;
                var sz = skel[i].Z;
                nodeAtColumn[sx, sz] = i;
                waterDistAtNode[sx, sz] = 0f;
                waterHeap.Push(sz * w + sx, 0f);
            }

            while (waterHeap.Count > 0)
            {
                var node = waterHeap.Pop(out var pr);
                var cx = node % w;
                var cz = node / w;
                if (pr > waterDistAtNode[cx, cz] + 1e-4f) continue;
                var owner = nodeAtColumn[cx, cz];
                for (var k = 0; k < 8; k++)
                {
                    var nx = cx + Dir8Dx[k];
                    var nz = cz + Dir8Dz[k];
                    if ((uint)nx >= (uint)w || (uint)nz >= (uint)d) continue;
                    if (!net.IsRoad[nx, nz]) continue;
                    var nd = pr + Dir8StepLen[k];
                    if (nd + 1e-4f >= waterDistAtNode[nx, nz]) continue;
                    waterDistAtNode[nx, nz] = nd;
                    nodeAtColumn[nx, nz] = owner;
                    waterHeap.Push(nz * w + nx, nd);
                }
            }

            // Per node: the mean base height of the road cells it owns, and the lowest allowed
            // height from its water cells. A water cell counts as the water surface (when water
            // level is enabled, the higher of cell and level) plus 2, or 2.25 with two or more
            // orthogonal water neighbours. Example: cell at 3, level 4, three wet neighbours: the
            // cell counts 6.25 and its node may not drop below 6.25. -999 marks nodes with no
            // water floor and is tested with > -100.
            var wSumPerNode = new float[sm];
            var wCountPerNode = new int[sm];
            var minZFromWaterPerNode = new float[sm];
            for (var i = 0; i < sm; i++)
                minZFromWaterPerNode[i] = -999f;

            for (var i = 0; i < roadCells.Count; i++)
            {
                var p = roadCells[i];
                var node = nodeAtColumn[p.X, p.Z];
                if (node < 0) continue;

                var stepAtCell = baseStep[p.X, p.Z];
                if (waterMask[p.X, p.Z])
                {
                    var waterH = settings.EnableWaterLevel
                        ? Math.Max(stepAtCell, (float)settings.WaterLevelStep)
                        : stepAtCell;
                    var h = 0;
                    for (var k = 0; k < 4; k++)
                    {
                        var nx = p.X + OrthoDx[k];
                        var nz = p.Z + OrthoDz[k];
                        if ((uint)nx >= (uint)w || (uint)nz >= (uint)d) continue;
                        if (waterMask[nx, nz]) h++;
                    }

                    var bridgeClear = h >= 2 ? 2.25f : 2f;
                    float waterZ = waterH + bridgeClear;

                    if (waterZ > minZFromWaterPerNode[node])
                        minZFromWaterPerNode[node] = waterZ;
                    stepAtCell = Math.Max(stepAtCell, waterZ);
                }

                wSumPerNode[node] += stepAtCell;
                wCountPerNode[node]++;
            }

            var cx2 = new float[sm];
            var cz2 = new float[sm];
            for (var i = 0; i < sm; i++)
            {
                var p = skel[i];
                // A node owning no cells falls back to its own terrain height; the water floor
                // then raises the value if needed.
                var avg = wCountPerNode[i] > 0 ? wSumPerNode[i] / wCountPerNode[i] : baseStep[p.X, p.Z];
                if (minZFromWaterPerNode[i] > -100f)
                    avg = Math.Max(avg, minZFromWaterPerNode[i]);
                cx2[i] = avg;
                cz2[i] = avg;
            }

            // Smooths node heights over the graph for 52 passes with a smooth profile or 10
            // without. Each node weights itself 2 (2.4 for dead ends) and each neighbour by
            // inverse spacing, spacing floored at 0.75; a dead end also keeps 6% of its original
            // average, which anchors road ends to the terrain. Example: self 5 with neighbours 5
            // and 9 at spacing 1 gives (10 + 5 + 9) / 4 = 6. Isolated nodes stay unchanged and
            // water floors are never undercut.
            if (sm > 1)
            {
                var passCount = settings.RoadSmoothProfile ? 52 : 10;
                var scratch = new float[sm];
                while (passCount-- > 0)
                {
                    for (var i = 0; i < sm; i++)
                    {
                        var dirCount = gtheta[i];
                        if (dirCount == 0)
                        {
                            scratch[i] = cz2[i];
                            continue;
                        }

                        var selfWeight = dirCount == 1 ? 2.4f : 2f;
                        var zSum = cz2[i] * selfWeight;
                        var wSum = selfWeight;
                        for (var k = 0; k < dirCount; k++)
                        {
                            var nj = gadjEncoded[i * 8 + k];
                            var dx = spx[nj] - spx[i];
                            var dy = spy[nj] - spy[i];
                            var invDist = 1f / Math.Max(0.75f, (float)Math.Sqrt(dx * dx + dy * dy));
                            zSum += cz2[nj] * invDist;
                            wSum += invDist;
                        }

                        var ztarget = zSum / wSum;
                        if (dirCount == 1)
                            ztarget = ztarget * 0.94f + cx2[i] * 0.06f;

                        if (minZFromWaterPerNode[i] > -100f && ztarget < minZFromWaterPerNode[i])
                            ztarget = minZFromWaterPerNode[i];

                        scratch[i] = ztarget;
                    }

                    Array.Copy(scratch, cz2, sm);
                }

                if (settings.RoadSmoothProfile)
                {
                    // Largest height change allowed per unit of spine length: 0.4 for trails, 0.27
                    // for intercity highways, 0.33 otherwise.
                    var loadBudget = settings.RoadType switch
                    {
                        RoadType.Trail => 0.4f,
                        RoadType.IntercityHighway => 0.27f,
                        _ => 0.33f
                    };
                    // Grade limiting: 28 sweeps in alternating direction; each edge is visited
                    // once per sweep, from its lower-numbered node, and when its height difference
                    // exceeds budget * length both ends move half the excess toward each other.
                    // Example: length 1, budget 0.33, heights 4 and 5: excess 0.67, so they become
                    // 4.335 and 4.665. A water floor can push a node back up afterwards, so the
                    // limit is approached rather than guaranteed.
                    const int relaxOuter = 28;
                    for (var relax = 0; relax < relaxOuter; relax++)
                    {
                        var forward = (relax & 1) == 0;
                        const float segmentMinLen = 0.85f;
                        for (var ri = 0; ri < sm; ri++)
                        {
                            var i = forward ? ri : sm - 1 - ri;
                            var dirCount = gtheta[i];
                            for (var k = 0; k < dirCount; k++)
                            {
                                var nj = gadjEncoded[i * 8 + k];
                                if (nj <= i)
                                    continue;
                                var dx = spx[nj] - spx[i];
                                var dy = spy[nj] - spy[i];
                                var segLen = Math.Max(segmentMinLen, (float)Math.Sqrt(dx * dx + dy * dy));
                                var loadMax = loadBudget * segLen;
                                var dz = cz2[nj] - cz2[i];
                                if (Math.Abs(dz) <= loadMax)
                                    continue;
                                var excess = Math.Abs(dz) - loadMax;
                                var signDz = dz > 0f ? 1f : -1f;
                                cz2[i] += signDz * excess * 0.5f;
                                cz2[nj] -= signDz * excess * 0.5f;
                                if (minZFromWaterPerNode[i] > -100f && cz2[i] < minZFromWaterPerNode[i])
                                    cz2[i] = minZFromWaterPerNode[i];
                                if (minZFromWaterPerNode[nj] > -100f && cz2[nj] < minZFromWaterPerNode[nj])
                                    cz2[nj] = minZFromWaterPerNode[nj];
                            }
                        }
                    }

                    // Three gentle averaging passes on nodes with two or more links, self weight 3
                    // and each neighbour 1, again respecting water floors; dead ends keep their
                    // heights.
                    const int mildLaplacianPasses = 3;
                    for (var lp = 0; lp < mildLaplacianPasses; lp++)
                    {
                        for (var i = 0; i < sm; i++)
                        {
                            var deg = gtheta[i];
                            if (deg < 2)
                            {
                                scratch[i] = cz2[i];
                                continue;
                            }

                            var zmix = cz2[i] * 3f;
                            var div = 3f;
                            for (var k = 0; k < deg; k++)
                            {
                                var nj = gadjEncoded[i * 8 + k];
                                zmix += cz2[nj];
                                div++;
                            }

                            var avg = zmix / div;
                            if (minZFromWaterPerNode[i] > -100f && avg < minZFromWaterPerNode[i])
                                avg = minZFromWaterPerNode[i];
                            scratch[i] = avg;
                        }

                        Array.Copy(scratch, cz2, sm);
                    }
                }
            }

            // Ceiling for all road and shoulder heights: terrain steps plus any positive offset
            // plus 2, at most 36; 20 steps with offset 1 give 23. A negative offset lowers roads
            // below but leaves this ceiling where it is.
            var maxSpineAbs = Math.Min(36f, Math.Max(settings.MaxElevationSteps, 0) + Math.Max(0, settings.RoadElevationOffsetSteps) + 2f);
            for (var i = 0; i < sm; i++)
            {
                // Applies the global road offset, then the water floor, then clamps to 0..ceiling.
                float lifted = cz2[i] + settings.RoadElevationOffsetSteps;
                if (minZFromWaterPerNode[i] > -100f && lifted < minZFromWaterPerNode[i])
                    lifted = minZFromWaterPerNode[i];
                cz2[i] = PerlinNoise2D.Clamp(lifted, 0f, maxSpineAbs);
            }

            // Each road cell takes the height interpolated along the closest spine segment near
            // its owner node, and water cells under the road are held at least 2 above their water
            // surface. RoadDistance 0 seeds the outward expansion, and cut/fill against terrain is
            // recorded both as the cell's own and as the nearby values to be spread.
            for (var i = 0; i < roadCells.Count; i++)
            {
                var p = roadCells[i];
                var node = nodeAtColumn[p.X, p.Z];
                var projected = EvaluateProjectedSpineHeight(p.X, p.Z, node, spx, spy, cz2, gtheta, gadjEncoded);

                if (waterMask[p.X, p.Z])
                {
                    float stepAtCell = settings.EnableWaterLevel
                        ? Math.Max(baseStep[p.X, p.Z], (float)settings.WaterLevelStep)
                        : baseStep[p.X, p.Z];

                    projected = Math.Max(projected, stepAtCell + 2f);
                }

                projected = PerlinNoise2D.Clamp(projected, 0f, maxSpineAbs);
                net.FinalStepFloat[p.X, p.Z] = projected;
                net.RoadDistance[p.X, p.Z] = 0f;
                var baseAtCell = baseStep[p.X, p.Z];
                var cutOut = Math.Max(0f, baseAtCell - projected);
                var fillOut = Math.Max(0f, projected - baseAtCell);
                net.RoadCutDepth[p.X, p.Z] = cutOut;
                net.RoadFillHeight[p.X, p.Z] = fillOut;
                net.NearbyRoadCut[p.X, p.Z] = cutOut;
                net.NearbyRoadFill[p.X, p.Z] = fillOut;
            }

            // shoulderSign starts as each road cell's final height and is copied outward, so every
            // nearby cell learns the height of the road it is closest to.
            var shoulderSign = new float[w, d];
            var roadNeighborQueue = new List<GridPoint>(Math.Min(w * d, roadCells.Count * 6));
            // Dijkstra outward from all road cells up to distance 11.5, carrying the nearest
            // road's height, cut and fill. A cell is only updated when the new distance beats what
            // RoadDistance already holds.
            waterHeap.Clear();

            for (var i = 0; i < roadCells.Count; i++)
            {
                var p = roadCells[i];
                shoulderSign[p.X, p.Z] = net.FinalStepFloat[p.X, p.Z];
                waterHeap.Push(p.Z * w + p.X, 0f);
            }

            while (waterHeap.Count > 0)
            {
                var node = waterHeap.Pop(out var pr);
                var cx = node % w;
                var cz = node / w;
                if (pr > net.RoadDistance[cx, cz] + 1e-4f)
                    continue;

                // Cells are queued as they are settled, in increasing distance, which the
                // averaging loop below depends on.
                if (pr > 0f)
                    roadNeighborQueue.Add(new GridPoint(cx, cz));

                if (pr >= 11.5f)
                    continue;

                for (var k = 0; k < 8; k++)
                {
                    var nx = cx + Dir8Dx[k];
                    var nz = cz + Dir8Dz[k];
                    if ((uint)nx >= (uint)w || (uint)nz >= (uint)d) continue;
                    var nd = pr + Dir8StepLen[k];
                    if (nd + 1e-4f >= net.RoadDistance[nx, nz]) continue;
                    if (nd > 11.5f) continue;
                    net.RoadDistance[nx, nz] = nd;
                    shoulderSign[nx, nz] = shoulderSign[cx, cz];
                    net.NearbyRoadCut[nx, nz] = net.NearbyRoadCut[cx, cz];
                    net.NearbyRoadFill[nx, nz] = net.NearbyRoadFill[cx, cz];
                    waterHeap.Push(nz * w + nx, nd);
                }
            }

            // Each queued cell replaces its carried values with a weighted mean over neighbours
            // more than 0.15 closer to the road, orthogonal weight 1 and diagonal 0.7. Those
            // neighbours came earlier in the queue or are road cells, so softened values spread
            // outward in one sweep; a cell with no closer neighbour keeps its copied values.
            for (var i = 0; i < roadNeighborQueue.Count; i++)
            {
                var p = roadNeighborQueue[i];
                var nx = p.X;
                var nz = p.Z;
                var selfDist = net.RoadDistance[nx, nz];

                var sumSign = 0f;
                var sumCut = 0f;
                var sumFill = 0f;
                var wSum = 0f;
                for (var k = 0; k < 8; k++)
                {
                    var ox = nx + Dir8Dx[k];
                    var oz = nz + Dir8Dz[k];
                    if ((uint)ox >= (uint)w || (uint)oz >= (uint)d)
                        continue;
                    if (net.RoadDistance[ox, oz] >= selfDist - 0.15f)
                        continue;
                    var nw = k < 4 ? 1f : 0.7f;
                    sumSign += shoulderSign[ox, oz] * nw;
                    sumCut += net.NearbyRoadCut[ox, oz] * nw;
                    sumFill += net.NearbyRoadFill[ox, oz] * nw;
                    wSum += nw;
                }

                if (wSum > 0.00001f)
                {
                    shoulderSign[nx, nz] = sumSign / wSum;
                    net.NearbyRoadCut[nx, nz] = sumCut / wSum;
                    net.NearbyRoadFill[nx, nz] = sumFill / wSum;
                }
            }

            // Shoulder blend width, clamped to 0..5 cells. At 0 only non-water cells within 1.15
            // of the road are flagged as shoulder, terrain heights are left alone, and the return
            // skips the smoothing and cut/fill updates below.
            var cross = Math.Clamp(settings.RoadShoulderBlendCells, 0, 5);
            if (cross <= 0)
            {
                for (var i = 0; i < roadNeighborQueue.Count; i++)
                {
                    var p = roadNeighborQueue[i];
                    if (net.RoadDistance[p.X, p.Z] <= 1.15f && !waterMask[p.X, p.Z])
                        net.IsRoadShoulder[p.X, p.Z] = true;
                }

                return;
            }
            else
            {
                // The blend band grows with width (cross 2 gives 1.58) and scales how far a height
                // difference is spread; the drop rate caps how fast cells near the road may change
                // height per cell of distance: 1.2 for width 1, 0.92 for 2, 0.76 for 3 and more.
                var blendBand = 0.9f + cross * 0.34f;
                var waterSideDropBlend = cross >= 3 ? 0.76f : cross == 2 ? 0.92f : 1.2f;

                for (var i = 0; i < roadNeighborQueue.Count; i++)
                {
                    var p = roadNeighborQueue[i];
                    if (waterMask[p.X, p.Z])
                        continue;

                    var dist = net.RoadDistance[p.X, p.Z];
                    var baseZ = baseStep[p.X, p.Z];

                    // dirDz is terrain minus carried road height: positive where the ground stands
                    // above the road, negative where it lies below.
                    var signed = shoulderSign[p.X, p.Z];
                    var dirDz = baseZ - signed;
                    var deltaMag = Math.Abs(dirDz);

                    // Reach of the blend: at least cross + 0.75, larger for bigger height
                    // differences, clamped to 1.45..10.5. Example: cross 2 and difference 3 give
                    // max(2.75, 3 * 1.58 + 0.85) = 5.59. Cells farther out keep their terrain
                    // height.
                    var reachMax = PerlinNoise2D.Clamp(Math.Max(cross + 0.75f, deltaMag * blendBand + 0.85f), 1.45f, 10.5f);
                    if (dist > reachMax)
                        continue;

                    // Blend factor from 0 at the road to 1 at the reach, mixing a smoothstep (55%)
                    // with a 1.28 power curve (45%); at dist 2 of reach 5.59, t = 0.358 gives
                    // about 0.282.
                    var tLin = PerlinNoise2D.Clamp01(dist / reachMax);
                    var tSmooth = tLin * tLin * (3f - 2f * tLin);
                    var tGamma = (float)Math.Pow(tLin, 1.28f);
                    var blendedNeutralSlope = 0.55f * tSmooth + 0.45f * tGamma;

                    float hNew;

                    // Differences under 0.08 steps stay as terrain.
                    if (deltaMag < 0.08f)
                    {
                        hNew = baseZ;
                    }
                    else if (dirDz > 0f)
                    {
                        // Ground above the road: height climbs from road toward terrain along the
                        // blend. While t is below 0.72 a cap of road + dist * drop limits how fast
                        // the first cells rise, faded out between t 0.32 and 0.72, and the result
                        // stays between road and terrain. Example: road 4, terrain 7, dist 2,
                        // reach 5.59 gives 4 + 3 * 0.282 = 4.85, under the cap of 5.84.
                        hNew = signed + dirDz * blendedNeutralSlope;

                        var shelfDownhill = signed + dist * waterSideDropBlend;
                        if (tLin < 0.72f)
                        {
                            var gate = 1f - PerlinNoise2D.SmoothStep(0.32f, 0.72f, tLin);
                            var limited = Math.Min(hNew, shelfDownhill);
                            hNew += (limited - hNew) * gate;
                        }

                        hNew = Math.Min(baseZ, Math.Max(signed, hNew));
                    }
                    else
                    {
                        // Ground below the road: height falls from road to terrain on a plain
                        // smoothstep, a gated floor of road - dist * drop keeps cells near the
                        // road from dropping too fast, and the result stays between terrain and
                        // road.
                        var tSmootherFall = tLin * tLin * (3f - 2f * tLin);
                        hNew = signed + dirDz * tSmootherFall;

                        var shelfUphill = signed - dist * waterSideDropBlend;
                        if (tLin < 0.72f)
                        {
                            var gate = 1f - PerlinNoise2D.SmoothStep(0.32f, 0.72f, tLin);
                            var raised = Math.Max(hNew, shelfUphill);
                            hNew += (raised - hNew) * gate;
                        }

                        hNew = Math.Max(baseZ, Math.Min(signed, hNew));

                        // Near water any fill raised above terrain is scaled by a smoothstep of
                        // the distance to water: removed entirely within 2.2 cells, growing back
                        // to full at 5.6.
                        if (hasWater && hNew > baseZ)
                        {
                            var wd = distToWater[p.X, p.Z];
                            if (wd < 5.6f)
                            {
                                var gateIn = PerlinNoise2D.SmoothStep(2.2f, 5.6f, wd);
                                hNew = baseZ + (hNew - baseZ) * gateIn;
                            }
                        }
                    }

                    // No shoulder cell ends below the terrain of an orthogonally adjacent water
                    // cell.
                    for (var k = 0; k < 4; k++)
                    {
                        var nx = p.X + OrthoDx[k];
                        var nz = p.Z + OrthoDz[k];
                        if ((uint)nx >= (uint)w || (uint)nz >= (uint)d || !waterMask[nx, nz])
                            continue;
                        if (hNew < baseStep[nx, nz])
                            hNew = baseStep[nx, nz];
                    }

                    hNew = PerlinNoise2D.Clamp(hNew, 0f, maxSpineAbs);
                    net.FinalStepFloat[p.X, p.Z] = hNew;

                    // A cell counts as shoulder when it lies within max(1.45, cross + 0.35) of the
                    // road or its height moved by 0.16 or more.
                    if (dist <= Math.Max(1.45f, cross + 0.35f) || Math.Abs(hNew - baseZ) >= 0.16f)
                        net.IsRoadShoulder[p.X, p.Z] = true;
                }
            }

            // One smoothing pass on shoulder cells more than 1.05 from the road: centre weight
            // 2.6, orthogonal neighbours 1, diagonal 0.65. Water cells are ignored, and on maps
            // with water so are road cells within 4.2 of water, which keeps raised bridge
            // approaches from lifting nearby shoulders. Results go into a copy, so every cell
            // reads pre-pass values.
            var smoothedShoulder = (float[,])net.FinalStepFloat.Clone();
            for (var i = 0; i < roadNeighborQueue.Count; i++)
            {
                var p = roadNeighborQueue[i];
                var nx = p.X;
                var nz = p.Z;

                if (waterMask[nx, nz] || !net.IsRoadShoulder[nx, nz])
                    continue;
                if (net.RoadDistance[nx, nz] <= 1.05f)
                    continue;

                var sum = net.FinalStepFloat[nx, nz] * 2.6f;
                var div = 2.6f;
                for (var k = 0; k < 8; k++)
                {
                    var ox = nx + Dir8Dx[k];
                    var rawOz = nz + Dir8Dz[k];
                    if ((uint)ox >= (uint)w || (uint)rawOz >= (uint)d)
                        continue;
                    var oz = czSafe(rawOz, d);
                    if (waterMask[ox, oz])
                        continue;

                    if (hasWater && net.IsRoad[ox, oz] && distToWater[ox, oz] < 4.2f)
                        continue;

                    var nw = k < 4 ? 1f : 0.65f;
                    sum += net.FinalStepFloat[ox, oz] * nw;
                    div += nw;
                }

                smoothedShoulder[nx, nz] = sum / div;
            }

            // Writes the smoothed heights back, again never below an orthogonally adjacent water
            // cell's terrain.
            for (var i = 0; i < roadNeighborQueue.Count; i++)
            {
                var p = roadNeighborQueue[i];
                var nx = p.X;
                var nz = p.Z;
                if (waterMask[nx, nz] || !net.IsRoadShoulder[nx, nz])
                    continue;
                if (net.RoadDistance[nx, nz] <= 1.05f)
                    continue;

                var relaxed = smoothedShoulder[nx, nz];
                for (var k = 0; k < 4; k++)
                {
                    var wx = nx + OrthoDx[k];
                    var wz = nz + OrthoDz[k];
                    if ((uint)wx >= (uint)w || (uint)wz >= (uint)d || !waterMask[wx, wz])
                        continue;
                    if (relaxed < baseStep[wx, wz])
                        relaxed = baseStep[wx, wz];
                }

                net.FinalStepFloat[nx, nz] = relaxed;
            }

            // Cut and fill for every reached non-water cell are recomputed against the original
            // terrain now that heights are final; road cells had theirs set during projection.
            for (var i = 0; i < roadNeighborQueue.Count; i++)
            {
                var p = roadNeighborQueue[i];
                var nx = p.X;
                var nz = p.Z;
                if (waterMask[nx, nz])
                    continue;

                var hEdit = net.FinalStepFloat[nx, nz];
                var bEdit = baseStep[nx, nz];
                net.RoadCutDepth[nx, nz] = Math.Max(0f, bEdit - hEdit);
                net.RoadFillHeight[nx, nz] = Math.Max(0f, hEdit - bEdit);
            }
        }

        /// <summary>
        /// Clamps a z index into 0..d-1.
        /// </summary>
        private static int czSafe(int val, int d)
            => val < 0 ? 0 : val >= d ? d - 1 : val;

        /// <summary>
        /// Height for a road cell from the spine around its owner node: it tests segments from the
        /// owner to each neighbour and from each neighbour on to its other neighbours, and returns
        /// the height interpolated at the nearest projection. An unowned cell gets 0 and an
        /// isolated node returns its own height.
        /// </summary>
        private static float EvaluateProjectedSpineHeight(
            int gx,
            int gz,
            int s0,
            float[] sx,
            float[] sz,
            float[] spineZ,
            int[] adjCounts,
            int[] adjList)
        {
            if (s0 < 0) return 0f;
            var nbrs = adjCounts[s0];
            if (nbrs == 0) return spineZ[s0];

            var bestDistSq = float.MaxValue;
            var bestZ = spineZ[s0];
            for (var ji = 0; ji < nbrs; ji++)
            {
                var s1 = adjList[s0 * 8 + ji];
                ProjectOntoSegment(gx, gz, s0, s1, sx, sz, spineZ, ref bestDistSq, ref bestZ);
                var nbrs2 = adjCounts[s1];
                for (var k = 0; k < nbrs2; k++)
                {
                    var s2 = adjList[s1 * 8 + k];
                    if (s2 == s0) continue;
                    ProjectOntoSegment(gx, gz, s1, s2, sx, sz, spineZ, ref bestDistSq, ref bestZ);
                }
            }

            return bestZ;
        }

        /// <summary>
        /// Projects a cell onto segment u-v, clamping to the ends (a segment shorter than about
        /// 0.003 collapses to u), and when the projection is closer than the best so far records
        /// its squared distance and interpolated height. Example: u at (0,0) height 4, v at (2,0)
        /// height 6, cell (1,1): t 0.5, distance squared 1, height 5.
        /// </summary>
        private static void ProjectOntoSegment(
            int gx,
            int gz,
            int u,
            int v,
            float[] sx,
            float[] sz,
            float[] spineZ,
            ref float bestDistSq,
            ref float bestZ)
        {
            float uSx = sx[u], uSz = sz[u];
            var dx = sx[v] - uSx;
            var dz = sz[v] - uSz;
            var segLenSq = dx * dx + dz * dz;
            float t = segLenSq > 1e-5f
                ? PerlinNoise2D.Clamp01(((gx - uSx) * dx + (gz - uSz) * dz) / segLenSq)
                : 0f;

            var projX = uSx + t * dx;
            var projZ = uSz + t * dz;
            var offX = gx - projX;
            var offZ = gz - projZ;
            var distSq = offX * offX + offZ * offZ;
            if (distSq >= bestDistSq)
                return;
            bestDistSq = distSq;
            bestZ = spineZ[u] + t * (spineZ[v] - spineZ[u]);
        }

        /// <summary>
        /// Removes short spurs from the spine, up to three passes while something was removed. Each
        /// leaf (one spine neighbour) is walked along its chain until a cell with three or more
        /// neighbours; chains that end elsewhere, or walks that pass 17 cells, are kept. A chain is
        /// erased when its length is at most max(2, ceil(inwardDist at the junction + 1.15)), so a
        /// junction 2 cells inside the road removes chains of up to 4 cells; the junction cell
        /// itself stays.
        /// </summary>
        private static void TrimShortSpineSpurs(
            bool[,] spineMask,
            float[,] inwardDist,
            int w,
            int d)
        {
            const int maxPasses = 3;
            var chainCells = new List<GridPoint>(16);

            for (var pass = 0; pass < maxPasses; pass++)
            {
                // Leaves are collected before any removal in the pass, and each is rechecked
                // before walking because an earlier removal may have changed it.
                var leaves = new List<GridPoint>(32);
                for (var z = 0; z < d; z++)
                for (var x = 0; x < w; x++)
                {
                    if (!spineMask[x, z]) continue;
                    if (CountSpineNeighbors8(spineMask, x, z, w, d) == 1)
                        leaves.Add(new GridPoint(x, z));
                }

                var removedThisPass = false;
                for (var i = 0; i < leaves.Count; i++)
                {
                    var leaf = leaves[i];
                    if (!spineMask[leaf.X, leaf.Z]) continue;
                    if (CountSpineNeighbors8(spineMask, leaf.X, leaf.Z, w, d) != 1) continue;

                    chainCells.Clear();
                    var parentX = -1;
                    var parentZ = -1;
                    var junctionNeighbors = 0;
                    var junction = leaf;
                    var current = leaf;
                    while (chainCells.Count <= 16)
                    {
                        chainCells.Add(current);
                        var n = 0;
                        GridPoint nextStep = default;
                        for (var ring = 0; ring < 8; ring++)
                        {
                            var nx = current.X + Dir8Dx[ring];
                            var nz = current.Z + Dir8Dz[ring];
                            if ((uint)nx >= (uint)w || (uint)nz >= (uint)d) continue;
                            if (!spineMask[nx, nz]) continue;
                            n++;
                            if (nx == parentX && nz == parentZ) continue;
                            nextStep = new GridPoint(nx, nz);
                        }

                        if (chainCells.Count > 1 && n != 2)
                        {
                            junctionNeighbors = n;
                            junction = current;
                            break;
                        }

                        if (chainCells.Count == 1 && n != 1)
                            break;

                        parentX = current.X;
                        parentZ = current.Z;
                        current = nextStep;

                        var nextDeg = CountSpineNeighbors8(spineMask, current.X, current.Z, w, d);
                        if (nextDeg >= 3)
                        {
                            junctionNeighbors = nextDeg;
                            junction = current;
                            break;
                        }

                        if (nextDeg <= 1)
                        {
                            junctionNeighbors = 1;
                            break;
                        }
                    }

                    if (junctionNeighbors < 3) continue;

                    var inwardRadius = Math.Max(2, (int)Math.Ceiling(inwardDist[junction.X, junction.Z] + 1.15f));
                    if (chainCells.Count > inwardRadius) continue;

                    for (var k = 0; k < chainCells.Count; k++)
                        spineMask[chainCells[k].X, chainCells[k].Z] = false;
                    removedThisPass = true;
                }

                if (!removedThisPass)
                    break;
            }
        }

        /// <summary>
        /// Counts spine cells among the eight neighbours, ignoring positions outside the grid.
        /// </summary>
        private static int CountSpineNeighbors8(bool[,] spineMask, int gx, int gz, int w, int d)
        {
            var count = 0;
            for (var ring = 0; ring < 8; ring++)
            {
                var nx = gx + Dir8Dx[ring];
                var nz = gz + Dir8Dz[ring];
                if ((uint)nx >= (uint)w || (uint)nz >= (uint)d) continue;
                if (spineMask[nx, nz]) count++;
            }

            return count;
        }

        /// <summary>
        /// Blurs a field with a 3 by 3 kernel weighted 4 at the centre, 2 orthogonal and 1
        /// diagonal, repeated passes times. At edges only in-bounds weights are summed, so each
        /// result stays a weighted mean. Two buffers swap each pass; the source array is never
        /// modified, and zero passes return a plain copy.
        /// </summary>
        private static float[,] ComputeMacroSmoothedField(float[,] src, int w, int d, int passes)
        {
            var cur = (float[,])src.Clone();
            var tmp = new float[w, d];
            for (var p = 0; p < passes; p++)
            {
                for (var z = 0; z < d; z++)
                for (var x = 0; x < w; x++)
                {
                    float sumW = 0f;
                    float sumV = 0f;
                    for (var oy = -1; oy <= 1; oy++)
                    {
                        var zz = z + oy;
                        if ((uint)zz >= (uint)d) continue;
                        for (var ox = -1; ox <= 1; ox++)
                        {
                            var xx = x + ox;
                            if ((uint)xx >= (uint)w) continue;
                            var wgt = (ox == 0 && oy == 0) ? 4f : (ox == 0 || oy == 0) ? 2f : 1f;
                            sumV += cur[xx, zz] * wgt;
                            sumW += wgt;
                        }
                    }

                    tmp[x, z] = sumV / sumW;
                }

                (cur, tmp) = (tmp, cur);
            }

            return cur;
        }
    }
}
