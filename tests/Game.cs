using System;
using System.IO;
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
/// driven through the stand-ins with the host's GameInput. A game starts from no saved settings
/// unless it keeps them; Dispose stops the plug-in and clears the scene for the next test.
/// </summary>
internal sealed class Game : IDisposable
{
    public readonly Plugin Plugin;
    public readonly TextMeshProUGUI Copyright;

    /// <summary>The plug-in's settings file in the BepInEx config folder.</summary>
    public static string SettingsFile => Path.Combine(Paths.ConfigPath, "com.tsterraingenerator.plugin.json");

    public Game(bool board = true, bool keepSettings = false)
    {
        if (!keepSettings) File.Delete(SettingsFile);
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

    public T Find<T>(string label, Component root = null) where T : Component => GameInput.Find<T>(label, root);

    public void Click(string label, Component root = null) => GameInput.Click(Find<Selectable>(label, root).gameObject);

    public void Type(string label, string text)
    {
        TMP_InputField field = Find<TMP_InputField>(label);
        field.text = text;
        field.DeactivateInputField();
        Frame.Run();
    }

    public void Key(params KeyCode[] keys) => GameInput.Key(keys);

    /// <summary>Active texts that contain the part.</summary>
    public string Text(string part) => string.Join("\n", UnityEngine.Object.FindObjectsOfType<TMP_Text>()
        .Where(t => t.gameObject.activeInHierarchy && t.text.Contains(part, StringComparison.OrdinalIgnoreCase)).Select(t => t.text));

    public string Status => string.Join("\n", UnityEngine.Object.FindObjectsOfType<TMP_Text>()
        .Where(t => t.gameObject.activeInHierarchy && t.name.Contains("Status")).Select(t => t.text));

    /// <summary>A pointer event over the open map at fractions (u, v) of its width and depth.</summary>
    public void Map(string action, float u, float v, bool right = false, float scroll = 0f) => GameInput.Map(action, u, v, right, scroll);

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
