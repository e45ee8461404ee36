/*
 * Keeps a hand-painted edit layer over a grid of 2×2 cells, held as parallel [x, z] grids: a
 * height offset, a smoothing blend weight, a biome override, road and water masks with a per-cell
 * water level, and a prop category with a density. Brush calls go through ApplyBrush or
 * ApplyBrushLine, which clip the brush to the grid and hand a bounding box to one per-layer
 * writer. Each writer reports whether any cell changed and sets a per-layer Has*Edits flag;
 * counts, clears and snapshots use those flags to skip empty layers. Undo works on whole-layer
 * snapshots: call BeginUndoStroke before a drag and CommitUndoStroke after it, or call
 * PushUndoSnapshot before a one-shot change such as a clear. EnsureSize and RestoreSnapshot resize
 * by re-centring the old grids in the new size, cropping or padding rather than interpolating.
 */
using System;

namespace TSTerrainGenerator.Core
{
    /// <summary>
    /// Отдельный слой ручной покраски высот/биомов, применяется поверх сгенерированной карты.
    /// </summary>
    public sealed class TerrainPaintOverlay
    {
        /// <summary>
        /// Marks a cell with no biome override; new and cleared biome grids are filled with it, and
        /// flags and counts test cells against it.
        /// </summary>
        public const sbyte BiomeNone = -1;

        /// <summary>
        /// Road mask cell values. Only 1 counts as a painted road cell, but any nonzero value,
        /// erase included, keeps HasRoadEdits true.
        /// </summary>
        public const byte RoadMaskNone = 0;
        public const byte RoadMaskPaint = 1;
        public const byte RoadMaskErase = 2;

        /// <summary>
        /// Water mask cell values. Values 1 to 3 count as painted water; 4 (erase) is not counted
        /// but still sets HasWaterEdits.
        /// </summary>
        public const byte WaterMaskNone = 0;
        public const byte WaterMaskStream = 1;
        public const byte WaterMaskRiver = 2;
        public const byte WaterMaskLake = 3;
        public const byte WaterMaskErase = 4;
        /// <summary>
        /// The smallest short value; it marks a cell with no fixed water level and is the fill
        /// value of ManualWaterTargetStep.
        /// </summary>
        public const short WaterTargetStepAuto = -32768;

        /// <summary>
        /// Prop mask values. -2 is the fill value of an empty cell, -1 is written by the erase
        /// tool, and any value of 0 or more counts as a painted prop cell.
        /// </summary>
        public const sbyte PropMaskNone = -2;
        public const sbyte PropMaskErase = -1;
        public const sbyte PropMaskAllBiome = 0;
        public const sbyte PropMaskTrees = 1;
        public const sbyte PropMaskGrass = 2;
        public const sbyte PropMaskRocks = 3;
        public const sbyte PropMaskDebris = 4;

        /// <summary>
        /// Copy of the layer at one moment. A grid is null when its layer's flag was false at
        /// capture, and RestoreSnapshot reads null as "this layer is empty". The stored size lets a
        /// restore after a resize re-centre the data.
        /// </summary>
        private sealed class OverlaySnapshot
        {
            public int Width2x2;
            public int Depth2x2;
            public float[,] HeightDeltaNorm;
            public float[,] SmoothBlendMask;
            public sbyte[,] BiomeOverride;
            public byte[,] ManualRoadMask;
            public byte[,] ManualWaterMask;
            public short[,] ManualWaterTargetStep;
            public sbyte[,] ManualPropCategoryMask;
            public float[,] ManualPropDensityMask;
        }

        /// <summary>
        /// Lists used as stacks: the newest entry is at the end, and the oldest is removed from
        /// index 0 once the count passes MaxUndoSteps. The initial capacity of 25 holds the 24 kept
        /// steps plus the one added just before trimming.
        /// </summary>
        private readonly System.Collections.Generic.List<OverlaySnapshot> _undoStack = new System.Collections.Generic.List<OverlaySnapshot>(25);
        private readonly System.Collections.Generic.List<OverlaySnapshot> _redoStack = new System.Collections.Generic.List<OverlaySnapshot>(25);
        /// <summary>
        /// The "before" state taken by BeginUndoStroke, held until CommitUndoStroke decides whether
        /// to keep it. PushUndoSnapshot discards it, so a half-finished stroke cannot push a second
        /// entry later.
        /// </summary>
        private OverlaySnapshot _pendingStrokeSnapshot;
        /// <summary>
        /// Reusable buffer for ApplyHeightSmooth. It grows when a larger padded window is needed
        /// and is never shrunk.
        /// </summary>
        private float[] _smoothScratch;

        /// <summary>
        /// Limit applied separately to the undo stack and the redo stack.
        /// </summary>
        public const int MaxUndoSteps = 24;

        /// <summary>
        /// Grid size in cells, kept within 4..256 by EnsureSize; every layer grid is allocated as
        /// [Width2x2, Depth2x2] and indexed [x, z].
        /// </summary>
        public int Width2x2 { get; private set; }
        public int Depth2x2 { get; private set; }
        /// <summary>
        /// Per-cell offset added to the base normalized height, kept within -1..1 by the height
        /// brushes. The constructor allocates it, and this class only replaces it with another grid
        /// of the current size.
        /// </summary>
        public float[,] HeightDeltaNorm { get; private set; }
        /// <summary>
        /// Per cell, the largest weight × strength of any smoothing stamp that changed that cell,
        /// within 0..1. Smoothing only raises it; ClearHeights and ClearAll zero it together with
        /// the heights.
        /// </summary>
        public float[,] SmoothBlendMask { get; private set; }
        public sbyte[,] BiomeOverride { get; private set; }
        /// <summary>
        /// Set to true directly when a brush writes a non-empty value, and set by a full scan after
        /// erases, restores and resizes. The flags let counts, clears and snapshots skip empty
        /// layers.
        /// </summary>
        public bool HasHeightEdits { get; private set; }
        public bool HasBiomeEdits { get; private set; }
        public bool HasRoadEdits { get; private set; }
        public bool HasWaterEdits { get; private set; }
        public bool HasPropEdits { get; private set; }
        public bool HasAnyEdits => HasHeightEdits || HasBiomeEdits || HasRoadEdits || HasWaterEdits || HasPropEdits;
        public bool CanUndo => _undoStack.Count > 0;
        public bool CanRedo => _redoStack.Count > 0;
        public int UndoCount => _undoStack.Count;
        public int RedoCount => _redoStack.Count;

        /// <summary>0 = нет, 1 = дорога, 2 = стереть (не даёт сгенерированной дороге нарисоваться).</summary>
        public byte[,] ManualRoadMask { get; private set; }

        /// <summary>0 = нет, 1 = ручей, 2 = река, 3 = озеро, 4 = стереть.</summary>
        public byte[,] ManualWaterMask { get; private set; }
        /// <summary>Целевой уровень воды в шагах, <see cref="WaterTargetStepAuto"/> = авто.</summary>
        public short[,] ManualWaterTargetStep { get; private set; }

        /// <summary>
        /// -2 = нет, -1 = стереть декор, 0 = «All biome», 1+ = фильтр категории.
        /// </summary>
        public sbyte[,] ManualPropCategoryMask { get; private set; }
        /// <summary>0..1 — сколько кандидатов в клетке действительно ставить (доля для «все», сила для категории).</summary>
        public float[,] ManualPropDensityMask { get; private set; }

