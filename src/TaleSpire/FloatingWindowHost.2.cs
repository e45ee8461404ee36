/*
 * Builds and manages the terrain generator UI on the GUIManager canvas: a side panel, an expanded
 * map modal, and a GM-only entry in a border dock that toggles them. EnsureMounted must succeed
 * before Open or OpenExpandedMap touch the views. It rebuilds both views when the GUIManager
 * instance changes, but only re-creates the dock entry when the target dock container changes.
 * Both views share one settings object and one paint overlay, and the host relays their callbacks
 * to each other so edits, preview mode and generated terrain stay in step. The chunk upload
 * progress feed goes to whichever status line is visible.
 */
using System;
using System.Reflection;
using HarmonyLib;
using BepInEx.Logging;
using TSTerrainGenerator.Core;
using TSTerrainGenerator.UI;
using UnityEngine;
using UnityEngine.UI;

namespace TSTerrainGenerator.TaleSpire
{
    /// <summary>
    /// Hosts the terrain generator side panel and the expanded map modal on the
    /// GUIManager canvas, plus a trigger entry in the chosen border dock.
    /// </summary>
    public sealed class FloatingWindowHost
    {
        private readonly TerrainGenSettings _settings;
        private readonly TerrainPaintOverlay _paintOverlay;
        private readonly Sprite _tabIcon;
        private readonly ManualLogSource _logger;

        // Resolves the current dock side live so the panel placement tracks
        // changes made through the bottom dock's right-click dock menu.
        private readonly Func<DockSide> _dockSideProvider;

        private readonly Action _onSaveSettings;
        private readonly Action _onToggleLanguage;

        /// <summary>
        /// Records the GUIManager and dock container the current views and dock entry were built
        /// against. IsMounted and EnsureMounted compare these with the live values to decide what
        /// must be rebuilt.
        /// </summary>
        private GUIManager _mountedGui;
        private UI_BorderContainer _mountedContainer;

        private GameObject _dockTriggerRoot;
        private UIContainerContent _dockContent;

        private GameObject _windowRoot;
        private TerrainGeneratorPanelView _panelView;

        private GameObject _expandedModalRoot;
        private ExpandedMapModalView _expandedModalView;

        /// <summary>
        /// True only while both roots and both views exist and were built for the current
        /// GUIManager instance. A different GUIManager instance makes this false even though the
        /// old fields are still set, which forces EnsureMounted to rebuild.
        /// </summary>
        public bool IsMounted =>
            _windowRoot != null && _panelView != null &&
            _expandedModalRoot != null && _expandedModalView != null &&
            GUIManager.HasInstance &&
            _mountedGui == GUIManager.Instance;

        /// <summary>
        /// IsOpen covers only the side panel; the modal's visibility is tracked separately by
        /// IsExpandedMapOpen, and either can be visible without the other.
        /// </summary>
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
            // Null arguments get defaults. The fallback overlay is sized from the settings' 2x2
            // grid width and depth so it matches the settings it is used with.
            _settings = settings ?? new TerrainGenSettings();
            _paintOverlay = paintOverlay ?? new TerrainPaintOverlay(_settings.GridWidth2x2, _settings.GridDepth2x2);
            _tabIcon = tabIcon;
            _logger = logger;
            _dockSideProvider = dockSideProvider;
            _onSaveSettings = onSaveSettings;
            _onToggleLanguage = onToggleLanguage;
        }

