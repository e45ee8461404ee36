/*
 * Checks the overlay's stroke history: a begin/commit pair makes one undo step, undo and redo
 * switch a cell's road mask back and forth, a new stroke clears redo, and committing false adds no
 * step.
 */
using TSTerrainGenerator.Core;
using Xunit;

public class TerrainPaintOverlayTests
{
    [Fact]
    public void UndoRestoresAStroke_RedoReappliesIt_AndANewStrokeClearsRedo()
    {
        var overlay = new TerrainPaintOverlay();
        overlay.BeginUndoStroke();
        overlay.CommitUndoStroke(overlay.ApplyBrush(PaintToolMode.RoadPaint, 5, 5, 2f, 1f));
        Assert.True(overlay.HasRoadEdits);

        Assert.True(overlay.Undo());
        Assert.False(overlay.HasRoadEdits);
        Assert.Equal(TerrainPaintOverlay.RoadMaskNone, overlay.ManualRoadMask[5, 5]);
        Assert.True(overlay.Redo());
        Assert.Equal(TerrainPaintOverlay.RoadMaskPaint, overlay.ManualRoadMask[5, 5]);

        overlay.Undo();
        overlay.BeginUndoStroke();
        overlay.CommitUndoStroke(overlay.ApplyBrush(PaintToolMode.BiomePaint, 9, 9, 2f, 1f, BiomeId.Snow));
        Assert.False(overlay.CanRedo);
        overlay.BeginUndoStroke();
        // Committing false records nothing, so only the biome stroke stays in the history.
        overlay.CommitUndoStroke(false);
        Assert.Equal(1, overlay.UndoCount);
    }
}
