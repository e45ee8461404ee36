/*
 * Keeps a set of per-cell edit grids that all share one Width2x2 by Depth2x2 size: height delta,
 * smoothing strength, biome override, road mask, water kind, lake level, prop category and prop
 * density. Brush input enters through ApplyBrush or ApplyBrushLine. These clamp radius and
 * strength, clip a bounding box to the grid and dispatch to one routine per layer, which writes
 * cells and raises that layer's Has*Edits flag. Undo state is a pair of bounded lists of full deep
 * copies. Callers push a snapshot before a stroke, and Undo or Redo swaps the live grids with the
 * top entry. EnsureSize, and restoring a snapshot of another size, copy edits centre-aligned into
 * freshly defaulted grids and then rescan every flag.
 */
using System;
using System.Collections.Generic;

namespace TSTerrainGenerator.Core
{
    /// <summary>
    /// Оверлей ручного редактирования поверх процедурного рельефа и биомов.
    /// Все поля — массивы размером [Width2x2, Depth2x2].
    /// </summary>
    public sealed class TerrainPaintOverlay
    {
        /// <summary>Значение "нет переопределения биома".</summary>
        public const sbyte BiomeNone = -1;

        /// <summary>Маска дороги: не трогает процедурную дорогу.</summary>
        public const byte RoadMaskNone = 0;

        /// <summary>Маска дороги: ручная дорога, добавляется к процедурной.</summary>
        public const byte RoadMaskPaint = 1;

        /// <summary>Маска дороги: ручная дорога отрицательная — запрещает процедурную дорогу.</summary>
        public const byte RoadMaskErase = 2;

        /// <summary>Маска воды: не трогает процедурную воду.</summary>
        public const byte WaterMaskNone = 0;

        /// <summary>Маска воды: ручной ручеек.</summary>
        public const byte WaterMaskStream = 1;

        /// <summary>Маска воды: ручная река.</summary>
        public const byte WaterMaskRiver = 2;

        /// <summary>Маска воды: ручное озеро.</summary>
        public const byte WaterMaskLake = 3;

        /// <summary>Маска воды: запрет процедурной воды.</summary>
        public const byte WaterMaskErase = 4;

        /// <summary>Sentinel для «озеро сам подбирает уровень» (используется только для озёр).</summary>
        public const short WaterTargetStepAuto = short.MinValue;

        // ---- Коды категорий декора (sbyte) ----
        /// <summary>Маска декора: не трогать процедурную расстановку.</summary>
        public const sbyte PropMaskNone = -2;

        /// <summary>Маска декора: запрет декора в клетке.</summary>
        public const sbyte PropMaskErase = -1;

        /// <summary>Маска декора: все категории разрешены для биома.</summary>
        public const sbyte PropMaskAllBiome = 0;

        /// <summary>Маска декора: только деревья.</summary>
        public const sbyte PropMaskTrees = 1;

        /// <summary>Маска декора: только трава.</summary>
        public const sbyte PropMaskGrass = 2;

        /// <summary>Маска декора: только камни.</summary>
        public const sbyte PropMaskRocks = 3;

        /// <summary>Маска декора: только мусор (rock_debris).</summary>
        public const sbyte PropMaskDebris = 4;

        /// <summary>
        /// Caps both the undo list and the redo list. When an add makes a list longer than this,
        /// the entry at index 0 (the oldest) is removed, so each direction holds at most 24 states.
        /// </summary>
        public const int MaxUndoSteps = 24;

        /// <summary>
        /// After EnsureSize this is always in 4..256 and equals GetLength(0) of every layer array.
        /// Every full-grid loop in the class uses it as its bound.
        /// </summary>
        public int Width2x2 { get; private set; }
        public int Depth2x2 { get; private set; }

        /// <summary>
        /// Ручная высота в нормализованных [-1..1] единицах — добавляется к
        /// процедурной нормализованной высоте. 0 = без изменений.
        /// </summary>
        public float[,] HeightDeltaNorm { get; private set; }

        /// <summary>
        /// Дополнительная маска сглаживания для зон, которые пользователь сглаживал.
        /// </summary>
        public float[,] SmoothBlendMask { get; private set; }

        /// <summary>
        /// Переопределение биома для каждой клетки. <see cref="BiomeNone"/> = нет, иначе
        /// значение BiomeId как sbyte.
        /// </summary>
        public sbyte[,] BiomeOverride { get; private set; }

        /// <summary>Ручная дорога: 0/1/2 (см. константы RoadMask*).</summary>
        public byte[,] ManualRoadMask { get; private set; }

        /// <summary>Ручная вода: 0/1/2/3/4 (см. константы WaterMask*).</summary>
        public byte[,] ManualWaterMask { get; private set; }

        /// <summary>Ручной целевой step для озёр (или WaterTargetStepAuto).</summary>
        public short[,] ManualWaterTargetStep { get; private set; }

        /// <summary>Код категории декора для каждой клетки (см. константы PropMask*).</summary>
        public sbyte[,] ManualPropCategoryMask { get; private set; }

        /// <summary>
        /// Плотность декора в диапазоне 0..1.
        /// </summary>
        public float[,] ManualPropDensityMask { get; private set; }

        /// <summary>
        /// The flag is cached, not computed on read. A height brush sets it to true once any cell
        /// moves, the clear methods set it to false, and EnsureSize or RestoreSnapshot rescan it.
        /// Writes to SmoothBlendMask alone never affect it.
        /// </summary>
        public bool HasHeightEdits { get; private set; }

        public bool HasBiomeEdits { get; private set; }

        public bool HasRoadEdits { get; private set; }

        public bool HasWaterEdits { get; private set; }

        public bool HasPropEdits { get; private set; }

        /// <summary>
        /// EnsureSize uses this to decide whether edits must be carried into the resized grids, and
        /// ClearAll uses it to skip work and skip pushing an undo snapshot.
        /// </summary>
        public bool HasAnyEdits
        {
            get
            {
                return HasHeightEdits || HasBiomeEdits || HasRoadEdits || HasWaterEdits || HasPropEdits;
            }
        }

        public bool CanUndo
        {
            get
            {
                return _undoStack.Count > 0;
            }
        }

        public bool CanRedo
        {
            get
            {
                return _redoStack.Count > 0;
            }
        }

        public int UndoCount
        {
            get
            {
                return _undoStack.Count;
            }
        }

        public int RedoCount
        {
            get
            {
                return _redoStack.Count;
            }
        }

        /// <summary>
        /// Lists serve as stacks so the oldest entry can be removed from the front when the cap is
        /// exceeded. The capacity is one above the cap because a list briefly holds MaxUndoSteps +
        /// 1 entries between Add and RemoveAt(0).
        /// </summary>
        private readonly List<OverlaySnapshot> _undoStack = new List<OverlaySnapshot>(MaxUndoSteps + 1);
        private readonly List<OverlaySnapshot> _redoStack = new List<OverlaySnapshot>(MaxUndoSteps + 1);