        /// <summary>
        /// Defaults to 32×32; EnsureSize does all the allocation, so every grid exists once
        /// construction finishes.
        /// </summary>
        public TerrainPaintOverlay(int width2x2 = 32, int depth2x2 = 32)
        {
            EnsureSize(width2x2, depth2x2);
        }

        /// <summary>Создаёт или ресэмплит слой под текущий размер проекта.</summary>
        public void EnsureSize(int width2x2, int depth2x2)
        {
            // Out-of-range sizes are clamped rather than rejected: a request of 300 becomes 256,
            // and 0 becomes 4.
            var w = Math.Clamp(width2x2, 4, 256);
            var d = Math.Clamp(depth2x2, 4, 256);
            // At the same size, the current grids and their edits are kept untouched. On the first
            // call HeightDeltaNorm is null, so allocation always runs.
            if (HeightDeltaNorm != null && Width2x2 == w && Depth2x2 == d)
                return;

            // Fresh grids start empty for each layer: 0 for the numeric grids, BiomeNone,
            // WaterTargetStepAuto and PropMaskNone for the rest.
            var newHeight = new float[w, d];
            var newSmooth = new float[w, d];
            var newBiome = CreateFilledSByteGrid(w, d, BiomeNone);
            var newRoad = new byte[w, d];
            var newWater = new byte[w, d];
            var newWaterStep = CreateFilledShortGrid(w, d, WaterTargetStepAuto);
            var newPropCat = CreateFilledSByteGrid(w, d, PropMaskNone);
            var newPropDens = new float[w, d];

            // Old data is copied only when some layer holds edits; otherwise the empty new grids
            // already match.
            if (HeightDeltaNorm != null && Width2x2 > 0 && Depth2x2 > 0 && HasAnyEdits)
            {
                // The old grid is centred in the new one. Growing from 32 to 40 moves old cell
                // (0,0) to (4,4); shrinking crops cells from both edges.
                ResampleAll(
                    HeightDeltaNorm, SmoothBlendMask, BiomeOverride, ManualRoadMask, ManualWaterMask, ManualWaterTargetStep,
                    ManualPropCategoryMask, ManualPropDensityMask,
                    Width2x2, Depth2x2,
                    newHeight, newSmooth, newBiome, newRoad, newWater, newWaterStep, newPropCat, newPropDens, w, d);
            }

            // Undo and redo snapshots keep their old size and are re-centred by RestoreSnapshot
            // when they are used.
            Width2x2 = w;
            Depth2x2 = d;
            HeightDeltaNorm = newHeight;
            SmoothBlendMask = newSmooth;
            BiomeOverride = newBiome;
            ManualRoadMask = newRoad;
            ManualWaterMask = newWater;
            ManualWaterTargetStep = newWaterStep;
            ManualPropCategoryMask = newPropCat;
            ManualPropDensityMask = newPropDens;
            // Flags are rescanned because cropping can drop every edited cell of a layer.
            RecomputeEditFlags();
        }

        /// <summary>
        /// Records the current state as one undo step for operations that are not brush strokes,
        /// such as the clears. It is pushed before the change, even if the change later alters
        /// nothing.
        /// </summary>
        public void PushUndoSnapshot()
        {
            if (HeightDeltaNorm == null)
                return;
            _pendingStrokeSnapshot = null;
            _undoStack.Add(CaptureSnapshot());
            // Drops the oldest step so at most MaxUndoSteps remain.
            if (_undoStack.Count > MaxUndoSteps)
                _undoStack.RemoveAt(0);
            // A new edit starts a new branch, so the steps that could be redone no longer apply.
            _redoStack.Clear();
        }

        /// <summary>Начинает один undo-штрих (ЛКМ мышью). Снимок «до» делается сразу.</summary>
        public void BeginUndoStroke()
        {
            // Must be called before the stroke's first ApplyBrush, because the snapshot taken here
            // is the state that Undo returns to.
            if (HeightDeltaNorm == null)
                return;
            _pendingStrokeSnapshot = CaptureSnapshot();
        }

        /// <summary>Завершает штрих ЛКМ: если хоть одна клетка изменилась — записывает «до» в undo.</summary>
        public void CommitUndoStroke(bool anyCellChanged)
        {
            // Takes the pending snapshot and clears it in one go, so a second commit for the same
            // stroke does nothing.
            var pending = _pendingStrokeSnapshot;
            _pendingStrokeSnapshot = null;
            // A stroke that changed no cell leaves no undo entry, and a commit with no matching
            // BeginUndoStroke is ignored.
            if (!anyCellChanged || pending == null)
                return;
            // Pushes the state from before the stroke, then trims and clears redo as
            // PushUndoSnapshot does.
            _undoStack.Add(pending);
            if (_undoStack.Count > MaxUndoSteps)
                _undoStack.RemoveAt(0);
            _redoStack.Clear();
        }

        /// <summary>
        /// Swaps the current state with the newest undo step, returning false when there is none.
        /// </summary>
        public bool Undo()
        {
            if (_undoStack.Count == 0)
                return false;
            // The current state is captured before the restore so that Redo can come back to it;
            // the redo stack is trimmed to the same limit.
            _redoStack.Add(CaptureSnapshot());
            if (_redoStack.Count > MaxUndoSteps)
                _redoStack.RemoveAt(0);
            // The snapshot is removed from the stack before it is restored, and RestoreSnapshot
            // may adopt its grids directly, so each snapshot is installed once.
            var idx = _undoStack.Count - 1;
            var snap = _undoStack[idx];
            _undoStack.RemoveAt(idx);
            RestoreSnapshot(snap);
            return true;
        }

        /// <summary>
        /// Mirror of Undo: the current state goes onto the undo stack and the newest redo step is
        /// restored.
        /// </summary>
        public bool Redo()
        {
            if (_redoStack.Count == 0)
                return false;
            // Unlike PushUndoSnapshot, this push leaves the redo stack alone so later steps can
            // still be redone.
            _undoStack.Add(CaptureSnapshot());
            if (_undoStack.Count > MaxUndoSteps)
                _undoStack.RemoveAt(0);
            var idx = _redoStack.Count - 1;
            var snap = _redoStack[idx];
            _redoStack.RemoveAt(idx);
            RestoreSnapshot(snap);
            return true;
        }

