/*
 * Builds and drives a terrain generator settings window as a Unity MonoBehaviour. Initialize
 * stores the shared settings, the paint overlay and the host callbacks, builds the whole uGUI tree
 * in code, copies settings into the controls and generates a first result. Each control handler
 * writes straight into the shared TerrainGenSettings and then calls OnSettingsMutated, which
 * saves, notifies the modal and either regenerates at once or marks the preview dirty so Update
 * rebuilds it after a short throttle. A rebuild runs TerrainGeneratorEngine.Generate over settings
 * plus overlay, paints the result into a point-filtered texture, refreshes the stats labels and
 * hands result, texture and mode to the host. Board actions go through TaleSpireTerrainBridge
 * after making the result current, and Update polls the bridge's live-object count so the budget
 * warnings stay current.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using TMPro;
using TSTerrainGenerator.Core;
using TSTerrainGenerator.TaleSpire;
using UnityEngine;
using UnityEngine.UI;

namespace TSTerrainGenerator.UI
{
/// <summary>
/// Window controller attached to the window's root object. The root must carry a RectTransform:
/// BuildUi parents every section under it, the title bar drag handle and resize grip target it, and
/// RebuildForLanguageChange does nothing without it. SyncControlsFromSettings raises
/// _suppressCallbacks while it pushes values into controls, so controls can be refreshed without
/// writing back into the settings.
/// </summary>
public sealed class TerrainGeneratorPanelView : MonoBehaviour
{
    /// <summary>
    /// Shared settings object that every handler mutates in place. The host persists it through
    /// _onSaveSettings. After Initialize it is never null, because a fresh instance replaces a null
    /// argument.
    /// </summary>
    private TerrainGenSettings _settings;
    /// <summary>
    /// Button lookups filled while BuildUi runs, keyed by the value each button writes into the
    /// settings. The Sync and Update*Highlights methods walk them to highlight the entry that
    /// matches the current setting. RebuildForLanguageChange clears all of them before rebuilding
    /// so that no key can outlive its destroyed button.
    /// </summary>
    private readonly Dictionary<int, StyledButton> _sizePresetButtons = new Dictionary<int, StyledButton>();
    private readonly Dictionary<ReliefProfile, StyledButton> _profileButtons = new Dictionary<ReliefProfile, StyledButton>();
    private readonly Dictionary<BiomeBlendMode, StyledButton> _blendModeButtons = new Dictionary<BiomeBlendMode, StyledButton>();
    private readonly Dictionary<BiomeId, StyledButton> _primaryBiomeButtons = new Dictionary<BiomeId, StyledButton>();
    private readonly Dictionary<BiomeId, StyledButton> _secondaryBiomeButtons = new Dictionary<BiomeId, StyledButton>();
    private readonly Dictionary<BiomeId, StyledButton> _multiBiomeToggleButtons = new Dictionary<BiomeId, StyledButton>();
    private readonly Dictionary<AutoRoadLayout, StyledButton> _autoRoadLayoutButtons = new Dictionary<AutoRoadLayout, StyledButton>();
    private readonly Dictionary<BridgeStyle, StyledButton> _bridgeStyleButtons = new Dictionary<BridgeStyle, StyledButton>();
    /// <summary>
    /// Keyed by prop density preset id 0..3. UpdatePropPresetHighlights also selects key 3 when
    /// props are disabled or density is effectively zero.
    /// </summary>
    private readonly Dictionary<int, StyledButton> _propPresetButtons = new Dictionary<int, StyledButton>();
    private readonly Dictionary<AutoWaterPreset, StyledButton> _waterPresetButtons = new Dictionary<AutoWaterPreset, StyledButton>();
    private readonly Dictionary<RiverFlowDirection, StyledButton> _riverDirectionButtons = new Dictionary<RiverFlowDirection, StyledButton>();

    /// <summary>
    /// Manual brush edits. They are passed to the generator together with the settings, so painted
    /// changes survive regeneration. Initialize resizes the overlay to the current grid.
    /// </summary>
    private TerrainPaintOverlay _paintOverlay;
    private ManualLogSource _logger;
    private Action _onCloseRequested;
    private Action _onSaveSettings;
    /// <summary>
    /// Opens the expanded map. A null argument opens it with no tool preselected, and a
    /// PaintToolMode preselects that brush.
    /// </summary>
    private Action<PaintToolMode?> _onOpenExpandedMap;
    /// <summary>
    /// Receives every new result together with the live preview texture and mode. Also fires when
    /// only the preview mode changes.
    /// </summary>
    private Action<TerrainGenerationResult, Texture2D, PreviewRenderMode> _onTerrainUpdated;
    private Action _onSettingsChangedForModal;
    /// <summary>
    /// Host-side language switch. When it is null, HandleLanguageToggleClicked flips the language
    /// and rebuilds this window itself.
    /// </summary>
    private Action _onToggleLanguage;
    /// <summary>
    /// Null until the first successful generation. If Generate throws, the previous result stays in
    /// place, so board actions keep using the last good terrain.
    /// </summary>
    private TerrainGenerationResult _currentResult;
    private PreviewRenderMode _previewMode;
    /// <summary>
    /// Enum order matches the order of the tab buttons and of the containers created in
    /// BuildScrollableSettingsArea. SwitchTab maps each value to exactly one container and one
    /// button.
    /// </summary>
    private enum SettingsTab
    {
        ReliefAndNoise,
        BiomesAndBlending,
        WaterAndShores,
        Roads,
        Details,
        PlacementAndLayers
    }
    private SettingsTab _activeTab = SettingsTab.ReliefAndNoise;
    private ScrollRect _settingsScroll;
    /// <summary>
    /// True only inside SyncControlsFromSettings. Slider and input handlers return early while it
    /// is set, so pushing stored values into the UI never writes them back or triggers
    /// regeneration.
    /// </summary>
    private bool _suppressCallbacks;
    /// <summary>
    /// Set when a large-grid change postpones regeneration. Update, EnsureResultUpToDate and the
    /// hand/slab handlers clear it and rebuild.
    /// </summary>
    private bool _previewDirty;
    /// <summary>
    /// Deadline for the postponed rebuild, in Time.unscaledTime, so it still advances when the
    /// game's time scale is zero.
    /// </summary>
    private float _nextPreviewRebuildTime;
    /// <summary>
    /// Owned by this panel, with one pixel per 2×2 cell. It is replaced when the grid size changes
    /// and destroyed in OnDestroy.
    /// </summary>
    private Texture2D _previewTexture;
    private RectTransform _previewMapBox;
    private RawImage _previewRawImage;
    private StyledButton _prevModeReliefBtn;
    private StyledButton _prevModeHeightBtn;
    private StyledButton _prevModeBiomeBtn;
    private GameObject _brushActiveBadgeGroup;
    private TextMeshProUGUI _brushActiveBadgeLabel;
    private TextMeshProUGUI _statsSummaryLabel;
    private TextMeshProUGUI _biomeBreakdownLabel;
    private TextMeshProUGUI _statusBannerLabel;
    private StyledButton _tabReliefBtn;
    private StyledButton _tabBiomesBtn;
    private StyledButton _tabWaterBtn;
    private StyledButton _tabRoadsBtn;
    private StyledButton _tabDetailsBtn;
    private StyledButton _tabPlacementBtn;
    private GameObject _tabReliefContainer;
    private GameObject _tabBiomesContainer;
    private GameObject _tabWaterContainer;
    private GameObject _tabRoadsContainer;
    private GameObject _tabDetailsContainer;
    private GameObject _tabPlacementContainer;
    private TMP_InputField _seedInput;
    private LabeledSliderControl _widthSlider;
    private LabeledSliderControl _depthSlider;
    private LabeledSliderControl _maxElevationSlider;
    private LabeledSliderControl _noiseScaleSlider;
    private LabeledSliderControl _octavesSlider;
    private LabeledSliderControl _persistenceSlider;
    private LabeledSliderControl _lacunaritySlider;
    private LabeledSliderControl _warpSlider;
    private LabeledSliderControl _curvePowerSlider;
    private LabeledSliderControl _terraceSlider;
    private TextMeshProUGUI _primaryBiomeDescLabel;
    private GameObject _secondaryBiomeCard;
    private TextMeshProUGUI _secondaryBiomeDescLabel;
    private GameObject _multiBiomeCard;
    private GameObject _blendSlidersCard;
    private LabeledSliderControl _biomeBalanceSlider;
    private LabeledSliderControl _biomeScaleSlider;
    private LabeledSliderControl _biomeSharpnessSlider;
    private GameObject _gradientAngleBlock;
    private LabeledSliderControl _gradientAngleSlider;
    private StyledButton _enableRoadsToggleBtn;
    private Image _roadStyleSwatchImage;
    private TextMeshProUGUI _roadStyleSummaryLabel;
    private LabeledSliderControl _roadWidthSlider;
    private LabeledSliderControl _roadElevationOffsetSlider;
    private LabeledSliderControl _roadShoulderBlendSlider;
    private LabeledSliderControl _roadSlopeAvoidanceSlider;
    private LabeledSliderControl _roadMeanderSlider;
    private StyledButton _roadSmoothProfileToggleBtn;
    private StyledButton _roadBridgesToggleBtn;
    private GameObject _bridgeStyleRowGo;
    private StyledButton _enablePropsToggleBtn;
    private LabeledSliderControl _maxPropsPerCellSlider;
    private Image _propPerfBannerBg;
    private Outline _propPerfBannerBorder;
    private TextMeshProUGUI _propPerfBannerLabel;
    private LabeledSliderControl _propGlobalDensitySlider;
    private LabeledSliderControl _treesPerCellSlider;
    private LabeledSliderControl _grassPerCellSlider;
    private LabeledSliderControl _rocksPerCellSlider;
    private LabeledSliderControl _debrisPerCellSlider;
    private StyledButton _propsAvoidSteepSlopesToggleBtn;
    private StyledButton _showPropsOnPreviewToggleBtn;
    private Outline _detailsStatsBoxBorder;
    private TextMeshProUGUI _detailsStatsLabel;
    private GameObject _riverDirectionGroup;
    private LabeledSliderControl _riverWidthSlider;
    private LabeledSliderControl _shoreBlendSlider;
    private StyledButton _blendShoreTilesToggleBtn;
    private StyledButton _waterToggleBtn;
    private LabeledSliderControl _waterLevelSlider;
    private StyledButton _fillGapsToggleBtn;
    private LabeledSliderControl _overlapLayersSlider;
    private LabeledSliderControl _maxStackCapSlider;
    private StyledButton _randomRotToggleBtn;
    private StyledButton _placeAtCameraBtn;
    private StyledButton _placeAtCustomBtn;
    private GameObject _customCoordsRow;
    private TMP_InputField _coordXInput;
    private TMP_InputField _coordYInput;
    private TMP_InputField _coordZInput;
    private StyledButton _clearBeforePlaceToggleBtn;
    private TextMeshProUGUI _liveAssetBudgetLabel;
    /// <summary>
    /// Previous values seen by Update, used to detect the moment a chunked board build finishes.
    /// </summary>
    private bool _wasPendingChunks;
    /// <summary>
    /// Starts at -1 so the first Update sees any non-negative count as a change and refreshes the
    /// budget label.
    /// </summary>
    private int _lastObservedLiveAssets = -1;

    /// <summary>
    /// Read-only views for the host. The texture is the same instance that each rebuild repaints in
    /// place, so holders see updates until a grid-size change replaces it. The replacement is then
    /// delivered through _onTerrainUpdated.
    /// </summary>
    public TerrainGenerationResult CurrentResult => _currentResult;
    public Texture2D PreviewTexture => _previewTexture;
    public PreviewRenderMode CurrentPreviewMode => _previewMode;

    /// <summary>
    /// Must be called once before the window is used. Later calls would build a second UI tree,
    /// because BuildUi does not remove existing children.
    /// </summary>
    public void Initialize(
        TerrainGenSettings settings,
        TerrainPaintOverlay paintOverlay,
        ManualLogSource logger,
        Action onCloseRequested,
        Action onSaveSettings,
        Action<PaintToolMode?> onOpenExpandedMap = null,
        Action<TerrainGenerationResult, Texture2D, PreviewRenderMode> onTerrainUpdated = null,
        Action onSettingsChangedForModal = null,
        Action onToggleLanguage = null)
    {
        // Clamping comes before the overlay is sized, so the overlay gets the validated grid
        // dimensions rather than raw stored ones.
        _settings = settings ?? new TerrainGenSettings();
        _settings.ClampAndValidate();
        _paintOverlay = paintOverlay ?? new TerrainPaintOverlay(_settings.GridWidth2x2, _settings.GridDepth2x2);
        // An overlay passed in by the host may have been created for another grid size. EnsureSize
        // aligns it with the current width and depth before the first Generate.
        _paintOverlay.EnsureSize(_settings.GridWidth2x2, _settings.GridDepth2x2);
        _logger = logger;
        _onCloseRequested = onCloseRequested;
        _onSaveSettings = onSaveSettings;
        _onOpenExpandedMap = onOpenExpandedMap;
        _onTerrainUpdated = onTerrainUpdated;
        _onSettingsChangedForModal = onSettingsChangedForModal;
        _onToggleLanguage = onToggleLanguage;

        // The order is required. Controls must exist before SyncControlsFromSettings can fill
        // them, and the first rebuild then paints the preview into the RawImage that BuildUi
        // created empty.
        BuildUi();
        SyncControlsFromSettings();
        RebuildTerrainAndPreviewImmediate();
    }

    /// <summary>
    /// Re-creates the entire UI so that every Loc.Tr label is evaluated again in the new language.
    /// The active tab, preview mode and scroll position are saved first and restored afterwards.
    /// Settings, overlay, result and preview texture are kept.
    /// </summary>
    public void RebuildForLanguageChange()
    {
        RectTransform rootRt = GetComponent<RectTransform>();
        if (rootRt == null) return;

        SettingsTab savedTab = _activeTab;
        PreviewRenderMode savedMode = _previewMode;
        // Defaults to 1, which is the top of the list, when no scroll view exists yet.
        float savedScroll = _settingsScroll != null ? _settingsScroll.verticalNormalizedPosition : 1f;

        // BuildUi re-adds entries through the indexer, but clearing first guarantees that no stale
        // entry keeps pointing at a destroyed button.
        _sizePresetButtons.Clear();
        _profileButtons.Clear();
        _blendModeButtons.Clear();
        _primaryBiomeButtons.Clear();
        _secondaryBiomeButtons.Clear();
        _multiBiomeToggleButtons.Clear();
        _autoRoadLayoutButtons.Clear();
        _bridgeStyleButtons.Clear();
        _propPresetButtons.Clear();
        _waterPresetButtons.Clear();
        _riverDirectionButtons.Clear();

        // Walks backwards because detaching a child shifts the indices of later ones. Children are
        // unparented before Destroy because Destroy only takes effect at the end of the frame.
        // Unparenting removes them from layout at once, so the forced layout rebuild below only
        // measures the new tree.
        for (int i = rootRt.childCount - 1; i >= 0; i--)
        {
            Transform child = rootRt.GetChild(i);
            child.SetParent(null, false);
            Destroy(child.gameObject);
        }

        // BuildUi ends by switching to the relief tab, which is why the saved tab is restored
        // further down rather than here.
        BuildUi();

        _previewMode = savedMode;
        // The new RawImage starts with no texture. RefreshPreviewTexture assigns a texture only
        // when it creates a new one, so the existing texture must be reattached by hand.
        if (_previewRawImage != null && _previewTexture != null)
        {
            _previewRawImage.texture = _previewTexture;
        }

        SyncControlsFromSettings();
        SwitchTab(savedTab);
        RefreshPreviewTexture();
        RefreshStatsLabels();
        UpdateBoardStatusIfIdle();

        // The layout must be final before the saved normalized scroll position is reapplied.
        // Otherwise the position would be computed against a content height that is not yet
        // correct.
        LayoutRebuilder.ForceRebuildLayoutImmediate(rootRt);
        if (_settingsScroll != null)
        {
            _settingsScroll.verticalNormalizedPosition = savedScroll;
        }
    }

    /// <summary>
    /// Called each time the window is shown. It re-reads settings that may have changed while
    /// hidden and generates only if there is no result yet; otherwise the existing preview is
    /// reused.
    /// </summary>
    public void OnWindowOpened()
    {
        SyncControlsFromSettings();
        if (_currentResult == null)
        {
            RebuildTerrainAndPreviewImmediate();
        }

        UpdateBoardStatusIfIdle();
    }

    /// <summary>
    /// Entry point for settings changed outside this panel. It clamps them, saves them and
    /// refreshes the controls. With rebuildPreview set, it clears any pending deferred rebuild so
    /// Update does not regenerate a second time.
    /// </summary>
    public void SyncFromExternalSettings(bool rebuildPreview)
    {
        _settings.ClampAndValidate();
        _onSaveSettings?.Invoke();
        SyncControlsFromSettings();
        if (rebuildPreview)
        {
            _previewDirty = false;
            RebuildTerrainAndPreviewImmediate();
        }
    }

    /// <summary>
    /// Brush edits made in the modal change the overlay, not the settings, so a forced rebuild is
    /// the only way the preview picks them up.
    /// </summary>
    public void OnPaintOverlayMutatedFromModal()
    {
        SyncFromExternalSettings(true);
    }

    /// <summary>
    /// Same steps as SetPreviewMode, but called from the host. The host is notified back with the
    /// repainted texture.
    /// </summary>
    public void SetPreviewModeFromExternal(PreviewRenderMode mode)
    {
        _previewMode = mode;
        UpdatePreviewModeButtonHighlights();
        RefreshPreviewTexture();
        NotifyTerrainUpdated();
    }

    /// <summary>
    /// Regenerates when no result exists or when a throttled rebuild is still pending, so board
    /// actions never use terrain that is older than the current settings.
    /// </summary>
    public void EnsureResultUpToDate()
    {
        if (_currentResult == null || _previewDirty)
        {
            _previewDirty = false;
            RebuildTerrainAndPreviewImmediate();
        }
    }

    /// <summary>
    /// Places the current result on the board through the bridge and reports the outcome in the
    /// status banner. The bridge's message is kept and a warning is appended based on the
    /// live-object estimate. For example, after a successful build with about 500,000 objects the
    /// status becomes the message plus an amber clearing hint. At 850,000 or more the hint turns
    /// red.
    /// </summary>
    public bool GenerateTerrainOnBoard(out string message)
    {
        EnsureResultUpToDate();
        bool ok = TaleSpireTerrainBridge.TryPlaceTerrainOnBoard(_currentResult, _settings, _logger, out message);
        // Refreshes the label after the attempt, because the bridge call changes the live-object
        // estimate that the label reports.
        RefreshLiveAssetBudgetLabel();

        if (ok)
        {
            int live = TaleSpireTerrainBridge.EstimatedLiveAssets;
            if (live >= TaleSpireTerrainBridge.HardLiveAssetSafetyLimit)
            {
                SetStatus(
                    Loc.Tr($"{message} ⚠ ~{live:N0} obj. on board — clear old terrain!",
                        $"{message} ⚠ На доске ~{live:N0} об. — очистите старый ландшафт!"),
                    new Color(1f, 0.44f, 0.36f, 1f));
            }
            else if (live >= TaleSpireTerrainBridge.SoftLiveAssetWarningThreshold)
            {
                SetStatus(
                    Loc.Tr($"{message} ⚠ ~{live:N0} obj. on board — clearing recommended.",
                        $"{message} ⚠ На доске ~{live:N0} об. — рекомендуется очистка."),
                    UiTheme.Amber);
            }
            else
            {
                SetStatus(message, UiTheme.Emerald);
            }
        }
        else
        {
            // On failure the message is shown unchanged. Only its colour depends on the
            // live-object estimate, red at 850,000 or more and amber otherwise.
            Color c = TaleSpireTerrainBridge.EstimatedLiveAssets >= TaleSpireTerrainBridge.HardLiveAssetSafetyLimit
                ? new Color(1f, 0.44f, 0.36f, 1f)
                : UiTheme.Amber;
            SetStatus(message, c);
        }

        return ok;
    }

    /// <summary>
    /// Runs every frame and does two jobs: the throttled preview rebuild, and watching the bridge's
    /// live-object count and pending-chunk flag so the budget label follows builds that finish over
    /// several frames.
    /// </summary>
    private void Update()
    {
        // Only the first frame past the deadline rebuilds, because the flag is cleared before the
        // rebuild starts. Continuous slider drags keep moving the deadline forward, so
        // regeneration waits until the drag pauses.
        if (_previewDirty && Time.unscaledTime >= _nextPreviewRebuildTime)
        {
            _previewDirty = false;
            RebuildTerrainAndPreviewImmediate();
        }

        int live = TaleSpireTerrainBridge.EstimatedLiveAssets;
        bool pending = TaleSpireTerrainBridge.HasPendingChunks;
        // The label is refreshed only when a watched value changes, so idle frames do not rewrite
        // text.
        if (live != _lastObservedLiveAssets || pending != _wasPendingChunks)
        {
            // True on the single frame where a chunked build stops being pending. For example,
            // pending is true in one frame and false in the next, so finishedBuild is true once
            // and the warning below can fire once per build.
            bool finishedBuild = _wasPendingChunks && !pending;
            _lastObservedLiveAssets = live;
            _wasPendingChunks = pending;
            RefreshLiveAssetBudgetLabel();

            // After a build completes with 420,000 or more objects, the status shows a clearing
            // hint: amber below 850,000 and red from 850,000 up. Smaller boards leave the status
            // untouched.
            if (finishedBuild && live >= TaleSpireTerrainBridge.SoftLiveAssetWarningThreshold)
            {
                Color c = live >= TaleSpireTerrainBridge.HardLiveAssetSafetyLimit
                    ? new Color(1f, 0.44f, 0.36f, 1f)
                    : UiTheme.Amber;
                SetStatus(
                    Loc.Tr($"⚠ ~{live:N0} obj. on board — clear old terrain (🗑 Clear) before generating again.",
                        $"⚠ На доске ~{live:N0} об. — очистите старый ландшафт (🗑 Сброс) перед новой генерацией."),
                    c);
            }
        }
    }

    /// <summary>
    /// The preview texture is created in code and flagged DontUnloadUnusedAsset, so asset unloading
    /// will not free it. It has to be destroyed explicitly when the window goes away.
    /// </summary>
    private void OnDestroy()
    {
        if (_previewTexture != null)
        {
            Destroy(_previewTexture);
            _previewTexture = null;
        }
    }

    /// <summary>
    /// Builds the window top to bottom. The root's vertical layout stacks children in creation
    /// order: title bar, dashboard, expand/paint row, tab bar, settings scroll area. The resize
    /// grip is created last and excluded from layout.
    /// </summary>
    private void BuildUi()
    {
        RectTransform rootRt = GetComponent<RectTransform>();
        UiFactory.AddBackground(gameObject, UiTheme.WindowBg, useSliced: true);
        UiFactory.AddBorder(gameObject, UiTheme.BorderGold, 1.5f);
        UiFactory.AddVerticalLayout(gameObject, 5f, new RectOffset(6, 6, 6, 6));

        BuildTitleBar(rootRt);
        BuildCompactTopDashboard(rootRt);
        BuildCompactTabBar(rootRt);
        BuildScrollableSettingsArea(rootRt);
        BuildResizeCorner(rootRt);
    }

    /// <summary>
    /// Title bar with the drag handle, the size badge, the title, the language switch, the quick
    /// random seed button and the close button. The drag handle moves the whole window root rather
    /// than just the bar.
    /// </summary>
    private void BuildTitleBar(RectTransform parent)
    {
        RectTransform bar = UiFactory.CreateRect("TitleBar", parent);
        UiFactory.AddBackground(bar.gameObject, UiTheme.TitleBarBg, useSliced: true);
        UiFactory.AddBorder(bar.gameObject, UiTheme.BorderSubtle, 1f);
        UiFactory.FixHeight(bar.gameObject, 32f);
        UiFactory.AddHorizontalLayout(bar.gameObject, 5f, new RectOffset(8, 6, 3, 3), TextAnchor.MiddleLeft);
        bar.gameObject.AddComponent<WindowDragHandle>().TargetWindow = GetComponent<RectTransform>();

        RectTransform badge = UiFactory.CreateRect("Badge", bar);
        UiFactory.AddBackground(badge.gameObject, UiTheme.GoldBg);
        UiFactory.AddBorder(badge.gameObject, UiTheme.BorderGold, 1f);
        UiFactory.FixSize(badge.gameObject, 34f, 22f);
        TextMeshProUGUI badgeText = UiFactory.CreateLabel(badge, "2×2", 11, UiTheme.Gold, true, TextAlignmentOptions.Center, false, "Label");
        UiFactory.Stretch(badgeText.rectTransform, 0, 0, 0, 0);

        TextMeshProUGUI title = UiFactory.CreateLabel(bar, Loc.Tr("TERRAIN GENERATOR", "ГЕНЕРАТОР ЛАНДШАФТА"), 12, UiTheme.TextPrimary, true, TextAlignmentOptions.MidlineLeft, false, "WindowTitle");
        UiFactory.SetLayout(title.gameObject, -1f, -1f, 1f, 22f, -1f, -1f);

        // Rich-text label that highlights the active language in gold and greys out the other. It
        // is evaluated at build time, so it flips when RebuildForLanguageChange runs.
        string langLabel = Loc.IsEn ? "🌐 <b><color=#F0C362>EN</color></b> <color=#8A95AA>| RU</color>" : "🌐 <color=#8A95AA>EN |</color> <b><color=#F0C362>RU</color></b>";
        StyledButton langBtn = UiFactory.CreateButton(bar, langLabel, UiTheme.BtnActiveTab, UiTheme.TextPrimary, 10.5f, HandleLanguageToggleClicked, false, TextAlignmentOptions.Center, "LanguageSwitchBtn");
        UiFactory.AddBorder(langBtn.GameObject, UiTheme.BorderGold, 1f);
        UiFactory.FixSize(langBtn.GameObject, 72f, 24f);

        // Shares RollRandomSeed with the seed row in the relief tab, so both buttons produce the
        // same seed range and trigger an immediate rebuild.
        StyledButton randomSeedBtn = UiFactory.CreateButton(bar, "🎲 Seed", UiTheme.BtnDefault, UiTheme.Gold, 11, RollRandomSeed, true, TextAlignmentOptions.Center, "QuickRandomSeedBtn");
        UiFactory.FixSize(randomSeedBtn.GameObject, 64f, 24f);

        StyledButton closeBtn = UiFactory.CreateButton(bar, "✕", UiTheme.BtnDanger, UiTheme.TextPrimary, 13, () => _onCloseRequested?.Invoke(), true, TextAlignmentOptions.Center, "CloseButton");
        UiFactory.FixSize(closeBtn.GameObject, 26f, 24f);
    }

    /// <summary>
    /// Delegates to the host when a host callback exists. Otherwise it flips Loc.Current itself,
    /// stores the choice in the settings, saves, and rebuilds this window in the new language.
    /// </summary>
    private void HandleLanguageToggleClicked()
    {
        if (_onToggleLanguage != null) _onToggleLanguage();
        else
        {
            Loc.Current = Loc.IsEn ? UiLanguage.Russian : UiLanguage.English;
            if (_settings != null) _settings.Language = Loc.Current;
            _onSaveSettings?.Invoke();
            RebuildForLanguageChange();
        }
    }

    /// <summary>
    /// Top dashboard, built with fixed heights so it does not change size. On the left is the
    /// clickable preview with its render-mode buttons. On the right are the stats, board actions
    /// and status banner. Below it, parented to the window root, sits the expand/paint row with the
    /// brush badge.
    /// </summary>
    private void BuildCompactTopDashboard(RectTransform parent)
    {
        RectTransform card = UiFactory.CreateRect("TopDashboardCard", parent);
        UiFactory.AddBackground(card.gameObject, UiTheme.SidebarBg);
        UiFactory.AddBorder(card.gameObject, UiTheme.BorderSubtle, 1f);
        UiFactory.FixHeight(card.gameObject, 198f);
        UiFactory.AddVerticalLayout(card.gameObject, 5f, new RectOffset(7, 7, 6, 6));

        RectTransform topRow = UiFactory.CreateRect("DashMainRow", card);
        UiFactory.FixHeight(topRow.gameObject, 157f);
        UiFactory.AddHorizontalLayout(topRow.gameObject, 7f);

        RectTransform previewCol = UiFactory.CreateRect("PreviewCol", topRow);
        UiFactory.FixSize(previewCol.gameObject, 122f, 157f);
        UiFactory.AddVerticalLayout(previewCol.gameObject, 4f, null, TextAnchor.UpperCenter);

        RectTransform previewFrame = UiFactory.CreateRect("PreviewFrame", previewCol);
        Image previewFrameBg = UiFactory.AddBackground(previewFrame.gameObject, Color.white, useSliced: true);
        UiFactory.AddBorder(previewFrame.gameObject, UiTheme.BorderGold, 1f);
        UiFactory.FixSize(previewFrame.gameObject, 122f, 116f);
        // The whole preview frame is a button that opens the expanded map with no tool selected.
        // Navigation is set to None so keyboard or gamepad navigation never lands focus on it.
        Button mapBtn = previewFrame.gameObject.AddComponent<Button>();
        mapBtn.targetGraphic = previewFrameBg;
        mapBtn.transition = Selectable.Transition.ColorTint;
        UiFactory.ApplyButtonColor(mapBtn, new Color(0.04f, 0.05f, 0.07f, 1f), true);
        Navigation nav = mapBtn.navigation;
        nav.mode = Navigation.Mode.None;
        mapBtn.navigation = nav;
        mapBtn.onClick.AddListener(() => _onOpenExpandedMap?.Invoke(null));

        // Fixed-anchor box centred in the frame. RefreshPreviewTexture resizes it to the grid's
        // aspect ratio; 110×110 is only the size before the first rebuild.
        _previewMapBox = UiFactory.CreateRect("PreviewAspectBox", previewFrame);
        _previewMapBox.anchorMin = new Vector2(0.5f, 0.5f);
        _previewMapBox.anchorMax = new Vector2(0.5f, 0.5f);
        _previewMapBox.pivot = new Vector2(0.5f, 0.5f);
        _previewMapBox.anchoredPosition = Vector2.zero;
        _previewMapBox.sizeDelta = new Vector2(110f, 110f);
        UiFactory.AddBorder(_previewMapBox.gameObject, UiTheme.BorderSubtle, 1f);

        RectTransform rawImgRt = UiFactory.CreateRect("PreviewRawImage", _previewMapBox);
        // Inset by one unit on each side so the box's border stays visible around the image.
        UiFactory.Stretch(rawImgRt, 1f, 1f, 1f, 1f);
        _previewRawImage = rawImgRt.gameObject.AddComponent<RawImage>();
        // The image ignores raycasts so that clicks reach the frame button underneath it.
        _previewRawImage.raycastTarget = false;

        RectTransform zoomHint = UiFactory.CreateRect("PreviewZoomHint", previewFrame);
        zoomHint.anchorMin = new Vector2(1f, 0f);
        zoomHint.anchorMax = new Vector2(1f, 0f);
        zoomHint.pivot = new Vector2(1f, 0f);
        zoomHint.anchoredPosition = new Vector2(-3f, 3f);
        zoomHint.sizeDelta = new Vector2(18f, 16f);
        UiFactory.AddBackground(zoomHint.gameObject, new Color(0.06f, 0.08f, 0.12f, 0.84f));
        UiFactory.AddBorder(zoomHint.gameObject, UiTheme.BorderGold, 1f);
        TextMeshProUGUI zoomLbl = UiFactory.CreateLabel(zoomHint, "🔍", 9.5f, UiTheme.Gold, false, TextAlignmentOptions.Center, false, "ZoomHintIcon");
        UiFactory.Stretch(zoomLbl.rectTransform, 0f, 0f, 0f, 0f);

        RectTransform northBadge = UiFactory.CreateRect("PreviewCompassNorthBadge", previewFrame);
        northBadge.anchorMin = new Vector2(0.5f, 1f);
        northBadge.anchorMax = new Vector2(0.5f, 1f);
        northBadge.pivot = new Vector2(0.5f, 1f);
        northBadge.anchoredPosition = new Vector2(0f, -2f);
        northBadge.sizeDelta = new Vector2(16f, 13f);
        UiFactory.AddBackground(northBadge.gameObject, new Color(0.05f, 0.07f, 0.11f, 0.78f));
        TextMeshProUGUI northLbl = UiFactory.CreateLabel(northBadge, Loc.Tr("N", "С"), 8.5f, UiTheme.Gold, true, TextAlignmentOptions.Center, false, "PreviewNorthLbl");
        UiFactory.Stretch(northLbl.rectTransform, 0f, 0f, 0f, 0f);

        RectTransform previewModeRow = UiFactory.CreateRect("PreviewModeRow", previewCol);
        UiFactory.AddHorizontalLayout(previewModeRow.gameObject, 2f, null, TextAnchor.MiddleCenter, childControlWidth: true);
        UiFactory.FixHeight(previewModeRow.gameObject, 20f);

        // Relief is built with the active style because it is the default.
        // UpdatePreviewModeButtonHighlights corrects all three once SyncControlsFromSettings runs.
        _prevModeReliefBtn = UiFactory.CreateButton(previewModeRow, Loc.Tr("Relief", "Рельеф"), UiTheme.BtnActiveTab, UiTheme.Gold, 9.5f, () =>
        {
            SetPreviewMode(PreviewRenderMode.BiomeAndRelief);
        });
        UiFactory.SetLayout(_prevModeReliefBtn.GameObject, -1f, -1f, 1f, 20f, 20f, 0f);

        _prevModeHeightBtn = UiFactory.CreateButton(previewModeRow, Loc.Tr("Hgt", "Выс."), UiTheme.BtnSubtle, UiTheme.TextSecondary, 9.5f, () =>
        {
            SetPreviewMode(PreviewRenderMode.Heightmap);
        }, false);
        UiFactory.SetLayout(_prevModeHeightBtn.GameObject, -1f, -1f, 0.8f, 20f, 20f, 0f);

        _prevModeBiomeBtn = UiFactory.CreateButton(previewModeRow, Loc.Tr("Biome", "Биом"), UiTheme.BtnSubtle, UiTheme.TextSecondary, 9.5f, () =>
        {
            SetPreviewMode(PreviewRenderMode.BiomeMask);
        }, false);
        UiFactory.SetLayout(_prevModeBiomeBtn.GameObject, -1f, -1f, 0.8f, 20f, 20f, 0f);

        RectTransform rightCol = UiFactory.CreateRect("ActionsCol", topRow);
        UiFactory.SetLayout(rightCol.gameObject, -1f, -1f, 1f, 157f, 157f, 0f);
        UiFactory.AddVerticalLayout(rightCol.gameObject, 4f);

        // Placeholder text only. RefreshStatsLabels overwrites it after every successful
        // generation.
        _statsSummaryLabel = UiFactory.CreateLabel(rightCol, Loc.Tr("Grid: 32×32 (2×2) = 64×64 u.", "Сетка: 32×32 (2×2) = 64×64 ед."), 11, UiTheme.TextPrimary, false, TextAlignmentOptions.TopLeft, wrap: true, name: "StatsSummary");
        UiFactory.FixHeight(_statsSummaryLabel.gameObject, 30f);

        _biomeBreakdownLabel = UiFactory.CreateLabel(rightCol, Loc.Tr("Meadows 100%", "Луга 100%"), 10.5f, UiTheme.Gold, false, TextAlignmentOptions.MidlineLeft, wrap: false, name: "BiomeBreakdown");
        UiFactory.FixHeight(_biomeBreakdownLabel.gameObject, 16f);

        StyledButton genBoardBtn = UiFactory.CreateButton(rightCol, Loc.Tr("⚡ GENERATE ON BOARD", "⚡ СГЕНЕРИРОВАТЬ НА СТОЛ"), UiTheme.BtnPrimaryGreen, UiTheme.TextPrimary, 12, HandleGenerateOnBoardClicked);
        UiFactory.AddBorder(genBoardBtn.GameObject, UiTheme.BorderGold, 1f);
        UiFactory.FixHeight(genBoardBtn.GameObject, 28f);

        RectTransform toolRow = UiFactory.CreateRect("ToolButtonsRow", rightCol);
        UiFactory.AddHorizontalLayout(toolRow.gameObject, 4f, null, TextAnchor.MiddleLeft, childControlWidth: true);
        UiFactory.FixHeight(toolRow.gameObject, 23f);

        StyledButton spawnToolBtn = UiFactory.CreateButton(toolRow, Loc.Tr("✋ Hand", "✋ Курсор"), UiTheme.BtnPrimaryTeal, UiTheme.TextPrimary, 10.5f, HandleSpawnToHandClicked);
        UiFactory.SetLayout(spawnToolBtn.GameObject, -1f, -1f, 1.05f, 23f, 23f, 0f);
        StyledButton slabCodeBtn = UiFactory.CreateButton(toolRow, Loc.Tr("📋 Slab", "📋 Код"), UiTheme.BtnDefault, UiTheme.TextPrimary, 10.5f, HandleCopySlabClicked, false);
        UiFactory.SetLayout(slabCodeBtn.GameObject, -1f, -1f, 0.85f, 23f, 23f, 0f);
        StyledButton undoBtn = UiFactory.CreateButton(toolRow, "↩ Undo", UiTheme.BtnDefault, UiTheme.TextSecondary, 10.5f, HandleUndoClicked, false);
        UiFactory.SetLayout(undoBtn.GameObject, -1f, -1f, 0.9f, 23f, 23f, 0f);
        StyledButton clearAreaBtn = UiFactory.CreateButton(toolRow, Loc.Tr("🗑 Clear", "🗑 Сброс"), UiTheme.BtnDanger, UiTheme.TextPrimary, 10.5f, HandleClearLastAreaClicked, false);
        UiFactory.SetLayout(clearAreaBtn.GameObject, -1f, -1f, 0.95f, 23f, 23f, 0f);

        // Auto-sizing shrinks bridge messages from 10.2 down to 8 points to fit the fixed 45-unit
        // height. Text that still does not fit is drawn past the bounds instead of being cut.
        _statusBannerLabel = UiFactory.CreateLabel(rightCol, Loc.Tr("Ready to generate.", "Готово к генерации."), 10, UiTheme.TextSecondary, false, TextAlignmentOptions.TopLeft, wrap: true, name: "StatusLabel");
        _statusBannerLabel.enableAutoSizing = true;
        _statusBannerLabel.fontSizeMin = 8f;
        _statusBannerLabel.fontSizeMax = 10.2f;
        _statusBannerLabel.overflowMode = TextOverflowModes.Overflow;
        UiFactory.FixHeight(_statusBannerLabel.gameObject, 45f);

        // Parented to the window root instead of the dashboard card, so it becomes its own row
        // between the dashboard and the tab bar.
        RectTransform expandActionRow = UiFactory.CreateRect("MapEditorActionRow", parent);
        UiFactory.FixHeight(expandActionRow.gameObject, 24f);
        UiFactory.AddHorizontalLayout(expandActionRow.gameObject, 4f, null, TextAnchor.MiddleLeft);

        StyledButton expandBtn = UiFactory.CreateButton(expandActionRow, Loc.Tr("🔍 Expand / Paint Map", "🔍 Увеличить / Рисовать"), UiTheme.BtnPrimaryTeal, UiTheme.TextPrimary, 10.5f, () => _onOpenExpandedMap?.Invoke(null), name: "OpenExpandedMapBtn");
        UiFactory.AddBorder(expandBtn.GameObject, UiTheme.BorderGold, 1f);
        UiFactory.SetLayout(expandBtn.GameObject, -1f, -1f, 1f, 24f, 24f, 0f);

        // Opens the expanded map with the water brush already selected.
        StyledButton qWaterBtn = UiFactory.CreateButton(expandActionRow, Loc.Tr("🌊 Water", "🌊 Вода"), UiTheme.BtnDefault, UiTheme.Teal, 10, () => _onOpenExpandedMap?.Invoke(PaintToolMode.WaterPaint), name: "QuickWaterBrushBtn");
        UiFactory.AddBorder(qWaterBtn.GameObject, UiTheme.BorderSubtle, 1f);
        UiFactory.FixSize(qWaterBtn.GameObject, 64f, 24f);

        RectTransform badgeGroup = UiFactory.CreateRect("BrushActiveBadgeGroup", expandActionRow);
        _brushActiveBadgeGroup = badgeGroup.gameObject;
        UiFactory.AddHorizontalLayout(_brushActiveBadgeGroup, 3f, null, TextAnchor.MiddleRight);
        UiFactory.FixSize(_brushActiveBadgeGroup, 143f, 24f);

        RectTransform badgePill = UiFactory.CreateRect("BrushActivePill", badgeGroup);
        UiFactory.AddBackground(badgePill.gameObject, UiTheme.GoldBg);
        UiFactory.AddBorder(badgePill.gameObject, UiTheme.BorderGold, 1f);
        UiFactory.FixSize(badgePill.gameObject, 92f, 24f);

        _brushActiveBadgeLabel = UiFactory.CreateLabel(badgePill, Loc.Tr("Brush: active", "Кисть: активна"), 9.5f, UiTheme.Gold, bold: true, alignment: TextAlignmentOptions.Center, wrap: false, name: "BrushActiveText");
        UiFactory.Stretch(_brushActiveBadgeLabel.rectTransform, 2f, 0f, 2f, 0f);

        StyledButton quickResetBtn = UiFactory.CreateButton(badgeGroup, Loc.Tr("✖ Reset", "✖ Сброс"), UiTheme.BtnDanger, UiTheme.TextPrimary, 9.5f, HandleQuickResetBrushEditsClicked, name: "QuickResetBrushBtn");
        UiFactory.FixSize(quickResetBtn.GameObject, 48f, 24f);

        // Hidden on creation. SyncBrushBadge shows it whenever the overlay holds any edits.
        _brushActiveBadgeGroup.SetActive(false);
    }

    /// <summary>
    /// Six equal-width tab buttons. Only the relief tab starts highlighted, matching the SwitchTab
    /// call at the end of BuildScrollableSettingsArea.
    /// </summary>
    private void BuildCompactTabBar(RectTransform parent)
    {
        RectTransform tabBar = UiFactory.CreateRect("CompactTabBar", parent);
        UiFactory.AddHorizontalLayout(tabBar.gameObject, 2f, null, TextAnchor.MiddleLeft, childControlWidth: true);
        UiFactory.FixHeight(tabBar.gameObject, 26f);

        _tabReliefBtn = CreateCompactTabButton(tabBar, Loc.Tr("⛰Relief", "⛰Рельеф"), SettingsTab.ReliefAndNoise, true, "TabReliefBtn");
        _tabBiomesBtn = CreateCompactTabButton(tabBar, Loc.Tr("🌿Biomes", "🌿Биомы"), SettingsTab.BiomesAndBlending, false, "TabBiomesBtn");
        _tabWaterBtn = CreateCompactTabButton(tabBar, Loc.Tr("🌊Water", "🌊Вода"), SettingsTab.WaterAndShores, false, "TabWaterBtn");
        _tabRoadsBtn = CreateCompactTabButton(tabBar, Loc.Tr("🛣Roads", "🛣Дороги"), SettingsTab.Roads, false, "TabRoadsBtn");
        _tabDetailsBtn = CreateCompactTabButton(tabBar, Loc.Tr("🌲Props", "🌲Детали"), SettingsTab.Details, false, "TabDetailsBtn");
        _tabPlacementBtn = CreateCompactTabButton(tabBar, Loc.Tr("📐Layers", "📐Слои"), SettingsTab.PlacementAndLayers, false, "TabPlacementBtn");
    }

    /// <summary>
    /// Creates a tab button with its initial colours and border. HighlightTabBtn later restyles it,
    /// including the Outline component that AddBorder put on the button.
    /// </summary>
    private StyledButton CreateCompactTabButton(Transform parent, string label, SettingsTab tab, bool active, string name)
    {
        StyledButton btn = UiFactory.CreateButton(parent, label, active ? UiTheme.BtnActiveTab : UiTheme.BtnDefault, active ? UiTheme.Gold : UiTheme.TextSecondary, 9.5f, () => SwitchTab(tab), name: name);
        UiFactory.AddBorder(btn.GameObject, active ? UiTheme.BorderGold : UiTheme.BorderSubtle, 1f);
        UiFactory.SetLayout(btn.GameObject, -1f, -1f, 1f, 26f, 26f, 0f);
        UiFactory.Stretch(btn.Label.rectTransform, 2, 1, 2, 1);
        return btn;
    }

    /// <summary>
    /// One scroll view whose content holds all six tab containers. SwitchTab deactivates every
    /// container except one, so the content height follows the active tab only. The host asks for
    /// at least 220 units of height and absorbs the rest of the window.
    /// </summary>
    private void BuildScrollableSettingsArea(RectTransform parent)
    {
        RectTransform host = UiFactory.CreateRect("ScrollHost", parent);
        UiFactory.AddBackground(host.gameObject, UiTheme.SidebarBg);
        UiFactory.AddBorder(host.gameObject, UiTheme.BorderSubtle, 1f);
        UiFactory.SetLayout(host.gameObject, -1f, -1f, 1f, 220f, -1f, 1f);

        _settingsScroll = UiFactory.CreateVerticalScrollView(host, out RectTransform content, "SettingsScroll");
        UiFactory.Stretch(_settingsScroll.GetComponent<RectTransform>(), 3, 3, 3, 3);

        RectTransform reliefTab = UiFactory.CreateRect("TabReliefContainer", content);
        UiFactory.AddVerticalLayout(reliefTab.gameObject, 5f, new RectOffset(2, 2, 2, 4));
        _tabReliefContainer = reliefTab.gameObject;

        RectTransform biomesTab = UiFactory.CreateRect("TabBiomesContainer", content);
        UiFactory.AddVerticalLayout(biomesTab.gameObject, 5f, new RectOffset(2, 2, 2, 4));
        _tabBiomesContainer = biomesTab.gameObject;

        RectTransform waterTab = UiFactory.CreateRect("TabWaterContainer", content);
        UiFactory.AddVerticalLayout(waterTab.gameObject, 5f, new RectOffset(2, 2, 2, 4));
        _tabWaterContainer = waterTab.gameObject;

        RectTransform roadsTab = UiFactory.CreateRect("TabRoadsContainer", content);
        UiFactory.AddVerticalLayout(roadsTab.gameObject, 5f, new RectOffset(2, 2, 2, 4));
        _tabRoadsContainer = roadsTab.gameObject;

        RectTransform detailsTab = UiFactory.CreateRect("TabDetailsContainer", content);
        UiFactory.AddVerticalLayout(detailsTab.gameObject, 5f, new RectOffset(2, 2, 2, 4));
        _tabDetailsContainer = detailsTab.gameObject;

        RectTransform placementTab = UiFactory.CreateRect("TabPlacementContainer", content);
        UiFactory.AddVerticalLayout(placementTab.gameObject, 5f, new RectOffset(2, 2, 2, 4));
        _tabPlacementContainer = placementTab.gameObject;

        // Tab contents are built after all container fields are set, so nothing in the builders
        // depends on tab visibility.
        BuildReliefTabContent(reliefTab);
        BuildBiomesTabContent(biomesTab);
        BuildWaterTabContent(waterTab);
        BuildRoadsTabContent(roadsTab);
        BuildDetailsTabContent(detailsTab);
        BuildPlacementAndLayersTabContent(placementTab);

        SwitchTab(SettingsTab.ReliefAndNoise);
    }

    /// <summary>
    /// Relief tab: seed, grid size presets and sliders, relief shape presets, and the noise and
    /// elevation sliders. Continuous sliders call OnSettingsMutated without immediate, so large
    /// grids are throttled. Preset buttons rebuild at once.
    /// </summary>
    private void BuildReliefTabContent(RectTransform parent)
    {
        RectTransform sizeCard = UiFactory.CreateCard(parent, UiTheme.CardBg, 4f, new RectOffset(8, 8, 6, 6), "SizeAndSeedCard");

        RectTransform seedRow = UiFactory.CreateRect("SeedRow", sizeCard);
        UiFactory.AddHorizontalLayout(seedRow.gameObject, 5f, null, TextAnchor.MiddleLeft);
        UiFactory.FixHeight(seedRow.gameObject, 24f);
        TextMeshProUGUI seedLbl = UiFactory.CreateLabel(seedRow, Loc.Tr("Seed:", "Зерно (Seed):"), 11.5f, UiTheme.Gold, true, TextAlignmentOptions.MidlineLeft, true);
        UiFactory.FixSize(seedLbl.gameObject, 84f, 24f);
        _seedInput = UiFactory.CreateInputField(seedRow, "1337", 11.5f, false, 11, "SeedInput");
        UiFactory.SetLayout(_seedInput.gameObject, 90f, -1f, 1f, 24f, 24f, 0f);
        // Applied only when editing ends, not per keystroke. Text that parses as an int becomes
        // the seed directly. Any other text is turned into a non-negative seed from its hash, so a
        // word also works as a seed.
        _seedInput.onEndEdit.AddListener(raw =>
        {
            if (_suppressCallbacks) return;
            if (int.TryParse(raw.Trim(), out int s))
                _settings.Seed = s;
            else
                _settings.Seed = Math.Abs(raw.GetHashCode());
            OnSettingsMutated(true);
        });

        StyledButton rndSeedBtn = UiFactory.CreateButton(seedRow, Loc.Tr("🎲 Random", "🎲 Случайный"), UiTheme.BtnDefault, UiTheme.Gold, 11, RollRandomSeed);
        UiFactory.FixSize(rndSeedBtn.GameObject, 102f, 24f);

        RectTransform presetRow = UiFactory.CreateRect("SizePresetsRow", sizeCard);
        UiFactory.AddHorizontalLayout(presetRow.gameObject, 3f, null, TextAnchor.MiddleLeft, childControlWidth: true);
        UiFactory.FixHeight(presetRow.gameObject, 22f);
        // Preset values are in 2×2 cells, and the label shows tiles by doubling them, so 64
        // appears as "128×128". A preset sets width and depth together and syncs controls before
        // regenerating, so the sliders show the new size first.
        int[] sizes = { 32, 64, 128, 192, 256 };
        foreach (int sz in sizes)
        {
            StyledButton presetBtn = UiFactory.CreateButton(presetRow, $"{sz * 2}×{sz * 2}", UiTheme.BtnSubtle, UiTheme.TextPrimary, 10.5f, () =>
            {
                _settings.GridWidth2x2 = sz;
                _settings.GridDepth2x2 = sz;
                SyncControlsFromSettings();
                OnSettingsMutated(true);
            }, false);
            UiFactory.SetLayout(presetBtn.GameObject, -1f, -1f, 1f, 22f, 22f, 0f);
            _sizePresetButtons[sz] = presetBtn;
        }

        // Width in 2×2 cells, 4 to 256. The formatter shows both units, for example 40 gives "40
        // (80 tiles)". The preset highlight is updated here because dragging can leave or land on
        // a preset size without a full sync.
        _widthSlider = UiFactory.CreateLabeledSlider(sizeCard, Loc.Tr("Width X (2×2 cells / 1×1 tiles)", "Ширина X (ячеек 2×2 / тайлов 1×1)"), 4f, 256f, _settings.GridWidth2x2, wholeNumbers: true,
            formatter: v => Loc.Tr($"{Mathf.RoundToInt(v)} ({Mathf.RoundToInt(v) * 2} tiles)", $"{Mathf.RoundToInt(v)} ({Mathf.RoundToInt(v) * 2} тайл.)"),
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.GridWidth2x2 = Mathf.RoundToInt(v);
                UpdateSizePresetHighlights();
                OnSettingsMutated();
            }, 2f);
        _depthSlider = UiFactory.CreateLabeledSlider(sizeCard, Loc.Tr("Depth Z (2×2 cells / 1×1 tiles)", "Глубина Z (ячеек 2×2 / тайлов 1×1)"), 4f, 256f, _settings.GridDepth2x2, wholeNumbers: true,
            formatter: v => Loc.Tr($"{Mathf.RoundToInt(v)} ({Mathf.RoundToInt(v) * 2} tiles)", $"{Mathf.RoundToInt(v)} ({Mathf.RoundToInt(v) * 2} тайл.)"),
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.GridDepth2x2 = Mathf.RoundToInt(v);
                UpdateSizePresetHighlights();
                OnSettingsMutated();
            }, 2f);

        RectTransform profileCard = UiFactory.CreateCard(parent, UiTheme.CardBg, 4f, new RectOffset(8, 8, 6, 6), "ProfileCard");
        TextMeshProUGUI profileTitle = UiFactory.CreateLabel(profileCard, Loc.Tr("RELIEF SHAPE (PRESETS)", "ФОРМА РЕЛЬЕФА (ПРЕСЕТЫ)"), 11, UiTheme.Gold, bold: true, alignment: TextAlignmentOptions.MidlineLeft, wrap: true);
        UiFactory.FixHeight(profileTitle.gameObject, 15f);

        RectTransform profileRow1 = UiFactory.CreateRect("ProfileRow1", profileCard);
        UiFactory.AddHorizontalLayout(profileRow1.gameObject, 4f, null, TextAnchor.MiddleLeft, childControlWidth: true);
        UiFactory.FixHeight(profileRow1.gameObject, 23f);
        RectTransform profileRow2 = UiFactory.CreateRect("ProfileRow2", profileCard);
        UiFactory.AddHorizontalLayout(profileRow2.gameObject, 4f, null, TextAnchor.MiddleLeft, childControlWidth: true);
        UiFactory.FixHeight(profileRow2.gameObject, 23f);
        // The first three profiles go on the first row and the rest on the second.
        // ApplyReliefPreset can change several fields at once, so a full sync follows to show all
        // of them.
        ReliefProfile[] prs = { ReliefProfile.RollingHills, ReliefProfile.Plains, ReliefProfile.MountainRidges, ReliefProfile.TerracedPlateau, ReliefProfile.ValleyCanyon, ReliefProfile.Island };
        for (int i = 0; i < prs.Length; i++)
        {
            ReliefProfile pr = prs[i];
            StyledButton btn = UiFactory.CreateButton(i < 3 ? profileRow1 : profileRow2, TerrainGenSettings.GetReliefProfileNameRu(pr), UiTheme.BtnSubtle, UiTheme.TextPrimary, 10.5f, () =>
            {
                _settings.ApplyReliefPreset(pr);
                SyncControlsFromSettings();
                OnSettingsMutated(true);
            });
            UiFactory.SetLayout(btn.GameObject, -1f, -1f, 1f, 23f, 23f, 0f);
            _profileButtons[pr] = btn;
        }

        RectTransform noiseCard = UiFactory.CreateCard(parent, UiTheme.CardBg, 4f, new RectOffset(8, 8, 6, 6), "NoiseSlidersCard");
        TextMeshProUGUI noiseTitle = UiFactory.CreateLabel(noiseCard, Loc.Tr("ELEVATION & PERLIN NOISE", "НАСТРОЙКА ВЫСОТЫ И ШУМА ПЕРЛИНА"), 11, UiTheme.Gold, true, TextAlignmentOptions.MidlineLeft, true);
        UiFactory.FixHeight(noiseTitle.gameObject, 15f);

        // Measured in slab steps of 0.5 units: 6 shows "6 sl. (3.0 u.)" and 0 shows "0 (Flat)".
        _maxElevationSlider = UiFactory.CreateLabeledSlider(noiseCard, Loc.Tr("Relief Amplitude (Max Height)", "Амплитуда рельефа (Макс. высота)"), 0f, 32f, _settings.MaxElevationSteps, wholeNumbers: true,
            formatter: v =>
            {
                int steps = Mathf.RoundToInt(v);
                return steps == 0
                    ? Loc.Tr("0 (Flat)", "0 (Плоско)")
                    : Loc.Tr($"{steps} sl. ({steps * 0.5f:0.0} u.)", $"{steps} сл. ({steps * 0.5f:0.0} ед.)");
            },
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.MaxElevationSteps = Mathf.RoundToInt(v);
                // Keeps the lowland water level at or below the new maximum height. The clamp only
                // ever lowers the water level and never raises it.
                if (_settings.WaterLevelStep > _settings.MaxElevationSteps) _settings.WaterLevelStep = _settings.MaxElevationSteps;
                OnSettingsMutated();
            }, 1f);

        // Noise sliders, 3 to 128 for scale and one to six octaves. Each writes its raw value and
        // lets OnSettingsMutated decide whether to rebuild now or defer.
        _noiseScaleSlider = UiFactory.CreateLabeledSlider(noiseCard, Loc.Tr("Noise Scale (Wave Size)", "Масштаб волн шума (Scale)"), 3f, 128f, _settings.NoiseScale, false,
            formatter: v => $"{v:0.0}",
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.NoiseScale = v;
                OnSettingsMutated();
            }, 1f);

        _octavesSlider = UiFactory.CreateLabeledSlider(noiseCard, Loc.Tr("Detail Octaves", "Октавы детализации (Octaves)"), 1f, 6f, _settings.Octaves, wholeNumbers: true,
            formatter: v => $"{Mathf.RoundToInt(v)}",
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.Octaves = Mathf.RoundToInt(v);
                OnSettingsMutated();
            }, 1f);

        _persistenceSlider = UiFactory.CreateLabeledSlider(noiseCard, Loc.Tr("Persistence (Roughness)", "Персистентность (Persistence)"), 0.15f, 0.85f, _settings.Persistence, false,
            formatter: v => $"{v:0.00}",
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.Persistence = v;
                OnSettingsMutated();
            }, 0.05f);

        _lacunaritySlider = UiFactory.CreateLabeledSlider(noiseCard, Loc.Tr("Lacunarity", "Лакунарность (Lacunarity)"), 1.25f, 3.2f, _settings.Lacunarity, false,
            formatter: v => $"{v:0.00}",
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.Lacunarity = v;
                OnSettingsMutated();
            }, 0.05f);

        _warpSlider = UiFactory.CreateLabeledSlider(noiseCard, Loc.Tr("Domain Warp (Curvature)", "Искривление линий (Domain Warp)"), 0f, 1.5f, _settings.DomainWarpStrength, false,
            formatter: v => $"{v:0.00}",
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.DomainWarpStrength = v;
                OnSettingsMutated();
            }, 0.05f);

        // Exponent on the elevation curve, 0.4 to 2.6. As the label says, values below 1 flatten
        // tops into plateaus and values above 1 sharpen peaks.
        _curvePowerSlider = UiFactory.CreateLabeledSlider(noiseCard, Loc.Tr("Slope Profile (<1 plateau, >1 peaks)", "Профиль склонов (<1 плато, >1 пики)"), 0.4f, 2.6f, _settings.ElevationCurvePower, false,
            formatter: v => $"{v:0.00}",
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.ElevationCurvePower = v;
                OnSettingsMutated();
            }, 0.05f);

        // Zero is displayed as "Off". Any other count is shown as a number of steps.
        _terraceSlider = UiFactory.CreateLabeledSlider(noiseCard, Loc.Tr("Terrace Steps (0 = smooth slope)", "Ступени террас (0 = плавный склон)"), 0f, 12f, _settings.TerraceSteps, wholeNumbers: true,
            formatter: v => Mathf.RoundToInt(v) == 0 ? Loc.Tr("Off", "Выкл") : Loc.Tr($"{Mathf.RoundToInt(v)} steps", $"{Mathf.RoundToInt(v)} ступ."),
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.TerraceSteps = Mathf.RoundToInt(v);
                OnSettingsMutated();
            }, 1f);
    }

    /// <summary>
    /// Biome tab: blend mode picker, blend sliders, primary and secondary biome grids, and the
    /// multi-biome climate card. Which cards are visible depends on the blend mode and is decided
    /// in SyncControlsFromSettings.
    /// </summary>
    private void BuildBiomesTabContent(RectTransform parent)
    {
        RectTransform blendModeCard = UiFactory.CreateCard(parent, UiTheme.CardBg, 4f, new RectOffset(8, 8, 6, 6), "BlendModeCard");
        TextMeshProUGUI blendTitle = UiFactory.CreateLabel(blendModeCard, Loc.Tr("BIOME SELECTION & BLENDING MODE", "РЕЖИМ ВЫБОРА И СМЕШИВАНИЯ БИОМОВ"), 11, UiTheme.Gold, true, TextAlignmentOptions.MidlineLeft, true);
        UiFactory.FixHeight(blendTitle.gameObject, 15f);

        RectTransform modeGridRow1 = UiFactory.CreateRect("ModeRow1", blendModeCard);
        UiFactory.AddHorizontalLayout(modeGridRow1.gameObject, 4f, null, TextAnchor.MiddleLeft, childControlWidth: true);
        UiFactory.FixHeight(modeGridRow1.gameObject, 23f);
        RectTransform modeGridRow2 = UiFactory.CreateRect("ModeRow2", blendModeCard);
        UiFactory.AddHorizontalLayout(modeGridRow2.gameObject, 4f, null, TextAnchor.MiddleLeft, childControlWidth: true);
        UiFactory.FixHeight(modeGridRow2.gameObject, 23f);

        // Six modes in two rows of three. Changing mode syncs controls at once, because visibility
        // of the secondary, multi-biome and blend cards depends on it.
        BiomeBlendMode[] modes = { BiomeBlendMode.SingleBiome, BiomeBlendMode.DualPerlinPatches, BiomeBlendMode.DualElevation, BiomeBlendMode.DualGradient, BiomeBlendMode.DualRadial, BiomeBlendMode.MultiBiomeClimate };
        for (int i = 0; i < modes.Length; i++)
        {
            BiomeBlendMode mMode = modes[i];
            StyledButton btn = UiFactory.CreateButton(i < 3 ? modeGridRow1 : modeGridRow2, TerrainGenSettings.GetBlendModeNameRu(mMode), UiTheme.BtnSubtle, UiTheme.TextPrimary, 10.5f, () =>
            {
                _settings.BlendMode = mMode;
                SyncControlsFromSettings();
                OnSettingsMutated(true);
            });
            UiFactory.SetLayout(btn.GameObject, -1f, -1f, 1f, 23f, 23f, 0f);
            _blendModeButtons[mMode] = btn;
        }

        RectTransform blendParamsCard = UiFactory.CreateCard(parent, UiTheme.CardBg, 4f, new RectOffset(8, 8, 6, 6), "BlendSlidersCard");
        _blendSlidersCard = blendParamsCard.gameObject;
        TextMeshProUGUI blendTuneTitle = UiFactory.CreateLabel(blendParamsCard, Loc.Tr("BLENDING & BORDER PARAMETERS", "ПАРАМЕТРЫ СМЕШИВАНИЯ И ГРАНИЦ"), 11, UiTheme.Gold, true, TextAlignmentOptions.MidlineLeft, true);
        UiFactory.FixHeight(blendTuneTitle.gameObject, 15f);

        // Stores B's share from 0 to 1. The label shows both sides, for example 0.3 reads "A:70% /
        // B:30%".
        _biomeBalanceSlider = UiFactory.CreateLabeledSlider(blendParamsCard, Loc.Tr("Biome Balance (A ↔ B)", "Баланс биомов (А ↔ Б)"), 0f, 1f, _settings.BiomeMixBalance, false,
            formatter: v =>
            {
                int pctB = Mathf.RoundToInt(v * 100f);
                return Loc.Tr($"A:{100 - pctB}% / B:{pctB}%", $"А:{100 - pctB}% / Б:{pctB}%");
            },
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.BiomeMixBalance = v;
                OnSettingsMutated();
            }, 0.05f);

        _biomeScaleSlider = UiFactory.CreateLabeledSlider(blendParamsCard, Loc.Tr("Biome Patch Scale", "Масштаб пятен биомов (Biome Scale)"), 3f, 128f, _settings.BiomeNoiseScale, false,
            formatter: v => $"{v:0.0}",
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.BiomeNoiseScale = v;
                OnSettingsMutated();
            }, 1f);

        _biomeSharpnessSlider = UiFactory.CreateLabeledSlider(blendParamsCard, Loc.Tr("Border Sharpness (0% soft .. 100% crisp)", "Резкость границы (0% мягко .. 100% чётко)"), 0f, 1f, _settings.BiomeTransitionSharpness, false,
            formatter: v => $"{Mathf.RoundToInt(v * 100f)}%",
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.BiomeTransitionSharpness = v;
                OnSettingsMutated();
            }, 0.05f);

        // Wrapped in its own block so that SyncControlsFromSettings can show the angle slider only
        // for DualGradient while the rest of the blend card stays visible.
        RectTransform gradAngleBlock = UiFactory.CreateRect("GradientAngleBlock", blendParamsCard);
        _gradientAngleBlock = gradAngleBlock.gameObject;
        UiFactory.AddVerticalLayout(_gradientAngleBlock, 3f);
        _gradientAngleSlider = UiFactory.CreateLabeledSlider(gradAngleBlock, Loc.Tr("Front Angle (Biome A → Biome B)", "Угол фронта (Биом А → Биом Б)"), 0f, 360f, _settings.GradientAngleDegrees, wholeNumbers: true,
            formatter: v => $"{Mathf.RoundToInt(v)}°",
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.GradientAngleDegrees = v;
                OnSettingsMutated();
            }, 15f);

        RectTransform primaryCard = UiFactory.CreateCard(parent, UiTheme.CardBg, 4f, new RectOffset(8, 8, 6, 6), "PrimaryBiomeCard");
        TextMeshProUGUI primHeader = UiFactory.CreateLabel(primaryCard, Loc.Tr("PRIMARY BIOME (BIOME A — 2×2 TILES)", "ОСНОВНОЙ БИОМ (БИОМ А — ТАЙЛЫ 2×2)"), 11, UiTheme.Gold, true, TextAlignmentOptions.MidlineLeft, true);
        UiFactory.FixHeight(primHeader.gameObject, 15f);
        BuildBiomeGridSelector(primaryCard, _primaryBiomeButtons, (selected) =>
        {
            _settings.PrimaryBiome = selected;
            SyncControlsFromSettings();
            OnSettingsMutated(true);
        });
        _primaryBiomeDescLabel = UiFactory.CreateLabel(primaryCard, "", 10.5f, UiTheme.TextSecondary, false, TextAlignmentOptions.TopLeft, wrap: true, name: "PrimaryBiomeDesc");
        UiFactory.FixHeight(_primaryBiomeDescLabel.gameObject, 28f);

        RectTransform secondaryCard = UiFactory.CreateCard(parent, UiTheme.CardBg, 4f, new RectOffset(8, 8, 6, 6), "SecondaryBiomeCard");
        _secondaryBiomeCard = secondaryCard.gameObject;
        RectTransform secHeaderRow = UiFactory.CreateRect("SecHeaderRow", secondaryCard);
        UiFactory.AddHorizontalLayout(secHeaderRow.gameObject, 4f, null, TextAnchor.MiddleLeft);
        UiFactory.FixHeight(secHeaderRow.gameObject, 20f);
        TextMeshProUGUI secHeader = UiFactory.CreateLabel(secHeaderRow, Loc.Tr("SECONDARY BIOME (BIOME B)", "ВТОРИЧНЫЙ БИОМ (БИОМ Б)"), 11, UiTheme.Gold, true, TextAlignmentOptions.MidlineLeft, true);
        UiFactory.SetLayout(secHeader.gameObject, -1f, -1f, 1f, 20f, -1f, -1f);
        // Swaps A and B in the settings, then syncs so both grids and description labels follow
        // the swapped values.
        StyledButton swapBtn = UiFactory.CreateButton(secHeaderRow, Loc.Tr("⇄ Swap A/B", "⇄ Поменять А/Б"), UiTheme.BtnDefault, UiTheme.Gold, 10, () =>
        {
            BiomeId tmp = _settings.PrimaryBiome;
            _settings.PrimaryBiome = _settings.SecondaryBiome;
            _settings.SecondaryBiome = tmp;
            SyncControlsFromSettings();
            OnSettingsMutated(true);
        });
        UiFactory.FixSize(swapBtn.GameObject, 108f, 20f);
        BuildBiomeGridSelector(secondaryCard, _secondaryBiomeButtons, (selected) =>
        {
            _settings.SecondaryBiome = selected;
            SyncControlsFromSettings();
            OnSettingsMutated(true);
        });
        _secondaryBiomeDescLabel = UiFactory.CreateLabel(secondaryCard, "", 10.5f, UiTheme.TextSecondary, false, TextAlignmentOptions.TopLeft, wrap: true, name: "SecondaryBiomeDesc");
        UiFactory.FixHeight(_secondaryBiomeDescLabel.gameObject, 28f);

        RectTransform multiCard = UiFactory.CreateCard(parent, UiTheme.CardBg, 4f, new RectOffset(8, 8, 6, 6), "MultiBiomeCard");
        _multiBiomeCard = multiCard.gameObject;
        TextMeshProUGUI multiHeader = UiFactory.CreateLabel(multiCard, Loc.Tr("ACTIVE CLIMATE BIOMES", "АКТИВНЫЕ БИОМЫ КЛИМАТА"), 11, UiTheme.Gold, true, TextAlignmentOptions.MidlineLeft, true);
        UiFactory.FixHeight(multiHeader.gameObject, 15f);

        RectTransform multiPresets = UiFactory.CreateRect("MultiPresetsRow", multiCard);
        UiFactory.AddHorizontalLayout(multiPresets.gameObject, 3f, null, TextAnchor.MiddleLeft, childControlWidth: true);
        UiFactory.FixHeight(multiPresets.gameObject, 22f);
        // Each preset replaces MultiBiomeEnabledMask with a fixed bit mask. Which biomes a mask
        // enables is decided by how TerrainGenSettings reads the mask through
        // IsBiomeEnabledInMultiMode.
        CreateMultiBiomePresetButton(multiPresets, Loc.Tr("Default", "Стандарт"), 1599u);
        CreateMultiBiomePresetButton(multiPresets, Loc.Tr("North", "Север"), 1577u);
        CreateMultiBiomePresetButton(multiPresets, Loc.Tr("Tropics", "Тропики"), 147u);
        CreateMultiBiomePresetButton(multiPresets, Loc.Tr("Darklands", "Тьма"), 464u);

        // In the multi-biome grid a click flips that biome's enabled state instead of selecting
        // it. The sync that follows rewrites the labels with a check mark for enabled entries.
        BuildBiomeGridSelector(multiCard, _multiBiomeToggleButtons, (toggled) =>
        {
            bool currentVal = _settings.IsBiomeEnabledInMultiMode(toggled);
            _settings.SetBiomeEnabledInMultiMode(toggled, !currentVal);
            SyncControlsFromSettings();
            OnSettingsMutated(true);
        });
    }

    /// <summary>
    /// Water tab: one-click water presets with flow direction, channel and shore sliders, the
    /// shoreline tile toggle, a water brush shortcut, and the global lowland flooding controls.
    /// </summary>
    private void BuildWaterTabContent(RectTransform parent)
    {
        RectTransform presetCard = UiFactory.CreateCard(parent, UiTheme.CardBg, 4f, new RectOffset(8, 8, 6, 6), "WaterPresetCard");
        TextMeshProUGUI wpHeader = UiFactory.CreateLabel(presetCard, Loc.Tr("WATER BODIES & RIVERS (1-CLICK PRESETS)", "ВОДОЁМЫ И РЕКИ (ПРЕСЕТЫ В 1 КЛИК)"), 11, UiTheme.Gold, true, TextAlignmentOptions.MidlineLeft, true);
        UiFactory.FixHeight(wpHeader.gameObject, 15f);

        RectTransform wpRow1 = UiFactory.CreateRect("WaterPresetRow1", presetCard);
        UiFactory.AddHorizontalLayout(wpRow1.gameObject, 4f, null, TextAnchor.MiddleLeft, childControlWidth: true);
        UiFactory.FixHeight(wpRow1.gameObject, 24f);
        RectTransform wpRow2 = UiFactory.CreateRect("WaterPresetRow2", presetCard);
        UiFactory.AddHorizontalLayout(wpRow2.gameObject, 4f, null, TextAnchor.MiddleLeft, childControlWidth: true);
        UiFactory.FixHeight(wpRow2.gameObject, 24f);
        RectTransform wpRow3 = UiFactory.CreateRect("WaterPresetRow3", presetCard);
        UiFactory.AddHorizontalLayout(wpRow3.gameObject, 4f, null, TextAnchor.MiddleLeft, childControlWidth: true);
        UiFactory.FixHeight(wpRow3.gameObject, 24f);

        // Six presets laid out two per row over three rows.
        AutoWaterPreset[] presets = { AutoWaterPreset.None, AutoWaterPreset.ThroughRiver, AutoWaterPreset.RiverAndTributaries, AutoWaterPreset.Lakeland, AutoWaterPreset.GreatLake, AutoWaterPreset.SeaCoast };
        for (int i = 0; i < presets.Length; i++)
        {
            AutoWaterPreset wp = presets[i];
            StyledButton btn = UiFactory.CreateButton(i < 2 ? wpRow1 : (i < 4 ? wpRow2 : wpRow3), TerrainGenSettings.GetWaterPresetNameRu(wp), UiTheme.BtnSubtle, UiTheme.TextPrimary, 10.5f, () =>
            {
                _settings.WaterPreset = wp;
                // SeaCoast raises the shore width to at least 9 cells and GreatLake to at least 7.
                // A wider value is kept, so 5 becomes 9 for SeaCoast while 11 stays 11.
                if (wp == AutoWaterPreset.SeaCoast && _settings.ShoreBlendCells < 9) _settings.ShoreBlendCells = 9;
                else if (wp == AutoWaterPreset.GreatLake && _settings.ShoreBlendCells < 7) _settings.ShoreBlendCells = 7;
                SyncControlsFromSettings();
                OnSettingsMutated(true);
            }, name: $"WaterPresetBtn_{wp}");
            UiFactory.SetLayout(btn.GameObject, -1f, -1f, 1f, 24f, 24f, 0f);
            _waterPresetButtons[wp] = btn;
        }

        // Flow direction controls apply only to automatic water. SyncWaterControls hides this
        // group while the preset is None.
        RectTransform riverDirGroup = UiFactory.CreateRect("RiverDirectionGroup", presetCard);
        _riverDirectionGroup = riverDirGroup.gameObject;
        UiFactory.AddVerticalLayout(_riverDirectionGroup, 4f, new RectOffset(0, 0, 2, 0));
        TextMeshProUGUI rdHeader = UiFactory.CreateLabel(riverDirGroup, Loc.Tr("FLOW DIRECTION & VALLEY ROUTING", "НАПРАВЛЕНИЕ ТЕЧЕНИЯ И ОБХОД ХОЛМОВ"), 10.5f, UiTheme.Gold, true, TextAlignmentOptions.MidlineLeft, true);
        UiFactory.FixHeight(rdHeader.gameObject, 14f);
        RectTransform rdRow = UiFactory.CreateRect("RiverDirectionRow", riverDirGroup);
        UiFactory.AddHorizontalLayout(rdRow.gameObject, 4f, null, TextAnchor.MiddleLeft, childControlWidth: true);
        UiFactory.FixHeight(rdRow.gameObject, 23f);

        RiverFlowDirection[] rdirs = { RiverFlowDirection.AutoByRelief, RiverFlowDirection.TopToBottom, RiverFlowDirection.Horizontal };
        for (int i = 0; i < rdirs.Length; i++)
        {
            RiverFlowDirection fd = rdirs[i];
            StyledButton btn = UiFactory.CreateButton(rdRow, TerrainGenSettings.GetRiverDirectionNameRu(fd), UiTheme.BtnSubtle, UiTheme.TextPrimary, 10, () =>
            {
                _settings.RiverDirection = fd;
                SyncControlsFromSettings();
                OnSettingsMutated(true);
            }, name: $"RiverDirBtn_{fd}");
            UiFactory.SetLayout(btn.GameObject, -1f, -1f, 1f, 23f, 23f, 0f);
            _riverDirectionButtons[fd] = btn;
        }

        TextMeshProUGUI descLbl = UiFactory.CreateLabel(riverDirGroup, Loc.Tr("Rivers route around hills through low valleys. Great Lakes and Sea Coasts anchor along map borders with wide beaches and river mouths.", "Реки огибают холмы по низинам. Большое озеро и море всегда располагаются на краю карты с широким берегом и устьем реки."), 10, UiTheme.TextSecondary, false, TextAlignmentOptions.TopLeft, wrap: true, name: "ValleyRoutingHint");
        UiFactory.FixHeight(descLbl.gameObject, 30f);

        RectTransform shoreCard = UiFactory.CreateCard(parent, UiTheme.CardBg, 4f, new RectOffset(8, 8, 6, 6), "ShorelineTuningCard");
        TextMeshProUGUI shoreTitle = UiFactory.CreateLabel(shoreCard, Loc.Tr("CHANNEL WIDTH, SLOPED BANKS & BEACHES", "РУСЛО, ПОЛОГИЕ БЕРЕГА И ОТМЕЛИ"), 11, UiTheme.Gold, true, TextAlignmentOptions.MidlineLeft, true);
        UiFactory.FixHeight(shoreTitle.gameObject, 15f);

        // Channel width from one to four 2×2 cells, shown with units doubled, so 3 reads "3 cells
        // (6 u.)".
        _riverWidthSlider = UiFactory.CreateLabeledSlider(shoreCard, Loc.Tr("River Channel Width (2×2 cells = 2..8 u.)", "Ширина русла реки (яч. 2×2 = 2..8 ед.)"), 1f, 4f, _settings.RiverWidthCells, wholeNumbers: true,
            formatter: v =>
            {
                int w = Mathf.RoundToInt(v);
                return Loc.Tr($"{w} cells ({w * 2} u.)", $"{w} яч. ({w * 2} ед.)");
            },
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.RiverWidthCells = Mathf.RoundToInt(v);
                OnSettingsMutated();
            }, 1f);

        _shoreBlendSlider = UiFactory.CreateLabeledSlider(shoreCard, Loc.Tr("Sloped Bank / Beach & Dune Width", "Ширина пологого берега / пляжа и дюн"), 1f, 14f, _settings.ShoreBlendCells, wholeNumbers: true,
            formatter: v =>
            {
                int b = Mathf.RoundToInt(v);
                return Loc.Tr($"{b} cells ({b * 2} u.)", $"{b} яч. ({b * 2} ед.)");
            },
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.ShoreBlendCells = Mathf.RoundToInt(v);
                OnSettingsMutated();
            }, 1f);

        // Starting text and colour are placeholders. SyncWaterControls rewrites the label and
        // highlight from BlendShorelineTiles.
        _blendShoreTilesToggleBtn = UiFactory.CreateButton(shoreCard, Loc.Tr("[✓] Shoreline tiles (sand, gravel, marsh)", "[✓] Прибрежные тайлы (песок, галька, топь у воды)"), UiTheme.BtnActiveTab, UiTheme.Gold, 10.5f, () =>
        {
            _settings.BlendShorelineTiles = !_settings.BlendShorelineTiles;
            SyncControlsFromSettings();
            OnSettingsMutated(true);
        }, false, TextAlignmentOptions.MidlineLeft, "BlendShoreTilesToggleBtn");
        UiFactory.FixHeight(_blendShoreTilesToggleBtn.GameObject, 24f);

        StyledButton openWaterBrushFromTab = UiFactory.CreateButton(shoreCard, Loc.Tr("🌊 Paint / edit streams, rivers & lakes", "🌊 Рисовать / править ручьи, реки и озёра кистью"), UiTheme.BtnPrimaryTeal, UiTheme.TextPrimary, 10.5f, () => _onOpenExpandedMap?.Invoke(PaintToolMode.WaterPaint), name: "OpenWaterBrushFromTabBtn");
        UiFactory.AddBorder(openWaterBrushFromTab.GameObject, UiTheme.BorderGold, 1f);
        UiFactory.FixHeight(openWaterBrushFromTab.GameObject, 26f);

        RectTransform globalWaterCard = UiFactory.CreateCard(parent, UiTheme.CardBg, 4f, new RectOffset(8, 8, 6, 6), "GlobalWaterLevelCard");
        TextMeshProUGUI wlTitle = UiFactory.CreateLabel(globalWaterCard, Loc.Tr("LOWLAND FLOODING / SEA LEVEL", "ЗАТОПЛЕНИЕ НИЗИН / МОРЕ (ДЛЯ ОСТРОВОВ И БОЛОТ)"), 11, UiTheme.Gold, true, TextAlignmentOptions.MidlineLeft, true);
        UiFactory.FixHeight(wlTitle.gameObject, 15f);

        _waterToggleBtn = UiFactory.CreateButton(globalWaterCard, Loc.Tr("[ ] Flood global lowlands (Water Level)", "[ ] Заполнять глобальные низины водой (Water Level)"), UiTheme.BtnSubtle, UiTheme.TextSecondary, 10.5f, () =>
        {
            _settings.EnableWaterLevel = !_settings.EnableWaterLevel;
            SyncControlsFromSettings();
            OnSettingsMutated(true);
        }, false, TextAlignmentOptions.MidlineLeft, "GlobalWaterToggleBtn");
        UiFactory.FixHeight(_waterToggleBtn.GameObject, 24f);

        // Water level in 0.5-unit slab steps from 0 to 16. The max elevation handler pulls it down
        // when the relief gets lower.
        _waterLevelSlider = UiFactory.CreateLabeledSlider(globalWaterCard, Loc.Tr("Lowland Water Level (0.5 u. slabs)", "Уровень воды низин (в слоях по 0.5 ед.)"), 0f, 16f, _settings.WaterLevelStep, true,
            formatter: v => Loc.Tr($"{Mathf.RoundToInt(v)} sl. ({Mathf.RoundToInt(v) * 0.5f:0.0} u.)", $"{Mathf.RoundToInt(v)} сл. ({Mathf.RoundToInt(v) * 0.5f:0.0} ед.)"),
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.WaterLevelStep = Mathf.RoundToInt(v);
                OnSettingsMutated();
            }, 1f);
    }

    /// <summary>
    /// Roads tab: master toggle, auto-layout picker, current road style summary with a paint
    /// shortcut, and road profile and pathfinding sliders with bridge options.
    /// </summary>
    private void BuildRoadsTabContent(RectTransform parent)
    {
        RectTransform mainRoadCard = UiFactory.CreateCard(parent, UiTheme.CardBg, 4f, new RectOffset(8, 8, 6, 6), "RoadsMasterCard");
        TextMeshProUGUI roadHeader = UiFactory.CreateLabel(mainRoadCard, Loc.Tr("MEDIEVAL ROADS (2×2 TILES)", "СРЕДНЕВЕКОВЫЕ ДОРОГИ (ТАЙЛЫ 2×2)"), 11, UiTheme.Gold, true, TextAlignmentOptions.MidlineLeft, true);
        UiFactory.FixHeight(roadHeader.gameObject, 15f);
        _enableRoadsToggleBtn = UiFactory.CreateButton(mainRoadCard, Loc.Tr("[✓] Enable procedural / painted roads", "[✓] Включить процедурные / нарисованные дороги"), UiTheme.BtnActiveTab, UiTheme.Gold, 11f, () =>
        {
            _settings.EnableRoads = !_settings.EnableRoads;
            SyncControlsFromSettings();
            OnSettingsMutated(true);
        }, false, TextAlignmentOptions.MidlineLeft, "EnableRoadsToggleBtn");
        UiFactory.FixHeight(_enableRoadsToggleBtn.GameObject, 24f);

        TextMeshProUGUI autoHeader = UiFactory.CreateLabel(mainRoadCard, Loc.Tr("AUTO-ROAD LAYOUT (A* PATHFINDING)", "РЕЖИМ АВТОГЕНЕРАЦИИ ДОРОГ (A* ПО РЕЛЬЕФУ)"), 10.5f, UiTheme.Gold, true, TextAlignmentOptions.MidlineLeft, true);
        UiFactory.FixHeight(autoHeader.gameObject, 15f);

        RectTransform autoGridRow1 = UiFactory.CreateRect("AutoRoadRow1", mainRoadCard);
        UiFactory.AddHorizontalLayout(autoGridRow1.gameObject, 4f, null, TextAnchor.MiddleLeft, childControlWidth: true);
        UiFactory.FixHeight(autoGridRow1.gameObject, 23f);
        RectTransform autoGridRow2 = UiFactory.CreateRect("AutoRoadRow2", mainRoadCard);
        UiFactory.AddHorizontalLayout(autoGridRow2.gameObject, 4f, null, TextAnchor.MiddleLeft, childControlWidth: true);
        UiFactory.FixHeight(autoGridRow2.gameObject, 23f);

        AutoRoadLayout[] layouts = { AutoRoadLayout.Disabled, AutoRoadLayout.SingleThroughRoad, AutoRoadLayout.Crossroads, AutoRoadLayout.ForkThreeWay, AutoRoadLayout.WindingValleyPath };
        for (int i = 0; i < layouts.Length; i++)
        {
            AutoRoadLayout layout = layouts[i];
            StyledButton btn = UiFactory.CreateButton(i < 3 ? autoGridRow1 : autoGridRow2, RoadCatalog.GetAutoRoadLayoutNameRu(layout), UiTheme.BtnSubtle, UiTheme.TextPrimary, 10.5f, () =>
            {
                _settings.AutoRoadLayout = layout;
                // Picking any layout other than Disabled also turns roads on. Picking Disabled
                // leaves EnableRoads as it was, so painted roads can stay enabled.
                if (layout != AutoRoadLayout.Disabled) _settings.EnableRoads = true;
                SyncControlsFromSettings();
                OnSettingsMutated(true);
            }, name: $"AutoRoadBtn_{layout}");
            UiFactory.SetLayout(btn.GameObject, -1f, -1f, 1f, 23f, 23f, 0f);
            _autoRoadLayoutButtons[layout] = btn;
        }

        RectTransform roadStyleSummary = UiFactory.CreateCard(parent, UiTheme.CardBgAlt, 5f, new RectOffset(8, 8, 6, 6), "RoadStyleSummaryCard");
        RectTransform rsSummaryRow = UiFactory.CreateRect("RoadStyleSummaryRow", roadStyleSummary);
        UiFactory.AddHorizontalLayout(rsSummaryRow.gameObject, 6f, null, TextAnchor.MiddleLeft);
        UiFactory.FixHeight(rsSummaryRow.gameObject, 18f);

        RectTransform swatchSq = UiFactory.CreateRect("RoadStyleSwatch", rsSummaryRow);
        UiFactory.FixSize(swatchSq.gameObject, 12f, 12f);
        _roadStyleSwatchImage = UiFactory.AddBackground(swatchSq.gameObject, UiTheme.Gold);
        UiFactory.AddBorder(swatchSq.gameObject, UiTheme.BorderGold, 1f);

        _roadStyleSummaryLabel = UiFactory.CreateLabel(rsSummaryRow, Loc.Tr("Type: Country Road • Material: Gravel / Dirt", "Тип: Просёлочная • Материал: Гравий / Грунт"), 10.5f, UiTheme.TextPrimary, false, TextAlignmentOptions.MidlineLeft, wrap: false, name: "RoadStyleSummaryLabel");
        UiFactory.SetLayout(_roadStyleSummaryLabel.gameObject, -1f, -1f, 1f, 18f, 18f, 0f);

        // Turns roads on, with a full sync and rebuild, before opening the road brush, so roads
        // painted next are not hidden by a disabled master toggle.
        StyledButton openRoadStyleBtn = UiFactory.CreateButton(roadStyleSummary, Loc.Tr("🎨 Pick road type/material & paint roads", "🎨 Выбрать тип/материал и рисовать дорогу"), UiTheme.BtnPrimaryTeal, UiTheme.TextPrimary, 11f, () =>
        {
            if (!_settings.EnableRoads)
            {
                _settings.EnableRoads = true;
                SyncControlsFromSettings();
                OnSettingsMutated(true);
            }

            _onOpenExpandedMap?.Invoke(PaintToolMode.RoadPaint);
        }, name: "OpenRoadStyleAndPaintBtn");
        UiFactory.AddBorder(openRoadStyleBtn.GameObject, UiTheme.BorderGold, 1f);
        UiFactory.FixHeight(openRoadStyleBtn.GameObject, 26f);

        RectTransform roadTuneCard = UiFactory.CreateCard(parent, UiTheme.CardBg, 4f, new RectOffset(8, 8, 6, 6), "RoadTuningCard");
        TextMeshProUGUI rtTitle = UiFactory.CreateLabel(roadTuneCard, Loc.Tr("ROAD PROFILE & PATHFINDING TUNING", "НАСТРОЙКА ПРОФИЛЯ И ПРОКЛАДКИ ДОРОГИ"), 11, UiTheme.Gold, true, TextAlignmentOptions.MidlineLeft, true);
        UiFactory.FixHeight(rtTitle.gameObject, 15f);

        _roadWidthSlider = UiFactory.CreateLabeledSlider(roadTuneCard, Loc.Tr("Road Width (2×2 cells = 2..6 u.)", "Ширина дороги (яч. 2×2 = 2..6 ед.)"), 1f, 3f, _settings.RoadWidthCells, wholeNumbers: true,
            formatter: v =>
            {
                int w = Mathf.RoundToInt(v);
                return Loc.Tr($"{w} cells ({w * 2} u.)", $"{w} яч. ({w * 2} ед.)");
            },
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.RoadWidthCells = Mathf.RoundToInt(v);
                OnSettingsMutated();
            }, 1f);

        // Signed offset from -4 to 4 steps. Its text comes from
        // TerrainGenSettings.FormatRoadElevationOffsetRu, the same formatter the sync uses.
        _roadElevationOffsetSlider = UiFactory.CreateLabeledSlider(roadTuneCard, Loc.Tr("Cut / Embankment Offset", "Углубление / Насыпь"), -4f, 4f, _settings.RoadElevationOffsetSteps, wholeNumbers: true,
            formatter: v => TerrainGenSettings.FormatRoadElevationOffsetRu(Mathf.RoundToInt(v)),
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.RoadElevationOffsetSteps = Mathf.RoundToInt(v);
                OnSettingsMutated();
            }, 1f);
        UiFactory.SetLayout(_roadElevationOffsetSlider.ValueLabel.gameObject, 152f, 168f, 0f, 16f, 16f, 0f);

        _roadShoulderBlendSlider = UiFactory.CreateLabeledSlider(roadTuneCard, Loc.Tr("Shoulder Blend Width", "Плавность обочин (Shoulder Blend)"), 0f, 5f, _settings.RoadShoulderBlendCells, wholeNumbers: true,
            formatter: v =>
            {
                int s = Mathf.RoundToInt(v);
                return s == 0 ? Loc.Tr("0 (Crisp edge)", "0 (Резкий край)") : Loc.Tr($"{s} cells ({s * 2} u.)", $"{s} яч. ({s * 2} ед.)");
            },
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.RoadShoulderBlendCells = Mathf.RoundToInt(v);
                OnSettingsMutated();
            }, 1f);

        _roadSlopeAvoidanceSlider = UiFactory.CreateLabeledSlider(roadTuneCard, Loc.Tr("Steep Slope Avoidance", "Обход крутых склонов (Slope Avoidance)"), 0f, 1f, _settings.RoadSlopeAvoidance, false,
            formatter: v => $"{Mathf.RoundToInt(v * 100f)}%",
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.RoadSlopeAvoidance = v;
                OnSettingsMutated();
            }, 0.05f);

        _roadMeanderSlider = UiFactory.CreateLabeledSlider(roadTuneCard, Loc.Tr("Meander / Curvature", "Извилистость (Meander)"), 0f, 1f, _settings.RoadMeanderStrength, false,
            formatter: v => $"{Mathf.RoundToInt(v * 100f)}%",
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.RoadMeanderStrength = v;
                OnSettingsMutated();
            }, 0.05f);

        _roadSmoothProfileToggleBtn = UiFactory.CreateButton(roadTuneCard, Loc.Tr("[✓] Smooth elevation profile along road", "[✓] Сглаживать профиль высоты вдоль дороги"), UiTheme.BtnActiveTab, UiTheme.Gold, 11f, () =>
        {
            _settings.RoadSmoothProfile = !_settings.RoadSmoothProfile;
            SyncControlsFromSettings();
            OnSettingsMutated(true);
        }, false, TextAlignmentOptions.MidlineLeft, "RoadSmoothProfileToggleBtn");
        UiFactory.FixHeight(_roadSmoothProfileToggleBtn.GameObject, 24f);

        _roadBridgesToggleBtn = UiFactory.CreateButton(roadTuneCard, Loc.Tr("[✓] Procedural 3D bridges over rivers & streams", "[✓] Процедурные 3D-мосты через реки и ручьи"), UiTheme.BtnActiveTab, UiTheme.Gold, 11f, () =>
        {
            _settings.RoadAllowBridgesOverWater = !_settings.RoadAllowBridgesOverWater;
            SyncControlsFromSettings();
            OnSettingsMutated(true);
        }, false, TextAlignmentOptions.MidlineLeft, "RoadBridgesToggleBtn");
        UiFactory.FixHeight(_roadBridgesToggleBtn.GameObject, 24f);

        // Shown only while bridges are allowed. SyncRoadControls toggles it with
        // RoadAllowBridgesOverWater.
        RectTransform bsRow = UiFactory.CreateRect("BridgeStyleRow", roadTuneCard);
        _bridgeStyleRowGo = bsRow.gameObject;
        UiFactory.AddHorizontalLayout(_bridgeStyleRowGo, 4f, null, TextAnchor.MiddleLeft, childControlWidth: true);
        UiFactory.FixHeight(_bridgeStyleRowGo, 22f);

        BridgeStyle[] bstyles = { BridgeStyle.AutoByRoad, BridgeStyle.Wooden, BridgeStyle.Stone };
        for (int i = 0; i < bstyles.Length; i++)
        {
            BridgeStyle bs = bstyles[i];
            StyledButton btn = UiFactory.CreateButton(bsRow, TerrainGenSettings.GetBridgeStyleNameRu(bs), UiTheme.BtnSubtle, UiTheme.TextPrimary, 10, () =>
            {
                _settings.RoadBridgeStyle = bs;
                SyncControlsFromSettings();
                OnSettingsMutated(true);
            }, name: $"BridgeStyleBtn_{bs}");
            UiFactory.SetLayout(btn.GameObject, -1f, -1f, 1f, 22f, 22f, 0f);
            _bridgeStyleButtons[bs] = btn;
        }
    }

    /// <summary>
    /// Details tab: props toggle and paint shortcuts, the per-tile object cap with its warning
    /// banner, density presets, per-category density sliders, placement rules, and live prop
    /// statistics.
    /// </summary>
    private void BuildDetailsTabContent(RectTransform parent)
    {
        RectTransform mainPropsCard = UiFactory.CreateCard(parent, UiTheme.CardBg, 4f, new RectOffset(8, 8, 6, 6), "DetailsMasterCard");
        TextMeshProUGUI propHeader = UiFactory.CreateLabel(mainPropsCard, Loc.Tr("BIOME PROPS & DETAILS (MEDIEVAL FANTASY)", "ДЕТАЛИЗАЦИЯ ПО БИОМАМ (MEDIEVAL FANTASY)"), 11, UiTheme.Gold, true, TextAlignmentOptions.MidlineLeft, true);
        UiFactory.FixHeight(propHeader.gameObject, 15f);

        _enablePropsToggleBtn = UiFactory.CreateButton(mainPropsCard, Loc.Tr("[✓] Generate biome details (trees, flora, rocks, debris)", "[✓] Генерировать детали по биомам (деревья, трава, камни, мусор)"), UiTheme.BtnActiveTab, UiTheme.Gold, 10.5f, () =>
        {
            _settings.EnableProps = !_settings.EnableProps;
            SyncControlsFromSettings();
            OnSettingsMutated(true);
        }, false, TextAlignmentOptions.MidlineLeft, "EnablePropsToggleBtn");
        UiFactory.FixHeight(_enablePropsToggleBtn.GameObject, 24f);

        RectTransform quickPropBtnRow = UiFactory.CreateRect("DetailsQuickLaunchRow", mainPropsCard);
        UiFactory.AddHorizontalLayout(quickPropBtnRow.gameObject, 4f, null, TextAnchor.MiddleLeft, childControlWidth: true);
        UiFactory.FixHeight(quickPropBtnRow.gameObject, 25f);
        StyledButton paintDetailsBtn = UiFactory.CreateButton(quickPropBtnRow, Loc.Tr("🎨 Paint Details", "🎨 Рисовать детали"), UiTheme.BtnPrimaryTeal, UiTheme.TextPrimary, 10.5f, () =>
        {
            if (!_settings.EnableProps)
            {
                _settings.EnableProps = true;
                SyncControlsFromSettings();
                OnSettingsMutated(true);
            }

            _onOpenExpandedMap?.Invoke(PaintToolMode.PropPaint);
        }, name: "QuickPaintPropsBtn");
        UiFactory.AddBorder(paintDetailsBtn.GameObject, UiTheme.BorderGold, 1f);
        UiFactory.SetLayout(paintDetailsBtn.GameObject, -1f, -1f, 1f, 25f, 25f, 0f);

        StyledButton paintWaterBtn = UiFactory.CreateButton(quickPropBtnRow, Loc.Tr("🌊 Paint Water", "🌊 Рисовать воду"), UiTheme.BtnDefault, UiTheme.Teal, 10.5f, () => _onOpenExpandedMap?.Invoke(PaintToolMode.WaterPaint), name: "QuickPaintWaterFromDetailsBtn");
        UiFactory.AddBorder(paintWaterBtn.GameObject, UiTheme.BorderSubtle, 1f);
        UiFactory.SetLayout(paintWaterBtn.GameObject, -1f, -1f, 1f, 25f, 25f, 0f);

        RectTransform perfCard = UiFactory.CreateCard(parent, UiTheme.CardBg, 4f, new RectOffset(8, 8, 6, 6), "DetailsPerfCard");
        TextMeshProUGUI perfTitle = UiFactory.CreateLabel(perfCard, Loc.Tr("PERFORMANCE & MAX PROPS PER 2×2 TILE", "ПРОИЗВОДИТЕЛЬНОСТЬ И ЛИМИТ НА ТАЙЛ 2×2"), 11, UiTheme.Gold, true, TextAlignmentOptions.MidlineLeft, true);
        UiFactory.FixHeight(perfTitle.gameObject, 15f);

        // Caps objects per 2×2 tile from 0 to 8, with 0 shown as "Off". The banner and preset
        // highlight are refreshed directly in the handler because the full sync does not run
        // during a drag.
        _maxPropsPerCellSlider = UiFactory.CreateLabeledSlider(perfCard, Loc.Tr("Max Objects per 2×2 Tile", "Макс. объектов на тайл 2×2"), 0f, 8f, _settings.MaxPropsPerCell, wholeNumbers: true,
            formatter: v =>
            {
                int raw = Mathf.RoundToInt(v);
                return raw == 0 ? Loc.Tr("0 (Off)", "0 (Выкл)") : Loc.Tr($"≤{raw} obj./tile", $"≤{raw} об./тайл");
            },
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.MaxPropsPerCell = Mathf.RoundToInt(v);
                UpdatePropPerformanceBanner();
                UpdatePropPresetHighlights();
                OnSettingsMutated();
            }, 1f);

        RectTransform perfBanner = UiFactory.CreateRect("PropPerformanceBanner", perfCard);
        UiFactory.FixHeight(perfBanner.gameObject, 34f);
        _propPerfBannerBg = UiFactory.AddBackground(perfBanner.gameObject, new Color(0.1f, 0.22f, 0.15f, 0.9f));
        _propPerfBannerBorder = UiFactory.AddBorder(perfBanner.gameObject, new Color(0.28f, 0.65f, 0.42f, 0.8f), 1f);
        _propPerfBannerLabel = UiFactory.CreateLabel(perfBanner, Loc.Tr("✓ Safe budget (≤3 obj./tile, e.g. 1 tree + 2 plants).", "✓ Безопасный лимит (≤3 об./тайл, напр. 1 дерево + 2 травинки)."), 10, UiTheme.Emerald, false, TextAlignmentOptions.MidlineLeft, wrap: true, name: "PropPerfBannerText");
        UiFactory.Stretch(_propPerfBannerLabel.rectTransform, 6, 2, 6, 2);

        _propGlobalDensitySlider = UiFactory.CreateLabeledSlider(perfCard, Loc.Tr("Global Detail Density", "Общая плотность деталей"), 0f, 1f, _settings.PropGlobalDensity, false,
            formatter: v => $"{Mathf.RoundToInt(v * 100f)}%",
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.PropGlobalDensity = v;
                UpdatePropPresetHighlights();
                OnSettingsMutated();
            }, 0.05f);

        RectTransform presetsRow = UiFactory.CreateRect("PropDensityPresetsRow", perfCard);
        UiFactory.AddHorizontalLayout(presetsRow.gameObject, 3f, null, TextAnchor.MiddleLeft, childControlWidth: true);
        UiFactory.FixHeight(presetsRow.gameObject, 23f);

        // Four preset ids whose names come from TerrainGenSettings. UpdatePropPresetHighlights
        // must recognise the values that ApplyPropDensityPreset writes, or no preset lights up
        // after being clicked.
        var quickPresets = new[]
        {
            (0, TerrainGenSettings.GetPropDensityPresetNameRu(0)),
            (1, TerrainGenSettings.GetPropDensityPresetNameRu(1)),
            (2, TerrainGenSettings.GetPropDensityPresetNameRu(2)),
            (3, TerrainGenSettings.GetPropDensityPresetNameRu(3))
        };

        foreach ((int presetId, string presetName) in quickPresets)
        {
            StyledButton pBtn = UiFactory.CreateButton(presetsRow, presetName, UiTheme.BtnSubtle, UiTheme.TextPrimary, 10, () =>
            {
                _settings.ApplyPropDensityPreset(presetId);
                SyncControlsFromSettings();
                OnSettingsMutated(true);
            }, name: $"PropPresetBtn_{presetId}");
            UiFactory.SetLayout(pBtn.GameObject, -1f, -1f, 1f, 23f, 23f, 0f);
            UiFactory.Stretch(pBtn.Label.rectTransform, 2, 1, 2, 1);
            _propPresetButtons[presetId] = pBtn;
        }

        RectTransform categoryCard = UiFactory.CreateCard(parent, UiTheme.CardBg, 4f, new RectOffset(8, 8, 6, 6), "DetailsCategoryCard");
        TextMeshProUGUI catHeader = UiFactory.CreateLabel(categoryCard, Loc.Tr("PER-CATEGORY DENSITY (OBJ./TILE)", "КОЛИЧЕСТВО ПО КАТЕГОРИЯМ (ОБ./ТАЙЛ)"), 11, UiTheme.Gold, true, TextAlignmentOptions.MidlineLeft, true);
        UiFactory.FixHeight(catHeader.gameObject, 15f);

        // Per-category densities from 0 to 4 per tile, as fractional counts. Each change can make
        // the current values stop matching a density preset, so the preset highlight is
        // recomputed.
        _treesPerCellSlider = UiFactory.CreateLabeledSlider(categoryCard, Loc.Tr("Trees & Bushes", "Деревья и кусты"), 0f, 4f, _settings.TreesPerCell, false,
            formatter: v => Loc.Tr($"{v:0.00} /tile", $"{v:0.00} шт/тайл"),
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.TreesPerCell = v;
                UpdatePropPresetHighlights();
                OnSettingsMutated();
            }, 0.05f);

        _grassPerCellSlider = UiFactory.CreateLabeledSlider(categoryCard, Loc.Tr("Grass & Flora", "Трава и флора"), 0f, 4f, _settings.GrassPerCell, false,
            formatter: v => Loc.Tr($"{v:0.00} /tile", $"{v:0.00} шт/тайл"),
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.GrassPerCell = v;
                UpdatePropPresetHighlights();
                OnSettingsMutated();
            }, 0.05f);

        _rocksPerCellSlider = UiFactory.CreateLabeledSlider(categoryCard, Loc.Tr("Rocks & Boulders", "Камни и валуны"), 0f, 4f, _settings.RocksPerCell, false,
            formatter: v => Loc.Tr($"{v:0.00} /tile", $"{v:0.00} шт/тайл"),
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.RocksPerCell = v;
                UpdatePropPresetHighlights();
                OnSettingsMutated();
            }, 0.05f);

        _debrisPerCellSlider = UiFactory.CreateLabeledSlider(categoryCard, Loc.Tr("Logs & Debris", "Мусор и декор"), 0f, 4f, _settings.DebrisPerCell, false,
            formatter: v => Loc.Tr($"{v:0.00} /tile", $"{v:0.00} шт/тайл"),
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.DebrisPerCell = v;
                UpdatePropPresetHighlights();
                OnSettingsMutated();
            }, 0.05f);

        RectTransform rulesCard = UiFactory.CreateCard(parent, UiTheme.CardBg, 4f, new RectOffset(8, 8, 6, 6), "DetailsRulesCard");
        TextMeshProUGUI rulesHeader = UiFactory.CreateLabel(rulesCard, Loc.Tr("PLACEMENT RULES & LIVE STATS", "ПРАВИЛА РАССТАНОВКИ И СТАТИСТИКА"), 11, UiTheme.Gold, true, TextAlignmentOptions.MidlineLeft, true);
        UiFactory.FixHeight(rulesHeader.gameObject, 15f);

        _propsAvoidSteepSlopesToggleBtn = UiFactory.CreateButton(rulesCard, Loc.Tr("[✓] Keep trees off steep cliffs", "[✓] Не ставить деревья на крутых обрывах"), UiTheme.BtnActiveTab, UiTheme.Gold, 11f, () =>
        {
            _settings.PropsAvoidSteepSlopes = !_settings.PropsAvoidSteepSlopes;
            SyncControlsFromSettings();
            OnSettingsMutated(true);
        }, false, TextAlignmentOptions.MidlineLeft, "PropsAvoidSteepSlopesToggleBtn");
        UiFactory.FixHeight(_propsAvoidSteepSlopesToggleBtn.GameObject, 24f);

        _showPropsOnPreviewToggleBtn = UiFactory.CreateButton(rulesCard, Loc.Tr("[✓] Show detail markers on preview map", "[✓] Показывать маркеры деталей на карте"), UiTheme.BtnActiveTab, UiTheme.Gold, 11f, () =>
        {
            _settings.ShowPropsOnPreview = !_settings.ShowPropsOnPreview;
            SyncControlsFromSettings();
            OnSettingsMutated(true);
        }, false, TextAlignmentOptions.MidlineLeft, "ShowPropsOnPreviewToggleBtn");
        UiFactory.FixHeight(_showPropsOnPreviewToggleBtn.GameObject, 24f);

        // RefreshStatsLabels recolours this border from the total object count of each result.
        RectTransform statsBox = UiFactory.CreateRect("DetailsLiveStatsBox", rulesCard);
        UiFactory.FixHeight(statsBox.gameObject, 40f);
        UiFactory.AddBackground(statsBox.gameObject, UiTheme.CardBgAlt);
        _detailsStatsBoxBorder = UiFactory.AddBorder(statsBox.gameObject, UiTheme.BorderSubtle, 1f);
        _detailsStatsLabel = UiFactory.CreateLabel(statsBox, Loc.Tr("Props: 0 (Trees: 0 • Flora: 0 • Rocks: 0 • Debris: 0)\nTotal objects (tiles + props): 0", "Детали: 0 (Дер: 0 • Флора: 0 • Кам: 0 • Мус: 0)\nВсего объектов (тайлы + детали): 0"), 10.5f, UiTheme.TextPrimary, false, TextAlignmentOptions.MidlineLeft, wrap: true, name: "DetailsStatsLabel");
        UiFactory.Stretch(_detailsStatsLabel.rectTransform, 6, 2, 6, 2);
    }

    /// <summary>
    /// Layers tab: gap-filling slabs, overlap and stack caps, tile rotation, the board spawn
    /// origin, clear-before-build, and the live render budget label.
    /// </summary>
    private void BuildPlacementAndLayersTabContent(RectTransform parent)
    {
        RectTransform surfaceOptCard = UiFactory.CreateCard(parent, UiTheme.CardBg, 5f, new RectOffset(8, 8, 6, 6), "SurfaceOptCard");
        TextMeshProUGUI surfHeader = UiFactory.CreateLabel(surfaceOptCard, Loc.Tr("GAP SEALING (2×2 UNDER-SLABS) & ROTATION", "ЗАКРЫТИЕ ПРОСВЕТОВ (ПОДПОРКИ 2×2) И ПОВОРОТ"), 11, UiTheme.Gold, true, TextAlignmentOptions.MidlineLeft, true);
        UiFactory.FixHeight(surfHeader.gameObject, 15f);
        _fillGapsToggleBtn = UiFactory.CreateButton(surfaceOptCard, Loc.Tr("[✓] Place supporting 2×2 slabs under height steps", "[✓] Ставить подпорные слабы 2×2 под перепадами высот (без дыр)"), UiTheme.BtnActiveTab, UiTheme.Gold, 11f, () =>
        {
            _settings.FillVerticalGaps = !_settings.FillVerticalGaps;
            SyncControlsFromSettings();
            OnSettingsMutated(true);
        }, false, TextAlignmentOptions.MidlineLeft);
        UiFactory.FixHeight(_fillGapsToggleBtn.GameObject, 24f);

        // Overlap layers from 1 to 4 and the column stack cap from 2 to 32 slabs. Both are hidden
        // while FillVerticalGaps is off.
        _overlapLayersSlider = UiFactory.CreateLabeledSlider(surfaceOptCard, Loc.Tr("Under-Slab Overlap Layers", "Слоёв подпорки под перепадом в 1 слаб (Overlap)"), 1f, 4f, _settings.UnderSlabOverlapLayers, wholeNumbers: true,
            formatter: v => Loc.Tr($"{Mathf.RoundToInt(v)} sl.", $"{Mathf.RoundToInt(v)} сл."),
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.UnderSlabOverlapLayers = Mathf.RoundToInt(v);
                OnSettingsMutated();
            }, 1f);

        _maxStackCapSlider = UiFactory.CreateLabeledSlider(surfaceOptCard, Loc.Tr("Max Cliff Column Stack Height", "Макс. высота стопки колонны на крутых скалах"), 2f, 32f, _settings.MaxColumnStackCap, wholeNumbers: true,
            formatter: v => Loc.Tr($"{Mathf.RoundToInt(v)} sl.", $"{Mathf.RoundToInt(v)} сл."),
            onValue: v =>
            {
                if (_suppressCallbacks) return;
                _settings.MaxColumnStackCap = Mathf.RoundToInt(v);
                OnSettingsMutated();
            }, 1f);

        _randomRotToggleBtn = UiFactory.CreateButton(surfaceOptCard, Loc.Tr("[✓] Randomize 2×2 tile rotation (0° / 90° / 180° / 270°)", "[✓] Случайный поворот тайлов 2×2 (0° / 90° / 180° / 270°)"), UiTheme.BtnActiveTab, UiTheme.Gold, 11f, () =>
        {
            _settings.RandomizeTileRotation = !_settings.RandomizeTileRotation;
            SyncControlsFromSettings();
            OnSettingsMutated(true);
        }, false, TextAlignmentOptions.MidlineLeft);
        UiFactory.FixHeight(_randomRotToggleBtn.GameObject, 24f);

        RectTransform placementCard = UiFactory.CreateCard(parent, UiTheme.CardBg, 5f, new RectOffset(8, 8, 6, 6), "OriginCard");
        TextMeshProUGUI placeHeader = UiFactory.CreateLabel(placementCard, Loc.Tr("BOARD SPAWN ORIGIN & CLEANUP", "ТОЧКА СПАВНА НА ДОСКЕ TALESPIRE"), 11, UiTheme.Gold, true, TextAlignmentOptions.MidlineLeft, true);
        UiFactory.FixHeight(placeHeader.gameObject, 15f);

        RectTransform modeRow = UiFactory.CreateRect("OriginModeRow", placementCard);
        UiFactory.AddHorizontalLayout(modeRow.gameObject, 4f, null, TextAnchor.MiddleLeft, childControlWidth: true);
        UiFactory.FixHeight(modeRow.gameObject, 24f);
        // Origin choices only affect where terrain is placed, so these handlers refresh the
        // placement controls without saving or regenerating.
        _placeAtCameraBtn = UiFactory.CreateButton(modeRow, Loc.Tr("🎯 Camera Center", "🎯 По центру камеры"), UiTheme.BtnActiveTab, UiTheme.Gold, 11f, () =>
        {
            _settings.PlaceAtCameraCenter = true;
            SyncPlacementControls();
        }, textAlignment: TextAlignmentOptions.Center);
        UiFactory.SetLayout(_placeAtCameraBtn.GameObject, -1f, -1f, 1f, 24f, 24f, 0f);
        _placeAtCustomBtn = UiFactory.CreateButton(modeRow, Loc.Tr("📐 Custom X/Y/Z", "📐 Координаты X/Y/Z"), UiTheme.BtnSubtle, UiTheme.TextSecondary, 11f, () =>
        {
            _settings.PlaceAtCameraCenter = false;
            SyncPlacementControls();
        }, false, textAlignment: TextAlignmentOptions.Center);
        UiFactory.SetLayout(_placeAtCustomBtn.GameObject, -1f, -1f, 1f, 24f, 24f, 0f);

        RectTransform customRow = UiFactory.CreateRect("CustomCoordsRow", placementCard);
        _customCoordsRow = customRow.gameObject;
        UiFactory.AddHorizontalLayout(_customCoordsRow, 4f, null, TextAnchor.MiddleLeft);
        UiFactory.FixHeight(_customCoordsRow, 24f);
        _coordXInput = CreateCoordInput(customRow, "X", v => _settings.CustomOriginX = v);
        _coordYInput = CreateCoordInput(customRow, "Y", v => _settings.CustomOriginY = v);
        _coordZInput = CreateCoordInput(customRow, "Z", v => _settings.CustomOriginZ = v);
        StyledButton captureCoordsBtn = UiFactory.CreateButton(customRow, Loc.Tr("📍 From Cam", "📍 Из камеры"), UiTheme.BtnDefault, UiTheme.TextPrimary, 10.5f, CaptureCameraCoordsIntoCustom, false);
        UiFactory.FixSize(captureCoordsBtn.GameObject, 84f, 24f);

        // Saves the choice but does not regenerate, since it changes placement behaviour only and
        // not the generated terrain.
        _clearBeforePlaceToggleBtn = UiFactory.CreateButton(placementCard, Loc.Tr("[✓] Clear previous terrain before building", "[✓] Очищать старый ландшафт перед постройкой"), UiTheme.BtnActiveTab, UiTheme.Gold, 11f, () =>
        {
            _settings.ClearTargetAreaBeforePlace = !_settings.ClearTargetAreaBeforePlace;
            SyncPlacementControls();
            _onSaveSettings?.Invoke();
        }, false, TextAlignmentOptions.MidlineLeft, "ClearBeforePlaceToggleBtn");
        UiFactory.FixHeight(_clearBeforePlaceToggleBtn.GameObject, 24f);

        _liveAssetBudgetLabel = UiFactory.CreateLabel(placementCard, Loc.Tr("Live on board: ~0 obj.", "На доске (сессия): ~0 об."), 10, UiTheme.TextMuted, false, TextAlignmentOptions.TopLeft, wrap: true, name: "LiveAssetBudgetLabel");
        UiFactory.FixHeight(_liveAssetBudgetLabel.gameObject, 26f);
    }

    /// <summary>
    /// Coordinate field that writes through onParsed when editing ends. A comma is accepted as the
    /// decimal mark and parsing uses the invariant culture, so "12,5" and "12.5" both give 12.5.
    /// Unparsable text stores nothing, and SyncPlacementControls then puts the stored value back
    /// into the field.
    /// </summary>
    private TMP_InputField CreateCoordInput(Transform parent, string axisLabel, Action<float> onParsed)
    {
        TMP_InputField field = UiFactory.CreateInputField(parent, axisLabel, 11, false, 8, $"Coord_{axisLabel}");
        UiFactory.SetLayout(field.gameObject, 52f, -1f, 1f, 24f, 24f, 0f);
        field.onEndEdit.AddListener(raw =>
        {
            if (_suppressCallbacks) return;
            if (float.TryParse(raw.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
            {
                onParsed?.Invoke(v);
                _onSaveSettings?.Invoke();
            }

            SyncPlacementControls();
        });
        return field;
    }

    /// <summary>
    /// Multi-biome preset button. It overwrites the whole enabled mask, then syncs and rebuilds at
    /// once.
    /// </summary>
    private void CreateMultiBiomePresetButton(Transform parent, string label, uint mask)
    {
        StyledButton btn = UiFactory.CreateButton(parent, label, UiTheme.BtnDefault, UiTheme.TextPrimary, 10, () =>
        {
            _settings.MultiBiomeEnabledMask = mask;
            SyncControlsFromSettings();
            OnSettingsMutated(true);
        }, false);
        UiFactory.SetLayout(btn.GameObject, -1f, -1f, 1f, 22f, 22f, 0f);
    }

    /// <summary>
    /// Lays out every catalog biome as toggle buttons two per row and records each in buttonMap
    /// under its BiomeId. A narrow colour swatch on the left edge shows the biome's accent colour.
    /// It is static and receives the map and the click action, so the same grid serves primary,
    /// secondary and multi-biome selection.
    /// </summary>
    private static void BuildBiomeGridSelector(Transform parent, Dictionary<BiomeId, StyledButton> buttonMap, Action<BiomeId> onBiomeClicked)
    {
        IReadOnlyList<BiomeDefinition> biomes = BiomeCatalog.AllBiomes;
        RectTransform rowRt = null;
        for (int i = 0; i < biomes.Count; i++)
        {
            // A new row starts at every even index, so indices 0 and 1 share row 0, indices 2 and
            // 3 share row 1, and so on.
            if (i % 2 == 0)
            {
                rowRt = UiFactory.CreateRect($"BiomeRow_{i / 2}", parent);
                UiFactory.AddHorizontalLayout(rowRt.gameObject, 4f, null, TextAnchor.MiddleLeft, childControlWidth: true);
                UiFactory.FixHeight(rowRt.gameObject, 24f);
            }

            BiomeDefinition def = biomes[i];
            BiomeId capturedId = def.Id;
            StyledButton btn = UiFactory.CreateButton(rowRt, def.ShortNameRu, UiTheme.BtnSubtle, UiTheme.TextPrimary, 10.5f, () => onBiomeClicked?.Invoke(capturedId), textAlignment: TextAlignmentOptions.MidlineLeft, name: $"BiomeBtn_{capturedId}");
            UiFactory.SetLayout(btn.GameObject, -1f, -1f, 1f, 24f, 24f, 0f);

            RectTransform swatch = UiFactory.CreateRect("ColorSwatch", btn.GameObject.transform);
            swatch.anchorMin = new Vector2(0f, 0f);
            swatch.anchorMax = new Vector2(0f, 1f);
            swatch.pivot = new Vector2(0f, 0.5f);
            swatch.anchoredPosition = new Vector2(3f, 0f);
            // The swatch is 4 units wide and six units shorter than the button. The label is
            // pushed 11 units right so its text clears the swatch.
            swatch.sizeDelta = new Vector2(4f, -6f);
            UiFactory.AddBackground(swatch.gameObject, new Color(def.AccentColor.R / 255f, def.AccentColor.G / 255f, def.AccentColor.B / 255f, 1f));
            btn.Label.rectTransform.offsetMin = new Vector2(11f, 1f);
            buttonMap[capturedId] = btn;
        }

        // With an odd biome count the last row holds one button. A flexible spacer takes the empty
        // slot so that button keeps half width; for example, seven biomes give four rows and the
        // fourth gets a spacer.
        if (biomes.Count % 2 == 1 && rowRt != null)
        {
            RectTransform spacer = UiFactory.CreateRect("BiomeGridSpacer", rowRt);
            UiFactory.SetLayout(spacer.gameObject, -1f, -1f, 1f, 24f, 24f, 0f);
        }
    }

    /// <summary>
    /// Resize grip in the bottom-right corner. ignoreLayout keeps the root's vertical layout from
    /// positioning it, so its own anchors pin it 2 units from the corner.
    /// </summary>
    private void BuildResizeCorner(RectTransform rootRt)
    {
        RectTransform grip = UiFactory.CreateRect("ResizeGrip", rootRt);
        LayoutElement ignoreLayout = grip.gameObject.AddComponent<LayoutElement>();
        ignoreLayout.ignoreLayout = true;
        grip.anchorMin = new Vector2(1f, 0f);
        grip.anchorMax = new Vector2(1f, 0f);
        grip.pivot = new Vector2(1f, 0f);
        grip.anchoredPosition = new Vector2(-2f, 2f);
        grip.sizeDelta = new Vector2(16f, 16f);
        UiFactory.AddBackground(grip.gameObject, new Color(0.85f, 0.65f, 0.28f, 0.22f), true);
        TextMeshProUGUI gripIcon = UiFactory.CreateLabel(grip, "◢", 10, UiTheme.Gold, false, TextAlignmentOptions.BottomRight, false);
        UiFactory.Stretch(gripIcon.rectTransform, 0f, 0f, 2f, 0f);
        grip.gameObject.AddComponent<WindowResizeHandle>().TargetWindow = rootRt;
    }

    /// <summary>
    /// Shows exactly one tab container and highlights its button. Null checks let it tolerate
    /// missing references.
    /// </summary>
    private void SwitchTab(SettingsTab tab)
    {
        _activeTab = tab;
        if (_tabReliefContainer != null) _tabReliefContainer.SetActive(tab == SettingsTab.ReliefAndNoise);
        if (_tabBiomesContainer != null) _tabBiomesContainer.SetActive(tab == SettingsTab.BiomesAndBlending);
        if (_tabWaterContainer != null) _tabWaterContainer.SetActive(tab == SettingsTab.WaterAndShores);
        if (_tabRoadsContainer != null) _tabRoadsContainer.SetActive(tab == SettingsTab.Roads);
        if (_tabDetailsContainer != null) _tabDetailsContainer.SetActive(tab == SettingsTab.Details);
        if (_tabPlacementContainer != null) _tabPlacementContainer.SetActive(tab == SettingsTab.PlacementAndLayers);

        HighlightTabBtn(_tabReliefBtn, tab == SettingsTab.ReliefAndNoise);
        HighlightTabBtn(_tabBiomesBtn, tab == SettingsTab.BiomesAndBlending);
        HighlightTabBtn(_tabWaterBtn, tab == SettingsTab.WaterAndShores);
        HighlightTabBtn(_tabRoadsBtn, tab == SettingsTab.Roads);
        HighlightTabBtn(_tabDetailsBtn, tab == SettingsTab.Details);
        HighlightTabBtn(_tabPlacementBtn, tab == SettingsTab.PlacementAndLayers);
    }

    /// <summary>
    /// Tab styling uses BtnDefault for inactive tabs, unlike HighlightToggleBtn's BtnSubtle. It
    /// also recolours the Outline border when the button has one.
    /// </summary>
    private static void HighlightTabBtn(StyledButton btn, bool active)
    {
        if (btn == null) return;
        UiFactory.ApplyButtonColor(btn.Button, active ? UiTheme.BtnActiveTab : UiTheme.BtnDefault);
        btn.Label.color = active ? UiTheme.Gold : UiTheme.TextSecondary;
        Outline outline = btn.GameObject.GetComponent<Outline>();
        if (outline != null)
        {
            outline.effectColor = active ? UiTheme.BorderGold : UiTheme.BorderSubtle;
        }
    }

    /// <summary>
    /// Changing the preview mode only repaints the existing result. No regeneration happens, so
    /// switching modes is cheap even on large grids.
    /// </summary>
    private void SetPreviewMode(PreviewRenderMode mode)
    {
        _previewMode = mode;
        UpdatePreviewModeButtonHighlights();
        RefreshPreviewTexture();
        NotifyTerrainUpdated();
    }

    private void UpdatePreviewModeButtonHighlights()
    {
        HighlightToggleBtn(_prevModeReliefBtn, _previewMode == PreviewRenderMode.BiomeAndRelief);
        HighlightToggleBtn(_prevModeHeightBtn, _previewMode == PreviewRenderMode.Heightmap);
        HighlightToggleBtn(_prevModeBiomeBtn, _previewMode == PreviewRenderMode.BiomeMask);
    }

    /// <summary>
    /// Shared highlight for all option and toggle buttons: active buttons get the active-tab colour
    /// and gold text, inactive ones get the subtle colour and secondary text.
    /// </summary>
    private static void HighlightToggleBtn(StyledButton btn, bool active)
    {
        if (btn == null) return;
        UiFactory.ApplyButtonColor(btn.Button, active ? UiTheme.BtnActiveTab : UiTheme.BtnSubtle);
        btn.Label.color = active ? UiTheme.Gold : UiTheme.TextSecondary;
    }

    /// <summary>
    /// UnityEngine.Random.Range with int bounds excludes the maximum, so seeds fall between 1000
    /// and 9999998. The rebuild is immediate.
    /// </summary>
    private void RollRandomSeed()
    {
        _settings.Seed = UnityEngine.Random.Range(1000, 9999999);
        SyncControlsFromSettings();
        OnSettingsMutated(true);
    }

    /// <summary>
    /// Copies the bridge's grid-aligned camera focus into the custom origin and switches placement
    /// to custom coordinates. It saves and reports the values, with X and Z rounded to whole
    /// numbers and Y shown with at most one decimal.
    /// </summary>
    private void CaptureCameraCoordsIntoCustom()
    {
        Vector3 camFocus = TaleSpireTerrainBridge.GetCameraFocusGridAligned();
        _settings.CustomOriginX = camFocus.x;
        _settings.CustomOriginY = camFocus.y;
        _settings.CustomOriginZ = camFocus.z;
        _settings.PlaceAtCameraCenter = false;
        SyncPlacementControls();
        _onSaveSettings?.Invoke();
        SetStatus(Loc.Tr($"Camera coordinates: ({camFocus.x:0}, {camFocus.y:0.#}, {camFocus.z:0}).", $"Координаты камеры: ({camFocus.x:0}, {camFocus.y:0.#}, {camFocus.z:0})."), UiTheme.Teal);
    }

    /// <summary>
    /// Copies every setting into the controls. It clamps first so controls show corrected values,
    /// and raises _suppressCallbacks for the whole pass. The finally block guarantees the flag is
    /// cleared even if a sync step throws, otherwise every later handler would stay silent.
    /// </summary>
    private void SyncControlsFromSettings()
    {
        _suppressCallbacks = true;
        try
        {
            _settings.ClampAndValidate();
            if (_seedInput != null) _seedInput.SetTextWithoutNotify(_settings.Seed.ToString(CultureInfo.InvariantCulture));

            SetSlider(_widthSlider, _settings.GridWidth2x2, Loc.Tr($"{_settings.GridWidth2x2} ({_settings.GridWidth2x2 * 2} tiles)", $"{_settings.GridWidth2x2} ({_settings.GridWidth2x2 * 2} тайл.)"));
            SetSlider(_depthSlider, _settings.GridDepth2x2, Loc.Tr($"{_settings.GridDepth2x2} ({_settings.GridDepth2x2 * 2} tiles)", $"{_settings.GridDepth2x2} ({_settings.GridDepth2x2 * 2} тайл.)"));
            UpdateSizePresetHighlights();

            foreach (var pair in _profileButtons) HighlightToggleBtn(pair.Value, pair.Key == _settings.Profile);

            SetSlider(_maxElevationSlider, _settings.MaxElevationSteps, _settings.MaxElevationSteps == 0 ? Loc.Tr("0 (Flat)", "0 (Плоско)") : Loc.Tr($"{_settings.MaxElevationSteps} sl. ({_settings.MaxElevationSteps * 0.5f:0.0} u.)", $"{_settings.MaxElevationSteps} сл. ({_settings.MaxElevationSteps * 0.5f:0.0} ед.)"));
            SetSlider(_noiseScaleSlider, _settings.NoiseScale, $"{_settings.NoiseScale:0.0}");
            SetSlider(_octavesSlider, _settings.Octaves, $"{_settings.Octaves}");
            SetSlider(_persistenceSlider, _settings.Persistence, $"{_settings.Persistence:0.00}");
            SetSlider(_lacunaritySlider, _settings.Lacunarity, $"{_settings.Lacunarity:0.00}");
            SetSlider(_warpSlider, _settings.DomainWarpStrength, $"{_settings.DomainWarpStrength:0.00}");
            SetSlider(_curvePowerSlider, _settings.ElevationCurvePower, $"{_settings.ElevationCurvePower:0.00}");
            SetSlider(_terraceSlider, _settings.TerraceSteps, _settings.TerraceSteps == 0 ? Loc.Tr("Off", "Выкл") : Loc.Tr($"{_settings.TerraceSteps} steps", $"{_settings.TerraceSteps} ступ."));

            foreach (var kv in _blendModeButtons) HighlightToggleBtn(kv.Value, kv.Key == _settings.BlendMode);

            foreach (var kv in _primaryBiomeButtons) HighlightToggleBtn(kv.Value, kv.Key == _settings.PrimaryBiome);
            BiomeDefinition primDef = BiomeCatalog.GetBiome(_settings.PrimaryBiome);
            if (_primaryBiomeDescLabel != null) _primaryBiomeDescLabel.text = FormatBiomeDetailsText(primDef);

            // Dual modes are every mode except SingleBiome and MultiBiomeClimate. SingleBiome
            // hides the secondary, multi and blend cards. MultiBiomeClimate shows the multi card
            // and blend sliders but hides the secondary card and the balance slider. Dual modes
            // show the secondary card, the blend card and the balance slider.
            bool intermodeActive = _settings.BlendMode != BiomeBlendMode.SingleBiome && _settings.BlendMode != BiomeBlendMode.MultiBiomeClimate;
            bool isMultiMode = _settings.BlendMode == BiomeBlendMode.MultiBiomeClimate;

            if (_secondaryBiomeCard != null) _secondaryBiomeCard.SetActive(intermodeActive);
            if (_multiBiomeCard != null) _multiBiomeCard.SetActive(isMultiMode);
            if (_blendSlidersCard != null) _blendSlidersCard.SetActive(_settings.BlendMode != BiomeBlendMode.SingleBiome);

            foreach (var kv in _secondaryBiomeButtons) HighlightToggleBtn(kv.Value, kv.Key == _settings.SecondaryBiome);
            BiomeDefinition secDef = BiomeCatalog.GetBiome(_settings.SecondaryBiome);
            if (_secondaryBiomeDescLabel != null) _secondaryBiomeDescLabel.text = FormatBiomeDetailsText(secDef);

            foreach (var kv in _multiBiomeToggleButtons)
            {
                bool enabled = _settings.IsBiomeEnabledInMultiMode(kv.Key);
                BiomeDefinition mDef = BiomeCatalog.GetBiome(kv.Key);
                // Enabled biomes get a check-mark prefix in addition to the highlight, so their
                // state is readable without relying on colour.
                kv.Value.Label.text = enabled ? $"✓ {mDef.ShortNameRu}" : mDef.ShortNameRu;
                HighlightToggleBtn(kv.Value, enabled);
            }

            if (_biomeBalanceSlider != null)
            {
                _biomeBalanceSlider.Root.SetActive(intermodeActive);
                int pct = Mathf.RoundToInt(_settings.BiomeMixBalance * 100f);
                SetSlider(_biomeBalanceSlider, _settings.BiomeMixBalance, Loc.Tr($"A:{100 - pct}% / B:{pct}%", $"А:{100 - pct}% / Б:{pct}%"));
            }

            SetSlider(_biomeScaleSlider, _settings.BiomeNoiseScale, $"{_settings.BiomeNoiseScale:0.0}");
            SetSlider(_biomeSharpnessSlider, _settings.BiomeTransitionSharpness, $"{Mathf.RoundToInt(_settings.BiomeTransitionSharpness * 100f)}%");

            if (_gradientAngleBlock != null)
            {
                _gradientAngleBlock.SetActive(_settings.BlendMode == BiomeBlendMode.DualGradient);
                SetSlider(_gradientAngleSlider, _settings.GradientAngleDegrees, $"{Mathf.RoundToInt(_settings.GradientAngleDegrees)}°");
            }

            SyncWaterControls();
            SyncRoadControls();
            SyncDetailsControls();

            if (_fillGapsToggleBtn != null)
            {
                _fillGapsToggleBtn.Label.text = _settings.FillVerticalGaps
                    ? Loc.Tr("[✓] Place supporting 2×2 slabs under height steps", "[✓] Ставить подпорные слабы 2×2 под перепадами высот (без дыр)")
                    : Loc.Tr("[ ] Top 2×2 surface tile only (no under-slabs)", "[ ] Только 1 верхний тайл 2×2 на колонку (без подпорок)");
                HighlightToggleBtn(_fillGapsToggleBtn, _settings.FillVerticalGaps);
            }
            if (_overlapLayersSlider != null)
            {
                _overlapLayersSlider.Root.SetActive(_settings.FillVerticalGaps);
                SetSlider(_overlapLayersSlider, _settings.UnderSlabOverlapLayers, Loc.Tr($"{_settings.UnderSlabOverlapLayers} sl.", $"{_settings.UnderSlabOverlapLayers} сл."));
            }

            if (_maxStackCapSlider != null)
            {
                _maxStackCapSlider.Root.SetActive(_settings.FillVerticalGaps);
                SetSlider(_maxStackCapSlider, _settings.MaxColumnStackCap, Loc.Tr($"{_settings.MaxColumnStackCap} sl.", $"{_settings.MaxColumnStackCap} сл."));
            }

            if (_randomRotToggleBtn != null)
            {
                _randomRotToggleBtn.Label.text = _settings.RandomizeTileRotation
                    ? Loc.Tr("[✓] Randomize 2×2 tile rotation (0° / 90° / 180° / 270°)", "[✓] Случайный поворот тайлов 2×2 (0° / 90° / 180° / 270°)")
                    : Loc.Tr("[ ] Fixed 2×2 tile rotation (0°)", "[ ] Фиксированный поворот тайлов 2×2 (0°)");
                HighlightToggleBtn(_randomRotToggleBtn, _settings.RandomizeTileRotation);
            }

            SyncPlacementControls();
            SyncBrushBadge();
            UpdatePreviewModeButtonHighlights();
        }
        finally
        {
            _suppressCallbacks = false;
        }
    }

    /// <summary>
    /// Water controls. The river direction group and river width slider appear only when a water
    /// preset other than None is active. Shore width is always visible, and the level slider only
    /// while flooding is enabled.
    /// </summary>
    private void SyncWaterControls()
    {
        foreach (var kv in _waterPresetButtons) HighlightToggleBtn(kv.Value, kv.Key == _settings.WaterPreset);

        bool isAutoPresetActive = _settings.WaterPreset != AutoWaterPreset.None;
        if (_riverDirectionGroup != null) _riverDirectionGroup.SetActive(isAutoPresetActive);

        foreach (var kv in _riverDirectionButtons) HighlightToggleBtn(kv.Value, kv.Key == _settings.RiverDirection);
        if (_riverWidthSlider != null)
        {
            _riverWidthSlider.Root.SetActive(isAutoPresetActive);
            SetSlider(_riverWidthSlider, _settings.RiverWidthCells, Loc.Tr($"{_settings.RiverWidthCells} cells ({_settings.RiverWidthCells * 2} u.)", $"{_settings.RiverWidthCells} яч. ({_settings.RiverWidthCells * 2} ед.)"));
        }

        SetSlider(_shoreBlendSlider, _settings.ShoreBlendCells, Loc.Tr($"{_settings.ShoreBlendCells} cells ({_settings.ShoreBlendCells * 2} u.)", $"{_settings.ShoreBlendCells} яч. ({_settings.ShoreBlendCells * 2} ед.)"));

        if (_blendShoreTilesToggleBtn != null)
        {
            _blendShoreTilesToggleBtn.Label.text = _settings.BlendShorelineTiles ? Loc.Tr("[✓] Shoreline tiles (sand, gravel, marsh)", "[✓] Прибрежные тайлы (песок, галька, топь у воды)") : Loc.Tr("[ ] Shoreline tiles disabled (standard biome tiles)", "[ ] Прибрежные тайлы выключены (обычные тайлы биома)");
            HighlightToggleBtn(_blendShoreTilesToggleBtn, _settings.BlendShorelineTiles);
        }

        if (_waterToggleBtn != null)
        {
            _waterToggleBtn.Label.text = _settings.EnableWaterLevel ? Loc.Tr("[✓] Flood global lowlands (Water Level)", "[✓] Заполнять глобальные низины водой (Water Level)") : Loc.Tr("[ ] Flood global lowlands (Off)", "[ ] Заполнять глобальные низины водой (Выкл)");
            HighlightToggleBtn(_waterToggleBtn, _settings.EnableWaterLevel);
        }
        if (_waterLevelSlider != null)
        {
            _waterLevelSlider.Root.SetActive(_settings.EnableWaterLevel);
            SetSlider(_waterLevelSlider, _settings.WaterLevelStep, Loc.Tr($"{_settings.WaterLevelStep} sl. ({_settings.WaterLevelStep * 0.5f:0.0} u.)", $"{_settings.WaterLevelStep} сл. ({_settings.WaterLevelStep * 0.5f:0.0} ед.)"));
        }
    }

    /// <summary>
    /// Road controls. It rewrites toggle texts, highlights the layout and bridge style, and builds
    /// the style summary from the current road type and material.
    /// </summary>
    private void SyncRoadControls()
    {
        if (_enableRoadsToggleBtn != null)
        {
            _enableRoadsToggleBtn.Label.text = _settings.EnableRoads ? Loc.Tr("[✓] Enable procedural / painted roads", "[✓] Включить процедурные / нарисованные дороги") : Loc.Tr("[ ] Enable procedural / painted roads (Off)", "[ ] Включить процедурные / нарисованные дороги (Выкл)");
            HighlightToggleBtn(_enableRoadsToggleBtn, _settings.EnableRoads);
        }

        foreach (var kv in _autoRoadLayoutButtons) HighlightToggleBtn(kv.Value, kv.Key == _settings.AutoRoadLayout);

        // The catalog colour uses 0..255 channels, and each is divided by 255 to get Unity's 0..1
        // Color range.
        RoadMaterialDef curMat = RoadCatalog.GetMaterial(_settings.RoadMaterial);
        if (_roadStyleSwatchImage != null)
            _roadStyleSwatchImage.color = new Color(curMat.PreviewColor.R / 255f, curMat.PreviewColor.G / 255f, curMat.PreviewColor.B / 255f, 1f);
        if (_roadStyleSummaryLabel != null)
        {
            string shapeLabel = RoadCatalog.GetRoadTypeNameRu(_settings.RoadType);
            _roadStyleSummaryLabel.text = Loc.Tr($"Type: <b>{shapeLabel}</b> • Material: <b>{curMat.NameRu}</b>", $"Тип: <b>{shapeLabel}</b> • Материал: <b>{curMat.NameRu}</b>");
        }

        SetSlider(_roadWidthSlider, _settings.RoadWidthCells, Loc.Tr($"{_settings.RoadWidthCells} cells ({_settings.RoadWidthCells * 2} u.)", $"{_settings.RoadWidthCells} яч. ({_settings.RoadWidthCells * 2} ед.)"));
        SetSlider(_roadElevationOffsetSlider, _settings.RoadElevationOffsetSteps, TerrainGenSettings.FormatRoadElevationOffsetRu(_settings.RoadElevationOffsetSteps));
        SetSlider(_roadShoulderBlendSlider, _settings.RoadShoulderBlendCells, _settings.RoadShoulderBlendCells == 0 ? Loc.Tr("0 (Crisp edge)", "0 (Резкий край)") : Loc.Tr($"{_settings.RoadShoulderBlendCells} cells ({_settings.RoadShoulderBlendCells * 2} u.)", $"{_settings.RoadShoulderBlendCells} яч. ({_settings.RoadShoulderBlendCells * 2} ед.)"));
        SetSlider(_roadSlopeAvoidanceSlider, _settings.RoadSlopeAvoidance, $"{Mathf.RoundToInt(_settings.RoadSlopeAvoidance * 100f)}%");
        SetSlider(_roadMeanderSlider, _settings.RoadMeanderStrength, $"{Mathf.RoundToInt(_settings.RoadMeanderStrength * 100f)}%");

        if (_roadSmoothProfileToggleBtn != null)
        {
            _roadSmoothProfileToggleBtn.Label.text = _settings.RoadSmoothProfile ? Loc.Tr("[✓] Smooth elevation profile along road", "[✓] Сглаживать профиль высоты вдоль дороги") : Loc.Tr("[ ] Smooth elevation profile along road (Off)", "[ ] Сглаживать профиль высоты вдоль дороги (Выкл)");
            HighlightToggleBtn(_roadSmoothProfileToggleBtn, _settings.RoadSmoothProfile);
        }

        if (_roadBridgesToggleBtn != null)
        {
            _roadBridgesToggleBtn.Label.text = _settings.RoadAllowBridgesOverWater ? Loc.Tr("[✓] Procedural 3D bridges over rivers & streams", "[✓] Процедурные 3D-мосты через реки и ручьи") : Loc.Tr("[ ] Bridges disabled (roads route around water)", "[ ] Мосты выключены (дороги обходят воду)");
            HighlightToggleBtn(_roadBridgesToggleBtn, _settings.RoadAllowBridgesOverWater);
        }
        if (_bridgeStyleRowGo != null) _bridgeStyleRowGo.SetActive(_settings.RoadAllowBridgesOverWater);
        foreach (var kv in _bridgeStyleButtons) HighlightToggleBtn(kv.Value, kv.Key == _settings.RoadBridgeStyle);
    }

    /// <summary>
    /// Details tab controls. It also refreshes the performance banner and preset highlight, because
    /// they derive from the values set here.
    /// </summary>
    private void SyncDetailsControls()
    {
        if (_enablePropsToggleBtn != null)
        {
            _enablePropsToggleBtn.Label.text = _settings.EnableProps ? Loc.Tr("[✓] Generate biome details (trees, flora, rocks, debris)", "[✓] Генерировать детали по биомам (деревья, трава, камни, мусор)") : Loc.Tr("[ ] Generate biome details (Off)", "[ ] Генерировать детали по биомам (Выкл)");
            HighlightToggleBtn(_enablePropsToggleBtn, _settings.EnableProps);
        }

        SetSlider(_maxPropsPerCellSlider, _settings.MaxPropsPerCell, _settings.MaxPropsPerCell == 0 ? Loc.Tr("0 (Off)", "0 (Выкл)") : Loc.Tr($"≤{_settings.MaxPropsPerCell} obj./tile", $"≤{_settings.MaxPropsPerCell} об./тайл"));
        UpdatePropPerformanceBanner();

        SetSlider(_propGlobalDensitySlider, _settings.PropGlobalDensity, $"{Mathf.RoundToInt(_settings.PropGlobalDensity * 100f)}%");
        UpdatePropPresetHighlights();

        SetSlider(_treesPerCellSlider, _settings.TreesPerCell, Loc.Tr($"{_settings.TreesPerCell:0.00} /tile", $"{_settings.TreesPerCell:0.00} шт/тайл"));
        SetSlider(_grassPerCellSlider, _settings.GrassPerCell, Loc.Tr($"{_settings.GrassPerCell:0.00} /tile", $"{_settings.GrassPerCell:0.00} шт/тайл"));
        SetSlider(_rocksPerCellSlider, _settings.RocksPerCell, Loc.Tr($"{_settings.RocksPerCell:0.00} /tile", $"{_settings.RocksPerCell:0.00} шт/тайл"));
        SetSlider(_debrisPerCellSlider, _settings.DebrisPerCell, Loc.Tr($"{_settings.DebrisPerCell:0.00} /tile", $"{_settings.DebrisPerCell:0.00} шт/тайл"));

        if (_propsAvoidSteepSlopesToggleBtn != null)
        {
            _propsAvoidSteepSlopesToggleBtn.Label.text = _settings.PropsAvoidSteepSlopes ? Loc.Tr("[✓] Keep trees off steep cliffs", "[✓] Не ставить деревья на крутых обрывах") : Loc.Tr("[ ] Allow trees on steep cliffs", "[ ] Разрешить деревья на крутых обрывах");
            HighlightToggleBtn(_propsAvoidSteepSlopesToggleBtn, _settings.PropsAvoidSteepSlopes);
        }
        if (_showPropsOnPreviewToggleBtn != null)
        {
            _showPropsOnPreviewToggleBtn.Label.text = _settings.ShowPropsOnPreview ? Loc.Tr("[✓] Show detail markers on preview map", "[✓] Показывать маркеры деталей на карте") : Loc.Tr("[ ] Show detail markers on preview map (Off)", "[ ] Показывать маркеры деталей на карте (Выкл)");
            HighlightToggleBtn(_showPropsOnPreviewToggleBtn, _settings.ShowPropsOnPreview);
        }
    }

    /// <summary>
    /// More than 3 objects per tile switches the banner, its border and the slider value label to
    /// warning colours with bold text. For example 4 is a warning and 3 stays in the safe colours.
    /// The banner text swaps to match.
    /// </summary>
    private void UpdatePropPerformanceBanner()
    {
        bool dangerLevel = _settings.MaxPropsPerCell > 3;
        if (_maxPropsPerCellSlider?.ValueLabel != null)
            _maxPropsPerCellSlider.ValueLabel.color = dangerLevel ? new Color(1f, 0.56f, 0.34f, 1f) : UiTheme.Gold;

        if (_propPerfBannerBg != null)
            _propPerfBannerBg.color = dangerLevel ? new Color(0.32f, 0.11f, 0.09f, 0.96f) : new Color(0.1f, 0.22f, 0.15f, 0.9f);
        if (_propPerfBannerBorder != null)
            _propPerfBannerBorder.effectColor = dangerLevel ? new Color(0.95f, 0.45f, 0.24f, 0.95f) : new Color(0.28f, 0.65f, 0.42f, 0.8f);
        if (_propPerfBannerLabel != null)
        {
            _propPerfBannerLabel.font = dangerLevel ? UiTheme.BoldFont : UiTheme.RegularFont;
            _propPerfBannerLabel.color = dangerLevel ? new Color(1f, 0.8f, 0.38f, 1f) : UiTheme.Emerald;
            _propPerfBannerLabel.text = dangerLevel
                ? Loc.Tr("⚠ WARNING: >3 obj./tile at your own risk! Large maps may experience heavy FPS drops.", "⚠ ВНИМАНИЕ: >3 об./тайл — на свой страх и риск! На больших картах возможна сильная просадка FPS.")
                : Loc.Tr("✓ Safe budget (≤3 obj./tile, e.g. 1 tree + 2 plants).", "✓ Безопасный лимит (≤3 об./тайл, напр. 1 дерево + 2 травинки).");
        }
    }

    /// <summary>
    /// Works backwards from the current values to the preset that produced them. Props off or
    /// density at or below 0.001 means preset 3. Otherwise the cap must match exactly and density
    /// and trees must lie within 0.03 of the preset's values. Other categories are not compared.
    /// With cap 3, density 0.44 and trees 0.31 the result is preset 1. When nothing matches,
    /// matched stays -1 and no preset is highlighted.
    /// </summary>
    private void UpdatePropPresetHighlights()
    {
        int matched = -1;
        if (!_settings.EnableProps || _settings.PropGlobalDensity <= 0.001f) matched = 3;
        else if (_settings.MaxPropsPerCell == 2 && Mathf.Abs(_settings.PropGlobalDensity - 0.35f) < 0.03f && Mathf.Abs(_settings.TreesPerCell - 0.18f) < 0.03f) matched = 0;
        else if (_settings.MaxPropsPerCell == 3 && Mathf.Abs(_settings.PropGlobalDensity - 0.42f) < 0.03f && Mathf.Abs(_settings.TreesPerCell - 0.30f) < 0.03f) matched = 1;
        else if (_settings.MaxPropsPerCell == 3 && Mathf.Abs(_settings.PropGlobalDensity - 0.68f) < 0.03f && Mathf.Abs(_settings.TreesPerCell - 0.58f) < 0.03f) matched = 2;

        foreach (var kv in _propPresetButtons) HighlightToggleBtn(kv.Value, kv.Key == matched);
    }

    /// <summary>
    /// Shows the badge only while the overlay has edits. It counts how many of the five edit layers
    /// are used: one layer reads "Brush: active", three read "Brush (3/5)".
    /// </summary>
    private void SyncBrushBadge()
    {
        bool active = _paintOverlay != null && _paintOverlay.HasAnyEdits;
        if (_brushActiveBadgeGroup != null) _brushActiveBadgeGroup.SetActive(active);
        if (active && _brushActiveBadgeLabel != null)
        {
            int layerCount = 0;
            if (_paintOverlay.HasHeightEdits) layerCount++;
            if (_paintOverlay.HasBiomeEdits) layerCount++;
            if (_paintOverlay.HasWaterEdits) layerCount++;
            if (_paintOverlay.HasRoadEdits) layerCount++;
            if (_paintOverlay.HasPropEdits) layerCount++;
            _brushActiveBadgeLabel.text = layerCount <= 1 ? Loc.Tr("Brush: active", "Кисть: активна") : Loc.Tr($"Brush ({layerCount}/5)", $"Кисть ({layerCount}/5 сл.)");
        }
    }

    /// <summary>
    /// Highlights the origin mode, shows the coordinate row only for custom placement, and writes
    /// the coordinates with the "0.#" invariant format, so 12.34 shows as "12.3" and 5 as "5". It
    /// ends with a budget label refresh because it runs on every full sync.
    /// </summary>
    private void SyncPlacementControls()
    {
        HighlightToggleBtn(_placeAtCameraBtn, _settings.PlaceAtCameraCenter);
        HighlightToggleBtn(_placeAtCustomBtn, !_settings.PlaceAtCameraCenter);
        if (_customCoordsRow != null) _customCoordsRow.SetActive(!_settings.PlaceAtCameraCenter);

        if (_coordXInput != null) _coordXInput.SetTextWithoutNotify(_settings.CustomOriginX.ToString("0.#", CultureInfo.InvariantCulture));
        if (_coordYInput != null) _coordYInput.SetTextWithoutNotify(_settings.CustomOriginY.ToString("0.#", CultureInfo.InvariantCulture));
        if (_coordZInput != null) _coordZInput.SetTextWithoutNotify(_settings.CustomOriginZ.ToString("0.#", CultureInfo.InvariantCulture));

        if (_clearBeforePlaceToggleBtn != null)
        {
            _clearBeforePlaceToggleBtn.Label.text = _settings.ClearTargetAreaBeforePlace ? Loc.Tr("[✓] Clear previous terrain before building", "[✓] Очищать старый ландшафт перед постройкой") : Loc.Tr("[ ] Keep previous terrain (GPU slot risk)", "[ ] Не очищать старый ландшафт (риск лимита GPU)");
            HighlightToggleBtn(_clearBeforePlaceToggleBtn, _settings.ClearTargetAreaBeforePlace);
        }

        RefreshLiveAssetBudgetLabel();
    }

    /// <summary>
    /// Prefers the bridge's render slot query. Fewer than 120,000 free slots shows a red bold
    /// warning. Otherwise 420,000 or more used slots shows amber, and anything else muted text.
    /// When the query fails, the estimated live-object count is used instead, with 850,000 as the
    /// red threshold and 420,000 as the amber threshold.
    /// </summary>
    private void RefreshLiveAssetBudgetLabel()
    {
        if (_liveAssetBudgetLabel == null) return;
        if (TaleSpireTerrainBridge.TryQueryBoardShaderSlots(out int slotsUsedBy, out int slotsFree, out int slotCapacity))
        {
            if (slotsFree < 120000)
            {
                _liveAssetBudgetLabel.font = UiTheme.BoldFont;
                _liveAssetBudgetLabel.color = new Color(1f, 0.44f, 0.36f, 1f);
                _liveAssetBudgetLabel.text = Loc.Tr($"⚠ TaleSpire render slots: {slotsFree:N0} / {slotCapacity:N0} free — click \"🗑 Clear\" or re-enter board!", $"⚠ Слоты рендера TaleSpire: своб. {slotsFree:N0} / {slotCapacity:N0} — нажмите «🗑 Сброс» или перезайдите на доску!");
            }
            else if (slotsUsedBy >= 420000)
            {
                _liveAssetBudgetLabel.font = UiTheme.BoldFont;
                _liveAssetBudgetLabel.color = UiTheme.Amber;
                _liveAssetBudgetLabel.text = Loc.Tr($"TaleSpire render slots: {slotsUsedBy:N0} used, {slotsFree:N0} / {slotCapacity:N0} free", $"Слоты рендера TaleSpire: занято {slotsUsedBy:N0}, свободно {slotsFree:N0} / {slotCapacity:N0}");
            }
            else
            {
                _liveAssetBudgetLabel.font = UiTheme.RegularFont;
                _liveAssetBudgetLabel.color = UiTheme.TextMuted;
                _liveAssetBudgetLabel.text = Loc.Tr($"TaleSpire render slots: {slotsFree:N0} of {slotCapacity:N0} free", $"Слоты рендера TaleSpire: свободно {slotsFree:N0} из {slotCapacity:N0}");
            }
            return;
        }

        int live = TaleSpireTerrainBridge.EstimatedLiveAssets;
        if (live >= TaleSpireTerrainBridge.HardLiveAssetSafetyLimit)
        {
            _liveAssetBudgetLabel.font = UiTheme.BoldFont;
            _liveAssetBudgetLabel.color = new Color(1f, 0.44f, 0.36f, 1f);
            _liveAssetBudgetLabel.text = Loc.Tr($"⚠ LIMIT (~{live:N0} / {TaleSpireTerrainBridge.HardLiveAssetSafetyLimit:N0} obj.) — clear old terrain (🗑 Clear)!", $"⚠ ЛИМИТ (~{live:N0} / {TaleSpireTerrainBridge.HardLiveAssetSafetyLimit:N0} об.) — очистите старый ландшафт (🗑 Сброс)!");
        }
        else if (live >= TaleSpireTerrainBridge.SoftLiveAssetWarningThreshold)
        {
            _liveAssetBudgetLabel.font = UiTheme.BoldFont;
            _liveAssetBudgetLabel.color = UiTheme.Amber;
            _liveAssetBudgetLabel.text = Loc.Tr($"⚠ ~{live:N0} obj. on board — clearing old terrain is recommended.", $"⚠ На доске ~{live:N0} об. — рекомендуется очистить старый ландшафт.");
        }
        else
        {
            _liveAssetBudgetLabel.font = UiTheme.RegularFont;
            _liveAssetBudgetLabel.color = UiTheme.TextMuted;
            _liveAssetBudgetLabel.text = Loc.Tr($"Board session: ~{live:N0} obj. (TaleSpire buffer limit: 1,048,575)", $"На доске (сессия): ~{live:N0} об. (лимит буфера TaleSpire: 1 048 575)");
        }
    }

    /// <summary>
    /// A size preset is highlighted only when width and depth both equal its value, so a 64×128
    /// grid highlights none.
    /// </summary>
    private void UpdateSizePresetHighlights()
    {
        foreach (var kv in _sizePresetButtons)
        {
            bool isActive = _settings.GridWidth2x2 == kv.Key && _settings.GridDepth2x2 == kv.Key;
            HighlightToggleBtn(kv.Value, isActive);
        }
    }

    /// <summary>
    /// Writes the slider without firing its change event and sets the value text directly. Null
    /// controls are skipped.
    /// </summary>
    private static void SetSlider(LabeledSliderControl ctrl, float value, string formatted)
    {
        if (ctrl == null) return;
        ctrl.Slider.SetValueWithoutNotify(value);
        ctrl.ValueLabel.text = formatted;
    }

    /// <summary>
    /// Produces "Name: tile1, tile2, …" from the biome's display names, or an empty string for a
    /// null definition.
    /// </summary>
    private static string FormatBiomeDetailsText(BiomeDefinition def)
    {
        if (def == null) return string.Empty;
        StringBuilder sb = new StringBuilder();
        sb.Append(def.NameRu).Append(": ");
        for (int i = 0; i < def.Tiles.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(def.Tiles[i].DisplayNameRu);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Saves, notifies the modal, then decides when to regenerate. Immediate requests and grids of
    /// at most 48×48 = 2304 cells rebuild now, so a 40×40 grid (1600 cells) is always live. Larger
    /// grids mark the preview dirty and set a deadline: 100×100 (10,000 cells) waits 0.04 s, and
    /// 150×150 (22,500, above 20,000) waits 0.11 s. Each later call pushes the deadline forward
    /// again.
    /// </summary>
    private void OnSettingsMutated(bool immediate = false)
    {
        _onSaveSettings?.Invoke();
        _onSettingsChangedForModal?.Invoke();

        if (immediate || (_settings.GridWidth2x2 * _settings.GridDepth2x2 <= 48 * 48))
        {
            _previewDirty = false;
            RebuildTerrainAndPreviewImmediate();
        }
        else
        {
            _previewDirty = true;
            float throttle = (_settings.GridWidth2x2 * _settings.GridDepth2x2 > 20000) ? 0.11f : 0.04f;
            _nextPreviewRebuildTime = Time.unscaledTime + throttle;
        }
    }

    /// <summary>
    /// Generates from settings plus overlay, then repaints the preview, refreshes stats and the
    /// brush badge, and notifies the host. Any exception is logged and shown in the status banner
    /// instead of escaping, leaving the previous result and texture in place.
    /// </summary>
    private void RebuildTerrainAndPreviewImmediate()
    {
        try
        {
            _currentResult = TerrainGeneratorEngine.Generate(_settings, _paintOverlay);
            RefreshPreviewTexture();
            RefreshStatsLabels();
            SyncBrushBadge();
            NotifyTerrainUpdated();
        }
        catch (Exception ex)
        {
            _logger?.LogError($"Terrain generation failed: {ex}");
            SetStatus(Loc.Tr($"Generation error: {ex.Message}", $"Ошибка генерации: {ex.Message}"), UiTheme.Amber);
        }
    }

    /// <summary>
    /// Skipped while there is no result, so the host is never handed a null result.
    /// </summary>
    private void NotifyTerrainUpdated()
    {
        if (_currentResult != null)
        {
            _onTerrainUpdated?.Invoke(_currentResult, _previewTexture, _previewMode);
        }
    }

    /// <summary>
    /// Fits the preview box to the grid's aspect within 118×112, then paints one pixel per 2×2
    /// cell.
    /// </summary>
    private void RefreshPreviewTexture()
    {
        if (_currentResult == null || _previewRawImage == null) return;

        int w = _currentResult.Width2x2;
        int d = _currentResult.Depth2x2;

        if (_previewMapBox != null)
        {
            float aspect = (float)w / Math.Max(1, d);
            float wPx, hPx;
            // 1.0535715 is 118 divided by 112. Grids narrower than that ratio are height-bound at
            // 112, wider ones width-bound at 118. Example: 128×64 has aspect 2, giving 118×59. A
            // 32×128 grid gives 28×112. A 256×4 grid would give a height of 2, which is clamped to
            // 10.
            if (aspect < 1.0535715f)
            {
                hPx = 112f;
                wPx = Mathf.Clamp(Mathf.Round(112f * aspect), 10f, 118f);
            }
            else
            {
                wPx = 118f;
                hPx = Mathf.Clamp(Mathf.Round(118f / aspect), 10f, 112f);
            }
            _previewMapBox.sizeDelta = new Vector2(wPx, hPx);
        }

        // The texture is reused while the grid size is unchanged. On a size change the old texture
        // is destroyed and the new one is assigned to the RawImage.
        if (_previewTexture == null || _previewTexture.width != w || _previewTexture.height != d)
        {
            if (_previewTexture != null) Destroy(_previewTexture);
            // Point filtering keeps each cell a sharp square when the small texture is scaled up.
            // Clamp wrapping stops edge pixels from bleeding across the opposite border.
            _previewTexture = new Texture2D(w, d, TextureFormat.RGBA32, false)
            {
                name = "TSTerrainGenerator_PreviewTex",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            _previewRawImage.texture = _previewTexture;
        }

        // Unity's SetPixels32 expects exactly width × height entries, filled row by row from the
        // bottom. The preview pixel array is copied in its own index order with full alpha.
        RgbColor[] rgbPixels = _currentResult.RenderPreviewPixels(_previewMode);
        Color32[] c32 = new Color32[rgbPixels.Length];
        for (int i = 0; i < rgbPixels.Length; i++)
        {
            RgbColor col = rgbPixels[i];
            c32[i] = new Color32(col.R, col.G, col.B, 255);
        }

        _previewTexture.SetPixels32(c32);
        // No mipmaps are built and the texture stays readable, so it can be repainted on the next
        // rebuild.
        _previewTexture.Apply(false, false);
    }

    /// <summary>
    /// Updates the summary, the details statistics, the statistics border and the biome breakdown
    /// from the current result. The total object count colours the numbers in the text red above
    /// 95,000 and amber above 45,000. The details border uses lower thresholds of 30,000 for red
    /// and 15,000 for amber.
    /// </summary>
    private void RefreshStatsLabels()
    {
        if (_currentResult == null) return;
        TerrainGenerationResult r = _currentResult;

        int totalObjects = r.TotalPlaceableCount;
        string hexColor = totalObjects > 95000 ? "#F45C5C" : (totalObjects > 45000 ? "#F2B146" : "#F0F2F8");

        if (_statsSummaryLabel != null)
        {
            // Elevation steps are half-unit slabs, so a maximum step of 14 appears as 7.0.
            float minH = r.MinElevationStep * 0.5f;
            float maxH = r.MaxElevationStep * 0.5f;
            _statsSummaryLabel.text = Loc.Tr($"Grid: <b>{r.Width2x2}×{r.Depth2x2}</b> (2×2 = <b>{r.WorldWidthUnits:0}×{r.WorldDepthUnits:0}</b>) | Hgt: <b>{minH:0.0}..{maxH:0.0}</b>\n" +
                $"2×2 Tiles: <b>{r.TotalPlacedTileCount}</b> | Props: <b>{r.TotalPropCount}</b> (Total: <color={hexColor}><b>{totalObjects}</b></color>)",
                $"Сетка: <b>{r.Width2x2}×{r.Depth2x2}</b> (2×2 = <b>{r.WorldWidthUnits:0}×{r.WorldDepthUnits:0}</b>) | Выс: <b>{minH:0.0}..{maxH:0.0}</b>\n" +
                $"Тайлы 2×2: <b>{r.TotalPlacedTileCount}</b> | Детали: <b>{r.TotalPropCount}</b> (Всего: <color={hexColor}><b>{totalObjects}</b></color>)");
        }

        if (_detailsStatsLabel != null)
        {
            _detailsStatsLabel.text = Loc.Tr($"Props: <b>{r.TotalPropCount}</b> (Trees: {r.TreePropCount} • Flora: {r.GrassPropCount} • Rocks: {r.RockPropCount} • Debris: {r.DebrisPropCount})\n" +
                $"Total objects (tiles + props): <color={hexColor}><b>{totalObjects}</b></color>",
                $"Детали: <b>{r.TotalPropCount}</b> (Дер: {r.TreePropCount} • Флора: {r.GrassPropCount} • Кам: {r.RockPropCount} • Мус: {r.DebrisPropCount})\n" +
                $"Всего объектов (тайлы + детали): <color={hexColor}><b>{totalObjects}</b></color>");
        }

        if (_detailsStatsBoxBorder != null)
        {
            if (totalObjects > 30000) _detailsStatsBoxBorder.effectColor = new Color(0.95f, 0.36f, 0.36f, 0.95f);
            else if (totalObjects > 15000) _detailsStatsBoxBorder.effectColor = UiTheme.Amber;
            else _detailsStatsBoxBorder.effectColor = UiTheme.BorderSubtle;
        }

        if (_biomeBreakdownLabel != null)
        {
            // Percentages are taken against the surface cell count, floored at 1 to avoid dividing
            // by zero. Biomes are sorted by descending count, and any share that rounds to zero is
            // still shown as 1%. For example, 3 cells out of 1000 shows 1%. Water and road shares
            // come last, so the parts need not add up to 100.
            int cells = Math.Max(1, r.SurfaceCellCount);
            var parts = new List<(string, int)>();
            foreach (var kv in r.BiomeCellCounts)
            {
                if (kv.Value > 0) parts.Add((BiomeCatalog.GetBiome(kv.Key).ShortNameRu, kv.Value));
            }
            parts.Sort((a, b) => b.Item2.CompareTo(a.Item2));

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < parts.Count; i++)
            {
                if (i > 0) sb.Append(" • ");
                int pct = Mathf.Max(1, Mathf.RoundToInt(parts[i].Item2 * 100f / cells));
                sb.Append(parts[i].Item1).Append(' ').Append(pct).Append('%');
            }

            if (r.WaterCellCount > 0)
            {
                int wPct = Mathf.Max(1, Mathf.RoundToInt(r.WaterCellCount * 100f / cells));
                if (sb.Length > 0) sb.Append(" • ");
                sb.Append(Loc.Tr("Water ", "Вода ")).Append(wPct).Append('%');
            }
            if (r.RoadCellCount > 0)
            {
                int rPct = Mathf.Max(1, Mathf.RoundToInt(r.RoadCellCount * 100f / cells));
                if (sb.Length > 0) sb.Append(" • ");
                sb.Append(Loc.Tr("Roads ", "Дороги ")).Append(rPct).Append('%');
            }

            _biomeBreakdownLabel.text = sb.ToString();
        }
    }

    /// <summary>
    /// Refreshes the budget label, then fills the status banner. Outside a board or without GM
    /// rights, the bridge's hint is shown in amber. Otherwise the live-object estimate picks a red
    /// (850,000 or more) or amber (420,000 or more) clearing hint, or the hint in secondary text.
    /// </summary>
    private void UpdateBoardStatusIfIdle()
    {
        RefreshLiveAssetBudgetLabel();
        if (!TaleSpireTerrainBridge.IsInBoardAndGm(out string hint))
        {
            SetStatus(hint, UiTheme.Amber);
            return;
        }

        int live = TaleSpireTerrainBridge.EstimatedLiveAssets;
        if (live >= TaleSpireTerrainBridge.HardLiveAssetSafetyLimit) SetStatus(Loc.Tr($"⚠ ~{live:N0} obj. on board — clear old terrain (🗑 Clear) before generating!", $"⚠ На доске ~{live:N0} об. — очистите старый ландшафт (🗑 Сброс) перед новой генерацией!"), new Color(1f, 0.44f, 0.36f, 1f));
        else if (live >= TaleSpireTerrainBridge.SoftLiveAssetWarningThreshold) SetStatus(Loc.Tr($"⚠ ~{live:N0} obj. on board — clearing old terrain is recommended.", $"⚠ На доске ~{live:N0} об. — рекомендуется очистить старый ландшафт."), UiTheme.Amber);
        else SetStatus(hint, UiTheme.TextSecondary);
    }

    /// <summary>
    /// Public so the host can post messages. A null text clears the banner, and calls made before
    /// the UI exists are ignored.
    /// </summary>
    public void SetStatus(string text, Color color)
    {
        if (_statusBannerLabel == null) return;
        _statusBannerLabel.text = text ?? string.Empty;
        _statusBannerLabel.color = color;
    }

    /// <summary>
    /// Does nothing when the overlay has no edits. Otherwise it clears every edit layer, resets the
    /// brush tool and regenerates, so the preview drops all painted changes. It neither saves nor
    /// notifies the modal.
    /// </summary>
    private void HandleQuickResetBrushEditsClicked()
    {
        if (_paintOverlay == null || !_paintOverlay.HasAnyEdits) return;
        _paintOverlay.ClearAll(recordUndo: true);
        SyncBrushBadge();
        RebuildTerrainAndPreviewImmediate();
        SetStatus(Loc.Tr("Manual brush edits cleared.", "Ручные правки кисти сброшены."), UiTheme.Gold);
    }

    private void HandleGenerateOnBoardClicked()
    {
        // The message is discarded because GenerateTerrainOnBoard has already shown it in the
        // status banner.
        GenerateTerrainOnBoard(out _);
    }

    /// <summary>
    /// Makes the result current, as EnsureResultUpToDate does, then asks the bridge to put the
    /// terrain into the hand. The bridge's message is shown in teal on success and amber on
    /// failure.
    /// </summary>
    private void HandleSpawnToHandClicked()
    {
        if (_currentResult == null || _previewDirty)
        {
            _previewDirty = false;
            RebuildTerrainAndPreviewImmediate();
        }

        if (TaleSpireTerrainBridge.TrySpawnTerrainToHand(_currentResult, _logger, out string okMsg))
        {
            SetStatus(okMsg, UiTheme.Teal);
        }
        else
        {
            SetStatus(okMsg, UiTheme.Amber);
        }
    }

    /// <summary>
    /// Makes the result current and asks the bridge to copy a slab code to the clipboard. The
    /// bridge's message is shown in gold on success and amber on failure.
    /// </summary>
    private void HandleCopySlabClicked()
    {
        if (_currentResult == null || _previewDirty)
        {
            _previewDirty = false;
            RebuildTerrainAndPreviewImmediate();
        }

        if (TaleSpireTerrainBridge.TryCopySlabCodeToClipboard(_currentResult, _logger, out string msg))
        {
            SetStatus(msg, UiTheme.Gold);
        }
        else
        {
            SetStatus(msg, UiTheme.Amber);
        }
    }

    /// <summary>
    /// The bridge undoes its last board action. The budget label is refreshed afterwards because
    /// undo changes the live-object count.
    /// </summary>
    private void HandleUndoClicked()
    {
        if (TaleSpireTerrainBridge.TryUndo(_logger, out string msg))
        {
            SetStatus(msg, UiTheme.TextPrimary);
        }
        else
        {
            SetStatus(msg, UiTheme.Amber);
        }

        RefreshLiveAssetBudgetLabel();
    }

    /// <summary>
    /// Removes the last generated area through the bridge and refreshes the budget label, since
    /// clearing lowers the live-object count that the warnings depend on.
    /// </summary>
    private void HandleClearLastAreaClicked()
    {
        if (TaleSpireTerrainBridge.TryClearLastGeneratedArea(_logger, out string msg))
        {
            SetStatus(msg, UiTheme.Gold);
        }
        else
        {
            SetStatus(msg, UiTheme.Amber);
        }

        RefreshLiveAssetBudgetLabel();
    }
}
}
