/*
 * Generates seed 7 with water and roads off unless a test turns them on, then checks rules on the
 * cell grid. A flood fill counts the connected groups of matching cells and which map borders the
 * largest group touches. Other checks cover water depth and bed, sea-level flooding, bridges and
 * painted roads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TSTerrainGenerator.Core;
using Xunit;

/// <summary>Water and road rules, checked on the engine's result as the panel builds it.</summary>
public class TerrainRulesTests
{
    private static TerrainGenerationResult Generate(Action<TerrainGenSettings> set, TerrainPaintOverlay overlay = null)
    {
        // Water and roads start off so each test turns on only what it checks; set runs before
        // clamping, so the test's values are clamped too.
        var s = new TerrainGenSettings { Seed = 7, WaterPreset = AutoWaterPreset.None, AutoRoadLayout = AutoRoadLayout.Disabled };
        set(s);
        s.ClampAndValidate();
        // When no overlay is given, a new one is sized to the clamped grid.
        return TerrainGeneratorEngine.Generate(s, overlay ?? new TerrainPaintOverlay(s.GridWidth2x2, s.GridDepth2x2));
    }

    /// <summary>The 4-connected groups of cells that match, and the map borders the largest one touches.</summary>
    private static (int Groups, int Borders) Shape(TerrainGenerationResult r, Func<TerrainCell2x2, bool> match)
    {
        int w = r.Cells.GetLength(0), d = r.Cells.GetLength(1), groups = 0, borders = 0, largest = 0;
        var seen = new bool[w, d];
        for (int x = 0; x < w; x++)
            for (int z = 0; z < d; z++)
            {
                if (seen[x, z] || !match(r.Cells[x, z])) continue;
                groups++;
                int size = 0, touched = 0;
                // Iterative fill with a stack; cells are marked seen when pushed, so no cell is
                // pushed twice.
                var todo = new Stack<(int, int)>(new[] { (x, z) });
                seen[x, z] = true;
                while (todo.Count > 0)
                {
                    var (cx, cz) = todo.Pop();
                    size++;
                    // One bit per border: 1 for x=0, 2 for x=w-1, 4 for z=0, 8 for z=d-1; for
                    // example, corner (0, d-1) sets 1|8=9, which counts as two borders.
                    touched |= (cx == 0 ? 1 : 0) | (cx == w - 1 ? 2 : 0) | (cz == 0 ? 4 : 0) | (cz == d - 1 ? 8 : 0);
                    foreach (var (nx, nz) in new[] { (cx + 1, cz), (cx - 1, cz), (cx, cz + 1), (cx, cz - 1) })
                        if (nx >= 0 && nz >= 0 && nx < w && nz < d && !seen[nx, nz] && match(r.Cells[nx, nz]))
                        {
                            seen[nx, nz] = true;
                            todo.Push((nx, nz));
                        }
                }
                // Only the largest group sets the border count, and a tie keeps the group found
                // first; PopCount turns the mask into a number of borders.
                if (size > largest) { largest = size; borders = System.Numerics.BitOperations.PopCount((uint)touched); }
            }
        return (groups, borders);
    }

    [Fact]
    public void ThroughRiver_IsOneChannelBetweenTwoBorders_WithABedUnderEveryWaterCell()
    {
        TerrainGenerationResult r = Generate(s => s.WaterPreset = AutoWaterPreset.ThroughRiver);

        // One water group that touches exactly two borders.
        Assert.Equal((1, 2), Shape(r, c => c.IsWater));
        Assert.All(r.Cells.Cast<TerrainCell2x2>().Where(c => c.IsWater), c =>
        {
            Assert.InRange(c.WaterDepthSteps, 1, 4);
            Assert.True(c.WaterBedStep < c.ElevationStep, $"{c.WaterBedStep} {c.ElevationStep} {c.WaterDepthSteps} {c.IsRoad}");
        });
    }

    [Fact]
    public void SeaLevel_FloodsEveryLowCell_ButAPaintedDryCell()
    {
        var overlay = new TerrainPaintOverlay();
        // Water is erased at (3, 3) before generating, so sea level must leave that cell dry even
        // if it is low.
        overlay.ApplyBrush(PaintToolMode.WaterErase, 3, 3, 1f, 1f);
        TerrainGenerationResult r = Generate(s => { s.EnableWaterLevel = true; s.WaterLevelStep = 3; s.Profile = ReliefProfile.ValleyCanyon; }, overlay);

        Assert.False(r.Cells[3, 3].IsWater);
        Assert.Contains(r.Cells.Cast<TerrainCell2x2>(), c => c.IsWater);
        Assert.All(r.Cells.Cast<TerrainCell2x2>().Where(c => c.IsWater), c => Assert.True(c.ElevationStep <= 3, $"{c.GridX},{c.GridZ}"));
    }

    [Fact]
    public void ThroughRoad_ConnectsTwoBorders_AndCrossesWaterOnlyOnBridges()
    {
        TerrainGenerationResult bridged = Generate(s => { s.WaterPreset = AutoWaterPreset.ThroughRiver; s.AutoRoadLayout = AutoRoadLayout.SingleThroughRoad; });
        Assert.Equal((1, 2), Shape(bridged, c => c.IsRoad));
        // Every road cell that lies on water must be a bridge.
        Assert.All(bridged.Cells.Cast<TerrainCell2x2>().Where(c => c.IsRoad && c.IsWater), c => Assert.True(c.IsBridgeOverWater));

        TerrainGenerationResult around = Generate(s =>
        {
            s.WaterPreset = AutoWaterPreset.ThroughRiver;
            s.AutoRoadLayout = AutoRoadLayout.SingleThroughRoad;
            // With bridges off, a road is still built but it never enters water.
            s.RoadAllowBridgesOverWater = false;
        });
        Assert.True(around.RoadCellCount > 0);
        Assert.DoesNotContain(around.Cells.Cast<TerrainCell2x2>(), c => c.IsRoad && c.IsWater);
    }

    [Fact]
    public void PaintedRoad_ShowsOnlyWhileRoadsAreEnabled()
    {
        var overlay = new TerrainPaintOverlay();
        // A road line painted along z=16 from x=2 to x=29.
        overlay.ApplyBrushLine(PaintToolMode.RoadPaint, 2, 16, 29, 16, 1f, 1f);

        Assert.True(Generate(s => { }, overlay).Cells[16, 16].IsManualRoad);
        // Turning roads off hides painted roads as well as generated ones.
        Assert.Equal(0, Generate(s => s.EnableRoads = false, overlay).RoadCellCount);
    }
}