        /// <summary>
        /// Применяет кисть к клетке (cx,cz) в координатах сетки 2×2 с радиусом в клетках.
        /// Возвращает true если что-то действительно изменилось.
        /// </summary>
        public bool ApplyBrush(
            PaintToolMode tool,
            int cx,
            int cz,
            float radiusCells,
            float strength01,
            BiomeId paintBiome = BiomeId.Grassland,
            float flattenTargetNormalized01 = 0.5f,
            float[,] baseNormalizedHeight = null,
            WaterBrushType waterType = WaterBrushType.River,
            short lakeTargetStep = WaterTargetStepAuto,
            PropCategory paintPropCategory = PropCategory.AllBiome)
        {
            // A missing tool or a NaN or infinite radius rejects the stamp, while a bad strength
            // falls back to 0.5 below.
            if (tool == PaintToolMode.None || HeightDeltaNorm == null || float.IsNaN(radiusCells) || float.IsInfinity(radiusCells))
                return false;

            // Radius is limited to 1..32 cells and strength to 0.05..1, so a stamp always has some
            // effect wherever its weight is positive.
            var r = PerlinNoise2D.Clamp(radiusCells, 1f, 32f);
            var strength = float.IsNaN(strength01) || float.IsInfinity(strength01)
                ? 0.5f
                : PerlinNoise2D.Clamp(strength01, 0.05f, 1f);
            // Bounding square of the stamp, clipped to the grid. With r = 2.5, step = 3, so cx = 1
            // gives minX = 0 and maxX = 4 on a wide enough grid.
            var step = (int)Math.Ceiling(r);
            var minX = Math.Max(0, cx - step);
            var maxX = Math.Min(Width2x2 - 1, cx + step);
            var minZ = Math.Max(0, cz - step);
            var maxZ = Math.Min(Depth2x2 - 1, cz + step);
            // A centre far outside the grid gives an empty box: with cx = -10 and r = 3, maxX = -7
            // is below minX = 0, so nothing is painted.
            if (minX > maxX || minZ > maxZ)
                return false;

            // Base heights are used only when their size matches the grid exactly; otherwise
            // flatten and smooth assume a base of 0.5 in every cell.
            var hasBase = baseNormalizedHeight != null
                && baseNormalizedHeight.GetLength(0) == Width2x2
                && baseNormalizedHeight.GetLength(1) == Depth2x2;

            // The height tools weight cells by ComputeSmoothFalloff, while the mask tools fill a
            // hard disc with one value.
            switch (tool)
            {
                case PaintToolMode.HeightRaise:
                    return ApplyHeightRaiseLower(+1f, cx, cz, r, strength, minX, maxX, minZ, maxZ);
                case PaintToolMode.HeightLower:
                    return ApplyHeightRaiseLower(-1f, cx, cz, r, strength, minX, maxX, minZ, maxZ);
                case PaintToolMode.HeightFlatten:
                    // The flatten target is clamped to 0..1 because it is compared with total
                    // normalized height, not with the offset.
                    return ApplyHeightFlatten(cx, cz, r, strength, PerlinNoise2D.Clamp01(flattenTargetNormalized01),
                        hasBase ? baseNormalizedHeight : null, minX, maxX, minZ, maxZ);
                case PaintToolMode.HeightSmooth:
                    return ApplyHeightSmooth(cx, cz, r, strength, hasBase ? baseNormalizedHeight : null, minX, maxX, minZ, maxZ);
                case PaintToolMode.BiomePaint:
                    // The BiomeId value is stored as its sbyte cast, so the enum's values must fit
                    // in an sbyte and must not use -1 (BiomeNone).
                    return ApplyBiomeBrush((sbyte)paintBiome, cx, cz, r, minX, maxX, minZ, maxZ);
                case PaintToolMode.BiomeErase:
                    return ApplyBiomeBrush(BiomeNone, cx, cz, r, minX, maxX, minZ, maxZ);
                case PaintToolMode.RoadPaint:
                    return ApplyRoadBrush(RoadMaskPaint, cx, cz, r, minX, maxX, minZ, maxZ);
                case PaintToolMode.RoadErase:
                    return ApplyRoadBrush(RoadMaskErase, cx, cz, r, minX, maxX, minZ, maxZ);
                case PaintToolMode.WaterPaint:
                    // Only the lake type keeps the requested water level; streams and rivers write
                    // WaterTargetStepAuto.
                    return ApplyWaterBrush(WaterTypeToMask(waterType),
                        waterType == WaterBrushType.Lake ? lakeTargetStep : WaterTargetStepAuto,
                        cx, cz, r, minX, maxX, minZ, maxZ);
                case PaintToolMode.WaterErase:
                    return ApplyWaterBrush(WaterMaskErase, WaterTargetStepAuto, cx, cz, r, minX, maxX, minZ, maxZ);
                case PaintToolMode.PropPaint:
                    // For prop painting the brush strength becomes the cell density; erase writes
                    // density 0.
                    return ApplyPropBrush((sbyte)paintPropCategory, strength, cx, cz, r, minX, maxX, minZ, maxZ);
                case PaintToolMode.PropErase:
                    return ApplyPropBrush(PropMaskErase, 0f, cx, cz, r, minX, maxX, minZ, maxZ);
                default:
                    return false;
            }
        }

        /// <summary>Применяет кисть вдоль отрезка от (x0,z0) до (x1,z1) с интерполяцией для гладкого рисования.</summary>
        public bool ApplyBrushLine(
            PaintToolMode tool,
            int x0, int z0,
            int x1, int z1,
            float radiusCells,
            float strength01,
            BiomeId paintBiome = BiomeId.Grassland,
            float flattenTargetNormalized01 = 0.5f,
            float[,] baseNormalizedHeight = null,
            bool skipStartPoint = false,
            WaterBrushType waterType = WaterBrushType.River,
            short lakeTargetStep = WaterTargetStepAuto,
            PropCategory paintPropCategory = PropCategory.AllBiome)
        {
            // Same guard as ApplyBrush, so an invalid call stamps nothing, not even the endpoint.
            if (tool == PaintToolMode.None || HeightDeltaNorm == null || float.IsNaN(radiusCells) || float.IsInfinity(radiusCells))
                return false;

            var dx = x1 - x0;
            var dz = z1 - z0;
            // Because the endpoints are integers, the distance is either 0 or at least 1, so the
            // branch below runs only when both points are the same cell.
            var distance = (float)Math.Sqrt(dx * dx + dz * dz);
            if (distance < 0.01f)
            {
                // Одиночный клик — применяем только в конечной точке (не дублируем предыдущий штамп)
                if (skipStartPoint)
                    return false;
                // A single point is stamped once, at (x1, z1), unless the caller has already
                // stamped it as the end of the previous segment.
                return ApplyBrush(tool, x1, z1, radiusCells, strength01, paintBiome, flattenTargetNormalized01,
                    baseNormalizedHeight, waterType, lakeTargetStep, paintPropCategory);
            }

            // These tools write discrete mask values rather than weighted height changes.
            var maskTool = tool == PaintToolMode.BiomePaint
                || tool == PaintToolMode.BiomeErase
                || tool == PaintToolMode.RoadPaint
                || tool == PaintToolMode.RoadErase
                || tool == PaintToolMode.WaterPaint
                || tool == PaintToolMode.WaterErase
                || tool == PaintToolMode.PropPaint
                || tool == PaintToolMode.PropErase;
            // Mask tools sample every 0.75 cells so that no cell on the line is skipped. Height
            // tools sample every 35% of the radius, at least 1 cell: radius 10 over a distance of
            // 7 gives spacing 3.5, 2 steps, and stamps at t = 0, 0.5 and 1.
            var spacing = maskTool
                ? 0.75f
                : Math.Max(1f, radiusCells * 0.35f);
            var steps = Math.Max(1, (int)Math.Ceiling(distance / spacing));
            var anyChanged = false;

            // When the start is skipped, (x0, z0) counts as already stamped, so a sample that
            // rounds back to it is dropped. int.MinValue means no cell has been stamped yet.
            var lastX = skipStartPoint ? x0 : int.MinValue;
            var lastZ = skipStartPoint ? z0 : int.MinValue;
            // With a radius below 1.5 a mask stamp covers only its centre cell, so two diagonal
            // neighbours would touch only at a corner without the extra cell added below.
            var maskConnectedSegments = maskTool && radiusCells < 1.5f;

            // Index 0 is (x0, z0) itself; it is skipped when that point was the last stamp of the
            // previous segment.
            for (var i = skipStartPoint ? 1 : 0; i <= steps; i++)
            {
                var t = (float)i / steps;
                // Each sample is rounded to the nearest cell along the straight line between the
                // endpoints.
                var sx = (int)Math.Round(x0 + dx * t);
                var sz = (int)Math.Round(z0 + dz * t);
                // Neighbouring samples often round to the same cell; stamping it twice would add
                // height twice with raise/lower.
                if (sx == lastX && sz == lastZ)
                    continue;

                // Tile-brushes: соединяем угловой шаг дополнительной клеткой,
                // чтобы диагональные переходы не оставляли разрывов.
                if (maskConnectedSegments && lastX != int.MinValue && sx != lastX && sz != lastZ)
                {
                    // Fills the corner of a diagonal step: moving from (2,2) to (3,3) also paints
                    // (3,2), so one-cell lines stay connected edge to edge.
                    if (ApplyBrush(tool, sx, lastZ, radiusCells, strength01, paintBiome, flattenTargetNormalized01,
                        baseNormalizedHeight, waterType, lakeTargetStep, paintPropCategory))
                        anyChanged = true;
                }
                lastX = sx;
                lastZ = sz;

                if (ApplyBrush(tool, sx, sz, radiusCells, strength01, paintBiome, flattenTargetNormalized01,
                    baseNormalizedHeight, waterType, lakeTargetStep, paintPropCategory))
                    anyChanged = true;
            }

            // True when at least one stamp changed a cell, which is what CommitUndoStroke expects.
            return anyChanged;
        }

