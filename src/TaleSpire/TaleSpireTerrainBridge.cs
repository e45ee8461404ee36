/*
 * Places generated terrain on the current board through two queues: one of 64 m sectors to delete
 * and one of pre-positioned Slab chunks to paste. Tick drains both, one step per frame.
 * TryPlaceTerrainOnBoard checks the render-slot budget and builds chunk payloads. It computes a
 * compass-locked pivot and bounds, optionally queues earlier builds and the new footprint for
 * deletion, sorts chunks from the map centre outwards, registers a streaming focus point and
 * appends a build record. Tick deletes up to three sectors per call until that queue is empty,
 * then pastes one chunk per call through ProcessNextPendingChunk. Both steps wait for board
 * sectors to load and for cooldown frames to run out. All state is static and shared: the queues,
 * the build records, the active record index, the job counters and the cooldown.
 * SyncTrackedBoardSession wipes all of it whenever the board reference or board id changes.
 * TryUndo and TryClearLastGeneratedArea work only from the recorded builds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using Bounce.Singletons;
using DataModel;
using Bounce.Mathematics;
using TSTerrainGenerator.Core;

using Runtime.Scripts;

namespace TSTerrainGenerator.TaleSpire
{
    /// <summary>
    /// Bridge to TaleSpire GM Builder mode to automatically generate and place terrain Slabs.
    /// 1. Computes compass-locked, axis-aligned world bounds for the generated map and queues earlier
    ///    generated regions for deletion in 64×64 m sectors.
    /// 2. Encodes the board's compass North (0/90/180/270°) as the Slab angle code (piAngle * 6).
    /// 3. Streams V2 Slab chunks through the TaleSpire clipboard (PushDataToTsClipboard + PasteCopied),
    ///    waiting for each board sector to load and pacing pastes with frame cooldowns and waves.
    /// 4. Checks the render-slot budget before placement and before every chunk.
    /// 5. Tracks its own placements so they can be undone or cleared without touching manual edits.
    /// </summary>
    public static class TaleSpireTerrainBridge
    {
        /// <summary>TaleSpire shader database uses 20-bit slot indexing (not 0xFFFF).</summary>
        public const int MaxEngineShaderSlots = 1048575;

        /// <summary>Slots kept in reserve when checking whether a whole map fits.</summary>
        public const int ShaderSlotSafetyMargin = 16384;

        /// <summary>Extra free slots required before each chunk paste.</summary>
        public const int ChunkRuntimeShaderGuard = 2048;

        /// <summary>Live asset count above which placement is considered heavy.</summary>
        public const int SoftLiveAssetWarningThreshold = 420000;

        /// <summary>Refuse chunked streaming when live shader-backed assets exceed this unless buffer math proves safety.</summary>
        public const int HardLiveAssetSafetyLimit = 850000;

        /// <summary>Objects pasted per wave before a longer pause.</summary>
        public const int WaveObjectBudget = 32000;

        /// <summary>Cooldown frames after a full delete operation to allow the server AssetChange broadcast to round-trip.</summary>
        private const int PostDeleteCooldownFrames = 6;

        /// <summary>Cooldown frames between delete ticks during continuous batch cleanup.</summary>
        private const int InterDeleteBatchCooldownFrames = 1;

        /// <summary>Sectors deleted per Tick.</summary>
        private const int DeleteSectorsPerTick = 3;

        /// <summary>Cooldown frames between streaming Slab payload chunks (jobs up to 40k objects: 2, larger: 3).</summary>
        private const int InterChunkCooldownSmallFrames = 2;
        private const int InterChunkCooldownLargeFrames = 3;

        /// <summary>Pause between waves so TaleSpire can flush server-side Slab assets.</summary>
        private const int InterWaveCooldownFrames = 16;

        /// <summary>Max seconds waiting for local board data around a region (generation or cleanup).</summary>
        private const float MaxAreaLoadWaitSeconds = 12f;

        /// <summary>
        /// Bounds of the newest build record. When a record is removed it falls back to the
        /// previous record's bounds, or to null when none remain. TryClearLastGeneratedArea uses it
        /// only when no records exist.
        /// </summary>
        private static Bounds? _lastGeneratedWorldBounds;
        /// <summary>
        /// Number of Tick calls to skip before the next delete or paste step. Each call that gets
        /// past the board and LocalOps checks decrements it by one.
        /// </summary>
        private static int _cooldownFrames;
        /// <summary>
        /// Unscaled seconds spent waiting for the head of the active queue to load. It resets
        /// whenever a sector or chunk area reports loaded, and reaching MaxAreaLoadWaitSeconds
        /// aborts the job.
        /// </summary>
        private static float _areaLoadWaitSeconds;
        /// <summary>
        /// Earliest unscaled time at which the next "loading" progress message may be raised, which
        /// throttles those messages to one every 0.35 s.
        /// </summary>
        private static float _nextAreaWaitLogTime;
        /// <summary>
        /// Running sum of assets pasted by this class. Undo lowers it, and clearing or auto-clear
        /// zeroes it. It is the fallback slot count when reflection fails and caps the prospective
        /// release in TryPlaceTerrainOnBoard.
        /// </summary>
        private static int _estimatedLiveAssets;
        /// <summary>
        /// Deletion progress counters used only in progress text. The total is fixed when deletions
        /// are queued, and the completed count grows by one per dequeued sector.
        /// </summary>
        private static int _totalDeleteSectors;
        private static int _completedDeleteSectors;
        /// <summary>
        /// Asset counts for the current paste job. The total drives the percentage and the cooldown
        /// length, the pasted count drives the completion message, and the wave count triggers the
        /// long pause and resets at each wave boundary.
        /// </summary>
        private static int _currentJobTotalAssets;
        private static int _currentJobPastedAssets;
        private static int _currentWavePastedAssets;
        /// <summary>
        /// Board reference and boxed board id seen on the last sync. A change in either one
        /// discards every queue, record and counter.
        /// </summary>
        private static Board _trackedBoardRef;
        private static object _trackedBoardIdObj;
        /// <summary>
        /// Next unscaled time at which SyncTrackedBoardSession may re-read the board id, so the id
        /// is read at most every 0.5 s unless forced.
        /// </summary>
        private static float _nextBoardIdCheckTime;
        /// <summary>
        /// Cached reflection for the board id. The resolved flag is set before the lookup, so a
        /// failed lookup is not retried and the id stays null.
        /// </summary>
        private static FieldInfo _currentBoardInfoField;
        private static FieldInfo _boardInfoIdField;
        private static bool _boardInfoReflectionResolved;
        /// <summary>
        /// Cached reflection into ShaderStateManager for the slot head and the hole collection. The
        /// flag is set first, so the lookup runs once and missing members keep
        /// TryQueryBoardShaderSlots returning false.
        /// </summary>
        private static bool _shaderSlotReflectionResolved;
        private static FieldInfo _ssmStateHeadField;
        private static FieldInfo _ssmHolesField;
        private static PropertyInfo _sharedIntValProp;
        private static FieldInfo _sharedIntValField;
        private static PropertyInfo _holesCountProp;
        /// <summary>
        /// Cached reflection for the slab tool's static instance and its held slab, resolved once
        /// in TryLockHandSlabToCompass.
        /// </summary>
        private static bool _slabToolReflectionResolved;
        private static FieldInfo _slabToolInstanceField;
        private static FieldInfo _slabToolSlabField;
        /// <summary>
        /// The registered streaming focus point. The flag guards ReleaseStreamingFocusPoint so a
        /// default handle is never unregistered.
        /// </summary>
        private static bool _hasActiveFocusHandle;
        private static SectorDownloadManager.FocusHandle _activeFocusHandle;

        public static Bounds? LastGeneratedWorldBounds => _lastGeneratedWorldBounds;

        /// <summary>
        /// True while either queue has work, including a clear that only deletes sectors and pastes
        /// nothing.
        /// </summary>
        public static bool HasPendingChunks => PendingDeleteSectors.Count > 0 || PendingChunks.Count > 0;

        public static int EstimatedLiveAssets => _estimatedLiveAssets;

        /// <summary>
        /// Counts build records, including the record of a job that is still streaming its chunks.
        /// </summary>
        public static int TrackedRegionCount => _placedBuilds.Count;

        /// <summary>Unregisters the streaming focus handle and resets all queues and tracking state.</summary>
        public static void Shutdown()
        {
            OnChunkProgressMessage = null;
            // Runs while _hasActiveFocusHandle is still accurate, so a registered point is
            // unregistered before the state below is reset.
            ReleaseStreamingFocusPoint();

            // The same reset as the board-change branch of SyncTrackedBoardSession. Nulling the
            // tracked board makes the next sync treat any current board as new.
            PendingDeleteSectors.Clear();
            PendingChunks.Clear();
            _placedBuilds.Clear();
            _lastGeneratedWorldBounds = null;
            _activeBuildRecordIndex = -1;
            _estimatedLiveAssets = 0;
            _cooldownFrames = 0;
            _areaLoadWaitSeconds = 0.0f;
            _nextAreaWaitLogTime = 0f;
            _totalDeleteSectors = 0;
            _completedDeleteSectors = 0;
            _currentJobTotalAssets = 0;
            _currentJobPastedAssets = 0;
            _currentWavePastedAssets = 0;
            _trackedBoardRef = null;
            _trackedBoardIdObj = null;
            _nextBoardIdCheckTime = 0f;
        }

        /// <summary>
        /// Fetches TaleSpire's native compass North angle (0/90/180/270°) and returns the encoded V2 Slab angle code.
        /// int piAngle = Mathf.RoundToInt(CurrentNorthDirection / 90f) % 4; then * 6.
        /// Returns 0 (0°), 6 (90°), 12 (180°), 18 (270°).
        /// </summary>
        public static byte GetCompassNorthAngleCode(out float snappedDegrees)
        {
            // Any exception or non-finite reading falls back to 0°, which gives angle code 0.
            float rawNorth = 0.0f;
            try
            {
                rawNorth = BoardNavigationManager.CurrentNorthDirection;
                if (float.IsNaN(rawNorth) || float.IsInfinity(rawNorth))
                {
                    rawNorth = 0.0f;
                }
            }
            catch
            {
                rawNorth = 0.0f;
            }

            // Rounds to the nearest quarter turn and folds negatives into 0..3. For example, -90°
            // gives RoundToInt(-1) = -1, then -1 % 4 = -1, +4 = 3, %4 = 3, so 270° and code 18. A
            // reading of 350° gives 3.89, rounds to 4, and folds to 0, so code 0.
            int piAngle = ((Mathf.RoundToInt(rawNorth / 90f) % 4) + 4) % 4;
            snappedDegrees = piAngle * 90.0f;
            return (byte)(piAngle * 6);
        }

        /// <summary>
        /// Approximate render-slot budget (ShaderStateManager high-water + internal holes, capped at 1,048,576 indices).
        /// Falls back to our estimated live count when reflection is unavailable.
        /// </summary>
        public static bool TryQueryBoardShaderSlots(out int usedSlots, out int freeSlots, out int maxSlots)
        {
            // Outputs are seeded from the local estimate so they hold usable numbers even when the
            // method returns false. Both callers ignore the outputs on false.
            usedSlots = _estimatedLiveAssets;
            maxSlots = MaxEngineShaderSlots;
            freeSlots = Math.Max(0, maxSlots - usedSlots);

            try
            {
                // No board is available when the session singleton is missing or the client is not
                // in a board, and that case returns false.
                Board board = SingletonStateMBehaviour<BoardSessionManager, PhotonSimpleSingletonStateMBehaviour<BoardSessionManager>.State>.HasInstance && BoardSessionManager.InBoard
                    ? BoardSessionManager.Board : null;
                ShaderStateManager sm = board?.BoardPresentation?.ShaderStateManager;
                if (sm == null)
                {
                    return false;
                }

                // The lookup happens only once. The state head is read through a "Value" property,
                // falling back to a "_value" field, and the hole count through "Count", falling
                // back to "Length".
                if (!_shaderSlotReflectionResolved)
                {
                    _shaderSlotReflectionResolved = true;
                    Type t = typeof(ShaderStateManager);
                    _ssmStateHeadField = t.GetField(
                        "_stateHead",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    _ssmHolesField = t.GetField(
                        "_holes",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

                    if (_ssmStateHeadField != null)
                    {
                        Type headType = _ssmStateHeadField.FieldType;
                        _sharedIntValProp = headType.GetProperty(
                            "Value",
                            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        _sharedIntValField = headType.GetField(
                            "_value",
                            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    }

                    if (_ssmHolesField != null)
                    {
                        Type holesType = _ssmHolesField.FieldType;
                        _holesCountProp = holesType.GetProperty(
                                              "Count",
                                              BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                                          ?? holesType.GetProperty(
                                              "Length",
                                              BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    }
                }

                if (_ssmStateHeadField == null)
                {
                    return false;
                }

                object head = _ssmStateHeadField.GetValue(sm);
                if (head == null)
                {
                    return false;
                }

                // The default of 1 is only a placeholder. The head is read from the property or
                // the field, and when neither exists the method returns false.
                int stateHead = 1;
                if (_sharedIntValProp != null)
                {
                    stateHead = Convert.ToInt32(_sharedIntValProp.GetValue(head));
                }
                else if (_sharedIntValField != null)
                {
                    stateHead = Convert.ToInt32(_sharedIntValField.GetValue(head));
                }
                else
                {
                    return false;
                }

                // A missing hole collection or count member leaves the hole count at zero rather
                // than failing the query.
                int holeCount = 0;
                if (_ssmHolesField != null && _holesCountProp != null)
                {
                    object holes = _ssmHolesField.GetValue(sm);
                    if (holes != null)
                    {
                        holeCount = Math.Max(0, Convert.ToInt32(_holesCountProp.GetValue(holes)));
                    }
                }

                // Slots at or above the head plus recycled holes count as free. For example, head
                // 600,001 with 10,000 holes gives headroom 1,048,576 − 600,001 = 448,575, free
                // 458,575 and used 1,048,575 − 458,575 = 590,000.
                stateHead = Math.Clamp(stateHead, 1, MaxEngineShaderSlots + 1);
                int unusedHeadroom = Math.Max(0, (MaxEngineShaderSlots + 1) - stateHead);
                freeSlots = Math.Clamp(unusedHeadroom + holeCount, 0, MaxEngineShaderSlots);
                usedSlots = Math.Max(0, MaxEngineShaderSlots - freeSlots);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void EnsureStreamingFocusPoint(Bounds totalBounds)
        {
            try
            {
                // The previous handle is released first, so at most one focus point is registered
                // at a time.
                ReleaseStreamingFocusPoint();
                Vector3 center = totalBounds.center;
                Vector3 extents = totalBounds.extents;
                // Radius is the larger horizontal half-extent plus 128, clamped to 256..640. An
                // extent of 110 gives 238, which becomes 256. An extent of 600 gives 728, which
                // becomes 640.
                float radius = Mathf.Clamp(Mathf.Max(extents.x, extents.z) + 128f, 256f, 640f);
                _activeFocusHandle = SectorDownloadManager.RegisterFocusPoint(
                    FocusOwnerToken,
                    new float3(center.x, center.y, center.z),
                    radius);
                _hasActiveFocusHandle = true;
            }
            catch
            {
                // On failure the flag stays false, so ReleaseStreamingFocusPoint does nothing
                // later and streaming continues without a focus point.
                _hasActiveFocusHandle = false;
            }
        }

        private static void ReleaseStreamingFocusPoint()
        {
            if (!_hasActiveFocusHandle)
            {
                return;
            }

            try
            {
                SectorDownloadManager.UnregisterFocusPoint(_activeFocusHandle);
            }
            catch
            {
                /* ignore */
            }
            finally
            {
                // Runs even if unregistering throws, so the same handle is never released twice.
                _hasActiveFocusHandle = false;
                _activeFocusHandle = default;
            }
        }

        private static bool IsAreaLoadedOrRequestLoad(Board board, Bounds worldBounds)
        {
            try
            {
                ISectorModificationTracker tracker = board?.ModificationTracker;
                if (tracker == null)
                {
                    // With no tracker the area counts as loaded, so Tick proceeds instead of
                    // waiting until its timeout.
                    return true;
                }

                // Converts metres to 16 m zone coordinates. The minimum is floored and the maximum
                // ceiled so partly covered zones are included: min.x −33 gives floor(−2.06) = −3,
                // and max.x 100 gives ceil(6.25) = 7.
                short3 start = BoardMath.ClampBaseBoardZoneCoord(new short3(
                    (short)Mathf.FloorToInt(worldBounds.min.x / 16f),
                    (short)Mathf.FloorToInt(worldBounds.min.y / 16f),
                    (short)Mathf.FloorToInt(worldBounds.min.z / 16f)));
                short3 end = BoardMath.ClampBaseBoardZoneCoord(new short3(
                    (short)Mathf.CeilToInt(worldBounds.max.x / 16f),
                    (short)Mathf.CeilToInt(worldBounds.max.y / 16f),
                    (short)Mathf.CeilToInt(worldBounds.max.z / 16f)));

                // The tracker call both checks the area and queues loading of missing zones. False
                // makes Tick return and ask again on the next frame.
                return tracker.CheckIfIsAreaLoadedEnqueuingIfNot(start, end);
            }
            catch
            {
                // A failed check also counts as loaded, so an exception here never blocks the
                // queues.
                return true;
            }
        }

        private static object TryReadCurrentBoardIdObject()
        {
            try
            {
                if (!SingletonStateMBehaviour<BoardSessionManager, PhotonSimpleSingletonStateMBehaviour<BoardSessionManager>.State>.HasInstance || !BoardSessionManager.InBoard)
                {
                    return null;
                }

                if (!_boardInfoReflectionResolved)
                {
                    _boardInfoReflectionResolved = true;
                    // The name-only GetField finds public fields, and the null target in GetValue
                    // reads the board info as a static member. The id is returned boxed and
                    // compared with object.Equals by the caller.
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
                        return _boardInfoIdField.GetValue(info);
                    }
                }
            }
            catch
            {
                /* ignore */
            }

            return null;
        }

        private static void SyncTrackedBoardSession(bool forceIdCheck = false)
        {
            try
            {
                Board currentBoard = SingletonStateMBehaviour<BoardSessionManager, PhotonSimpleSingletonStateMBehaviour<BoardSessionManager>.State>.HasInstance && BoardSessionManager.InBoard
                    ? BoardSessionManager.Board
                    : null;

                // A reference change covers entering, leaving and switching boards. The id
                // comparison below catches an id change while the Board reference stays the same.
                bool boardRefChanged = !ReferenceEquals(currentBoard, _trackedBoardRef);
                bool idChanged = false;
                object boardIdObj = _trackedBoardIdObj;

                if (boardRefChanged)
                {
                    // On a reference change the id is read immediately and the next periodic check
                    // is scheduled 0.5 s later.
                    boardIdObj = currentBoard != null ? TryReadCurrentBoardIdObject() : null;
                    _nextBoardIdCheckTime = Time.unscaledTime + 0.5f;
                }
                else if (currentBoard != null && (forceIdCheck || Time.unscaledTime >= _nextBoardIdCheckTime))
                {
                    _nextBoardIdCheckTime = Time.unscaledTime + 0.5f;
                    boardIdObj = TryReadCurrentBoardIdObject();
                    idChanged = !object.Equals(boardIdObj, _trackedBoardIdObj);
                }

                // All records, bounds and queues describe the previous board. Keeping them would
                // make Clear delete or Undo revert areas on the new board.
                if (boardRefChanged || idChanged)
                {
                    ReleaseStreamingFocusPoint();
                    _trackedBoardRef = currentBoard;
                    _trackedBoardIdObj = boardIdObj;

                    PendingDeleteSectors.Clear();
                    PendingChunks.Clear();
                    _placedBuilds.Clear();
                    _lastGeneratedWorldBounds = null;
                    _activeBuildRecordIndex = -1;
                    _estimatedLiveAssets = 0;
                    _cooldownFrames = 0;
                    _areaLoadWaitSeconds = 0.0f;
                    _nextAreaWaitLogTime = 0f;
                    _totalDeleteSectors = 0;
                    _completedDeleteSectors = 0;
                    _currentJobTotalAssets = 0;
                    _currentJobPastedAssets = 0;
                    _currentWavePastedAssets = 0;
                }
            }
            catch
            {
                /* ignore */
            }
        }

        private static void CancelPendingPastedChunksOnly()
        {
            // Only the paste queue is dropped. Queued sector deletions survive, so a clearing
            // already in progress still completes.
            PendingChunks.Clear();

            // The active record is removed only when it is the last one and nothing has been
            // pasted yet. A partially pasted record stays with its counts so TryUndo can revert
            // exactly those chunks.
            if (_activeBuildRecordIndex >= 0 && _activeBuildRecordIndex == _placedBuilds.Count - 1)
            {
                PlacedBuildRecord active = _placedBuilds[_activeBuildRecordIndex];
                if (active.PastedChunks == 0)
                {
                    _placedBuilds.RemoveAt(_activeBuildRecordIndex);
                    // Falls back to the previous record's bounds so Clear still targets the newest
                    // remaining build.
                    _lastGeneratedWorldBounds = _placedBuilds.Count > 0
                        ? _placedBuilds[_placedBuilds.Count - 1].WorldBounds
                        : (Bounds?)null;
                }
            }

            // Job counters and the load-wait timer reset so a following job starts from zero.
            _activeBuildRecordIndex = -1;
            _currentJobTotalAssets = 0;
            _currentJobPastedAssets = 0;
            _currentWavePastedAssets = 0;
            _areaLoadWaitSeconds = 0.0f;
            _nextAreaWaitLogTime = 0f;
        }

        private static void ClearAllQueuesOnBoardLoss()
        {
            // Unlike CancelPendingPastedChunksOnly, this also drops pending deletions and their
            // progress counters. Build records are kept apart from an empty active one.
            ReleaseStreamingFocusPoint();
            PendingDeleteSectors.Clear();
            _totalDeleteSectors = 0;
            _completedDeleteSectors = 0;
            CancelPendingPastedChunksOnly();
        }

        /// <summary>
        /// Verifies TaleSpire is currently inside a Board and the local client is in GM Mode (required for builder tools).
        /// </summary>
        public static bool IsInBoardAndGm(out string statusMessage)
        {
            try
            {
                // Checks run in order: session singleton, active board, then GM mode. The first
                // failure decides the message.
                if (!SingletonStateMBehaviour<BoardSessionManager, PhotonSimpleSingletonStateMBehaviour<BoardSessionManager>.State>.HasInstance)
                {
                    statusMessage = Loc.Tr("Open a Board in TaleSpire first.", "Откройте доску (Board) в TaleSpire.");
                    return false;
                }

                if (!BoardSessionManager.InBoard || BoardSessionManager.Board == null)
                {
                    statusMessage = Loc.Tr("Open a Board in TaleSpire first.", "Откройте доску (Board) в TaleSpire.");
                    return false;
                }

                if (!SimpleSingletonBehaviour<LocalClient>.HasInstance || !LocalClient.IsInGmMode)
                {
                    statusMessage = Loc.Tr("Switch to GM Mode (Tab) to generate terrain.", "Включите режим Мастера (GM Mode / Tab).");
                    return false;
                }

                statusMessage = Loc.Tr("Ready to generate on board.", "Готово к генерации на доске.");
                return true;
            }
            catch (Exception ex)
            {
                // The exception text goes into the status instead of being thrown, so callers only
                // ever see false.
                statusMessage = Loc.Tr("Waiting for board (" + ex.Message + ").", "Ожидание доски (" + ex.Message + ").");
                return false;
            }
        }

        /// <summary>
        /// Gets the current camera controller focus point aligned to the board grid (2.0m XZ × 0.5m Y).
        /// Returns Vector3.zero on failure.
        /// </summary>
        public static Vector3 GetCameraFocusGridAligned()
        {
            try
            {
                if (SimpleSingletonBehaviour<CameraController>.HasInstance)
                {
                    // X and Z come from the controller position and Y from the camera plane
                    // height, so the pivot height follows the camera plane rather than the terrain
                    // under it.
                    Vector3 ctrlPos = CameraController.ControllerPosition;
                    float ctrlY = CameraController.CameraPlaneHeight;

                    // Snap XZ to multiples of 2.0 and Y to multiples of 0.5
                    return new Vector3(
                        SnapToGridStep(ctrlPos.x, 2.0f),
                        SnapToGridStep(ctrlY, 0.5f),
                        SnapToGridStep(ctrlPos.z, 2.0f)
                    );
                }
            }
            catch
            {
                /* ignore */
            }

            // The zero fallback places camera-centred maps relative to the board origin when the
            // camera controller is unavailable.
            return Vector3.zero;
        }

        public static float SnapToGridStep(float value, float step)
        {
            // A step of 0.0001 or less returns the value unchanged, which avoids dividing by zero.
            if (step <= 0.0001f) return value;
            // Mathf.Round sends halves to the even integer. Value 7.3 with step 2 gives 3.65, then
            // 4, then 8. Value 5 gives 2.5, then 2, then 4.
            return Mathf.Round(value / step) * step;
        }

        /// <summary>
        /// Compass-locked placement pivot for the full landscape footprint (matches centered world map extents).
        /// </summary>
        public static void ResolveCompassLockedPlacement(
            TerrainGenSettings settings,
            float worldWidthUnits,
            float worldDepthUnits,
            float maxWorldHeightUnits,
            out byte compassAngleI,
            out quaternion compassRot,
            out float3 worldMapPivot,
            out Bounds worldBounds)
        {
            // The compass code both rotates the footprint here and is passed to PasteCopied for
            // every chunk, so placement and chunk orientation stay consistent.
            compassAngleI = GetCompassNorthAngleCode(out _);
            compassRot = AssetMath.DecodeAngleToQuaternion(compassAngleI);

            // The half-footprint is rotated so that subtracting it from the camera focus puts the
            // map centre under the camera at any compass angle. With code 0 and a 200×100 map, the
            // corner is (100,0,50), and focus (10,4,20) gives pivot (−90,4,−30).
            float3 localCornerOff = new float3(worldWidthUnits * 0.5f, 0f, worldDepthUnits * 0.5f);
            float3 rotatedCorner = math.mul(compassRot, localCornerOff);

            if (settings.PlaceAtCameraCenter)
            {
                Vector3 camFocus = GetCameraFocusGridAligned();
                worldMapPivot = new float3(
                    SnapToGridStep(camFocus.x - rotatedCorner.x, 2.0f),
                    SnapToGridStep(camFocus.y, 0.5f),
                    SnapToGridStep(camFocus.z - rotatedCorner.z, 2.0f));
            }
            else
            {
                // A custom origin is used as the map corner (the pivot), not its centre.
                worldMapPivot = new float3(
                    SnapToGridStep(settings.CustomOriginX, 2.0f),
                    SnapToGridStep(settings.CustomOriginY, 0.5f),
                    SnapToGridStep(settings.CustomOriginZ, 2.0f));
            }

            // Vertical room is the tallest column plus 8, and never less than 8, so flat maps
            // still get a box with height.
            float safeY = Mathf.Max(8.0f, maxWorldHeightUnits + 8.0f);

            // The pivot, the rotated width and depth ends, and the far top corner are rotated into
            // world space. Their component-wise min and max form the axis-aligned box.
            float3 p00 = worldMapPivot;
            float3 px = worldMapPivot + math.mul(compassRot, new float3(worldWidthUnits, 0f, 0f));
            float3 pz = worldMapPivot + math.mul(compassRot, new float3(0f, 0f, worldDepthUnits));
            float3 pMax = worldMapPivot + math.mul(compassRot, new float3(worldWidthUnits, safeY, worldDepthUnits));

            float3 minCorner = math.min(math.min(p00, px), math.min(pz, pMax));
            float3 maxCorner = math.max(math.max(p00, px), math.max(pz, pMax));

            // Pads 2.5 m on every side and 12 m more on top. With no rotation and a height of 20,
            // the box spans pivot.y − 2.5 to pivot.y + 40.
            minCorner -= new float3(2.5f, 2.5f, 2.5f);
            maxCorner += new float3(2.5f, 12.0f, 2.5f);

            worldBounds = new Bounds();
            worldBounds.SetMinMax(
                new Vector3(minCorner.x, minCorner.y, minCorner.z),
                new Vector3(maxCorner.x, maxCorner.y, maxCorner.z));
        }

        /// <summary>
        /// Builds streaming payloads and queues them for placement on the board, optionally clearing earlier generated regions first.
        /// </summary>
        public static bool TryPlaceTerrainOnBoard(
            TerrainGenerationResult terrain,
            TerrainGenSettings settings,
            ManualLogSource logger,
            out string statusMessage)
        {
            // A forced id check runs before anything reads records, so a board switch within the
            // last 0.5 s cannot leave stale regions queued for deletion.
            SyncTrackedBoardSession(forceIdCheck: true);

            if (!IsInBoardAndGm(out statusMessage))
            {
                return false;
            }

            if (terrain == null || terrain.TotalPlaceableCount == 0)
            {
                statusMessage = Loc.Tr("No tiles to place.", "Нет тайлов для размещения.");
                return false;
            }

            try
            {
                int assetCount = terrain.TotalPlaceableCount;

                // Any chunks still queued from an earlier job are cancelled. Pending deletions
                // remain and run before the new chunks.
                CancelPendingPastedChunksOnly();

                // TaleSpire uses a 20-bit shader atlas (~1,048,576 slots), not 65,535.
                const int SlotSafetyMargin = ShaderSlotSafetyMargin;
                // When the slot query works there are two gates: the map plus the margin must fit
                // the whole buffer, and then it must fit the free slots plus any release expected
                // from auto-clear.
                if (TryQueryBoardShaderSlots(out int shaderUsed, out int shaderFree, out int shaderMax))
                {
                    if (assetCount + SlotSafetyMargin > shaderMax)
                    {
                        statusMessage = Loc.IsEn
                            ? $"Map ({assetCount:N0} obj.) exceeds TaleSpire's render buffer ({shaderMax:N0}). Lower height or pick \"Eco (≤2)\"."
                            : $"Карта ({assetCount:N0} об.) превышает буфер рендера TaleSpire ({shaderMax:N0}). Снизьте высоту или выберите «Эко (≤2)».";
                        logger?.LogWarning(statusMessage);
                        return false;
                    }

                    /* Auto-clear frees the prior layer cost — treat that pool as usable for large maps. */
                    int prospectiveRelease = settings.ClearTargetAreaBeforePlace
                                              && assetCount / 1400 > 52
                        ? Math.Min(shaderUsed, _estimatedLiveAssets)
                        : 0;
                    int placementFreeSlots = shaderFree + prospectiveRelease;

                    // With 50,000 free, an estimate of 100,000, 300,000 used and 80,000 assets,
                    // 80,000 + 16,384 = 96,384 fits within 150,000 and passes. Without the release
                    // credit it would fail.
                    if (assetCount + SlotSafetyMargin > placementFreeSlots)
                    {
                        // Advises clearing only when auto-clear is off and tracked builds exist to
                        // clear. Otherwise it reports the buffer itself as full.
                        if (!settings.ClearTargetAreaBeforePlace && _placedBuilds.Count > 0)
                        {
                            statusMessage = Loc.IsEn
                                ? $"{shaderFree:N0} render slots free, need {assetCount:N0}. Click \"🗑 Clear\" or enable auto-clear in \"Layers\"."
                                : $"Свободно {shaderFree:N0} слотов рендера, нужно {assetCount:N0}. Нажмите «🗑 Сброс» или включите авто-очистку в «Слои».";
                        }
                        else
                        {
                            statusMessage = Loc.IsEn
                                ? $"TaleSpire render buffer is full ({shaderFree:N0} / {shaderMax:N0} free, need {assetCount:N0}). Re-enter the board or lower detail density."
                                : $"Буфер рендера TaleSpire заполнен (свободно {shaderFree:N0} из {shaderMax:N0}, нужно {assetCount:N0}). Перезайдите на доску или снизьте плотность деталей.";
                        }

                        logger?.LogWarning(statusMessage);
                        return false;
                    }
                }
                else
                {
                    // Fallback when slots cannot be queried. With auto-clear the board is assumed
                    // to hold only the new map, otherwise the estimate plus the new map. An
                    // estimate of 500,000 plus 400,000 gives 900,000, which exceeds 850,000 and
                    // yields the "already has" message.
                    int postClearLiveEstimate = settings.ClearTargetAreaBeforePlace
                        ? assetCount
                        : _estimatedLiveAssets + assetCount;

                    if (postClearLiveEstimate > HardLiveAssetSafetyLimit)
                    {
                        if (assetCount > HardLiveAssetSafetyLimit)
                        {
                            statusMessage = Loc.IsEn
                                ? $"Map ({assetCount:N0} obj.) exceeds safety limit ({HardLiveAssetSafetyLimit:N0}). Lower detail density (\"Eco ≤2\")."
                                : $"Карта ({assetCount:N0} об.) превышает безопасный предел ({HardLiveAssetSafetyLimit:N0}). Снизьте плотность деталей («Эко ≤2»).";
                        }
                        else
                        {
                            statusMessage = Loc.IsEn
                                ? $"Board already has ~{_estimatedLiveAssets:N0} obj. (+{assetCount:N0}). Click \"🗑 Clear\" before generating."
                                : $"На доске уже ~{_estimatedLiveAssets:N0} об. (+{assetCount:N0}). Нажмите «🗑 Сброс» перед генерацией.";
                        }

                        logger?.LogWarning(statusMessage);
                        return false;
                    }
                }

                // Build V2 Slab payloads.
                List<BuiltSlabV2Payload> payloads = SlabV2Builder.BuildChunkedSlabs(
                    terrain.PlacedTiles,
                    terrain.Props);

                // An empty payload list stops here before builder mode is changed or anything is
                // queued.
                if (payloads.Count == 0)
                {
                    statusMessage = Loc.Tr("Failed to build V2 Slab payload.", "Не удалось собрать V2 Slab буфер.");
                    return false;
                }

                // Builder mode is switched on before any state is queued, because the chunk pastes
                // and sector deletes that follow use the board builder.
                if (!BoardBuilder.InBuilderMode)
                {
                    BoardBuilder.SetMode(true);
                }

                ResolveCompassLockedPlacement(
                    settings,
                    terrain.WorldWidthUnits,
                    terrain.WorldDepthUnits,
                    terrain.MaxWorldHeightUnits,
                    out byte compassAngleI,
                    out quaternion compassRot,
                    out float3 worldMapPivot,
                    out Bounds worldBounds);

                // The focus box starts with the new footprint and grows over already-queued
                // sectors and any cleared builds, so streaming covers every area Tick will touch.
                Bounds totalBounds = worldBounds;
                foreach (Bounds deleted in PendingDeleteSectors)
                {
                    totalBounds.Encapsulate(deleted);
                }

                // Auto-clear queues every recorded build and the new footprint itself. Those
                // records are discarded and the estimate zeroed, so TryUndo can no longer revert
                // the older builds.
                if (settings.ClearTargetAreaBeforePlace)
                {
                    for (int bi = 0; bi < _placedBuilds.Count; bi++)
                    {
                        totalBounds.Encapsulate(_placedBuilds[bi].WorldBounds);
                        EnqueueSectorSubBounds(_placedBuilds[bi].WorldBounds);
                    }

                    _placedBuilds.Clear();
                    _estimatedLiveAssets = 0;
                    // Deletion always finishes before any chunk pastes. Since the new footprint is
                    // queued too, its area is emptied before the first chunk pastes, and pasted
                    // chunks are never deleted by this job.
                    EnqueueSectorSubBounds(worldBounds);
                }

                // Queue chunks nearest the map center first and outer chunks last.
                float halfLocalX = terrain.WorldWidthUnits * 0.5f;
                float halfLocalZ = terrain.WorldDepthUnits * 0.5f;
                // Sorts by squared distance of each chunk centre from the map centre in unrotated
                // local coordinates, so the order does not depend on the compass. List.Sort is
                // unstable, so equal distances may come in any order.
                payloads.Sort((a, b) =>
                {
                    float ax = a.CenterX - halfLocalX;
                    float az = a.CenterZ - halfLocalZ;
                    float bx = b.CenterX - halfLocalX;
                    float bz = b.CenterZ - halfLocalZ;
                    float da = ax * ax + az * az;
                    float db = bx * bx + bz * bz;
                    return da.CompareTo(db);
                });

                // Ceiling division: 70,000 assets gives (70,000 + 31,999) / 32,000 = 3 waves, and
                // any non-empty map gives at least 1.
                int totalWaves = Math.Max(1, (assetCount + WaveObjectBudget - 1) / WaveObjectBudget);
                int runningAssets = 0;

                for (int i = 0; i < payloads.Count; i++)
                {
                    BuiltSlabV2Payload p = payloads[i];
                    // The wave label comes from the assets queued before this chunk. A chunk
                    // starting at 64,500 gets 64,500 / 32,000 + 1 = 3. The actual pauses are
                    // decided later from pasted counts.
                    int waveIndex = Math.Clamp(runningAssets / WaveObjectBudget + 1, 1, totalWaves);
                    runningAssets += p.AssetCount;

                    float3 localOffset = new float3(p.OffsetX, p.OffsetY, p.OffsetZ);
                    // An estimated chunk centre 4 m above its base is rotated and offset like the
                    // map. Bounds takes a size, so the box reaches 32 m each way horizontally and
                    // 16 m vertically, and is used only for the load check.
                    float3 estLocal = new float3(p.CenterX, p.OffsetY + 4.0f, p.CenterZ);
                    float3 est = worldMapPivot + math.mul(compassRot, estLocal);
                    var chunkBounds = new Bounds(
                        new Vector3(est.x, est.y, est.z),
                        new Vector3(64.0f, 32.0f, 64.0f));

                    PendingChunks.Enqueue(new PendingSlabChunk
                    {
                        Payload = p,
                        WorldMapPivot = worldMapPivot,
                        LocalChunkOffset = localOffset,
                        WorldChunkBounds = chunkBounds,
                        CompassAngleI = compassAngleI,
                        ChunkIndex = i + 1,
                        TotalChunks = payloads.Count,
                        WaveIndex = waveIndex,
                        TotalWaves = totalWaves,
                    });
                }

                EnsureStreamingFocusPoint(totalBounds);

                // Counted after every enqueue above, so the total covers both sectors queued
                // earlier and the auto-clear ones. The completed count restarts for this job.
                _totalDeleteSectors = PendingDeleteSectors.Count;
                _completedDeleteSectors = 0;
                _currentJobTotalAssets = assetCount;
                _currentJobPastedAssets = 0;
                _currentWavePastedAssets = 0;
                _areaLoadWaitSeconds = 0.0f;
                _nextAreaWaitLogTime = 0f;

                // The index is taken before Add, so it points at the new record that
                // ProcessNextPendingChunk increments.
                _activeBuildRecordIndex = _placedBuilds.Count;
                _placedBuilds.Add(new PlacedBuildRecord
                {
                    WorldBounds = worldBounds,
                    PastedChunks = 0,
                    PastedAssets = 0,
                });
                _lastGeneratedWorldBounds = worldBounds;
                // One frame of delay when deletions come first, two when pasting starts directly.
                _cooldownFrames = _totalDeleteSectors > 0 ? 1 : 2;

                string propHint = terrain.TotalPropCount > 0
                    ? (Loc.IsEn ? $" + {terrain.TotalPropCount:N0} props" : $" + {terrain.TotalPropCount:N0} дет.")
                    : string.Empty;
                // The multi-wave message reports waves and the total object count. The single-wave
                // message reports tiles and props instead.
                statusMessage = totalWaves > 1
                    ? (Loc.IsEn
                        ? $"Streaming {terrain.WorldWidthUnits:0}×{terrain.WorldDepthUnits:0} ({totalWaves} waves, {payloads.Count} chunks, {assetCount:N0} obj.)..."
                        : $"Поэтапная постройка {terrain.WorldWidthUnits:0}×{terrain.WorldDepthUnits:0} ({totalWaves} волн, {payloads.Count} секц., {assetCount:N0} об.)...")
                    : (Loc.IsEn
                        ? $"Placing {terrain.WorldWidthUnits:0}×{terrain.WorldDepthUnits:0} ({payloads.Count} chunks, {terrain.TotalPlacedTileCount:N0} tiles{propHint})..."
                        : $"Размещение {terrain.WorldWidthUnits:0}×{terrain.WorldDepthUnits:0} ({payloads.Count} секц., {terrain.TotalPlacedTileCount:N0} тайл.{propHint})...");

                logger?.LogInfo(statusMessage + $" [CompassAngleI={compassAngleI}, DeleteSectors={_totalDeleteSectors}]");
                return true;
            }
            catch (Exception ex)
            {
                logger?.LogError($"Failed to place generated terrain on board: {ex}");
                statusMessage = Loc.Tr("Placement error: " + ex.Message, "Ошибка размещения: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Helper to split a massive bounding box into individual 64x64m horizontal sector query boxes.
        /// Pushes sub-boxes into PendingDeleteSectors. Deduplicates identical 64m squares by center & size.
        /// </summary>
        private static void EnqueueSectorSubBounds(Bounds worldBounds)
        {
            Vector3 min = worldBounds.min;
            Vector3 max = worldBounds.max;

            // Columns and rows step 64 m from the minimum, and the last one is clipped to the
            // maximum. The 0.05 tolerance drops near-zero slivers. X from −2.5 to 202.5 gives
            // columns starting at −2.5, 61.5, 125.5 and 189.5, the last 13 m wide.
            for (float sx = min.x; sx < max.x - 0.05f; sx += 64.0f)
            {
                float ex = Mathf.Min(max.x, sx + 64.0f);
                for (float sz = min.z; sz < max.z - 0.05f; sz += 64.0f)
                {
                    float ez = Mathf.Min(max.z, sz + 64.0f);

                    var localBox = new Bounds();
                    // Every sub-box keeps the full Y range of the input bounds.
                    localBox.SetMinMax(
                        new Vector3(sx, min.y, sz),
                        new Vector3(ex, max.y, ez));

                    // Skips a box whose centre and size both lie within 2 m (squared distance
                    // under 4) of one already queued. Overlapping boxes that differ more are both
                    // queued, and each check scans the whole queue.
                    bool duplicate = false;
                    foreach (var queued in PendingDeleteSectors)
                    {
                        if ((queued.center - localBox.center).sqrMagnitude < 4.0f &&
                            (queued.size - localBox.size).sqrMagnitude < 4.0f)
                        {
                            duplicate = true;
                            break;
                        }
                    }

                    if (!duplicate)
                    {
                        PendingDeleteSectors.Enqueue(localBox);
                    }
                }
            }
        }

        private static void TryLockHandSlabToCompass()
        {
            try
            {
                // The static instance field and the held-slab field are resolved once. If either
                // is missing, the rotation step silently does nothing.
                if (!_slabToolReflectionResolved)
                {
                    _slabToolReflectionResolved = true;
                    Type toolType = typeof(SlabBuilderBoardTool);
                    _slabToolInstanceField = toolType.GetField(
                        "_instance",
                        BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                    _slabToolSlabField = toolType.GetField(
                        "_slab",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                }

                object toolInstance = _slabToolInstanceField?.GetValue(null);
                if (toolInstance != null)
                {
                    if (_slabToolSlabField?.GetValue(toolInstance) is Slab spawnedSlab)
                    {
                        // Rotates by the snapped degrees rather than the angle code, giving the
                        // same quarter turn the paste path uses.
                        GetCompassNorthAngleCode(out float snapped);
                        spawnedSlab.SetRotation(Quaternion.Euler(0f, snapped, 0f));
                    }
                }
            }
            catch
            {
                /* ignore */
            }
        }

        /// <summary>
        /// Spawns assembled terrain directly into the player's hand as a native TaleSpire Slab, rotated to the
        /// compass North angle. Rejects maps above 45k objects and compressed buffers above 30 KB.
        /// </summary>
        public static bool TrySpawnTerrainToHand(TerrainGenerationResult terrain, ManualLogSource logger, out string statusMessage)
        {
            // Uses the periodic id check only. No build record is created and the estimate is
            // unchanged, so TryUndo and Clear ignore slabs spawned to the hand.
            SyncTrackedBoardSession();

            if (!IsInBoardAndGm(out statusMessage))
            {
                return false;
            }

            if (terrain == null || terrain.TotalPlaceableCount == 0)
            {
                statusMessage = Loc.Tr("No tiles to spawn as Slab.", "Нет тайлов для создания Slab.");
                return false;
            }

            try
            {
                // Large maps must use the streaming path.
                if (terrain.TotalPlaceableCount > 45000)
                {
                    statusMessage = Loc.Tr(
                        "Terrain (>45k obj.) is too large for cursor hand. Click \"⚡ Generate on Board\".",
                        "Ландшафт (>45k об.) велик для курсора. Нажмите «⚡ Сгенерировать на стол».");
                    return false;
                }

                BuiltSlabV2Payload singleSlab = SlabV2Builder.BuildSingleSlab(
                    terrain.PlacedTiles,
                    terrain.Props);

                if (singleSlab.CompressedGZipBytes.Length > SlabV2Builder.MaxCompressedSlabBytes) // 30 KB limit (safety margin under 32 KB net limit)
                {
                    statusMessage = Loc.Tr(
                        $"Slab ({(singleSlab.CompressedGZipBytes.Length / 1024.0f):0.0} KB > 30 KB) is too large for cursor. Click \"⚡ Generate on Board\".",
                        $"Слэб ({(singleSlab.CompressedGZipBytes.Length / 1024.0f):0.0} КБ > 30 КБ) велик для курсора. Нажмите «⚡ Сгенерировать на стол».");
                    return false;
                }

                if (!BoardBuilder.InBuilderMode)
                {
                    BoardBuilder.SetMode(true);
                }

                // Spawn native compressed slab buffer into player's hand
                NativeArray<byte> nativeBuffer = new NativeArray<byte>(
                    singleSlab.CompressedGZipBytes, Allocator.Temp);
                try
                {
                    SlabBuilderBoardTool.SpawnSlab(nativeBuffer);
                }
                finally
                {
                    if (nativeBuffer.IsCreated)
                    {
                        nativeBuffer.Dispose();
                    }
                }

                /* Align the spawned hand Slab to TaleSpire native compass North angle */
                TryLockHandSlabToCompass();

                string propHint = terrain.TotalPropCount > 0
                    ? Loc.Tr($" + {terrain.TotalPropCount} props", $" + {terrain.TotalPropCount} дет.")
                    : string.Empty;
                statusMessage = Loc.Tr(
                    $"Compass-locked Slab in hand ({terrain.TotalPlacedTileCount} tiles{propHint}). Left-click on board to place.",
                    $"Slab на курсоре по компасу ({terrain.TotalPlacedTileCount} тайл.{propHint}). Кликните ЛКМ на столе.");
                logger?.LogInfo(statusMessage);
                return true;
            }
            catch (Exception ex)
            {
                logger?.LogError($"Failed to spawn terrain slab to hand: {ex}");
                statusMessage = Loc.Tr("Hand Slab error: " + ex.Message, "Ошибка Slab на курсор: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies the assembled terrain TaleSpire Slab code straight to the clipboard for manual pasting with Ctrl+V.
        /// </summary>
        public static bool TryCopySlabCodeToClipboard(TerrainGenerationResult terrain, ManualLogSource logger, out string statusMessage)
        {
            // No board or GM check is made, so the code can be copied without being in a board.
            if (terrain == null || terrain.TotalPlaceableCount == 0)
            {
                statusMessage = Loc.Tr("No tiles to export as Slab code.", "Нет тайлов для экспорта в код Slab.");
                return false;
            }

            try
            {
                // Large maps must use the streaming path.
                if (terrain.TotalPlaceableCount > 45000)
                {
                    statusMessage = Loc.Tr(
                        "Map (>45k obj.) is too large for a single text Slab. Click \"⚡ Generate on Board\".",
                        "Карта (>45k об.) велика для одиночного текстового Slab. Нажмите «⚡ Сгенерировать на стол».");
                    return false;
                }

                BuiltSlabV2Payload singleSlab = SlabV2Builder.BuildSingleSlab(
                    terrain.PlacedTiles,
                    terrain.Props);

                string slabCode = singleSlab.ToMarkdownSlabCode();
                // The code is copied before the size check, so an oversized slab is still on the
                // clipboard and the status only warns about the limit.
                GUIUtility.systemCopyBuffer = slabCode;

                if (singleSlab.CompressedGZipBytes.Length > SlabV2Builder.MaxCompressedSlabBytes) // 30 KB limit (TaleSpire clipboard buffer limit)
                {
                    statusMessage = Loc.Tr(
                        $"Slab code copied ({(singleSlab.CompressedGZipBytes.Length / 1024.0f):0.0} KB > 30 KB TaleSpire clipboard limit).",
                        $"Код скопирован ({(singleSlab.CompressedGZipBytes.Length / 1024.0f):0.0} КБ > 30 КБ лимита буфера TaleSpire).");
                }
                else
                {
                    string propHint = terrain.TotalPropCount > 0
                        ? Loc.Tr($" + {terrain.TotalPropCount} props", $" + {terrain.TotalPropCount} дет.")
                        : string.Empty;
                    statusMessage = Loc.Tr(
                        $"Slab code copied ({terrain.TotalPlacedTileCount} tiles{propHint}, {(singleSlab.CompressedGZipBytes.Length / 1024.0f):0.0} KB). Paste with Ctrl+V.",
                        $"Код Slab скопирован ({terrain.TotalPlacedTileCount} тайл.{propHint}, {(singleSlab.CompressedGZipBytes.Length / 1024.0f):0.0} КБ). Вставьте через Ctrl+V.");
                }

                logger?.LogInfo(statusMessage);
                return true;
            }
            catch (Exception ex)
            {
                logger?.LogError($"Failed to copy slab code to clipboard: {ex}");
                statusMessage = Loc.Tr("Copy Slab error: " + ex.Message, "Ошибка копирования Slab: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reverts only terrain generated by this plugin (TaleSpire Undo x per chunk + recorded asset totals).
        /// Does not guess undo step counts on the player's CTRL+Z stack.
        /// </summary>
        public static bool TryUndo(ManualLogSource logger, out string statusMessage)
        {
            SyncTrackedBoardSession(forceIdCheck: true);

            if (!IsInBoardAndGm(out statusMessage))
            {
                return false;
            }

            try
            {
                // Recorded before cancelling, because the cancel empties the queue and may drop
                // the empty active record.
                bool hadPendingChunks = PendingChunks.Count > 0;
                CancelPendingPastedChunksOnly();

                if (_placedBuilds.Count == 0)
                {
                    if (hadPendingChunks)
                    {
                        statusMessage = Loc.Tr("Cancelled pending terrain placement.", "Отменена ожидающая постройка ландшафта.");
                        logger?.LogInfo(statusMessage);
                        return true;
                    }

                    statusMessage = Loc.Tr(
                        "No generated terrain left to undo (use Ctrl+Z for manual edits).",
                        "Нет сгенерированного ландшафта для отката (используйте Ctrl+Z для ручных правок).");
                    return false;
                }

                // Builds are reverted newest first, one record per call.
                int buildIndex = _placedBuilds.Count - 1;
                PlacedBuildRecord build = _placedBuilds[buildIndex];
                _placedBuilds.RemoveAt(buildIndex);
                _lastGeneratedWorldBounds = _placedBuilds.Count > 0
                    ? _placedBuilds[_placedBuilds.Count - 1].WorldBounds
                    : (Bounds?)null;

                // Issues one board Undo per chunk the record pasted, capped at 256. A record of
                // 300 chunks gets 256 calls, and a record with no pasted chunks gets none.
                int undoSteps = Math.Clamp(build.PastedChunks, 0, 256);
                for (int u = 0; u < undoSteps; u++)
                {
                    BoardBuilder.Undo();
                }

                // Subtracts the reverted assets from the estimate, floored at zero.
                _estimatedLiveAssets = Math.Max(0, _estimatedLiveAssets - build.PastedAssets);

                // Zero steps means the record had no pasted chunks, so only a cancellation is
                // reported.
                statusMessage = undoSteps > 1
                    ? (Loc.IsEn
                        ? $"Reverted last terrain ({undoSteps} Undo chunks)."
                        : $"Выполнен откат последнего ландшафта ({undoSteps} секций Undo).")
                    : undoSteps == 1
                        ? Loc.Tr("Reverted last terrain placement (Undo).", "Выполнен откат последнего размещения (Undo).")
                        : Loc.Tr("Cancelled pending terrain placement.", "Отменена ожидающая постройка ландшафта.");

                logger?.LogInfo(statusMessage);
                return true;
            }
            catch (Exception ex)
            {
                logger?.LogWarning("Undo failed: " + ex.Message);
                statusMessage = Loc.IsEn ? "Undo error: " + ex.Message : "Ошибка Undo: " + ex.Message;
                return false;
            }
        }

        public static bool TryClearLastGeneratedArea(ManualLogSource logger, out string statusMessage)
        {
            SyncTrackedBoardSession(forceIdCheck: true);
            if (!IsInBoardAndGm(out statusMessage))
            {
                return false;
            }

            // Stops streaming, keeps any queued deletions and adds to them below.
            CancelPendingPastedChunksOnly();

            if (_placedBuilds.Count == 0 && !_lastGeneratedWorldBounds.HasValue && PendingDeleteSectors.Count == 0)
            {
                statusMessage = Loc.Tr("No generated terrain region recorded.", "Нет сохранённой области генерации.");
                return false;
            }

            if (!BoardBuilder.InBuilderMode)
            {
                BoardBuilder.SetMode(true);
            }

            Bounds? unionBounds = null;
            // Every recorded build is queued sector by sector and joined into one box. The
            // last-bounds value is used only when no records exist.
            if (_placedBuilds.Count > 0)
            {
                for (int i = 0; i < _placedBuilds.Count; i++)
                {
                    Bounds b = _placedBuilds[i].WorldBounds;
                    unionBounds = unionBounds.HasValue ? EncapsulateCopy(unionBounds.Value, b) : b;
                    EnqueueSectorSubBounds(b);
                }
            }
            else if (_lastGeneratedWorldBounds.HasValue)
            {
                Bounds legacy = _lastGeneratedWorldBounds.Value;
                unionBounds = legacy;
                EnqueueSectorSubBounds(legacy);
            }

            // Already-queued sectors join the box so the focus point also covers deletions left
            // from an earlier request.
            foreach (Bounds queued in PendingDeleteSectors)
            {
                unionBounds = unionBounds.HasValue ? EncapsulateCopy(unionBounds.Value, queued) : queued;
            }

            if (unionBounds.HasValue)
            {
                EnsureStreamingFocusPoint(unionBounds.Value);
            }

            // Records are discarded as soon as deletion is queued, before Tick has removed
            // anything, so Undo cannot revert these builds afterwards.
            _placedBuilds.Clear();
            _activeBuildRecordIndex = -1;
            _lastGeneratedWorldBounds = null;
            _estimatedLiveAssets = 0;
            // Completed sectors are not reset, so a clear added during another clear keeps
            // counting. With 5 done and 10 queued, progress reads 5/15.
            _totalDeleteSectors = _completedDeleteSectors + PendingDeleteSectors.Count;
            _cooldownFrames = 1;
            _areaLoadWaitSeconds = 0.0f;
            _nextAreaWaitLogTime = 0f;

            statusMessage = PendingDeleteSectors.Count > 4
                ? (Loc.IsEn
                    ? $"Clearing terrain sectors ({PendingDeleteSectors.Count} sectors remaining)..."
                    : $"Поэтапная очистка области ландшафта (осталось {PendingDeleteSectors.Count} секторов)...")
                : Loc.Tr("Clearing generated terrain area...", "Очистка области сгенерированного ландшафта...");

            logger?.LogInfo(statusMessage);
            return true;
        }

        /// <summary>
        /// Bounds is a struct, so Encapsulate changes only the local copy, and the caller gets the
        /// grown value through the return.
        /// </summary>
        private static Bounds EncapsulateCopy(Bounds a, Bounds b)
        {
            a.Encapsulate(b);
            return a;
        }

        public static bool TryDeleteAssetsInBounds(Bounds worldBounds, ManualLogSource logger)
        {
            try
            {
                Board board = SingletonStateMBehaviour<BoardSessionManager, PhotonSimpleSingletonStateMBehaviour<BoardSessionManager>.State>.HasInstance && BoardSessionManager.InBoard
                    ? BoardSessionManager.Board : null;
                if (board == null)
                {
                    return false;
                }

                // Takes a selection snapshot of the box and deletes it. True means the calls
                // returned, and Tick counts the sector as done either way.
                SelectionInfo sel = BoardBuilder.MakeSelectionAtPointInTime(worldBounds);
                BoardBuilder.DeleteAssetsInSelection(sel);
                return true;
            }
            catch (Exception ex)
            {
                logger?.LogWarning("Failed to delete assets in bounds: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Frame-polled batching method: deletes pending terrain sectors, then streams one Slab chunk per tick,
        /// waiting for sectors to load and honouring frame cooldowns between steps.
        /// </summary>
        public static void Tick(ManualLogSource logger)
        {
            // Sync runs every frame but rereads the id only every 0.5 s. A detected change empties
            // the queues, so this call then returns as idle.
            SyncTrackedBoardSession();

            if (PendingDeleteSectors.Count == 0 && PendingChunks.Count == 0)
            {
                // Releases a focus point left over when the work ended on a path that did not
                // release it.
                if (_hasActiveFocusHandle)
                {
                    ReleaseStreamingFocusPoint();
                }
                return;
            }

            Board board = SingletonStateMBehaviour<BoardSessionManager, PhotonSimpleSingletonStateMBehaviour<BoardSessionManager>.State>.HasInstance && BoardSessionManager.InBoard
                ? BoardSessionManager.Board : null;
            if (board == null)
            {
                // Losing the board drops both queues, since their sectors and chunk positions
                // belong to that board.
                ClearAllQueuesOnBoardLoss();
                return;
            }

            // Waits while the board still has local operations in flight. The cooldown is not
            // decremented during this wait, so its frames count only once the board is idle.
            if (board.LocalOps != null && board.LocalOps.Count > 0)
            {
                return; // Wait until previous network round-trip processing completes
            }

            if (_cooldownFrames > 0)
            {
                _cooldownFrames--;
                return; // Framerate-paced batched delays
            }

            // Delete up to DeleteSectorsPerTick queued sectors per tick before streaming Slab payloads.
            if (PendingDeleteSectors.Count > 0)
            {
                // The head sector is peeked, not dequeued, until its area is loaded. A sector that
                // is not loaded ends this tick and is retried next frame with the wait timer
                // growing.
                for (int del = 0; PendingDeleteSectors.Count > 0 && del < DeleteSectorsPerTick; del++)
                {
                    Bounds sector = PendingDeleteSectors.Peek();

                    if (!IsAreaLoadedOrRequestLoad(board, sector))
                    {
                        _areaLoadWaitSeconds += Time.unscaledDeltaTime;
                        // After 12 s on one sector, both queues are abandoned. Sectors already
                        // deleted stay deleted.
                        if (_areaLoadWaitSeconds >= MaxAreaLoadWaitSeconds)
                        {
                            string timeoutMsg = Loc.IsEn
                                ? $"Timed out waiting for far sector to load during cleanup ({_completedDeleteSectors}/{_totalDeleteSectors}). Move camera closer and retry."
                                : $"Истекло время ожидания загрузки дальнего сектора при очистке ({_completedDeleteSectors}/{_totalDeleteSectors}). Подведите камеру ближе и повторите.";
                            logger?.LogWarning(timeoutMsg);
                            ClearAllQueuesOnBoardLoss();
                            OnChunkProgressMessage?.Invoke(timeoutMsg, true);
                            return;
                        }

                        if (Time.unscaledTime >= _nextAreaWaitLogTime)
                        {
                            _nextAreaWaitLogTime = Time.unscaledTime + 0.35f;
                            string waitMsg = Loc.IsEn
                                ? $"Loading far sectors for cleanup ({_completedDeleteSectors}/{_totalDeleteSectors})..."
                                : $"Подгрузка дальних секторов для очистки ({_completedDeleteSectors}/{_totalDeleteSectors})...";
                            OnChunkProgressMessage?.Invoke(waitMsg, false);
                        }

                        return;
                    }

                    // The timer resets per loaded sector, so the 12 s limit applies to each sector
                    // separately, not to the whole clearing.
                    _areaLoadWaitSeconds = 0.0f;
                    PendingDeleteSectors.Dequeue();
                    TryDeleteAssetsInBounds(sector, logger);
                    _completedDeleteSectors++;
                }

                if (PendingDeleteSectors.Count > 0)
                {
                    // One frame between delete batches. Progress messages appear only for clears
                    // of at least four sectors.
                    _cooldownFrames = InterDeleteBatchCooldownFrames;
                    if (_totalDeleteSectors >= 4)
                    {
                        string progressMsg = Loc.IsEn
                            ? $"Clearing previous terrain: sector {_completedDeleteSectors}/{_totalDeleteSectors}..."
                            : $"Очистка старого ландшафта: сектор {_completedDeleteSectors}/{_totalDeleteSectors}...";
                        OnChunkProgressMessage?.Invoke(progressMsg, false);
                    }
                }
                else
                {
                    // A longer pause follows the last deletion before the first chunk is pasted.
                    // With no chunks queued this is the end of a clear, so the focus is released
                    // and completion reported.
                    _cooldownFrames = PostDeleteCooldownFrames;
                    if (PendingChunks.Count == 0)
                    {
                        ReleaseStreamingFocusPoint();
                        OnChunkProgressMessage?.Invoke(
                            Loc.Tr("Terrain area completely cleared.", "Область ландшафта полностью очищена."),
                            false);
                    }
                }

                return;
            }

            // Process one payload chunk once its board sector is loaded
            PendingSlabChunk firstChunk = PendingChunks.Peek();
            if (!IsAreaLoadedOrRequestLoad(board, firstChunk.WorldChunkBounds))
            {
                _areaLoadWaitSeconds += Time.unscaledDeltaTime;
                if (_areaLoadWaitSeconds >= MaxAreaLoadWaitSeconds)
                {
                    string timeoutMsg = Loc.IsEn
                        ? $"Timed out waiting for board sector to load (chunk {firstChunk.ChunkIndex}/{firstChunk.TotalChunks}). Move camera closer and retry."
                        : $"Истекло время ожидания загрузки сектора (секция {firstChunk.ChunkIndex}/{firstChunk.TotalChunks}). Подведите камеру ближе и повторите.";
                    logger?.LogWarning(timeoutMsg);
                    // Only chunks are cancelled here, because the delete queue is already empty.
                    // Chunks pasted earlier stay on the board and in the record.
                    CancelPendingPastedChunksOnly();
                    ReleaseStreamingFocusPoint();
                    OnChunkProgressMessage?.Invoke(timeoutMsg, true);
                    return;
                }

                if (Time.unscaledTime >= _nextAreaWaitLogTime)
                {
                    _nextAreaWaitLogTime = Time.unscaledTime + 0.35f;
                    string waitMsg = Loc.IsEn
                        ? $"Loading board sector before placement ({firstChunk.ChunkIndex}/{firstChunk.TotalChunks})..."
                        : $"Подгрузка сектора карты перед постройкой ({firstChunk.ChunkIndex}/{firstChunk.TotalChunks})...";
                    OnChunkProgressMessage?.Invoke(waitMsg, false);
                }

                return;
            }

            _areaLoadWaitSeconds = 0.0f;

            bool success = ProcessNextPendingChunk(logger, out string error);
            if (success)
            {
                // Clearing the active index marks the record as finished, so a later cancel cannot
                // remove it. Its counts remain for TryUndo.
                if (PendingChunks.Count == 0)
                {
                    _activeBuildRecordIndex = -1;
                    ReleaseStreamingFocusPoint();
                    string doneMsg = Loc.IsEn
                        ? $"Generation complete: placed {_currentJobPastedAssets:N0} objects (compass-aligned)."
                        : $"Генерация завершена: размещено {_currentJobPastedAssets:N0} об. (строго по компасу).";
                    OnChunkProgressMessage?.Invoke(doneMsg, false);
                }
            }
            else
            {
                // On failure the remaining chunks are dropped. Whatever was pasted stays recorded,
                // so TryUndo can still revert it.
                CancelPendingPastedChunksOnly();
                ReleaseStreamingFocusPoint();
                OnChunkProgressMessage?.Invoke(error, true);
            }
        }

        private static bool ProcessNextPendingChunk(ManualLogSource logger, out string error)
        {
            error = string.Empty;
            if (PendingChunks.Count == 0)
            {
                return true;
            }

            Board board = SingletonStateMBehaviour<BoardSessionManager, PhotonSimpleSingletonStateMBehaviour<BoardSessionManager>.State>.HasInstance && BoardSessionManager.InBoard
                ? BoardSessionManager.Board : null;
            if (board == null)
            {
                CancelPendingPastedChunksOnly();
                error = Loc.Tr("Board is not active.", "Доска не активна.");
                return false;
            }

            PendingSlabChunk chunk = PendingChunks.Peek();
            int chunkAssetLoad = chunk.Payload != null ? chunk.Payload.AssetCount : 0;

            /* Re-check render-slot budget right before each paste. */
            if (TryQueryBoardShaderSlots(out _, out int chunkFreeNow, out int chunkMax)
                && chunkFreeNow < chunkAssetLoad + ChunkRuntimeShaderGuard)
            {
                error = Loc.IsEn
                    ? $"Stopped at chunk {chunk.ChunkIndex}/{chunk.TotalChunks}: TaleSpire slot buffer full ({chunkMax:N0}). Re-enter the board to free cache."
                    : $"Остановлено на секции {chunk.ChunkIndex}/{chunk.TotalChunks}: буфер слотов TaleSpire заполнен ({chunkMax:N0}). Перезайдите на доску для очистки кэша.";
                logger?.LogWarning(error);
                return false;
            }

            // Dequeued only after the checks pass. From here the chunk is consumed even if the
            // platform rejects its buffer.
            PendingChunks.Dequeue();
            NativeArray<byte> nativeBuffer = new NativeArray<byte>(
                chunk.Payload.CompressedGZipBytes, Allocator.Temp);

            try
            {
                PushToTsClipboardResult pushRes = board.PushDataToTsClipboard(
                    nativeBuffer,
                    out Copied copied);

                if (pushRes != PushToTsClipboardResult.Success || copied == null)
                {
                    error = Loc.IsEn
                        ? $"TaleSpire rejected Slab buffer (chunk {chunk.ChunkIndex}/{chunk.TotalChunks}): {pushRes}"
                        : $"TaleSpire отклонил буфер Slab (секция {chunk.ChunkIndex}/{chunk.TotalChunks}): {pushRes}";
                    logger?.LogError(error);
                    return false;
                }

                quaternion compassRot = AssetMath.DecodeAngleToQuaternion(chunk.CompassAngleI);
                // The platform's rough bounds origin for the copied data is added to the chunk
                // offset. That local position is rotated by the compass and added to the pivot,
                // the same transform used for the load-check box.
                float3 finalLocalPos = chunk.LocalChunkOffset + copied.RoughBoundsInfo.Origin;

                float3 finalBoardCoord = chunk.WorldMapPivot + math.mul(compassRot, finalLocalPos);

                board.PasteCopied(
                    finalBoardCoord,
                    chunk.CompassAngleI,
                    0UL);

                // Counts are added as soon as PasteCopied returns. They are what TryUndo and the
                // slot fallback later rely on.
                _estimatedLiveAssets += chunkAssetLoad;

                _currentJobPastedAssets += chunkAssetLoad;

                _currentWavePastedAssets += chunkAssetLoad;

                // The record is a struct, so the incremented copy must be written back. Otherwise
                // the list entry would keep its old counts and Undo would revert too few chunks.
                if (_activeBuildRecordIndex >= 0 && _activeBuildRecordIndex < _placedBuilds.Count)
                {
                    PlacedBuildRecord record = _placedBuilds[_activeBuildRecordIndex];
                    record.PastedChunks++;
                    record.PastedAssets += chunkAssetLoad;
                    _placedBuilds[_activeBuildRecordIndex] = record;
                }

                /* Between waves: gap extra frames so the server can flush Slab assets. */
                if (_currentWavePastedAssets >= WaveObjectBudget && PendingChunks.Count > 0)
                {
                    _currentWavePastedAssets = 0;
                    _cooldownFrames = InterWaveCooldownFrames;
                }
                else
                {
                    _cooldownFrames = _currentJobTotalAssets > 40000
                        ? InterChunkCooldownLargeFrames
                        : InterChunkCooldownSmallFrames;
                }

                // Intermediate progress only. The last chunk's message comes from Tick's
                // completion branch.
                if (chunk.TotalChunks > 1 && PendingChunks.Count > 0)
                {
                    // Asset-based percentage clamped to 1..99, so it never shows 0 or 100 mid-job.
                    // 12,345 of 80,000 gives 15.4, which rounds to 15.
                    int percentDone = _currentJobTotalAssets > 0
                        ? Mathf.Clamp(Mathf.RoundToInt((_currentJobPastedAssets * 100.0f) / _currentJobTotalAssets), 1, 99)
                        : Mathf.RoundToInt(chunk.ChunkIndex * 100.0f / chunk.TotalChunks);
                    string waveHint = chunk.TotalWaves > 1
                        ? (Loc.IsEn
                            ? $"Wave {chunk.WaveIndex}/{chunk.TotalWaves} • "
                            : $"Этап {chunk.WaveIndex}/{chunk.TotalWaves} • ")
                        : string.Empty;
                    string progressMsg = Loc.IsEn
                        ? $"{waveHint}Chunk {chunk.ChunkIndex}/{chunk.TotalChunks} ({percentDone}% — {_currentJobPastedAssets:N0} / {_currentJobTotalAssets:N0} obj.)..."
                        : $"{waveHint}Секция {chunk.ChunkIndex}/{chunk.TotalChunks} ({percentDone}% — {_currentJobPastedAssets:N0} / {_currentJobTotalAssets:N0} об.)...";
                    OnChunkProgressMessage?.Invoke(progressMsg, false);
                }

                return true;
            }
            finally
            {
                // The temporary native copy is freed on every exit, including rejection and
                // exceptions from the paste calls.
                if (nativeBuffer.IsCreated)
                {
                    nativeBuffer.Dispose();
                }
            }
        }

        /// <summary>Progress and error messages raised while deleting and streaming (message, isError).</summary>
        public static Action<string, bool> OnChunkProgressMessage;

        // ── Streaming build queues ────────────

        /// <summary>Pending sub-box erasures before / while streaming.</summary>
        private static readonly Queue<Bounds> PendingDeleteSectors = new Queue<Bounds>();

        /// <summary>Pending V2 slab snippet drops.</summary>
        private static readonly Queue<PendingSlabChunk> PendingChunks = new Queue<PendingSlabChunk>();

        /// <summary>Ctrl+Z only these placements when the user clicks Undo in our panel.</summary>
        private static readonly List<PlacedBuildRecord> _placedBuilds = new List<PlacedBuildRecord>();

        /// <summary>
        /// Index of the record being streamed, or −1 when none. While set it always refers to the
        /// last record, which CancelPendingPastedChunksOnly relies on.
        /// </summary>
        private static int _activeBuildRecordIndex = -1;

        /// <summary>Stable owner token so re-gen / map unload re-registers instead of leaking focus points.</summary>
        private static readonly object FocusOwnerToken = new object();

        /// <summary>Precomputed payload + streaming translations.</summary>
        private struct PendingSlabChunk
        {
            /// <summary>
            /// Payload and placement data fixed at queue time, so Tick needs no other job state to
            /// paste it.
            /// </summary>
            public BuiltSlabV2Payload Payload;
            public float3 WorldMapPivot;
            /// <summary>
            /// The chunk's offset within the unrotated map. At paste time it is combined with the
            /// copied origin before rotation.
            /// </summary>
            public float3 LocalChunkOffset;
            /// <summary>
            /// Used only to ask the board to load the chunk's area, not to position the paste.
            /// </summary>
            public Bounds WorldChunkBounds;
            public byte CompassAngleI;
            /// <summary>
            /// One-based position after the centre-out sort, used only in messages.
            /// </summary>
            public int ChunkIndex;
            public int TotalChunks;
            /// <summary>
            /// Label computed when queued. The real pauses are decided from pasted asset counts.
            /// </summary>
            public int WaveIndex;
            public int TotalWaves;
        }

        private struct PlacedBuildRecord
        {
            /// <summary>
            /// Footprint later split into sectors when this build is cleared.
            /// </summary>
            public Bounds WorldBounds;
            /// <summary>
            /// Number of board Undo calls TryUndo issues for this build.
            /// </summary>
            public int PastedChunks;
            /// <summary>
            /// Subtracted from the live estimate when this build is undone.
            /// </summary>
            public int PastedAssets;
        }
    }
}