        /// <summary>
        /// Allocation goes through EnsureSize, so the requested size is clamped to 4..256 and every
        /// grid starts at its empty value.
        /// </summary>
        public TerrainPaintOverlay(int width2x2 = 32, int depth2x2 = 32)
        {
            EnsureSize(width2x2, depth2x2);
        }

        /// <summary>
        /// Перевыделяет грид при смене размера карты. Если есть правки, сохраняет их
        /// в пересечении старого и нового грида с выравниванием по центру.
        /// </summary>
        public void EnsureSize(int width2x2, int depth2x2)
        {
            // Each side is clamped independently. For example, EnsureSize(300, 2) produces a 256
            // by 4 grid.
            int targetW = Math.Clamp(width2x2, 4, 256);
            int targetD = Math.Clamp(depth2x2, 4, 256);
            // If the size is unchanged, the existing arrays, edits and undo history are kept
            // untouched. HeightDeltaNorm is null only during the constructor's first call.
            if (HeightDeltaNorm != null && Width2x2 == targetW && Depth2x2 == targetD)
            {
                return;
            }

            // New grids start at each layer's empty value. Plain allocation gives zero, which
            // means no height change, RoadMaskNone, WaterMaskNone and zero density. Biome, lake
            // step and prop category use non-zero empty values, so they need the fill helpers.
            float[,] newHeight = new float[targetW, targetD];
            float[,] newSmooth = new float[targetW, targetD];
            sbyte[,] newBiome = CreateFilledSByteGrid(targetW, targetD, BiomeNone);
            byte[,] newRoad = new byte[targetW, targetD];
            byte[,] newWater = new byte[targetW, targetD];
            short[,] newWaterStep = CreateFilledShortGrid(targetW, targetD, WaterTargetStepAuto);
            sbyte[,] newPropCategory = CreateFilledSByteGrid(targetW, targetD, PropMaskNone);
            float[,] newPropDensity = new float[targetW, targetD];

            // Edits are copied only if some flag is set; otherwise the defaulted grids already
            // equal the old state. The undo lists keep snapshots at the old size, and
            // RestoreSnapshot adapts those when they are applied.
            if (HeightDeltaNorm != null && Width2x2 > 0 && Depth2x2 > 0 && HasAnyEdits)
            {
                ResampleAll(
                    HeightDeltaNorm,
                    SmoothBlendMask,
                    BiomeOverride,
                    ManualRoadMask,
                    ManualWaterMask,
                    ManualWaterTargetStep,
                    ManualPropCategoryMask,
                    ManualPropDensityMask,
                    Width2x2,
                    Depth2x2,
                    newHeight,
                    newSmooth,
                    newBiome,
                    newRoad,
                    newWater,
                    newWaterStep,
                    newPropCategory,
                    newPropDensity,
                    targetW,
                    targetD);
            }

            // The dimensions must be updated before RecomputeEditFlags, because the rescans loop
            // over Width2x2 and Depth2x2. Stale values could index past the new arrays.
            Width2x2 = targetW;
            Depth2x2 = targetD;
            HeightDeltaNorm = newHeight;
            SmoothBlendMask = newSmooth;
            BiomeOverride = newBiome;
            ManualRoadMask = newRoad;
            ManualWaterMask = newWater;
            ManualWaterTargetStep = newWaterStep;
            ManualPropCategoryMask = newPropCategory;
            ManualPropDensityMask = newPropDensity;
            // A shrink can crop away every edit of a layer, so all flags are rebuilt from the new
            // grids rather than kept.
            RecomputeEditFlags();
        }

        /// <summary>
        /// Records the current state as one undo step. The brush methods never call this, so a
        /// caller must call it once before a stroke for that stroke to be undoable. The clear
        /// methods call it themselves when recordUndo is true.
        /// </summary>
        public void PushUndoSnapshot()
        {
            // CaptureSnapshot clones every layer array, so it cannot run before the grids exist.
            if (HeightDeltaNorm == null)
            {
                return;
            }
            // A new edit starts a fresh branch of history. That is why redo entries are discarded
            // below after this push.
            _undoStack.Add(CaptureSnapshot());
            if (_undoStack.Count > MaxUndoSteps)
            {
                _undoStack.RemoveAt(0);
            }
            _redoStack.Clear();
        }

        /// <summary>
        /// Returns false with no state change when there is nothing to undo. Otherwise the live
        /// state is saved to the redo list first, so Redo can return to it, and then the newest
        /// undo entry is applied.
        /// </summary>
        public bool Undo()
        {
            if (_undoStack.Count == 0)
            {
                return false;
            }
            // The live state must be captured before RestoreSnapshot replaces the arrays; once
            // they are replaced it cannot be recovered.
            _redoStack.Add(CaptureSnapshot());
            if (_redoStack.Count > MaxUndoSteps)
            {
                _redoStack.RemoveAt(0);
            }
            int last = _undoStack.Count - 1;
            OverlaySnapshot snap = _undoStack[last];
            _undoStack.RemoveAt(last);
            RestoreSnapshot(snap);
            return true;
        }

        /// <summary>
        /// Mirror of Undo: saves the live state onto the undo list, then applies the newest redo
        /// entry. Returns false if the redo list is empty.
        /// </summary>
        public bool Redo()
        {
            if (_redoStack.Count == 0)
            {
                return false;
            }
            // Adds to the undo list directly rather than through PushUndoSnapshot, because that
            // method would clear the redo list being consumed.
            _undoStack.Add(CaptureSnapshot());
            if (_undoStack.Count > MaxUndoSteps)
            {
                _undoStack.RemoveAt(0);
            }
            int last = _redoStack.Count - 1;
            OverlaySnapshot snap = _redoStack[last];
            _redoStack.RemoveAt(last);
            RestoreSnapshot(snap);
            return true;
        }