        public void ClearHeights(bool recordUndo = true)
        {
            // With no height edits there is nothing to clear, and no undo step is pushed.
            if (!HasHeightEdits || HeightDeltaNorm == null)
                return;
            if (recordUndo)
                PushUndoSnapshot();
            // The smoothing blend mask belongs to the height layer and is cleared with it.
            Array.Clear(HeightDeltaNorm, 0, HeightDeltaNorm.Length);
            Array.Clear(SmoothBlendMask, 0, SmoothBlendMask.Length);
            HasHeightEdits = false;
        }

        public void ClearBiomes(bool recordUndo = true)
        {
            if (!HasBiomeEdits || BiomeOverride == null)
                return;
            if (recordUndo)
                PushUndoSnapshot();
            // Filled cell by cell because BiomeNone is -1: Array.Clear would write 0, which is not
            // BiomeNone and would count as an override.
            for (var z = 0; z < Depth2x2; z++)
                for (var x = 0; x < Width2x2; x++)
                    BiomeOverride[x, z] = BiomeNone;
            HasBiomeEdits = false;
        }

        public void ClearRoads(bool recordUndo = true)
        {
            if (!HasRoadEdits || ManualRoadMask == null)
                return;
            if (recordUndo)
                PushUndoSnapshot();
            Array.Clear(ManualRoadMask, 0, ManualRoadMask.Length);
            HasRoadEdits = false;
        }

        public void ClearWater(bool recordUndo = true)
        {
            if (!HasWaterEdits || ManualWaterMask == null)
                return;
            if (recordUndo)
                PushUndoSnapshot();
            // Water levels are reset to WaterTargetStepAuto as well, so no stale level is left
            // behind.
            Array.Clear(ManualWaterMask, 0, ManualWaterMask.Length);
            for (var z = 0; z < Depth2x2; z++)
                for (var x = 0; x < Width2x2; x++)
                    ManualWaterTargetStep[x, z] = WaterTargetStepAuto;
            HasWaterEdits = false;
        }

        public void ClearProps(bool recordUndo = true)
        {
            if (!HasPropEdits || ManualPropCategoryMask == null)
                return;
            if (recordUndo)
                PushUndoSnapshot();
            // Categories are reset to PropMaskNone (-2) by a loop, since zeroing would turn every
            // cell into the "All biome" value 0.
            for (var z = 0; z < Depth2x2; z++)
                for (var x = 0; x < Width2x2; x++)
                    ManualPropCategoryMask[x, z] = PropMaskNone;
            Array.Clear(ManualPropDensityMask, 0, ManualPropDensityMask.Length);
            HasPropEdits = false;
        }

        public void ClearAll(bool recordUndo = true)
        {
            // Clears every layer in one operation behind a single undo snapshot, so one Undo
            // restores all of them.
            if (!HasAnyEdits || HeightDeltaNorm == null)
                return;
            if (recordUndo)
                PushUndoSnapshot();
            Array.Clear(HeightDeltaNorm, 0, HeightDeltaNorm.Length);
            Array.Clear(SmoothBlendMask, 0, SmoothBlendMask.Length);
            for (var z = 0; z < Depth2x2; z++)
            {
                for (var x = 0; x < Width2x2; x++)
                {
                    BiomeOverride[x, z] = BiomeNone;
                    ManualWaterTargetStep[x, z] = WaterTargetStepAuto;
                    ManualPropCategoryMask[x, z] = PropMaskNone;
                }
            }
            Array.Clear(ManualRoadMask, 0, ManualRoadMask.Length);
            Array.Clear(ManualWaterMask, 0, ManualWaterMask.Length);
            Array.Clear(ManualPropDensityMask, 0, ManualPropDensityMask.Length);
            HasHeightEdits = false;
            HasBiomeEdits = false;
            HasRoadEdits = false;
            HasWaterEdits = false;
            HasPropEdits = false;
        }

        /// <summary>
        /// A cell counts when its offset exceeds 1e-4 in magnitude. The flag scan uses 1e-5, so an
        /// offset of 5e-5 keeps HasHeightEdits true but is not counted here.
        /// </summary>
        public int GetModifiedHeightCellCount()
        {
            if (!HasHeightEdits || HeightDeltaNorm == null)
                return 0;
            var n = 0;
            for (var z = 0; z < Depth2x2; z++)
                for (var x = 0; x < Width2x2; x++)
                    if (Math.Abs(HeightDeltaNorm[x, z]) > 1e-4f)
                        n++;
            return n;
        }

        public int GetBiomeOverrideCellCount()
        {
            if (!HasBiomeEdits || BiomeOverride == null)
                return 0;
            var n = 0;
            for (var z = 0; z < Depth2x2; z++)
                for (var x = 0; x < Width2x2; x++)
                    if (BiomeOverride[x, z] != BiomeNone)
                        n++;
            return n;
        }

        /// <summary>
        /// Counts painted road cells only; erase cells are not included.
        /// </summary>
        public int GetPaintedRoadCellCount()
        {
            if (!HasRoadEdits || ManualRoadMask == null)
                return 0;
            var n = 0;
            for (var z = 0; z < Depth2x2; z++)
                for (var x = 0; x < Width2x2; x++)
                    if (ManualRoadMask[x, z] == RoadMaskPaint)
                        n++;
            return n;
        }

        /// <summary>
        /// Counts stream, river and lake cells; erase cells are not included.
        /// </summary>
        public int GetPaintedWaterCellCount()
        {
            if (!HasWaterEdits || ManualWaterMask == null)
                return 0;
            var n = 0;
            for (var z = 0; z < Depth2x2; z++)
                for (var x = 0; x < Width2x2; x++)
                {
                    var m = ManualWaterMask[x, z];
                    if (m == WaterMaskStream || m == WaterMaskRiver || m == WaterMaskLake)
                        n++;
                }
            return n;
        }

        /// <summary>
        /// Values of 0 or more are "All biome" or a category filter; erase (-1) and none (-2) are
        /// not counted.
        /// </summary>
        public int GetPaintedPropCellCount()
        {
            if (!HasPropEdits || ManualPropCategoryMask == null)
                return 0;
            var n = 0;
            for (var z = 0; z < Depth2x2; z++)
                for (var x = 0; x < Width2x2; x++)
                    if (ManualPropCategoryMask[x, z] >= PropMaskAllBiome)
                        n++;
            return n;
        }

