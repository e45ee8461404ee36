/*
 * Packs placed tiles and props into a binary slab: a 10-byte header, one 20-byte layout per
 * distinct asset, then one 8-byte packed position per placement, all gzip-compressed. Positions
 * are stored relative to the minimum corner of the set, so every encoded coordinate is
 * non-negative and the offset travels in the payload. BuildChunkedSlabs is the entry point for
 * large maps. It tries one slab first; otherwise it buckets placements into 24-cell grid blocks
 * and passes each block to SplitAndBuildBucketRecursive, which halves it spatially or by index
 * until each piece meets the compressed-size targets. The methods share no state, and every call
 * builds fresh buffers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace TSTerrainGenerator.Core;

public static class SlabV2Builder
{
    /// <summary>
    /// Written first in every slab header, followed by SlabVersionV2.
    /// </summary>
    public const int MagicNumber = unchecked((int)0xD1CEFACE);
    public const ushort SlabVersionV2 = 2;
    /// <summary>
    /// Compressed-size limits in bytes. 30720 is accepted only for chunks of at most 32 assets, and
    /// 27500 is the normal acceptance target during recursive splitting.
    /// </summary>
    public const int MaxCompressedSlabBytes = 30720;
    public const int AdaptiveSplitTargetBytes = 27500;
    /// <summary>~1.8K assets max per slab chunk.</summary>
    public const int MaxAssetsPerChunk = 1800;
    /// <summary>
    /// Side length, in grid cells, of the square blocks that BuildChunkedSlabs sorts placements
    /// into before any recursive split.
    /// </summary>
    public const int SpatialBlockCells2x2 = 24;

    /// <summary>
    /// Byte sizes of the records BuildSingleSlab writes: a layout is a 16-byte Guid plus two
    /// ushorts, and an asset is one packed ulong.
    /// </summary>
    public const int LayoutStructSize = 20;
    public const int AssetStructSize = 8;

    /// <summary>
    /// Packs a position and rotation into 64 bits. Each axis is clamped to zero or more, scaled to
    /// hundredths, rounded and masked to 18 bits, giving 0 to 262143 (up to 2621.43 units; higher
    /// values wrap). X goes in bits 0–17, y in 18–35, z in 36–53, and the low 10 bits of rotation
    /// in 54–63. Example: x=1.5, y=0.5, z=0, rotation 3 gives 150 | 50&lt;&lt;18 | 3&lt;&lt;54.
    /// </summary>
    public static ulong EncodePos54Bits10(float x, float y, float z, ushort tenBitsRotation)
    {
        int px = (int)Math.Round(Math.Max(0f, x) * 100f) & 0x3FFFF;
        uint py = unchecked((uint)((int)Math.Round(Math.Max(0f, y) * 100f) & 0x3FFFF));
        uint pz = unchecked((uint)((int)Math.Round(Math.Max(0f, z) * 100f) & 0x3FFFF));
        ulong rot = (uint)(tenBitsRotation & 0x3FF);
        return (uint)px | ((ulong)py << 18) | ((ulong)pz << 36) | (rot << 54);
    }

    /// <summary>
    /// Reverses EncodePos54Bits10 for the three axes at hundredth-unit precision. The rotation is
    /// read as only the low eight bits of the 10-bit field so it fits the byte output.
    /// </summary>
    public static void DecodePos54Bits10(ulong encoded, out float x, out float y, out float z, out byte rotationCode)
    {
        int px = (int)(encoded & 0x3FFFFUL);
        int py = (int)((encoded >> 18) & 0x3FFFFUL);
        int pz = (int)((encoded >> 36) & 0x3FFFFUL);
        x = px / 100f;
        y = py / 100f;
        z = pz / 100f;
        rotationCode = (byte)((encoded >> 54) & 0xFFUL);
    }

    /// <summary>
    /// Builds one slab from all given placements with no size or count limit, and throws when both
    /// lists are null or empty. Tiles and props share one coordinate origin, and tile layouts
    /// always precede prop layouts in both the layout table and the asset section.
    /// </summary>
    public static BuiltSlabV2Payload BuildSingleSlab(
        IReadOnlyList<PlacedTile2x2> tiles,
        IReadOnlyList<PropPlacement>? props = null)
    {
        int tileCount = tiles?.Count ?? 0;
        int propCount = props?.Count ?? 0;
        int totalAssets = tileCount + propCount;
        if (totalAssets == 0)
        {
            throw new ArgumentException("Tile and prop lists cannot both be empty.", nameof(tiles));
        }

        // Bounding box over tiles and props together. The minimum becomes the offset subtracted
        // from every position; the X/Z maximum only feeds the centre, and no Y maximum is kept.
        float minX = float.MaxValue;
        float minY = float.MaxValue;
        float minZ = float.MaxValue;
        float maxX = float.MinValue;
        float maxZ = float.MinValue;

        for (int i = 0; i < tileCount; i++)
        {
            PlacedTile2x2 tile = tiles![i];
            if (tile.RelX < minX) minX = tile.RelX;
            if (tile.RelY < minY) minY = tile.RelY;
            if (tile.RelZ < minZ) minZ = tile.RelZ;
            if (tile.RelX > maxX) maxX = tile.RelX;
            if (tile.RelZ > maxZ) maxZ = tile.RelZ;
        }

        for (int i = 0; i < propCount; i++)
        {
            PropPlacement prop = props![i];
            if (prop.RelX < minX) minX = prop.RelX;
            if (prop.RelY < minY) minY = prop.RelY;
            if (prop.RelZ < minZ) minZ = prop.RelZ;
            if (prop.RelX > maxX) maxX = prop.RelX;
            if (prop.RelZ > maxZ) maxZ = prop.RelZ;
        }

        // Groups tiles by their string id, ignoring case, while tileGuidOrder keeps first-seen
        // order. Both the layout table and the asset section are written in this order, so each
        // layout's count matches the run of assets written for it.
        Dictionary<string, List<PlacedTile2x2>> tileChunks = new Dictionary<string, List<PlacedTile2x2>>(StringComparer.OrdinalIgnoreCase);
        List<string> tileGuidOrder = new List<string>();
        for (int i = 0; i < tileCount; i++)
        {
            PlacedTile2x2 tile = tiles![i];
            if (!tileChunks.TryGetValue(tile.TileGuid, out List<PlacedTile2x2>? list))
            {
                list = new List<PlacedTile2x2>();
                tileChunks[tile.TileGuid] = list;
                tileGuidOrder.Add(tile.TileGuid);
            }

            list.Add(tile);
        }

        // Props are grouped the same way, but keyed by Guid value.
        Dictionary<Guid, List<PropPlacement>> propChunks = new Dictionary<Guid, List<PropPlacement>>();
        List<Guid> propAssetOrder = new List<Guid>();
        for (int i = 0; i < propCount; i++)
        {
            PropPlacement prop = props![i];
            if (!propChunks.TryGetValue(prop.AssetId, out List<PropPlacement>? list))
            {
                list = new List<PropPlacement>();
                propChunks[prop.AssetId] = list;
                propAssetOrder.Add(prop.AssetId);
            }

            list.Add(prop);
        }

        int layoutCount = tileGuidOrder.Count + propAssetOrder.Count;

        byte[] uncompressed;
        // The capacity is the exact output size: 10 header bytes (int magic, ushort version,
        // ushort layout count, ushort zero) plus the fixed-size layouts and assets.
        using (MemoryStream ms = new MemoryStream(10 + layoutCount * LayoutStructSize + totalAssets * AssetStructSize))
        {
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                bw.Write(MagicNumber);
                bw.Write(SlabVersionV2);
                bw.Write((ushort)layoutCount);
                bw.Write((ushort)0);

                for (int i = 0; i < tileGuidOrder.Count; i++)
                {
                    string guidBase = tileGuidOrder[i];
                    // Guid.Parse throws on a tile id that is not a valid Guid string, which aborts
                    // the whole build.
                    byte[] guidBytes = Guid.Parse(guidBase).ToByteArray();
                    bw.Write(guidBytes);
                    // The per-layout asset count is followed by a zero ushort, making the record
                    // 20 bytes.
                    bw.Write((ushort)tileChunks[guidBase].Count);
                    bw.Write((ushort)0);
                }

                for (int i = 0; i < propAssetOrder.Count; i++)
                {
                    Guid assetId = propAssetOrder[i];
                    bw.Write(assetId.ToByteArray());
                    bw.Write((ushort)propChunks[assetId].Count);
                    bw.Write((ushort)0);
                }

                // Assets are emitted group by group in layout order, so the asset section lines up
                // with the layout counts: layout 0's positions first, then layout 1's, and so on.
                for (int chunkIndex = 0; chunkIndex < tileGuidOrder.Count; chunkIndex++)
                {
                    List<PlacedTile2x2> chunkTiles = tileChunks[tileGuidOrder[chunkIndex]];
                    for (int tileIndex = 0; tileIndex < chunkTiles.Count; tileIndex++)
                    {
                        PlacedTile2x2 tile = chunkTiles[tileIndex];
                        // Subtracting the minimum already makes these values non-negative.
                        // Example: RelX 12.5 with minX 10 encodes as 2.5, i.e. 250 hundredths.
                        float normalizedX = Math.Max(0f, tile.RelX - minX);
                        float normalizedY = Math.Max(0f, tile.RelY - minY);
                        float normalizedZ = Math.Max(0f, tile.RelZ - minZ);
                        ulong encoded = EncodePos54Bits10(normalizedX, normalizedY, normalizedZ, tile.RotationCode);
                        bw.Write(encoded);
                    }
                }

                for (int chunkIndex = 0; chunkIndex < propAssetOrder.Count; chunkIndex++)
                {
                    List<PropPlacement> chunkProps = propChunks[propAssetOrder[chunkIndex]];
                    for (int propIndex = 0; propIndex < chunkProps.Count; propIndex++)
                    {
                        PropPlacement prop = chunkProps[propIndex];
                        float normalizedX = Math.Max(0f, prop.RelX - minX);
                        float normalizedY = Math.Max(0f, prop.RelY - minY);
                        float normalizedZ = Math.Max(0f, prop.RelZ - minZ);
                        ulong encoded = EncodePos54Bits10(normalizedX, normalizedY, normalizedZ, prop.RotationCode);
                        bw.Write(encoded);
                    }
                }

                bw.Flush();
                uncompressed = ms.ToArray();
            }
        }

        byte[] gzip;
        using (MemoryStream compressedMs = new MemoryStream())
        {
            // leaveOpen keeps compressedMs usable after the gzip stream is disposed. Disposing it
            // writes the final compressed block, so ToArray must come after this using block
            // closes.
            using (GZipStream gzipStream = new GZipStream(compressedMs, CompressionLevel.Optimal, leaveOpen: true))
            {
                gzipStream.Write(uncompressed, 0, uncompressed.Length);
            }

            gzip = compressedMs.ToArray();
        }

        // The offsets record the subtracted minimum, which is needed to map encoded positions back
        // to original coordinates. The centre is the midpoint of the X/Z bounding box.
        return new BuiltSlabV2Payload
        {
            UncompressedBytes = uncompressed,
            CompressedGZipBytes = gzip,
            LayoutCount = layoutCount,
            AssetCount = totalAssets,
            OffsetX = minX,
            OffsetY = minY,
            OffsetZ = minZ,
            CenterX = 0.5f * (minX + maxX),
            CenterZ = 0.5f * (minZ + maxZ)
        };
    }

    /// <summary>
    /// Returns an empty list for no input rather than throwing. A small map goes out as one slab
    /// when it fits. Otherwise placements are bucketed by grid block and each bucket is split until
    /// it fits, so output order follows block index and then split order.
    /// </summary>
    public static List<BuiltSlabV2Payload> BuildChunkedSlabs(
        IReadOnlyList<PlacedTile2x2> tiles,
        IReadOnlyList<PropPlacement>? props = null)
    {
        List<BuiltSlabV2Payload> slabs = new List<BuiltSlabV2Payload>();
        int tileCount = tiles?.Count ?? 0;
        int propCount = props?.Count ?? 0;
        int totalCount = tileCount + propCount;

        if (totalCount == 0)
        {
            return slabs;
        }

        // Grid extents start at 0, so negative grid coordinates never enlarge the block grid.
        int maxGridX = 0;
        int maxGridZ = 0;
        for (int i = 0; i < tileCount; i++)
        {
            if (tiles![i].GridX > maxGridX) maxGridX = tiles[i].GridX;
            if (tiles[i].GridZ > maxGridZ) maxGridZ = tiles[i].GridZ;
        }

        for (int i = 0; i < propCount; i++)
        {
            if (props![i].GridX > maxGridX) maxGridX = props[i].GridX;
            if (props[i].GridZ > maxGridZ) maxGridZ = props[i].GridZ;
        }

        // Fast path for a map under 32 cells on each axis with at most 1800 assets. The slab is
        // kept only if it compresses to 25000 bytes or less; otherwise it is discarded and the
        // bucketed path rebuilds everything.
        bool maxSize32 = maxGridX < 32 && maxGridZ < 32;
        if (maxSize32 && totalCount <= MaxAssetsPerChunk)
        {
            BuiltSlabV2Payload single = BuildSingleSlab(tiles, props);
            if (single.CompressedGZipBytes!.Length <= 25000)
            {
                slabs.Add(single);
                return slabs;
            }
        }

        // Block counts cover 0 to max inclusive. Example: maxGridX 100 gives 100/24 + 1 = 5
        // columns, starting at cells 0, 24, 48, 72 and 96.
        int blocksX = (maxGridX / SpatialBlockCells2x2) + 1;
        int blocksZ = (maxGridZ / SpatialBlockCells2x2) + 1;
        int total = blocksX * blocksZ;

        // Use arrays of Lists for each bucket. Only create lists when needed.
        List<PlacedTile2x2>[] tileBuckets = new List<PlacedTile2x2>[total];
        List<PropPlacement>[] propBuckets = new List<PropPlacement>[total];

        // Populate tile buckets
        for (int i = 0; i < tileCount; i++)
        {
            PlacedTile2x2 tile = tiles![i];
            // Clamp folds negative grid coordinates into the first block row or column. blockIndex
            // is row-major, with Z as the row.
            int cellX = Math.Clamp(tile.GridX / SpatialBlockCells2x2, 0, blocksX - 1);
            int cellZ = Math.Clamp(tile.GridZ / SpatialBlockCells2x2, 0, blocksZ - 1);
            int blockIndex = cellZ * blocksX + cellX;
            if (tileBuckets[blockIndex] == null)
            {
                tileBuckets[blockIndex] = new List<PlacedTile2x2>(1024);
            }
            tileBuckets[blockIndex].Add(tile);
        }

        // Populate prop buckets
        for (int i = 0; i < propCount; i++)
        {
            PropPlacement prop = props![i];
            int cellX = Math.Clamp(prop.GridX / SpatialBlockCells2x2, 0, blocksX - 1);
            int cellZ = Math.Clamp(prop.GridZ / SpatialBlockCells2x2, 0, blocksZ - 1);
            int blockIndex = cellZ * blocksX + cellX;
            if (propBuckets[blockIndex] == null)
            {
                propBuckets[blockIndex] = new List<PropPlacement>(512);
            }
            propBuckets[blockIndex].Add(prop);
        }

        // Process each non-empty bucket
        for (int bucket = 0; bucket < total; bucket++)
        {
            // Buckets are visited in row-major order, so output slabs run along X within each Z
            // row of blocks.
            List<PlacedTile2x2> bucketTiles = tileBuckets[bucket];
            List<PropPlacement> bucketProps = propBuckets[bucket];

            if ((bucketTiles == null || bucketTiles.Count == 0) &&
                (bucketProps == null || bucketProps.Count == 0))
            {
                continue;
            }

            // Missing lists become empty arrays, so the recursive builder always receives two
            // non-null lists.
            SplitAndBuildBucketRecursive(bucketTiles ?? (IReadOnlyList<PlacedTile2x2>)Array.Empty<PlacedTile2x2>(), bucketProps ?? (IReadOnlyList<PropPlacement>)Array.Empty<PropPlacement>(), slabs);
        }

        return slabs;
    }

    /// <summary>
    /// Appends one or more slabs for the given placements. Each call does one of three things:
    /// accepts a built slab, splits spatially at the midpoint of the longer grid span, or, when
    /// that cannot separate the set, splits the lists by index. Every split yields two non-empty,
    /// strictly smaller halves, so recursion always ends.
    /// </summary>
    private static void SplitAndBuildBucketRecursive(
        IReadOnlyList<PlacedTile2x2> tiles,
        IReadOnlyList<PropPlacement> props,
        List<BuiltSlabV2Payload> output)
    {
        int tileCount = tiles.Count;
        int propCount = props.Count;
        int total = tileCount + propCount;
        if (total == 0)
        {
            return;
        }

        // A slab is accepted when it compresses to 27500 bytes or less, or up to 30720 for chunks
        // of 32 assets or fewer. A rejected slab is thrown away and its halves are built again.
        // Sets over 1800 assets are never built here and always split.
        if (total <= MaxAssetsPerChunk)
        {
            BuiltSlabV2Payload slab = BuildSingleSlab(tiles, props);
            if (slab.CompressedGZipBytes!.Length <= AdaptiveSplitTargetBytes ||
                (total <= 32 && slab.CompressedGZipBytes.Length <= MaxCompressedSlabBytes))
            {
                output.Add(slab);
                return;
            }
        }

        // Grid bounds of this subset only, unlike the whole-map extents used in BuildChunkedSlabs.
        int minGridX = int.MaxValue;
        int maxGridX = int.MinValue;
        int minGridZ = int.MaxValue;
        int maxGridZ = int.MinValue;
        for (int i = 0; i < tileCount; i++)
        {
            int gx = tiles[i].GridX;
            int gz = tiles[i].GridZ;
            if (gx < minGridX) minGridX = gx;
            if (gx > maxGridX) maxGridX = gx;
            if (gz < minGridZ) minGridZ = gz;
            if (gz > maxGridZ) maxGridZ = gz;
        }

        for (int i = 0; i < propCount; i++)
        {
            int gx = props[i].GridX;
            int gz = props[i].GridZ;
            if (gx < minGridX) minGridX = gx;
            if (gx > maxGridX) maxGridX = gx;
            if (gz < minGridZ) minGridZ = gz;
            if (gz > maxGridZ) maxGridZ = gz;
        }

        int spanX = maxGridX - minGridX;
        int spanZ = maxGridZ - minGridZ;
        if (spanX > 0 || spanZ > 0)
        {
            // Splits along the wider span, choosing X on ties. Example: GridX 10..21 and GridZ
            // 4..6 splits on X at (10+21)/2 = 15, so cells 10–15 go left and 16–21 go right.
            bool splitOnX = spanX >= spanZ;
            int splitValue = splitOnX ? (minGridX + maxGridX) / 2 : (minGridZ + maxGridZ) / 2;
            List<PlacedTile2x2> leftTiles = new List<PlacedTile2x2>(tileCount / 2 + 1);
            List<PlacedTile2x2> rightTiles = new List<PlacedTile2x2>(tileCount / 2 + 1);
            List<PropPlacement> leftProps = new List<PropPlacement>(propCount / 2 + 1);
            List<PropPlacement> rightProps = new List<PropPlacement>(propCount / 2 + 1);

            for (int i = 0; i < tileCount; i++)
            {
                PlacedTile2x2 tile = tiles[i];
                int axisValue = splitOnX ? tile.GridX : tile.GridZ;
                if (axisValue <= splitValue) leftTiles.Add(tile);
                else rightTiles.Add(tile);
            }

            for (int i = 0; i < propCount; i++)
            {
                PropPlacement prop = props[i];
                int axisValue = splitOnX ? prop.GridX : prop.GridZ;
                if (axisValue <= splitValue) leftProps.Add(prop);
                else rightProps.Add(prop);
            }

            int leftTotal = leftTiles.Count + leftProps.Count;
            int rightTotal = rightTiles.Count + rightProps.Count;
            // The midpoint can leave one side empty when integer division truncates toward zero.
            // For example, GridX -3..-2 gives a split of -2, sending everything left; the index
            // split below then runs instead.
            if (leftTotal > 0 && rightTotal > 0)
            {
                SplitAndBuildBucketRecursive(leftTiles, leftProps, output);
                SplitAndBuildBucketRecursive(rightTiles, rightProps, output);
                return;
            }
        }

        // Reached when all placements sit in one grid cell or the midpoint split failed. The first
        // half of the tiles and the first half of the props go to A, the rest to B, keeping list
        // order.
        List<PlacedTile2x2> fallbackTilesA = new List<PlacedTile2x2>();
        List<PlacedTile2x2> fallbackTilesB = new List<PlacedTile2x2>();
        List<PropPlacement> fallbackPropsA = new List<PropPlacement>();
        List<PropPlacement> fallbackPropsB = new List<PropPlacement>();

        int tileSplit = tileCount / 2;
        for (int i = 0; i < tileCount; i++)
        {
            if (i < tileSplit) fallbackTilesA.Add(tiles[i]);
            else fallbackTilesB.Add(tiles[i]);
        }

        int propSplit = propCount / 2;
        for (int i = 0; i < propCount; i++)
        {
            if (i < propSplit) fallbackPropsA.Add(props[i]);
            else fallbackPropsB.Add(props[i]);
        }

        // A is empty only when there are fewer than two tiles and fewer than two props (e.g. one
        // tile and one prop). The set is then emitted as one slab without checking its compressed
        // size.
        if (fallbackTilesA.Count + fallbackPropsA.Count == 0 ||
            fallbackTilesB.Count + fallbackPropsB.Count == 0)
        {
            output.Add(BuildSingleSlab(tiles, props));
            return;
        }

        SplitAndBuildBucketRecursive(fallbackTilesA, fallbackPropsA, output);
        SplitAndBuildBucketRecursive(fallbackTilesB, fallbackPropsB, output);
    }
}
