/*
 * Builds the settings window's controls entirely in code. Every builder starts from CreateRect,
 * which makes a RectTransform object under a parent. Builders then layer components through
 * AddBackground, AddBorder, SetLayout and the layout-group helpers, each of which fetches a
 * component already on the object before adding one. Composite builders (CreateButton,
 * CreateLabeledSlider, CreateInputField, CreateVerticalScrollView, CreateCard) wire child objects
 * into Unity UI components and return handles, so callers can read values or restyle later.
 * Colours and fonts come from UiTheme, and ApplyButtonColor can be called repeatedly because it
 * skips the write when the button already holds the block it would set.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Bounce.Unmanaged;
using GameObject = UnityEngine.GameObject;
using Image = UnityEngine.UI.Image;
using Slider = UnityEngine.UI.Slider;
using TMPro;

namespace TSTerrainGenerator.UI
{
    /// <summary>Lightweight value holder for a fully constructed styled button.</summary>
    public sealed class StyledButton
    {
        /// <summary>
        /// Root object carrying the Button and its Image; callers size it through FixSize or
        /// SetLayout.
        /// </summary>
        public GameObject GameObject;
        public Button Button;
        /// <summary>
        /// The Image the Button tints. It is created white, so the ColorBlock tint alone decides
        /// the colour shown.
        /// </summary>
        public Image Background;
        public TextMeshProUGUI Label;
    }

    /// <summary>Holds references to a complete labeled slider control so the caller can read values.</summary>
    public sealed class LabeledSliderControl
    {
        /// <summary>
        /// Outer row, whose LayoutElement fixes its height at 36.
        /// </summary>
        public GameObject Root;
        public TextMeshProUGUI TitleLabel;
        /// <summary>
        /// Rewritten by the slider's listener on every value change, so text set here directly is
        /// replaced at the next change.
        /// </summary>
        public TextMeshProUGUI ValueLabel;
        /// <summary>
        /// Assigning Slider.value runs the listener that refreshes ValueLabel and calls the
        /// caller's callback; SetValueWithoutNotify skips both.
        /// </summary>
        public Slider Slider;
    }

    /// <summary>Builds all UI elements for the Terrain Settings window from code.</summary>
    public static class UiFactory
    {
        /// <summary>
        /// Parent may be null, which leaves the object at scene root. SetParent with
        /// worldPositionStays false keeps local values rather than compensating for the parent's
        /// transform. Scale and rotation are then forced to identity, so the new child starts
        /// unscaled and unrotated relative to its parent.
        /// </summary>
        public static RectTransform CreateRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = go.GetComponent<RectTransform>();
            if (parent != null) rect.SetParent(parent, false);
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
            return rect;
        }

        /// <summary>
        /// Anchors the rect to all four corners of its parent and treats the arguments as insets.
        /// For example, Stretch(rt, 5, 1, 5, 1) sets offsetMin (5,1) and offsetMax (-5,-1), giving
        /// a rect 10 narrower and 2 shorter than its parent.
        /// </summary>
        public static void Stretch(RectTransform rt, float left = 0f, float bottom = 0f, float right = 0f, float top = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
        }

        /// <summary>
        /// Reuses an Image already on the object, so a second call only recolours it. Passing
        /// raycastTarget false lets clicks pass through to what lies beneath.
        /// </summary>
        public static Image AddBackground(GameObject go, Color color, bool raycastTarget = true, bool useSliced = false)
        {
            var img = go.GetComponent<Image>() ?? go.AddComponent<Image>();
            if (useSliced) img.type = Image.Type.Sliced;
            img.color = color;
            img.raycastTarget = raycastTarget;
            return img;
        }

        /// <summary>Adds a 1px outline to a graphic using UI.Outline (no sprite needed).</summary>
        public static Outline AddBorder(GameObject go, Color color, float thickness = 1f)
        {
            // Outline draws the graphic four times, offset by plus and minus effectDistance on
            // each axis, so (t, -t) rings it by t on every side. With useGraphicAlpha on, a faded
            // graphic fades its border too.
            var outline = go.GetComponent<Outline>() ?? go.AddComponent<Outline>();
            outline.effectColor = color;
            outline.effectDistance = new Vector2(thickness, -thickness);
            outline.useGraphicAlpha = true;
            return outline;
        }

        /// <summary>
        /// A negative argument means "leave as is": only non-negative values are written. Callers
        /// therefore set a subset by named arguments and earlier settings survive. The -1 defaults
        /// match LayoutElement's own "unset" value.
        /// </summary>
        public static LayoutElement SetLayout(GameObject go, float minWidth = -1f, float preferredWidth = -1f, float flexibleWidth = -1f,
            float minHeight = -1f, float preferredHeight = -1f, float flexibleHeight = -1f)
        {
            var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            if (minWidth >= 0f) le.minWidth = minWidth;
            if (preferredWidth >= 0f) le.preferredWidth = preferredWidth;
            if (flexibleWidth >= 0f) le.flexibleWidth = flexibleWidth;
            if (minHeight >= 0f) le.minHeight = minHeight;
            if (preferredHeight >= 0f) le.preferredHeight = preferredHeight;
            if (flexibleHeight >= 0f) le.flexibleHeight = flexibleHeight;
            return le;
        }

        /// <summary>Sets a fixed height on a GameObject's LayoutElement.</summary>
        public static LayoutElement FixHeight(GameObject go, float height)
            => SetLayout(go, -1f, -1f, -1f, height, height, 0f);

        /// <summary>Sets a fixed width on a GameObject's LayoutElement.</summary>
        public static LayoutElement FixWidth(GameObject go, float width)
            => SetLayout(go, width, width, 0f, -1f, -1f, -1f);

        /// <summary>Sets fixed width and height on a GameObject's LayoutElement.</summary>
        public static LayoutElement FixSize(GameObject go, float width, float height)
            => SetLayout(go, width, width, 0f, height, height, 0f);

        /// <summary>
        /// childControlWidth and childControlHeight are always on, so the group sizes children from
        /// their LayoutElement min, preferred and flexible values, not from their rect sizes. That
        /// is why builders pair children with FixHeight, FixSize or SetLayout. A null padding
        /// becomes zero.
        /// </summary>
        public static HorizontalLayoutGroup AddHorizontalLayout(GameObject go, float spacing = 4f, RectOffset padding = null,
            TextAnchor childAlignment = TextAnchor.MiddleLeft, bool childForceExpandWidth = false, bool childForceExpandHeight = false, bool childControlWidth = true)
        {
            var layout = go.GetComponent<HorizontalLayoutGroup>() ?? go.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = spacing;
            layout.padding = padding ?? new RectOffset(0, 0, 0, 0);
            layout.childAlignment = childAlignment;
            layout.childControlWidth = childControlWidth;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = childForceExpandWidth;
            layout.childForceExpandHeight = childForceExpandHeight;
            return layout;
        }

        /// <summary>
        /// Matches the horizontal helper except for its defaults: children are stretched to full
        /// width unless expandWidth is false.
        /// </summary>
        public static VerticalLayoutGroup AddVerticalLayout(GameObject go, float spacing = 4f, RectOffset padding = null,
            TextAnchor childAlignment = TextAnchor.UpperLeft, bool childForceExpandWidth = true, bool childForceExpandHeight = false, bool childControlWidth = true)
        {
            var layout = go.GetComponent<VerticalLayoutGroup>() ?? go.AddComponent<VerticalLayoutGroup>();
            layout.spacing = spacing;
            layout.padding = padding ?? new RectOffset(0, 0, 0, 0);
            layout.childAlignment = childAlignment;
            layout.childControlWidth = childControlWidth;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = childForceExpandWidth;
            layout.childForceExpandHeight = childForceExpandHeight;
            return layout;
        }

        /// <summary>
        /// Wrapping and overflow change together. With wrap on, text wraps and may spill past the
        /// rect. With wrap off, it stays on one line and is trimmed with an ellipsis. A null text
        /// becomes empty.
        /// </summary>
        public static TextMeshProUGUI CreateLabel(Transform parent, string text, float size, Color color,
            bool bold = false, TextAlignmentOptions alignment = TextAlignmentOptions.Left, bool wrap = true, string name = "Label", string styleCategory = null)
        {
            var go = CreateRect(name, parent).gameObject;
            var tmp = go.AddComponent<TextMeshProUGUI>();
            // Use bold variant for headers/labels; regular variant otherwise.
            tmp.font = bold ? UiTheme.BoldFont : UiTheme.RegularFont;
            tmp.text = text ?? string.Empty;
            tmp.fontSize = size;
            tmp.color = color;
            tmp.alignment = alignment;
            tmp.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            tmp.overflowMode = wrap ? TextOverflowModes.Overflow : TextOverflowModes.Ellipsis;
            // Labels never take raycasts, so text over a button or track does not block clicks
            // meant for it.
            tmp.raycastTarget = false;
            return tmp;
        }

        /// <summary>
        /// Builds a tinted button with a stretched, non-wrapping text child and returns every part
        /// in a StyledButton.
        /// </summary>
        public static StyledButton CreateButton(Transform parent, string text, Color backgroundColor, Color textColor,
            float fontSize, Action onClick, bool bold = false, TextAlignmentOptions textAlignment = TextAlignmentOptions.Center,
            string name = "Button")
        {
            var rootRect = CreateRect(name, parent);
            // White base colour, because ColorTint multiplies the graphic's colour by the
            // ColorBlock entry; any other base would skew every state colour.
            var image = AddBackground(rootRect.gameObject, Color.white, true);
            var button = rootRect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.transition = Selectable.Transition.ColorTint;
            // forceInstant bypasses the early return, so a new button always receives the full
            // block and an immediate tint.
            ApplyButtonColor(button, backgroundColor, forceInstant: true);
            var nav = button.navigation;
            // Navigation None keeps keyboard or gamepad arrows from moving selection onto the
            // button.
            nav.mode = Navigation.Mode.None;
            button.navigation = nav;
            // A null onClick gives a button that only shows hover and press tints.
            if (onClick != null) button.onClick.AddListener(() => onClick());
            var label = CreateLabel(rootRect, text, fontSize, textColor, bold, textAlignment, wrap: false, name: "Text");
            // Insets the text 5 px at the sides and 1 px top and bottom; with wrapping off, long
            // captions end in an ellipsis.
            Stretch(label.rectTransform, 5f, 1f, 5f, 1f);
            return new StyledButton { GameObject = rootRect.gameObject, Button = button, Background = image, Label = label };
        }

        /// <summary>Applies base / hover / pressed / disabled colors + smooth transition to a Button.</summary>
        public static void ApplyButtonColor(Button btn, Color baseColor, bool forceInstant = false, bool animate = true)
        {
            forceInstant |= !animate;
            // A null button is ignored.
            if (btn == null) return;

            // Bail if colors are already what we'd set — avoids writing back to the Button every frame.
            var current = btn.colors;
            // Returns early only when the button already holds what this method writes: a normal
            // colour within 0.002 per channel, multiplier 1 and fade 0.07. Only normalColor is
            // compared among the colours.
            if (!forceInstant && ColorsNearlyEqual(current.normalColor, baseColor) &&
                Mathf.Abs(current.colorMultiplier - 1f) < 0.001f &&
                Mathf.Abs(current.fadeDuration - 0.07f) < 0.001f)
            {
                return;
            }

            // Scales RGB to 65% and fixes alpha at 0.55 whatever the base alpha. For example,
            // (0.4, 0.2, 0.1, 1) becomes (0.26, 0.13, 0.065, 0.55).
            var disabledColor = new Color(baseColor.r * 0.65f, baseColor.g * 0.65f, baseColor.b * 0.65f, 0.55f);

            btn.colors = new ColorBlock
            {
                normalColor      = baseColor,
                highlightedColor = UiTheme.Lighten(baseColor, 0.08f),
                pressedColor     = UiTheme.Darken(baseColor, 0.06f),
                selectedColor    = baseColor,
                disabledColor    = disabledColor,
                colorMultiplier  = 1f,
                fadeDuration     = 0.07f
            };

            // Pushes the new colour onto the graphic with zero duration, so a recolour appears at
            // once instead of over the 0.07 s fade. A non-interactable button gets the disabled
            // colour.
            if (btn.targetGraphic != null)
            {
                var target = btn.interactable ? baseColor : disabledColor;
                if (btn.targetGraphic.canvasRenderer != null)
                    btn.targetGraphic.canvasRenderer.SetColor(target);
                btn.targetGraphic.CrossFadeColor(target, 0f, true, true);
            }
        }

        private static bool ColorsNearlyEqual(Color a, Color b)
        {
            // A tolerance of 0.002 per channel is about half of one 8-bit step (1/255 ≈ 0.0039),
            // so colours that round to the same byte still count as equal.
            const float eps = 0.002f;
            return Mathf.Abs(a.r - b.r) < eps
                && Mathf.Abs(a.g - b.g) < eps
                && Mathf.Abs(a.b - b.b) < eps
                && Mathf.Abs(a.a - b.a) < eps;
        }

        /// <summary>
        /// Builds a two-row control: title and formatted value on top, then minus button, track and
        /// plus button. Children are laid out in creation order, so the minus button must be
        /// created before the slider host and the plus button after it.
        /// </summary>
        public static LabeledSliderControl CreateLabeledSlider(Transform parent, string title, float minValue, float maxValue,
            float initialValue, bool wholeNumbers, Func<float, string> formatter, Action<float> onValue, float snapStep = 0f)
        {
            var rootRect = CreateRect("SliderRow", parent);
            // Two-row layout: title+value on top, then [−] [── track ──] [+] below.
            AddVerticalLayout(rootRect.gameObject, spacing: 2f, padding: new RectOffset(0, 0, 1, 2), childAlignment: TextAnchor.UpperLeft, childForceExpandWidth: true);
            FixHeight(rootRect.gameObject, 36f);

            // ── Top row: label + value ────────────────────────────────────
            var headerRow = CreateRect("Header", rootRect);
            AddHorizontalLayout(headerRow.gameObject, spacing: 4f, childAlignment: TextAnchor.MiddleLeft);
            FixHeight(headerRow.gameObject, 16f);

            var titleLabel = CreateLabel(headerRow, title, 11.5f, UiTheme.TextSecondary, false, TextAlignmentOptions.Left, false, "Title");
            SetLayout(titleLabel.gameObject, flexibleWidth: 1f, minHeight: 16f, preferredHeight: 16f, flexibleHeight: 0f);

            // Without a formatter, "0.##" drops trailing zeros: 2.5 shows "2.5", 3 shows "3" and
            // 1.237 shows "1.24".
            string valueText = formatter != null ? formatter(initialValue) : initialValue.ToString("0.##");
            var valLbl = CreateLabel(headerRow, valueText, 11.5f, UiTheme.Gold, bold: true, TextAlignmentOptions.Right, false, "Value");
            // The value label takes 86 to 112 px and no flexible width, so the title absorbs the
            // rest of the row.
            SetLayout(valLbl.gameObject, minWidth: 86f, preferredWidth: 112f, flexibleWidth: 0f, minHeight: 16f, preferredHeight: 16f, flexibleHeight: 0f);

            // ── Bottom row: [−] [slider] [+] ──────────────────────────────
            // Track row holds: −  |  Slider (flex)  |  +
            var trackRow = CreateRect("TrackRow", rootRect);
            AddHorizontalLayout(trackRow.gameObject, spacing: 4f, childAlignment: TextAnchor.MiddleCenter);
            FixHeight(trackRow.gameObject, 16f);

            // Nudge step: explicit StepSize wins; otherwise default sensibly for whole vs. continuous.
            float nudgeStep = snapStep > 0f ? snapStep : (wholeNumbers ? 1f : Mathf.Max(0.01f, (maxValue - minValue) * 0.02f));

            Slider slider = null; // forward-declare so the lambdas can capture
            // The handler checks for null because the slider is assigned later. Each press clamps
            // to the range and assigns value, which fires onValueChanged. Example: with no
            // snapStep on a continuous 0–50 range, the step is max(0.01, 50 × 0.02) = 1; on 0–0.3
            // it is max(0.01, 0.006) = 0.01.
            var decrBtn = CreateButton(trackRow, "−", UiTheme.BtnSubtle, UiTheme.TextSecondary, 11f,
                () => { if (slider != null) slider.value = Mathf.Clamp(slider.value - nudgeStep, slider.minValue, slider.maxValue); },
                bold: true, name: "MinusBtn");
            FixSize(decrBtn.GameObject, 18f, 15f);

            var sliderHost = CreateRect("Slider", trackRow);
            SetLayout(sliderHost.gameObject, flexibleWidth: 1f, minHeight: 16f, preferredHeight: 16f, flexibleHeight: 0f);
            // Track bar
            var bgRect = CreateRect("Background", sliderHost);
            // The track fills the middle half of the host's height and is inset 2 px at each end.
            // The fill area sits a further 1 px inside on each side so the fill stays inside the
            // track's border.
            bgRect.anchorMin = new Vector2(0f, 0.25f);
            bgRect.anchorMax = new Vector2(1f, 0.75f);
            bgRect.offsetMin = new Vector2(2f, 0f);
            bgRect.offsetMax = new Vector2(-2f, 0f);
            AddBackground(bgRect.gameObject, UiTheme.InputBg, true);
            AddBorder(bgRect.gameObject, UiTheme.BorderSubtle, 1f);

            var fillArea = CreateRect("Fill Area", sliderHost);
            fillArea.anchorMin = new Vector2(0f, 0.25f);
            fillArea.anchorMax = new Vector2(1f, 0.75f);
            fillArea.offsetMin = new Vector2(3f, 1f);
            fillArea.offsetMax = new Vector2(-3f, -1f);

            var fillRect = CreateRect("Fill", fillArea);
            Stretch(fillRect, 0f, 0f, 0f, 0f);
            // The fill does not take raycasts, so clicks on it reach the Slider on the host.
            AddBackground(fillRect.gameObject, new Color(0.78f, 0.60f, 0.26f, 0.88f), false);

            var handleSlideArea = CreateRect("Handle Slide Area", sliderHost);
            handleSlideArea.anchorMin = new Vector2(0f, 0.12f);
            handleSlideArea.anchorMax = new Vector2(1f, 0.88f);
            handleSlideArea.offsetMin = new Vector2(6f, 0f);
            // The 6 px inset keeps the handle's 5 px half-width inside the host when the value
            // sits at either end of the range.
            handleSlideArea.offsetMax = new Vector2(-6f, 0f);

            var handleRect = CreateRect("Handle", handleSlideArea);
            handleRect.sizeDelta = new Vector2(10f, 0f);
            var handleImage = AddBackground(handleRect.gameObject, UiTheme.Gold, true);
            AddBorder(handleRect.gameObject, new Color(0.10f, 0.12f, 0.16f, 1f), 1f);

            // The Slider is added after its child rects exist so fillRect and handleRect can be
            // assigned. wholeNumbers and the range are set before the value, so the initial value
            // is clamped, and rounded if whole, to the final range rather than the default 0–1.
            // SetValueWithoutNotify keeps construction from reporting a change.
            slider = sliderHost.gameObject.AddComponent<Slider>();
            slider.fillRect = fillRect;
            slider.handleRect = handleRect;
            slider.targetGraphic = handleImage;
            slider.direction = Slider.Direction.LeftToRight;
            slider.wholeNumbers = wholeNumbers;
            slider.minValue = minValue;
            slider.maxValue = maxValue;
            slider.SetValueWithoutNotify(initialValue);

            var navSlider = slider.navigation;
            // Navigation None stops arrow keys from moving this slider while the window has focus
            // elsewhere.
            navSlider.mode = Navigation.Mode.None;
            slider.navigation = navSlider;

            var incrBtn = CreateButton(trackRow, "+", UiTheme.BtnSubtle, UiTheme.TextSecondary, 11f,
                () => { if (slider != null) slider.value = Mathf.Clamp(slider.value + nudgeStep, slider.minValue, slider.maxValue); },
                bold: true, name: "PlusBtn");
            FixSize(incrBtn.GameObject, 18f, 15f);

            // Attached last, after the initial value is set, so building the control never invokes
            // onValueChanged. It reuses the same formatter as the initial text, then forwards the
            // value.
            slider.onValueChanged.AddListener(v =>
            {
                if (formatter != null) valLbl.text = formatter(v);
                else valLbl.text = v.ToString("0.##");
                onValue?.Invoke(v);
            });

            return new LabeledSliderControl { Root = rootRect.gameObject, TitleLabel = titleLabel, ValueLabel = valLbl, Slider = slider };
        }

        /// <summary>
        /// Builds a single- or multi-line TMP input field with a clipped text area, italic
        /// placeholder and gold caret, and returns the TMP_InputField.
        /// </summary>
        public static TMP_InputField CreateInputField(Transform parent, string placeholderText, float fontSize,
            bool multiLine = false, int characterLimit = 0, string name = "InputField")
        {
            var rootRect = CreateRect(name, parent);
            AddBackground(rootRect.gameObject, UiTheme.InputBg, true);
            AddBorder(rootRect.gameObject, UiTheme.BorderSubtle, 1f);

            var viewport = CreateRect("Text Area", rootRect);
            // The text area is inset 6 px at the sides and 2 px top and bottom. RectMask2D clips
            // text scrolled past its edges.
            Stretch(viewport, 6f, 2f, 6f, 2f);
            viewport.gameObject.AddComponent<RectMask2D>();

            var placeholder = CreateLabel(viewport, placeholderText, fontSize, UiTheme.TextMuted, false,
                multiLine ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.Left, multiLine, "Placeholder");
            Stretch(placeholder.rectTransform, 0f, 0f, 0f, 0f);
            // TMP_InputField shows this placeholder only while the field is empty.
            placeholder.fontStyle = FontStyles.Italic;

            var text = CreateLabel(viewport, string.Empty, fontSize, UiTheme.TextPrimary, false,
                multiLine ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.Left, multiLine, "Text");
            Stretch(text.rectTransform, 0f, 0f, 0f, 0f);

            // Added after the viewport, text and placeholder exist so its references can be set in
            // one pass.
            var input = rootRect.gameObject.AddComponent<TMP_InputField>();
            input.textViewport = viewport;
            input.textComponent = text;
            input.placeholder = placeholder;
            input.fontAsset = UiTheme.RegularFont;
            input.pointSize = fontSize;
            // MultiLineNewline lets Enter insert a line break; SingleLine keeps one line.
            input.lineType = multiLine ? TMP_InputField.LineType.MultiLineNewline : TMP_InputField.LineType.SingleLine;
            // A characterLimit of 0 means no limit in TMP_InputField.
            input.characterLimit = characterLimit;
            input.caretColor = UiTheme.Gold;          // override white-on-white caret
            input.customCaretColor = true;
            input.caretWidth = 2;                     // visible caret width
            input.selectionColor = new Color(0.85f, 0.65f, 0.28f, 0.32f);
            input.scrollSensitivity = 20f;
            return input;
        }

        /// <summary>
        /// Returns the ScrollRect and hands back the content rect through contentRect; callers
        /// parent rows there and the content grows to fit them.
        /// </summary>
        public static ScrollRect CreateVerticalScrollView(Transform parent, out RectTransform contentRect, string name = "ScrollView")
        {
            var root = CreateRect(name, parent);

            var scroll = root.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 32f;
            scroll.inertia = true;                 // mouse-wheel impulses glide instead of snapping
            scroll.decelerationRate = 0.135f;      // gentle deceleration; lower = stops sooner

            // Viewport
            var viewport = CreateRect("Viewport", root);
            // Leaves 8 px on the right for the 6 px scrollbar and its 2 px spacing.
            Stretch(viewport, 0f, 0f, 8f, 0f);          // leave right side for scrollbar
            // A nearly invisible background gives the viewport a raycast target, so wheel and drag
            // over empty space still reach the ScrollRect.
            AddBackground(viewport.gameObject, new Color(0f, 0f, 0f, 0.01f), true);
            viewport.gameObject.AddComponent<RectMask2D>();

            // Content
            contentRect = CreateRect("Content", viewport);
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            // Top anchors and a top pivot make the content grow downward from the viewport's top
            // edge as children are added. Horizontal anchors 0–1 with sizeDelta 0 keep it exactly
            // as wide as the viewport.
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.anchoredPosition = Vector2.zero;
            contentRect.sizeDelta = new Vector2(0f, 0f);
            AddVerticalLayout(contentRect.gameObject, spacing: 5f, padding: new RectOffset(4, 4, 4, 8));
            // The fitter sets the content height to the layout group's preferred height; the
            // ScrollRect scrolls only once that exceeds the viewport.
            var fitter = contentRect.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Vertical scrollbar
            var scrollbarRoot = CreateRect("Scrollbar", root);
            scrollbarRoot.anchorMin = new Vector2(1f, 0f);
            scrollbarRoot.anchorMax = new Vector2(1f, 1f);
            scrollbarRoot.pivot = new Vector2(1f, 0.5f);
            scrollbarRoot.sizeDelta = new Vector2(6f, 0f);
            scrollbarRoot.anchoredPosition = new Vector2(-1f, 0f);
            AddBackground(scrollbarRoot.gameObject, new Color(0.08f, 0.09f, 0.12f, 0.7f), true);

            var slidingArea = CreateRect("Sliding Area", scrollbarRoot);
            Stretch(slidingArea, 1f, 2f, 1f, 2f);
            var handle = CreateRect("Handle", slidingArea);
            Stretch(handle, 0f, 0f, 0f, 0f);
            var handleImage = AddBackground(handle.gameObject, new Color(0.35f, 0.40f, 0.52f, 0.9f), true);

            var scrollbar = scrollbarRoot.gameObject.AddComponent<Scrollbar>();
            // BottomToTop makes scrollbar value 1 the top, matching the ScrollRect's
            // verticalNormalizedPosition 1 for top.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.targetGraphic = handleImage;
            scrollbar.handleRect = handle;

            scroll.viewport = viewport;
            scroll.content = contentRect;
            scroll.verticalScrollbar = scrollbar;
            // The scrollbar hides when content fits, and the viewport then widens into its space.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
            scroll.verticalScrollbarSpacing = 2f;

            return scroll;
        }

        /// <summary>
        /// A non-clickable bar whose height is fixed and whose width comes from the parent's layout
        /// group.
        /// </summary>
        public static GameObject CreateDivider(Transform parent, float height = 1f)
        {
            var rect = CreateRect("Divider", parent);
            AddBackground(rect.gameObject, UiTheme.BorderSubtle, raycastTarget: false);
            FixHeight(rect.gameObject, height);
            return rect.gameObject;
        }

        /// <summary>Creates a container with an Image, a border and an auto vertical-stack layout.</summary>
        public static RectTransform CreateCard(Transform parent, Color? bgColor = null, float spacing = 4f, RectOffset padding = null, string name = "Card")
        {
            // The card background ignores raycasts, so only controls inside the card take clicks.
            // Default padding is 8 px at the sides and 6 px top and bottom. Children need
            // LayoutElements, since the vertical group controls their sizes.
            var rect = CreateRect(name, parent);
            AddBackground(rect.gameObject, bgColor ?? UiTheme.CardBg, raycastTarget: false);
            AddBorder(rect.gameObject, UiTheme.BorderSubtle, 1f);
            AddVerticalLayout(rect.gameObject, spacing, padding ?? new RectOffset(8, 8, 6, 6),
                TextAnchor.UpperLeft, childForceExpandWidth: true, childForceExpandHeight: false);
            return rect;
        }
    }
}