        /// <summary>
        /// Gives the same results as the five single-layer counters in one pass over the grid.
        /// </summary>
        public void GetLayerEditCounts(
            out int heightCells,
            out int biomeCells,
            out int waterCells,
            out int roadCells,
            out int propCells)
        {
            // The outputs are zeroed first so that they are assigned even on the early return.
            heightCells = 0;
            biomeCells = 0;
            waterCells = 0;
            roadCells = 0;
            propCells = 0;
            if (!HasAnyEdits || HeightDeltaNorm == null)
                return;

            // The flags are read once into locals so that layers without edits are skipped inside
            // the loop.
            var hh = HasHeightEdits;
            var hb = HasBiomeEdits;
            var hw = HasWaterEdits;
            var hr = HasRoadEdits;
            var hp = HasPropEdits;
            for (var z = 0; z < Depth2x2; z++)
            {
                for (var x = 0; x < Width2x2; x++)
                {
                    if (hh && Math.Abs(HeightDeltaNorm[x, z]) > 1e-4f)
                        heightCells++;
                    if (hb && BiomeOverride[x, z] != BiomeNone)
                        biomeCells++;
                    if (hw)
                    {
                        var wm = ManualWaterMask[x, z];
                        if (wm == WaterMaskStream || wm == WaterMaskRiver || wm == WaterMaskLake)
                            waterCells++;
                    }
                    if (hr && ManualRoadMask[x, z] == RoadMaskPaint)
                        roadCells++;
                    if (hp && ManualPropCategoryMask[x, z] >= PropMaskAllBiome)
                        propCells++;
                }
            }
        }

        /// <summary>
        /// Each case passes an English and a Russian label to Loc.Tr; unlisted values fall back to
        /// the enum name.
        /// </summary>
        public static string GetToolNameRu(PaintToolMode mode)
        {
            switch (mode)
            {
                case PaintToolMode.None: return Loc.Tr("Inspect / Pan", "Просмотр / Навигация");
                case PaintToolMode.HeightRaise: return Loc.Tr("Raise Terrain", "Поднять рельеф");
                case PaintToolMode.HeightLower: return Loc.Tr("Lower Terrain", "Опустить рельеф");
                case PaintToolMode.HeightFlatten: return Loc.Tr("Flatten Height", "Выровнять высоту");
                case PaintToolMode.HeightSmooth: return Loc.Tr("Smooth Terrain", "Сгладить рельеф");
                case PaintToolMode.BiomePaint: return Loc.Tr("Paint Biome", "Кисть биома");
                case PaintToolMode.BiomeErase: return Loc.Tr("Erase Biome", "Стереть биом");
                case PaintToolMode.RoadPaint: return Loc.Tr("Paint Road", "Нарисовать дорогу");
                case PaintToolMode.RoadErase: return Loc.Tr("Erase Road", "Стереть дорогу");
                case PaintToolMode.WaterPaint: return Loc.Tr("Paint Water", "Нарисовать воду");
                case PaintToolMode.WaterErase: return Loc.Tr("Erase Water", "Стереть воду");
                case PaintToolMode.PropPaint: return Loc.Tr("Paint Details", "Кисть декора (пропы)");
                case PaintToolMode.PropErase: return Loc.Tr("Erase Details", "Стереть декор (пропы)");
                default: return mode.ToString();
            }
        }

        public static string GetWaterBrushTypeNameRu(WaterBrushType waterType)
        {
            switch (waterType)
            {
                case WaterBrushType.Stream: return Loc.Tr("Stream", "Ручей");
                case WaterBrushType.River: return Loc.Tr("River", "Река");
                case WaterBrushType.Lake: return Loc.Tr("Lake", "Озеро");
                default: return waterType.ToString();
            }
        }

        public static string GetWaterBodyKindNameRu(WaterBodyKind kind)
        {
            switch (kind)
            {
                // The empty kind shows a plain dash with no translation.
                case WaterBodyKind.None: return "—";
                case WaterBodyKind.Natural: return Loc.Tr("Water", "Вода");
                case WaterBodyKind.Stream: return Loc.Tr("Stream", "Ручей");
                case WaterBodyKind.River: return Loc.Tr("River", "Река");
                case WaterBodyKind.Lake: return Loc.Tr("Lake", "Озеро");
                case WaterBodyKind.Sea: return Loc.Tr("Sea", "Море");
                default: return kind.ToString();
            }
        }

        /// <summary>
        /// River and any unlisted brush type both map to the river mask.
        /// </summary>
        private static byte WaterTypeToMask(WaterBrushType waterType)
        {
            switch (waterType)
            {
                case WaterBrushType.Stream: return WaterMaskStream;
                case WaterBrushType.Lake: return WaterMaskLake;
                case WaterBrushType.River:
                default: return WaterMaskRiver;
            }
        }

        /// <summary>
        /// Each stamp changes a cell by sign × 0.08 × strength × weight. At full strength the
        /// centre moves 0.08, and with r = 4 a cell 2 away (weight 0.5625) moves 0.045.
        /// </summary>
        private bool ApplyHeightRaiseLower(float sign, int cx, int cz, float radius, float strength, int minX, int maxX, int minZ, int maxZ)
        {
            const float maxStepPerStroke = 0.08f;
            var changed = false;
            for (var z = minZ; z <= maxZ; z++)
            {
                for (var x = minX; x <= maxX; x++)
                {
                    var weight = ComputeSmoothFalloff(x - cx, z - cz, radius);
                    if (weight <= 0f)
                        continue;
                    var add = sign * maxStepPerStroke * strength * weight;
                    var oldV = HeightDeltaNorm[x, z];
                    // The offset is clamped to -1..1; a cell already at the limit then changes by
                    // less than 1e-6 and does not count as changed.
                    var newV = PerlinNoise2D.Clamp(oldV + add, -1f, 1f);
                    if (Math.Abs(newV - oldV) <= 1e-6f)
                        continue;
                    HeightDeltaNorm[x, z] = newV;
                    changed = true;
                }
            }
            if (changed)
                HasHeightEdits = true;
            return changed;
        }

        /// <summary>
        /// Moves each cell's total height part of the way toward the target and stores the result
        /// back as an offset from the base height.
        /// </summary>
        private bool ApplyHeightFlatten(int cx, int cz, float radius, float strength, float targetNorm01, float[,] baseHeight,
            int minX, int maxX, int minZ, int maxZ)
        {
            var changed = false;
            for (var z = minZ; z <= maxZ; z++)
            {
                for (var x = minX; x <= maxX; x++)
                {
                    var weight = ComputeSmoothFalloff(x - cx, z - cz, radius);
                    if (weight <= 0f)
                        continue;
                    var baseNorm = baseHeight != null ? baseHeight[x, z] : 0.5f;
                    // Total height is base plus offset, clamped to 0..1. With no base grid the
                    // base is taken as 0.5.
                    var currentNorm = PerlinNoise2D.Clamp01(baseNorm + HeightDeltaNorm[x, z]);
                    var t = PerlinNoise2D.Clamp01(weight * strength);
                    // Example: base 0.4, offset 0.1, target 0.3 and t = 0.5 give current 0.5 and
                    // desired 0.4, so the new offset is 0.0.
                    var desired = currentNorm + (targetNorm01 - currentNorm) * t;
                    var newDelta = PerlinNoise2D.Clamp(desired - baseNorm, -1f, 1f);
                    if (Math.Abs(newDelta - HeightDeltaNorm[x, z]) <= 1e-6f)
                        continue;
                    HeightDeltaNorm[x, z] = newDelta;
                    changed = true;
                }
            }
            if (changed)
                HasHeightEdits = true;
            return changed;
        }

