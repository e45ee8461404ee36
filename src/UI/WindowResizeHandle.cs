/*
 * Resizes a window from a corner handle, and a press also brings the window to the front.
 * OnBeginDrag snapshots the pointer point in parent space, the window's sizeDelta and its anchored
 * position. Each OnDrag recomputes the size from the total pointer movement since that snapshot
 * instead of accumulating steps. The size is clamped between MinSize and a cap, and the position
 * shifts so the top-left corner stays put.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace TSTerrainGenerator.UI
{
    /// <summary>Bottom-right corner drag handle for resizing a window. The opposite corner stays fixed.</summary>
    public sealed class WindowResizeHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IPointerDownHandler
    {
        public RectTransform TargetWindow;
        public Vector2 MinSize = new Vector2(380, 540);
        public Vector2 MaxSize = new Vector2(720, 1040);
        private RectTransform _parentRect;
        private Vector2 _startPointerLocal;
        private Vector2 _startSize;
        private Vector2 _startPos;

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
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _parentRect, eventData.position, eventData.pressEventCamera, out _startPointerLocal);
            _startSize = TargetWindow.sizeDelta;
            _startPos = TargetWindow.anchoredPosition;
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
            Vector2 delta = localPoint - _startPointerLocal;
            Rect parentRect = _parentRect.rect;

            // The cap is 96% of the parent's width and 94% of its height, limited by MaxSize but
            // never below MinSize. For example, in a 300-wide parent max(380, 288) = 380, so the
            // width stays 380.
            float maxW = Mathf.Min(MaxSize.x, Mathf.Max(MinSize.x, parentRect.width * 0.96f));
            float maxH = Mathf.Min(MaxSize.y, Mathf.Max(MinSize.y, parentRect.height * 0.94f));

            float newW = Mathf.Clamp(_startSize.x + delta.x, MinSize.x, maxW);
            // Pointer y grows upward, so dragging down gives a negative delta.y, and subtracting
            // it makes the window taller.
            float newH = Mathf.Clamp(_startSize.y - delta.y, MinSize.y, maxH);

            // Keep the top-left corner anchored: grow/shrink towards bottom-right.
            float actualDeltaW = newW - _startSize.x;
            // The clamped change is used instead of the raw pointer delta, so a window at its
            // limit stops moving. For example, 400x600 dragged by (+50, -80) becomes 450x680, and
            // its centre moves by (+25, -40).
            float actualDeltaH = newH - _startSize.y;

            TargetWindow.sizeDelta = new Vector2(newW, newH);
            // Window pivot is (0.5, 0.5), so moving the anchored position by half the extra size keeps the top-left still.
            TargetWindow.anchoredPosition = new Vector2(
                _startPos.x + actualDeltaW * 0.5f,
                _startPos.y - actualDeltaH * 0.5f);
        }
    }
}
