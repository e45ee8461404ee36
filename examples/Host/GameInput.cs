/*
 * The user's input as the host example plays it, shared with tests/Game.cs: finding a control by
 * its label, clicks, keys, window drags and pointer events over the open map.
 */
using System;
using System.Linq;
using TMPro;
using TSTerrainGenerator.UI;
using UnityEngine;
using UnityEngine.EventSystems;

internal static class GameInput
{
    /// <summary>
    /// The active control (under root, if given, and passing the filter) named the label, or whose
    /// own text is it, or whose text or a label beside it contains it.
    /// </summary>
    public static T Find<T>(string label, Component root = null, Func<T, bool> filter = null) where T : Component
    {
        bool Matches(Transform t) => t != null && t.GetComponentsInChildren<TMP_Text>().Any(x => x.text.Contains(label, StringComparison.OrdinalIgnoreCase));
        T[] all = (root ? root.GetComponentsInChildren<T>() : UnityEngine.Object.FindObjectsOfType<T>())
            .Where(c => c.gameObject.activeInHierarchy && (filter == null || filter(c))).ToArray();
        return all.FirstOrDefault(c => c.name == label)
            ?? all.FirstOrDefault(c => c.GetComponentsInChildren<TMP_Text>().Any(x => x.text.Trim() == label))
            ?? all.FirstOrDefault(c => Matches(c.transform))
            ?? all.FirstOrDefault(c => Matches(c.transform.parent))
            ?? all.FirstOrDefault(c => c.transform.parent != null && Matches(c.transform.parent.parent))
            ?? throw new InvalidOperationException($"no {typeof(T).Name} labelled '{label}'");
    }

    public static void Click(GameObject target)
    {
        EventSystem.Dispatch<IPointerClickHandler>(target, new PointerEventData(EventSystem.current), (h, e) => h.OnPointerClick(e));
        Frame.Run();
    }

    /// <summary>Presses the keys together for a frame, then releases them.</summary>
    public static void Key(params KeyCode[] keys)
    {
        foreach (KeyCode k in keys) Frame.Press(k);
        Frame.Run();
        foreach (KeyCode k in keys) Frame.Release(k);
        Frame.Run();
    }

    /// <summary>Pointer down, begin drag and drag by (dx, dy) on a window's move or resize handle.</summary>
    public static void Drag(MonoBehaviour handle, float dx, float dy)
    {
        Vector3 at = handle.transform.position;
        var start = new PointerEventData(EventSystem.current) { position = new Vector2(at.x, at.y) };
        var end = new PointerEventData(EventSystem.current) { position = new Vector2(at.x + dx, at.y + dy) };
        EventSystem.Dispatch<IPointerDownHandler>(handle.gameObject, start, (h, e) => h.OnPointerDown(e));
        EventSystem.Dispatch<IBeginDragHandler>(handle.gameObject, start, (h, e) => h.OnBeginDrag(e));
        EventSystem.Dispatch<IDragHandler>(handle.gameObject, end, (h, e) => h.OnDrag(e));
        Frame.Run();
    }

    /// <summary>
    /// Pointer press, drag, release or wheel over the open map at fractions (u, v) of its width and
    /// depth. The button is held from press to release, as the map's Update expects; right pans.
    /// </summary>
    public static void Map(string action, float u, float v, bool right = false, float scroll = 0f)
    {
        KeyCode button = right ? KeyCode.Mouse1 : KeyCode.Mouse0;
        InteractiveMapCanvas map = OpenMap;
        RectTransform cells = map.GetComponentsInChildren<RectTransform>().First(r => r.name == "MapContainer");
        var e = new PointerEventData(EventSystem.current)
        {
            position = new Vector2(cells.position.x + (cells.rect.xMin + u * cells.rect.width) * cells.lossyScale.x,
                cells.position.y + (cells.rect.yMin + v * cells.rect.height) * cells.lossyScale.y),
            button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left,
            scrollDelta = new Vector2(0f, scroll),
        };
        if (action == "scroll") EventSystem.Dispatch<IScrollHandler>(map.gameObject, e, (h, ev) => h.OnScroll(ev));
        else if (action == "press") { Frame.Press(button); EventSystem.Dispatch<IPointerDownHandler>(map.gameObject, e, (h, ev) => h.OnPointerDown(ev)); }
        else if (action == "drag") EventSystem.Dispatch<IDragHandler>(map.gameObject, e, (h, ev) => h.OnDrag(ev));
        else { Frame.Release(button); EventSystem.Dispatch<IPointerUpHandler>(map.gameObject, e, (h, ev) => h.OnPointerUp(ev)); }
        Frame.Run();
    }

    public static InteractiveMapCanvas OpenMap => UnityEngine.Object.FindObjectsOfType<InteractiveMapCanvas>().Last(m => m.gameObject.activeInHierarchy);
}