        /// <summary>
        /// Blends each cell toward a weighted 3×3 average of the total heights around it.
        /// </summary>
        private bool ApplyHeightSmooth(int cx, int cz, float radius, float strength, float[,] baseHeight,
            int minX, int maxX, int minZ, int maxZ)
        {
            // The window extends one cell past the brush box so that the 3×3 average at its edge
            // reads real neighbours; it is clipped only at the grid border.
            var padMinX = Math.Max(0, minX - 1);
            var padMaxX = Math.Min(Width2x2 - 1, maxX + 1);
            var padMinZ = Math.Max(0, minZ - 1);
            var padMaxZ = Math.Min(Depth2x2 - 1, maxZ + 1);
            var padW = padMaxX - padMinX + 1;
            var padH = padMaxZ - padMinZ + 1;
            var padLen = padW * padH;
            if (_smoothScratch == null || _smoothScratch.Length < padLen)
                _smoothScratch = new float[padLen];

            var heights = _smoothScratch;
            // Total heights are copied into the scratch buffer first, so every cell averages
            // values from before this stamp rather than values it has already smoothed.
            for (var z = padMinZ; z <= padMaxZ; z++)
            {
                var row = (z - padMinZ) * padW;
                for (var x = padMinX; x <= padMaxX; x++)
                {
                    var baseNorm = baseHeight != null ? baseHeight[x, z] : 0.5f;
                    heights[row + (x - padMinX)] = PerlinNoise2D.Clamp01(baseNorm + HeightDeltaNorm[x, z]);
                }
            }

            var changed = false;
            for (var z = minZ; z <= maxZ; z++)
            {
                for (var x = minX; x <= maxX; x++)
                {
                    var weight = ComputeSmoothFalloff(x - cx, z - cz, radius);
                    if (weight <= 0f)
                        continue;
                    float sum = 0f, wSum = 0f;
                    for (var oz = -1; oz <= 1; oz++)
                    {
                        var yy = z + oz;
                        if (yy < padMinZ || yy > padMaxZ)
                            continue;
                        var row = (yy - padMinZ) * padW;
                        for (var ox = -1; ox <= 1; ox++)
                        {
                            var xx = x + ox;
                            if (xx < padMinX || xx > padMaxX)
                                continue;
                            // Weights are 4 for the centre, 2 for edge neighbours and 1 for
                            // corners, 16 in all inside the grid. At a grid corner the missing
                            // neighbours drop out, leaving 4+2+2+1 = 9.
                            var kw = ox == 0 && oz == 0 ? 4f : (ox == 0 || oz == 0 ? 2f : 1f);
                            sum += heights[row + (xx - padMinX)] * kw;
                            wSum += kw;
                        }
                    }
                    if (wSum <= 1e-5f)
                        continue;
                    var current = heights[(z - padMinZ) * padW + (x - padMinX)];
                    var smoothed = sum / wSum;
                    // Полная сила только в центре; к краям кисти сглаживание слабее.
                    var tGlobal = PerlinNoise2D.Clamp01(weight * strength * 0.85f);
                    var desired = current + (smoothed - current) * tGlobal;
                    // The blended total height becomes an offset again against the same base used
                    // to build the buffer.
                    var baseNorm = baseHeight != null ? baseHeight[x, z] : 0.5f;
                    var newDelta = PerlinNoise2D.Clamp(desired - baseNorm, -1f, 1f);
                    if (Math.Abs(newDelta - HeightDeltaNorm[x, z]) <= 1e-6f)
                        continue;
                    HeightDeltaNorm[x, z] = newDelta;
                    changed = true;
                    // The blend mask keeps the strongest smoothing seen in the cell and is updated
                    // only when the offset actually changed.
                    var blendAdd = weight * strength;
                    var prevBlend = SmoothBlendMask[x, z];
                    var newBlend = Math.Max(prevBlend, blendAdd);
                    if (newBlend > prevBlend + 1e-5f)
                        SmoothBlendMask[x, z] = PerlinNoise2D.Clamp01(newBlend);
                }
            }
            if (changed)
                HasHeightEdits = true;
            return changed;
        }

        /// <summary>
        /// Fills a hard disc of radius r - 0.5. For r = 1 only the centre qualifies; for r = 3 the
        /// limit is 6.25, so offset (2,1) with 5 is painted and (2,2) with 8 is not.
        /// </summary>
        private bool ApplyBiomeBrush(sbyte value, int cx, int cz, float radius, int minX, int maxX, int minZ, int maxZ)
        {
            var inner = Math.Max(0.25f, radius - 0.5f);
            var innerR2 = inner * inner;
            var changed = false;
            for (var z = minZ; z <= maxZ; z++)
            {
                var dz = z - cz;
                for (var x = minX; x <= maxX; x++)
                {
                    var dx = x - cx;
                    if (dx * dx + dz * dz > innerR2 + 1e-4f)
                        continue;
                    // Cells that already hold the value are skipped, so repainting an area reports
                    // no change and leaves no undo entry.
                    if (BiomeOverride[x, z] == value)
                        continue;
                    BiomeOverride[x, z] = value;
                    changed = true;
                }
            }
            if (changed)
            {
                // Painting a biome sets the flag directly, while erasing needs a scan because
                // other cells may still hold overrides.
                if (value != BiomeNone)
                    HasBiomeEdits = true;
                else
                    RecomputeBiomeEditFlag();
            }
            return changed;
        }

        /// <summary>
        /// Same disc as the biome brush. ApplyBrush passes only 1 or 2 here, both nonzero, so
        /// erased cells still keep HasRoadEdits true.
        /// </summary>
        private bool ApplyRoadBrush(byte maskValue, int cx, int cz, float radius, int minX, int maxX, int minZ, int maxZ)
        {
            var inner = Math.Max(0.25f, radius - 0.5f);
            var innerR2 = inner * inner;
            var changed = false;
            for (var z = minZ; z <= maxZ; z++)
            {
                var dz = z - cz;
                for (var x = minX; x <= maxX; x++)
                {
                    var dx = x - cx;
                    if (dx * dx + dz * dz > innerR2 + 1e-4f)
                        continue;
                    if (ManualRoadMask[x, z] == maskValue)
                        continue;
                    ManualRoadMask[x, z] = maskValue;
                    changed = true;
                }
            }
            if (changed)
            {
                if (maskValue != RoadMaskNone)
                    HasRoadEdits = true;
                else
                    RecomputeRoadEditFlag();
            }
            return changed;
        }

