/*
 * Mounts the plugin's UI onto the game's GUIManager canvas: a side panel, a centered expanded map
 * modal, and a GM-only tab inside one of the GUIManager's border containers. It reaches private
 * GUIManager and container fields through Harmony reflection. EnsureMounted is the entry point
 * that Open and OpenExpandedMap call. It rebuilds both windows when they are missing or the
 * GUIManager instance has changed, and it re-creates the tab whenever it remounts. The panel and
 * modal share one settings object and one paint overlay, and the host's private handlers pass
 * terrain results, settings changes, preview mode and generate requests between them. Hide and
 * HideExpandedMap invoke the save callback, while Shutdown destroys everything without saving.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using Bounce.Singletons;
using HarmonyLib;
using TSTerrainGenerator.Core;
using TSTerrainGenerator.UI;
using UnityEngine;
using UnityEngine.UI;

namespace TSTerrainGenerator.TaleSpire
{
    /// <summary>
    /// UI host: vertical panel on a dock (Left/Right) plus a large centered expanded map modal that overlays the UI.
    /// </summary>
    public sealed class FloatingWindowHost
    {
        /// <summary>
        /// Reflection handles for private game fields. Every use below goes through ?., so a handle
        /// that did not resolve makes the read yield null or skips the write.
        /// </summary>
        private static readonly FieldInfo GuiCanvasField = AccessTools.Field(typeof(GUIManager), "_canvas");
        private static readonly FieldInfo GuiTsRectField = AccessTools.Field(typeof(GUIManager), "_tsRect");
        private static readonly FieldInfo RightBorderField = AccessTools.Field(typeof(GUIManager), "_rightBornerContainer");
        private static readonly FieldInfo LeftBorderField = AccessTools.Field(typeof(GUIManager), "_leftBornerContainer");
        private static readonly FieldInfo ContentContainerField = AccessTools.Field(typeof(UI_BorderContainer), "_contentContainer");
        private static readonly FieldInfo ContentIconField = AccessTools.Field(typeof(UIContainerContent), "_icon");
        private static readonly FieldInfo ContentNameField = AccessTools.Field(typeof(UIContainerContent), "_panelName");

        /// <summary>
        /// Shared with both views, so edits in either window change the same settings and paint
        /// data.
        /// </summary>
        private readonly TerrainGenSettings _settings;
        private readonly TerrainPaintOverlay _paintOverlay;
        private readonly Sprite _tabIcon;
        private readonly ManualLogSource _logger;
        private readonly Func<DockSide> _dockSideProvider;
        private readonly Action _onSaveSettings;
        private readonly Action _onToggleLanguage;

        /// <summary>
        /// The GUIManager instance the windows were built on. IsMounted compares it against the
        /// live singleton, so a different instance forces a full rebuild.
        /// </summary>
        private GUIManager _mountedGui;
        /// <summary>
        /// The border container holding the tab. EnsureMounted compares it with GetTargetContainer,
        /// so a change of dock side triggers a remount.
        /// </summary>
        private UI_BorderContainer _mountedContainer;

        /// <summary>
        /// The tab's GameObject and content. They are re-created on every remount and stay null if
        /// the container's content root could not be read.
        /// </summary>
        private GameObject _dockTriggerRoot;
        private UIContainerContent _dockContent;

        private GameObject _windowRoot;
        private TerrainGeneratorPanelView _panelView;

        private GameObject _expandedModalRoot;
        private ExpandedMapModalView _expandedModalView;

        /// <summary>
        /// True only while both window roots and both views exist and the GUIManager singleton is
        /// still the one they were built under.
        /// </summary>
        public bool IsMounted =>
            _windowRoot != null &&
            _panelView != null &&
            _expandedModalRoot != null &&
            _expandedModalView != null &&
            SingletonBehaviour<GUIManager>.HasInstance &&
            _mountedGui == SingletonBehaviour<GUIManager>.Instance;

        public bool IsOpen => IsMounted && _windowRoot.activeSelf;

        public bool IsExpandedMapOpen => IsMounted && _expandedModalRoot.activeSelf;

        public FloatingWindowHost(
            TerrainGenSettings settings,
            TerrainPaintOverlay paintOverlay,
            Sprite tabIcon,
            ManualLogSource logger,
            Func<DockSide> dockSideProvider,
            Action onSaveSettings,
            Action onToggleLanguage = null)
        {
            // A null settings object gets defaults, and a missing overlay is sized from the
            // settings' 2x2 grid width and depth.
            _settings = settings ?? new TerrainGenSettings();
            _paintOverlay = paintOverlay ?? new TerrainPaintOverlay(_settings.GridWidth2x2, _settings.GridDepth2x2);
            _tabIcon = tabIcon;
            _logger = logger;
            _dockSideProvider = dockSideProvider;
            _onSaveSettings = onSaveSettings;
            _onToggleLanguage = onToggleLanguage;
        }

        /// <summary>
        /// Renames the tab, asks the container to redraw its icons, and rebuilds the text of both
        /// views. If the modal is open, it then pushes the panel's current result, texture and
        /// preview mode back into it.
        /// </summary>
        public void RefreshLanguage()
        {
            try
            {
                if (_dockContent != null)
                {
                    ContentNameField?.SetValue(_dockContent, Loc.Tr("Terrain Generator", "Генератор Ландшафта"));
                    _mountedContainer?.RequestIconUpdate();
                }

                _panelView?.RebuildForLanguageChange();
                _expandedModalView?.RebuildForLanguageChange();

                if (IsExpandedMapOpen && _expandedModalView != null)
                {
                    if (_panelView?.CurrentResult != null)
                    {
                        _expandedModalView.RefreshFromTerrain(_panelView.CurrentResult, _panelView.PreviewTexture, _panelView.CurrentPreviewMode);
                    }
                }
            }
            catch (Exception ex)
            {
                // Language refresh failures are only logged, so a broken relabel never throws into
                // the caller.
                _logger?.LogWarning($"Failed to refresh UI language: {ex.Message}");
            }
        }

        public void Shutdown()
        {
            // Cleared first so progress messages stop reaching views that are about to be
            // destroyed.
            TaleSpireTerrainBridge.OnChunkProgressMessage = null;
            UI_BorderContainer savedContainer = _mountedContainer;

            if (_dockTriggerRoot != null)
            {
                // Destroy is deferred to the end of the frame, so the tab is detached first. This
                // way the container's icon refresh below no longer finds it.
                _dockTriggerRoot.transform.SetParent(null, false);
                UnityEngine.Object.Destroy(_dockTriggerRoot);
                _dockTriggerRoot = null;
                _dockContent = null;
            }

            savedContainer?.RequestIconUpdate();

            if (_expandedModalRoot != null)
            {
                // The modal gets its hide notification before destruction, but unlike
                // HideExpandedMap no save callback runs here.
                _expandedModalView?.OnModalHidden();
                UnityEngine.Object.Destroy(_expandedModalRoot);
                _expandedModalRoot = null;
                _expandedModalView = null;
            }

            if (_windowRoot != null)
            {
                UnityEngine.Object.Destroy(_windowRoot);
                _windowRoot = null;
                _panelView = null;
            }

            _mountedGui = null;
            _mountedContainer = null;
        }

        /// <summary>
        /// Returns false until the GUIManager exists and reports HasInitalized. The fast path
        /// returns true when already mounted on the target container. Otherwise it either rebuilds
        /// both windows or just repositions the panel, and then always re-creates the tab. Callers
        /// treat false as "do nothing".
        /// </summary>
        public bool EnsureMounted()
        {
            try
            {
                if (!SingletonBehaviour<GUIManager>.HasInstance || !SingletonBehaviour<GUIManager>.Instance.HasInitalized)
                {
                    return false;
                }

                var gui = SingletonBehaviour<GUIManager>.Instance;
                UI_BorderContainer containerRef = GetTargetContainer(gui);

                if (IsMounted && _mountedContainer == containerRef)
                {
                    return true;
                }

                // Fonts are prepared before any view builds its text.
                UiTheme.EnsureFonts(_logger);

                // A full rebuild happens when either window is missing or the GUIManager changed.
                // Leftover windows from the old instance are destroyed first.
                if (_windowRoot == null || _expandedModalRoot == null || _mountedGui != gui)
                {
                    if (_expandedModalRoot != null)
                    {
                        UnityEngine.Object.Destroy(_expandedModalRoot);
                        _expandedModalRoot = null;
                        _expandedModalView = null;
                    }

                    if (_windowRoot != null)
                    {
                        UnityEngine.Object.Destroy(_windowRoot);
                        _windowRoot = null;
                        _panelView = null;
                    }

                    RectTransform canvasRoot = GetCanvasRoot(gui);
                    if (canvasRoot == null)
                    {
                        _logger?.LogError("Could not locate GUIManager Canvas/RectTransform for terrain generator window.");
                        return false;
                    }

                    // Canvas dimensions above 120 are treated as laid out. Smaller ones fall back
                    // to fixed defaults throughout this method.
                    var canvasRect = canvasRoot.rect;

                    _expandedModalRoot = new GameObject("TSTerrainGenerator_ExpandedMapModal", typeof(RectTransform));
                    var modalRt = _expandedModalRoot.GetComponent<RectTransform>();
                    modalRt.SetParent(canvasRoot, false);
                    modalRt.anchorMin = new Vector2(0.5f, 0.5f);
                    modalRt.anchorMax = new Vector2(0.5f, 0.5f);
                    modalRt.pivot = new Vector2(0.5f, 0.5f);

                    // Large centered window (overlays UI over terrain/world).
                    Vector2 preferredSize = ExpandedMapModalView.DefaultWindowSize;
                    Vector2 minSize = ExpandedMapModalView.MinWindowSize;
                    // The modal is capped at 90% of the canvas. Its minimum is also capped at 90%,
                    // so Clamp's minimum never exceeds its maximum. For example, a 1000-wide
                    // canvas limits the width to 900 whatever the default or minimum sizes are.
                    if (canvasRect.width > 120f)
                    {
                        float minW = Mathf.Min(minSize.x, canvasRect.width * 0.9f);
                        float maxW = canvasRect.width * 0.9f;
                        preferredSize.x = Mathf.Clamp(preferredSize.x, minW, maxW);
                    }
                    if (canvasRect.height > 120f)
                    {
                        float minH = Mathf.Min(minSize.y, canvasRect.height * 0.9f);
                        float maxH = canvasRect.height * 0.9f;
                        preferredSize.y = Mathf.Clamp(preferredSize.y, minH, maxH);
                    }
                    modalRt.sizeDelta = preferredSize;
                    modalRt.anchoredPosition = Vector2.zero;
                    modalRt.localScale = Vector3.one;

                    // Each window has its own sorting canvas. The modal (54) sorts above the panel
                    // (52), so it covers it. A nested canvas needs its own GraphicRaycaster to
                    // receive clicks.
                    var modalCanvas = _expandedModalRoot.AddComponent<Canvas>();
                    modalCanvas.overrideSorting = true;
                    modalCanvas.sortingOrder = 54;
                    _expandedModalRoot.AddComponent<GraphicRaycaster>();

                    _expandedModalView = _expandedModalRoot.AddComponent<ExpandedMapModalView>();
                    // The modal's callbacks route close, overlay edits, preview mode, generate
                    // requests and settings edits back through the host to the panel.
                    _expandedModalView.Initialize(
                        _settings,
                        _paintOverlay,
                        _logger,
                        () => HideExpandedMap(),
                        handleModalPaintOverlayMutated,
                        handleModalPreviewModeChanged,
                        handleModalGenerateOnBoardRequested,
                        handleModalSettingsMutated,
                        _onToggleLanguage);
                    // Built hidden, then shown by OpenExpandedMap.
                    _expandedModalRoot.SetActive(false);

                    _windowRoot = new GameObject("TSTerrainGenerator_FloatingWindow", typeof(RectTransform));
                    var windowRt = _windowRoot.GetComponent<RectTransform>();
                    windowRt.SetParent(canvasRoot, false);
                    windowRt.anchorMin = new Vector2(0.5f, 0.5f);
                    windowRt.anchorMax = new Vector2(0.5f, 0.5f);
                    windowRt.pivot = new Vector2(0.5f, 0.5f);

                    // The panel is at most 440 wide or 45% of the canvas, and at most 820 high or
                    // 90% of the canvas.
                    float maxWidth = canvasRect.width > 120f ? Mathf.Min(440f, canvasRect.width * 0.45f) : 440f;
                    float maxHeight = canvasRect.height > 120f ? Mathf.Min(820f, canvasRect.height * 0.9f) : 820f;
                    windowRt.sizeDelta = new Vector2(maxWidth, maxHeight);

                    // Places the panel against the chosen edge with a 58-unit gap. For example, on
                    // a 1920-wide canvas the half width is 960, so a 440-wide panel on the right
                    // gets x = 960 - 220 - 58 = 682, and -682 on the left.
                    var dockSide = _dockSideProvider?.Invoke() ?? DockSide.Right;
                    float canvasHalf = canvasRect.width > 120f ? canvasRect.width * 0.5f : 960f;
                    float offsetDocked = 58f;
                    float anchorX = dockSide == DockSide.Left
                        ? (-canvasHalf + maxWidth * 0.5f + offsetDocked)
                        : (canvasHalf - maxWidth * 0.5f - offsetDocked);

                    windowRt.anchoredPosition = new Vector2(anchorX, -10f);
                    windowRt.localScale = Vector3.one;

                    var rootCanvas = _windowRoot.AddComponent<Canvas>();
                    rootCanvas.overrideSorting = true;
                    rootCanvas.sortingOrder = 52;
                    _windowRoot.AddComponent<GraphicRaycaster>();

                    // Set only during a full rebuild. Errors show with the amber bar and other
                    // messages with the teal bar. The modal only gets messages while visible, and
                    // the panel always does.
                    TaleSpireTerrainBridge.OnChunkProgressMessage = (msg, isError) =>
                    {
                        var bar = isError ? UiTheme.Amber : UiTheme.Teal;
                        _panelView?.SetStatus(msg, bar);
                        if (_expandedModalRoot != null && _expandedModalRoot.activeSelf)
                        {
                            _expandedModalView?.SetStatus(msg, bar);
                        }
                    };

                    // The panel's callbacks let it hide the host, save settings, open the modal
                    // with an optional starting tool, and push results and settings changes to the
                    // modal.
                    _panelView = _windowRoot.AddComponent<TerrainGeneratorPanelView>();
                    _panelView.Initialize(
                        _settings,
                        _paintOverlay,
                        _logger,
                        () => Hide(),
                        _onSaveSettings,
                        initialTool => OpenExpandedMap(initialTool),
                        handlePanelTerrainUpdated,
                        handlePanelSettingsChanged,
                        _onToggleLanguage);
                    _windowRoot.SetActive(false);
                }
                else if (_mountedContainer != containerRef && _windowRoot != null)
                {
                    var canvasRoot = GetCanvasRoot(gui);
                    if (canvasRoot != null)
                    {
                        var windowRt = _windowRoot.GetComponent<RectTransform>();
                        var canvasRect = canvasRoot.rect;
                        var dockSide = _dockSideProvider?.Invoke() ?? DockSide.Right;
                        float canvasHalf = canvasRect.width > 120f ? canvasRect.width * 0.5f : 960f;
                        float w = windowRt.sizeDelta.x > 1f ? windowRt.sizeDelta.x : 440f;
                        float anchorX = dockSide == DockSide.Left
                            ? (-canvasHalf + w * 0.5f + 58f)
                            : (canvasHalf - w * 0.5f - 58f);
                        windowRt.anchoredPosition = new Vector2(anchorX, windowRt.anchoredPosition.y);
                    }
                }

                UI_BorderContainer oldContainer = _mountedContainer;

                // Any existing tab is torn down, detached before Destroy, so a fresh one can be
                // built in the current target container.
                if (_dockTriggerRoot != null)
                {
                    _dockTriggerRoot.transform.SetParent(null, false);
                    UnityEngine.Object.Destroy(_dockTriggerRoot);
                    _dockTriggerRoot = null;
                    _dockContent = null;
                }

                // The previous container is refreshed so the tab disappears from it.
                if (oldContainer != null && oldContainer != containerRef)
                {
                    oldContainer.RequestIconUpdate();
                }

                if (containerRef != null)
                {
                    // If the container's private content root can't be read, no tab is created.
                    // The mount still succeeds, with the windows reachable only through Open or
                    // Toggle.
                    var contentRoot = ContentContainerField?.GetValue(containerRef) as Transform;
                    if (contentRoot != null)
                    {
                        _dockTriggerRoot = new GameObject("TSTerrainGenerator_DockTrigger", typeof(RectTransform));
                        var dockRt = _dockTriggerRoot.GetComponent<RectTransform>();
                        // Added as the last child and stretched to fill the content area.
                        dockRt.SetParent(contentRoot, false);
                        dockRt.SetAsLastSibling();
                        dockRt.anchorMin = Vector2.zero;
                        dockRt.anchorMax = Vector2.one;
                        dockRt.offsetMin = Vector2.zero;
                        dockRt.offsetMax = Vector2.zero;
                        dockRt.localScale = Vector3.one;

                        var dockUiContent = _dockTriggerRoot.AddComponent<UIContainerContent>();
                        _dockContent = dockUiContent;
                        // The tab is shown to the GM only, and only while on a board.
                        dockUiContent.GMVisable = true;
                        dockUiContent.PlayerVisable = false;
                        dockUiContent.SpectatorVisable = false;
                        dockUiContent.AllowedOutsideOfBoards = false;

                        // The icon and display name live in private fields, so they are written
                        // through reflection.
                        ContentIconField?.SetValue(dockUiContent, _tabIcon);
                        ContentNameField?.SetValue(dockUiContent, Loc.Tr("Terrain Generator", "Генератор Ландшафта"));

                        // When the container opens this content, the relay runs Toggle instead.
                        _dockTriggerRoot.AddComponent<DockTriggerRelay>().Initialize(containerRef, () => Toggle());

                        // The content object is left inactive, and the container is asked to
                        // refresh its icons so the new tab shows up.
                        _dockTriggerRoot.SetActive(false);
                        containerRef.RequestIconUpdate();
                    }
                }

                _mountedGui = gui;
                _mountedContainer = containerRef;

                _logger?.LogInfo($"Mounted vertical terrain generator side-panel + expanded map modal + {_dockSideProvider?.Invoke() ?? DockSide.Right} dock trigger.");
                return true;
            }
            catch (Exception ex)
            {
                TaleSpireTerrainBridge.OnChunkProgressMessage = null;
                if (_expandedModalRoot != null)
                {
                    UnityEngine.Object.Destroy(_expandedModalRoot);
                    _expandedModalRoot = null;
                    _expandedModalView = null;
                }
                if (_windowRoot != null)
                {
                    UnityEngine.Object.Destroy(_windowRoot);
                    _windowRoot = null;
                    _panelView = null;
                }
                _mountedGui = null;
                _mountedContainer = null;
                _logger?.LogError($"Failed to mount floating terrain generator window: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Prefers the GUIManager's Canvas RectTransform and falls back to its _tsRect field.
        /// Unity's overloaded != null also rejects a destroyed canvas.
        /// </summary>
        private static RectTransform GetCanvasRoot(GUIManager gui)
        {
            if (GuiCanvasField?.GetValue(gui) is Canvas canvas && canvas != null)
            {
                return canvas.GetComponent<RectTransform>();
            }

            return GuiTsRectField?.GetValue(gui) as RectTransform;
        }

        /// <summary>
        /// Uses the configured side and falls back to the right border, then the left. It can
        /// return null, in which case the windows mount without a tab.
        /// </summary>
        private UI_BorderContainer GetTargetContainer(GUIManager gui)
        {
            var side = _dockSideProvider?.Invoke() ?? DockSide.Right;
            UI_BorderContainer chosen = side == DockSide.Left
                ? LeftBorderField?.GetValue(gui) as UI_BorderContainer
                : RightBorderField?.GetValue(gui) as UI_BorderContainer;
            if (chosen != null)
            {
                return chosen;
            }

            UI_BorderContainer fallback = RightBorderField?.GetValue(gui) as UI_BorderContainer;
            fallback ??= LeftBorderField?.GetValue(gui) as UI_BorderContainer;
            return fallback;
        }

        public void Open()
        {
            // Nothing happens if mounting fails.
            if (!EnsureMounted()) return;
            try
            {
                _windowRoot.SetActive(true);
                // Moves the panel to the end of the canvas root's child list.
                _windowRoot.transform.SetAsLastSibling();
                _panelView.OnWindowOpened();
            }
            catch (Exception ex)
            {
                _logger?.LogError($"Error opening terrain generator window: {ex}");
            }
        }

        /// <summary>
        /// The panel brings its result up to date first, so the modal opens on the panel's current
        /// terrain, texture and preview mode. If given, initialTool picks the modal's starting
        /// paint tool.
        /// </summary>
        public void OpenExpandedMap(PaintToolMode? initialTool = null)
        {
            if (!EnsureMounted()) return;
            try
            {
                _panelView.EnsureResultUpToDate();

                _expandedModalRoot.SetActive(true);
                _expandedModalRoot.transform.SetAsLastSibling();
                _expandedModalView.OnModalOpened(_panelView.CurrentResult, _panelView.PreviewTexture, _panelView.CurrentPreviewMode, initialTool);
                _expandedModalView.SyncSettingsUI();
            }
            catch (Exception ex)
            {
                _logger?.LogError($"Error opening expanded map modal: {ex}");
            }
        }

        public void HideExpandedMap()
        {
            // Acts only when the modal is visible, so settings are saved only on an actual close.
            if (_expandedModalRoot != null && _expandedModalRoot.activeSelf)
            {
                _expandedModalView?.OnModalHidden();
                _expandedModalRoot.SetActive(false);
                _onSaveSettings?.Invoke();
            }
        }

        public void Hide()
        {
            // Closes the modal first, so Hide saves once for the modal and once more if the panel
            // was also open.
            HideExpandedMap();
            if (_windowRoot != null && _windowRoot.activeSelf)
            {
                _windowRoot.SetActive(false);
                _onSaveSettings?.Invoke();
            }
        }

        /// <summary>
        /// Each call closes one layer, the modal before the panel. True tells the caller the key
        /// press was handled.
        /// </summary>
        public bool HandleEscape()
        {
            if (IsExpandedMapOpen)
            {
                HideExpandedMap();
                return true;
            }
            if (IsOpen)
            {
                Hide();
                return true;
            }
            return false;
        }

        public void Toggle()
        {
            // If either window is visible, both are hidden. Otherwise only the panel opens.
            if (IsOpen || IsExpandedMapOpen)
            {
                Hide();
            }
            else
            {
                Open();
            }
        }

        /// <summary>
        /// New panel results reach the modal only while it is visible. OpenExpandedMap passes the
        /// current result when it reopens.
        /// </summary>
        private void handlePanelTerrainUpdated(TerrainGenerationResult result, Texture2D sharedTex, PreviewRenderMode mode)
        {
            if (IsExpandedMapOpen && _expandedModalView != null && result != null)
            {
                _expandedModalView.RefreshFromTerrain(result, sharedTex, mode);
            }
        }

        /// <summary>
        /// The modal's settings controls are synced even while it is hidden.
        /// </summary>
        private void handlePanelSettingsChanged()
        {
            if (_expandedModalView != null)
            {
                _expandedModalView.SyncSettingsUI();
            }
        }

        /// <summary>
        /// Settings edited in the modal force the panel to refresh its controls.
        /// </summary>
        private void handleModalSettingsMutated()
        {
            _panelView?.SyncFromExternalSettings(true);
        }

        private void handleModalPaintOverlayMutated()
        {
            _panelView?.OnPaintOverlayMutatedFromModal();
        }

        private void handleModalPreviewModeChanged(PreviewRenderMode mode)
        {
            _panelView?.SetPreviewModeFromExternal(mode);
        }

        private void handleModalGenerateOnBoardRequested()
        {
            // Board generation from the modal is done by the panel. Without a panel the request is
            // dropped.
            if (_panelView == null)
            {
                return;
            }

            bool ok = _panelView.GenerateTerrainOnBoard(out var statusMsg);
            Color barColor = ok ? UiTheme.Emerald : UiTheme.Amber;
            // The panel's outcome message and bar color are mirrored in the modal's status line.
            _expandedModalView?.SetStatus(statusMsg, barColor);
        }

        /// <summary>
        /// Draws a 64x64 tab icon pixel by pixel. Row y = 0 is the bottom, and later layers
        /// overwrite earlier ones.
        /// </summary>
        public static Sprite CreateTerrainDockIconSprite()
        {
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                name = "TSTerrainGenerator_TabIcon",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };

            var clear = new Color32(0, 0, 0, 0);
            var navy = new Color32(24, 32, 46, 235);
            var amber = new Color32(226, 178, 84, 255);
            var slate = new Color32(92, 118, 152, 255);
            var green = new Color32(74, 164, 102, 255);
            var snow = new Color32(236, 242, 250, 255);
            var pixels = new Color32[64 * 64];

            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    int i = y * 64 + x;
                    // A 4-pixel transparent margin lies outside a 2-pixel amber frame (x or y of
                    // 4–5 and 58–59).
                    if (x < 4 || x >= 60 || y < 4 || y >= 60)
                    {
                        pixels[i] = clear;
                        continue;
                    }
                    if (x <= 5 || x >= 58 || y <= 5 || y >= 58)
                    {
                        pixels[i] = amber;
                        continue;
                    }

                    pixels[i] = navy;

                    float sunDx = x - 44f;
                    float sunDy = y - 46f;
                    // The amber sun is a disc of radius 6 (squared distance ≤ 36) centred at (44,
                    // 46).
                    if (sunDx * sunDx + sunDy * sunDy <= 36f)
                    {
                        pixels[i] = amber;
                    }

                    // The mountain peaks at x = 24 with a height of 48. For example, x = 30 gives
                    // 48 - round(8.7) = 39. Rows from 38 up are snow, and rows below are slate.
                    int ridge = 48 - Mathf.RoundToInt(Mathf.Abs(x - 24f) * 1.45f);
                    if (y >= 14 && y <= ridge)
                    {
                        pixels[i] = y >= 38 ? snow : slate;
                    }

                    // The green hill peaks at x = 39 with a height of 40. For example, x = 45
                    // gives 40 - round(8.1) = 32. It is drawn last, so it covers the mountain's
                    // foot.
                    int hill = 40 - Mathf.RoundToInt(Mathf.Abs(x - 39f) * 1.35f);
                    if (y >= 12 && y <= hill)
                    {
                        pixels[i] = green;
                    }
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(false, false);

            var sprite = Sprite.Create(tex, new Rect(0, 0, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
            // DontUnloadUnusedAsset on both texture and sprite keeps them from being unloaded by
            // Unity's unused-asset sweep.
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }
    }

    /// <summary>
    /// Lets the tab behave like a button. When the border container opens this content, it clears
    /// the container's selection and then runs the host's toggle.
    /// </summary>
    internal sealed class DockTriggerRelay : MonoBehaviour, UIContainerContent.IOnOpen
    {
        private UI_BorderContainer _container;
        private Action _onTriggered;

        public void Initialize(UI_BorderContainer container, Action onTriggered)
        {
            _container = container;
            _onTriggered = onTriggered;
        }

        public void OnOpen()
        {
            // The work is queued through Plugin.EnqueueMainThread instead of running inside the
            // container's open call.
            Plugin.EnqueueMainThread(() =>
            {
                if (_container != null)
                {
                    _container.SelectPanel(null);
                }
                _onTriggered?.Invoke();
            });
        }
    }
}