        /// <summary>
        /// Renames the dock entry by writing the private name field, then asks the container to
        /// update its icons, then lets both views rebuild their text. Any failure is only logged as
        /// a warning.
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
            }
            catch (Exception ex)
            {
                _logger?.LogWarning($"Failed to refresh UI language: {ex.Message}");
            }
        }

        public void Shutdown()
        {
            // The progress callback is cleared before the views are destroyed, so the bridge no
            // longer calls into them. Afterwards both roots are null, IsMounted is false, and a
            // later EnsureMounted builds everything again.
            TaleSpireTerrainBridge.OnChunkProgressMessage = null;
            if (_dockTriggerRoot != null)
            {
                UnityEngine.Object.Destroy(_dockTriggerRoot);
                _dockTriggerRoot = null;
            }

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
        }

        /// <summary>
        /// Returns false until a GUIManager exists and reports HasInitalized. It returns true at
        /// once if everything is already mounted on the current container. Otherwise it rebuilds
        /// the views when needed, always re-creates the dock trigger, and records what it mounted
        /// against.
        /// </summary>
        public bool EnsureMounted()
        {
            try
            {
                if (!GUIManager.HasInstance || !GUIManager.Instance.HasInitalized)
                {
                    return false;
                }

                GUIManager gui = GUIManager.Instance;
                UI_BorderContainer container = GetTargetContainer(gui);
                if (IsMounted && _mountedContainer == container)
                {
                    return true;
                }

                // Fonts are ensured before any view is created so the views can use them during
                // Initialize.
                UiTheme.EnsureFonts(_logger);

                // This branch runs only when a root is missing or the GUIManager changed. A change
                // of dock container alone skips it, so the existing views and their computed
                // position are kept and only the dock trigger below is rebuilt.
                if (_windowRoot == null || _expandedModalRoot == null || _mountedGui != gui)
                {
                    // Old roots are destroyed before new ones are created so no second copy stays
                    // on the canvas.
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
                    // A canvas rect of 120 units or less in a dimension is treated as unusable,
                    // and fixed sizes are used for that dimension instead.
                    Rect canvasRect = canvasRoot.rect;

                    _expandedModalRoot = new GameObject("TSTerrainGenerator_ExpandedMapModal", typeof(RectTransform));
                    RectTransform modalRt = _expandedModalRoot.GetComponent<RectTransform>();
                    modalRt.SetParent(canvasRoot, false);
                    modalRt.anchorMin = new Vector2(0.5f, 0.5f);
                    modalRt.anchorMax = new Vector2(0.5f, 0.5f);
                    modalRt.pivot = new Vector2(0.5f, 0.5f);
                    Vector2 expandedModalSize = ExpandedMapModalView.DefaultWindowSize;
                    Vector2 expandedModalMin = ExpandedMapModalView.MinWindowSize;
                    // The modal keeps its default size but never exceeds 90% of the canvas. The
                    // lower bound is the smaller of MinWindowSize and that 90%, so it can never
                    // pass the upper bound and the clamp range stays valid even on a small canvas.
                    float expandedModalWidth = canvasRect.width > 120f
                        ? Mathf.Clamp(expandedModalSize.x, Mathf.Min(expandedModalMin.x, canvasRect.width * 0.9f), canvasRect.width * 0.9f)
                        : expandedModalSize.x;
                    float expandedModalHeight = canvasRect.height > 120f
                        ? Mathf.Clamp(expandedModalSize.y, Mathf.Min(expandedModalMin.y, canvasRect.height * 0.9f), canvasRect.height * 0.9f)
                        : expandedModalSize.y;
                    modalRt.sizeDelta = new Vector2(expandedModalWidth, expandedModalHeight);
                    modalRt.anchoredPosition = Vector2.zero;
                    modalRt.localScale = Vector3.one;

                    // An override-sorting Canvas gives the modal its own draw order; 54 is above
                    // the side panel's 52, so the modal appears in front of the panel. The
                    // GraphicRaycaster lets its controls receive pointer input.
                    Canvas modalCanvas = _expandedModalRoot.AddComponent<Canvas>();
                    modalCanvas.overrideSorting = true;
                    modalCanvas.sortingOrder = 54;
                    _expandedModalRoot.AddComponent<GraphicRaycaster>();

                    _expandedModalView = _expandedModalRoot.AddComponent<ExpandedMapModalView>();
                    _expandedModalView.Initialize(
                        _settings,
                        _paintOverlay,
                        _logger,
                        onClose: () => HideExpandedMap(),
                        onPaintOverlayMutated: () => HandleModalPaintOverlayMutated(),
                        onPreviewModeChanged: mode => HandleModalPreviewModeChanged(mode),
                        onGenerateOnBoardRequested: () => HandleModalGenerateOnBoardRequested(),
                        onSettingsMutated: () => HandleModalSettingsMutated(),
                        onToggleLanguage: _onToggleLanguage);
                    // The modal is built hidden; only OpenExpandedMap shows it.
                    _expandedModalRoot.SetActive(false);

                    _windowRoot = new GameObject("TSTerrainGenerator_FloatingWindow", typeof(RectTransform));
                    RectTransform rt = _windowRoot.GetComponent<RectTransform>();
                    rt.SetParent(canvasRoot, false);
                    rt.anchorMin = new Vector2(0.5f, 0.5f);
                    rt.anchorMax = new Vector2(0.5f, 0.5f);
                    rt.pivot = new Vector2(0.5f, 0.5f);
                    // Companion side panel: content-only width, full canvas
                    // height with a small vertical inset. It slides flush
                    // against the inner edge of the chosen dock's border
                    // container so it reads as a sidebar while the dock
                    // bottom-panel stays in view.
                    float panelWidth = canvasRect.width > 120f
                        ? Mathf.Min(440f, canvasRect.width * 0.45f)
                        : 440f;
                    float panelHeight = canvasRect.height > 120f
                        ? Mathf.Min(820f, canvasRect.height * 0.9f)
                        : 820f;
                    rt.sizeDelta = new Vector2(panelWidth, panelHeight);
                    // Snap the center horizontally so whichever edge of the
                    // panel faces the dock (its left edge for a right-side
                    // dock, its right edge for a left-side dock) lands on
                    // the dock's inner border. Default = right dock → flush
                    // against the right border.
                    bool movedToLeft = _dockSideProvider != null && _dockSideProvider() == DockSide.Left;
                    // Worked example on a 1920-wide canvas: panelWidth = min(440, 864) = 440 and
                    // halfCanvasWidth = 960. A right dock gives centre 960 − 220 − 58 = 682, so
                    // the panel's right edge sits at 902, 58 units inside the canvas edge. A left
                    // dock mirrors this to −682.
                    float halfCanvasWidth = canvasRect.width > 120f ? canvasRect.width * 0.5f : 960f;
                    const float borderGap = 58f;
                    float panelCenterX = movedToLeft
                        ? (-halfCanvasWidth + panelWidth * 0.5f + borderGap)
                        : ( halfCanvasWidth - panelWidth * 0.5f - borderGap);
                    // The −10 offset moves the panel slightly below centre. Position is computed
                    // only when the views are built, not on later remounts.
                    rt.anchoredPosition = new Vector2(panelCenterX, -10f);
                    rt.localScale = Vector3.one;

                    // Sort order 52 keeps the side panel beneath the modal's 54.
                    Canvas canvas = _windowRoot.AddComponent<Canvas>();
                    canvas.overrideSorting = true;
                    canvas.sortingOrder = 52;
                    _windowRoot.AddComponent<GraphicRaycaster>();

                    // Routes the chunked upload progress feed to the panel
                    // status line and, while it is open, the modal status
                    // line, so the user sees it on whichever surface is in
                    // front of them.
                    TaleSpireTerrainBridge.OnChunkProgressMessage = msg =>
                    {
                        _panelView?.SetStatus(msg, UiTheme.Teal);
                        if (_expandedModalRoot != null && _expandedModalRoot.activeSelf)
                        {
                            _expandedModalView?.SetStatus(msg, UiTheme.Teal);
                        }
                    };

                    _panelView = _windowRoot.AddComponent<TerrainGeneratorPanelView>();
                    // The panel's callbacks route back through this host, which forwards terrain
                    // updates and settings changes to the modal.
                    _panelView.Initialize(
                        _settings,
                        _paintOverlay,
                        _logger,
                        onClose: () => Hide(),
                        onSaveSettings: _onSaveSettings,
                        onOpenExpandedMap: tool => OpenExpandedMap(tool),
                        onTerrainUpdated: (result, tex, mode) => HandlePanelTerrainUpdated(result, tex, mode),
                        onSettingsChanged: () => HandlePanelSettingsChanged(),
                        onToggleLanguage: _onToggleLanguage);
                    // The panel also starts hidden; Open or the dock trigger shows it.
                    _windowRoot.SetActive(false);
                }

                // This point is reached only when not already mounted on this container, so the
                // dock entry is always re-created, for example after a dock side change.
                if (_dockTriggerRoot != null)
                {
                    UnityEngine.Object.Destroy(_dockTriggerRoot);
                    _dockTriggerRoot = null;
                    _dockContent = null;
                }

                // If the container or its private content field can't be reached, no dock entry is
                // made, but mounting still succeeds and Open or Toggle still work when called
                // directly.
                if (container != null)
                {
                    Transform dockContentRoot = ContentContainerField?.GetValue(container) as Transform;
                    if (dockContentRoot != null)
                    {
                        _dockTriggerRoot = new GameObject("TSTerrainGenerator_DockTrigger", typeof(RectTransform));
                        RectTransform dockRt = _dockTriggerRoot.GetComponent<RectTransform>();
                        dockRt.SetParent(dockContentRoot, false);
                        dockRt.SetAsLastSibling();
                        // Anchors 0..1 with zero offsets stretch the trigger to fill the dock's
                        // content area.
                        dockRt.anchorMin = Vector2.zero;
                        dockRt.anchorMax = Vector2.one;
                        dockRt.offsetMin = Vector2.zero;
                        dockRt.offsetMax = Vector2.zero;
                        dockRt.localScale = Vector3.one;

                        _dockContent = _dockTriggerRoot.AddComponent<UIContainerContent>();
                        // The entry is visible only to the GM, not to players or spectators, and
                        // not outside boards.
                        _dockContent.GMVisable = true;
                        _dockContent.PlayerVisable = false;
                        _dockContent.SpectatorVisable = false;
                        _dockContent.AllowedOutsideOfBoards = false;
                        // Icon and name live in private fields, so they are set by reflection. A
                        // missing field skips the write instead of throwing.
                        ContentIconField?.SetValue(_dockContent, _tabIcon);
                        ContentNameField?.SetValue(_dockContent, Loc.Tr("Terrain Generator", "Генератор Ландшафта"));

                        DockTriggerRelay relay = _dockTriggerRoot.AddComponent<DockTriggerRelay>();
                        // Opening this entry in the dock calls Toggle through the relay.
                        relay.Initialize(container, () => Toggle());
                        _dockTriggerRoot.SetActive(false);
                        container.RequestIconUpdate();
                    }
                }

                // These are recorded only after a successful build; the early return at the top
                // compares against them.
                _mountedGui = gui;
                _mountedContainer = container;

                DockSide mountedSide = _dockSideProvider != null ? _dockSideProvider() : DockSide.Right;
                _logger?.LogInfo($"Mounted vertical terrain generator side-panel + expanded map modal + {mountedSide} dock trigger.");
                return true;
            }
            catch (Exception ex)
            {
                // Half-built views are destroyed so the next EnsureMounted takes the rebuild
                // branch from scratch. The dock trigger and recorded mount state are left as they
                // were.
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
                _logger?.LogError($"Failed to mount floating terrain generator window: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Mounts on demand, then activates the panel. SetAsLastSibling moves it after its canvas
        /// siblings, and OnWindowOpened runs only once the panel is active.
        /// </summary>
        public void Open()
        {
            if (!EnsureMounted())
            {
                return;
            }

            try
            {
                _windowRoot.SetActive(true);
                _windowRoot.transform.SetAsLastSibling();
                _panelView.OnWindowOpened();
            }
            catch (Exception ex)
            {
                _logger?.LogError($"Error opening terrain generator window: {ex}");
            }
        }

        /// <summary>
        /// The panel's result is brought up to date first, so the modal opens with the current
        /// result, preview texture and mode. The optional tool is passed through and settings
        /// controls are synced afterwards; the side panel's own visibility is not changed.
        /// </summary>
        public void OpenExpandedMap(PaintToolMode? initialTool = null)
        {
            if (!EnsureMounted())
            {
                return;
            }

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

        /// <summary>
        /// Settings are saved only when the modal was actually visible, so repeated calls don't
        /// save again.
        /// </summary>
        public void HideExpandedMap()
        {
            if (_expandedModalRoot != null && _expandedModalRoot.activeSelf)
            {
                _expandedModalRoot.SetActive(false);
                _onSaveSettings?.Invoke();
            }
        }

        /// <summary>
        /// The modal is closed first. Each surface that was visible triggers its own save, so
        /// closing both invokes _onSaveSettings twice.
        /// </summary>
        public void Hide()
        {
            HideExpandedMap();
            if (_windowRoot != null && _windowRoot.activeSelf)
            {
                _windowRoot.SetActive(false);
                _onSaveSettings?.Invoke();
            }
        }

        /// <summary>
        /// Escape closes one layer per press, modal before panel. It returns true when something
        /// was closed so the caller can treat the key as handled.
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
            // If either surface is visible, both are hidden. Otherwise only the side panel opens;
            // for example, with just the modal open, Toggle hides it rather than opening the
            // panel.
            if (IsOpen || IsExpandedMapOpen)
            {
                Hide();
            }
            else
            {
                Open();
            }
        }

        private void HandlePanelTerrainUpdated(TerrainGenerationResult result, Texture2D sharedTex, PreviewRenderMode mode)
        {
            // Terrain is pushed to the modal only while it is open and the result is non-null; a
            // closed modal receives current data through OpenExpandedMap instead.
            if (IsExpandedMapOpen && _expandedModalView != null && result != null)
            {
                _expandedModalView.RefreshFromTerrain(result, sharedTex, mode);
            }
        }

        private void HandlePanelSettingsChanged()
        {
            // Runs even while the modal is hidden, so its controls already match when it next
            // opens.
            if (_expandedModalView != null)
            {
                _expandedModalView.SyncSettingsUI();
            }
        }

        private void HandleModalSettingsMutated()
        {
            // markTerrainDirty tells the panel that settings edited in the modal leave its terrain
            // out of date.
            _panelView?.SyncFromExternalSettings(markTerrainDirty: true);
        }

        private void HandleModalPaintOverlayMutated()
        {
            _panelView?.OnPaintOverlayMutatedFromModal();
        }

        private void HandleModalPreviewModeChanged(PreviewRenderMode mode)
        {
            _panelView?.SetPreviewModeFromExternal(mode);
        }

        /// <summary>
        /// Generation itself runs through the panel. The status text goes back to the modal via
        /// Plugin.EnqueueMainThread: Emerald on success, Amber on failure. The modal is
        /// null-checked inside the callback because it is read again only when the queued action
        /// runs.
        /// </summary>
        private void HandleModalGenerateOnBoardRequested()
        {
            if (_panelView == null)
            {
                return;
            }

            bool ok = _panelView.GenerateTerrainOnBoard(out string message);
            Color statusColor = ok ? UiTheme.Emerald : UiTheme.Amber;

            Plugin.EnqueueMainThread(() =>
            {
                if (_expandedModalView != null)
                {
                    _expandedModalView.SetStatus(message, statusColor);
                }
            });
        }

        private static RectTransform GetCanvasRoot(GUIManager gui)
        {
            // The explicit canvas != null uses Unity's overloaded comparison, so a destroyed
            // Canvas is rejected and the _tsRect field is tried instead. If both fail, the result
            // is null and EnsureMounted logs an error.
            if (GuiCanvasField?.GetValue(gui) is Canvas canvas && canvas != null)
            {
                return canvas.GetComponent<RectTransform>();
            }

            return GuiTsRectField?.GetValue(gui) as RectTransform;
        }

        private UI_BorderContainer GetTargetContainer(GUIManager gui)
        {
            // Without a provider the right dock is used. If the preferred field is missing or
            // empty, the right container and then the left are tried, and null means no dock
            // entry.
            DockSide side = _dockSideProvider != null ? _dockSideProvider() : DockSide.Right;

            UI_BorderContainer preferred = side == DockSide.Left
                ? LeftBorderField?.GetValue(gui) as UI_BorderContainer
                : RightBorderField?.GetValue(gui) as UI_BorderContainer;

            if (preferred != null)
            {
                return preferred;
            }

            // fallback in case the preferred container isn't reachable
            UI_BorderContainer fallback = RightBorderField?.GetValue(gui) as UI_BorderContainer
                                          ?? LeftBorderField?.GetValue(gui) as UI_BorderContainer;
            return fallback;
        }

        /// <summary>
        /// Draws a 64×64 icon in code. Unity's pixel rows run bottom to top, so larger y is higher
        /// in the image. Later shapes overwrite earlier ones for the same pixel.
        /// </summary>
        public static Sprite CreateTerrainDockIconSprite()
        {
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.name = "TSTerrainGenerator_TabIcon";
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

            Color32 clear = new Color32(0, 0, 0, 0);
            Color32 panel = new Color32(24, 32, 46, 235);
            Color32 amber = new Color32(226, 178, 84, 255);
            Color32 earth = new Color32(92, 118, 152, 255);
            Color32 forest = new Color32(74, 164, 102, 255);
            Color32 water = new Color32(236, 242, 250, 255);

            Color32[] pixels = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    int index = y * 64 + x;
                    // A 4-pixel transparent margin surrounds the icon.
                    bool margin = x < 4 || x >= 60 || y < 4 || y >= 60;
                    if (margin)
                    {
                        pixels[index] = clear;
                        continue;
                    }

                    // Columns and rows 4–5 and 58–59 form a 2-pixel amber frame; everything inside
                    // is filled with the panel colour first.
                    bool border = x <= 5 || x >= 58 || y <= 5 || y >= 58;
                    if (border)
                    {
                        pixels[index] = amber;
                        continue;
                    }

                    pixels[index] = panel;

                    float sunX = x - 44f, sunY = y - 46f;
                    // A filled circle of radius 6 (6² = 36) centred at (44, 46), in the upper
                    // right.
                    if (sunX * sunX + sunY * sunY <= 36f)
                    {
                        pixels[index] = amber;
                    }

                    // Left hill: height peaks at 48 at x = 24 and drops 1.45 per column. For
                    // example, at x = 30, |6| × 1.45 = 8.7 rounds to 9, giving a top of 39. Pixels
                    // from y = 14 up to that top use earth below row 38 and the water colour from
                    // row 38 up.
                    int hillLeft = 48 - Mathf.RoundToInt(Mathf.Abs(x - 24f) * 1.45f);
                    if (y >= 14 && y <= hillLeft)
                    {
                        pixels[index] = y >= 38 ? water : earth;
                    }

                    // Right hill peaks at 40 at x = 39, runs from y = 12, and is drawn after the
                    // left hill, so it covers it where they overlap.
                    int hillRight = 40 - Mathf.RoundToInt(Mathf.Abs(x - 39f) * 1.35f);
                    if (y >= 12 && y <= hillRight)
                    {
                        pixels[index] = forest;
                    }
                }
            }

            tex.SetPixels32(pixels);
            // Uploads the pixels without mipmaps and keeps the texture readable.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);

            // Uses the whole texture with a centred pivot at 100 pixels per unit.
            // DontUnloadUnusedAsset on both texture and sprite keeps them from being unloaded as
            // unused assets.
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }

        /// <summary>
        /// AccessTools.Field returns null when a field is not found. Every use goes through ?. so a
        /// missing field disables the matching feature rather than throwing.
        /// </summary>
        private static readonly FieldInfo GuiCanvasField = AccessTools.Field(typeof(GUIManager), "_canvas");
        private static readonly FieldInfo GuiTsRectField = AccessTools.Field(typeof(GUIManager), "_tsRect");
        private static readonly FieldInfo RightBorderField = AccessTools.Field(typeof(GUIManager), "_rightBornerContainer");
        private static readonly FieldInfo LeftBorderField = AccessTools.Field(typeof(GUIManager), "_leftBornerContainer");
        private static readonly FieldInfo ContentContainerField = AccessTools.Field(typeof(UI_BorderContainer), "_contentContainer");
        private static readonly FieldInfo ContentIconField = AccessTools.Field(typeof(UIContainerContent), "_icon");
        private static readonly FieldInfo ContentNameField = AccessTools.Field(typeof(UIContainerContent), "_panelName");
    }
}
