/*
 * Drives the plug-in through the Game helper from start to finish. Each test builds a fresh game,
 * which usually opens a board as GM; it then selects the tab, clicks labelled buttons, types into
 * fields, presses keys or sends map pointer events. It checks the panel's settings and result, the
 * board's pastes and assets, the status text or the clipboard. Persistence tests dispose the first
 * game and build a second with keepSettings, so the saved settings file is read back in. Every
 * game sits in a using, so the scene is emptied before the next test.
 */
using System;
using System.IO;
using System.Linq;
using Runtime.Scripts;
using TMPro;
using TSTerrainGenerator.Core;
using TSTerrainGenerator.TaleSpire;
using TSTerrainGenerator.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

/// <summary>One test per job in shared/JOBS.md, each from the plug-in's start through the stand-ins.</summary>
public class PluginJobsTests
{
    /// <summary>
    /// Settings are read back from the panel's current result, not from its input fields, so each
    /// check sees what the result was built from.
    /// </summary>
    private static TerrainGenSettings Settings(Game game) => game.Panel.CurrentResult.SettingsSnapshot;

    /// <summary>
    /// Placement is spread over frames, so the helper runs a batch of frames after the click; the
    /// later asset-count checks expect thirty to be enough for the default grid.
    /// </summary>
    private static void Generate(Game game, int frames = 30)
    {
        game.Click("⚡ GENERATE ON BOARD");
        game.Frames(frames);
    }

    [Fact]
    public void Start_SetsTheInjectionFlagAndListsTheMod_StopTakesTheEntryOut()
    {
        using var game = new Game(board: false);
        Assert.True(AppStateManager.UsingCodeInjection);
        Assert.Equal("(c)\n\nInstalled Mods:\n<indent=5%>TSTerrainGenerator - 1.0.0</indent>", game.Copyright.text);

        game.Stop();
        // No other mod is listed, so stopping removes the header as well and the original text
        // comes back exactly.
        Assert.Equal("(c)", game.Copyright.text);
    }

