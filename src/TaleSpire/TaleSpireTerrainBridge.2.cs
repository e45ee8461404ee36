/*
 * Queues generated terrain as compressed slab chunks and pastes them onto the open board over many
 * frames, after first sweeping away earlier generated regions in 64-unit sectors. The public entry
 * points check board and GM state and check shader-slot capacity through reflection, or use an
 * estimated live-asset count when that fails. They then resolve a compass-snapped pivot and bounds
 * and fill the delete and paste queues. Tick drains the delete queue before the paste queue,
 * waiting for sector streaming, pending local operations and frame cooldowns. All state is static
 * and shared: region and asset-count history feed clear and undo, and SyncTrackedBoardSession
 * wipes everything when the board or its id changes, so every entry point calls it first. Progress
 * text goes out through OnChunkProgressMessage, and a streaming focus point keeps the target area
 * requested until the queues empty.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Bounce.Mathematics;
using Bounce.Singletons;
using BepInEx.Logging;
using DataModel;
using Newtonsoft.Json;
using UnityEngine;
using Unity.Mathematics;
using Unity.Collections;
using TSTerrainGenerator.Core;

namespace TSTerrainGenerator.TaleSpire
{
    /// <summary>
    /// All members are static, so only one job is tracked at a time; starting a new placement
    /// cancels the unpasted chunks of the previous one.
    /// </summary>
    public static class TaleSpireTerrainBridge
    {
        /// <summary>
        /// Ceiling reported as maxSlots by TryQueryBoardShaderSlots and the cap on its computed
        /// free count; a map whose object count plus ShaderSlotSafetyMargin exceeds it is refused
        /// outright.
        /// </summary>
        public const int MaxEngineShaderSlots = 1048575;
        /// <summary>
        /// Slots that must stay free beyond a whole job's object count at the pre-placement check;
        /// ChunkRuntimeShaderGuard is the smaller per-chunk margin checked before each paste.
        /// </summary>
        public const int ShaderSlotSafetyMargin = 16384;
        public const int ChunkRuntimeShaderGuard = 2048;
        public const int SoftLiveAssetWarningThreshold = 420000;
        /// <summary>
        /// Used only when the slot query fails: the projected live count must stay at or under
        /// this. That count is the existing estimate plus the new job, or just the new job when
        /// clearing first.
        /// </summary>
        public const int HardLiveAssetSafetyLimit = 850000;
        /// <summary>
        /// Object count per wave: chunks are numbered into waves by cumulative asset count in this
        /// unit, and pasting pauses InterWaveCooldownFrames after each full wave.
        /// </summary>
        public const int WaveObjectBudget = 32000;
        
        /// <summary>
        /// Column bounds of up to 64 × 64 units awaiting deletion, filled by EnqueueSectorSubBounds
        /// and drained up to DeleteSectorsPerTick at a time by Tick before any chunk is pasted.
        /// </summary>
        private static readonly Queue<Bounds> PendingDeleteSectors = new Queue<Bounds>();

        /// <summary>
        /// One compressed slab with everything needed to paste it later: pivot and compass code are
        /// shared by all chunks of a job, while offset, load bounds and indices are per chunk.
        /// </summary>
        private struct PendingSlabChunk
        {
            public BuiltSlabV2Payload Payload;
            public float3 WorldMapPivot; // Absolute world pivot for the GM Axial Mirror
            public float3 LocalChunkOffset; // Sector offset inside the unrotated layout
            public Bounds WorldChunkBounds;  // Predicted world bounds of this chunk, used to wait for the area to load
            public byte CompassAngleI; // Explicit 6-degree direction index
            /// <summary>
            /// ChunkIndex is the 1-based position in the sorted paste order; it and the wave fields
            /// feed only progress text.
            /// </summary>
            public int ChunkIndex;
            public int TotalChunks;
            public int WaveIndex;
            public int TotalWaves;
        }
        
        /// <summary>
        /// Paste queue in center-outward order; Tick peeks at the head and ProcessNextPendingChunk
        /// dequeues it.
        /// </summary>
        private static readonly Queue<PendingSlabChunk> PendingChunks = new Queue<PendingSlabChunk>();
        /// <summary>
        /// Predicted world bounds of each placement still counted as on the board, oldest first;
        /// clear and auto-clear sweep all of them, and undo drops the last one.
        /// </summary>
        private static readonly List<Bounds> _placedRegions = new List<Bounds>();
        /// <summary>
        /// Asset count pushed per placement and popped by undo to lower the live estimate; it is
        /// pushed and cleared together with _placedRegions.
        /// </summary>
        private static readonly Stack<int> _placedAssetCountHistory = new Stack<int>();
        /// <summary>
        /// Number of chunks the last placement was split into, which is how many BoardBuilder.Undo
        /// calls TryUndo issues; reset to 1 after an undo so a repeated undo steps back one action.
        /// </summary>
        private static int _lastChunkCount = 1;
        /// <summary>
        /// Bounds of the most recent placement; TryUndo rolls it back to the previous tracked
        /// region and clearing sets it to null.
        /// </summary>
        private static Bounds? _lastGeneratedWorldBounds;

        public static Bounds? LastGeneratedWorldBounds => _lastGeneratedWorldBounds;

        /// <summary>
        /// True while either queue holds work, which is also the only time Tick does more than the
        /// board sync.
        /// </summary>
        public static bool HasPendingChunks => PendingDeleteSectors.Count > 0 || PendingChunks.Count > 0;

        /// <summary>
        /// Receives wait, progress, completion and error text from Tick and
        /// ProcessNextPendingChunk; when it is null, every invoke is skipped.
        /// </summary>
        public static Action<string> OnChunkProgressMessage;
        
        /// <summary>
        /// Number of Tick calls still to skip before work resumes; each call that finds it positive
        /// decrements it and returns. It is set after every delete batch and every paste.
        /// </summary>
        private static int _cooldownFrames = 0;
        private const int PostDeleteCooldownFrames = 6;
        private const int InterDeleteBatchCooldownFrames = 1; // 1 frame spacing between clear sweep batches
        private const int DeleteSectorsPerTick = 3;           // Process up to 3 sectors per tick during clear sweep
        private const int InterChunkCooldownSmallFrames = 2;      // 2 frames spacing for small/medium maps
        private const int InterChunkCooldownLargeFrames = 3;      // 3 frames spacing for large maps
        private const int InterWaveCooldownFrames = 16;            // Breather after each wave of ~32k objects
        private const int MaxAreaLoadWaitFrames = 240;       // Safety cap (~4s): after this, paste even if not yet flagged loaded
        /// <summary>
        /// Consecutive calls spent waiting for one sector or chunk area to load. The delete and
        /// paste steps share it, and it is reset to 0 whenever an item proceeds.
        /// </summary>
        private static int _areaLoadWaitFrames = 0;
        /// <summary>
        /// Running estimate of objects this class has put on the board. The full job is added when
        /// queued and reduced for cancelled or rejected chunks and for undo; clearing sets it to
        /// zero.
        /// </summary>
        private static int _estimatedLiveAssets = 0;
        /// <summary>
        /// Board id seen by the last SyncTrackedBoardSession; with _trackedBoardRef it forms the
        /// pair whose change resets all tracking.
        /// </summary>
        private static string _trackedBoardId = string.Empty;
        /// <summary>
        /// Delete counters for progress messages; the total includes sectors already completed when
        /// a clear is added to a running sweep.
        /// </summary>
        private static int _totalDeleteSectors = 0;
        private static int _completedDeleteSectors = 0;

        /// <summary>
        /// Per-job paste counters: total objects, objects pasted so far and objects pasted in the
        /// current wave, used for percentages and wave breaks.
        /// </summary>
        private static int _currentJobTotalAssets = 0;
        private static int _currentJobPastedAssets = 0;
        private static int _currentWavePastedAssets = 0;

        public static int EstimatedLiveAssets => _estimatedLiveAssets;
        public static int TrackedRegionCount => _placedRegions.Count;

        private static Board _trackedBoardRef = null;
        /// <summary>
        /// Reflection handles for BoardSessionManager.CurrentBoardInfo and its Id, looked up once.
        /// The resolved flag is set before the lookup, so a failed lookup is never retried and the
        /// id then always reads as empty.
        /// </summary>
        private static FieldInfo _currentBoardInfoField = null;
        private static FieldInfo _boardInfoIdField = null;
        private static bool _boardInfoReflectionResolved = false;

        /// <summary>
        /// Reflection handles into ShaderStateManager, resolved on the first query that finds a
        /// manager: _stateHead and its value, and _holes with its Count or Length. If a needed
        /// member is missing, every later query returns false and callers fall back to estimates.
        /// </summary>
        private static bool _shaderSlotReflectionResolved = false;
        private static FieldInfo _ssmStateHeadField = null;
        private static FieldInfo _ssmHolesField = null;
        private static PropertyInfo _sharedIntValProp = null;
        private static FieldInfo _sharedIntValField = null;
        private static PropertyInfo _holesCountProp = null;
        
        /// <summary>
        /// Gets the current GM Mode Compass North Direction (6-degree precision index).
        /// Snaps to the closest 90-degree World Cardinal Direction (0=North, 1=East, 2=South, 3=West).
        /// </summary>
        public static byte GetCompassNorthAngleCode(out float snappedDegrees)
        {
            // Any failure or non-finite reading counts as 0 degrees, so placement never stalls on
            // the compass read.
            float rawAngle = 0f;
            try
            {
                rawAngle = global::TaleSpire.Runtime.Scripts.BoardNavigationManager.CurrentNorthDirection;
                if (float.IsNaN(rawAngle) || float.IsInfinity(rawAngle)) rawAngle = 0f;
            }
            catch { rawAngle = 0f; }

            // Rounds to the nearest quarter turn and wraps into 0..3, shifting negatives up.
            // Example: -100 degrees → round(-1.11) = -1 → -1 % 4 = -1 → 3, snapped to 270. At 225
            // the ratio 2.5 goes to 2, because Mathf.Round takes exact halves to even.
            int cardinalIdx = Mathf.RoundToInt(rawAngle / 90.0f) % 4;
            if (cardinalIdx < 0) cardinalIdx += 4;
            
            snappedDegrees = cardinalIdx * 90.0f;
            // The returned code is the cardinal index times 6 (0, 6, 12 or 18), the value passed
            // to AssetMath.DecodeAngleToQuaternion and PasteCopied; snappedDegrees gives the same
            // direction in degrees for Unity rotations.
            return (byte)(cardinalIdx * 6);
        }

        /// <summary>
        /// Reads TaleSpire's true shader-state slot registry occupancy (ShaderStateManager):
        /// StateHead (next new state id) minus reclaimed Holes = live unique shader states.
        /// This is the real "Slot registry is full" resource, NOT temp-object count.
        /// </summary>
        public static bool TryQueryBoardShaderSlots(out int usedSlots, out int freeSlots, out int maxSlots)
        {
            // Outputs start from the live estimate, so callers hold usable numbers even when this
            // returns false.
            usedSlots = _estimatedLiveAssets;
            maxSlots = MaxEngineShaderSlots;
            freeSlots = Math.Max(0, maxSlots - usedSlots);

            try
            {
                // Having no board session, no board or no manager returns false rather than
                // throwing.
                Board board = SingletonStateMBehaviour<BoardSessionManager, PhotonSimpleSingletonStateMBehaviour<BoardSessionManager>.State>.HasInstance && BoardSessionManager.InBoard ? BoardSessionManager.Board : null;
                ShaderStateManager ssm = board?.BoardPresentation?.ShaderStateManager;
                if (ssm == null) return false;

                if (!_shaderSlotReflectionResolved)
                {
                    // The flag is set before the lookups, so reflection is attempted only once per
                    // process even if it finds nothing.
                    _shaderSlotReflectionResolved = true;
                    Type ssmType = typeof(ShaderStateManager);
                    _ssmStateHeadField = ssmType.GetField("_stateHead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _ssmHolesField = ssmType.GetField("_holes", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (_ssmStateHeadField != null)
                    {
                        Type shType = _ssmStateHeadField.FieldType;
                        _sharedIntValProp = shType.GetProperty("Value", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        _sharedIntValField = shType.GetField("_value", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    }
                    if (_ssmHolesField != null)
                    {
                        Type qType = _ssmHolesField.FieldType;
                        // The holes container may expose Count or Length, and whichever exists is
                        // used; with neither, the hole count stays 0.
                        _holesCountProp = qType.GetProperty("Count", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                                       ?? qType.GetProperty("Length", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    }
                }

                if (_ssmStateHeadField == null) return false;
                object shObj = _ssmStateHeadField.GetValue(ssm);
                if (shObj == null) return false;

                // A Value property wins over a _value field; with neither, the query fails.
                int stateHead = 1;
                if (_sharedIntValProp != null) stateHead = Convert.ToInt32(_sharedIntValProp.GetValue(shObj));
                else if (_sharedIntValField != null) stateHead = Convert.ToInt32(_sharedIntValField.GetValue(shObj));
                else return false;

                int holesCount = 0;
                if (_ssmHolesField != null && _holesCountProp != null)
                {
                    object holesObj = _ssmHolesField.GetValue(ssm);
                    if (holesObj != null) holesCount = Math.Max(0, Convert.ToInt32(_holesCountProp.GetValue(holesObj)));
                }

                // Headroom is counted against the 65536-id range. The head is clamped to 1..65536
                // and free = (65536 - head) + holes, capped at MaxEngineShaderSlots. Example: head
                // 40000 with 1000 holes gives 25536 + 1000 = 26536 free.
                stateHead = Math.Clamp(stateHead, 1, (int)ushort.MaxValue + 1);
                int headroom = Math.Max(0, ((int)ushort.MaxValue + 1) - stateHead);
                freeSlots = Math.Clamp(headroom + holesCount, 0, MaxEngineShaderSlots);
                // usedSlots is derived as the ceiling minus free, not read from the manager; in
                // the example above it reports 1048575 - 26536 = 1022039.
                usedSlots = Math.Max(0, MaxEngineShaderSlots - freeSlots);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Registers one streaming focus at the center of the given bounds so the sectors being
        /// cleared or pasted stay requested. Any earlier focus is released first, so at most one
        /// handle is held.
        /// </summary>
        private static void EnsureStreamingFocusPoint(Bounds totalBounds)
        {
            try
            {
                ReleaseStreamingFocusPoint();
                Vector3 center = totalBounds.center;
                Vector3 ext = totalBounds.extents;
                // Radius is the larger horizontal half-extent plus 128, clamped to 256..640.
                // Example: extents 100 → 228 → 256; extents 700 → 828 → 640, leaving far edges of
                // very wide areas to the per-item load checks in Tick.
                float radiusM = Mathf.Clamp(Mathf.Max(ext.x, ext.z) + 128.0f, 256.0f, 640.0f);
                _activeFocusHandle = SectorDownloadManager.RegisterFocusPoint(FocusOwnerToken, new float3(center.x, center.y, center.z), radiusM);
                _hasActiveFocusHandle = true;
            }
            catch { _hasActiveFocusHandle = false; }
        }

        /// <summary>
        /// Can be called repeatedly: it returns at once without a handle, and the finally block
        /// clears the handle even if unregistering throws.
        /// </summary>
        private static void ReleaseStreamingFocusPoint()
        {
            if (!_hasActiveFocusHandle) return;
            try { SectorDownloadManager.UnregisterFocusPoint(_activeFocusHandle); }
            catch { /* best-effort */ }
            finally { _hasActiveFocusHandle = false; _activeFocusHandle = default; }
        }

        /// <summary>
        /// Returns true when the bounds are loaded; otherwise the tracker enqueues loading, and
        /// false makes Tick wait and retry. A missing tracker or any exception counts as loaded, so
        /// waiting never depends on an unavailable tracker.
        /// </summary>
        private static bool IsAreaLoadedOrRequestLoad(Board? board, Bounds worldBounds)
        {
            try
            {
                ISectorModificationTracker tracker = board?.ModificationTracker;
                if (tracker == null) return true;
                // World coordinates become 16-unit zone coordinates, flooring the minimum and
                // ceiling the maximum so partly covered zones count. Example: x from -5 to 33
                // gives zones -1 to 3 before BoardMath clamps them.
                short3 zoneMin = BoardMath.ClampBaseBoardZoneCoord(new short3((short)Mathf.FloorToInt(worldBounds.min.x / 16.0f), (short)Mathf.FloorToInt(worldBounds.min.y / 16.0f), (short)Mathf.FloorToInt(worldBounds.min.z / 16.0f)));
                short3 zoneMax = BoardMath.ClampBaseBoardZoneCoord(new short3((short)Mathf.CeilToInt(worldBounds.max.x / 16.0f), (short)Mathf.CeilToInt(worldBounds.max.y / 16.0f), (short)Mathf.CeilToInt(worldBounds.max.z / 16.0f)));
                return tracker.CheckIfIsAreaLoadedEnqueuingIfNot(zoneMin, zoneMax);
            }
            catch { return true; }
        }

        /// <summary>
        /// Reads the board id by reflection on a static CurrentBoardInfo field. Returns empty when
        /// out of a board, when either field is missing, when the info or id is null, or on any
        /// exception.
        /// </summary>
        private static string TryReadCurrentBoardId()
        {
            try
            {
                if (!SingletonStateMBehaviour<BoardSessionManager, PhotonSimpleSingletonStateMBehaviour<BoardSessionManager>.State>.HasInstance || !BoardSessionManager.InBoard)
                {
                    return string.Empty;
                }

                if (!_boardInfoReflectionResolved)
                {
                    _boardInfoReflectionResolved = true;
                    _currentBoardInfoField = typeof(BoardSessionManager).GetField("CurrentBoardInfo");
                    if (_currentBoardInfoField != null)
                    {
                        _boardInfoIdField = _currentBoardInfoField.FieldType.GetField("Id");
                    }
                }

                if (_currentBoardInfoField != null && _boardInfoIdField != null)
                {
                    object info = _currentBoardInfoField.GetValue(null);
                    if (info != null)
                    {
                        object id = _boardInfoIdField.GetValue(info);
                        return id?.ToString() ?? string.Empty;
                    }
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Detects a board switch by comparing both the Board instance and its id with the last
        /// seen pair. Any difference drops the focus point, both queues, history and all counters.
        /// Leaving a board also counts, since the board then reads as null and the id as empty.
        /// </summary>
        private static void SyncTrackedBoardSession()
        {
            try
            {
                Board boardNow = SingletonStateMBehaviour<BoardSessionManager, PhotonSimpleSingletonStateMBehaviour<BoardSessionManager>.State>.HasInstance && BoardSessionManager.InBoard ? BoardSessionManager.Board : null;
                string boardIdNow = boardNow != null ? TryReadCurrentBoardId() : string.Empty;

                if (boardNow != _trackedBoardRef || !string.Equals(boardIdNow, _trackedBoardId, StringComparison.Ordinal))
                {
                    ReleaseStreamingFocusPoint();
                    _trackedBoardRef = boardNow;
                    _trackedBoardId = boardIdNow;

                    // Flush pending queues on any board change
                    PendingDeleteSectors.Clear();
                    PendingChunks.Clear();
                    _placedRegions.Clear();
                    _placedAssetCountHistory.Clear();
                    _lastGeneratedWorldBounds = null;
                    _lastChunkCount = 1;
                    _estimatedLiveAssets = 0;
                    _cooldownFrames = 0;
                    _areaLoadWaitFrames = 0;
                    _totalDeleteSectors = 0;
                    _completedDeleteSectors = 0;
                    _currentJobTotalAssets = 0;
                    _currentJobPastedAssets = 0;
                    _currentWavePastedAssets = 0;
                }
            }
            catch { }
        }

        /// <summary>
        /// Drops every unpasted chunk and subtracts their asset counts from the live estimate,
        /// since TryPlaceTerrainOnBoard added the whole job up front. Delete sectors and both
        /// history collections are left unchanged. Example: a 70000-object job stopped after 20000
        /// pasted lowers the estimate by 50000.
        /// </summary>
        private static void CancelPendingPastedChunksOnly()
        {
            int cancelled = 0;
            while (PendingChunks.Count > 0)
            {
                PendingSlabChunk pending = PendingChunks.Dequeue();
                if (pending.Payload != null)
                    cancelled += pending.Payload.AssetCount;
            }
            if (cancelled > 0)
                _estimatedLiveAssets = Math.Max(0, _estimatedLiveAssets - cancelled);
            
            _currentJobTotalAssets = 0;
            _currentJobPastedAssets = 0;
            _currentWavePastedAssets = 0;
            _areaLoadWaitFrames = 0;
        }

        /// <summary>
        /// Used by Tick when the board vanishes: drops the delete sweep and its counters as well as
        /// the paste queue.
        /// </summary>
        private static void ClearAllQueuesOnBoardLoss()
        {
            ReleaseStreamingFocusPoint();
            PendingDeleteSectors.Clear();
            _totalDeleteSectors = 0;
            _completedDeleteSectors = 0;
            CancelPendingPastedChunksOnly();
        }

        /// <summary>
        /// Status text is set on every path; an exception from the singletons is reported as
        /// waiting for the board, not as a failure.
        /// </summary>
        public static bool IsInBoardAndGm(out string statusMessage)
        {
            try
            {
                bool inBoard = SingletonStateMBehaviour<BoardSessionManager, PhotonSimpleSingletonStateMBehaviour<BoardSessionManager>.State>.HasInstance
                    && BoardSessionManager.InBoard
                    && BoardSessionManager.Board != null;
                if (!inBoard)
                {
                    statusMessage = Core.Loc.Tr("Open a Board in TaleSpire first.", "Откройте доску (Board) в TaleSpire.");
                    return false;
                }

                bool isGm = SimpleSingletonBehaviour<LocalClient>.HasInstance && LocalClient.IsInGmMode;
                if (!isGm) 
                {
                    statusMessage = Core.Loc.Tr("Switch to GM Mode (Tab) to generate terrain.", "Включите режим Мастера (GM Mode / Tab).");
                    return false;
                }

                statusMessage = Core.Loc.Tr("Ready to generate on board.", "Готово к генерации на доске.");
                return true;
            }
            catch (Exception ex)
            {
                statusMessage = Core.Loc.Tr("Waiting for board (" + ex.Message + ").", "Ожидание доски (" + ex.Message + ").");
                return false;
            }
        }
        /// <summary>
        /// Camera focus snapped to the placement grid, with x and z on 2-unit steps and height on
        /// 0.5. Falls back to the world origin when no camera controller exists or reading it
        /// throws.
        /// </summary>
        public static Vector3 GetCameraFocusGridAligned()
        {
            try
            {
                if (SimpleSingletonBehaviour<CameraController>.HasInstance)
                {
                    var controller = CameraController.ControllerPosition;
                    float planeHeight = CameraController.CameraPlaneHeight;
                    return new Vector3(
                        SnapToGridStep(controller.x, 2.0f),
                        SnapToGridStep(planeHeight, 0.5f),
                        SnapToGridStep(controller.z, 2.0f)
                    );
                }
            }
            catch { }
            return Vector3.zero;
        }

        /// <summary>
        /// Rounds to the nearest multiple of step; steps at or below 0.0001 return the value
        /// unchanged. Example: 3.1 with step 2 → round(1.55) = 2 → 4. Exact halves follow
        /// Mathf.Round, so 5 → 2.5 → 2 → 4.
        /// </summary>
        public static float SnapToGridStep(float value, float step)
        {
            if (step <= 0.0001f) return value;
            return Mathf.Round(value / step) * step;
        }

        /// <summary>
        /// Computes the map's rotation code, rotation, corner pivot and padded world bounds. The
        /// pivot is the map's local origin corner, and chunk positions are later rotated about it
        /// with the same code.
        /// </summary>
        public static void ResolveCompassLockedPlacement(TerrainGenSettings settings, float worldWidthUnits, float worldDepthUnits, float maxWorldHeightUnits, out byte compassAngleI, out quaternion compassRot, out float3 worldMapPivot, out Bounds worldBounds)
        {
            // 1. ALWAYS Lock to True 6-Degree GM Mode Compass North Index
            compassAngleI = GetCompassNorthAngleCode(out _);
            compassRot = AssetMath.DecodeAngleToQuaternion(compassAngleI);

            // Half the footprint, rotated by the compass, is the offset from the pivot corner to
            // the map center in world space.
            float3 localHalf = new float3(worldWidthUnits * 0.5f, 0f, worldDepthUnits * 0.5f);
            float3 rotatedHalf = math.mul(compassRot, localHalf);

            // 2. Resolve Pivot (Absolute World Coordinates)
            if (settings.PlaceAtCameraCenter)
            {
                // Subtracting the rotated half-size puts the map center on the camera focus.
                // Example with no rotation: a 100 × 60 map and focus (200, 10, 100) give
                // rotatedHalf (50, 0, 30) and pivot (150, 10, 70). Re-snapping the pivot can move
                // the center by up to 1 unit horizontally.
                Vector3 focus = GetCameraFocusGridAligned();
                // Map area center (localHalf) MUST exactly match the active Camera Focus center!
                worldMapPivot = new float3(
                    SnapToGridStep(focus.x - rotatedHalf.x, 2.0f),
                    SnapToGridStep(focus.y, 0.5f),
                    SnapToGridStep(focus.z - rotatedHalf.z, 2.0f)
                );
            }
            else
            {
                // In-World Cursor / Manual Position: Snap to EXACT world grid corner absolute coordinates (2.0m / 0.5m steps)
                worldMapPivot = new float3(
                    SnapToGridStep(settings.CustomOriginX, 2.0f),
                    SnapToGridStep(settings.CustomOriginY, 0.5f),
                    SnapToGridStep(settings.CustomOriginZ, 2.0f)
                );
            }

            // 3. Resolve Absolute World Bounds of the Compass-Rotated Rectangular Map Area
            float heightPad = Mathf.Max(8.0f, maxWorldHeightUnits + 8.0f);
            // heightPad is the tallest terrain height plus 8, never below 8. Bounds span the
            // pivot, both rotated edge ends and the far corner raised by heightPad. They are
            // widened by 2.5 on every side and by a further heightPad + 12 on top. Example: max
            // height 20 gives heightPad 28.
            float3 p0 = worldMapPivot;
            float3 p1 = worldMapPivot + math.mul(compassRot, new float3(worldWidthUnits, 0f, 0f));
            float3 p2 = worldMapPivot + math.mul(compassRot, new float3(0f, 0f, worldDepthUnits));
            float3 p3 = worldMapPivot + math.mul(compassRot, new float3(worldWidthUnits, heightPad, worldDepthUnits));

            float3 minW = math.min(math.min(p0, p1), math.min(p2, p3)) - new float3(2.5f, 2.5f, 2.5f);
            float3 maxW = math.max(math.max(p0, p1), math.max(p2, p3)) + new float3(2.5f, heightPad + 12f, 2.5f);

            // These bounds become the placement's recorded region, later cut into sectors by clear
            // and auto-clear.
            worldBounds = new Bounds();
            worldBounds.SetMinMax(new Vector3(minW.x, minW.y, minW.z), new Vector3(maxW.x, maxW.y, maxW.z));
        }

        /// <summary>
        /// Validates and queues a full placement; nothing is pasted here, because Tick does the
        /// work over later frames. Returns false with a status when out of board or GM mode, with
        /// nothing to place, when capacity checks fail, when no chunks build, or on an exception.
        /// </summary>
        public static bool TryPlaceTerrainOnBoard(TerrainGenerationResult terrain, TerrainGenSettings settings, ManualLogSource? logger, out string statusMessage)
        {
            // Syncing first drops tracking left from another board before any check uses it.
            SyncTrackedBoardSession();

            if (!IsInBoardAndGm(out statusMessage)) return false;
            if (terrain == null || terrain.TotalPlaceableCount == 0)
            {
                statusMessage = Core.Loc.Tr("No tiles to place.", "Нет тайлов для размещения.");
                return false;
            }

            try
            {
                int pendingAssetCount = terrain.TotalPlaceableCount;
                // Unpasted chunks of a previous job are cancelled before measuring capacity, so
                // their reserved count does not block this job; an already queued delete sweep
                // stays.
                CancelPendingPastedChunksOnly();

                // With real slot data, the job plus the 16384 margin must fit under the ceiling at
                // all and, unless auto-clear applies, under the current free count.
                if (TryQueryBoardShaderSlots(out int slotsUsed, out int slotsFree, out int slotsMax))
                {
                    if (pendingAssetCount + ShaderSlotSafetyMargin > slotsMax)
                    {
                        statusMessage = Core.Loc.Tr(
                            $"Map ({pendingAssetCount:N0} obj.) exceeds TaleSpire's render buffer ({slotsMax:N0}). Lower height or pick \"Eco (≤2)\".",
                            $"Карта ({pendingAssetCount:N0} об.) превышает буфер рендера TaleSpire ({slotsMax:N0}). Снизьте высоту или выберите «Эко (≤2)».");
                        logger?.LogWarning(statusMessage);
                        return false;
                    }

                    // Auto-clear lifts the free-slot check only for large jobs: at 1400 objects
                    // per expected chunk, more than 52 chunks means 74200 objects or more.
                    // Example: 60000 objects → 42 chunks, so free slots must still cover 76384.
                    int expectedChunkCount = Math.Max(1, pendingAssetCount / 1400);
                    bool autoClearEnabled = settings.ClearTargetAreaBeforePlace && expectedChunkCount > 52;

                    if (!autoClearEnabled && (pendingAssetCount + ShaderSlotSafetyMargin) > slotsFree)
                    {
                        // The hint to clear appears only when clearing is off and earlier
                        // placements are tracked; otherwise the board itself is reported as full.
                        if (!settings.ClearTargetAreaBeforePlace && _placedRegions.Count > 0)
                        {
                            statusMessage = Core.Loc.Tr(
                                $"{slotsFree:N0} render slots free, need {pendingAssetCount:N0}. Click \"🗑 Clear\" or enable auto-clear in \"Layers\".",
                                $"Свободно {slotsFree:N0} слотов рендера, нужно {pendingAssetCount:N0}. Нажмите «🗑 Сброс» или включите авто-очистку в «Слои».");
                        }
                        else
                        {
                            statusMessage = Core.Loc.Tr(
                                $"TaleSpire history buffer is full ({slotsFree:N0} / {slotsMax:N0} free, need {pendingAssetCount:N0}). Re-enter the board or lower detail density.",
                                $"Буфер истории TaleSpire заполнен (свободно {slotsFree:N0} из {slotsMax:N0}, нужно {pendingAssetCount:N0}). Перезайдите на доску или снизьте плотность деталей.");
                        }
                        logger?.LogWarning(statusMessage);
                        return false;
                    }
                }
                else
                {
                    // Fallback heuristic when private API haven't resolved
                    int projected = settings.ClearTargetAreaBeforePlace ? pendingAssetCount : (_estimatedLiveAssets + pendingAssetCount);
                    // With clearing on, the old estimate is ignored because it is about to be
                    // swept. Example: 300000 live plus 600000 new is 900000, over 850000, so it is
                    // refused unless clearing is on.
                    if (projected > HardLiveAssetSafetyLimit)
                    {
                        statusMessage = pendingAssetCount > HardLiveAssetSafetyLimit
                            ? Core.Loc.Tr($"Map ({pendingAssetCount:N0} obj.) exceeds safety limit ({HardLiveAssetSafetyLimit:N0}). Lower detail density (\"Eco ≤2\").", $"Карта ({pendingAssetCount:N0} об.) превышает безопасный предел ({HardLiveAssetSafetyLimit:N0}). Снизьте плотность деталей («Эко ≤2»).")
                            : Core.Loc.Tr($"Board already has ~{_estimatedLiveAssets:N0} obj. (+{pendingAssetCount:N0}). Click \"🗑 Clear\" before generating.", $"На доске уже ~{_estimatedLiveAssets:N0} об. (+{pendingAssetCount:N0}). Нажмите «🗑 Сброс» перед генерацией.");
                        logger?.LogWarning(statusMessage);
                        return false;
                    }
                }

                // Builder mode is entered here, before queueing, although the delete and paste
                // calls happen later in Tick.
                if (!BoardBuilder.InBuilderMode)
                {
                    BoardBuilder.SetMode(true);
                }

                // Resolve BIRTH-LOCKED compass placement (always locked to GameMode True North Index)
                ResolveCompassLockedPlacement(settings, terrain.WorldWidthUnits, terrain.WorldDepthUnits, terrain.MaxWorldHeightUnits, out byte localCompassAngleI, out quaternion localCompassRot, out float3 localWorldMapPivot, out Bounds newRegion);
                
                // worldBounds starts as the new region and grows over old regions when clearing.
                // It only sizes the streaming focus; newRegion is what gets recorded.
                Bounds worldBounds = newRegion;

                // Clearing queues every tracked region and then the new region, so anything
                // already inside the target area is removed too. Because Tick empties the delete
                // queue first, the sweep finishes before any paste. History and estimate then
                // restart from this job.
                if (settings.ClearTargetAreaBeforePlace)
                {
                    for (int i = 0; i < _placedRegions.Count; i++)
                    {
                        worldBounds.Encapsulate(_placedRegions[i]);
                        EnqueueSectorSubBounds(_placedRegions[i]);
                    }
                    _placedRegions.Clear();
                    _placedAssetCountHistory.Clear();
                    _estimatedLiveAssets = 0;
                    
                    EnqueueSectorSubBounds(newRegion);
                }

                // The builder splits tiles and props into chunks; the check below only catches an
                // empty result.
                List<BuiltSlabV2Payload> chunks = SlabV2Builder.BuildChunkedSlabs(terrain.PlacedTiles, terrain.Props);
                if (chunks.Count == 0)
                {
                    statusMessage = Core.Loc.Tr("Failed to build V2 Slab payload.", "Не удалось собрать V2 Slab буфер.");
                    return false;
                }

                // Center-outward order: chunks nearest the map center are pasted first.
                // Each chunk carries its own absolute world pivot regardless of paste order.
                float halfLocalX = terrain.WorldWidthUnits * 0.5f;
                float halfLocalZ = terrain.WorldDepthUnits * 0.5f;
                // Chunks are sorted by the squared distance of each center from the layout center,
                // in unrotated local units. List.Sort is unstable, so equal distances have no
                // defined order.
                chunks.Sort((a, b) =>
                {
                    float adx = a.CenterX - halfLocalX;
                    float adz = a.CenterZ - halfLocalZ;
                    float bdx = b.CenterX - halfLocalX;
                    float bdz = b.CenterZ - halfLocalZ;
                    float da = adx * adx + adz * adz;
                    float db = bdx * bdx + bdz * bdz;
                    return da.CompareTo(db);
                });

                // Ceiling division: 70000 objects → (70000 + 31999) / 32000 = 3 waves.
                int totalWaves = Math.Max(1, (pendingAssetCount + WaveObjectBudget - 1) / WaveObjectBudget);
                int accumCount = 0;

                for (int i = 0; i < chunks.Count; i++)
                {
                    var chunk = chunks[i];
                    // A chunk's wave comes from the objects queued before it, so the chunk that
                    // crosses a 32000 boundary stays in the earlier wave. Example with 1400-object
                    // chunks: the 23rd starts at 30800 and is wave 1, while the 24th starts at
                    // 32200 and is wave 2.
                    int waveIdx = Math.Clamp((accumCount / WaveObjectBudget) + 1, 1, totalWaves);
                    accumCount += chunk.AssetCount;

                    // centerOffset is the chunk's local paste offset. The load-check box is a
                    // fixed 64 × 32 × 64 around the chunk center, raised 4 units and rotated into
                    // world space about the pivot.
                    float3 centerOffset = new float3(chunk.OffsetX, chunk.OffsetY, chunk.OffsetZ);
                    float3 chunkCenterLocal = new float3(chunk.CenterX, chunk.OffsetY + 4f, chunk.CenterZ);
                    float3 chunkCenterWorld = localWorldMapPivot + math.mul(localCompassRot, chunkCenterLocal);
                    Bounds chunkWorldBounds = new Bounds(new Vector3(chunkCenterWorld.x, chunkCenterWorld.y, chunkCenterWorld.z), new Vector3(64f, 32f, 64f));

                    PendingChunks.Enqueue(new PendingSlabChunk
                    {
                        Payload = chunk,
                        WorldMapPivot = localWorldMapPivot,
                        LocalChunkOffset = centerOffset,
                        WorldChunkBounds = chunkWorldBounds,
                        CompassAngleI = localCompassAngleI,
                        ChunkIndex = i + 1,
                        TotalChunks = chunks.Count,
                        WaveIndex = waveIdx,
                        TotalWaves = totalWaves
                    });
                }

                // The focus covers the new region plus any regions being cleared.
                EnsureStreamingFocusPoint(worldBounds);

                // Job counters reset here; the delete total is the whole queue, including sectors
                // left from an earlier sweep.
                _totalDeleteSectors = PendingDeleteSectors.Count;
                _completedDeleteSectors = 0;
                _currentJobTotalAssets = pendingAssetCount;
                _currentJobPastedAssets = 0;
                _currentWavePastedAssets = 0;
                _areaLoadWaitFrames = 0;
                
                // The placement is recorded now, before any chunk is pasted, so undo and clear can
                // already see it while it streams.
                _placedRegions.Add(newRegion);
                _placedAssetCountHistory.Push(pendingAssetCount);
                _lastGeneratedWorldBounds = newRegion;
                _lastChunkCount = chunks.Count;
                _estimatedLiveAssets += pendingAssetCount;

                // The first wait is one call when a sweep runs first, otherwise two.
                _cooldownFrames = (_totalDeleteSectors > 0) ? 1 : InterChunkCooldownSmallFrames;

                string propsInfo = terrain.TotalPropCount > 0 ? Core.Loc.Tr($" + {terrain.TotalPropCount:N0} props", $" + {terrain.TotalPropCount:N0} дет.") : string.Empty;
                // Single-wave jobs report tiles and props; multi-wave jobs report waves, chunks
                // and objects.
                statusMessage = totalWaves > 1
                    ? Core.Loc.Tr(
                        $"Streaming {terrain.WorldWidthUnits:0}×{terrain.WorldDepthUnits:0} ({totalWaves} waves, {chunks.Count} chunks, {pendingAssetCount:N0} obj.)...",
                        $"Поэтапная постройка {terrain.WorldWidthUnits:0}×{terrain.WorldDepthUnits:0} ({totalWaves} волн, {chunks.Count} секц., {pendingAssetCount:N0} об.)...")
                    : Core.Loc.Tr(
                        $"Placing {terrain.WorldWidthUnits:0}×{terrain.WorldDepthUnits:0} ({chunks.Count} chunks, {terrain.TotalPlacedTileCount:N0} tiles{propsInfo})...",
                        $"Размещение {terrain.WorldWidthUnits:0}×{terrain.WorldDepthUnits:0} ({chunks.Count} секц., {terrain.TotalPlacedTileCount:N0} тайл.{propsInfo})...");

                logger?.LogInfo(statusMessage + $" [CompassAngleI={localCompassAngleI}, DeleteSectors={_totalDeleteSectors}]");
                return true;
            }
            catch (Exception ex)
            {
                logger?.LogError($"Failed to place generated terrain on board: {ex}");
                statusMessage = Core.Loc.Tr("Placement error: " + ex.Message, "Ошибка размещения: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Cuts bounds into columns of up to 64 × 64 over the full height, starting at the bounds
        /// minimum, and queues each column not already queued. Example: x from 0 to 150 gives
        /// columns 0–64, 64–128 and 128–150. The 0.05 tolerance stops a sliver column when the span
        /// overshoots a multiple by less than that.
        /// </summary>
        private static void EnqueueSectorSubBounds(Bounds worldBounds)
        {
            const float SectorSize = 64.0f;
            Vector3 min = worldBounds.min;
            Vector3 max = worldBounds.max;

            // Duplicates are judged only against the queue as it was on entry. A column counts as
            // queued when an existing entry's center and size both lie within 2 units (squared
            // difference under 4). Re-queuing the same region therefore adds nothing, but regions
            // with different corners add both sets.
            Bounds[] existing = PendingDeleteSectors.Count > 0 ? PendingDeleteSectors.ToArray() : Array.Empty<Bounds>();

            for (float x = min.x; x < max.x - 0.05f; x += SectorSize)
            {
                float xEnd = Mathf.Min(max.x, x + SectorSize);
                for (float z = min.z; z < max.z - 0.05f; z += SectorSize)
                {
                    float zEnd = Mathf.Min(max.z, z + SectorSize);
                    
                    Bounds sector = new Bounds();
                    sector.SetMinMax(new Vector3(x, min.y, z), new Vector3(xEnd, max.y, zEnd));

                    bool duplicated = false;
                    for (int k = 0; k < existing.Length; k++)
                    {
                        if ((existing[k].center - sector.center).sqrMagnitude < 4.0f && (existing[k].size - sector.size).sqrMagnitude < 4.0f)
                        {
                            duplicated = true;
                            break;
                        }
                    }

                    if (!duplicated)
                    {
                        PendingDeleteSectors.Enqueue(sector);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the slab held by the slab tool through a static _instance field and an instance
        /// _slab field, both resolved once, and turns the slab to the snapped compass yaw. A
        /// missing field, an absent slab or any exception leaves the slab as spawned.
        /// </summary>
        private static void TryLockHandSlabToCompass()
        {
            try
            {
                if (!_slabToolReflectionResolved)
                {
                    _slabToolReflectionResolved = true;
                    Type toolType = typeof(SlabBuilderBoardTool);
                    _slabToolInstanceField = toolType.GetField("_instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    _slabToolSlabField = toolType.GetField("_slab", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }

                object toolInstance = _slabToolInstanceField?.GetValue(null);
                if (toolInstance != null)
                {
                    Slab heldSlab = _slabToolSlabField?.GetValue(toolInstance) as Slab;
                    if (heldSlab != null)
                    {
                        GetCompassNorthAngleCode(out float snappedDegrees);
                        // TRUE COMPASS-EXACT HAND ROTATION: Apply True Absolute Compass North Angle
                        heldSlab.SetRotation(Quaternion.Euler(0f, snappedDegrees, 0f));
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Puts the whole terrain on the cursor as one slab for manual placement. It is not
        /// recorded in region or asset history, so clearing and the live estimate do not include
        /// it.
        /// </summary>
        public static bool TrySpawnTerrainToHand(TerrainGenerationResult terrain, ManualLogSource? logger, out string statusMessage)
        {
            SyncTrackedBoardSession();
            if (!IsInBoardAndGm(out statusMessage)) return false;
            if (terrain == null || terrain.TotalPlaceableCount == 0)
            {
                statusMessage = Core.Loc.Tr("No tiles to spawn as Slab.", "Нет тайлов для создания Slab.");
                return false;
            }

            try
            {
                // Two limits apply: more than 45000 objects is refused before building, and a
                // compressed payload over 30720 bytes (30 KB) is refused after building.
                if (terrain.TotalPlaceableCount > 45000)
                {
                    statusMessage = Core.Loc.Tr("Terrain (>45k obj.) is too large for cursor hand. Click \"⚡ Generate on Board\".", "Ландшафт (>45k об.) велик для курсора. Нажмите «⚡ Сгенерировать на стол».");
                    return false;
                }

                BuiltSlabV2Payload payload = SlabV2Builder.BuildSingleSlab(terrain.PlacedTiles, terrain.Props);
                if (payload.CompressedGZipBytes.Length > 30720)
                {
                    statusMessage = Core.Loc.Tr($"Slab ({payload.CompressedGZipBytes.Length / 1024f:0.0} KB > 30 KB) is too large for cursor. Click \"⚡ Generate on Board\".", $"Слэб ({payload.CompressedGZipBytes.Length / 1024f:0.0} КБ > 30 КБ) велик для курсора. Нажмите «⚡ Сгенерировать на стол».");
                    return false;
                }

                if (!BoardBuilder.InBuilderMode)
                {
                    BoardBuilder.SetMode(true);
                }

                // The temporary native copy of the bytes lives only for the spawn call and is
                // disposed by the using block.
                using (NativeArray<byte> slabBuffer = new NativeArray<byte>(payload.CompressedGZipBytes, Allocator.Temp))
                {
                    SlabBuilderBoardTool.SpawnSlab(slabBuffer);
                }
                
                // Enforce exact Compass-Aligned placement rotation for the held Slab!
                TryLockHandSlabToCompass();

                string propsInfo = terrain.TotalPropCount > 0 ? Core.Loc.Tr($" + {terrain.TotalPropCount} props", $" + {terrain.TotalPropCount} дет.") : string.Empty;
                statusMessage = Core.Loc.Tr($"Compass-locked Slab in hand ({terrain.TotalPlacedTileCount} tiles{propsInfo}). Left-click on board to place.", $"Slab на курсоре по компасу ({terrain.TotalPlacedTileCount} тайл.{propsInfo}). Кликните ЛКМ на столе.");
                logger?.LogInfo(statusMessage);
                return true;
            }
            catch (Exception ex)
            {
                logger?.LogError($"Failed to spawn terrain slab to hand: {ex}");
                statusMessage = Core.Loc.Tr("Hand Slab error: " + ex.Message, "Ошибка Slab на курсор: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds the same single slab and puts its text form on the system clipboard. It checks
        /// neither board nor GM state and updates no tracking; an oversized payload is still
        /// copied, and only the status changes to warn about size.
        /// </summary>
        public static bool TryCopySlabCodeToClipboard(TerrainGenerationResult terrain, ManualLogSource? logger, out string statusMessage)
        {
            if (terrain == null || terrain.TotalPlaceableCount == 0)
            {
                statusMessage = Core.Loc.Tr("No tiles to export as Slab code.", "Нет тайлов для экспорта в код Slab.");
                return false;
            }

            try
            {
                if (terrain.TotalPlaceableCount > 45000)
                {
                    statusMessage = Core.Loc.Tr("Map (>45k obj.) is too large for a single text Slab. Click \"⚡ Generate on Board\".", "Карта (>45k об.) велика для одиночного текстового Slab. Нажмите «⚡ Сгенерировать на стол».");
                    return false;
                }

                BuiltSlabV2Payload payload = SlabV2Builder.BuildSingleSlab(terrain.PlacedTiles, terrain.Props);
                string markdown = payload.ToMarkdownSlabCode();
                
                GUIUtility.systemCopyBuffer = markdown;
                
                if (payload.CompressedGZipBytes.Length > 30720)
                {
                    statusMessage = Core.Loc.Tr($"Slab code copied ({payload.CompressedGZipBytes.Length / 1024f:0.0} KB > 30 KB TaleSpire clipboard limit).", $"Код скопирован ({payload.CompressedGZipBytes.Length / 1024f:0.0} КБ > 30 КБ лимита буфера TaleSpire).");
                }
                else
                {
                    string propsInfo = terrain.TotalPropCount > 0 ? Core.Loc.Tr($" + {terrain.TotalPropCount} props", $" + {terrain.TotalPropCount} дет.") : string.Empty;
                    statusMessage = Core.Loc.Tr($"Slab code copied ({terrain.TotalPlacedTileCount} tiles{propsInfo}, {payload.CompressedGZipBytes.Length / 1024f:0.0} KB). Paste with Ctrl+V.", $"Код Slab скопирован ({terrain.TotalPlacedTileCount} тайл.{propsInfo}, {payload.CompressedGZipBytes.Length / 1024f:0.0} КБ). Вставьте через Ctrl+V.");
                }
                logger?.LogInfo(statusMessage);
                return true;
            }
            catch (Exception ex)
            {
                logger?.LogError($"Failed to copy slab code to clipboard: {ex}");
                statusMessage = Core.Loc.Tr("Copy Slab error: " + ex.Message, "Ошибка копирования Slab: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reverts the most recent placement by calling BoardBuilder.Undo once per chunk it was
        /// split into, then drops its region and asset count. Pending chunks are cancelled first so
        /// no more of the job is pasted.
        /// </summary>
        public static bool TryUndo(ManualLogSource? logger, out string statusMessage)
        {
            SyncTrackedBoardSession();
            if (!IsInBoardAndGm(out statusMessage)) return false;
            try
            {
                CancelPendingPastedChunksOnly();
                
                // Capped to 1..256. Example: a 60-chunk job issues 60 undos. The count then resets
                // to 1 until TryPlaceTerrainOnBoard sets it for the next job.
                int count = Math.Clamp(_lastChunkCount, 1, 256);
                for (int i = 0; i < count; i++)
                {
                    BoardBuilder.Undo();
                }
                _lastChunkCount = 1;

                if (_placedAssetCountHistory.Count > 0)
                {
                    int lastPushedCount = _placedAssetCountHistory.Pop();
                    _estimatedLiveAssets = Math.Max(0, _estimatedLiveAssets - lastPushedCount);
                }

                if (_placedRegions.Count > 0)
                {
                    _placedRegions.RemoveAt(_placedRegions.Count - 1);
                }
                
                // The last-bounds value falls back to the previous tracked region, or to null when
                // none remain.
                _lastGeneratedWorldBounds = _placedRegions.Count > 0 ? _placedRegions[_placedRegions.Count - 1] : (Bounds?)null;
                
                // The status tells a multi-chunk rollback apart from a single undo.
                statusMessage = count > 1
                    ? Core.Loc.Tr($"Reverted last terrain ({count} Undo chunks).", $"Выполнен откат последнего ландшафта ({count} секций Undo).")
                    : Core.Loc.Tr("Reverted last action (Undo).", "Выполнен откат последнего действия (Undo).");
                    
                logger?.LogInfo(statusMessage);
                return true;
            }
            catch (Exception ex)
            {
                logger?.LogWarning("Undo failed: " + ex.Message);
                statusMessage = Core.Loc.Tr("Undo error: " + ex.Message, "Ошибка Undo: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Queues every tracked region, not only the latest, for the sector sweep and then forgets
        /// them; Tick does the actual deleting.
        /// </summary>
        public static bool TryClearLastGeneratedArea(ManualLogSource? logger, out string statusMessage)
        {
            SyncTrackedBoardSession();
            if (!IsInBoardAndGm(out statusMessage)) return false;

            // Deep-sweep clear: flush pending paste queue first, then clear full tracked span
            CancelPendingPastedChunksOnly();

            // Refuses only when there are no tracked regions, no last bounds and no sweep in
            // progress.
            if (_placedRegions.Count == 0 && !_lastGeneratedWorldBounds.HasValue && PendingDeleteSectors.Count == 0)
            {
                statusMessage = Core.Loc.Tr("No generated terrain region recorded.", "Нет сохранённой области генерации.");
                return false;
            }

            if (!BoardBuilder.InBuilderMode)
            {
                BoardBuilder.SetMode(true);
            }

            // Combined bounds are built only to size the streaming focus; sectors are queued
            // region by region, with duplicates skipped.
            Bounds? combinedTracked = null;
            if (_placedRegions.Count > 0)
            {
                for (int i = 0; i < _placedRegions.Count; i++)
                {
                    Bounds regionBounds = _placedRegions[i];
                    combinedTracked = combinedTracked.HasValue 
                        ? EncapsulateCopy(combinedTracked.Value, regionBounds) 
                        : regionBounds;
                    EnqueueSectorSubBounds(regionBounds);
                }
            }
            else if (_lastGeneratedWorldBounds.HasValue)
            {
                combinedTracked = _lastGeneratedWorldBounds.Value;
                EnqueueSectorSubBounds(_lastGeneratedWorldBounds.Value);
            }

            // With no region to go on, the focus covers the sectors still queued from an earlier
            // sweep.
            if (!combinedTracked.HasValue && PendingDeleteSectors.Count > 0)
            {
                foreach (Bounds s in PendingDeleteSectors)
                {
                    combinedTracked = combinedTracked.HasValue ? EncapsulateCopy(combinedTracked.Value, s) : s;
                }
            }

            if (combinedTracked.HasValue)
            {
                EnsureStreamingFocusPoint(combinedTracked.Value);
            }

            _placedRegions.Clear();
            _placedAssetCountHistory.Clear();
            _lastGeneratedWorldBounds = null;
            _estimatedLiveAssets = 0;
            // The total counts sectors already done plus those still queued, so an added clear
            // continues the running count. Example: 5 done and 20 queued show progress out of 25.
            _totalDeleteSectors = _completedDeleteSectors + PendingDeleteSectors.Count;
            // A one-call cooldown, so the sweep starts on the next Tick but one.
            _cooldownFrames = 1;
            _areaLoadWaitFrames = 0;

            // The remaining-sector count is shown only for sweeps of more than 4 sectors.
            statusMessage = PendingDeleteSectors.Count > 4 
                ? Core.Loc.Tr($"Clearing terrain sectors ({PendingDeleteSectors.Count} sectors remaining)...", $"Поэтапная очистка области ландшафта (осталось {PendingDeleteSectors.Count} секторов)...")
                : Core.Loc.Tr("Clearing generated terrain area...", "Очистка области сгенерированного ландшафта...");
            
            logger?.LogInfo(statusMessage);
            return true;
        }

        /// <summary>
        /// Bounds is a struct, so a is a copy: the caller's value stays unchanged and the grown
        /// copy is returned.
        /// </summary>
        private static Bounds EncapsulateCopy(Bounds a, Bounds b)
        {
            a.Encapsulate(b);
            return a;
        }

        /// <summary>
        /// Deletes whatever the board holds inside the bounds, using a selection taken at this
        /// moment. Returns false when no board exists or either call throws, logging a warning in
        /// the latter case. Tick ignores the result.
        /// </summary>
        public static bool TryDeleteAssetsInBounds(Bounds worldBounds, ManualLogSource? logger)
        {
            try
            {
                Board? board = BoardSessionManager.Board;
                if (board == null) return false;

                var selectionInfo = BoardBuilder.MakeSelectionAtPointInTime(worldBounds);
                BoardBuilder.DeleteAssetsInSelection(selectionInfo);
                return true;
            }
            catch (Exception ex)
            {
                logger?.LogWarning("Failed to delete assets in bounds: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Drives the queues one step per call, each call counting as one frame for the cooldowns.
        /// Checks run in order: board sync, idle exit with focus release, board loss dropping all
        /// work, pending local operations, then cooldown. After that it runs either a delete batch
        /// or one paste, never both in one call.
        /// </summary>
        public static void Tick(ManualLogSource? logger)
        {
            SyncTrackedBoardSession();

            if (PendingDeleteSectors.Count == 0 && PendingChunks.Count == 0) 
            {
                if (_hasActiveFocusHandle) ReleaseStreamingFocusPoint();
                return;
            }

            Board? b = BoardSessionManager.Board;
            if (b == null)
            {
                ClearAllQueuesOnBoardLoss();
                return;
            }

            // Waits while the board still has local operations queued, so deletes and pastes are
            // not stacked on unfinished ones; the cooldown does not count down during this wait.
            if (b.LocalOps != null && b.LocalOps.Count > 0) return;

            if (_cooldownFrames > 0) 
            { 
                _cooldownFrames--; 
                return; 
            }

            // Step 1: Incremental multi-sector clear sweep (up to DeleteSectorsPerTick sectors per tick)
            if (PendingDeleteSectors.Count > 0)
            {
                // Each sector must be loaded first; an unloaded one stops the batch and retries on
                // the next call. After MaxAreaLoadWaitFrames consecutive waits, the sector is
                // deleted anyway. Sectors are dequeued only when they proceed.
                for (int processed = 0; PendingDeleteSectors.Count > 0 && processed < DeleteSectorsPerTick; processed++)
                {
                    Bounds sector = PendingDeleteSectors.Peek();
                    if (!IsAreaLoadedOrRequestLoad(b, sector) && _areaLoadWaitFrames < MaxAreaLoadWaitFrames)
                    {
                        _areaLoadWaitFrames++;
                        // A message goes out on every 15th waiting call (1, 16, 31, ...) rather
                        // than every frame.
                        if (_areaLoadWaitFrames % 15 == 1)
                        {
                            OnChunkProgressMessage?.Invoke(Core.Loc.Tr($"Loading far sectors for cleanup ({_completedDeleteSectors}/{_totalDeleteSectors})...", $"Подгрузка дальних секторов для очистки ({_completedDeleteSectors}/{_totalDeleteSectors})..."));
                        }
                        return;
                    }
                    _areaLoadWaitFrames = 0;
                    PendingDeleteSectors.Dequeue();
                    // A failed delete still counts as completed and is not retried.
                    TryDeleteAssetsInBounds(sector, logger);
                    _completedDeleteSectors++;
                }

                // With sectors left, there is a one-call gap between batches, and progress is
                // shown only for sweeps of 4 or more sectors.
                if (PendingDeleteSectors.Count > 0)
                {
                    _cooldownFrames = InterDeleteBatchCooldownFrames;
                    if (_totalDeleteSectors >= 4)
                    {
                        OnChunkProgressMessage?.Invoke(Core.Loc.Tr($"Clearing previous terrain: sector {_completedDeleteSectors}/{_totalDeleteSectors}...", $"Очистка старого ландшафта: сектор {_completedDeleteSectors}/{_totalDeleteSectors}..."));
                    }
                }
                else
                {
                    // When the sweep is done, a 6-call pause comes before pasting starts; if
                    // nothing is left to paste, the focus is released here.
                    _cooldownFrames = PostDeleteCooldownFrames;
                    if (PendingChunks.Count == 0)
                    {
                        ReleaseStreamingFocusPoint();
                        OnChunkProgressMessage?.Invoke(Core.Loc.Tr("Terrain area completely cleared.", "Область ландшафта полностью очищена."));
                    }
                }
                // Returning keeps deletes and pastes in separate calls, so the first paste waits
                // for the post-sweep cooldown.
                return;
            }

            // Step 2: Paste chunks once their area is loaded
            if (PendingChunks.Count > 0)
            {
                // Peek rather than dequeue: a chunk whose area is not loaded stays at the head
                // until it loads or the wait cap is hit.
                var nextChunk = PendingChunks.Peek();
                if (!IsAreaLoadedOrRequestLoad(b, nextChunk.WorldChunkBounds) && _areaLoadWaitFrames < MaxAreaLoadWaitFrames)
                {
                    _areaLoadWaitFrames++;
                    if (_areaLoadWaitFrames % 15 == 1)
                    {
                        OnChunkProgressMessage?.Invoke(Core.Loc.Tr($"Loading board sector before placement ({nextChunk.ChunkIndex}/{nextChunk.TotalChunks})...", $"Подгрузка сектора карты перед постройкой ({nextChunk.ChunkIndex}/{nextChunk.TotalChunks})..."));
                    }
                    return; // Wait for the area to load (capped by MaxAreaLoadWaitFrames)
                }
                _areaLoadWaitFrames = 0;

                // A successful paste that empties the queue ends the job with a completion
                // message.
                if (ProcessNextPendingChunk(logger, out string pasteError))
                {
                    if (PendingChunks.Count == 0)
                    {
                        ReleaseStreamingFocusPoint();
                        OnChunkProgressMessage?.Invoke(Core.Loc.Tr($"Generation complete: placed {_currentJobTotalAssets:N0} objects (compass-aligned).", $"Генерация завершена: размещено {_currentJobTotalAssets:N0} об. (строго по компасу)."));
                    }
                    // No other message: keep the chunk counter visible across resumed ticks.
                }
                else
                {
                    // Any failure ends the whole job. Remaining chunks are cancelled and their
                    // counts removed from the estimate, while chunks already pasted stay on the
                    // board and in the region history.
                    CancelPendingPastedChunksOnly();
                    ReleaseStreamingFocusPoint();
                    OnChunkProgressMessage?.Invoke(pasteError);
                }
            }
        }

        /// <summary>
        /// Pastes the head chunk: checks slot headroom, pushes its bytes into the board's copy
        /// buffer, pastes at the rotated position and sets the next cooldown. Returns true with no
        /// error when the queue is empty.
        /// </summary>
        private static bool ProcessNextPendingChunk(ManualLogSource? logger, out string error)
        {
            error = string.Empty;
            if (PendingChunks.Count == 0) return true;
            
            Board? b = BoardSessionManager.Board;
            if (b == null)
            {
                CancelPendingPastedChunksOnly();
                error = Core.Loc.Tr("Board is not active.", "Доска не активна.");
                return false;
            }

            var chunk = PendingChunks.Peek();
            int assetCount = chunk.Payload != null ? chunk.Payload.AssetCount : 0;

            // Refuses when free slots fall below this chunk's objects plus 2048, leaving the chunk
            // queued for the caller to cancel with the rest. When the slot query fails, no check
            // is made.
            if (TryQueryBoardShaderSlots(out int slotsUsed, out int slotsFree, out int slotsMax))
            {
                if (slotsFree < assetCount + ChunkRuntimeShaderGuard)
                {
                    error = Core.Loc.Tr($"Stopped at chunk {chunk.ChunkIndex}/{chunk.TotalChunks}: TaleSpire slot buffer full ({slotsMax:N0}). Re-enter the board to free cache.", $"Остановлено на секции {chunk.ChunkIndex}/{chunk.TotalChunks}: буфер слотов TaleSpire заполнен ({slotsMax:N0}). Перезайдите на доску для очистки кэша.");
                    logger?.LogWarning(error);
                    return false;
                }
            }

            // Dequeued before pushing, so a rejected chunk is not retried. Its own count is
            // subtracted below, because the cancel that follows covers only chunks still queued.
            PendingChunks.Dequeue();

            using var slabBuffer = new NativeArray<byte>(chunk.Payload!.CompressedGZipBytes, Allocator.Temp);

            // The push yields a Copied value whose rough-bounds origin is added to the chunk
            // offset when positioning.
            PushToTsClipboardResult result = b.PushDataToTsClipboard(slabBuffer, out Copied? copied);
            if (result != PushToTsClipboardResult.Success || copied == null)
            {
                _estimatedLiveAssets = Math.Max(0, _estimatedLiveAssets - assetCount);
                error = Core.Loc.Tr($"TaleSpire rejected Slab buffer (chunk {chunk.ChunkIndex}/{chunk.TotalChunks}): {result}", $"TaleSpire отклонил буфер Slab (секция {chunk.ChunkIndex}/{chunk.TotalChunks}): {result}");
                logger?.LogError(error);
                return false;
            }

            // TRUE COMPASS-LOCKED ALIGNED P and R: both calculated relative to the active player's Axial Mirror
            // to provide deterministic World Compass North alignment.
            quaternion compassRot = AssetMath.DecodeAngleToQuaternion(chunk.CompassAngleI);
            // Position = pivot + rotation × (chunk offset + copied origin). The offset is laid out
            // in the unrotated map and turned by the compass about the pivot corner, and the same
            // angle code goes to the paste.
            float3 pastePosition = chunk.LocalChunkOffset + copied.RoughBoundsInfo.Origin;
            float3 pastePivot = chunk.WorldMapPivot + math.mul(compassRot, pastePosition);

            b.PasteCopied(pastePivot, chunk.CompassAngleI, 0UL);
            
            // The job and wave counters grow by this chunk's objects only after the paste call
            // returns.
            _currentJobPastedAssets += assetCount;
            _currentWavePastedAssets += assetCount;

            // Wave breather: after every ~32k pasted objects, pause longer before the next chunk
            if (_currentWavePastedAssets >= WaveObjectBudget && PendingChunks.Count > 0)
            {
                // The wave counter restarts at 0 once it reaches 32000 and more chunks remain,
                // giving a 16-call pause; the last chunk never triggers it. Otherwise jobs above
                // 40000 objects wait 3 calls between chunks and smaller ones wait 2.
                _currentWavePastedAssets = 0;
                _cooldownFrames = InterWaveCooldownFrames;
            }
            else
            {
                // Steady per-tick cadence: 3-frame spacing for massive maps
                _cooldownFrames = (_currentJobTotalAssets > 40000) ? 3 : InterChunkCooldownSmallFrames;
            }

            // Progress is reported only for multi-chunk jobs and only while chunks remain; the
            // final message comes from Tick.
            if (chunk.TotalChunks > 1) 
            { 
                if (PendingChunks.Count > 0) 
                {
                    // The percentage comes from pasted objects and is clamped to 1..99, so a job
                    // in progress never shows 0 or 100. Example: 7000 of 70000 gives 10%. The
                    // chunk-index ratio is used only when the job total is 0.
                    int percentage = _currentJobTotalAssets > 0
                        ? Mathf.Clamp(Mathf.RoundToInt((_currentJobPastedAssets / (float)_currentJobTotalAssets) * 100f), 1, 99)
                        : Mathf.RoundToInt((chunk.ChunkIndex / (float)chunk.TotalChunks) * 100f);
                        
                    string waveInfo = chunk.TotalWaves > 1 ? Core.Loc.Tr($"Wave {chunk.WaveIndex}/{chunk.TotalWaves} • ", $"Этап {chunk.WaveIndex}/{chunk.TotalWaves} • ") : string.Empty;
                    OnChunkProgressMessage?.Invoke(Core.Loc.Tr($"{waveInfo}Chunk {chunk.ChunkIndex}/{chunk.TotalChunks} ({percentage}% — {_currentJobPastedAssets:N0} / {_currentJobTotalAssets:N0} obj.)...", $"{waveInfo}Секция {chunk.ChunkIndex}/{chunk.TotalChunks} ({percentage}% — {_currentJobPastedAssets:N0} / {_currentJobTotalAssets:N0} об.)..."));
                }
            }
            return true;
        }
        /// <summary>
        /// Owner object passed when registering the streaming focus point.
        /// </summary>
        private static readonly object FocusOwnerToken = new object();
        /// <summary>
        /// Tells whether _activeFocusHandle holds a registered focus; ReleaseStreamingFocusPoint
        /// checks it before unregistering.
        /// </summary>
        private static bool _hasActiveFocusHandle;
        private static SectorDownloadManager.FocusHandle _activeFocusHandle;

        // Slab tool reflection (resolves the held Slab when locking hand placement to compass)
        private static bool _slabToolReflectionResolved = false;
        private static FieldInfo _slabToolInstanceField = null;
        private static FieldInfo _slabToolSlabField = null;
    }
}