        /// <summary>
        /// A cell counts as changed when either its mask or its water level differs, so repainting
        /// a lake with another level is a change.
        /// </summary>
        private bool ApplyWaterBrush(byte maskValue, short targetStep, int cx, int cz, float radius, int minX, int maxX, int minZ, int maxZ)
        {
            var inner = Math.Max(0.25f, radius - 0.5f);
            var innerR2 = inner * inner;
            var changed = false;
            for (var z = minZ; z <= maxZ; z++)
            {
                var dz = z - cz;
                for (var x = minX; x <= maxX; x++)
                {
                    var dx = x - cx;
                    if (dx * dx + dz * dz > innerR2 + 1e-4f)
                        continue;
                    if (ManualWaterMask[x, z] == maskValue && ManualWaterTargetStep[x, z] == targetStep)
                        continue;
                    ManualWaterMask[x, z] = maskValue;
                    ManualWaterTargetStep[x, z] = targetStep;
                    changed = true;
                }
            }
            if (changed)
            {
                if (maskValue != WaterMaskNone)
                    HasWaterEdits = true;
                else
                    RecomputeWaterEditFlag();
            }
            return changed;
        }

        /// <summary>
        /// Same disc as the other mask brushes, writing a category and a density per cell.
        /// </summary>
        private bool ApplyPropBrush(sbyte categoryMask, float density01, int cx, int cz, float radius, int minX, int maxX, int minZ, int maxZ)
        {
            var inner = Math.Max(0.25f, radius - 0.5f);
            var innerR2 = inner * inner;
            var rho = PerlinNoise2D.Clamp01(density01);
            var changed = false;
            for (var z = minZ; z <= maxZ; z++)
            {
                var dz = z - cz;
                for (var x = minX; x <= maxX; x++)
                {
                    var dx = x - cx;
                    if (dx * dx + dz * dz > innerR2 + 1e-4f)
                        continue;
                    var existingCat = ManualPropCategoryMask[x, z];
                    var existingD = ManualPropDensityMask[x, z];
                    float nextD;
                    if (categoryMask == PropMaskErase)
                    {
                        nextD = 0f;
                    }
                    else
                    {
                        // For the same category the density only rises: trees at 0.3 painted with
                        // 0.6 become 0.6, and painted with 0.2 stay at 0.3. A different category
                        // replaces the density outright.
                        nextD = existingCat == categoryMask
                            ? Math.Max(existingD, rho)
                            : rho;
                    }
                    // Unchanged cells are skipped so that a stroke which only repeats existing
                    // values leaves no undo entry.
                    if (existingCat == categoryMask && Math.Abs(existingD - nextD) <= 1e-4f)
                        continue;
                    ManualPropCategoryMask[x, z] = categoryMask;
                    ManualPropDensityMask[x, z] = nextD;
                    changed = true;
                }
            }
            if (changed)
            {
                if (categoryMask != PropMaskNone)
                    HasPropEdits = true;
                else
                    RecomputePropEditFlag();
            }
            return changed;
        }

        /// <summary>
        /// Brush weight of a cell at offset (dx, dz). Radii up to 1.01 give a one-cell brush;
        /// larger radii use (1 - d²/r²)², which is 1 at the centre and 0 at the rim, e.g. 0.5625 at
        /// d = 2 with r = 4.
        /// </summary>
        private static float ComputeSmoothFalloff(int dx, int dz, float radius)
        {
            // Жёсткая кисть 1×1: только клетка (cx, cz).
            if (radius <= 1.01f)
                return dx == 0 && dz == 0 ? 1f : 0f;

            var dist2 = (float)(dx * dx + dz * dz);
            var r2 = radius * radius;
            if (dist2 >= r2)
                return 0f;
            var t = 1f - dist2 / r2;
            return t * t;
        }

        /// <summary>
        /// Layers whose flag is false are stored as null rather than copied. Clone on these
        /// value-type grids yields independent arrays, so later painting does not alter the
        /// snapshot.
        /// </summary>
        private OverlaySnapshot CaptureSnapshot()
        {
            return new OverlaySnapshot
            {
                Width2x2 = Width2x2,
                Depth2x2 = Depth2x2,
                HeightDeltaNorm = HasHeightEdits ? (float[,])HeightDeltaNorm.Clone() : null,
                SmoothBlendMask = HasHeightEdits ? (float[,])SmoothBlendMask.Clone() : null,
                BiomeOverride = HasBiomeEdits ? (sbyte[,])BiomeOverride.Clone() : null,
                ManualRoadMask = HasRoadEdits ? (byte[,])ManualRoadMask.Clone() : null,
                ManualWaterMask = HasWaterEdits ? (byte[,])ManualWaterMask.Clone() : null,
                ManualWaterTargetStep = HasWaterEdits ? (short[,])ManualWaterTargetStep.Clone() : null,
                ManualPropCategoryMask = HasPropEdits ? (sbyte[,])ManualPropCategoryMask.Clone() : null,
                ManualPropDensityMask = HasPropEdits ? (float[,])ManualPropDensityMask.Clone() : null
            };
        }

        /// <summary>
        /// At the same size, the snapshot's grids are adopted directly, and a null layer clears the
        /// current one only if it holds edits. At a different size, the snapshot is re-centred into
        /// fresh grids as in EnsureSize.
        /// </summary>
        private void RestoreSnapshot(OverlaySnapshot snap)
        {
            if (snap.Width2x2 == Width2x2 && snap.Depth2x2 == Depth2x2)
            {
                if (snap.HeightDeltaNorm != null)
                {
                    HeightDeltaNorm = snap.HeightDeltaNorm;
                    // The blend mask was captured with the heights; the fallback keeps the
                    // property non-null in any case.
                    SmoothBlendMask = snap.SmoothBlendMask ?? new float[Width2x2, Depth2x2];
                }
                else if (HasHeightEdits)
                {
                    Array.Clear(HeightDeltaNorm, 0, HeightDeltaNorm.Length);
                    Array.Clear(SmoothBlendMask, 0, SmoothBlendMask.Length);
                }

                if (snap.BiomeOverride != null)
                    BiomeOverride = snap.BiomeOverride;
                else if (HasBiomeEdits)
                    FillSByteGrid(BiomeOverride, BiomeNone);

                if (snap.ManualRoadMask != null)
                    ManualRoadMask = snap.ManualRoadMask;
                else if (HasRoadEdits)
                    Array.Clear(ManualRoadMask, 0, ManualRoadMask.Length);

                if (snap.ManualWaterMask != null)
                {
                    ManualWaterMask = snap.ManualWaterMask;
                    // The water level grid was captured with the mask; the fallback refills it
                    // with WaterTargetStepAuto.
                    ManualWaterTargetStep = snap.ManualWaterTargetStep
                        ?? CreateFilledShortGrid(Width2x2, Depth2x2, WaterTargetStepAuto);
                }
                else if (HasWaterEdits)
                {
                    Array.Clear(ManualWaterMask, 0, ManualWaterMask.Length);
                    FillShortGrid(ManualWaterTargetStep, WaterTargetStepAuto);
                }

                if (snap.ManualPropCategoryMask != null)
                {
                    ManualPropCategoryMask = snap.ManualPropCategoryMask;
                    ManualPropDensityMask = snap.ManualPropDensityMask ?? new float[Width2x2, Depth2x2];
                }
                else if (HasPropEdits)
                {
                    FillSByteGrid(ManualPropCategoryMask, PropMaskNone);
                    Array.Clear(ManualPropDensityMask, 0, ManualPropDensityMask.Length);
                }
            }
            else
            {
                // Fresh empty grids at the current size; null layers in the snapshot simply leave
                // them empty.
                var newHeight = new float[Width2x2, Depth2x2];
                var newSmooth = new float[Width2x2, Depth2x2];
                var newBiome = CreateFilledSByteGrid(Width2x2, Depth2x2, BiomeNone);
                var newRoad = new byte[Width2x2, Depth2x2];
                var newWater = new byte[Width2x2, Depth2x2];
                var newWaterStep = CreateFilledShortGrid(Width2x2, Depth2x2, WaterTargetStepAuto);
                var newPropCat = CreateFilledSByteGrid(Width2x2, Depth2x2, PropMaskNone);
                var newPropDens = new float[Width2x2, Depth2x2];
                ResampleAll(snap.HeightDeltaNorm, snap.SmoothBlendMask, snap.BiomeOverride, snap.ManualRoadMask,
                    snap.ManualWaterMask, snap.ManualWaterTargetStep, snap.ManualPropCategoryMask, snap.ManualPropDensityMask,
                    snap.Width2x2, snap.Depth2x2,
                    newHeight, newSmooth, newBiome, newRoad, newWater, newWaterStep, newPropCat, newPropDens, Width2x2, Depth2x2);
                HeightDeltaNorm = newHeight;
                SmoothBlendMask = newSmooth;
                BiomeOverride = newBiome;
                ManualRoadMask = newRoad;
                ManualWaterMask = newWater;
                ManualWaterTargetStep = newWaterStep;
                ManualPropCategoryMask = newPropCat;
                ManualPropDensityMask = newPropDens;
            }
            // Flags are rescanned because whole grids were replaced, and cropping may have dropped
            // edited cells.
            RecomputeEditFlags();
        }

