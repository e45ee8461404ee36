using System;
using System.Linq;
using BepInEx;
using Runtime.Scripts;
using TMPro;
using TSTerrainGenerator.TaleSpire;
using TSTerrainGenerator.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>Drives the plug-in from its start through the stand-ins, as the host example does.</summary>
public class PluginJobsTests
{
    private static void Click(string label)
    {
        Button button = UnityEngine.Object.FindObjectsOfType<Button>()
            .First(b => b.gameObject.activeInHierarchy && b.GetComponentInChildren<TMP_Text>()?.text.Contains(label) == true);
        EventSystem.Dispatch<IPointerClickHandler>(button.gameObject, new PointerEventData(EventSystem.current), (h, e) => h.OnPointerClick(e));
        Frame.Run();
    }

    [Fact]
    public void Plugin_StartsMountsGeneratesOnBoardUndoesCopiesHoldsPaintsAndStops()
    {
        EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();
        Plugin plugin = Chainloader.Load<Plugin>();
        TextMeshProUGUI copyright = new GameObject("Copyright Text").AddComponent<TextMeshProUGUI>();
        copyright.text = "(c)";
        SceneManager.LoadScene("Login");
        Frame.Run();
        Assert.True(AppStateManager.UsingCodeInjection);
        Assert.Contains("TSTerrainGenerator", copyright.text);

        SceneManager.LoadScene("Board");
        new GameObject("BoardSessionManager").AddComponent<BoardSessionManager>();
        new GameObject("LocalClient").AddComponent<LocalClient>();
        new GameObject("CameraController").AddComponent<CameraController>();
        BoardSessionManager.OpenBoard("Test");
        LocalClient.IsInGmMode = true;
        new GameObject("GUIManager", typeof(RectTransform)).AddComponent<GUIManager>().Build();
        Frame.Run();
        UIContainerContent tab = UnityEngine.Object.FindObjectsOfType<UIContainerContent>(true).Single();
        GUIManager.Instance.RightContainer.SelectPanel(tab);
        Frame.Run();

        Click("GENERATE ON BOARD");
        for (int i = 0; i < 30; i++) Frame.Run();
        Assert.NotEmpty(BoardSessionManager.Board.Pastes);
        Assert.NotEmpty(BoardSessionManager.Board.Assets);
        Click("Undo");
        Assert.Empty(BoardSessionManager.Board.Assets);
        Click("Slab");
        Assert.StartsWith("```", GUIUtility.systemCopyBuffer);
        Click("Hand");
        Assert.True(SlabBuilderBoardTool.Held.AssetCount > 0);

        Click("Expand / Paint Map");
        Click("Paint Road");
        InteractiveMapCanvas map = UnityEngine.Object.FindObjectsOfType<InteractiveMapCanvas>().Last(m => m.gameObject.activeInHierarchy);
        RectTransform cells = map.GetComponentsInChildren<RectTransform>().First(r => r.name == "MapContainer");
        Vector2 At(float u) => new Vector2(cells.position.x + (cells.rect.xMin + u * cells.rect.width) * cells.lossyScale.x, cells.position.y + (cells.rect.yMin + 0.5f * cells.rect.height) * cells.lossyScale.y);
        EventSystem.Dispatch<IPointerDownHandler>(map.gameObject, new PointerEventData(EventSystem.current) { position = At(0.1f) }, (h, e) => h.OnPointerDown(e));
        EventSystem.Dispatch<IDragHandler>(map.gameObject, new PointerEventData(EventSystem.current) { position = At(0.9f) }, (h, e) => h.OnDrag(e));
        EventSystem.Dispatch<IPointerUpHandler>(map.gameObject, new PointerEventData(EventSystem.current) { position = At(0.9f) }, (h, e) => h.OnPointerUp(e));
        Frame.Run();
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<TMP_Text>(), t => t.text.StartsWith("Roads (") && t.text != "Roads (0)");

        UnityEngine.Object.Destroy(plugin.gameObject);
        Frame.Run();
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<UIContainerContent>(true));
    }
}
