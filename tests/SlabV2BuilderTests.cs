/*
 * Builds one slab from three tiles and a prop, then checks its layout and asset counts, the offset
 * to the lowest corner, that the gzip bytes unpack to the uncompressed copy, and the byte length
 * of the header and records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using TSTerrainGenerator.Core;
using Xunit;

public class SlabV2BuilderTests
{
    /// <summary>
    /// Unpacks the whole gzip stream into memory so it can be compared with the builder's
    /// uncompressed bytes.
    /// </summary>
    private static byte[] Gunzip(byte[] data)
    {
        using var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
        using var ms = new MemoryStream();
        gz.CopyTo(ms);
        return ms.ToArray();
    }

    [Fact]
    public void SingleSlab_CountsLayoutsAndAssets_AndOffsetsToMinimumCorner()
    {
        var a = Guid.NewGuid().ToString();
        var b = Guid.NewGuid().ToString();
        // The third tile's GUID differs from the first only in case; three layouts for four assets
        // shows that they share one layout.
        var tiles = new List<PlacedTile2x2>
        {
            new PlacedTile2x2 { TileGuid = a, RelX = 2f, RelY = 1f, RelZ = 4f },
            new PlacedTile2x2 { TileGuid = b, RelX = 4f, RelY = 0.5f, RelZ = 6f },
            new PlacedTile2x2 { TileGuid = a.ToUpperInvariant(), RelX = 6f, RelY = 2f, RelZ = 8f },
        };
        var props = new List<PropPlacement> { new PropPlacement { AssetId = Guid.NewGuid(), RelX = 3f, RelY = 1f, RelZ = 5f } };

        BuiltSlabV2Payload slab = SlabV2Builder.BuildSingleSlab(tiles, props);

        Assert.Equal(3, slab.LayoutCount);
        Assert.Equal(4, slab.AssetCount);
        // The offset is the per-axis minimum over tiles and prop: x min(2,4,6,3)=2, y
        // min(1,0.5,2,1)=0.5, z min(4,6,8,5)=4.
        Assert.Equal((2f, 0.5f, 4f), (slab.OffsetX, slab.OffsetY, slab.OffsetZ));
        byte[] raw = Gunzip(slab.CompressedGZipBytes);
        Assert.Equal(slab.UncompressedBytes, raw);
        Assert.Equal(SlabV2Builder.MagicNumber, BitConverter.ToInt32(raw, 0));
        // A fixed 10 bytes come before 3 layout records and 4 asset records.
        Assert.Equal(10 + 3 * SlabV2Builder.LayoutStructSize + 4 * SlabV2Builder.AssetStructSize, raw.Length);
        Assert.StartsWith("```", slab.ToMarkdownSlabCode());
    }
}
