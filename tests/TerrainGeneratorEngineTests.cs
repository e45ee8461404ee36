/*
 * Runs the engine directly, with no panel or board. The same seed repeats its tiles and a
 * different seed changes their heights. The result's counters agree with its cell data, and
 * painted height and biome from an overlay show up in the cells.
 */
using System.Linq;
using TSTerrainGenerator.Core;
using Xunit;

public class TerrainGeneratorEngineTests
{
    /// <summary>
    /// Turns on a single through road and clamps the settings before they reach the engine.
    /// </summary>
    private static TerrainGenSettings Settings(int seed)
    {
        var s = new TerrainGenSettings { Seed = seed, AutoRoadLayout = AutoRoadLayout.SingleThroughRoad };
        s.ClampAndValidate();
        return s;
    }

    [Fact]
    public void Generate_IsRepeatablePerSeed_AndFillsWaterRoadsPropsAndTiles()
    {
        TerrainGenerationResult a = TerrainGeneratorEngine.Generate(Settings(7), new TerrainPaintOverlay());
        TerrainGenerationResult b = TerrainGeneratorEngine.Generate(Settings(7), new TerrainPaintOverlay());
        TerrainGenerationResult c = TerrainGeneratorEngine.Generate(Settings(8), new TerrainPaintOverlay());

        Assert.Equal(a.PlacedTiles.Select(t => (t.TileGuid, t.RelY)), b.PlacedTiles.Select(t => (t.TileGuid, t.RelY)));
        // Changing the seed to 8 must change at least one tile height.
        Assert.NotEqual(a.PlacedTiles.Select(t => t.RelY), c.PlacedTiles.Select(t => t.RelY));
        Assert.True(a.WaterCellCount > 0 && a.RoadCellCount > 0 && a.TotalPropCount > 0);
        Assert.True(a.MaxElevationStep > a.MinElevationStep);
        Assert.All(a.PlacedTiles, t => Assert.False(string.IsNullOrEmpty(t.TileGuid)));
        // The per-biome counts add up to the surface cell count.
        Assert.Equal(a.SurfaceCellCount, a.BiomeCellCounts.Values.Sum());
        // At least one prop stands on a water cell.
        Assert.Contains(a.Props, p => a.Cells[p.GridX, p.GridZ].IsWater);
        Assert.All(a.Props, p => Assert.True(a.CellPropCount[p.GridX, p.GridZ] > 0));
    }

    [Fact]
    public void Generate_AppliesPaintedHeightAndBiome()
    {
        var overlay = new TerrainPaintOverlay();
        TerrainGenSettings s = Settings(7);
        // Water and roads are off, so no river or road changes the painted cell at (16, 16).
        s.WaterPreset = AutoWaterPreset.None;
        s.EnableRoads = false;
        TerrainGenerationResult before = TerrainGeneratorEngine.Generate(s, overlay);
        // Five raise strokes on the same centre stack up before the second generation.
        for (int i = 0; i < 5; i++)
            overlay.ApplyBrush(PaintToolMode.HeightRaise, 16, 16, 3f, 1f);
        overlay.ApplyBrush(PaintToolMode.BiomePaint, 16, 16, 3f, 1f, BiomeId.Volcanic);
        TerrainGenerationResult after = TerrainGeneratorEngine.Generate(s, overlay);

        Assert.True(after.Cells[16, 16].ElevationStep > before.Cells[16, 16].ElevationStep);
        Assert.Equal(BiomeId.Volcanic, after.Cells[16, 16].ResolvedBiome);
    }
}