        /// <summary>
        /// Применяет кисть в окрестности клетки (cx, cz). Радиус задаётся в клетках
        /// (1..32), сила — в диапазоне 0.05..1 и регулирует интенсивность
        /// изменения высоты/сглаживания/плотности декора.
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
            short lakeTargetStep = short.MinValue,
            PropCategory paintPropCategory = PropCategory.AllBiome)
        {
            // The inspect tool, or a missing grid, changes nothing and reports false.
            if (tool == PaintToolMode.None || HeightDeltaNorm == null)
            {
                return false;
            }
            // The radius is held to 1..32 cells and the strength to 0.05..1, as the summary
            // states. So a strength of 0 still applies a weak stroke rather than none.
            float radius = PerlinNoise2D.Clamp(radiusCells, 1f, 32f);
            float strength = PerlinNoise2D.Clamp(strength01, 0.05f, 1f);

            // The square box covers ceil(radius) cells on each side, clipped to the grid. For
            // example, radius 2.3 at cx = 0 gives bounds 3, so minX = 0 and maxX = 3.
            int bounds = (int)Math.Ceiling(radius);
            int minX = Math.Max(0, cx - bounds);
            int maxX = Math.Min(Width2x2 - 1, cx + bounds);
            int minZ = Math.Max(0, cz - bounds);
            int maxZ = Math.Min(Depth2x2 - 1, cz + bounds);
            // The box is empty when the centre lies more than bounds cells outside the grid. For
            // example, cx = -5 with bounds 3 gives maxX = -2, which is less than minX = 0.
            if (minX > maxX || minZ > maxZ)
            {
                return false;
            }

            // Base heights are used only when their dimensions match this grid. Otherwise flatten
            // and smooth assume a base of 0.5 everywhere, so a stale-sized array cannot be read
            // out of range.
            bool hasBase = baseNormalizedHeight != null
                && baseNormalizedHeight.GetLength(0) == Width2x2
                && baseNormalizedHeight.GetLength(1) == Depth2x2;

            switch (tool)
            {
                case PaintToolMode.HeightRaise:
                    return ApplyHeightRaiseLower(+1f, cx, cz, radius, strength, minX, maxX, minZ, maxZ);
                case PaintToolMode.HeightLower:
                    return ApplyHeightRaiseLower(-1f, cx, cz, radius, strength, minX, maxX, minZ, maxZ);
                case PaintToolMode.HeightFlatten:
                    return ApplyHeightFlatten(
                        cx, cz, radius, strength,
                        PerlinNoise2D.Clamp01(flattenTargetNormalized01),
                        hasBase ? baseNormalizedHeight : null,
                        minX, maxX, minZ, maxZ);
                case PaintToolMode.HeightSmooth:
                    return ApplyHeightSmooth(
                        cx, cz, radius, strength,
                        hasBase ? baseNormalizedHeight : null,
                        minX, maxX, minZ, maxZ);
                case PaintToolMode.BiomePaint:
                    // The BiomeId value is stored as its sbyte code, so BiomeOverride holds raw
                    // enum values next to BiomeNone (-1).
                    return ApplyBiomeBrush((sbyte)paintBiome, cx, cz, radius, minX, maxX, minZ, maxZ);
                case PaintToolMode.BiomeErase:
                    return ApplyBiomeBrush(BiomeNone, cx, cz, radius, minX, maxX, minZ, maxZ);
                case PaintToolMode.RoadPaint:
                    return ApplyRoadBrush(RoadMaskPaint, cx, cz, radius, minX, maxX, minZ, maxZ);
                case PaintToolMode.RoadErase:
                    return ApplyRoadBrush(RoadMaskErase, cx, cz, radius, minX, maxX, minZ, maxZ);
                case PaintToolMode.WaterPaint:
                    {
                        byte waterMask = WaterTypeToMask(waterType);
                        // Only lakes carry a target level. Streams and rivers store
                        // short.MinValue, which equals WaterTargetStepAuto.
                        short step = waterType == WaterBrushType.Lake ? lakeTargetStep : short.MinValue;
                        return ApplyWaterBrush(waterMask, step, cx, cz, radius, minX, maxX, minZ, maxZ);
                    }
                case PaintToolMode.WaterErase:
                    return ApplyWaterBrush(WaterMaskErase, short.MinValue, cx, cz, radius, minX, maxX, minZ, maxZ);
                case PaintToolMode.PropPaint:
                    // For props the clamped strength becomes the painted density (0.05..1).
                    // Erasing passes density 0.
                    return ApplyPropBrush((sbyte)paintPropCategory, strength, cx, cz, radius, minX, maxX, minZ, maxZ);
                case PaintToolMode.PropErase:
                    return ApplyPropBrush(PropMaskErase, 0f, cx, cz, radius, minX, maxX, minZ, maxZ);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Применяет кисть штампами вдоль линии от (x0, z0) до (x1, z1), интерполируя
        /// координаты; шаг зависит от инструмента и радиуса кисти.
        /// </summary>
        public bool ApplyBrushLine(
            PaintToolMode tool,
            int x0,
            int z0,
            int x1,
            int z1,
            float radiusCells,
            float strength01,
            BiomeId paintBiome = BiomeId.Grassland,
            float flattenTargetNormalized01 = 0.5f,
            float[,] baseNormalizedHeight = null,
            bool skipStartPoint = false,
            WaterBrushType waterType = WaterBrushType.River,
            short lakeTargetStep = short.MinValue,
            PropCategory paintPropCategory = PropCategory.AllBiome)
        {
            // Stamps ApplyBrush at evenly spaced points from (x0, z0) to (x1, z1). It returns true
            // if any stamp changed a cell.
            if (tool == PaintToolMode.None || HeightDeltaNorm == null)
            {
                return false;
            }
            int dx = x1 - x0;
            int dz = z1 - z0;
            // The endpoints are integers, so any distance below 0.01 means the two points are the
            // same cell.
            float distance = (float)Math.Sqrt(dx * dx + dz * dz);
            if (distance < 0.01f)
            {
                // skipStartPoint is set when the start cell was already stamped by the previous
                // segment. A zero-length segment then has no new cell to stamp.
                if (skipStartPoint)
                {
                    return false;
                }
                return ApplyBrush(tool, x1, z1, radiusCells, strength01, paintBiome, flattenTargetNormalized01, baseNormalizedHeight, waterType, lakeTargetStep, paintPropCategory);
            }

            // Hard-edged mask tools step 0.75 cells so consecutive discs overlap and leave no
            // gaps. Height tools accumulate on every stamp, so they step by at least 1 cell or
            // 0.35 of the radius. For example, radius 10 gives 3.5 cells. The unclamped
            // radiusCells is used here.
            float stepSize = tool == PaintToolMode.BiomePaint
                || tool == PaintToolMode.BiomeErase
                || tool == PaintToolMode.RoadPaint
                || tool == PaintToolMode.RoadErase
                || tool == PaintToolMode.WaterPaint
                || tool == PaintToolMode.WaterErase
                || tool == PaintToolMode.PropPaint
                || tool == PaintToolMode.PropErase
                    ? 0.75f
                    : Math.Max(1f, radiusCells * 0.35f);
            // For example, a raise line from (0,0) to (10,0) at radius 10 has distance 10 and step
            // 3.5. That gives steps = ceil(2.857) = 3, with t = 0, 1/3, 2/3, 1 and stamps at x =
            // 0, 3, 7, 10.
            int steps = Math.Max(1, (int)Math.Ceiling(distance / stepSize));
            bool anyChanged = false;
            // This tracks the previous rounded cell so the same cell is not stamped twice in a
            // row; for additive height tools that would double the effect. For example, a road
            // line of length 1 has steps = 2. The midpoint 0.5 rounds to even, giving 0, so it
            // repeats the start and is skipped.
            int lastX = int.MinValue;
            int lastZ = int.MinValue;
            for (int i = skipStartPoint ? 1 : 0; i <= steps; i++)
            {
                float t = i / (float)steps;
                int sx = (int)Math.Round(x0 + dx * t);
                int sz = (int)Math.Round(z0 + dz * t);
                if (sx == lastX && sz == lastZ)
                {
                    continue;
                }
                lastX = sx;
                lastZ = sz;
                if (ApplyBrush(tool, sx, sz, radiusCells, strength01, paintBiome, flattenTargetNormalized01, baseNormalizedHeight, waterType, lakeTargetStep, paintPropCategory))
                {
                    anyChanged = true;
                }
            }

            return anyChanged;
        }

        /// <summary>
        /// Each clear method returns early when its layer has no edits, so no empty undo step is
        /// pushed. Clearing heights also zeroes SmoothBlendMask.
        /// </summary>
        public void ClearHeights(bool recordUndo = true)
        {
            if (!HasHeightEdits || HeightDeltaNorm == null)
            {
                return;
            }
            if (recordUndo)
            {
                PushUndoSnapshot();
            }
            // Array.Clear with Length covers every element of a two-dimensional array, resetting
            // all cells to zero.
            Array.Clear(HeightDeltaNorm, 0, HeightDeltaNorm.Length);
            Array.Clear(SmoothBlendMask, 0, SmoothBlendMask.Length);
            HasHeightEdits = false;
        }

        public void ClearBiomes(bool recordUndo = true)
        {
            if (!HasBiomeEdits || BiomeOverride == null)
            {
                return;
            }
            if (recordUndo)
            {
                PushUndoSnapshot();
            }
            // BiomeNone is -1, not zero, so Array.Clear cannot produce it and the cells are filled
            // by hand.
            for (int z = 0; z < Depth2x2; z++)
            {
                for (int x = 0; x < Width2x2; x++)
                {
                    BiomeOverride[x, z] = BiomeNone;
                }
            }
            HasBiomeEdits = false;
        }

        public void ClearRoads(bool recordUndo = true)
        {
            if (!HasRoadEdits || ManualRoadMask == null)
            {
                return;
            }
            if (recordUndo)
            {
                PushUndoSnapshot();
            }
            Array.Clear(ManualRoadMask, 0, ManualRoadMask.Length);
            HasRoadEdits = false;
        }

        public void ClearWater(bool recordUndo = true)
        {
            if (!HasWaterEdits || ManualWaterMask == null)
            {
                return;
            }
            if (recordUndo)
            {
                PushUndoSnapshot();
            }
            // Clearing water resets the kind grid to WaterMaskNone and also restores every lake
            // level to WaterTargetStepAuto, so no stale level survives a later repaint.
            Array.Clear(ManualWaterMask, 0, ManualWaterMask.Length);
            for (int z = 0; z < Depth2x2; z++)
            {
                for (int x = 0; x < Width2x2; x++)
                {
                    ManualWaterTargetStep[x, z] = WaterTargetStepAuto;
                }
            }
            HasWaterEdits = false;
        }

        public void ClearProps(bool recordUndo = true)
        {
            if (!HasPropEdits || ManualPropCategoryMask == null)
            {
                return;
            }
            if (recordUndo)
            {
                PushUndoSnapshot();
            }
            // PropMaskNone is -2, so the category grid is filled in a loop, while the density grid
            // clears to zero.
            for (int z = 0; z < Depth2x2; z++)
            {
                for (int x = 0; x < Width2x2; x++)
                {
                    ManualPropCategoryMask[x, z] = PropMaskNone;
                }
            }
            Array.Clear(ManualPropDensityMask, 0, ManualPropDensityMask.Length);
            HasPropEdits = false;
        }

        /// <summary>
        /// Resets every layer behind a single undo snapshot, so one Undo restores everything at
        /// once.
        /// </summary>
        public void ClearAll(bool recordUndo = true)
        {
            if (!HasAnyEdits || HeightDeltaNorm == null)
            {
                return;
            }
            if (recordUndo)
            {
                PushUndoSnapshot();
            }
            Array.Clear(HeightDeltaNorm, 0, HeightDeltaNorm.Length);
            Array.Clear(SmoothBlendMask, 0, SmoothBlendMask.Length);
            for (int z = 0; z < Depth2x2; z++)
            {
                for (int x = 0; x < Width2x2; x++)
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

        /// <summary>Сколько клеток имеют ненулевую дельту высоты.</summary>
        public int GetModifiedHeightCellCount()
        {
            // A cell counts when its delta magnitude exceeds 0.0001. The flag rescan uses 0.00001,
            // so tiny deltas can keep HasHeightEdits true while this returns 0.
            if (!HasHeightEdits || HeightDeltaNorm == null)
            {
                return 0;
            }
            int count = 0;
            for (int z = 0; z < Depth2x2; z++)
            {
                for (int x = 0; x < Width2x2; x++)
                {
                    if (System.Math.Abs(HeightDeltaNorm[x, z]) > 0.0001f)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>Сколько клеток имеют биом-override.</summary>
        public int GetBiomeOverrideCellCount()
        {
            if (!HasBiomeEdits || BiomeOverride == null)
            {
                return 0;
            }
            int count = 0;
            for (int z = 0; z < Depth2x2; z++)
            {
                for (int x = 0; x < Width2x2; x++)
                {
                    if (BiomeOverride[x, z] != BiomeNone)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Only RoadMaskPaint cells are counted. Cells marked RoadMaskErase keep HasRoadEdits true
        /// but add nothing here.
        /// </summary>
        public int GetPaintedRoadCellCount()
        {
            if (!HasRoadEdits || ManualRoadMask == null)
            {
                return 0;
            }
            int count = 0;
            for (int z = 0; z < Depth2x2; z++)
            {
                for (int x = 0; x < Width2x2; x++)
                {
                    if (ManualRoadMask[x, z] == RoadMaskPaint)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Stream, river and lake cells are counted. WaterMaskErase cells are left out even though
        /// they keep HasWaterEdits true.
        /// </summary>
        public int GetPaintedWaterCellCount()
        {
            if (!HasWaterEdits || ManualWaterMask == null)
            {
                return 0;
            }
            int count = 0;
            for (int z = 0; z < Depth2x2; z++)
            {
                for (int x = 0; x < Width2x2; x++)
                {
                    byte v = ManualWaterMask[x, z];
                    if (v == WaterMaskStream || v == WaterMaskRiver || v == WaterMaskLake)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Codes 0 and above are painted categories (all-biome, trees, grass, rocks, debris). Erase
        /// (-1) and none (-2) fall below PropMaskAllBiome and are not counted.
        /// </summary>
        public int GetPaintedPropCellCount()
        {
            if (!HasPropEdits || ManualPropCategoryMask == null)
            {
                return 0;
            }
            int count = 0;
            for (int z = 0; z < Depth2x2; z++)
            {
                for (int x = 0; x < Width2x2; x++)
                {
                    if (ManualPropCategoryMask[x, z] >= PropMaskAllBiome)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Each case passes English and Russian text to Loc.Tr. Enum values without a case fall
        /// back to the enum's own name.
        /// </summary>
        public static string GetToolNameRu(PaintToolMode mode)
        {
            switch (mode)
            {
                case PaintToolMode.None:
                    return Loc.Tr("Inspect / Pan", "Просмотр / Навигация");
                case PaintToolMode.HeightRaise:
                    return Loc.Tr("Raise Terrain", "Поднять рельеф");
                case PaintToolMode.HeightLower:
                    return Loc.Tr("Lower Terrain", "Опустить рельеф");
                case PaintToolMode.HeightFlatten:
                    return Loc.Tr("Flatten Height", "Выровнять высоту");
                case PaintToolMode.HeightSmooth:
                    return Loc.Tr("Smooth Terrain", "Сгладить рельеф");
                case PaintToolMode.BiomePaint:
                    return Loc.Tr("Paint Biome", "Кисть биома");
                case PaintToolMode.BiomeErase:
                    return Loc.Tr("Erase Biome", "Стереть биом");
                case PaintToolMode.RoadPaint:
                    return Loc.Tr("Paint Road", "Нарисовать дорогу");
                case PaintToolMode.RoadErase:
                    return Loc.Tr("Erase Road", "Стереть дорогу");
                case PaintToolMode.WaterPaint:
                    return Loc.Tr("Paint Water", "Нарисовать воду");
                case PaintToolMode.WaterErase:
                    return Loc.Tr("Erase Water", "Стереть воду");
                case PaintToolMode.PropPaint:
                    return Loc.Tr("Paint Details", "Кисть декора (пропы)");
                case PaintToolMode.PropErase:
                    return Loc.Tr("Erase Details", "Стереть декор (пропы)");
                default:
                    return mode.ToString();
            }
        }

        public static string GetWaterBrushTypeNameRu(WaterBrushType waterType)
        {
            switch (waterType)
            {
                case WaterBrushType.Stream:
                    return Loc.Tr("Stream", "Ручей");
                case WaterBrushType.River:
                    return Loc.Tr("River", "Река");
                case WaterBrushType.Lake:
                    return Loc.Tr("Lake", "Озеро");
                default:
                    return waterType.ToString();
            }
        }

        /// <summary>
        /// WaterBodyKind.None returns a dash directly instead of going through Loc.Tr.
        /// </summary>
        public static string GetWaterBodyKindNameRu(WaterBodyKind kind)
        {
            switch (kind)
            {
                case WaterBodyKind.None:
                    return "—";
                case WaterBodyKind.Natural:
                    return Loc.Tr("Water", "Вода");
                case WaterBodyKind.Stream:
                    return Loc.Tr("Stream", "Ручей");
                case WaterBodyKind.River:
                    return Loc.Tr("River", "Река");
                case WaterBodyKind.Lake:
                    return Loc.Tr("Lake", "Озеро");
                case WaterBodyKind.Sea:
                    return Loc.Tr("Sea", "Море");
                default:
                    return kind.ToString();
            }
        }

        /// <summary>
        /// Any water type other than Stream or Lake, including unknown values, maps to
        /// WaterMaskRiver.
        /// </summary>
        private static byte WaterTypeToMask(WaterBrushType waterType)
        {
            switch (waterType)
            {
                case WaterBrushType.Stream:
                    return WaterMaskStream;
                case WaterBrushType.Lake:
                    return WaterMaskLake;
                case WaterBrushType.River:
                default:
                    return WaterMaskRiver;
            }
        }

        /// <summary>
        /// Each stamp adds sign × 0.08 × strength × falloff to the delta, clamped to -1..1. For
        /// example, strength 0.5 at distance 2 with radius 4 gives falloff 0.5625 and a step of
        /// 0.0225.
        /// </summary>
        private bool ApplyHeightRaiseLower(float sign, int cx, int cz, float radius, float strength, int minX, int maxX, int minZ, int maxZ)
        {
            bool changed = false;
            for (int z = minZ; z <= maxZ; z++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    float falloff = ComputeSmoothFalloff(x - cx, z - cz, radius);
                    if (falloff <= 0f)
                    {
                        continue;
                    }
                    const float innerScale = 0.08f; // 8% per poke at full falloff and full strength
                    float delta = sign * innerScale * strength * falloff;
                    float current = HeightDeltaNorm[x, z];
                    float newValue = PerlinNoise2D.Clamp(current + delta, -1f, 1f);
                    // A cell already pinned at ±1 does not move. It therefore does not count as
                    // changed, so repeated pokes at the limit return false.
                    if (Math.Abs(newValue - current) > 0.000001f)
                    {
                        HeightDeltaNorm[x, z] = newValue;
                        changed = true;
                    }
                }
            }
            if (changed)
            {
                HasHeightEdits = true;
            }
            return changed;
        }

        /// <summary>
        /// Works on absolute height: base plus delta, clamped to 0..1. Each cell moves toward the
        /// target by falloff × strength, and the result is stored back as a delta from the base.
        /// For example, base 0.4, delta 0.1, target 0.2 and blend 0.5 give an absolute height of
        /// 0.35 and a new delta of -0.05.
        /// </summary>
        private bool ApplyHeightFlatten(int cx, int cz, float radius, float strength, float targetNorm01, float[,] baseHeight, int minX, int maxX, int minZ, int maxZ)
        {
            bool changed = false;
            for (int z = minZ; z <= maxZ; z++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    float falloff = ComputeSmoothFalloff(x - cx, z - cz, radius);
                    if (falloff <= 0f)
                    {
                        continue;
                    }
                    // Without a matching base grid, the base is taken as 0.5. The delta then acts
                    // as an offset from mid height.
                    float baseH = baseHeight != null ? baseHeight[x, z] : 0.5f;
                    float current = PerlinNoise2D.Clamp01(baseH + HeightDeltaNorm[x, z]);
                    float blend = PerlinNoise2D.Clamp01(falloff * strength);
                    float newAbs = current + (targetNorm01 - current) * blend;
                    float newDelta = PerlinNoise2D.Clamp(newAbs - baseH, -1f, 1f);
                    if (Math.Abs(newDelta - HeightDeltaNorm[x, z]) > 0.000001f)
                    {
                        HeightDeltaNorm[x, z] = newDelta;
                        changed = true;
                    }
                }
            }
            if (changed)
            {
                HasHeightEdits = true;
            }
            return changed;
        }

        private bool ApplyHeightSmooth(int cx, int cz, float radius, float strength, float[,] baseHeight, int minX, int maxX, int minZ, int maxZ)
        {
            // The read window extends one cell past the brush box, clipped to the grid, so cells
            // on the box edge still see all their in-grid 3×3 neighbours.
            int kernelMinX = Math.Max(0, minX - 1);
            int kernelMaxX = Math.Min(Width2x2 - 1, maxX + 1);
            int kernelMinZ = Math.Max(0, minZ - 1);
            int kernelMaxZ = Math.Min(Depth2x2 - 1, maxZ + 1);
            int kw = kernelMaxX - kernelMinX + 1;
            int kd = kernelMaxZ - kernelMinZ + 1;
            // Absolute heights are copied before any write so every cell averages pre-stamp
            // values. Writing in place would let already-smoothed cells feed into their neighbours
            // and skew the result toward the scan direction.
            float[,] snapshot = new float[kw, kd];
            for (int z = kernelMinZ; z <= kernelMaxZ; z++)
            {
                int cz2 = z - kernelMinZ;
                for (int x = kernelMinX; x <= kernelMaxX; x++)
                {
                    float baseH = baseHeight != null ? baseHeight[x, z] : 0.5f;
                    snapshot[x - kernelMinX, cz2] = PerlinNoise2D.Clamp01(baseH + HeightDeltaNorm[x, z]);
                }
            }

            bool changed = false;
            for (int z = minZ; z <= maxZ; z++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    float falloff = ComputeSmoothFalloff(x - cx, z - cz, radius);
                    if (falloff <= 0f)
                    {
                        continue;
                    }

                    float sum = 0f;
                    float wSum = 0f;
                    for (int oz = -1; oz <= 1; oz++)
                    {
                        int nz = z + oz;
                        if (nz < kernelMinZ || nz > kernelMaxZ)
                        {
                            continue;
                        }
                        for (int ox = -1; ox <= 1; ox++)
                        {
                            int nx = x + ox;
                            if (nx < kernelMinX || nx > kernelMaxX)
                            {
                                continue;
                            }
                            // The weights are 4 for the centre, 2 for edge neighbours and 1 for
                            // corners, 16 in total inside the grid. For example, centre 0.6 with
                            // all eight neighbours at 0.2 gives (2.4 + 1.6 + 0.8) / 16 = 0.3.
                            float kw2 = (ox == 0 && oz == 0) ? 4f : (ox == 0 || oz == 0) ? 2f : 1f;
                            sum += snapshot[nx - kernelMinX, nz - kernelMinZ] * kw2;
                            wSum += kw2;
                        }
                    }

                    // The centre cell is always inside the window, so wSum is at least 4 and this
                    // branch is not reached in practice.
                    if (wSum <= 0.00001f)
                    {
                        continue;
                    }
                    float centerNorm = snapshot[x - kernelMinX, z - kernelMinZ];
                    float averageNorm = sum / wSum;
                    // Blending is scaled by 0.85, so even full falloff and strength move a cell
                    // only 85% of the way to the average. Continuing the example: 0.6 + (0.3 -
                    // 0.6) × 0.85 = 0.345.
                    float blend = PerlinNoise2D.Clamp01(falloff * strength * 0.85f);
                    float newAbs = centerNorm + (averageNorm - centerNorm) * blend;
                    float baseH = baseHeight != null ? baseHeight[x, z] : 0.5f;
                    float newDelta = PerlinNoise2D.Clamp(newAbs - baseH, -1f, 1f);
                    if (Math.Abs(newDelta - HeightDeltaNorm[x, z]) > 0.000001f)
                    {
                        HeightDeltaNorm[x, z] = newDelta;
                        changed = true;
                    }

                    // The smoothing mask only ever rises, keeping the strongest falloff × strength
                    // seen for the cell. It is not reported through changed and does not set
                    // HasHeightEdits.
                    float blendF = System.Math.Max(SmoothBlendMask[x, z], falloff * strength);
                    if (blendF > SmoothBlendMask[x, z] + 0.00001f)
                    {
                        SmoothBlendMask[x, z] = PerlinNoise2D.Clamp01(blendF);
                    }
                }
            }
            if (changed)
            {
                HasHeightEdits = true;
            }
            return changed;
        }

        /// <summary>
        /// Writes a hard-edged disc of radius max(0.25, radius - 0.5). Radius 1 gives r² = 0.25,
        /// which covers only the centre cell. Radius 3 gives r² = 6.25, which includes the offset
        /// (2,1) at 5 but not (2,2) at 8.
        /// </summary>
        private bool ApplyBiomeBrush(sbyte value, int cx, int cz, float radius, int minX, int maxX, int minZ, int maxZ)
        {
            float r = Math.Max(0.25f, radius - 0.5f);
            float r2 = r * r;
            bool changed = false;
            for (int z = minZ; z <= maxZ; z++)
            {
                int dz = z - cz;
                for (int x = minX; x <= maxX; x++)
                {
                    int dx = x - cx;
                    if (dx * dx + dz * dz > r2 + 0.0001f)
                    {
                        continue;
                    }
                    // Cells that already hold the value are skipped, so the method returns true
                    // only after a real write.
                    if (BiomeOverride[x, z] == value)
                    {
                        continue;
                    }
                    BiomeOverride[x, z] = value;
                    changed = true;
                }
            }
            if (changed)
            {
                // Painting a biome can only add overrides, so the flag is set directly. Writing
                // BiomeNone may have removed the last override, so the grid is rescanned.
                if (value != BiomeNone)
                {
                    HasBiomeEdits = true;
                }
                else
                {
                    RecomputeBiomeEditFlag();
                }
            }
            return changed;
        }

        /// <summary>
        /// Uses the same disc rule as the biome brush.
        /// </summary>
        private bool ApplyRoadBrush(byte maskValue, int cx, int cz, float radius, int minX, int maxX, int minZ, int maxZ)
        {
            float r = Math.Max(0.25f, radius - 0.5f);
            float r2 = r * r;
            bool changed = false;
            for (int z = minZ; z <= maxZ; z++)
            {
                int dz = z - cz;
                for (int x = minX; x <= maxX; x++)
                {
                    int dx = x - cx;
                    if (dx * dx + dz * dz > r2 + 0.0001f)
                    {
                        continue;
                    }
                    if (ManualRoadMask[x, z] == maskValue)
                    {
                        continue;
                    }
                    ManualRoadMask[x, z] = maskValue;
                    changed = true;
                }
            }
            if (changed)
            {
                // ApplyBrush passes only RoadMaskPaint or RoadMaskErase here, and both differ from
                // RoadMaskNone. Erase strokes therefore set HasRoadEdits too, and the rescan
                // branch runs only if zero is written.
                if (maskValue != RoadMaskNone)
                {
                    HasRoadEdits = true;
                }
                else
                {
                    RecomputeRoadEditFlag();
                }
            }
            return changed;
        }

        private bool ApplyWaterBrush(byte maskValue, short targetStep, int cx, int cz, float radius, int minX, int maxX, int minZ, int maxZ)
        {
            float r = Math.Max(0.25f, radius - 0.5f);
            float r2 = r * r;
            bool changed = false;
            for (int z = minZ; z <= maxZ; z++)
            {
                int dz = z - cz;
                for (int x = minX; x <= maxX; x++)
                {
                    int dx = x - cx;
                    if (dx * dx + dz * dz > r2 + 0.0001f)
                    {
                        continue;
                    }
                    // A cell counts as different if either its kind or its lake level differs.
                    // Repainting a lake with a new level therefore updates cells that are already
                    // lake.
                    if (ManualWaterMask[x, z] == maskValue && ManualWaterTargetStep[x, z] == targetStep)
                    {
                        continue;
                    }
                    ManualWaterMask[x, z] = maskValue;
                    ManualWaterTargetStep[x, z] = targetStep;
                    changed = true;
                }
            }
            if (changed)
            {
                // WaterMaskErase is 4, not WaterMaskNone, so erase strokes also mark the water
                // layer as edited.
                if (maskValue != WaterMaskNone)
                {
                    HasWaterEdits = true;
                }
                else
                {
                    RecomputeWaterEditFlag();
                }
            }
            return changed;
        }

        /// <summary>
        /// Density follows three rules. Erasing sets it to 0. Repainting the same category keeps
        /// the larger of the old and new density. A different category takes the new density. For
        /// example, Trees at 0.3 repainted as Trees at 0.6 becomes 0.6, at 0.2 it stays 0.3, and
        /// painting Rocks at 0.2 gives Rocks at 0.2.
        /// </summary>
        private bool ApplyPropBrush(sbyte categoryMask, float density01, int cx, int cz, float radius, int minX, int maxX, int minZ, int maxZ)
        {
            float r = Math.Max(0.25f, radius - 0.5f);
            float r2 = r * r;
            float baseDensity = PerlinNoise2D.Clamp01(density01);
            bool changed = false;
            for (int z = minZ; z <= maxZ; z++)
            {
                int dz = z - cz;
                for (int x = minX; x <= maxX; x++)
                {
                    int dx = x - cx;
                    if (dx * dx + dz * dz > r2 + 0.0001f)
                    {
                        continue;
                    }
                    sbyte curCat = ManualPropCategoryMask[x, z];
                    float curDens = ManualPropDensityMask[x, z];
                    float targetDens;
                    // An erased cell stores PropMaskErase with zero density, which is distinct
                    // from PropMaskNone.
                    if (categoryMask == PropMaskErase)
                    {
                        targetDens = 0f;
                    }
                    else if (curCat == categoryMask)
                    {
                        // повторное нанесение той же категории — стараемся оставить не менее baseDensity
                        targetDens = Math.Max(curDens, baseDensity);
                    }
                    else
                    {
                        targetDens = baseDensity;
                    }
                    if (curCat != categoryMask || Math.Abs(curDens - targetDens) > 0.0001f)
                    {
                        ManualPropCategoryMask[x, z] = categoryMask;
                        ManualPropDensityMask[x, z] = targetDens;
                        changed = true;
                    }
                }
            }
            if (changed)
            {
                // PropMaskErase (-1) is not PropMaskNone (-2), so erase strokes keep HasPropEdits
                // true. The rescan runs only when PropMaskNone itself is written.
                if (categoryMask != PropMaskNone)
                {
                    HasPropEdits = true;
                }
                else
                {
                    RecomputePropEditFlag();
                }
            }
            return changed;
        }

        /// <summary>
        /// Гладкий радиальный фаллофф в виде полинома (1-(d/r)^2)^2, где r — радиус в клетках.
        /// </summary>
        private static float ComputeSmoothFalloff(int dx, int dz, float radius)
        {
            // For example, radius 4 at offset (2,0) gives (1 - 4/16)² = 0.5625. At distance 4 or
            // more the result is 0. At radius 1.01 or below, only the centre cell gets weight 1.
            if (radius <= 1.01f)
            {
                // полный вес только у центральной клетки, иначе ноль
                return dx == 0 && dz == 0 ? 1f : 0f;
            }
            float distSq = dx * dx + dz * dz;
            float radiusSq = radius * radius;
            if (distSq >= radiusSq)
            {
                return 0f;
            }
            float v = 1f - distSq / radiusSq;
            return v * v;
        }

        /// <summary>
        /// Clone on arrays of value types copies every element, so later brush writes to the live
        /// grids cannot alter a stored state. The dimensions are kept so RestoreSnapshot can detect
        /// a resize.
        /// </summary>
        private OverlaySnapshot CaptureSnapshot()
        {
            return new OverlaySnapshot
            {
                Width2x2 = Width2x2,
                Depth2x2 = Depth2x2,
                HeightDeltaNorm = (float[,])HeightDeltaNorm.Clone(),
                SmoothBlendMask = (float[,])SmoothBlendMask.Clone(),
                BiomeOverride = (sbyte[,])BiomeOverride.Clone(),
                ManualRoadMask = (byte[,])ManualRoadMask.Clone(),
                ManualWaterMask = (byte[,])ManualWaterMask.Clone(),
                ManualWaterTargetStep = (short[,])ManualWaterTargetStep.Clone(),
                ManualPropCategoryMask = (sbyte[,])ManualPropCategoryMask.Clone(),
                ManualPropDensityMask = (float[,])ManualPropDensityMask.Clone()
            };
        }

        /// <summary>
        /// Replaces the live grids with copies of the snapshot, so the snapshot's arrays never
        /// become the live ones. All flags are rebuilt afterwards.
        /// </summary>
        private void RestoreSnapshot(OverlaySnapshot snap)
        {
            // A size mismatch means EnsureSize changed the grid after this snapshot was taken. The
            // stored edits are then centre-copied into defaulted grids of the current size.
            if (snap.Width2x2 == Width2x2 && snap.Depth2x2 == Depth2x2)
            {
                HeightDeltaNorm = (float[,])snap.HeightDeltaNorm.Clone();
                SmoothBlendMask = (float[,])snap.SmoothBlendMask.Clone();
                BiomeOverride = (sbyte[,])snap.BiomeOverride.Clone();
                ManualRoadMask = (byte[,])snap.ManualRoadMask.Clone();
                ManualWaterMask = (byte[,])snap.ManualWaterMask.Clone();
                ManualWaterTargetStep = (short[,])snap.ManualWaterTargetStep.Clone();
                ManualPropCategoryMask = (sbyte[,])snap.ManualPropCategoryMask.Clone();
                ManualPropDensityMask = (float[,])snap.ManualPropDensityMask.Clone();
            }
            else
            {
                // Размер сменился — переразмечаем с центровым кропом из snap.
                float[,] newHeight = new float[Width2x2, Depth2x2];
                float[,] newSmooth = new float[Width2x2, Depth2x2];
                sbyte[,] newBiome = CreateFilledSByteGrid(Width2x2, Depth2x2, BiomeNone);
                byte[,] newRoad = new byte[Width2x2, Depth2x2];
                byte[,] newWater = new byte[Width2x2, Depth2x2];
                short[,] newWaterStep = CreateFilledShortGrid(Width2x2, Depth2x2, WaterTargetStepAuto);
                sbyte[,] newPropCategory = CreateFilledSByteGrid(Width2x2, Depth2x2, PropMaskNone);
                float[,] newPropDensity = new float[Width2x2, Depth2x2];
                ResampleAll(
                    snap.HeightDeltaNorm,
                    snap.SmoothBlendMask,
                    snap.BiomeOverride,
                    snap.ManualRoadMask,
                    snap.ManualWaterMask,
                    snap.ManualWaterTargetStep,
                    snap.ManualPropCategoryMask,
                    snap.ManualPropDensityMask,
                    snap.Width2x2,
                    snap.Depth2x2,
                    newHeight,
                    newSmooth,
                    newBiome,
                    newRoad,
                    newWater,
                    newWaterStep,
                    newPropCategory,
                    newPropDensity,
                    Width2x2,
                    Depth2x2);
                HeightDeltaNorm = newHeight;
                SmoothBlendMask = newSmooth;
                BiomeOverride = newBiome;
                ManualRoadMask = newRoad;
                ManualWaterMask = newWater;
                ManualWaterTargetStep = newWaterStep;
                ManualPropCategoryMask = newPropCategory;
                ManualPropDensityMask = newPropDensity;
            }
            // Restored data may have different layers edited than before, so every cached flag is
            // recomputed from the grids.
            RecomputeEditFlags();
        }

        /// <summary>
        /// Копирует значения из старого грида в новый с выравниванием по центру;
        /// клетки вне пересечения остаются со значениями по умолчанию.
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
            // The offset between grids uses integer division, which truncates toward zero. For
            // example, growing from 32 to 64 gives origin 16, so source x = 0 lands at x = 16.
            // Shrinking from 64 to 32 gives -16, which drops source columns 0..15 and 48..63.
            // Shrinking from 33 to 32 gives 0, which drops only the last column.
            int originX = (dstW - srcW) / 2;
            int originZ = (dstD - srcD) / 2;
            for (int z = 0; z < dstD; z++)
            {
                int srcZ = z - originZ;
                if (srcZ < 0 || srcZ >= srcD)
                {
                    continue;
                }
                for (int x = 0; x < dstW; x++)
                {
                    int srcX = x - originX;
                    if (srcX < 0 || srcX >= srcW)
                    {
                        continue;
                    }
                    dstHeight[x, z] = srcHeight[srcX, srcZ];
                    dstSmooth[x, z] = srcSmooth[srcX, srcZ];
                    dstPropDens[x, z] = srcPropDens[srcX, srcZ];
                    dstBiome[x, z] = srcBiome[srcX, srcZ];
                    dstRoad[x, z] = srcRoad[srcX, srcZ];
                    dstWater[x, z] = srcWater[srcX, srcZ];
                    dstWaterStep[x, z] = srcWaterStep[srcX, srcZ];
                    dstPropCat[x, z] = srcPropCat[srcX, srcZ];
                }
            }
        }

        /// <summary>
        /// Interpolates along x with tx on rows z0 and z1, then blends those two results with tz.
        /// For example, v00 = 0, v10 = 1, v01 = 0, v11 = 1 with tx = 0.25 gives 0.25 for any tz.
        /// </summary>
        private static float SampleBilinear(float[,] grid, int x0, int x1, int z0, int z1, float tx, float tz)
        {
            float v00 = grid[x0, z0];
            float v10 = grid[x1, z0];
            float v01 = grid[x0, z1];
            float v11 = grid[x1, z1];
            float v0 = v00 + (v10 - v00) * tx;
            float v1 = v01 + (v11 - v01) * tx;
            return v0 + (v1 - v0) * tz;
        }

        /// <summary>
        /// The empty values for biome (-1), prop category (-2) and lake step (short.MinValue) are
        /// not zero, so new grids must be filled explicitly to mean no edit.
        /// </summary>
        private static sbyte[,] CreateFilledSByteGrid(int w, int d, sbyte fillValue)
        {
            sbyte[,] g = new sbyte[w, d];
            for (int z = 0; z < d; z++)
            {
                for (int x = 0; x < w; x++)
                {
                    g[x, z] = fillValue;
                }
            }
            return g;
        }

        private static short[,] CreateFilledShortGrid(int w, int d, short fillValue)
        {
            short[,] g = new short[w, d];
            for (int z = 0; z < d; z++)
            {
                for (int x = 0; x < w; x++)
                {
                    g[x, z] = fillValue;
                }
            }
            return g;
        }

        /// <summary>
        /// Each rescan compares its layer with that layer's empty value. The smoothing mask and
        /// prop density grids are not consulted.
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
        /// The rescan stops at the first cell whose delta magnitude exceeds 0.00001, so cost is
        /// proportional to how far the first edit lies into the grid.
        /// </summary>
        private void RecomputeHeightEditFlag()
        {
            HasHeightEdits = false;
            if (HeightDeltaNorm == null)
            {
                return;
            }
            for (int z = 0; z < Depth2x2; z++)
            {
                for (int x = 0; x < Width2x2; x++)
                {
                    if (System.Math.Abs(HeightDeltaNorm[x, z]) > 0.00001f)
                    {
                        HasHeightEdits = true;
                        return;
                    }
                }
            }
        }

        private void RecomputeBiomeEditFlag()
        {
            HasBiomeEdits = false;
            if (BiomeOverride == null)
            {
                return;
            }
            for (int z = 0; z < Depth2x2; z++)
            {
                for (int x = 0; x < Width2x2; x++)
                {
                    if (BiomeOverride[x, z] != BiomeNone)
                    {
                        HasBiomeEdits = true;
                        return;
                    }
                }
            }
        }

        private void RecomputeRoadEditFlag()
        {
            HasRoadEdits = false;
            if (ManualRoadMask == null)
            {
                return;
            }
            for (int z = 0; z < Depth2x2; z++)
            {
                for (int x = 0; x < Width2x2; x++)
                {
                    if (ManualRoadMask[x, z] != RoadMaskNone)
                    {
                        HasRoadEdits = true;
                        return;
                    }
                }
            }
        }

        private void RecomputeWaterEditFlag()
        {
            HasWaterEdits = false;
            if (ManualWaterMask == null)
            {
                return;
            }
            for (int z = 0; z < Depth2x2; z++)
            {
                for (int x = 0; x < Width2x2; x++)
                {
                    if (ManualWaterMask[x, z] != WaterMaskNone)
                    {
                        HasWaterEdits = true;
                        return;
                    }
                }
            }
        }

        private void RecomputePropEditFlag()
        {
            HasPropEdits = false;
            if (ManualPropCategoryMask == null)
            {
                return;
            }
            for (int z = 0; z < Depth2x2; z++)
            {
                for (int x = 0; x < Width2x2; x++)
                {
                    if (ManualPropCategoryMask[x, z] != PropMaskNone)
                    {
                        HasPropEdits = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Holds one full independent copy of every layer plus the grid size at capture time. The
        /// undo and redo lists own these instances.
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
    }
}
