/*
 * Turns a UI rectangle into a zoomable, pannable view of a grid map and converts pointer input
 * into grid-cell events. EnsureInitialized builds a masked viewport with a centred map container
 * that holds the texture, a cell highlight and a brush ring. RefreshMapTransform fits the grid's
 * aspect ratio into the viewport, and zoom and pan scale and offset that container. Pointer
 * handlers map screen points to cells through TryScreenToGridCell, then either move the view or
 * raise stroke events in Begin, Segment, End order. Hover state is kept in one place by
 * SetHoverCell and ClearHoverState, which also redraw the brush overlay and report cell changes.
 */
using System;
using TSTerrainGenerator.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TSTerrainGenerator.UI
{
    /// <summary>
    /// Interactive stroke-based map canvas used by the editor.
    /// 
    /// Responsibilities:
    /// - render the baked heightmap texture at a fixed aspect ratio
    /// - provide zoom + pan navigation that preserves paint alignment
    /// - show a visible brush preview inside the canvas
    /// - convert mouse input into brush strokes / drag segments for the editor state
    /// </summary>
    public sealed class InteractiveMapCanvas : MonoBehaviour,
        IPointerDownHandler,
        IPointerUpHandler,
        IDragHandler,
        IPointerEnterHandler,
        IPointerMoveHandler,
        IPointerExitHandler,
        IScrollHandler
    {
        public const float MinZoom = 1.00f;
        public const float MaxZoom = 10.00f;

        /// <summary>
        /// Preset levels for the zoom buttons, in ascending order; ZoomIn and ZoomOut step through
        /// them. Scroll zoom ignores these and multiplies continuously instead.
        /// </summary>
        private static readonly float[] ZoomButtonStops = { 1.00f, 1.25f, 1.50f, 2.00f, 2.50f, 3.00f, 4.00f, 5.00f, 6.00f, 8.00f, 10.00f };

        /// <summary>
        /// The viewport is this object's own rect; every other rect below is a child built at
        /// runtime by EnsureInitialized.
        /// </summary>
        private RectTransform _viewportRect;
        private RectTransform _mapContainer;
        private RawImage _mapRawImage;
        private RectTransform _cellHighlightRect;
        private Image _cellHighlightImage;
        private RectTransform _brushCircleRect;
        private RawImage _brushCircleImage;
        /// <summary>
        /// Generated once, owned by this component and destroyed in OnDestroy.
        /// </summary>
        private Texture2D _brushRingTexture;

        private int _gridW = 32;
        private int _gridD = 32;

        /// <summary>
        /// The container's size is _baseMapSize * _zoom, and its anchoredPosition is _panOffset
        /// measured from the viewport centre.
        /// </summary>
        private float _zoom = 1.00f;
        private Vector2 _panOffset = Vector2.zero;
        /// <summary>
        /// The aspect-correct map size at zoom 1, recomputed by RefreshMapTransform whenever the
        /// viewport or grid changes.
        /// </summary>
        private Vector2 _baseMapSize = new Vector2(400f, 400f);
        /// <summary>
        /// The viewport size at the last refresh; Update compares against it to catch resizes that
        /// raise no dimension-change callback.
        /// </summary>
        private Vector2 _lastViewportSize = Vector2.zero;

        private PaintToolMode _activeTool = PaintToolMode.None;
        private float _brushRadiusCells = 3f;
        private Color _brushColor = UiTheme.Gold;

        private bool _initialized;
        private bool _isPointerInside;
        private bool _hasHoverCell;
        /// <summary>
        /// Hover coordinates are -1 on both axes whenever _hasHoverCell is false.
        /// </summary>
        private int _hoverGridX = -1;
        private int _hoverGridZ = -1;

        /// <summary>
        /// Cached from the latest pointer event, so Update can reproject the idle mouse position
        /// with the same camera.
        /// </summary>
        private Camera _lastEventCamera;
        private bool _isPainting;
        private bool _isPanning;
        private int _lastPaintX = -1;
        /// <summary>
        /// The cell where the previous stroke event ended; each segment starts here. It is -1 when
        /// no stroke is active.
        /// </summary>
        private int _lastPaintZ = -1;
        private Vector2 _panStartPointerLocal;
        private Vector2 _panStartOffset;
        /// <summary>
        /// Remembers which button began the pan, so only drags and releases of that button move or
        /// end it.
        /// </summary>
        private PointerEventData.InputButton _panButton = PointerEventData.InputButton.Right;

        // -- Public surface ----------------------------------------------------

        public float Zoom => _zoom;
        public Vector2 PanOffset => _panOffset;
        public int ZoomPercent => Mathf.RoundToInt(_zoom * 100f);

        public int GridWidth => _gridW;
        public int GridDepth => _gridD;
        public PaintToolMode ActiveTool => _activeTool;
        public float BrushRadiusCells => _brushRadiusCells;
        public Color BrushColor => _brushColor;
        public bool IsPointerInside => _isPointerInside;
        public int HoverGridX => _hoverGridX;
        public int HoverGridZ => _hoverGridZ;

        /// <summary>
        /// A stroke raises Begin once with its start cell, then Segment(fromX, fromZ, toX, toZ) on
        /// each cell change, then End once.
        /// </summary>
        public event Action<int, int> OnStrokeBegin;
        public event Action<int, int, int, int> OnStrokeSegment;
        public event Action OnStrokeEnd;
        /// <summary>
        /// Fires whenever the hovered grid cell changes. The bool argument
        /// indicates whether the pointer is currently inside a valid cell
        /// (false → gx / gz are -1).
        /// </summary>
        public event Action<int, int, bool> OnHoverCellChanged;
        public event Action<float> OnZoomChanged;

        // -- Unity lifecycle --------------------------------------------------

        private void Awake()
        {
            // Builds the child hierarchy early so public setters called before the first frame
            // find it ready.
            EnsureInitialized();
        }

        private void OnDisable()
        {
            // Ending the stroke here makes sure listeners get OnStrokeEnd even when the canvas is
            // hidden mid-drag.
            EndStrokeIfActive();
            _isPanning = false;
            ClearHoverState();
        }

        private void OnDestroy()
        {
            if (_brushRingTexture != null)
            {
                UnityEngine.Object.Destroy(_brushRingTexture);
                _brushRingTexture = null;
            }
        }

        /// <summary>
        /// Unity calls this on layout changes, which can happen before Awake; the flag skips them
        /// until the hierarchy exists.
        /// </summary>
        private void OnRectTransformDimensionsChange()
        {
            if (_initialized)
                RefreshMapTransform();
        }

        private void Update()
        {
            if (!_initialized) return;

            // A squared difference above 0.25 means the size changed by more than half a unit.
            if ((_viewportRect.rect.size - _lastViewportSize).sqrMagnitude > 0.25f)
            {
                RefreshMapTransform();
            }

            // Mouse-up outside the viewport should still terminate a stroke cleanly.
            if (_isPainting && !Input.GetMouseButton(0))
            {
                EndStrokeIfActive();
            }

            // A right-drag pan can end outside the viewport too.
            if (_isPanning)
            {
                // Maps the UI button enum to legacy Input indices: Left is 0, Middle is 2, Right
                // is 1.
                int panButton = _panButton == PointerEventData.InputButton.Left ? 0
                    : _panButton == PointerEventData.InputButton.Middle ? 2
                    : 1;
                if (!Input.GetMouseButton(panButton))
                {
                    _isPanning = false;
                }
            }

            // Continuously refresh hover while the pointer idles inside the viewport so the
            // cell / height tooltip stays live without requiring future move events.
            if (_isPointerInside && !_isPainting && !_isPanning)
            {
                // Idle hover skips drags, because OnDrag already updates hover then and paint
                // hover must stay clamped to the map.
                UpdateHoverFromScreenPoint(Input.mousePosition, _lastEventCamera);
            }
        }

        // -- Public API -------------------------------------------------------

        public void EnsureInitialized()
        {
            // The flag is set before building, so calls made during construction cannot start a
            // second build.
            if (_initialized) return;
            _initialized = true;

            _viewportRect = GetComponent<RectTransform>();
            // The viewport background is a raycast target, so the pointer handlers fire over the
            // letterbox margin too; the mask clips the zoomed map to the viewport.
            UiFactory.AddBackground(gameObject, new Color(0.036f, 0.044f, 0.064f, 1f), true);
            if (GetComponent<RectMask2D>() == null)
            {
                gameObject.AddComponent<RectMask2D>();
            }

            // The map container is anchored and pivoted at the viewport centre, so a zero pan
            // offset centres the map.
            _mapContainer = UiFactory.CreateRect("MapContainer", _viewportRect);
            _mapContainer.anchorMin = new Vector2(0.5f, 0.5f);
            _mapContainer.anchorMax = new Vector2(0.5f, 0.5f);
            _mapContainer.pivot = new Vector2(0.5f, 0.5f);
            _mapContainer.anchoredPosition = Vector2.zero;
            UiFactory.AddBackground(_mapContainer.gameObject, new Color(0.020f, 0.025f, 0.035f, 1f), raycastTarget: false);
            UiFactory.AddBorder(_mapContainer.gameObject, UiTheme.BorderGold, thickness: 1.5f);

            var mapTexRect = UiFactory.CreateRect("MapTexture", _mapContainer);
            UiFactory.Stretch(mapTexRect);
            _mapRawImage = mapTexRect.gameObject.AddComponent<RawImage>();
            _mapRawImage.raycastTarget = false;
            _mapRawImage.color = Color.white;

            // Highlight and ring are added after the texture, so Unity UI draws them on top. Both
            // start hidden until a hover cell exists.
            _cellHighlightRect = UiFactory.CreateRect("CellHighlight", _mapContainer);
            _cellHighlightRect.anchorMin = new Vector2(0.5f, 0.5f);
            _cellHighlightRect.anchorMax = new Vector2(0.5f, 0.5f);
            _cellHighlightRect.pivot = new Vector2(0.5f, 0.5f);
            _cellHighlightImage = UiFactory.AddBackground(_cellHighlightRect.gameObject, new Color(0.95f, 0.80f, 0.35f, 0.28f), raycastTarget: false);
            UiFactory.AddBorder(_cellHighlightRect.gameObject, new Color(1f, 0.88f, 0.45f, 0.92f), thickness: 1f);
            _cellHighlightRect.gameObject.SetActive(false);

            _brushRingTexture = CreateBrushRingTexture(128);
            _brushCircleRect = UiFactory.CreateRect("BrushCircleOverlay", _mapContainer);
            _brushCircleRect.anchorMin = new Vector2(0.5f, 0.5f);
            _brushCircleRect.anchorMax = new Vector2(0.5f, 0.5f);
            _brushCircleRect.pivot = new Vector2(0.5f, 0.5f);
            _brushCircleImage = _brushCircleRect.gameObject.AddComponent<RawImage>();
            _brushCircleImage.texture = _brushRingTexture;
            _brushCircleImage.color = _brushColor;
            _brushCircleImage.raycastTarget = false;
            _brushCircleRect.gameObject.SetActive(false);

            RefreshMapTransform();
        }

        public void RestoreViewState(float zoom, Vector2 panOffset)
        {
            EnsureInitialized();
            // The pan offset is stored raw here; RefreshMapTransform then clamps it to the
            // restored zoom.
            _zoom = Mathf.Clamp(zoom, MinZoom, MaxZoom);
            _panOffset = panOffset;
            RefreshMapTransform();
        }

        public void SetTexture(Texture2D tex, int gridW, int gridD)
        {
            EnsureInitialized();

            // The comparison uses the raw arguments, so a non-positive size still counts as a
            // change even though it is stored as 1.
            bool gridChanged = _gridW != gridW || _gridD != gridD;
            _gridW = Mathf.Max(1, gridW);
            _gridD = Mathf.Max(1, gridD);

            if (_mapRawImage != null)
            {
                _mapRawImage.texture = tex;
                // A null texture leaves a dark tint, so the empty map area stays visible.
                _mapRawImage.color = tex != null ? Color.white : new Color(0.08f, 0.10f, 0.14f, 1f);
            }

            if (gridChanged)
            {
                // Pulls a stale hover cell inside a smaller grid; -1 stays valid as the "no cell"
                // value.
                _hoverGridX = Mathf.Clamp(_hoverGridX, -1, _gridW - 1);
                _hoverGridZ = Mathf.Clamp(_hoverGridZ, -1, _gridD - 1);
            }

            RefreshMapTransform();
        }

        public void SetBrushPreview(PaintToolMode tool, float radiusCells, Color brushColor)
        {
            EnsureInitialized();
            _activeTool = tool;
            // The radius is limited to 1–32 cells; UpdateBrushVisuals treats anything up to 1.05
            // as hover-only.
            _brushRadiusCells = Mathf.Clamp(radiusCells, 1f, 32f);
            _brushColor = brushColor;
            if (_brushCircleImage != null)
                _brushCircleImage.color = _brushColor;
            UpdateBrushVisuals();
        }

        /// <summary>
        /// Picks the preview colour for a tool; only the argument matching the mode is read, and
        /// unknown modes fall back to the secondary text colour.
        /// </summary>
        public static Color GetToolBrushColor(
            PaintToolMode mode,
            BiomeId selectedBiome = BiomeId.Grassland,
            PropCategory selectedPropCategory = PropCategory.AllBiome,
            WaterBrushType selectedWaterType = WaterBrushType.River)
        {
            switch (mode)
            {
                case PaintToolMode.HeightRaise:
                    return new Color(0.40f, 0.94f, 0.56f, 1f);
                case PaintToolMode.HeightLower:
                    return new Color(0.98f, 0.52f, 0.36f, 1f);
                case PaintToolMode.HeightFlatten:
                    return new Color(0.36f, 0.88f, 0.96f, 1f);
                case PaintToolMode.HeightSmooth:
                    return new Color(0.64f, 0.78f, 1.00f, 1f);
                case PaintToolMode.BiomePaint:
                {
                    var biome = BiomeCatalog.GetBiome(selectedBiome).AccentColor;
                    // The accent colour's components are divided by 255, so they are read as 0–255
                    // byte values.
                    return UiTheme.Lighten(new Color(biome.R / 255f, biome.G / 255f, biome.B / 255f, 1f), 0.14f);
                }
                case PaintToolMode.BiomeErase:
                    return new Color(0.86f, 0.88f, 0.94f, 1f);
                case PaintToolMode.RoadPaint:
                    return UiTheme.Gold;
                case PaintToolMode.RoadErase:
                    return new Color(0.96f, 0.38f, 0.38f, 1f);
                case PaintToolMode.WaterPaint:
                    switch (selectedWaterType)
                    {
                        case WaterBrushType.Stream: return new Color(0.44f, 0.92f, 1.00f, 1f);
                        case WaterBrushType.Lake:   return new Color(0.16f, 0.48f, 0.96f, 1f);
                        default:                    return new Color(0.20f, 0.74f, 1.00f, 1f);
                    }
                case PaintToolMode.WaterErase:
                    return new Color(0.95f, 0.72f, 0.40f, 1f);
                case PaintToolMode.PropPaint:
                {
                    var category = PropCatalog.GetCategoryPreviewColor(selectedPropCategory);
                    return UiTheme.Lighten(new Color(category.R / 255f, category.G / 255f, category.B / 255f, 1f), 0.18f);
                }
                case PaintToolMode.PropErase:
                    return new Color(0.96f, 0.42f, 0.46f, 1f);
                default:
                    return UiTheme.TextSecondary;
            }
        }

        public void SetZoom(float zoom)
        {
            SetZoomInternal(zoom, null);
        }

        /// <summary>
        /// A 0.04 tolerance skips a stop the zoom is already close to: at 1.22, stop 1.25 is not
        /// above 1.26, so the zoom goes to 1.50.
        /// </summary>
        public void ZoomIn()
        {
            for (int i = 0; i < ZoomButtonStops.Length; i++)
            {
                if (ZoomButtonStops[i] > _zoom + 0.04f)
                {
                    SetZoomInternal(ZoomButtonStops[i], null);
                    return;
                }
            }
            SetZoomInternal(MaxZoom, null);
        }

        /// <summary>
        /// Mirrors ZoomIn: at 3.00 the largest stop below 2.96 is 2.50. Below every stop it falls
        /// back to MinZoom, which is then ignored if already there.
        /// </summary>
        public void ZoomOut()
        {
            for (int i = ZoomButtonStops.Length - 1; i >= 0; i--)
            {
                if (ZoomButtonStops[i] < _zoom - 0.04f)
                {
                    SetZoomInternal(ZoomButtonStops[i], null);
                    return;
                }
            }
            SetZoomInternal(MinZoom, null);
        }

        public void ResetView()
        {
            EnsureInitialized();
            // Only a real zoom change raises OnZoomChanged; a pan-only reset updates the view
            // silently.
            bool changed = Mathf.Abs(_zoom - 1f) > 0.001f;
            _zoom = 1f;
            _panOffset = Vector2.zero;
            RefreshMapTransform();
            if (changed) OnZoomChanged?.Invoke(_zoom);
        }

        // -- IPointer* --------------------------------------------------------

        public void OnPointerEnter(PointerEventData eventData)
        {
            EnsureInitialized();
            _isPointerInside = true;
            // Enter events carry enterEventCamera; the press camera is only a fallback.
            _lastEventCamera = eventData.enterEventCamera ?? eventData.pressEventCamera;
            UpdateHoverFromScreenPoint(eventData.position, _lastEventCamera);
        }

        public void OnPointerMove(PointerEventData eventData)
        {
            EnsureInitialized();
            _isPointerInside = true;
            _lastEventCamera = eventData.enterEventCamera ?? eventData.pressEventCamera;
            UpdateHoverFromScreenPoint(eventData.position, _lastEventCamera);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _isPointerInside = false;
            // During a stroke the hover cell is kept, so the overlay keeps tracking the clamped
            // drag; OnPointerUp clears it later.
            if (!_isPainting)
            {
                ClearHoverState();
            }
        }

        public void OnScroll(PointerEventData eventData)
        {
            EnsureInitialized();
            float scrollY = eventData.scrollDelta.y;
            if (Mathf.Abs(scrollY) < 0.001f) return;

            var cam = eventData.enterEventCamera ?? eventData.pressEventCamera;
            _lastEventCamera = cam;
            // Each wheel event scales by 1.2 whatever its magnitude: 1.0 goes to 1.2, then 1.44,
            // until clamped to 1–10.
            float factor = scrollY > 0f ? 1.20f : (1f / 1.20f);
            float targetZoom = Mathf.Clamp(_zoom * factor, MinZoom, MaxZoom);

            Vector2 anchor = default;
            bool hasAnchor = RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _viewportRect, eventData.position, cam, out anchor);

            // Passing the cursor position keeps the map point under it fixed while zooming;
            // without a local point the zoom centres on the viewport instead.
            SetZoomInternal(targetZoom, hasAnchor ? (Vector2?)anchor : null);
            UpdateHoverFromScreenPoint(eventData.position, cam);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            EnsureInitialized();
            var cam = eventData.pressEventCamera ?? eventData.enterEventCamera;
            _lastEventCamera = cam;

            // Right and middle always pan; left pans only when no paint tool is active.
            bool wantsPan = eventData.button == PointerEventData.InputButton.Right
                         || eventData.button == PointerEventData.InputButton.Middle
                         || (eventData.button == PointerEventData.InputButton.Left && _activeTool == PaintToolMode.None);
            if (wantsPan)
            {
                // A press whose point cannot be projected into the viewport is still consumed and
                // does not fall through to painting.
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_viewportRect, eventData.position, cam, out var localPoint))
                {
                    _isPanning = true;
                    _panButton = eventData.button;
                    _panStartPointerLocal = localPoint;
                    _panStartOffset = _panOffset;
                }
                return;
            }

            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (_activeTool == PaintToolMode.None) return;

            // With clampToBounds false a stroke starts only on a cell inside the visible map,
            // never on the letterbox margin or outside the viewport.
            if (TryScreenToGridCell(eventData.position, cam, clampToBounds: false, out int gx, out int gz))
            {
                SetHoverCell(gx, gz, true);
                _isPainting = true;
                _lastPaintX = gx;
                _lastPaintZ = gz;
                OnStrokeBegin?.Invoke(gx, gz);
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            EnsureInitialized();
            var cam = eventData.pressEventCamera ?? eventData.enterEventCamera;
            _lastEventCamera = cam;

            // The pan is absolute: start offset plus the pointer's total movement since the press,
            // so rounding never builds up across drag events.
            if (_isPanning && eventData.button == _panButton)
            {
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_viewportRect, eventData.position, cam, out var localPoint))
                {
                    Vector2 delta = localPoint - _panStartPointerLocal;
                    _panOffset = ClampPanOffset(_panStartOffset + delta);
                    ApplyMapContainerRect();
                    UpdateHoverFromScreenPoint(eventData.position, cam);
                }
                return;
            }

            if (!_isPainting)
            {
                return;
            }
            if (eventData.button != PointerEventData.InputButton.Left) return;

            // Clamping lets a drag that leaves the map keep painting along the nearest edge cell
            // instead of stopping the stroke.
            if (TryScreenToGridCell(eventData.position, cam, clampToBounds: true, out int gx, out int gz))
            {
                SetHoverCell(gx, gz, true);
                // Repeated drag events inside the same cell raise nothing; each segment spans two
                // different cells.
                if (gx != _lastPaintX || gz != _lastPaintZ)
                {
                    int prevX = _lastPaintX;
                    int prevZ = _lastPaintZ;
                    _lastPaintX = gx;
                    _lastPaintZ = gz;
                    OnStrokeSegment?.Invoke(prevX, prevZ, gx, gz);
                }
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            // Releasing a button other than the one that began the pan leaves the pan running;
            // Update also ends it if that button is released elsewhere.
            if (_isPanning && eventData.button == _panButton)
            {
                _isPanning = false;
            }

            if (!_isPainting || eventData.button != PointerEventData.InputButton.Left) return;
            EndStrokeIfActive();

            // The pointer left during the stroke, and the hover was kept alive for it, so it is
            // dropped now.
            if (!_isPointerInside)
            {
                ClearHoverState();
            }
        }

        // -- Internals --------------------------------------------------------

        private void EndStrokeIfActive()
        {
            // Guarding on _isPainting keeps OnStrokeEnd to at most one call per stroke, even
            // though OnDisable, Update and OnPointerUp all call this.
            if (!_isPainting) return;
            _isPainting = false;
            _lastPaintX = -1;
            _lastPaintZ = -1;
            OnStrokeEnd?.Invoke();
        }

        private void SetZoomInternal(float requestedZoom, Vector2? viewportFocusLocal)
        {
            EnsureInitialized();

            float oldZoom = _zoom;
            float newZoom = Mathf.Clamp(requestedZoom, MinZoom, MaxZoom);
            // Changes under 0.0005, including requests clamped back to the current zoom, are
            // ignored and raise no event.
            if (Mathf.Abs(newZoom - oldZoom) < 0.0005f) return;

            if (viewportFocusLocal.HasValue)
            {
                var focusLocal = viewportFocusLocal.Value;
                float ratio = newZoom / Mathf.Max(0.01f, oldZoom);
                // Scales the focus-to-centre vector by the zoom ratio. Example: focus (100,0), pan
                // 0, zoom 1→2 gives pan 100 − 100·2 = −100, so the map point that sat 100 units
                // right of centre stays under the cursor.
                _panOffset = focusLocal - (focusLocal - _panOffset) * ratio;
            }
            else
            {
                float ratio = newZoom / Mathf.Max(0.01f, oldZoom);
                // Scaling the offset alone keeps the map point at the viewport centre in place.
                _panOffset *= ratio;
            }

            _zoom = newZoom;
            // The refresh clamps the new pan to the limits of the new zoom.
            RefreshMapTransform();
            OnZoomChanged?.Invoke(_zoom);
        }

        private void RefreshMapTransform()
        {
            if (_viewportRect == null || _mapContainer == null) return;

            var viewportSize = _viewportRect.rect.size;
            _lastViewportSize = viewportSize;

            // Leaves 8 units of margin on each side, with a 32-unit minimum. Example: an 800×500
            // viewport with a 64×32 grid gives 784×484 available; 1.62 is below aspect 2, so the
            // base size is 784×392.
            float availW = Mathf.Max(32f, viewportSize.x - 16f);
            float availH = Mathf.Max(32f, viewportSize.y - 16f);
            float aspect = (float)_gridW / Mathf.Max(1, _gridD);

            if (availW / availH > aspect)
            {
                _baseMapSize = new Vector2(availH * aspect, availH);
            }
            else
            {
                _baseMapSize = new Vector2(availW, availW / aspect);
            }

            // Pan is re-clamped here because a smaller viewport or base size shrinks the allowed
            // range.
            _panOffset = ClampPanOffset(_panOffset);
            ApplyMapContainerRect();
            UpdateBrushVisuals();
        }

        private void ApplyMapContainerRect()
        {
            if (_mapContainer == null) return;
            _mapContainer.sizeDelta = _baseMapSize * _zoom;
            _mapContainer.anchoredPosition = _panOffset;
        }

        /// <summary>
        /// Allows pan only on an axis where the scaled map is larger than the viewport, plus 24
        /// units of slack. Example: 1568 wide in an 800 viewport allows ±(384 + 24) = ±408; a map
        /// that fits is locked at 0.
        /// </summary>
        private Vector2 ClampPanOffset(Vector2 rawOffset)
        {
            if (_viewportRect == null) return Vector2.zero;

            var viewport = _viewportRect.rect;
            var scaled = _baseMapSize * _zoom;
            float overflowX = scaled.x <= viewport.width ? 0f : (scaled.x - viewport.width) * 0.5f + 24f;
            float overflowY = scaled.y <= viewport.height ? 0f : (scaled.y - viewport.height) * 0.5f + 24f;
            return new Vector2(
                Mathf.Clamp(rawOffset.x, -overflowX, overflowX),
                Mathf.Clamp(rawOffset.y, -overflowY, overflowY));
        }

        private bool TryScreenToGridCell(Vector2 screenPos, Camera eventCamera, bool clampToBounds, out int gx, out int gz)
        {
            gx = -1;
            gz = -1;

            if (_mapContainer == null || _gridW <= 0 || _gridD <= 0)
                return false;

            // Hover and stroke start need the point inside the viewport, so parts of a zoomed map
            // clipped by the mask are not hit.
            if (!clampToBounds && _viewportRect != null &&
                !RectTransformUtility.RectangleContainsScreenPoint(_viewportRect, screenPos, eventCamera))
            {
                return false;
            }

            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_mapContainer, screenPos, eventCamera, out var localPos))
                return false;

            var rect = _mapContainer.rect;
            if (rect.width <= 1f || rect.height <= 1f)
                return false;

            // Skips one unit on every side, matching the inset UpdateBrushVisuals uses to place
            // cells. Example: width 402 leaves 400 inner units; 200 units in gives u = 0.5 and
            // cell 16 of 32.
            float innerX = rect.xMin + 1f;
            float innerY = rect.yMin + 1f;
            float innerW = Mathf.Max(1f, rect.width - 2f);
            float innerH = Mathf.Max(1f, rect.height - 2f);

            float u = (localPos.x - innerX) / innerW;
            float v = (localPos.y - innerY) / innerH;

            bool inside = u >= 0f && u <= 1f && v >= 0f && v <= 1f;
            if (!inside && !clampToBounds) return false;

            u = Mathf.Clamp01(u);
            v = Mathf.Clamp01(v);

            // At u = 1 the floor reaches the grid size, so the clamp moves it back to the last
            // cell.
            gx = Mathf.Clamp(Mathf.FloorToInt(u * _gridW), 0, _gridW - 1);
            gz = Mathf.Clamp(Mathf.FloorToInt(v * _gridD), 0, _gridD - 1);
            return true;
        }

        private void UpdateHoverFromScreenPoint(Vector2 screenPos, Camera eventCamera)
        {
            if (TryScreenToGridCell(screenPos, eventCamera, false, out int gx, out int gz))
            {
                SetHoverCell(gx, gz, true);
            }
            else
            {
                ClearHoverState();
            }
        }

        private void SetHoverCell(int gx, int gz, bool isInside)
        {
            // Also counts a move from "no cell" to a valid cell as a change, so listeners get
            // exactly one event for each real transition.
            bool changed = _hasHoverCell != isInside || _hoverGridX != gx || _hoverGridZ != gz;
            _hasHoverCell = isInside;
            // Calling with isInside false stores -1s, matching ClearHoverState.
            _hoverGridX = isInside ? gx : -1;
            _hoverGridZ = isInside ? gz : -1;
            UpdateBrushVisuals();
            if (changed) OnHoverCellChanged?.Invoke(_hoverGridX, _hoverGridZ, _hasHoverCell);
        }

        private void ClearHoverState()
        {
            // Returns early when already cleared, so repeated exits and idle frames outside the
            // map do not re-raise the event.
            if (!_hasHoverCell && _hoverGridX == -1 && _hoverGridZ == -1)
                return;

            _hasHoverCell = false;
            _hoverGridX = -1;
            _hoverGridZ = -1;
            UpdateBrushVisuals();
            OnHoverCellChanged?.Invoke(-1, -1, false);
        }

        private void UpdateBrushVisuals()
        {
            if (_mapContainer == null || _cellHighlightRect == null || _brushCircleRect == null)
                return;

            if (!_hasHoverCell || _hoverGridX < 0 || _hoverGridZ < 0 || _gridW <= 0 || _gridD <= 0)
            {
                _cellHighlightRect.gameObject.SetActive(false);
                _brushCircleRect.gameObject.SetActive(false);
                return;
            }

            // Cell positions use the same 1-unit inset as TryScreenToGridCell, so the highlight
            // lines up with the cell that paint events report.
            var mapSize = _baseMapSize * _zoom;
            float innerW = Mathf.Max(1f, mapSize.x - 2f);
            float innerH = Mathf.Max(1f, mapSize.y - 2f);
            float cellW = innerW / _gridW;
            float cellH = innerH / _gridD;

            // Gives the cell centre as an offset from the container's centre pivot. Example: cell
            // 0 of 32 gives 0.5/32 − 0.5 = −0.484 of the inner width.
            float gx = ((_hoverGridX + 0.5f) / _gridW) - 0.5f;
            float gz = ((_hoverGridZ + 0.5f) / _gridD) - 0.5f;
            var anchorPos = new Vector2(gx * innerW, gz * innerH);

            // The cell square shows in plain hover mode, for single-cell brushes, or once cells
            // are at least 8 units wide; otherwise it would be lost inside the ring.
            bool showCellHighlight = _activeTool == PaintToolMode.None || _brushRadiusCells <= 1.05f || cellW >= 8f;
            _cellHighlightRect.gameObject.SetActive(showCellHighlight);
            if (showCellHighlight)
            {
                _cellHighlightRect.anchoredPosition = anchorPos;
                // A minimum of 3 units keeps the square visible when zoomed out on large grids.
                _cellHighlightRect.sizeDelta = new Vector2(Mathf.Max(3f, cellW), Mathf.Max(3f, cellH));
                if (_cellHighlightImage != null)
                    _cellHighlightImage.color = _activeTool == PaintToolMode.None
                        ? new Color(0.95f, 0.80f, 0.35f, 0.28f)
                        : new Color(_brushColor.r, _brushColor.g, _brushColor.b, 0.16f);
            }

            bool showBrushCircle = _activeTool != PaintToolMode.None;
            _brushCircleRect.gameObject.SetActive(showBrushCircle);
            if (showBrushCircle)
            {
                // Treat radius 1 as hover-only: draw a broad hover ring instead of a giant radius-1 editing reticle.
                float diameterCells = _brushRadiusCells <= 1.05f ? 1.25f : _brushRadiusCells * 2f;
                float diameterX = Mathf.Max(10f, diameterCells * cellW);
                float diameterY = Mathf.Max(10f, diameterCells * cellH);
                _brushCircleRect.anchoredPosition = anchorPos;
                _brushCircleRect.sizeDelta = new Vector2(diameterX, diameterY);
                if (_brushCircleImage != null)
                    _brushCircleImage.color = _brushColor;
            }
        }

        /// <summary>
        /// Builds a white ring mask once, so tinting the RawImage colour recolours it per tool. It
        /// is drawn in radial bands by distance r from the centre, normalised so the edge is 1.
        /// </summary>
        private static Texture2D CreateBrushRingTexture(int size)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "TSTerrainGenerator_BrushCircleTex",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };

            var pixels = new Color32[size * size];
            float center = (size - 1) * 0.5f;
            float norm = 1f / Mathf.Max(1f, center);

            for (int z = 0; z < size; z++)
            {
                float dz = (z - center) * norm;
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - center) * norm;
                    float r = Mathf.Sqrt(dx * dx + dz * dz);
                    int index = z * size + x;

                    // Pixels outside the unit circle are fully transparent, which makes the square
                    // texture look round.
                    if (r > 1f)
                    {
                        pixels[index] = new Color32(0, 0, 0, 0);
                        continue;
                    }

                    // The outer band from 0.95 to 1 is a dark outline, and its alpha falls from
                    // 170 to 0 towards the edge.
                    if (r >= 0.95f)
                    {
                        float inner = 1f - Mathf.InverseLerp(0.95f, 1.0f, r);
                        byte innerAlpha = (byte)Mathf.RoundToInt(170f * inner);
                        pixels[index] = new Color32(16, 18, 24, innerAlpha);
                        continue;
                    }

                    if (r >= 0.86f)
                    {
                        // r is at least 0.86 in this band, so the ratio clamps to 1 and the fill
                        // alpha is always 0.06 here.
                        float fillAlpha = Mathf.Lerp(0.16f, 0.06f, Mathf.Clamp01(r / 0.86f));
                        float edgeIn = Mathf.InverseLerp(0.86f, 0.89f, r);
                        float edgeOut = 1f - Mathf.InverseLerp(0.93f, 0.96f, r);
                        // The ring ramps in from 0.86 to 0.89 and out from 0.93 to 0.96, holding
                        // 0.95 alpha between 0.89 and 0.93.
                        float thick = Mathf.Max(fillAlpha, Mathf.Clamp01(Mathf.Min(edgeIn, edgeOut)) * 0.95f);
                        pixels[index] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(thick * 255f));
                        continue;
                    }

                    // The interior fill falls from 0.16 alpha at the centre to 0.06 at the ring.
                    float centerFade = Mathf.Lerp(0.16f, 0.06f, r / 0.86f);
                    // A small solid dot marks the exact centre cell: full 220 alpha up to 0.03,
                    // fading out by 0.055.
                    if (r <= 0.055f)
                    {
                        float tiny = 1f - Mathf.InverseLerp(0.03f, 0.055f, r);
                        pixels[index] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(220f * tiny));
                    }
                    else
                    {
                        pixels[index] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(centerFade * 255f));
                    }
                }
            }

            texture.SetPixels32(pixels);
            // Uploads the pixels without generating mipmaps and leaves the texture readable.
            texture.Apply(false, false);
            return texture;
        }
    }
}
