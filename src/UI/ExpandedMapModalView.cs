/*
 * Builds and runs a resizable terrain-painting window entirely in code. BuildUi creates a toolbar,
 * a scrolling tool palette with context sub-panels, a map canvas and an info bar, and keeps
 * references to every widget it later restyles. Stroke, hover and zoom events from the
 * InteractiveMapCanvas feed handlers that apply brushes to the shared TerrainPaintOverlay. The
 * result is passed either to the owner's callbacks or to a local terrain regeneration and preview
 * redraw. Settings changes, undo/redo and layer clears all end in a rebuild request; during drag
 * strokes it is throttled and later flushed at stroke end, on disable and before board generation.
 * The Sync methods repaint controls from state under the _suppressCallbacks guard, so state can
 * change and be shown again without UI callbacks writing values back.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using TMPro;
using TSTerrainGenerator.Core;
using TSTerrainGenerator.TaleSpire;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TSTerrainGenerator.UI
{
    /// <summary>
    /// Unity component that owns the editor window's widget tree, brush state and preview texture;
    /// Initialize or OnModalOpened must run before strokes do anything, since the stroke handlers
    /// return early while settings or overlay are null.
    /// </summary>
    public sealed class ExpandedMapModalView : MonoBehaviour
    {
        public static readonly Vector2 DefaultWindowSize = new Vector2(960f, 760f);
        /// <summary>
        /// MinWindowSize and MaxWindowSize are handed to the resize grip in BuildResizeCorner and
        /// bound how far the user can drag the window corner.
        /// </summary>
        public static readonly Vector2 MinWindowSize = new Vector2(700f, 540f);
        public static readonly Vector2 MaxWindowSize = new Vector2(1500f, 980f);

        /// <summary>
        /// Initialize never leaves these two null: missing settings are replaced by defaults and a
        /// missing overlay by one sized to the settings grid.
        /// </summary>
        private TerrainGenSettings _settings;
        private TerrainPaintOverlay _paintOverlay;
        private ManualLogSource _logger;
        /// <summary>
        /// Owner callbacks; every one may be null, and each call site falls back to local behaviour
        /// (local regeneration, local language switch, direct board placement) when its callback is
        /// absent.
        /// </summary>
        private Action _onCloseRequested;
        private Action _onPaintOverlayMutated;
        private Action<PreviewRenderMode> _onPreviewModeChanged;
        private Action _onGenerateOnBoardRequested;
        private Action _onSettingsMutated;
        private Action _onToggleLanguage;

        /// <summary>
        /// Last terrain shown; read for hover info, flatten height sampling and lake detection, and
        /// regenerated locally when no owner callback handles rebuilds.
        /// </summary>
        private TerrainGenerationResult _currentResult;
        /// <summary>
        /// Texture supplied by the owner and only displayed here, never destroyed by this class.
        /// </summary>
        private Texture2D _sharedTexture;
        /// <summary>
        /// Texture this view creates when no shared texture is given; reused while the grid size
        /// stays the same and destroyed in OnDestroy or when the size changes.
        /// </summary>
        private Texture2D _ownedPreviewTexture;

        private ScrollRect _paletteScroll;
        private bool _uiBuilt;
        /// <summary>
        /// Set while code pushes values into sliders and toggles, so their change callbacks return
        /// at once instead of writing the same values back into settings or brush state.
        /// </summary>
        private bool _suppressCallbacks;
        /// <summary>
        /// Pending throttled rebuild: set by RequestOverlayRebuild when the 0.045 s window has not
        /// passed yet, and cleared by Update, OnDisable, HandleStrokeEnd or board generation when
        /// they flush it.
        /// </summary>
        private bool _rebuildDirty;
        /// <summary>
        /// Unscaled time before which a non-immediate rebuild request only marks the overlay dirty
        /// instead of rebuilding.
        /// </summary>
        private float _nextRebuildTime;

        private PaintToolMode _activeTool = PaintToolMode.None;
        private WaterBrushType _activeWaterType = WaterBrushType.River;
        private PreviewRenderMode _previewMode;
        private BiomeId _selectedPaintBiome;
        private PropCategory _selectedPropCategory;

        /// <summary>
        /// Radius is kept in half-cell steps between 1 and 16 by SetBrushRadius and the radius
        /// slider callback.
        /// </summary>
        private float _brushRadiusCells = 3f;
        /// <summary>
        /// Strength stays between 0.1 and 1; the slider shows it as a percentage, for example 0.6
        /// as 60%.
        /// </summary>
        private float _brushStrength01 = 0.6f;

        /// <summary>
        /// Flatten target as a 0–1 fraction of the height range, replaced by the clicked cell's
        /// normalized height when auto-pick is on.
        /// </summary>
        private float _flattenTargetNorm01 = 0.5f;
        private bool _flattenAutoPickOnClick = true;
        /// <summary>
        /// short.MinValue marks that the current lake stroke did not start on an existing lake
        /// cell; otherwise it holds that lake's elevation step and is passed with every brush
        /// application of the stroke.
        /// </summary>
        private short _lakeTargetStep = short.MinValue;

        private TextMeshProUGUI _zoomPercentLabel;
        private StyledButton _prevModeReliefBtn;
        private StyledButton _prevModeHeightBtn;
        private StyledButton _prevModeBiomeBtn;
        private StyledButton _showPropsPreviewBtn;
        private StyledButton _undoBtn;
        private StyledButton _redoBtn;

        /// <summary>
        /// Filled during BuildUi and cleared on language rebuild; the Sync methods walk these
        /// dictionaries to restyle whichever buttons currently exist.
        /// </summary>
        private readonly Dictionary<PaintToolMode, StyledButton> _toolButtons = new Dictionary<PaintToolMode, StyledButton>();
        private readonly Dictionary<PaintToolMode, Image> _toolAccentStrips = new Dictionary<PaintToolMode, Image>();
        private GameObject _roadStyleCard;
        private readonly Dictionary<RoadType, StyledButton> _roadTypeButtons = new Dictionary<RoadType, StyledButton>();
        private readonly Dictionary<RoadMaterial, StyledButton> _roadMaterialButtons = new Dictionary<RoadMaterial, StyledButton>();
        private TextMeshProUGUI _roadMaterialDescLabel;

        private GameObject _waterTypeCard;
        private readonly Dictionary<WaterBrushType, StyledButton> _waterTypeButtons = new Dictionary<WaterBrushType, StyledButton>();
        private LabeledSliderControl _editorShoreBlendSlider;
        private StyledButton _editorShoreTilesToggleBtn;

        private GameObject _biomePickerCard;
        private readonly Dictionary<BiomeId, StyledButton> _biomeSwatchButtons = new Dictionary<BiomeId, StyledButton>();
        private TextMeshProUGUI _selectedBiomeLabel;

        private GameObject _propPickerCard;
        private readonly Dictionary<PropCategory, StyledButton> _propCategoryButtons = new Dictionary<PropCategory, StyledButton>();
        private TextMeshProUGUI _propLimitReadoutLabel;

        private LabeledSliderControl _radiusSlider;
        private LabeledSliderControl _strengthSlider;
        private GameObject _flattenOptionsGroup;
        private LabeledSliderControl _flattenTargetSlider;
        private StyledButton _flattenAutoPickBtn;

        private TextMeshProUGUI _editsSummaryLabel;
        private StyledButton _clearHeightsBtn;
        private StyledButton _clearBiomesBtn;
        private StyledButton _clearWaterBtn;
        private StyledButton _clearRoadsBtn;
        private StyledButton _clearPropsBtn;
        private StyledButton _clearAllBtn;

        private StyledButton _generateOnBoardBtn;
        private TextMeshProUGUI _buildStatusLabel;

        private InteractiveMapCanvas _mapCanvas;
        private TextMeshProUGUI _cursorInfoLabel;

        public PaintToolMode ActiveTool => _activeTool;
        public PreviewRenderMode PreviewMode => _previewMode;
        public WaterBrushType ActiveWaterType => _activeWaterType;
        public PropCategory SelectedPropCategory => _selectedPropCategory;
        public InteractiveMapCanvas MapCanvas => _mapCanvas;

        /// <summary>
        /// Stores settings, overlay, logger and callbacks, builds the widget tree only on the first
        /// call, then resyncs every control; calling it again swaps in new state and callbacks
        /// without rebuilding the UI.
        /// </summary>
        public void Initialize(
            TerrainGenSettings settings,
            TerrainPaintOverlay paintOverlay,
            ManualLogSource logger,
            Action onCloseRequested,
            Action onPaintOverlayMutated,
            Action<PreviewRenderMode> onPreviewModeChanged = null,
            Action onGenerateOnBoardRequested = null,
            Action onSettingsMutated = null,
            Action onToggleLanguage = null)
        {
            // A null settings object is replaced with defaults, and the replacement overlay takes
            // its grid size from those settings, so the order of these two lines matters.
            _settings = settings ?? new TerrainGenSettings();
            _paintOverlay = paintOverlay ?? new TerrainPaintOverlay(_settings.GridWidth2x2, _settings.GridDepth2x2);
            _logger = logger;
            _onCloseRequested = onCloseRequested;
            _onPaintOverlayMutated = onPaintOverlayMutated;
            _onPreviewModeChanged = onPreviewModeChanged;
            _onGenerateOnBoardRequested = onGenerateOnBoardRequested;
            _onSettingsMutated = onSettingsMutated;
            _onToggleLanguage = onToggleLanguage;

            if (!_uiBuilt)
            {
                BuildUi();
            }
            SyncAllControls();
        }

        /// <summary>
        /// Rebuilds the whole widget tree so that every label built with Loc.Tr is created again in
        /// the current language, while keeping zoom, pan, palette scroll, tool and brush state.
        /// </summary>
        public void RebuildForLanguageChange()
        {
            if (!_uiBuilt) return;

            RectTransform rootRt = GetComponent<RectTransform>();
            // Without a RectTransform there is no child tree to tear down, so nothing is rebuilt.
            if (rootRt == null) return;

            // View state is read from the old canvas before it is destroyed, and applied to the
            // new canvas after its texture is set.
            float savedZoom = _mapCanvas != null ? _mapCanvas.Zoom : 1f;
            Vector2 savedPan = _mapCanvas != null ? _mapCanvas.PanOffset : Vector2.zero;
            float savedPaletteScrollY = _paletteScroll != null ? _paletteScroll.verticalNormalizedPosition : 1f;

            // Handlers are detached from the old canvas before it is destroyed;
            // BuildRightMapWorkspace subscribes the new canvas again, so without this step the
            // handlers would stay attached to a canvas that is going away.
            if (_mapCanvas != null)
            {
                _mapCanvas.OnStrokeBegin -= HandleStrokeBegin;
                _mapCanvas.OnStrokeSegment -= HandleStrokeSegment;
                _mapCanvas.OnStrokeEnd -= HandleStrokeEnd;
                _mapCanvas.OnHoverCellChanged -= HandleHoverCellChanged;
                _mapCanvas.OnZoomChanged -= HandleZoomChanged;
                _mapCanvas = null;
            }

            // Drops references to buttons about to be destroyed, so the Sync methods only touch
            // widgets of the new tree.
            _toolButtons.Clear();
            _toolAccentStrips.Clear();
            _roadTypeButtons.Clear();
            _roadMaterialButtons.Clear();
            _waterTypeButtons.Clear();
            _biomeSwatchButtons.Clear();
            _propCategoryButtons.Clear();

            // Walks children from last to first because detaching a child shifts the indices of
            // those after it. Children are detached before Destroy, which Unity defers to the end
            // of the frame, so the old widgets are out of the layout when the new tree is built
            // and measured below.
            for (int i = rootRt.childCount - 1; i >= 0; i--)
            {
                Transform child = rootRt.GetChild(i);
                child.SetParent(null, false);
                UnityEngine.Object.Destroy(child.gameObject);
            }

            BuildUi();

            // The new canvas starts empty, so the last terrain is shown again, from the shared
            // texture when one exists, otherwise from a freshly rendered owned texture.
            if (_currentResult != null && _mapCanvas != null)
            {
                Texture2D displayTex = _sharedTexture ?? RenderOwnedPreviewTexture(_currentResult, _previewMode);
                _mapCanvas.SetTexture(displayTex, _currentResult.Width2x2, _currentResult.Depth2x2);
                _mapCanvas.RestoreViewState(savedZoom, savedPan);
            }

            // The newly built controls start at their build-time defaults, so all control and
            // settings visuals are repainted from the kept state.
            SyncAllControls();
            SyncSettingsUI();
            // Passing -1, -1 and false shows the map summary line, because the pointer position on
            // the new canvas is not known yet.
            UpdateCursorInfoBar(-1, -1, false);
            UpdateBoardStatusIfIdle();
            // The layout is forced first so the scroll content has its real height; only then does
            // the saved normalized scroll position land at the same place.
            LayoutRebuilder.ForceRebuildLayoutImmediate(rootRt);
            if (_paletteScroll != null)
            {
                _paletteScroll.verticalNormalizedPosition = savedPaletteScrollY;
            }
        }

        /// <summary>
        /// Repaints only the controls backed by TerrainGenSettings (road style, water options,
        /// props toggle, prop cap, flatten label), for use after settings change elsewhere.
        /// </summary>
        public void SyncSettingsUI()
        {
            if (!_uiBuilt || _settings == null) return;
            // The previous flag value is saved and restored in finally, so a call nested inside
            // another suppressed block does not turn suppression off early, and an exception
            // cannot leave it stuck on.
            bool savedSuppress = _suppressCallbacks;
            _suppressCallbacks = true;
            try
            {
                SyncRoadStyleVisuals();
                SyncWaterSettingsVisuals();
                SyncShowPropsToggleVisual();
                SyncPropLimitReadout();
                RefreshFlattenTargetLabel();
            }
            finally
            {
                _suppressCallbacks = savedSuppress;
            }
        }

        /// <summary>
        /// Entry point when the window is shown: builds the UI if needed, moves the window in front
        /// of its siblings, applies an optional starting tool, then shows the given terrain.
        /// </summary>
        public void OnModalOpened(TerrainGenerationResult currentResult, Texture2D sharedTexture = null,
            PreviewRenderMode? previewMode = null, PaintToolMode? initialTool = null)
        {
            if (!_uiBuilt)
            {
                BuildUi();
            }
            // Later siblings in a Unity UI hierarchy are drawn on top, so this keeps the editor
            // above other panels under the same parent.
            transform.SetAsLastSibling();

            if (initialTool.HasValue) SetActiveTool(initialTool.Value);
            SyncSettingsUI();
            RefreshFromTerrain(currentResult, sharedTexture, previewMode);
            // Replaces any status text with the board/GM state reported by TaleSpireTerrainBridge.
            UpdateBoardStatusIfIdle();
        }

        /// <summary>
        /// Replaces the displayed terrain and texture, optionally changes the preview mode, then
        /// updates edit counters, settings visuals and the cursor bar; a null result keeps the
        /// canvas texture as it was.
        /// </summary>
        public void RefreshFromTerrain(TerrainGenerationResult result, Texture2D sharedTexture = null,
            PreviewRenderMode? previewMode = null)
        {
            if (!_uiBuilt)
            {
                BuildUi();
            }

            _currentResult = result;
            // A null shared texture here switches display to the owned texture path for this and
            // later redraws.
            _sharedTexture = sharedTexture;

            if (previewMode.HasValue)
            {
                _previewMode = previewMode.Value;
                UpdatePreviewModeHighlights();
            }

            // With a shared texture it is used as is; otherwise the owned texture is rendered from
            // the result in the current preview mode.
            if (_currentResult != null && _mapCanvas != null)
            {
                Texture2D displayTex = _sharedTexture ?? RenderOwnedPreviewTexture(_currentResult, _previewMode);
                _mapCanvas.SetTexture(displayTex, _currentResult.Width2x2, _currentResult.Depth2x2);
            }

            SyncOverlayButtonsAndSummary();
            SyncSettingsUI();
            // Hover coordinates are used only while the pointer is over the canvas; otherwise -1
            // selects the summary text, and the third argument is also false when the hover cell
            // is -1.
            UpdateCursorInfoBar(_mapCanvas != null && _mapCanvas.IsPointerInside ? _mapCanvas.HoverGridX : -1,
                               _mapCanvas != null && _mapCanvas.IsPointerInside ? _mapCanvas.HoverGridZ : -1,
                               _mapCanvas != null && _mapCanvas.IsPointerInside && _mapCanvas.HoverGridX >= 0);
        }

        /// <summary>
        /// Changing the tool also shows or hides the tool's sub-panels and updates the canvas brush
        /// outline through SyncToolSelectionVisuals.
        /// </summary>
        public void SetActiveTool(PaintToolMode tool)
        {
            _activeTool = tool;
            SyncToolSelectionVisuals();
        }

        /// <summary>
        /// Switches the preview mode and highlights its button. When the owner callback exists and
        /// notifying is requested, redrawing is left to that callback. Otherwise the owned texture
        /// is rendered again, but only when no shared texture is in use, since a shared texture
        /// cannot be re-rendered here.
        /// </summary>
        public void SetPreviewMode(PreviewRenderMode mode, bool notifyCallback = true)
        {
            _previewMode = mode;
            UpdatePreviewModeHighlights();

            if (notifyCallback && _onPreviewModeChanged != null)
            {
                _onPreviewModeChanged(mode);
            }
            else if (_currentResult != null && _sharedTexture == null && _mapCanvas != null)
            {
                Texture2D displayTex = RenderOwnedPreviewTexture(_currentResult, _previewMode);
                _mapCanvas.SetTexture(displayTex, _currentResult.Width2x2, _currentResult.Depth2x2);
            }
        }

        /// <summary>
        /// Does nothing before the quick-build card exists; a null text is shown as an empty label.
        /// </summary>
        public void SetStatus(string text, Color color)
        {
            if (_buildStatusLabel == null) return;
            _buildStatusLabel.text = text ?? string.Empty;
            _buildStatusLabel.color = color;
        }

        /// <summary>
        /// The host's hide notification: flushes a pending throttled rebuild before the window goes inactive.
        /// </summary>
        public void OnModalHidden() => OnDisable();

        /// <summary>
        /// Update stops running on a disabled component, so a pending throttled rebuild is flushed
        /// here rather than being left for a later frame.
        /// </summary>
        private void OnDisable()
        {
            if (_rebuildDirty)
            {
                _rebuildDirty = false;
                TriggerOverlayRebuildNow();
            }
        }

        /// <summary>
        /// Detaches the same five handlers attached in BuildRightMapWorkspace and destroys the
        /// owned texture; textures created in code stay in memory until destroyed. The shared
        /// texture is left alone.
        /// </summary>
        private void OnDestroy()
        {
            if (_mapCanvas != null)
            {
                _mapCanvas.OnStrokeBegin -= HandleStrokeBegin;
                _mapCanvas.OnStrokeSegment -= HandleStrokeSegment;
                _mapCanvas.OnStrokeEnd -= HandleStrokeEnd;
                _mapCanvas.OnHoverCellChanged -= HandleHoverCellChanged;
                _mapCanvas.OnZoomChanged -= HandleZoomChanged;
            }

            if (_ownedPreviewTexture != null)
            {
                UnityEngine.Object.Destroy(_ownedPreviewTexture);
                _ownedPreviewTexture = null;
            }
        }

        /// <summary>
        /// Completes throttled rebuilds once their time window has passed, then polls keyboard
        /// shortcuts every frame.
        /// </summary>
        private void Update()
        {
            // Example: a request at t = 1.020 after a rebuild at 1.000 (next time 1.045) only
            // marks the overlay dirty; the first frame at or after 1.045 rebuilds here.
            if (_rebuildDirty && Time.unscaledTime >= _nextRebuildTime)
            {
                _rebuildDirty = false;
                TriggerOverlayRebuildNow();
            }

            HandleEditorHotkeys();
        }

        /// <summary>
        /// Keyboard shortcuts: Ctrl+Z undo, Ctrl+Shift+Z or Ctrl+Y redo, and [ and ] to change the
        /// brush radius when Ctrl is not held.
        /// </summary>
        private void HandleEditorHotkeys()
        {
            // Shortcuts are skipped while the window is inactive or a text field has focus, so
            // typing brackets or pressing Ctrl+Z in an input field does not touch the map.
            if (!gameObject.activeInHierarchy || IsAnyInputFocused()) return;

            bool ctrlHeld = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool shiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

            // Shift is checked inside the Ctrl+Z branch, so Ctrl+Shift+Z redoes instead of
            // undoing; the return keeps one key press from also reaching the radius keys.
            if (ctrlHeld && Input.GetKeyDown(KeyCode.Z))
            {
                if (shiftHeld)
                    HandleRedoClicked();
                else
                    HandleUndoClicked();
                return;
            }
            if (ctrlHeld && Input.GetKeyDown(KeyCode.Y))
            {
                HandleRedoClicked();
                return;
            }

            if (!ctrlHeld)
            {
                // Steps are half a cell at small radii and one cell above. Traced: at radius 3, [
                // gives 2.5 and ] gives 4; at radius 2.5, [ gives 2 and ] gives 3; at radius 4, [
                // gives 3.
                float step = _brushRadiusCells < 3f ? 0.5f : 1f;
                if (Input.GetKeyDown(KeyCode.LeftBracket))
                {
                    SetBrushRadius(_brushRadiusCells - (_brushRadiusCells <= 3f ? 0.5f : 1f));
                }
                else if (Input.GetKeyDown(KeyCode.RightBracket))
                {
                    SetBrushRadius(_brushRadiusCells + step);
                }
            }
        }

        /// <summary>
        /// Rounds to the nearest half cell and clamps to 1–16, for example 2.7 → round(5.4) = 5 →
        /// 2.5, and 17 → 16. An unchanged value returns early without touching the slider or
        /// preview.
        /// </summary>
        private void SetBrushRadius(float radiusCells)
        {
            float rounded = Mathf.Clamp(Mathf.Round(radiusCells * 2f) * 0.5f, 1f, 16f);
            if (Mathf.Abs(rounded - _brushRadiusCells) < 0.01f) return;
            _brushRadiusCells = rounded;

            if (_radiusSlider != null)
            {
                // The slider is moved without notify and its label written directly, under
                // suppression, so the slider callback does not round and store the value a second
                // time.
                bool saved = _suppressCallbacks;
                _suppressCallbacks = true;
                _radiusSlider.Slider.SetValueWithoutNotify(_brushRadiusCells);
                _radiusSlider.ValueLabel.text = FormatRadiusLabel(_brushRadiusCells);
                _suppressCallbacks = saved;
            }
            UpdateCanvasBrushPreview();
        }

        /// <summary>
        /// _uiBuilt is set before building so the public entry points do not start a second build.
        /// The resize grip is added last; it ignores layout and sits over the bottom-right corner.
        /// </summary>
        private void BuildUi()
        {
            _uiBuilt = true;
            RectTransform rootRt = GetComponent<RectTransform>();

            UiFactory.AddBackground(gameObject, UiTheme.WindowBg, raycastTarget: true);
            UiFactory.AddBorder(gameObject, UiTheme.BorderGold, 1.5f);
            UiFactory.AddVerticalLayout(
                gameObject,
                spacing: 5f,
                padding: new RectOffset(6, 6, 6, 6),
                childAlignment: TextAnchor.UpperLeft,
                childForceExpandWidth: true,
                childForceExpandHeight: false);

            BuildTopToolbar(rootRt);
            BuildWorkspaceBody(rootRt);
            BuildResizeCorner(rootRt);
        }

        /// <summary>
        /// Builds the 32-px title bar: title, zoom controls, preview-mode buttons, props toggle,
        /// undo/redo, language switch and close button, in left-to-right order.
        /// </summary>
        private void BuildTopToolbar(RectTransform parent)
        {
            RectTransform toolbar = UiFactory.CreateRect("EditorTopToolbar", parent);
            UiFactory.AddBackground(toolbar.gameObject, UiTheme.TitleBarBg, raycastTarget: true);
            UiFactory.AddBorder(toolbar.gameObject, UiTheme.BorderSubtle);
            UiFactory.FixHeight(toolbar.gameObject, 32f);
            UiFactory.AddHorizontalLayout(toolbar.gameObject, spacing: 3f, padding: new RectOffset(8, 6, 3, 3), childAlignment: TextAnchor.MiddleLeft, childForceExpandWidth: false, childForceExpandHeight: false);

            // Dragging the toolbar moves the whole window, because the drag handle targets the
            // root RectTransform.
            WindowDragHandle dragHandle = toolbar.gameObject.AddComponent<WindowDragHandle>();
            dragHandle.TargetWindow = GetComponent<RectTransform>();

            TextMeshProUGUI title = UiFactory.CreateLabel(
                toolbar,
                Loc.Tr("TERRAIN MAP EDITOR — ZOOM & BRUSHES", "КАРТА-РЕДАКТОР ЛАНДШАФТА — УВЕЛИЧЕНИЕ И КИСТИ"),
                size: 11.5f,
                color: UiTheme.TextPrimary,
                bold: true,
                alignment: TextAlignmentOptions.MidlineLeft,
                wrap: false,
                styleCategory: "EditorWindowTitle");
            UiFactory.SetLayout(title.gameObject, 80f, -1f, 1f, 24f, 24f, 0f);

            // The null-conditional calls leave zoom buttons inert while no canvas exists, for
            // example during a language rebuild.
            StyledButton zoomOutBtn = UiFactory.CreateButton(toolbar, "−", UiTheme.BtnDefault, UiTheme.TextPrimary, 13f, () => _mapCanvas?.ZoomOut(), true, TextAlignmentOptions.Center, name: "ZoomOutBtn");
            UiFactory.FixSize(zoomOutBtn.GameObject, 22f, 24f);

            _zoomPercentLabel = UiFactory.CreateLabel(toolbar, "100%", size: 10.5f, color: UiTheme.Gold, bold: true, alignment: TextAlignmentOptions.Center, wrap: false, styleCategory: "ZoomPercentLabel");
            UiFactory.FixSize(_zoomPercentLabel.gameObject, 38f, 24f);

            StyledButton zoomInBtn = UiFactory.CreateButton(toolbar, "+", UiTheme.BtnDefault, UiTheme.TextPrimary, 13f, () => _mapCanvas?.ZoomIn(), true, TextAlignmentOptions.Center, name: "ZoomInBtn");
            UiFactory.FixSize(zoomInBtn.GameObject, 22f, 24f);

            StyledButton resetViewBtn = UiFactory.CreateButton(toolbar, Loc.Tr("Reset View", "Сброс вида"), UiTheme.BtnSubtle, UiTheme.TextSecondary, 9.5f, () => _mapCanvas?.ResetView(), false, TextAlignmentOptions.Center, name: "ResetViewBtn");
            UiFactory.FixSize(resetViewBtn.GameObject, 68f, 24f);

            CreateToolbarSeparator(toolbar);

            // Each preview-mode button calls SetPreviewMode with notification on, so the owner
            // callback, when set, decides how to redraw.
            _prevModeReliefBtn = UiFactory.CreateButton(toolbar, Loc.Tr("Relief + Biomes", "Рельеф + Биомы"), UiTheme.BtnActiveTab, UiTheme.Gold, 9.5f, () => SetPreviewMode(PreviewRenderMode.BiomeAndRelief), true, TextAlignmentOptions.Center, name: "ModeReliefBtn");
            UiFactory.FixSize(_prevModeReliefBtn.GameObject, 96f, 24f);

            _prevModeHeightBtn = UiFactory.CreateButton(toolbar, Loc.Tr("Height", "Высоты"), UiTheme.BtnSubtle, UiTheme.TextSecondary, 9.5f, () => SetPreviewMode(PreviewRenderMode.Heightmap), false, TextAlignmentOptions.Center, name: "ModeHeightBtn");
            UiFactory.FixSize(_prevModeHeightBtn.GameObject, 48f, 24f);

            _prevModeBiomeBtn = UiFactory.CreateButton(toolbar, Loc.Tr("Biomes", "Биомы"), UiTheme.BtnSubtle, UiTheme.TextSecondary, 9.5f, () => SetPreviewMode(PreviewRenderMode.BiomeMask), false, TextAlignmentOptions.Center, name: "ModeBiomeBtn");
            UiFactory.FixSize(_prevModeBiomeBtn.GameObject, 48f, 24f);

            // Flips the props-on-preview setting, relabels the toggle, then notifies so the
            // preview is regenerated with or without props; while callbacks are suppressed or
            // settings are missing, the click is ignored.
            _showPropsPreviewBtn = UiFactory.CreateButton(toolbar, Loc.Tr("[✓] Props", "[✓] Детали"), UiTheme.BtnActiveTab, UiTheme.Gold, 9.5f, () =>
            {
                if (_suppressCallbacks || _settings == null) return;
                _settings.ShowPropsOnPreview = !_settings.ShowPropsOnPreview;
                SyncShowPropsToggleVisual();
                NotifySettingsMutated();
            }, true, TextAlignmentOptions.Center, name: "TogglePropsPreviewBtn");
            UiFactory.FixSize(_showPropsPreviewBtn.GameObject, 72f, 24f);

            CreateToolbarSeparator(toolbar);

            _undoBtn = UiFactory.CreateButton(toolbar, "↩", UiTheme.BtnDefault, UiTheme.TextPrimary, 12.5f, HandleUndoClicked, true, TextAlignmentOptions.Center, name: "PaintUndoBtn");
            UiFactory.FixSize(_undoBtn.GameObject, 24f, 24f);

            _redoBtn = UiFactory.CreateButton(toolbar, "↪", UiTheme.BtnDefault, UiTheme.TextPrimary, 12.5f, HandleRedoClicked, true, TextAlignmentOptions.Center, name: "PaintRedoBtn");
            UiFactory.FixSize(_redoBtn.GameObject, 24f, 24f);

            CreateToolbarSeparator(toolbar);

            // The current language is shown in bold highlight and the other dimmed, using
            // TextMeshPro rich-text tags; the label is fixed at build time and renewed by the
            // rebuild after each switch.
            string langLabel = Loc.IsEn ? "🌐 <b><color=#F0C362>EN</color></b> <color=#8A95AA>| RU</color>" : "🌐 <color=#8A95AA>EN |</color> <b><color=#F0C362>RU</color></b>";
            StyledButton langBtn = UiFactory.CreateButton(toolbar, langLabel, UiTheme.BtnActiveTab, UiTheme.TextPrimary, 10f, HandleLanguageToggleClicked, false, TextAlignmentOptions.Center, name: "EditorLangSwitchBtn");
            UiFactory.AddBorder(langBtn.GameObject, UiTheme.BorderGold, 1f);
            UiFactory.FixSize(langBtn.GameObject, 70f, 24f);

            StyledButton closeBtn = UiFactory.CreateButton(toolbar, "✕", UiTheme.BtnDanger, UiTheme.TextPrimary, 13f, () => _onCloseRequested?.Invoke(), true, TextAlignmentOptions.Center, name: "EditorCloseBtn");
            UiFactory.FixSize(closeBtn.GameObject, 26f, 24f);
        }

        /// <summary>
        /// With an owner callback the owner performs the switch; otherwise the language is flipped
        /// locally, stored in settings and the UI rebuilt, because Loc.Tr picks its string only
        /// when each widget is built.
        /// </summary>
        private void HandleLanguageToggleClicked()
        {
            if (_onToggleLanguage != null)
            {
                _onToggleLanguage.Invoke();
            }
            else
            {
                Loc.Current = Loc.IsEn ? UiLanguage.Russian : UiLanguage.English;
                if (_settings != null) _settings.Language = Loc.Current;
                RebuildForLanguageChange();
            }
        }

        private static void CreateToolbarSeparator(Transform parent)
        {
            RectTransform sep = UiFactory.CreateRect("ToolbarSep", parent);
            UiFactory.AddBackground(sep.gameObject, UiTheme.BorderSubtle, raycastTarget: false);
            UiFactory.FixSize(sep.gameObject, 1f, 18f);
        }

        /// <summary>
        /// Horizontal body holding the fixed-width palette on the left and the flexible map
        /// workspace on the right, with a minimum height of 240.
        /// </summary>
        private void BuildWorkspaceBody(RectTransform parent)
        {
            RectTransform body = UiFactory.CreateRect("WorkspaceBody", parent);
            UiFactory.SetLayout(body.gameObject, -1f, -1f, 1f, 240f, -1f, 1f);
            UiFactory.AddHorizontalLayout(body.gameObject, spacing: 6f, childAlignment: TextAnchor.UpperLeft, childForceExpandWidth: false, childForceExpandHeight: true);

            BuildLeftToolPalette(body);
            BuildRightMapWorkspace(body);
        }

        /// <summary>
        /// The palette is fixed at 268 px wide. Its cards live inside a vertical scroll view,
        /// except the quick-build card, which is added to the outer column so the generate button
        /// stays visible at any scroll position.
        /// </summary>
        private void BuildLeftToolPalette(RectTransform parent)
        {
            RectTransform left = UiFactory.CreateRect("LeftToolPalette", parent);
            UiFactory.AddBackground(left.gameObject, UiTheme.SidebarBg);
            UiFactory.AddBorder(left.gameObject, UiTheme.BorderSubtle);
            UiFactory.SetLayout(left.gameObject, 268f, 268f, 0f, -1f, -1f, 1f);
            UiFactory.AddVerticalLayout(left.gameObject, spacing: 4f, padding: new RectOffset(3, 3, 3, 3), childAlignment: TextAnchor.UpperLeft, childForceExpandWidth: true, childForceExpandHeight: false);

            RectTransform scrollHost = UiFactory.CreateRect("PaletteScrollHost", left);
            UiFactory.SetLayout(scrollHost.gameObject, -1f, -1f, 1f, 140f, -1f, 1f);
            _paletteScroll = UiFactory.CreateVerticalScrollView(scrollHost, out RectTransform contentRoot, "ToolPaletteScroll");
            UiFactory.Stretch(_paletteScroll.GetComponent<RectTransform>(), 0f, 0f, 0f, 0f);

            // Card order here is the order they stack in the scroll view; the road, water, biome
            // and prop cards are shown or hidden by SyncToolSelectionVisuals depending on the
            // active tool.
            BuildToolsCard(contentRoot);
            BuildRoadStyleSubPanel(contentRoot);
            BuildWaterTypeSubPanel(contentRoot);
            BuildBiomePickerSubPanel(contentRoot);
            BuildPropPickerSubPanel(contentRoot);
            BuildBrushParamsCard(contentRoot);
            BuildClearLayersCard(contentRoot);
            BuildPinnedQuickBuildCard(left);
        }

        /// <summary>
        /// Builds the full-width Inspect/Pan button (tool None, which makes the stroke handlers
        /// ignore the mouse) and six paired rows of paint and erase tools.
        /// </summary>
        private void BuildToolsCard(RectTransform parent)
        {
            RectTransform card = UiFactory.CreateCard(parent, UiTheme.CardBg, spacing: 3f, padding: new RectOffset(6, 6, 5, 5), name: "ToolsCard");
            UiFactory.FixHeight(UiFactory.CreateLabel(card, Loc.Tr("BRUSH TOOL", "ИНСТРУМЕНТ КИСТИ"), 10.5f, UiTheme.Gold, true, alignment: TextAlignmentOptions.MidlineLeft, wrap: true, styleCategory: "Label").gameObject, 15f);

            AddToolToggleButton(card, PaintToolMode.None, Loc.Tr("👁 Inspect / Pan", "👁 Просмотр / Навигация"), fullWidth: true);

            AddToolPairRow(card, PaintToolMode.HeightRaise, Loc.Tr("⬆ Raise", "⬆ Поднять"), PaintToolMode.HeightLower, Loc.Tr("⬇ Lower", "⬇ Опустить"), "ToolRow_Height1");
            AddToolPairRow(card, PaintToolMode.HeightFlatten, Loc.Tr("═ Flatten", "═ Выровнять"), PaintToolMode.HeightSmooth, Loc.Tr("〰 Smooth", "〰 Сгладить"), "ToolRow_Height2");
            AddToolPairRow(card, PaintToolMode.BiomePaint, Loc.Tr("🌿 Paint Biome", "🌿 Кисть биома"), PaintToolMode.BiomeErase, Loc.Tr("🧹 Erase Biome", "🧹 Стереть биом"), "ToolRow_Biome");
            AddToolPairRow(card, PaintToolMode.WaterPaint, Loc.Tr("🌊 Paint Water", "🌊 Нарисовать воду"), PaintToolMode.WaterErase, Loc.Tr("✖ Erase Water", "✖ Стереть воду"), "ToolRow_Water");
            AddToolPairRow(card, PaintToolMode.RoadPaint, Loc.Tr("🛣 Paint Road", "🛣 Нарисовать дорогу"), PaintToolMode.RoadErase, Loc.Tr("✖ Erase Road", "✖ Стереть дорогу"), "ToolRow_Road");
            AddToolPairRow(card, PaintToolMode.PropPaint, Loc.Tr("🌲 Paint Props", "🌲 Кисть деталей"), PaintToolMode.PropErase, Loc.Tr("✖ Erase Props", "✖ Стереть детали"), "ToolRow_Props");
        }

        /// <summary>
        /// Two tool buttons sharing a 22-px row, each taking half the width through flexible
        /// layout.
        /// </summary>
        private void AddToolPairRow(Transform parent, PaintToolMode leftMode, string leftLabel, PaintToolMode rightMode, string rightLabel, string rowName)
        {
            RectTransform row = UiFactory.CreateRect(rowName, parent);
            UiFactory.AddHorizontalLayout(row.gameObject, spacing: 3f, childAlignment: TextAnchor.MiddleLeft, childForceExpandWidth: true, childForceExpandHeight: false);
            UiFactory.FixHeight(row.gameObject, 22f);

            AddToolToggleButton(row, leftMode, leftLabel, fullWidth: false);
            AddToolToggleButton(row, rightMode, rightLabel, fullWidth: false);
        }

        /// <summary>
        /// Creates one tool button that selects its tool when clicked and registers both the button
        /// and its accent strip under the tool mode, replacing any earlier entry for that mode.
        /// </summary>
        private void AddToolToggleButton(Transform parent, PaintToolMode mode, string label, bool fullWidth)
        {
            StyledButton btn = UiFactory.CreateButton(parent, label, UiTheme.BtnSubtle, UiTheme.TextPrimary, fullWidth ? 10.5f : 9.5f, () => SetActiveTool(mode), false, TextAlignmentOptions.MidlineLeft, name: $"ToolBtn_{mode}");
            if (fullWidth)
            {
                UiFactory.FixHeight(btn.GameObject, 22f);
            }
            else
            {
                UiFactory.SetLayout(btn.GameObject, flexibleWidth: 1f, minHeight: 22f, preferredHeight: 22f, flexibleHeight: 0f);
            }

            // A 3-px coloured strip pinned to the button's left edge, spanning its height less 3
            // px top and bottom; the label is pushed 8 px right so text does not cover it.
            RectTransform stripRt = UiFactory.CreateRect("AccentStrip", btn.GameObject.transform);
            stripRt.anchorMin = new Vector2(0f, 0f);
            stripRt.anchorMax = new Vector2(0f, 1f);
            stripRt.pivot = new Vector2(0f, 0.5f);
            stripRt.anchoredPosition = new Vector2(2f, 0f);
            stripRt.sizeDelta = new Vector2(3f, -6f);
            // The strip shows the brush colour the tool would paint with now;
            // UpdateToolAccentStrip recolours it when the selected biome, prop category or water
            // type changes.
            Image strip = UiFactory.AddBackground(stripRt.gameObject, GetCurrentToolBrushColor(mode));
            btn.Label.rectTransform.offsetMin = new Vector2(8f, 1f);
            btn.Label.rectTransform.offsetMax = new Vector2(-3f, -1f);

            _toolButtons[mode] = btn;
            _toolAccentStrips[mode] = strip;
        }

        /// <summary>
        /// Road sub-panel: three road-type preset buttons, then material buttons laid out two per
        /// row, then a description of the selected material.
        /// </summary>
        private void BuildRoadStyleSubPanel(RectTransform parent)
        {
            RectTransform card = UiFactory.CreateCard(parent, UiTheme.CardBg, spacing: 4f, padding: new RectOffset(6, 6, 5, 5), name: "RoadStyleSubPanel");
            _roadStyleCard = card.gameObject;

            UiFactory.FixHeight(UiFactory.CreateLabel(card, Loc.Tr("ROAD TYPE (PRESETS)", "ТИП ДОРОГИ (ПРЕСЕТЫ)"), 10.5f, UiTheme.Gold, true, alignment: TextAlignmentOptions.MidlineLeft, wrap: true, styleCategory: "Label").gameObject, 14f);

            RectTransform typeRow1 = UiFactory.CreateRect("RoadTypeRow1", card);
            UiFactory.AddHorizontalLayout(typeRow1.gameObject, spacing: 3f, childAlignment: TextAnchor.MiddleLeft, childForceExpandWidth: true, childForceExpandHeight: false);
            UiFactory.FixHeight(typeRow1.gameObject, 22f);
            AddRoadTypeButton(typeRow1, RoadType.Trail, Loc.Tr("Trail", "Тропинка"), false);
            AddRoadTypeButton(typeRow1, RoadType.CountryRoad, Loc.Tr("Country Road", "Просёлочная"), false);

            AddRoadTypeButton(card, RoadType.IntercityHighway, Loc.Tr("King's Highway", "Межгородской тракт"), fullWidth: true);

            UiFactory.FixHeight(UiFactory.CreateLabel(card, Loc.Tr("MEDIEVAL MATERIAL (2×2)", "СРЕДНЕВЕКОВЫЙ МАТЕРИАЛ (2×2)"), 10.5f, UiTheme.Gold, true, alignment: TextAlignmentOptions.MidlineLeft, wrap: true, styleCategory: "Label").gameObject, 14f);

            IReadOnlyList<RoadMaterialDef> materials = RoadCatalog.AllMaterials;
            RectTransform materialRow = null;
            // A new row is started on every even index, so materials fill rows in pairs; for
            // example five materials give rows 0, 1 and 2, with the last holding a single button.
            for (int i = 0; i < materials.Count; i++)
            {
                if (i % 2 == 0)
                {
                    materialRow = UiFactory.CreateRect($"EditorRoadMatRow_{i / 2}", card);
                    UiFactory.AddHorizontalLayout(materialRow.gameObject, spacing: 3f, childAlignment: TextAnchor.MiddleLeft, childForceExpandWidth: true, childForceExpandHeight: false);
                    UiFactory.FixHeight(materialRow.gameObject, 22f);
                }

                RoadMaterialDef def = materials[i];
                // Copied into a variable declared inside the loop body so each button's lambda
                // captures its own material rather than the last one.
                RoadMaterial matId = def.Id;
                // Selecting a material writes it into settings, rehighlights the road buttons and
                // description, then requests a rebuild or settings notification.
                StyledButton btn = UiFactory.CreateButton(materialRow, def.NameRu, UiTheme.BtnSubtle, UiTheme.TextPrimary, 9.5f, () =>
                {
                    if (_suppressCallbacks || _settings == null) return;
                    _settings.RoadMaterial = matId;
                    SyncRoadStyleVisuals();
                    NotifySettingsMutated();
                }, true, TextAlignmentOptions.MidlineLeft, name: $"EditorRoadMatBtn_{matId}");
                UiFactory.SetLayout(btn.GameObject, flexibleWidth: 1f, minHeight: 22f, preferredHeight: 22f, flexibleHeight: 0f);

                RectTransform swatchRt = UiFactory.CreateRect("Swatch", btn.GameObject.transform);
                swatchRt.anchorMin = new Vector2(0f, 0f);
                swatchRt.anchorMax = new Vector2(0f, 1f);
                swatchRt.pivot = new Vector2(0f, 0.5f);
                swatchRt.anchoredPosition = new Vector2(2f, 0f);
                swatchRt.sizeDelta = new Vector2(4f, -6f);
                UiFactory.AddBackground(swatchRt.gameObject, ToUnityColor(def.PreviewColor));
                btn.Label.rectTransform.offsetMin = new Vector2(9f, 1f);
                btn.Label.rectTransform.offsetMax = new Vector2(-3f, -1f);

                _roadMaterialButtons[matId] = btn;
            }

            // Starts empty and is filled by SyncRoadStyleVisuals with the selected material's name
            // and tile summary.
            _roadMaterialDescLabel = UiFactory.CreateLabel(card, string.Empty, 9.5f, UiTheme.TextSecondary, false, alignment: TextAlignmentOptions.TopLeft, wrap: true, styleCategory: "EditorRoadMatDesc");
            UiFactory.FixHeight(_roadMaterialDescLabel.gameObject, 28f);
        }

        /// <summary>
        /// Applies the settings' preset for this road type, then rehighlights from settings, so the
        /// highlighted type and material reflect whatever the preset left there.
        /// </summary>
        private void AddRoadTypeButton(Transform parent, RoadType roadType, string label, bool fullWidth)
        {
            StyledButton btn = UiFactory.CreateButton(parent, label, UiTheme.BtnSubtle, UiTheme.TextPrimary, 9.5f, () =>
            {
                if (_suppressCallbacks || _settings == null) return;
                _settings.ApplyRoadTypePreset(roadType);
                SyncRoadStyleVisuals();
                NotifySettingsMutated();
            }, true, TextAlignmentOptions.Center, name: $"EditorRoadTypeBtn_{roadType}");
            if (fullWidth)
            {
                UiFactory.FixHeight(btn.GameObject, 22f);
            }
            else
            {
                UiFactory.SetLayout(btn.GameObject, flexibleWidth: 1f, minHeight: 22f, preferredHeight: 22f, flexibleHeight: 0f);
            }
            _roadTypeButtons[roadType] = btn;
        }

        /// <summary>
        /// Water sub-panel: Stream, River and Lake type buttons, a bank width slider and a
        /// shoreline tiles toggle, all shared by the water paint and erase tools.
        /// </summary>
        private void BuildWaterTypeSubPanel(RectTransform parent)
        {
            RectTransform card = UiFactory.CreateCard(parent, UiTheme.CardBg, spacing: 4f, padding: new RectOffset(6, 6, 5, 5), name: "WaterTypeSubPanel");
            _waterTypeCard = card.gameObject;

            UiFactory.FixHeight(UiFactory.CreateLabel(card, Loc.Tr("WATER BODY TYPE", "ТИП ВОДОЁМА"), 10.5f, UiTheme.Gold, true, alignment: TextAlignmentOptions.MidlineLeft, wrap: true, styleCategory: "Label").gameObject, 14f);

            RectTransform waterRow = UiFactory.CreateRect("WaterTypeRow", card);
            UiFactory.AddHorizontalLayout(waterRow.gameObject, spacing: 3f, childAlignment: TextAnchor.MiddleLeft, childForceExpandWidth: true, childForceExpandHeight: false);
            UiFactory.FixHeight(waterRow.gameObject, 22f);
            AddWaterTypeButton(waterRow, WaterBrushType.Stream, Loc.Tr("Stream", "Ручей"), 1.5f);
            AddWaterTypeButton(waterRow, WaterBrushType.River, Loc.Tr("River", "Река"), 3f);
            AddWaterTypeButton(waterRow, WaterBrushType.Lake, Loc.Tr("Lake", "Озеро"), 6f);

            UiFactory.FixHeight(UiFactory.CreateLabel(card, Loc.Tr("Stream & River: carve a valley with sloped banks • Lake: level basin + lily pads", "Ручей и Река: прорезают долину с пологими берегами • Озеро: ровная котловина + кувшинки"), 9.5f, UiTheme.TextSecondary, false, alignment: TextAlignmentOptions.TopLeft, wrap: true, styleCategory: "WaterBrushHint").gameObject, 30f);

            // Bank width runs from 1 to 14 whole cells with a start value from settings or 5; each
            // cell is two units, so 5 shows as "5 cells (10 u.)".
            _editorShoreBlendSlider = UiFactory.CreateLabeledSlider(
                card,
                Loc.Tr("Bank / Beach Width", "Ширина берега / пляжа"),
                1f,
                14f,
                _settings != null ? _settings.ShoreBlendCells : 5f,
                true,
                v => {
                    int cIdx = Mathf.RoundToInt(v);
                    return Loc.Tr($"{cIdx} cells ({cIdx * 2} u.)", $"{cIdx} яч. ({cIdx * 2} ед.)");
                },
                v =>
                {
                    if (_suppressCallbacks || _settings == null) return;
                    _settings.ShoreBlendCells = Mathf.RoundToInt(v);
                    NotifySettingsMutated();
                },
                1f);
            TightenSliderValueWidth(_editorShoreBlendSlider, 74f, 86f);

            // Flips whether shoreline tiles are blended, then repaints the label and highlight and
            // notifies settings listeners.
            _editorShoreTilesToggleBtn = UiFactory.CreateButton(card, Loc.Tr("[✓] Sand / gravel along water", "[✓] Песок / галька у воды"), UiTheme.BtnActiveTab, UiTheme.Gold, 9.5f, () =>
            {
                if (_suppressCallbacks || _settings == null) return;
                _settings.BlendShorelineTiles = !_settings.BlendShorelineTiles;
                SyncWaterSettingsVisuals();
                NotifySettingsMutated();
            }, false, TextAlignmentOptions.MidlineLeft, name: "EditorShoreTilesBtn");
            UiFactory.FixHeight(_editorShoreTilesToggleBtn.GameObject, 22f);
        }

        /// <summary>
        /// Picking a water type also sets the brush radius to that type's default (1.5 for Stream,
        /// 3 for River, 6 for Lake in this file), so the radius slider jumps when the type changes.
        /// </summary>
        private void AddWaterTypeButton(Transform parent, WaterBrushType waterType, string label, float defaultRadius)
        {
            StyledButton btn = UiFactory.CreateButton(parent, label, UiTheme.BtnSubtle, UiTheme.TextPrimary, 10f, () =>
            {
                _activeWaterType = waterType;
                SyncWaterTypeVisuals();
                UpdateToolAccentStrip(PaintToolMode.WaterPaint);
                SetBrushRadius(defaultRadius);
                UpdateCanvasBrushPreview();
            }, true, TextAlignmentOptions.Center, name: $"WaterTypeBtn_{waterType}");
            UiFactory.SetLayout(btn.GameObject, flexibleWidth: 1f, minHeight: 22f, preferredHeight: 22f, flexibleHeight: 0f);

            RectTransform swatchRt = UiFactory.CreateRect("WaterSwatch", btn.GameObject.transform);
            swatchRt.anchorMin = new Vector2(0f, 0f);
            swatchRt.anchorMax = new Vector2(0f, 1f);
            swatchRt.pivot = new Vector2(0f, 0.5f);
            swatchRt.anchoredPosition = new Vector2(2f, 0f);
            swatchRt.sizeDelta = new Vector2(3f, -6f);
            // The swatch takes the water paint colour for this specific type, so each button shows
            // the colour its type paints with.
            UiFactory.AddBackground(swatchRt.gameObject, InteractiveMapCanvas.GetToolBrushColor(PaintToolMode.WaterPaint, _selectedPaintBiome, _selectedPropCategory, waterType));
            btn.Label.rectTransform.offsetMin = new Vector2(7f, 1f);

            _waterTypeButtons[waterType] = btn;
        }

        /// <summary>
        /// Biome sub-panel, shown only for the biome paint tool; the heading includes the
        /// catalogue's biome count.
        /// </summary>
        private void BuildBiomePickerSubPanel(RectTransform parent)
        {
            RectTransform card = UiFactory.CreateCard(parent, UiTheme.CardBg, spacing: 4f, padding: new RectOffset(6, 6, 5, 5), name: "BiomeSwatchCard");
            _biomePickerCard = card.gameObject;

            UiFactory.FixHeight(UiFactory.CreateLabel(card, Loc.Tr($"BRUSH BIOME ({BiomeCatalog.AllBiomes.Count})", $"БИОМ КИСТИ ({BiomeCatalog.AllBiomes.Count})"), 10.5f, UiTheme.Gold, true, alignment: TextAlignmentOptions.MidlineLeft, wrap: true, styleCategory: "Label").gameObject, 14f);
            BuildCompactBiomeSwatchGrid(card);
            _selectedBiomeLabel = UiFactory.CreateLabel(card, string.Empty, 9.5f, UiTheme.TextSecondary, false, alignment: TextAlignmentOptions.MidlineLeft, wrap: false, styleCategory: "SelectedBiomeInfo");
            UiFactory.FixHeight(_selectedBiomeLabel.gameObject, 15f);
        }

        /// <summary>
        /// Lays the biome catalogue out two buttons per row; each button selects its biome for
        /// painting and recolours the biome tool's accent strip and the canvas brush.
        /// </summary>
        private void BuildCompactBiomeSwatchGrid(Transform parent)
        {
            IReadOnlyList<BiomeDefinition> biomes = BiomeCatalog.AllBiomes;
            RectTransform biomeRow = null;

            for (int i = 0; i < biomes.Count; i++)
            {
                if (i % 2 == 0)
                {
                    biomeRow = UiFactory.CreateRect($"PaintBiomeRow_{i / 2}", parent);
                    UiFactory.AddHorizontalLayout(biomeRow.gameObject, spacing: 3f, childAlignment: TextAnchor.MiddleLeft, childForceExpandWidth: true, childForceExpandHeight: false);
                    UiFactory.FixHeight(biomeRow.gameObject, 22f);
                }

                BiomeDefinition def = biomes[i];
                // Loop-local copy so each lambda captures its own biome id.
                BiomeId id = def.Id;
                StyledButton btn = UiFactory.CreateButton(biomeRow, def.ShortNameRu, UiTheme.BtnSubtle, UiTheme.TextPrimary, 9.5f, () =>
                {
                    _selectedPaintBiome = id;
                    SyncBiomeSwatchVisuals();
                    UpdateToolAccentStrip(PaintToolMode.BiomePaint);
                    UpdateCanvasBrushPreview();
                }, true, TextAlignmentOptions.MidlineLeft, name: $"PaintBiomeBtn_{id}");
                UiFactory.SetLayout(btn.GameObject, flexibleWidth: 1f, minHeight: 22f, preferredHeight: 22f, flexibleHeight: 0f);

                RectTransform swatchRt = UiFactory.CreateRect("Swatch", btn.GameObject.transform);
                swatchRt.anchorMin = new Vector2(0f, 0f);
                swatchRt.anchorMax = new Vector2(0f, 1f);
                swatchRt.pivot = new Vector2(0f, 0.5f);
                swatchRt.anchoredPosition = new Vector2(2f, 0f);
                swatchRt.sizeDelta = new Vector2(4f, -6f);
                UiFactory.AddBackground(swatchRt.gameObject, ToUnityColor(def.AccentColor));
                btn.Label.rectTransform.offsetMin = new Vector2(9f, 1f);
                btn.Label.rectTransform.offsetMax = new Vector2(-3f, -1f);

                _biomeSwatchButtons[id] = btn;
            }

            // With an odd count the last row holds one button; a flexible spacer takes the empty
            // half so that button keeps the same width as the others. Example: 7 biomes give 4
            // rows, the fourth holding one button plus the spacer.
            if (biomes.Count % 2 == 1 && biomeRow != null)
            {
                RectTransform spacerRt = UiFactory.CreateRect("PaintBiomeSpacer", biomeRow);
                UiFactory.SetLayout(spacerRt.gameObject, flexibleWidth: 1f, minHeight: 22f, preferredHeight: 22f, flexibleHeight: 0f);
            }
        }

        /// <summary>
        /// Prop sub-panel: an "all by biome" category plus four specific categories, and a cap
        /// readout whose build-time text SyncPropLimitReadout replaces.
        /// </summary>
        private void BuildPropPickerSubPanel(RectTransform parent)
        {
            RectTransform card = UiFactory.CreateCard(parent, UiTheme.CardBg, spacing: 4f, padding: new RectOffset(6, 6, 5, 5), name: "PropPickerSubPanel");
            _propPickerCard = card.gameObject;

            UiFactory.FixHeight(UiFactory.CreateLabel(card, Loc.Tr("DETAIL CATEGORY", "ТИП ДЕТАЛЕЙ"), 10.5f, UiTheme.Gold, true, alignment: TextAlignmentOptions.MidlineLeft, wrap: true, styleCategory: "Label").gameObject, 14f);

            AddPropCategoryButton(card, PropCategory.AllBiome, Loc.Tr("All (Biome Auto)", "Все (биом)"), true);

            RectTransform propRow1 = UiFactory.CreateRect("PropCatRow1", card);
            UiFactory.AddHorizontalLayout(propRow1.gameObject, spacing: 3f, childAlignment: TextAnchor.MiddleLeft, childForceExpandWidth: true, childForceExpandHeight: false);
            UiFactory.FixHeight(propRow1.gameObject, 22f);
            AddPropCategoryButton(propRow1, PropCategory.Trees, Loc.Tr("Trees", "Деревья"), false);
            AddPropCategoryButton(propRow1, PropCategory.Grass, Loc.Tr("Grass / Flora", "Трава / Флора"), false);

            RectTransform propRow2 = UiFactory.CreateRect("PropCatRow2", card);
            UiFactory.AddHorizontalLayout(propRow2.gameObject, spacing: 3f, childAlignment: TextAnchor.MiddleLeft, childForceExpandWidth: true, childForceExpandHeight: false);
            UiFactory.FixHeight(propRow2.gameObject, 22f);
            AddPropCategoryButton(propRow2, PropCategory.Rocks, Loc.Tr("Rocks", "Камни"), false);
            AddPropCategoryButton(propRow2, PropCategory.Debris, Loc.Tr("Logs / Debris", "Мусор / Декор"), false);

            _propLimitReadoutLabel = UiFactory.CreateLabel(card, Loc.Tr("Cap: ≤3 obj./tile", "Лимит: ≤3 об./тайл"), 9.5f, UiTheme.Emerald, false, alignment: TextAlignmentOptions.TopLeft, wrap: true, styleCategory: "PropLimitReadout");
            UiFactory.FixHeight(_propLimitReadoutLabel.gameObject, 26f);
        }

        /// <summary>
        /// Selecting a category recolours the prop tool's accent strip and the canvas brush, since
        /// GetToolBrushColor takes the category into account.
        /// </summary>
        private void AddPropCategoryButton(Transform parent, PropCategory category, string label, bool fullWidth)
        {
            StyledButton btn = UiFactory.CreateButton(parent, label, UiTheme.BtnSubtle, UiTheme.TextPrimary, 9.5f, () =>
            {
                _selectedPropCategory = category;
                SyncPropCategoryVisuals();
                UpdateToolAccentStrip(PaintToolMode.PropPaint);
                UpdateCanvasBrushPreview();
            }, true, TextAlignmentOptions.MidlineLeft, name: $"PropCatBtn_{category}");
            if (fullWidth)
            {
                UiFactory.FixHeight(btn.GameObject, 22f);
            }
            else
            {
                UiFactory.SetLayout(btn.GameObject, flexibleWidth: 1f, minHeight: 22f, preferredHeight: 22f, flexibleHeight: 0f);
            }

            RectTransform swatchRt = UiFactory.CreateRect("Swatch", btn.GameObject.transform);
            swatchRt.anchorMin = new Vector2(0f, 0f);
            swatchRt.anchorMax = new Vector2(0f, 1f);
            swatchRt.pivot = new Vector2(0f, 0.5f);
            swatchRt.anchoredPosition = new Vector2(2f, 0f);
            swatchRt.sizeDelta = new Vector2(4f, -6f);
            UiFactory.AddBackground(swatchRt.gameObject, ToUnityColor(PropCatalog.GetCategoryPreviewColor(category)));
            btn.Label.rectTransform.offsetMin = new Vector2(9f, 1f);
            btn.Label.rectTransform.offsetMax = new Vector2(-3f, -1f);

            _propCategoryButtons[category] = btn;
        }

        /// <summary>
        /// Radius, strength and flatten-target sliders; the flatten options group is hidden unless
        /// the flatten tool is active.
        /// </summary>
        private void BuildBrushParamsCard(RectTransform parent)
        {
            RectTransform card = UiFactory.CreateCard(parent, UiTheme.CardBg, spacing: 4f, padding: new RectOffset(6, 6, 5, 5), name: "BrushParamsCard");

            UiFactory.FixHeight(UiFactory.CreateLabel(card, Loc.Tr("BRUSH PARAMETERS", "ПАРАМЕТРЫ КИСТИ"), 10.5f, UiTheme.Gold, true, alignment: TextAlignmentOptions.MidlineLeft, wrap: true, styleCategory: "Label").gameObject, 15f);

            // The radius slider snaps to 0.5 and its callback applies the same rounding and 1–16
            // clamp as SetBrushRadius, so keyboard and slider values agree.
            _radiusSlider = UiFactory.CreateLabeledSlider(card, Loc.Tr("Brush Radius", "Радиус кисти"), 1f, 16f, _brushRadiusCells, wholeNumbers: false, formatter: v => FormatRadiusLabel(Mathf.Round(v * 2f) * 0.5f), onValue: v =>
            {
                if (_suppressCallbacks) return;
                _brushRadiusCells = Mathf.Clamp(Mathf.Round(v * 2f) * 0.5f, 1f, 16f);
                UpdateCanvasBrushPreview();
            }, snapStep: 0.5f);
            TightenSliderValueWidth(_radiusSlider, 84f, 96f);

            // Strength is stored clamped to 0.1–1; it takes effect with the next brush application
            // and needs no preview update.
            _strengthSlider = UiFactory.CreateLabeledSlider(card, Loc.Tr("Strength / Falloff", "Сила / Мягкость"), 0.1f, 1f, _brushStrength01, wholeNumbers: false, formatter: v => $"{Mathf.RoundToInt(v * 100f)}%", onValue: v =>
            {
                if (_suppressCallbacks) return;
                _brushStrength01 = Mathf.Clamp(v, 0.1f, 1f);
            }, snapStep: 0.05f);
            TightenSliderValueWidth(_strengthSlider, 52f, 60f);

            RectTransform flattenOptGroup = UiFactory.CreateRect("FlattenOptionsGroup", card);
            _flattenOptionsGroup = flattenOptGroup.gameObject;
            UiFactory.AddVerticalLayout(_flattenOptionsGroup, spacing: 4f, childAlignment: TextAnchor.UpperLeft, childForceExpandWidth: true, childForceExpandHeight: false);

            // Target height from 0 to 1 in 0.05 steps; FormatFlattenTargetLabel shows it as a
            // percentage plus elevation steps when settings give a maximum.
            _flattenTargetSlider = UiFactory.CreateLabeledSlider(flattenOptGroup, Loc.Tr("Target Height", "Целевая высота"), 0f, 1f, _flattenTargetNorm01, false, FormatFlattenTargetLabel, v =>
            {
                if (_suppressCallbacks) return;
                _flattenTargetNorm01 = Mathf.Clamp01(v);
            }, snapStep: 0.05f);
            TightenSliderValueWidth(_flattenTargetSlider, 84f, 96f);

            // Toggles whether the flatten stroke samples its target from the clicked cell in
            // HandleStrokeBegin.
            _flattenAutoPickBtn = UiFactory.CreateButton(flattenOptGroup, Loc.Tr("[✓] Sample height on click", "[✓] Брать высоту по клику"), UiTheme.BtnActiveTab, UiTheme.Gold, 10f, () =>
            {
                _flattenAutoPickOnClick = !_flattenAutoPickOnClick;
                SyncFlattenAutoPickVisual();
            }, false, TextAlignmentOptions.MidlineLeft, name: "FlattenAutoPickBtn");
            UiFactory.FixHeight(_flattenAutoPickBtn.GameObject, 22f);

            UiFactory.FixHeight(UiFactory.CreateLabel(card, Loc.Tr("Keys: [ / ] radius • Ctrl+Z / Y", "Клавиши: [ / ] радиус • Ctrl+Z / Y"), 9.5f, UiTheme.TextMuted, false, alignment: TextAlignmentOptions.MidlineLeft, wrap: false, styleCategory: "HotkeyHint").gameObject, 14f);
        }

        /// <summary>
        /// Clear buttons for each painted layer plus Clear All, with a one-line count summary;
        /// SyncOverlayButtonsAndSummary enables each button only while its layer has edits.
        /// </summary>
        private void BuildClearLayersCard(RectTransform parent)
        {
            RectTransform card = UiFactory.CreateCard(parent, UiTheme.CardBg, spacing: 3f, padding: new RectOffset(6, 6, 5, 5), name: "ClearLayersCard");

            UiFactory.FixHeight(UiFactory.CreateLabel(card, Loc.Tr("CLEAR PAINTED LAYERS", "СБРОС РУЧНЫХ СЛОЁВ"), 10.5f, UiTheme.Gold, true, alignment: TextAlignmentOptions.MidlineLeft, wrap: true, styleCategory: "Label").gameObject, 15f);
            _editsSummaryLabel = UiFactory.CreateLabel(card, Loc.Tr("No manual edits", "Ручных правок нет"), 9.5f, UiTheme.TextMuted, false, alignment: TextAlignmentOptions.TopLeft, wrap: true, styleCategory: "EditsSummaryLabel");
            UiFactory.FixHeight(_editsSummaryLabel.gameObject, 24f);

            RectTransform clearRow1 = UiFactory.CreateRect("ClearRow1", card);
            UiFactory.AddHorizontalLayout(clearRow1.gameObject, spacing: 3f, childAlignment: TextAnchor.MiddleLeft, childForceExpandWidth: true, childForceExpandHeight: false);
            UiFactory.FixHeight(clearRow1.gameObject, 22f);
            _clearHeightsBtn = CreateClearLayerBtn(clearRow1, Loc.Tr("Heights", "Высоты"), HandleClearHeightsClicked, false, "ClearHeightsBtn");
            _clearBiomesBtn = CreateClearLayerBtn(clearRow1, Loc.Tr("Biomes", "Биомы"), HandleClearBiomesClicked, false, "ClearBiomesBtn");

            RectTransform clearRow2 = UiFactory.CreateRect("ClearRow2", card);
            UiFactory.AddHorizontalLayout(clearRow2.gameObject, spacing: 3f, childAlignment: TextAnchor.MiddleLeft, childForceExpandWidth: true, childForceExpandHeight: false);
            UiFactory.FixHeight(clearRow2.gameObject, 22f);
            _clearWaterBtn = CreateClearLayerBtn(clearRow2, Loc.Tr("Water", "Вода"), HandleClearWaterClicked, false, "ClearWaterBtn");
            _clearRoadsBtn = CreateClearLayerBtn(clearRow2, Loc.Tr("Roads", "Дороги"), HandleClearRoadsClicked, false, "ClearRoadsBtn");

            RectTransform clearRow3 = UiFactory.CreateRect("ClearRow3", card);
            UiFactory.AddHorizontalLayout(clearRow3.gameObject, spacing: 3f, childAlignment: TextAnchor.MiddleLeft, childForceExpandWidth: true, childForceExpandHeight: false);
            UiFactory.FixHeight(clearRow3.gameObject, 22f);
            _clearPropsBtn = CreateClearLayerBtn(clearRow3, Loc.Tr("Props", "Детали"), HandleClearPropsClicked, false, "ClearPropsBtn");
            _clearAllBtn = CreateClearLayerBtn(clearRow3, Loc.Tr("Clear All", "Сбросить всё"), HandleClearAllClicked, true, "ClearAllBtn", bg: UiTheme.BtnDanger);
        }

        /// <summary>
        /// Shared builder for clear buttons: the background defaults to the subtle button colour
        /// unless a colour such as the danger red is given.
        /// </summary>
        private static StyledButton CreateClearLayerBtn(Transform parent, string text, Action onClick, bool bold, string name, Color? bg = null)
        {
            StyledButton btn = UiFactory.CreateButton(parent, text, bg ?? UiTheme.BtnSubtle, UiTheme.TextPrimary, 9.5f, onClick, bold, TextAlignmentOptions.Center, name: name);
            UiFactory.SetLayout(btn.GameObject, flexibleWidth: 1f, minHeight: 22f, preferredHeight: 22f, flexibleHeight: 0f);
            return btn;
        }

        /// <summary>
        /// Pinned card with the generate button and a status line that is also used for undo, clear
        /// and error messages.
        /// </summary>
        private void BuildPinnedQuickBuildCard(RectTransform parent)
        {
            RectTransform card = UiFactory.CreateCard(parent, UiTheme.CardBg, spacing: 3f, padding: new RectOffset(6, 6, 5, 5), name: "QuickBuildCard");
            UiFactory.SetLayout(card.gameObject, flexibleWidth: 1f, minHeight: -1f, preferredHeight: -1f, flexibleHeight: 0f);
            UiFactory.FixHeight(UiFactory.CreateLabel(card, Loc.Tr("QUICK BUILD", "БЫСТРАЯ ПОСТРОЙКА"), 10.5f, UiTheme.Gold, true, alignment: TextAlignmentOptions.MidlineLeft, wrap: true, styleCategory: "Label").gameObject, 14f);

            _generateOnBoardBtn = UiFactory.CreateButton(card, Loc.Tr("⚡ GENERATE ON BOARD", "⚡ СГЕНЕРИРОВАТЬ НА СТОЛ"), UiTheme.BtnPrimaryGreen, UiTheme.TextPrimary, 11f, HandleGenerateOnBoardClicked, true, TextAlignmentOptions.Center, name: "EditorGenerateBtn");
            UiFactory.AddBorder(_generateOnBoardBtn.GameObject, UiTheme.BorderGold);
            UiFactory.FixHeight(_generateOnBoardBtn.GameObject, 28f);

            _buildStatusLabel = UiFactory.CreateLabel(card, Loc.Tr("Ready to edit.", "Готово к редактированию."), size: 9.5f, color: UiTheme.TextSecondary, bold: false, alignment: TextAlignmentOptions.TopLeft, wrap: true, styleCategory: "EditorStatusLabel");
            // Auto-sizing lets long status messages shrink from 9.5 down to 7.8 pt within the
            // fixed 36-px height before overflowing.
            _buildStatusLabel.enableAutoSizing = true;
            _buildStatusLabel.fontSizeMin = 7.8f;
            _buildStatusLabel.fontSizeMax = 9.5f;
            _buildStatusLabel.overflowMode = TextOverflowModes.Overflow;
            UiFactory.FixHeight(_buildStatusLabel.gameObject, 36f);
        }

        /// <summary>
        /// Places a small letter badge at a frame edge. The anchor also serves as pivot, so the
        /// badge's own edge sits on the frame edge, and the offset moves it 4 px inward. The north
        /// badge is drawn in gold.
        /// </summary>
        private static void CreateCardinalCompassBadge(RectTransform frame, string text, bool isNorth, Vector2 anchor, Vector2 offset)
        {
            RectTransform badgeRt = UiFactory.CreateRect($"CompassBadge_{text}", frame);
            badgeRt.anchorMin = anchor;
            badgeRt.anchorMax = anchor;
            badgeRt.pivot = anchor;
            badgeRt.anchoredPosition = offset;
            badgeRt.sizeDelta = new Vector2(18f, 15f);

            UiFactory.AddBackground(badgeRt.gameObject, new Color(0.05f, 0.07f, 0.11f, 0.80f));
            UiFactory.AddBorder(badgeRt.gameObject, UiTheme.BorderSubtle);

            TextMeshProUGUI label = UiFactory.CreateLabel(badgeRt, text, 9.0f, isNorth ? UiTheme.Gold : UiTheme.TextSecondary, true, TextAlignmentOptions.Center, false, "Label");
            UiFactory.Stretch(label.rectTransform, 0f, 0f, 0f, 0f);
        }

        /// <summary>
        /// Right column: a map frame that takes all spare height, then a 22-px info bar with the
        /// cursor readout and a fixed-width controls hint.
        /// </summary>
        private void BuildRightMapWorkspace(RectTransform parent)
        {
            RectTransform right = UiFactory.CreateRect("RightMapWorkspace", parent);
            UiFactory.SetLayout(right.gameObject, 340f, -1f, 1f, 220f, -1f, 1f);
            UiFactory.AddVerticalLayout(right.gameObject, spacing: 4f, childAlignment: TextAnchor.UpperLeft, childForceExpandWidth: true, childForceExpandHeight: false);

            RectTransform canvasFrame = UiFactory.CreateRect("MapViewportFrame", right);
            UiFactory.AddBackground(canvasFrame.gameObject, new Color(0.03f, 0.038f, 0.055f, 1f));
            UiFactory.AddBorder(canvasFrame.gameObject, UiTheme.BorderSubtle);
            UiFactory.SetLayout(canvasFrame.gameObject, -1f, -1f, 1f, 180f, -1f, 1f);

            RectTransform canvasRt = UiFactory.CreateRect("InteractiveMapCanvas", canvasFrame);
            // The canvas is inset 1 px on each side so the frame's border stays visible around it.
            UiFactory.Stretch(canvasRt, 1f, 1f, 1f, 1f);
            _mapCanvas = canvasRt.gameObject.AddComponent<InteractiveMapCanvas>();
            // The canvas is initialized before the compass badges are added and its events
            // subscribed; badges created afterwards sit above the canvas in the frame.
            _mapCanvas.EnsureInitialized();

            CreateCardinalCompassBadge(canvasFrame, Loc.Tr("N", "С"), true, new Vector2(0.5f, 1f), new Vector2(0f, -4f));
            CreateCardinalCompassBadge(canvasFrame, Loc.Tr("S", "Ю"), false, new Vector2(0.5f, 0f), new Vector2(0f, 4f));
            CreateCardinalCompassBadge(canvasFrame, Loc.Tr("W", "З"), false, new Vector2(0f, 0.5f), new Vector2(4f, 0f));
            CreateCardinalCompassBadge(canvasFrame, Loc.Tr("E", "В"), false, new Vector2(1f, 0.5f), new Vector2(-4f, 0f));

            // These five subscriptions must stay matched with the unsubscriptions in
            // RebuildForLanguageChange and OnDestroy.
            _mapCanvas.OnStrokeBegin += HandleStrokeBegin;
            _mapCanvas.OnStrokeSegment += HandleStrokeSegment;
            _mapCanvas.OnStrokeEnd += HandleStrokeEnd;
            _mapCanvas.OnHoverCellChanged += HandleHoverCellChanged;
            _mapCanvas.OnZoomChanged += HandleZoomChanged;

            RectTransform infoBarRt = UiFactory.CreateRect("BottomInfoBar", right);
            UiFactory.AddBackground(infoBarRt.gameObject, UiTheme.TitleBarBg, raycastTarget: false);
            UiFactory.AddBorder(infoBarRt.gameObject, UiTheme.BorderSubtle);
            UiFactory.FixHeight(infoBarRt.gameObject, 22f);
            UiFactory.AddHorizontalLayout(infoBarRt.gameObject, spacing: 8f, padding: new RectOffset(8, 8, 2, 2), childAlignment: TextAnchor.MiddleLeft, childForceExpandWidth: false, childForceExpandHeight: false);

            _cursorInfoLabel = UiFactory.CreateLabel(infoBarRt, Loc.Tr("Hover over the map to inspect cell details.", "Наведите курсор на карту для просмотра параметров ячейки."), 10f, UiTheme.TextPrimary, false, alignment: TextAlignmentOptions.MidlineLeft, wrap: false, styleCategory: "CursorInfoLabel");
            UiFactory.SetLayout(_cursorInfoLabel.gameObject, 140f, -1f, 1f, 18f, 18f, 0f);

            TextMeshProUGUI controlsHintLabel = UiFactory.CreateLabel(infoBarRt, Loc.Tr("LMB: paint • RMB/MMB: pan • Wheel: zoom", "ЛКМ: рисовать • ПКМ/СКМ: двигать • Колесо: зум"), 9.5f, UiTheme.TextMuted, false, alignment: TextAlignmentOptions.MidlineRight, wrap: false, styleCategory: "ControlsHintLabel");
            UiFactory.SetLayout(controlsHintLabel.gameObject, 210f, 262f, 0f, 18f, 18f, 0f);
        }

        /// <summary>
        /// The grip ignores the parent's vertical layout and is anchored to the bottom-right
        /// corner, 2 px in; dragging it resizes the root window within Min/MaxWindowSize.
        /// </summary>
        private void BuildResizeCorner(RectTransform rootRt)
        {
            RectTransform gripRt = UiFactory.CreateRect("EditorResizeGrip", rootRt);
            gripRt.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            gripRt.anchorMin = new Vector2(1f, 0f);
            gripRt.anchorMax = new Vector2(1f, 0f);
            gripRt.pivot = new Vector2(1f, 0f);
            gripRt.anchoredPosition = new Vector2(-2f, 2f);
            gripRt.sizeDelta = new Vector2(18f, 18f);

            UiFactory.AddBackground(gripRt.gameObject, new Color(0.85f, 0.65f, 0.28f, 0.24f), raycastTarget: true);
            TextMeshProUGUI sign = UiFactory.CreateLabel(gripRt, "◢", 10.5f, UiTheme.Gold, false, TextAlignmentOptions.BottomRight, false, "Label");
            UiFactory.Stretch(sign.rectTransform, 0f, 0f, 2f, 0f);

            WindowResizeHandle handle = gripRt.gameObject.AddComponent<WindowResizeHandle>();
            handle.TargetWindow = rootRt;
            handle.MinSize = MinWindowSize;
            handle.MaxSize = MaxWindowSize;
        }

        /// <summary>
        /// Starts a stroke at grid cell (gx, gz): prepares tool state, takes one undo snapshot,
        /// applies the first dab, then chooses how to refresh. Ignored in Inspect mode or without
        /// settings and overlay.
        /// </summary>
        private void HandleStrokeBegin(int gx, int gz)
        {
            if (_paintOverlay == null || _settings == null || _activeTool == PaintToolMode.None) return;
            // The overlay is resized to the current settings grid first, since the grid size may
            // have changed since the overlay was created.
            _paintOverlay.EnsureSize(_settings.GridWidth2x2, _settings.GridDepth2x2);

            bool autoTurnedOn = false;
            // Painting roads or props while that feature is off turns it on in settings, so the
            // painted cells are not left out of generation; this forces a settings notification
            // below.
            if (_activeTool == PaintToolMode.RoadPaint && !_settings.EnableRoads)
            {
                _settings.EnableRoads = true;
                autoTurnedOn = true;
            }
            else if (_activeTool == PaintToolMode.PropPaint && !_settings.EnableProps)
            {
                _settings.EnableProps = true;
                autoTurnedOn = true;
            }

            if (_activeTool == PaintToolMode.HeightFlatten && _flattenAutoPickOnClick)
            {
                // Sampling uses the displayed terrain and happens only for in-range cells; a click
                // outside the grid keeps the previous target.
                if (_currentResult != null && gx >= 0 && gx < _currentResult.Width2x2 && gz >= 0 && gz < _currentResult.Depth2x2)
                {
                    _flattenTargetNorm01 = Mathf.Clamp01(_currentResult.NormalizedHeightGrid[gx, gz]);
                    SyncFlattenTargetSlider();
                }
            }

            if (_activeTool == PaintToolMode.WaterPaint)
            {
                // A lake stroke that starts on an existing lake cell takes that lake's elevation
                // step, floored at 0; any other start, or a non-lake water type, clears it to the
                // sentinel.
                if (_activeWaterType == WaterBrushType.Lake && _currentResult != null && gx >= 0 && gx < _currentResult.Width2x2 && gz >= 0 && gz < _currentResult.Depth2x2)
                {
                    ref TerrainCell2x2 cell = ref _currentResult.Cells[gx, gz];
                    _lakeTargetStep = (cell.IsWater && cell.WaterKind == WaterBodyKind.Lake) ? (short)Math.Max(0, cell.ElevationStep) : short.MinValue;
                }
                else
                {
                    _lakeTargetStep = short.MinValue;
                }
            }

            // One snapshot is taken before the first dab, so undo goes back to the state before
            // the stroke began.
            _paintOverlay.PushUndoSnapshot();
            float[,] baseHeights = _currentResult != null ? _currentResult.BaseNormalizedHeightGrid : null;
            bool changed = _paintOverlay.ApplyBrush(_activeTool, gx, gz, _brushRadiusCells, _brushStrength01, _selectedPaintBiome, _flattenTargetNorm01, baseHeights, _activeWaterType, _lakeTargetStep, _selectedPropCategory);

            // Three outcomes: a feature was auto-enabled (notify settings, or rebuild when no
            // listener, and refresh counts); the brush changed cells (rebuild now); nothing
            // changed (only refresh undo and counts).
            if (autoTurnedOn)
            {
                SyncSettingsUI();
                if (_onSettingsMutated != null) _onSettingsMutated();
                else RequestOverlayRebuild(true);
                SyncOverlayButtonsAndSummary();
            }
            else if (changed)
            {
                RequestOverlayRebuild(true);
            }
            else
            {
                SyncOverlayButtonsAndSummary();
            }
        }

        /// <summary>
        /// Applies the brush along the line between the previous and current drag cells, with the
        /// same tool parameters captured at stroke start such as the lake target step.
        /// </summary>
        private void HandleStrokeSegment(int x0, int z0, int x1, int z1)
        {
            if (_paintOverlay == null || _settings == null || _activeTool == PaintToolMode.None) return;
            float[,] baseHeights = _currentResult != null ? _currentResult.BaseNormalizedHeightGrid : null;
            bool changed = _paintOverlay.ApplyBrushLine(
                _activeTool,
                x0, z0,
                x1, z1,
                _brushRadiusCells,
                _brushStrength01,
                _selectedPaintBiome,
                _flattenTargetNorm01,
                baseHeights,
                skipStartPoint: true,
                _activeWaterType,
                _lakeTargetStep,
                _selectedPropCategory);

            if (changed)
            {
                // Grids of up to 4096 cells rebuild on every changed segment; larger ones are
                // throttled to one rebuild per 0.045 s. Example: 64×64 = 4096 rebuilds
                // immediately, 65×64 = 4160 is throttled.
                int cellCount = _settings.GridWidth2x2 * _settings.GridDepth2x2;
                RequestOverlayRebuild(cellCount <= 4096);
            }
        }

        /// <summary>
        /// Flushes a throttled rebuild left pending by the drag, so the final segment of a stroke
        /// is always shown. Both rebuild paths end by refreshing the counts, which makes the return
        /// safe to skip the call below.
        /// </summary>
        private void HandleStrokeEnd()
        {
            if (_rebuildDirty)
            {
                _rebuildDirty = false;
                TriggerOverlayRebuildNow();
                return;
            }
            SyncOverlayButtonsAndSummary();
        }

        private void HandleHoverCellChanged(int gx, int gz, bool isInside)
        {
            UpdateCursorInfoBar(gx, gz, isInside);
        }

        /// <summary>
        /// Shows zoom as a whole percentage, for example 1.5 as 150%, and refreshes the cursor bar
        /// because it also prints the zoom.
        /// </summary>
        private void HandleZoomChanged(float zoom)
        {
            if (_zoomPercentLabel != null)
            {
                _zoomPercentLabel.text = $"{Mathf.RoundToInt(zoom * 100f)}%";
            }
            if (_mapCanvas != null)
            {
                bool isInside = _mapCanvas.IsPointerInside && _mapCanvas.HoverGridX >= 0;
                UpdateCursorInfoBar(_mapCanvas.HoverGridX, _mapCanvas.HoverGridZ, isInside);
            }
        }

        /// <summary>
        /// Undo is ignored when there is nothing to undo; on success the terrain is rebuilt at once
        /// and the status shows how many undo steps remain.
        /// </summary>
        private void HandleUndoClicked()
        {
            if (_paintOverlay == null || !_paintOverlay.CanUndo) return;
            if (_paintOverlay.Undo())
            {
                RequestOverlayRebuild(true);
                SetStatus(Loc.Tr($"Stroke undone (remaining: {_paintOverlay.UndoCount}).", $"Отмена штриха (осталось: {_paintOverlay.UndoCount})."), UiTheme.TextSecondary);
            }
        }

        private void HandleRedoClicked()
        {
            if (_paintOverlay == null || !_paintOverlay.CanRedo) return;
            if (_paintOverlay.Redo())
            {
                RequestOverlayRebuild(true);
                SetStatus(Loc.Tr($"Stroke redone (redos: {_paintOverlay.RedoCount}).", $"Повтор штриха (повторов: {_paintOverlay.RedoCount})."), UiTheme.TextSecondary);
            }
        }

        /// <summary>
        /// Each clear handler returns early when its layer has no edits, passes undoableFirst: true
        /// to the overlay, rebuilds at once and reports in gold.
        /// </summary>
        private void HandleClearHeightsClicked()
        {
            if (_paintOverlay == null || !_paintOverlay.HasHeightEdits) return;
            _paintOverlay.ClearHeights(recordUndo: true);
            RequestOverlayRebuild(true);
            SetStatus(Loc.Tr("Manual height layer cleared.", "Ручной слой высот сброшен."), UiTheme.Gold);
        }

        private void HandleClearBiomesClicked()
        {
            if (_paintOverlay == null || !_paintOverlay.HasBiomeEdits) return;
            _paintOverlay.ClearBiomes(recordUndo: true);
            RequestOverlayRebuild(true);
            SetStatus(Loc.Tr("Manual biome layer cleared.", "Ручной слой биомов сброшен."), UiTheme.Gold);
        }

        private void HandleClearWaterClicked()
        {
            if (_paintOverlay == null || !_paintOverlay.HasWaterEdits) return;
            _paintOverlay.ClearWater(recordUndo: true);
            RequestOverlayRebuild(true);
            SetStatus(Loc.Tr("Manual water layer cleared.", "Ручной слой воды сброшен."), UiTheme.Gold);
        }

        private void HandleClearRoadsClicked()
        {
            if (_paintOverlay == null || !_paintOverlay.HasRoadEdits) return;
            _paintOverlay.ClearRoads(recordUndo: true);
            RequestOverlayRebuild(true);
            SetStatus(Loc.Tr("Manual road layer cleared.", "Ручной слой дорог сброшен."), UiTheme.Gold);
        }

        private void HandleClearPropsClicked()
        {
            if (_paintOverlay == null || !_paintOverlay.HasPropEdits) return;
            _paintOverlay.ClearProps(recordUndo: true);
            RequestOverlayRebuild(true);
            SetStatus(Loc.Tr("Manual props layer cleared.", "Ручной слой деталей сброшен."), UiTheme.Gold);
        }

        private void HandleClearAllClicked()
        {
            if (_paintOverlay == null || !_paintOverlay.HasAnyEdits) return;
            _paintOverlay.ClearAll(recordUndo: true);
            RequestOverlayRebuild(true);
            SetStatus(Loc.Tr("All manual brush edits cleared.", "Все ручные правки кисти сброшены."), UiTheme.Gold);
        }

        /// <summary>
        /// Flushes any pending rebuild first so the board gets the latest strokes. With an owner
        /// callback, placement is left to the owner; otherwise the terrain is generated locally if
        /// none is shown yet, then passed to TaleSpireTerrainBridge.
        /// </summary>
        private void HandleGenerateOnBoardClicked()
        {
            if (_rebuildDirty)
            {
                _rebuildDirty = false;
                TriggerOverlayRebuildNow();
            }

            if (_onGenerateOnBoardRequested != null)
            {
                _onGenerateOnBoardRequested();
                SetStatus(Loc.Tr("Terrain generation sent to TaleSpire board.", "Запрос генерации отправлен на доску TaleSpire."), UiTheme.Emerald);
                return;
            }

            // Generation here runs only when nothing has been shown yet; an existing result is
            // placed as is.
            if (_currentResult == null && _settings != null)
            {
                _currentResult = TerrainGeneratorEngine.Generate(_settings, _paintOverlay);
            }
            if (_currentResult == null)
            {
                SetStatus(Loc.Tr("No terrain data to generate.", "Нет данных рельефа для генерации."), UiTheme.Amber);
                return;
            }

            // Success shows the bridge's message in emerald, failure in amber.
            if (TaleSpireTerrainBridge.TryPlaceTerrainOnBoard(_currentResult, _settings, _logger, out string message))
            {
                SetStatus(message, UiTheme.Emerald);
            }
            else
            {
                SetStatus(message, UiTheme.Amber);
            }
        }

        /// <summary>
        /// Settings edits go to the owner when a listener exists; otherwise the terrain is
        /// regenerated locally at once.
        /// </summary>
        private void NotifySettingsMutated()
        {
            if (_onSettingsMutated != null)
            {
                _onSettingsMutated();
            }
            else
            {
                RequestOverlayRebuild(true);
            }
        }

        /// <summary>
        /// Immediate requests rebuild now and drop any pending flag. Throttled requests rebuild now
        /// only if the window has passed, then open a new 0.045 s window; otherwise they set the
        /// dirty flag for Update to finish. Example: requests at 1.000, 1.020 and 1.030 rebuild at
        /// 1.000 and once more on the first frame after 1.045.
        /// </summary>
        private void RequestOverlayRebuild(bool immediate)
        {
            if (immediate)
            {
                _rebuildDirty = false;
                TriggerOverlayRebuildNow();
                return;
            }

            _rebuildDirty = true;
            if (Time.unscaledTime >= _nextRebuildTime)
            {
                _nextRebuildTime = Time.unscaledTime + 0.045f;
                _rebuildDirty = false;
                TriggerOverlayRebuildNow();
            }
        }

        /// <summary>
        /// With the owner callback, the owner regenerates and is expected to push the new terrain
        /// back; the counts are refreshed here either way. Without it, the terrain is generated
        /// from settings plus overlay and shown through RefreshFromTerrain.
        /// </summary>
        private void TriggerOverlayRebuildNow()
        {
            if (_onPaintOverlayMutated != null)
            {
                _onPaintOverlayMutated();
                SyncOverlayButtonsAndSummary();
            }
            else if (_settings != null)
            {
                try
                {
                    TerrainGenerationResult result = TerrainGeneratorEngine.Generate(_settings, _paintOverlay);
                    RefreshFromTerrain(result, previewMode: _previewMode);
                }
                catch (Exception ex)
                {
                    _logger?.LogError($"ExpandedMapModalView terrain rebuild failed: {ex}");
                    SetStatus(Loc.Tr($"Rebuild error: {ex.Message}", $"Ошибка пересчёта: {ex.Message}"), UiTheme.Amber);
                }
            }
        }

        /// <summary>
        /// Renders one pixel per 2×2 grid cell into the owned texture and returns it. The texture
        /// is reused when the grid size is unchanged and replaced, destroying the old one, when it
        /// differs.
        /// </summary>
        private Texture2D RenderOwnedPreviewTexture(TerrainGenerationResult result, PreviewRenderMode mode)
        {
            int w = result.Width2x2;
            int h = result.Depth2x2;

            if (_ownedPreviewTexture == null || _ownedPreviewTexture.width != w || _ownedPreviewTexture.height != h)
            {
                if (_ownedPreviewTexture != null) UnityEngine.Object.Destroy(_ownedPreviewTexture);
                // Point filtering keeps each cell a crisp square when zoomed in, and clamping
                // stops edge pixels from wrapping to the opposite side.
                _ownedPreviewTexture = new Texture2D(w, h, TextureFormat.RGBA32, false)
                {
                    name = "TSTerrainGenerator_ModalPreviewTex",
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp
                };
            }

            RgbColor[] pixels = result.RenderPreviewPixels(mode);
            // RgbColor has no alpha, so every pixel is written fully opaque.
            Color32[] color32Pixels = new Color32[pixels.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                RgbColor c = pixels[i];
                color32Pixels[i] = new Color32(c.R, c.G, c.B, 255);
            }
            _ownedPreviewTexture.SetPixels32(color32Pixels);
            // Uploads pixels without mipmaps and keeps the texture readable, so the next redraw
            // can write into the same texture.
            _ownedPreviewTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return _ownedPreviewTexture;
        }

        /// <summary>
        /// Repaints every control from current state; used after Initialize and a language rebuild,
        /// when widgets may show build-time defaults.
        /// </summary>
        private void SyncAllControls()
        {
            SyncToolSelectionVisuals();
            SyncRoadStyleVisuals();
            SyncWaterTypeVisuals();
            SyncBiomeSwatchVisuals();
            SyncPropCategoryVisuals();
            SyncPropLimitReadout();
            SyncShowPropsToggleVisual();
            SyncFlattenTargetSlider();
            SyncFlattenAutoPickVisual();
            UpdatePreviewModeHighlights();
            SyncOverlayButtonsAndSummary();
            if (_zoomPercentLabel != null && _mapCanvas != null)
            {
                _zoomPercentLabel.text = $"{_mapCanvas.ZoomPercent}%";
            }
        }

        /// <summary>
        /// Highlights the active tool with bold font, then shows only the sub-panels relevant to
        /// it: road card for road paint and erase, water card for water paint and erase, biome card
        /// for biome paint only, prop card for prop paint only, and flatten options for flatten
        /// only.
        /// </summary>
        private void SyncToolSelectionVisuals()
        {
            foreach (KeyValuePair<PaintToolMode, StyledButton> kvp in _toolButtons)
            {
                bool active = kvp.Key == _activeTool;
                HighlightToggleBtn(kvp.Value, active);
                kvp.Value.Label.font = active ? UiTheme.BoldFont : UiTheme.RegularFont;
            }

            if (_roadStyleCard != null) _roadStyleCard.SetActive(_activeTool == PaintToolMode.RoadPaint || _activeTool == PaintToolMode.RoadErase);
            if (_waterTypeCard != null) _waterTypeCard.SetActive(_activeTool == PaintToolMode.WaterPaint || _activeTool == PaintToolMode.WaterErase);
            if (_biomePickerCard != null) _biomePickerCard.SetActive(_activeTool == PaintToolMode.BiomePaint);
            if (_propPickerCard != null) _propPickerCard.SetActive(_activeTool == PaintToolMode.PropPaint);
            if (_flattenOptionsGroup != null) _flattenOptionsGroup.SetActive(_activeTool == PaintToolMode.HeightFlatten);

            UpdateCanvasBrushPreview();
        }

        /// <summary>
        /// Highlights the road type and material stored in settings and writes the material's name
        /// and tile summary into the description label.
        /// </summary>
        private void SyncRoadStyleVisuals()
        {
            if (_settings == null) return;

            foreach (KeyValuePair<RoadType, StyledButton> kvp in _roadTypeButtons)
            {
                HighlightToggleBtn(kvp.Value, kvp.Key == _settings.RoadType);
            }
            foreach (KeyValuePair<RoadMaterial, StyledButton> kvp in _roadMaterialButtons)
            {
                HighlightToggleBtn(kvp.Value, kvp.Key == _settings.RoadMaterial);
            }

            if (_roadMaterialDescLabel != null)
            {
                RoadMaterialDef def = RoadCatalog.GetMaterial(_settings.RoadMaterial);
                _roadMaterialDescLabel.text = def.NameRu + ": " + def.TilesSummaryRu;
            }
        }

        private void SyncWaterTypeVisuals()
        {
            foreach (KeyValuePair<WaterBrushType, StyledButton> kvp in _waterTypeButtons)
            {
                HighlightToggleBtn(kvp.Value, kvp.Key == _activeWaterType);
            }
            SyncWaterSettingsVisuals();
        }

        /// <summary>
        /// Moves the bank slider without notify and writes its label directly in the same format as
        /// the slider's formatter, for example 5 cells as "5 cells (10 u.)".
        /// </summary>
        private void SyncWaterSettingsVisuals()
        {
            if (_settings == null) return;

            if (_editorShoreBlendSlider != null)
            {
                _editorShoreBlendSlider.Slider.SetValueWithoutNotify(_settings.ShoreBlendCells);
                _editorShoreBlendSlider.ValueLabel.text = Loc.Tr($"{_settings.ShoreBlendCells} cells ({_settings.ShoreBlendCells * 2} u.)", $"{_settings.ShoreBlendCells} яч. ({_settings.ShoreBlendCells * 2} ед.)");
            }

            if (_editorShoreTilesToggleBtn != null)
            {
                _editorShoreTilesToggleBtn.Label.text = _settings.BlendShorelineTiles ? Loc.Tr("[✓] Sand / gravel along water", "[✓] Песок / галька у воды") : Loc.Tr("[ ] No shoreline tiles", "[ ] Без прибрежных тайлов");
                HighlightToggleBtn(_editorShoreTilesToggleBtn, _settings.BlendShorelineTiles);
            }
        }

        /// <summary>
        /// Highlights the selected biome and names it under the grid.
        /// </summary>
        private void SyncBiomeSwatchVisuals()
        {
            foreach (KeyValuePair<BiomeId, StyledButton> kvp in _biomeSwatchButtons)
            {
                HighlightToggleBtn(kvp.Value, kvp.Key == _selectedPaintBiome);
            }

            if (_selectedBiomeLabel != null)
            {
                BiomeDefinition selectedDef = BiomeCatalog.GetBiome(_selectedPaintBiome);
                _selectedBiomeLabel.text = Loc.Tr("Selected: " + selectedDef.NameRu, "Выбран: " + selectedDef.NameRu);
            }
        }

        private void SyncPropCategoryVisuals()
        {
            foreach (KeyValuePair<PropCategory, StyledButton> kvp in _propCategoryButtons)
            {
                HighlightToggleBtn(kvp.Value, kvp.Key == _selectedPropCategory);
            }
        }

        /// <summary>
        /// Colours the prop cap readout by value: up to 3 in emerald, 4 or 5 in amber with a
        /// warning, 6 and above in a reddish tone.
        /// </summary>
        private void SyncPropLimitReadout()
        {
            if (_propLimitReadoutLabel == null || _settings == null) return;

            int limit = _settings.MaxPropsPerCell;
            if (limit <= 3)
            {
                _propLimitReadoutLabel.text = Loc.Tr($"Cap: ≤{limit} obj./tile (safe)", $"Лимит: ≤{limit} об./тайл (безопасно)");
                _propLimitReadoutLabel.color = UiTheme.Emerald;
            }
            else
            {
                _propLimitReadoutLabel.text = Loc.Tr($"⚠ Cap: ≤{limit} obj./tile — at your own risk!", $"⚠ Лимит: ≤{limit} об./тайл — на свой страх и риск!");
                _propLimitReadoutLabel.color = limit >= 6 ? new Color(1f, 0.42f, 0.34f, 1f) : UiTheme.Amber;
            }
        }

        private void SyncShowPropsToggleVisual()
        {
            if (_showPropsPreviewBtn == null || _settings == null) return;
            bool show = _settings.ShowPropsOnPreview;
            _showPropsPreviewBtn.Label.text = show ? Loc.Tr("[✓] Props", "[✓] Детали") : Loc.Tr("[ ] Props", "[ ] Детали");
            HighlightToggleBtn(_showPropsPreviewBtn, show);
        }

        /// <summary>
        /// Moves the flatten slider without triggering its callback and rewrites its label; called
        /// after a click samples a new target height.
        /// </summary>
        private void SyncFlattenTargetSlider()
        {
            if (_flattenTargetSlider == null) return;
            bool savedSuppress = _suppressCallbacks;
            _suppressCallbacks = true;
            _flattenTargetSlider.Slider.SetValueWithoutNotify(_flattenTargetNorm01);
            _flattenTargetSlider.ValueLabel.text = FormatFlattenTargetLabel(_flattenTargetNorm01);
            _suppressCallbacks = savedSuppress;
        }

        /// <summary>
        /// Rewrites only the label, because its step count depends on MaxElevationSteps, which can
        /// change with settings while the slider value stays the same.
        /// </summary>
        private void RefreshFlattenTargetLabel()
        {
            if (_flattenTargetSlider != null)
            {
                _flattenTargetSlider.ValueLabel.text = FormatFlattenTargetLabel(_flattenTargetNorm01);
            }
        }

        private void SyncFlattenAutoPickVisual()
        {
            if (_flattenAutoPickBtn == null) return;
            _flattenAutoPickBtn.Label.text = _flattenAutoPickOnClick
                ? Loc.Tr("[✓] Sample height on click", "[✓] Брать высоту по клику")
                : Loc.Tr("[ ] Sample height on click", "[ ] Брать высоту по клику");
            HighlightToggleBtn(_flattenAutoPickBtn, _flattenAutoPickOnClick);
        }

        private void UpdatePreviewModeHighlights()
        {
            HighlightToggleBtn(_prevModeReliefBtn, _previewMode == PreviewRenderMode.BiomeAndRelief);
            HighlightToggleBtn(_prevModeHeightBtn, _previewMode == PreviewRenderMode.Heightmap);
            HighlightToggleBtn(_prevModeBiomeBtn, _previewMode == PreviewRenderMode.BiomeMask);
        }

        /// <summary>
        /// Enables undo/redo and each clear button from the overlay's state and writes the
        /// per-layer edit counts. Counts are queried only for layers that report edits, and every
        /// value is false or 0 while the overlay is null.
        /// </summary>
        private void SyncOverlayButtonsAndSummary()
        {
            bool canUndo = _paintOverlay != null && _paintOverlay.CanUndo;
            bool canRedo = _paintOverlay != null && _paintOverlay.CanRedo;
            bool hasHeights = _paintOverlay != null && _paintOverlay.HasHeightEdits;
            bool hasBiomes = _paintOverlay != null && _paintOverlay.HasBiomeEdits;
            bool hasWater = _paintOverlay != null && _paintOverlay.HasWaterEdits;
            bool hasRoads = _paintOverlay != null && _paintOverlay.HasRoadEdits;
            bool hasProps = _paintOverlay != null && _paintOverlay.HasPropEdits;
            bool hasAny = _paintOverlay != null && _paintOverlay.HasAnyEdits;

            int hCount = hasHeights ? _paintOverlay.GetModifiedHeightCellCount() : 0;
            int bCount = hasBiomes ? _paintOverlay.GetBiomeOverrideCellCount() : 0;
            int wCount = hasWater ? _paintOverlay.GetPaintedWaterCellCount() : 0;
            int rCount = hasRoads ? _paintOverlay.GetPaintedRoadCellCount() : 0;
            int pCount = hasProps ? _paintOverlay.GetPaintedPropCellCount() : 0;

            SetButtonInteractable(_undoBtn, canUndo, UiTheme.BtnDefault);
            SetButtonInteractable(_redoBtn, canRedo, UiTheme.BtnDefault);

            UpdateClearButton(_clearHeightsBtn, Loc.Tr("Heights", "Высоты"), hCount, hasHeights, UiTheme.BtnDefault);
            UpdateClearButton(_clearBiomesBtn, Loc.Tr("Biomes", "Биомы"), bCount, hasBiomes, UiTheme.BtnDefault);
            UpdateClearButton(_clearWaterBtn, Loc.Tr("Water", "Вода"), wCount, hasWater, UiTheme.BtnDefault);
            UpdateClearButton(_clearRoadsBtn, Loc.Tr("Roads", "Дороги"), rCount, hasRoads, UiTheme.BtnDefault);
            UpdateClearButton(_clearPropsBtn, Loc.Tr("Props", "Детали"), pCount, hasProps, UiTheme.BtnDefault);
            SetButtonInteractable(_clearAllBtn, hasAny, hasAny ? UiTheme.BtnDanger : UiTheme.BtnSubtle);

            if (_editsSummaryLabel != null)
            {
                if (!hasAny)
                {
                    _editsSummaryLabel.text = Loc.Tr("No manual edits", "Ручных правок нет");
                    _editsSummaryLabel.color = UiTheme.TextMuted;
                }
                else
                {
                    // Example summary: 12 edited height cells and 3 road cells give "Hgt:12 •
                    // Bio:0 • Wat:0 • Rd:3 • Prp:0".
                    _editsSummaryLabel.text = Loc.Tr($"Hgt:{hCount} • Bio:{bCount} • Wat:{wCount} • Rd:{rCount} • Prp:{pCount}", $"Выс:{hCount} • Биом:{bCount} • Вода:{wCount} • Дор:{rCount} • Дет:{pCount}");
                    _editsSummaryLabel.color = UiTheme.Gold;
                }
            }
        }

        /// <summary>
        /// Appends the count when positive, for example "Water (34)", and greys the button out when
        /// its layer has no edits.
        /// </summary>
        private static void UpdateClearButton(StyledButton btn, string baseLabel, int count, bool active, Color activeBg)
        {
            if (btn == null) return;
            btn.Label.text = count > 0 ? $"{baseLabel} ({count})" : baseLabel;
            SetButtonInteractable(btn, active, active ? activeBg : UiTheme.BtnSubtle);
        }

        private void UpdateToolAccentStrip(PaintToolMode mode)
        {
            if (_toolAccentStrips.TryGetValue(mode, out Image strip) && strip != null)
            {
                strip.color = GetCurrentToolBrushColor(mode);
            }
        }

        /// <summary>
        /// Sends the active tool, radius and current brush colour to the canvas, which draws the
        /// brush outline from them.
        /// </summary>
        private void UpdateCanvasBrushPreview()
        {
            if (_mapCanvas == null) return;
            _mapCanvas.SetBrushPreview(_activeTool, _brushRadiusCells, GetCurrentToolBrushColor(_activeTool));
        }

        private Color GetCurrentToolBrushColor(PaintToolMode mode)
        {
            return InteractiveMapCanvas.GetToolBrushColor(mode, _selectedPaintBiome, _selectedPropCategory, _activeWaterType);
        }

        /// <summary>
        /// With the pointer off the map or outside the grid, shows a map summary, or just the zoom
        /// when no terrain exists. Over a cell, shows world coordinates, height, water or biome
        /// state, road state and the cell's prop count.
        /// </summary>
        private void UpdateCursorInfoBar(int gx, int gz, bool isInside)
        {
            if (_cursorInfoLabel == null) return;

            int zoomVal = _mapCanvas != null ? _mapCanvas.ZoomPercent : 100;
            if (!isInside || _currentResult == null || gx < 0 || gx >= _currentResult.Width2x2 || gz < 0 || gz >= _currentResult.Depth2x2)
            {
                if (_currentResult != null)
                {
                    _cursorInfoLabel.text = Loc.Tr(
                        $"Map {_currentResult.Width2x2}×{_currentResult.Depth2x2} ({_currentResult.WorldWidthUnits:0}×{_currentResult.WorldDepthUnits:0} u.) | " +
                        $"Water: {_currentResult.WaterCellCount} | Roads: {_currentResult.RoadCellCount} | " +
                        $"Props: {_currentResult.TotalPropCount} | Zoom: {zoomVal}%",
                        $"Карта {_currentResult.Width2x2}×{_currentResult.Depth2x2} ({_currentResult.WorldWidthUnits:0}×{_currentResult.WorldDepthUnits:0} ед.) | " +
                        $"Вода: {_currentResult.WaterCellCount} | Дор: {_currentResult.RoadCellCount} | " +
                        $"Детали: {_currentResult.TotalPropCount} | Зум: {zoomVal}%");
                }
                else
                {
                    _cursorInfoLabel.text = Loc.Tr($"Zoom: {zoomVal}%", $"Зум: {zoomVal}%");
                }
                return;
            }

            ref TerrainCell2x2 cell = ref _currentResult.Cells[gx, gz];
            // Each grid cell covers 2×2 world units, so cell (10, 4) shows as X:20 Z:8.
            int worldX = gx * 2;
            int worldZ = gz * 2;

            string stateStr;
            if (cell.IsWater)
            {
                // Water cells show their body kind when known, otherwise whether the water was
                // painted by hand, followed by the bed depth in steps when it is above 0.
                string wname = cell.WaterKind != WaterBodyKind.None ? TerrainPaintOverlay.GetWaterBodyKindNameRu(cell.WaterKind) : (cell.IsManualWater ? Loc.Tr("Water (manual)", "Вода (ручн.)") : Loc.Tr("Water", "Вода"));
                stateStr = cell.WaterDepthSteps > 0 ? Loc.Tr($"{wname} (bed −{cell.WaterDepthSteps} sl.)", $"{wname} (дно −{cell.WaterDepthSteps} сл.)") : wname;
            }
            else
            {
                string biome = BiomeCatalog.GetBiome(cell.ResolvedBiome).ShortNameRu;
                stateStr = cell.IsShoreline ? Loc.Tr(biome + " (shore)", biome + " (берег)") : biome;
            }

            string roadStr = string.Empty;
            // Roads report whether they were painted by hand or placed automatically, with the
            // material's short name; verge cells next to roads get their own tag.
            if (cell.IsRoad)
            {
                string matShort = RoadCatalog.GetRoadMaterialShortNameRu(cell.RoadMaterial);
                roadStr = cell.IsManualRoad ? Loc.Tr(" | Road (manual, " + matShort + ")", " | Дорога (ручн., " + matShort + ")") : Loc.Tr(" | Road (auto, " + matShort + ")", " | Дорога (авто, " + matShort + ")");
            }
            else if (cell.IsRoadShoulder)
            {
                roadStr = Loc.Tr(" | Verge", " | Обочина");
            }

            // A null per-cell prop count array is shown as 0 props.
            int propCount = _currentResult.CellPropCount != null ? _currentResult.CellPropCount[gx, gz] : 0;

            _cursorInfoLabel.text = Loc.Tr(
                $"X:{worldX} Z:{worldZ} (2×2: {gx},{gz}) | Hgt: {cell.WorldY:0.0} ({cell.ElevationStep} sl.) | {stateStr}{roadStr} | Props: {propCount} | Zoom: {zoomVal}%",
                $"X:{worldX} Z:{worldZ} (2×2: {gx},{gz}) | Выс: {cell.WorldY:0.0} ({cell.ElevationStep} сл.) | {stateStr}{roadStr} | Детали: {propCount} | Зум: {zoomVal}%");
        }

        /// <summary>
        /// Always overwrites the status line with the bridge's board/GM message, in secondary
        /// colour when IsInBoardAndGm is true and in amber otherwise.
        /// </summary>
        private void UpdateBoardStatusIfIdle()
        {
            if (TaleSpireTerrainBridge.IsInBoardAndGm(out string message))
            {
                SetStatus(message, UiTheme.TextSecondary);
            }
            else
            {
                SetStatus(message, UiTheme.Amber);
            }
        }

        /// <summary>
        /// Example: 0.5 with MaxElevationSteps 20 gives "50% (10 sl.)"; without settings or with a
        /// maximum of 0, only "50%".
        /// </summary>
        private string FormatFlattenTargetLabel(float norm01)
        {
            int pct = Mathf.RoundToInt(norm01 * 100f);
            if (_settings != null && _settings.MaxElevationSteps > 0)
            {
                int sl = Mathf.RoundToInt(norm01 * _settings.MaxElevationSteps);
                return Loc.Tr($"{pct}% ({sl} sl.)", $"{pct}% ({sl} сл.)");
            }
            return $"{pct}%";
        }

        /// <summary>
        /// Whole radii print without decimals and fractional ones with one, both with the unit
        /// width at two units per cell: 3 gives "3 cells (6 u.)", 2.5 gives "2.5 cells (5 u.)".
        /// </summary>
        private static string FormatRadiusLabel(float radiusCells)
        {
            float rounded = Mathf.Round(radiusCells);
            if (Mathf.Abs(radiusCells - rounded) < 0.05f)
            {
                int whole = Mathf.RoundToInt(rounded);
                return Loc.Tr($"{whole} cells ({whole * 2} u.)", $"{whole} яч. ({whole * 2} ед.)");
            }
            return Loc.Tr($"{radiusCells:0.0} cells ({radiusCells * 2f:0.#} u.)", $"{radiusCells:0.0} яч. ({radiusCells * 2f:0.#} ед.)");
        }

        /// <summary>
        /// Gives a slider's value label a minimum and preferred width so values of different
        /// lengths do not shift the slider track.
        /// </summary>
        private static void TightenSliderValueWidth(LabeledSliderControl ctrl, float minW, float prefW)
        {
            if (ctrl?.ValueLabel == null) return;
            UiFactory.SetLayout(ctrl.ValueLabel.gameObject, minW, prefW, 0f, -1f, -1f, -1f);
        }

        /// <summary>
        /// Toggle-style highlight, applied without animation so selection changes show immediately.
        /// </summary>
        private static void HighlightToggleBtn(StyledButton btn, bool active)
        {
            if (btn == null) return;
            UiFactory.ApplyButtonColor(btn.Button, active ? UiTheme.BtnActiveTab : UiTheme.BtnSubtle, animate: false);
            btn.Label.color = active ? UiTheme.Gold : UiTheme.TextSecondary;
        }

        /// <summary>
        /// Sets interactability and base colour together, with animation, and dims the label while
        /// disabled.
        /// </summary>
        private static void SetButtonInteractable(StyledButton btn, bool interactable, Color baseColor)
        {
            if (btn?.Button == null) return;
            btn.Button.interactable = interactable;
            UiFactory.ApplyButtonColor(btn.Button, baseColor, animate: true);
            btn.Label.color = interactable ? UiTheme.TextPrimary : UiTheme.TextMuted;
        }

        /// <summary>
        /// Scales 0–255 channels to Unity's 0–1 range, for example 128 becomes about 0.502, with
        /// full opacity.
        /// </summary>
        private static Color ToUnityColor(RgbColor c)
        {
            return new Color(c.R / 255f, c.G / 255f, c.B / 255f, 1f);
        }

        /// <summary>
        /// Returns true when the selected UI object holds a TextMeshPro or legacy input field; any
        /// exception during the lookup is swallowed and counts as no focus.
        /// </summary>
        private static bool IsAnyInputFocused()
        {
            try
            {
                GameObject selected = EventSystem.current?.currentSelectedGameObject;
                if (selected != null)
                {
                    if (selected.GetComponent<TMP_InputField>() != null || selected.GetComponent<InputField>() != null)
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }
    }
}