        /// <summary>
        /// Copies cells unchanged into the destination with the source centred, without
        /// interpolation; destination cells outside the source keep their fill values.
        /// </summary>
        private static void ResampleAll(
            float[,] srcHeight,
            float[,] srcSmooth,
            sbyte[,] srcBiome,
            byte[,] srcRoad,
            byte[,] srcWater,
            short[,] srcWaterStep,
            sbyte[,] srcPropCat,
            float[,] srcPropDens,
            int srcW,
            int srcD,
            float[,] dstHeight,
            float[,] dstSmooth,
            sbyte[,] dstBiome,
            byte[,] dstRoad,
            byte[,] dstWater,
            short[,] dstWaterStep,
            sbyte[,] dstPropCat,
            float[,] dstPropDens,
            int dstW,
            int dstD)
        {
            // Offsets use integer division that truncates toward zero: 32 into 33 gives 0, leaving
            // the new column on the right, and 33 into 30 gives -1, so destination x = 0 reads
            // source x = 1.
            var ox = (dstW - srcW) / 2;
            var oz = (dstD - srcD) / 2;
            for (var z = 0; z < dstD; z++)
            {
                var sz = z - oz;
                // Casting to uint turns a negative index into a huge value, so one comparison
                // rejects both sides of the source range.
                if ((uint)sz >= (uint)srcD)
                    continue;
                for (var x = 0; x < dstW; x++)
                {
                    var sx = x - ox;
                    if ((uint)sx >= (uint)srcW)
                        continue;
                    // A null source grid, such as a layer the snapshot did not capture, leaves its
                    // destination at the fill value.
                    if (srcHeight != null)
                        dstHeight[x, z] = srcHeight[sx, sz];
                    if (srcSmooth != null)
                        dstSmooth[x, z] = srcSmooth[sx, sz];
                    if (srcPropDens != null)
                        dstPropDens[x, z] = srcPropDens[sx, sz];
                    if (srcBiome != null)
                        dstBiome[x, z] = srcBiome[sx, sz];
                    if (srcRoad != null)
                        dstRoad[x, z] = srcRoad[sx, sz];
                    if (srcWater != null)
                        dstWater[x, z] = srcWater[sx, sz];
                    if (srcWaterStep != null)
                        dstWaterStep[x, z] = srcWaterStep[sx, sz];
                    if (srcPropCat != null)
                        dstPropCat[x, z] = srcPropCat[sx, sz];
                }
            }
        }

        /// <summary>
        /// These layers need a non-zero fill value, so they cannot rely on the default zeroing of
        /// new arrays.
        /// </summary>
        private static sbyte[,] CreateFilledSByteGrid(int w, int d, sbyte fillValue)
        {
            var grid = new sbyte[w, d];
            FillSByteGrid(grid, fillValue);
            return grid;
        }

        private static void FillSByteGrid(sbyte[,] grid, sbyte fillValue)
        {
            var width = grid.GetLength(0);
            var depth = grid.GetLength(1);
            for (var z = 0; z < depth; z++)
                for (var x = 0; x < width; x++)
                    grid[x, z] = fillValue;
        }

        private static short[,] CreateFilledShortGrid(int w, int d, short fillValue)
        {
            var grid = new short[w, d];
            FillShortGrid(grid, fillValue);
            return grid;
        }

        private static void FillShortGrid(short[,] grid, short fillValue)
        {
            var width = grid.GetLength(0);
            var depth = grid.GetLength(1);
            for (var z = 0; z < depth; z++)
                for (var x = 0; x < width; x++)
                    grid[x, z] = fillValue;
        }

        /// <summary>
        /// Full rescan used after grids are replaced wholesale by a resize or a restore.
        /// </summary>
        private void RecomputeEditFlags()
        {
            RecomputeHeightEditFlag();
            RecomputeBiomeEditFlag();
            RecomputeRoadEditFlag();
            RecomputeWaterEditFlag();
            RecomputePropEditFlag();
        }

        /// <summary>
        /// Stops at the first cell with an offset above 1e-5 in magnitude, so a layer with edits is
        /// found quickly while an empty one is scanned fully.
        /// </summary>
        private void RecomputeHeightEditFlag()
        {
            HasHeightEdits = false;
            if (HeightDeltaNorm == null)
                return;
            for (var z = 0; z < Depth2x2; z++)
                for (var x = 0; x < Width2x2; x++)
                    if (Math.Abs(HeightDeltaNorm[x, z]) > 1e-5f)
                    {
                        HasHeightEdits = true;
                        return;
                    }
        }

        private void RecomputeBiomeEditFlag()
        {
            HasBiomeEdits = false;
            if (BiomeOverride == null)
                return;
            for (var z = 0; z < Depth2x2; z++)
                for (var x = 0; x < Width2x2; x++)
                    if (BiomeOverride[x, z] != BiomeNone)
                    {
                        HasBiomeEdits = true;
                        return;
                    }
        }

        private void RecomputeRoadEditFlag()
        {
            HasRoadEdits = false;
            if (ManualRoadMask == null)
                return;
            for (var z = 0; z < Depth2x2; z++)
                for (var x = 0; x < Width2x2; x++)
                    if (ManualRoadMask[x, z] != RoadMaskNone)
                    {
                        HasRoadEdits = true;
                        return;
                    }
        }

        private void RecomputeWaterEditFlag()
        {
            HasWaterEdits = false;
            if (ManualWaterMask == null)
                return;
            for (var z = 0; z < Depth2x2; z++)
                for (var x = 0; x < Width2x2; x++)
                    if (ManualWaterMask[x, z] != WaterMaskNone)
                    {
                        HasWaterEdits = true;
                        return;
                    }
        }

        private void RecomputePropEditFlag()
        {
            HasPropEdits = false;
            if (ManualPropCategoryMask == null)
                return;
            // Any value other than PropMaskNone counts, erase included, so erased cells keep
            // HasPropEdits true.
            for (var z = 0; z < Depth2x2; z++)
                for (var x = 0; x < Width2x2; x++)
                    if (ManualPropCategoryMask[x, z] != PropMaskNone)
                    {
                        HasPropEdits = true;
                        return;
                    }
        }
    }
}
