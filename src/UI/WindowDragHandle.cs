/*
 * Moves a window when its handle is dragged and raises it above its siblings on any press.
 * OnBeginDrag records the parent rect and the offset between the window's anchored position and
 * the pointer. OnDrag reapplies that offset to each new pointer point, so the window keeps its
 * grip point instead of jumping to the cursor. Each position is clamped so part of the window
 * stays inside the parent.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace TSTerrainGenerator.UI
{
    /// <summary>Drag any window by its title bar; bring to front on pointer down.</summary>
    public sealed class WindowDragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IPointerDownHandler
    {
        public RectTransform TargetWindow;
        private RectTransform _parentRect;
        private Vector2 _pointerOffset;

        public void OnPointerDown(PointerEventData eventData)
        {
            if (TargetWindow != null)
            {
                TargetWindow.SetAsLastSibling();
            }
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (TargetWindow == null)
            {
                return;
            }
            _parentRect = TargetWindow.parent as RectTransform;
            if (_parentRect == null)
            {
                return;
            }
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _parentRect, eventData.position, eventData.pressEventCamera, out var localPoint))
            {
                // The offset is in parent-local space. For example, a window at (100, 50) pressed
                // at (140, 230) gives (-40, -180).
                _pointerOffset = TargetWindow.anchoredPosition - localPoint;
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (TargetWindow == null || _parentRect == null)
            {
                return;
            }
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _parentRect, eventData.position, eventData.pressEventCamera, out var localPoint))
            {
                return;
            }
            Vector2 target = localPoint + _pointerOffset;

            // Keep a minimum number of px of the title bar inside the parent so the window can never be lost.
            Rect parentRect = _parentRect.rect;
            // rect can still be zero before the first layout pass, so sizeDelta is used then.
            // These values hold the full width and height.
            float halfW = TargetWindow.rect.width > 1f ? TargetWindow.rect.width : TargetWindow.sizeDelta.x;
            float halfH = TargetWindow.rect.height > 1f ? TargetWindow.rect.height : TargetWindow.sizeDelta.y;
            Vector2 size = new Vector2(halfW, halfH);
            Vector2 pivot = TargetWindow.pivot;
            float halfW2 = parentRect.width * 0.5f;
            float halfH2 = parentRect.height * 0.5f;
            float minVisible = Mathf.Min(120f, size.x);
            float minVisibleY = Mathf.Min(44f, size.y);
            // With a 1920x1080 parent and a centred 400-wide window, x is held to ±1040, which
            // leaves at least 120 px on screen. The upper y bound stops the top edge at the
            // parent's top, so the title bar is never pushed above it.
            target.x = Mathf.Clamp(target.x, -halfW2 + minVisible - size.x * (1f - pivot.x), halfW2 - minVisible + size.x * pivot.x);
            target.y = Mathf.Clamp(target.y, -halfH2 + minVisibleY - size.y * (1f - pivot.y), halfH2 - size.y * (1f - pivot.y));
            TargetWindow.anchoredPosition = target;
        }
    }
}
