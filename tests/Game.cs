using System;
using System.Linq;
using BepInEx;
using TMPro;
using TSTerrainGenerator.TaleSpire;
using TSTerrainGenerator.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// The game's part around the plug-in, as the host example plays it: the plug-in is loaded through
/// the BepInEx stand-in, then the login screen, a board, the tab, clicks, keys and the map are
/// driven through the stand-ins. Dispose stops the plug-in and clears the scene for the next test.
/// </summary>
internal sealed class Game : IDisposable
{
    public readonly Plugin Plugin;
    public readonly TextMeshProUGUI Copyright;

    public Game(bool board = true)
    {
        EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();
        Plugin = Chainloader.Load<Plugin>();
        Copyright = new GameObject("Copyright Text").AddComponent<TextMeshProUGUI>();
        Copyright.text = "(c)";
        SceneManager.LoadScene("Login");
        Frame.Run();
        if (board) OpenBoard();
    }

    /// <summary>Loads a board as GM with the game's UI, as the board scene does.</summary>
    public void OpenBoard()
    {
        SceneManager.LoadScene("Board");
        new GameObject("BoardSessionManager").AddComponent<BoardSessionManager>();
        new GameObject("LocalClient").AddComponent<LocalClient>();
        new GameObject("CameraController").AddComponent<CameraController>();
        BoardSessionManager.OpenBoard("Test");
        LocalClient.IsInGmMode = true;
        new GameObject("GUIManager", typeof(RectTransform)).AddComponent<GUIManager>().Build();
        Frame.Run();
    }

    public UIContainerContent Tab => UnityEngine.Object.FindObjectsOfType<UIContainerContent>(true).SingleOrDefault();
    public TerrainGeneratorPanelView Panel => UnityEngine.Object.FindObjectsOfType<TerrainGeneratorPanelView>(true).Single();
    public Board Board => BoardSessionManager.Board;

    /// <summary>Clicks the tab icon, as the game's border container does.</summary>
    public void SelectTab()
    {
        GUIManager.Instance.RightContainer.SelectPanel(Tab);
        Frame.Run();
    }

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++) Frame.Run();
    }

    /// <summary>The active control (under root, if given) whose text is the label, else contains it, else has it beside it.</summary>
    public T Find<T>(string label, Component root = null) where T : Component
    {
        bool Matches(Transform t) => t != null && t.GetComponentsInChildren<TMP_Text>().Any(x => x.text.Contains(label, StringComparison.OrdinalIgnoreCase));
        T[] all = (root ? root.GetComponentsInChildren<T>() : UnityEngine.Object.FindObjectsOfType<T>()).Where(c => c.gameObject.activeInHierarchy).ToArray();
        return all.FirstOrDefault(c => c.GetComponentsInChildren<TMP_Text>().Any(x => x.text.Trim() == label))
            ?? all.FirstOrDefault(c => Matches(c.transform)) ?? all.First(c => Matches(c.transform.parent));
    }

    public void Click(string label, Component root = null)
    {
        GameObject target = Find<Selectable>(label, root).gameObject;
        EventSystem.Dispatch<IPointerClickHandler>(target, new PointerEventData(EventSystem.current), (h, e) => h.OnPointerClick(e));
        Frame.Run();
    }

    public void Type(string label, string text)
    {
        TMP_InputField field = Find<TMP_InputField>(label);
        field.text = text;
        field.DeactivateInputField();
        Frame.Run();
    }

    public void Key(params KeyCode[] keys)
    {
        foreach (KeyCode k in keys) Frame.Press(k);
        Frame.Run();
        foreach (KeyCode k in keys) Frame.Release(k);
        Frame.Run();
    }

    /// <summary>Active texts that contain the part.</summary>
    public string Text(string part) => string.Join("\n", UnityEngine.Object.FindObjectsOfType<TMP_Text>()
        .Where(t => t.gameObject.activeInHierarchy && t.text.Contains(part, StringComparison.OrdinalIgnoreCase)).Select(t => t.text));

    public string Status => string.Join("\n", UnityEngine.Object.FindObjectsOfType<TMP_Text>()
        .Where(t => t.gameObject.activeInHierarchy && t.name.Contains("Status")).Select(t => t.text));

    /// <summary>A pointer event over the open map at fractions (u, v) of its width and depth.</summary>
    public void Map(string action, float u, float v, bool right = false, float scroll = 0f)
    {
        KeyCode button = right ? KeyCode.Mouse1 : KeyCode.Mouse0;
        InteractiveMapCanvas map = UnityEngine.Object.FindObjectsOfType<InteractiveMapCanvas>().Last(m => m.gameObject.activeInHierarchy);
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

    public void Stop()
    {
        UnityEngine.Object.Destroy(Plugin.gameObject);
        Frame.Run();
    }

    public void Dispose()
    {
        if (Plugin) Stop();
        foreach (Transform root in UnityEngine.Object.FindObjectsOfType<Transform>(true).Where(t => t.parent == null))
            UnityEngine.Object.Destroy(root.gameObject);
        BoardSessionManager.LeaveBoard();
        LocalClient.IsInGmMode = false;
        CameraController.ControllerPosition = Vector3.zero;
        BoardNavigationManager.CurrentNorthDirection = 0f;
        Frame.Run();
    }
}