    [Fact]
    public void Mount_GmTabTogglesThePanel_EscapeClosesIt_StopRemovesTheTab()
    {
        using var game = new Game();
        UI_BorderContainer dock = GUIManager.Instance.RightContainer;
        // The dock's icon list is rebuilt only on request; the GM check is applied then, as the
        // non-GM request below shows.
        dock.RequestIconUpdate();
        Assert.Contains(game.Tab, dock.Icons);
        Assert.NotNull(game.Tab.Icon);

        game.SelectTab();
        Assert.True(game.Panel.gameObject.activeInHierarchy);
        game.SelectTab();
        Assert.False(game.Panel.gameObject.activeInHierarchy);
        game.SelectTab();
        game.Key(KeyCode.Escape);
        Assert.False(game.Panel.gameObject.activeInHierarchy);

        // Leaving GM mode drops the tab from the dock icons, but the tab object itself remains
        // until the plug-in stops.
        LocalClient.IsInGmMode = false;
        dock.RequestIconUpdate();
        Assert.DoesNotContain(game.Tab, dock.Icons);
        game.Stop();
        Assert.Null(game.Tab);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<TerrainGeneratorPanelView>(true));
    }

    [Fact]
    public void Mount_OnTheConfiguredLeftDockSide()
    {
        using var game = new Game(board: false);
        // Binding the same section and key returns the plug-in's existing config entry; it is
        // changed before OpenBoard because the side is read when the board UI is built.
        game.Plugin.Config.Bind("UI", "DockSide", DockSide.Right).Value = DockSide.Left;
        game.OpenBoard();
        Assert.Same(GUIManager.Instance.LeftContainer, game.Tab.GetComponentInParent<UI_BorderContainer>());
    }

    [Fact]
    public void Panel_DragResizeSeedRandomPresets_AreAppliedAndKeptAfterARestart()
    {
        int seed;
        using (var game = new Game())
        {
            game.SelectTab();
            WindowDragHandle move = UnityEngine.Object.FindObjectsOfType<WindowDragHandle>().First(h => h.gameObject.activeInHierarchy);
            WindowResizeHandle resize = UnityEngine.Object.FindObjectsOfType<WindowResizeHandle>().First(h => h.gameObject.activeInHierarchy);
            Vector2 at = move.TargetWindow.anchoredPosition, size = resize.TargetWindow.sizeDelta;
            GameInput.Drag(move, -120f, 40f);
            Assert.Equal(at + new Vector2(-120f, 40f), move.TargetWindow.anchoredPosition);
            GameInput.Drag(resize, 60f, 80f);
            // Only the width is checked after the resize drag.
            Assert.Equal(size.x + 60f, resize.TargetWindow.sizeDelta.x);

            game.Type("Seed:", "4242");
            Assert.Equal(4242, Settings(game).Seed);
            // Seed text that is not a number is replaced by the absolute value of its string hash.
            game.Type("Seed:", "abc");
            Assert.Equal(Math.Abs("abc".GetHashCode()), Settings(game).Seed);
            game.Click("🎲 Random");
            Assert.NotEqual(Math.Abs("abc".GetHashCode()), Settings(game).Seed);
            // The seed field shows the random seed only after two more frames.
            game.Frames(2);
            Assert.Equal(Settings(game).Seed.ToString(), game.Find<TMP_InputField>("Seed:").text);

            game.Click("Mountains");
            Assert.Equal(ReliefProfile.MountainRidges, Settings(game).Profile);
            game.Click("🌊Water");
            game.Click("Great Lake");
            Assert.Equal(AutoWaterPreset.GreatLake, Settings(game).WaterPreset);
            game.Click("🛣Roads");
            game.Click("Crossroads");
            Assert.Equal(AutoRoadLayout.Crossroads, Settings(game).AutoRoadLayout);
            game.Click("🌲Props");
            game.Click("None");
            Assert.False(Settings(game).EnableProps);
            // Three frames let the result regenerate with props turned off.
            game.Frames(3);
            Assert.Equal(0, game.Panel.CurrentResult.TotalPropCount);
            game.Click("⛰Relief");
            game.Click("128×128");
            game.Click("📐Layers");
            game.Click("📐 Custom X/Y/Z");
            // A comma decimal is accepted; after the restart the field shows it with a dot.
            game.Type("Coord_X", "12,5");
            // This toggles the clear option, so after the restart its button reads "Keep previous
            // terrain".
            game.Click("Clear previous terrain");
            seed = Settings(game).Seed;
        }

        using var again = new Game(keepSettings: true);
        again.SelectTab();
        Assert.Equal(seed.ToString(), again.Find<TMP_InputField>("Seed:").text);
        Assert.Contains("Grid: <b>64×64</b>", again.Text("Grid:"));
        Assert.Equal(ReliefProfile.MountainRidges, Settings(again).Profile);
        again.Click("📐Layers");
        Assert.Equal("12.5", again.Find<TMP_InputField>("Coord_X").text);
        Assert.Contains("Keep previous terrain", again.Text("previous terrain"));
    }

    [Fact]
    public void SavedSettings_OutOfRangeValuesComeBackClamped()
    {
        // The saved file holds a grid width far above the limit and a water preset of 99; loading
        // clamps both.
        File.WriteAllText(Game.SettingsFile, "{\"GridWidth2x2\": 9999, \"WaterPreset\": 99}");
        using var game = new Game(keepSettings: true);
        game.SelectTab();
        Assert.Equal(TerrainGenSettings.MaxGridSize2x2, Settings(game).GridWidth2x2);
        Assert.Equal(AutoWaterPreset.RiverAndTributaries, Settings(game).WaterPreset);
    }

    [Fact]
    public void Language_ToggleRebuildsTheTextsAndIsKeptAfterARestart()
    {
        using (var game = new Game())
        {
            game.SelectTab();
            // The globe button switches every panel text to Russian and rebuilds it; clicking it
            // again below switches back.
            game.Click("🌐");
            Assert.Contains("Зерно (Seed):", game.Text("Seed"));
            Assert.Contains("ГЕНЕРИРОВАТЬ", game.Text("⚡"), StringComparison.OrdinalIgnoreCase);
        }

        using var again = new Game(keepSettings: true);
        again.SelectTab();
        Assert.Contains("Зерно (Seed):", again.Text("Seed"));
        again.Click("🌐");
        Assert.DoesNotContain("Зерно", again.Text("Seed"));
    }

    [Fact]
    public void Preview_EachRenderModeRedrawsTheMap()
    {
        using var game = new Game();
        game.SelectTab();
        TerrainGenerationResult result = game.Panel.CurrentResult;
        // Default settings already give water and props, so the three render modes have something
        // to differ on.
        Assert.True(result.WaterCellCount > 0 && result.TotalPropCount > 0);

        // Clicks a mode button, checks that the panel took that mode and returns the redrawn
        // preview pixels.
        Color32[] Draw(string button, PreviewRenderMode mode)
        {
            game.Click(button);
            Assert.Equal(mode, game.Panel.CurrentPreviewMode);
            return game.Panel.PreviewTexture.GetPixels32();
        }
        Color32[] height = Draw("Hgt", PreviewRenderMode.Heightmap);
        Color32[] biome = Draw("Biome", PreviewRenderMode.BiomeMask);
        Color32[] relief = Draw("Relief", PreviewRenderMode.BiomeAndRelief);
        Assert.NotEqual(height, biome);
        Assert.NotEqual(biome, relief);
    }

    [Fact]
    public void GenerateOnBoard_PastesChunksOverFramesReportsBudget_AndClearsThePreviousArea()
    {
        using var game = new Game();
        game.SelectTab();
        // Outside GM mode, generating only sets a status asking for GM mode and places nothing.
        LocalClient.IsInGmMode = false;
        game.Click("⚡ GENERATE ON BOARD");
        Assert.Contains("Switch to GM Mode", game.Status);
        LocalClient.IsInGmMode = true;

        game.Click("⚡ GENERATE ON BOARD");
        Assert.StartsWith("Placing 64×64", game.Status);
        // Runs one frame at a time and records the paste count; more than two distinct counts
        // shows chunks arriving over several frames rather than all at once.
        int[] pastes = Enumerable.Range(0, 30).Select(_ => { Frame.Run(); return game.Board.Pastes.Count; }).ToArray();
        Assert.True(pastes.Distinct().Count() > 2, string.Join(",", pastes));
        int placed = game.Board.Assets.Count;
        // The final status gives the board's asset count with thousands separators.
        Assert.Contains($"placed {placed:N0} objects", game.Status);
        game.Click("📐Layers");
        Assert.Contains("render slots", game.Text("render slots"));

        Generate(game);
        // Regenerating with clearing on leaves the same asset count, so the previous area was
        // removed first.
        Assert.Equal(placed, game.Board.Assets.Count);
        Assert.Equal(8, game.Board.Pastes.Count);
        // Turning clearing off makes the next run add to what is there, doubling the count.
        game.Click("[✓] Clear previous terrain before building");
        Generate(game);
        Assert.Equal(2 * placed, game.Board.Assets.Count);
    }

    [Fact]
    public void ClearAndUndo_RemoveWhatWasPlaced()
    {
        using var game = new Game();
        game.SelectTab();
        // With nothing generated yet, Undo only reports that nothing is left to undo.
        game.Click("↩ Undo");
        Assert.Contains("No generated terrain left to undo", game.Status);

        Generate(game);
        Assert.NotEmpty(game.Board.Assets);
        game.Click("🗑 Clear");
        game.Frames(5);
        Assert.Empty(game.Board.Assets);

        Generate(game);
        // Undo removes the last run's assets with no extra frames.
        game.Click("↩ Undo");
        Assert.Empty(game.Board.Assets);
    }

    [Fact]
    public void Hand_HoldsTheTerrainSlab()
    {
        using var game = new Game();
        game.SelectTab();
        LocalClient.IsInGmMode = false;
        game.Click("✋ Hand");
        Assert.Contains("Switch to GM Mode", game.Status);
        LocalClient.IsInGmMode = true;

        game.Click("✋ Hand");
        Assert.Equal(game.Panel.CurrentResult.TotalPlaceableCount, SlabBuilderBoardTool.Held.AssetCount);
    }

    [Fact]
    public void Slab_CopiesCodeTheBoardCanRead()
    {
        using var game = new Game();
        game.SelectTab();
        game.Click("📋 Slab");
        // The clipboard holds markdown-fenced base64 of gzip bytes; trimming the backticks leaves
        // base64 that the board's slab parser can read.
        string code = GUIUtility.systemCopyBuffer;
        Assert.StartsWith("```", code);
        byte[] gzip = Convert.FromBase64String(code.Trim('`'));
        SlabData slab = SlabData.Parse(gzip);
        Assert.Equal(game.Panel.CurrentResult.TotalPlaceableCount, slab.Positions.Count);
        // The size is shown in KB with one decimal; for example, 2560 bytes gives "2.5 KB".
        Assert.Contains($", {gzip.Length / 1024f:0.0} KB)", game.Status);
    }

    [Fact]
    public void PlacementOrigin_CameraCenterCustomFromCamAndCompass_MoveAndTurnThePaste()
    {
        using var game = new Game();
        game.SelectTab();
        // Lower corner of the pastes from index from onward, found as the component-wise minimum
        // of their positions, so one run's corner can be compared with another's.
        Vector3 Corner(int from) => game.Board.Pastes.Skip(from).Select(p => p.Position).Aggregate(Vector3.Min);
        Generate(game);
        Vector3 atZero = Corner(0);

        CameraController.ControllerPosition = new Vector3(40f, 0f, 20f);
        int before = game.Board.Pastes.Count;
        Generate(game);
        // With the camera at (40, 0, 20), the next camera-centred run shifts by exactly that
        // offset.
        Assert.Equal(atZero + new Vector3(40f, 0f, 20f), Corner(before));

        game.Click("📐Layers");
        game.Click("📐 Custom X/Y/Z");
        TMP_InputField x = UnityEngine.Object.FindObjectsOfType<TMP_InputField>().Single(f => f.name == "Coord_X");
        // From Cam copies the camera's X of 40 into the custom origin.
        game.Click("📍 From Cam");
        Assert.Equal(40f, Settings(game).CustomOriginX);
        x.text = "12,5";
        x.DeactivateInputField();
        Assert.Equal(12.5f, Settings(game).CustomOriginX);
        // Text that cannot be parsed keeps the previous value, and the field is rewritten to show
        // it.
        x.text = "east";
        x.DeactivateInputField();
        Assert.Equal(12.5f, Settings(game).CustomOriginX);
        Assert.Equal("12.5", x.text);

        BoardNavigationManager.CurrentNorthDirection = 90f;
        before = game.Board.Pastes.Count;
        Generate(game);
        // Only pastes made after the compass turn are checked.
        Assert.All(game.Board.Pastes.Skip(before), p => Assert.Equal(6, p.Angle));
    }

    [Fact]
    public void ExpandedMap_ZoomPanPaintBrushKeysUndoRedo_AndGenerateFromTheModal()
    {
        using var game = new Game();
        game.SelectTab();
        game.Click("🔍 Expand / Paint Map");
        ExpandedMapModalView modal = UnityEngine.Object.FindObjectsOfType<ExpandedMapModalView>().Single();
        game.Map("scroll", 0.5f, 0.5f, scroll: 2f);
        Assert.Contains("Zoom: 120%", game.Text("Zoom:"));
        RectTransform cells = modal.GetComponentsInChildren<RectTransform>().First(r => r.name == "MapContainer");
        Vector2 panned = cells.anchoredPosition;
        // Right-button press, drag and release pans the map container; the left button is kept for
        // brush strokes below.
        game.Map("press", 0.5f, 0.5f, right: true);
        game.Map("drag", 0.3f, 0.3f, right: true);
        game.Map("release", 0.3f, 0.3f, right: true);
        Assert.NotEqual(panned, cells.anchoredPosition);
        game.Click("Reset View", modal);

        game.Key(KeyCode.RightBracket);
        game.Key(KeyCode.RightBracket);
        game.Key(KeyCode.LeftBracket);
        // The bracket keys step the brush size up and down; two steps up and one down reach the
        // size the label shows.
        Assert.Contains("4 cells", game.Text("cells ("));

        TerrainGenerationResult Result() => game.Panel.CurrentResult;
        game.Click("🌿 Paint Biome", modal);
        game.Map("press", 0.25f, 0.25f);
        game.Map("release", 0.25f, 0.25f);
        game.Click("🌊 Paint Water", modal);
        game.Click("Lake", modal);
        // The water count is read before the stroke so that the Lake brush must add water cells.
        int water = Result().WaterCellCount;
        game.Map("press", 0.75f, 0.75f);
        game.Map("release", 0.75f, 0.75f);
        Assert.True(Result().WaterCellCount > water);
        game.Click("🌲 Paint Props", modal);
        int props = Result().TotalPropCount;
        game.Map("press", 0.6f, 0.25f);
        game.Map("release", 0.6f, 0.25f);
        Assert.True(Result().TotalPropCount > props);
        game.Click("🛣 Paint Road", modal);
        // Dragging across the lower part of the map paints one road stroke.
        game.Map("press", 0.05f, 0.9f);
        game.Map("drag", 0.9f, 0.9f);
        game.Map("release", 0.9f, 0.9f);
        int roads = Result().RoadCellCount;
        Assert.True(roads > 0);

        // Ctrl+Z undoes the road stroke as one step, and Ctrl+Y restores exactly the same road
        // count.
        game.Key(KeyCode.LeftControl, KeyCode.Z);
        Assert.True(Result().RoadCellCount < roads);
        game.Key(KeyCode.LeftControl, KeyCode.Y);
        Assert.Equal(roads, Result().RoadCellCount);

        // Generating from the modal places every placeable object of the painted result.
        game.Click("⚡ GENERATE ON BOARD", modal);
        game.Frames(30);
        Assert.Equal(Result().TotalPlaceableCount, game.Board.Assets.Count);

        game.Key(KeyCode.Escape);
        Assert.False(modal.gameObject.activeInHierarchy);
        // Reset clears the manual brush edits, so the painted road is gone and the road count
        // falls.
        game.Click("✖ Reset");
        Assert.Contains("Manual brush edits cleared.", game.Status);
        Assert.True(Result().RoadCellCount < roads);
    }
}
