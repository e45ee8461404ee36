/*
 * Turns lists of placed tiles and props into gzip-compressed binary slab payloads. BuildSingleSlab
 * groups instances by asset GUID and writes a 10-byte header. It then writes one 20-byte layout
 * record per GUID and one packed 8-byte position per instance, before compressing the buffer.
 * Positions are stored relative to the minimum corner of all instances, and that corner is
 * returned in the payload as its offset. BuildChunkedSlabs first tries one slab for small maps;
 * otherwise it buckets instances into 24×24-cell blocks and passes each block to a recursive
 * splitter, which bisects along the longer grid axis until each compressed piece meets the size
 * target. The GUID byte caches are static and shared across all calls and threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace TSTerrainGenerator.Core
{
    /// <summary>
    /// High-performance encoder for binary V2 Slabs.
    /// <para>
    /// Key characteristics:
    /// <list type="bullet">
    ///   <item>Packed 64-bit DeltaPos encoding (18 bits per component at 0.01m precision, 10 bits rotation).</item>
    ///   <item>Layout-first plain binary structure with zero JSON serialization.</item>
    ///   <item>GZip compression (System.IO.Compression.GZipStream).</item>
    ///   <item>Spatial 24×24 clustering and recursive adaptive splitting to keep each Slab within its size limit.</item>
    /// </list>
    /// </para>
    /// </summary>
    public sealed class BuiltSlabV2Payload
    {
        /// <summary>
        /// Exact-size raw slab buffer: the header, layout records and packed positions fill it with
        /// no slack bytes.
        /// </summary>
        public byte[] UncompressedBytes { get; set; }
        public byte[] CompressedGZipBytes { get; set; }
        /// <summary>
        /// Number of distinct tile GUIDs plus distinct prop asset IDs; AssetCount below is the
        /// total number of placed instances, not distinct assets.
        /// </summary>
        public int LayoutCount { get; set; }
        public int AssetCount { get; set; }

        /// <summary>
        /// Minimum X, Y and Z over all instances. Every packed position is stored relative to this
        /// corner, so adding it back restores the input coordinates to within 0.01 m.
        /// </summary>
        public float OffsetX { get; set; }
        public float OffsetY { get; set; }
        public float OffsetZ { get; set; }
        /// <summary>
        /// Midpoints of the X and Z ranges of the instances; no Y centre is computed.
        /// </summary>
        public float CenterX { get; set; }
        public float CenterZ { get; set; }

        /// <summary>
        /// Gets the standard Markdown-wrapped Slab payload: "```base64```".
        /// </summary>
        public string ToMarkdownSlabCode()
        {
            // A payload with no compressed bytes yields an empty string rather than an empty pair
            // of fences.
            if (CompressedGZipBytes == null || CompressedGZipBytes.Length == 0)
            {
                return string.Empty;
            }

            return "```" + Convert.ToBase64String(CompressedGZipBytes) + "```";
        }
    }

    public static class SlabV2Builder
    {
        /// <summary> V2 Slab magic number: 0xD1CEFACE. </summary>
        public const int MagicNumber = unchecked((int)0xD1CEFACE);

        /// <summary> The binary V2 Slab schema version. </summary>
        public const ushort SlabVersionV2 = 2;

        /// <summary> Maximum allowed size for a compressed Slab: 30 KB. </summary>
        public const int MaxCompressedSlabBytes = 30 * 1024;

        /// <summary> Target compressed byte limit before splitting (27,500 bytes). </summary>
        public const int AdaptiveSplitTargetBytes = 27500;

        /// <summary> Safe assets count limit per chunk (~1,800). </summary>
        public const int MaxAssetsPerChunk = 1800;

        /// <summary> Spatial cluster block size (24 × 24 cells). </summary>
        public const int SpatialBlockCells2x2 = 24;

        /// <summary> Layout record struct size in bytes: 16 (GUID) + 2 (asset count) + 2 (padding) = 20 bytes. </summary>
        public const int LayoutStructSize = 20;

        /// <summary> Packed DeltaPos struct size: 8 bytes. </summary>
        public const int AssetStructSize = 8;

        /// <summary>
        /// Raw GUID bytes are cached by tile GUID string, compared ordinally so differently cased
        /// spellings of one GUID get separate entries, and by prop asset ID. Each hit returns the
        /// same array instance to every caller, so the returned arrays must not be modified.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte[]> TileGuidBytesCache = new ConcurrentDictionary<string, byte[]>(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<Guid, byte[]> PropGuidBytesCache = new ConcurrentDictionary<Guid, byte[]>();

        private static byte[] GetTileGuidBytes(string guidStr)
        {
            // Guid.Parse throws on a malformed or null string, which aborts the whole slab build.
            return TileGuidBytesCache.GetOrAdd(guidStr, s => Guid.Parse(s).ToByteArray());
        }

        private static byte[] GetPropGuidBytes(Guid guid)
        {
            return PropGuidBytesCache.GetOrAdd(guid, g => g.ToByteArray());
        }

        /// <summary>
        /// Encodes a single float position and 10-bit rotation into a packed 64-bit integer.
        /// Bit layout: X = bits 0–17 (18 bits), Y = bits 18–35 (18 bits), Z = bits 36–53 (18 bits), R = bits 54–63 (10 bits).
        /// Resolution: 0.01m.
        /// </summary>
        /// <param name="x">World-space X offset (relative to slab min).</param>
        /// <param name="y">World-space Y offset (relative to slab min).</param>
        /// <param name="z">World-space Z offset (relative to slab min).</param>
        /// <param name="tenBitsRotation">Rotation value (0–1023).</param>
        public static ulong EncodePos54Bits10(float x, float y, float z, ushort tenBitsRotation)
        {
            // NaN and infinities become 0 before scaling, so the conversions below always have a
            // finite input.
            float ax = float.IsNaN(x) || float.IsInfinity(x) ? 0f : x;
            float ay = float.IsNaN(y) || float.IsInfinity(y) ? 0f : y;
            float az = float.IsNaN(z) || float.IsInfinity(z) ? 0f : z;

            // Scales to hundredths, rounds (ties to even under Math.Round's default), and clamps
            // into the 18-bit range 0..262143. For example, 1.234 m becomes 123 and decodes as
            // 1.23. Negative values become 0, and anything past 2621.43 m saturates at the
            // maximum.
            uint xIdx = (uint)Math.Clamp((long)Math.Round(Math.Max(0.0, (double)ax * 100.0)), 0L, 262143L);
            uint yIdx = (uint)Math.Clamp((long)Math.Round(Math.Max(0.0, (double)ay * 100.0)), 0L, 262143L);
            uint zIdx = (uint)Math.Clamp((long)Math.Round(Math.Max(0.0, (double)az * 100.0)), 0L, 262143L);
            // Only the low 10 bits of the rotation are kept; for example, 1030 is stored as 6.
            ulong rTen = (uint)(tenBitsRotation & 0x3FF);

            // Example: x index 123, y index 0, z index 5 and rotation 2 pack as 123 | (5 << 36) |
            // (2 << 54).
            return (ulong)xIdx |
                   ((ulong)yIdx << 18) |
                   ((ulong)zIdx << 36) |
                   (rTen << 54);
        }

        /// <summary>
        /// Decodes a packed integer back into float position and the low 8 bits of the rotation value.
        /// </summary>
        public static void DecodePos54Bits10(ulong encoded, out float x, out float y, out float z, out byte rotationCode)
        {
            // Each 18-bit mask limits a decoded coordinate to 0..2621.43.
            int xIdx = (int)(encoded & 0x3FFFFUL);
            int yIdx = (int)((encoded >> 18) & 0x3FFFFUL);
            int zIdx = (int)((encoded >> 36) & 0x3FFFFUL);

            x = xIdx / 100f;
            y = yIdx / 100f;
            z = zIdx / 100f;
            // Masking with 0xFF keeps bits 54–61 only, so a stored rotation of 256 or more comes
            // back reduced modulo 256.
            rotationCode = (byte)((encoded >> 54) & 0xFFUL);
        }

        /// <summary>
        /// Builds a single uncompressed Slab and its gzipped payload.
        /// <para>This method does NOT chunk or split: caller must ensure:
        /// <list type="bullet">
        ///   <item><c>unique layouts ≤ 65535</c></item>
        ///   <item><c>instances per layout ≤ 65535</c></item>
        /// </list></para>
        /// </summary>
        /// <param name="tiles">The list of tiles to encode. Must not be empty unless props are provided.</param>
        /// <param name="props">Optional list of prop placements to encode.</param>
        /// <returns>The encoded and compressed BuiltSlabV2Payload.</returns>
        public static BuiltSlabV2Payload BuildSingleSlab(IReadOnlyList<PlacedTile2x2> tiles, IReadOnlyList<PropPlacement> props = null)
        {
            // Null lists count as empty. The method throws only when both lists are null or empty.
            int tileCount = tiles != null ? tiles.Count : 0;
            int propCount = props != null ? props.Count : 0;
            int totalInstances = tileCount + propCount;
            if (totalInstances == 0)
            {
                throw new ArgumentException("Tile and prop lists cannot both be empty.", nameof(tiles));
            }

            // Bounds are taken over tiles and props together. No maximum Y is tracked because only
            // the X and Z centres are reported.
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxZ = float.MinValue;

            for (int i = 0; i < tileCount; i++)
            {
                PlacedTile2x2 tile = tiles[i];
                if (tile.RelX < minX) minX = tile.RelX;
                if (tile.RelY < minY) minY = tile.RelY;
                if (tile.RelZ < minZ) minZ = tile.RelZ;
                if (tile.RelX > maxX) maxX = tile.RelX;
                if (tile.RelZ > maxZ) maxZ = tile.RelZ;
            }
            for (int i = 0; i < propCount; i++)
            {
                PropPlacement p = props[i];
                if (p.RelX < minX) minX = p.RelX;
                if (p.RelY < minY) minY = p.RelY;
                if (p.RelZ < minZ) minZ = p.RelZ;
                if (p.RelX > maxX) maxX = p.RelX;
                if (p.RelZ > maxZ) maxZ = p.RelZ;
            }

            // Tiles are grouped by GUID string in first-seen order, so layout records and instance
            // runs follow input order, and identical input gives identical uncompressed bytes.
            var groupsByGuid = new Dictionary<string, List<PlacedTile2x2>>(StringComparer.Ordinal);
            var uniqueGuidsOrder = new List<string>(16);

            for (int i = 0; i < tileCount; i++)
            {
                PlacedTile2x2 tile = tiles[i];
                if (!groupsByGuid.TryGetValue(tile.TileGuid, out var list))
                {
                    list = new List<PlacedTile2x2>(64);
                    groupsByGuid[tile.TileGuid] = list;
                    uniqueGuidsOrder.Add(tile.TileGuid);
                }
                list.Add(tile);
            }

            // Props are grouped the same way by AssetId. Tile groups and prop groups stay separate
            // even if a prop ID matches a tile GUID.
            var groupsByAssetId = new Dictionary<Guid, List<PropPlacement>>();
            var uniqueAssetsOrder = new List<Guid>(32);

            for (int i = 0; i < propCount; i++)
            {
                PropPlacement p = props[i];
                if (!groupsByAssetId.TryGetValue(p.AssetId, out var list))
                {
                    list = new List<PropPlacement>(32);
                    groupsByAssetId[p.AssetId] = list;
                    uniqueAssetsOrder.Add(p.AssetId);
                }
                list.Add(p);
            }

            // The layout count is written as a ushort, so it is checked before anything is
            // written. Without this check, 70,000 distinct GUIDs would silently wrap and be stored
            // as 4,464.
            int layoutCount = uniqueGuidsOrder.Count + uniqueAssetsOrder.Count;
            if (layoutCount > ushort.MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(tiles), $"Single V2 Slab cannot exceed {ushort.MaxValue} layouts (got {layoutCount}). Use BuildChunkedSlabs.");
            }
            // Per-layout instance counts are also written as ushorts, so each tile group and each
            // prop group is checked the same way.
            for (int i = 0; i < uniqueGuidsOrder.Count; i++)
            {
                int count = groupsByGuid[uniqueGuidsOrder[i]].Count;
                if (count > ushort.MaxValue)
                {
                    throw new ArgumentOutOfRangeException(nameof(tiles), $"Single V2 Slab layout cannot exceed {ushort.MaxValue} instances (got {count}). Use BuildChunkedSlabs.");
                }
            }
            for (int i = 0; i < uniqueAssetsOrder.Count; i++)
            {
                int count = groupsByAssetId[uniqueAssetsOrder[i]].Count;
                if (count > ushort.MaxValue)
                {
                    throw new ArgumentOutOfRangeException(nameof(props), $"Single V2 Slab prop layout cannot exceed {ushort.MaxValue} instances (got {count}). Use BuildChunkedSlabs.");
                }
            }

            // The header is 10 bytes: 4 for the magic number, 2 for the version, 2 for the layout
            // count and 2 of padding. Example: 3 tile GUIDs, 1 prop ID and 100 instances give 10 +
            // 4·20 + 100·8 = 890 bytes. The MemoryStream wraps this fixed array and cannot grow,
            // so the writes below must add up to exactly this size or a write throws.
            int strideBytes = 10 + (layoutCount * LayoutStructSize) + (totalInstances * AssetStructSize);
            byte[] buffer = new byte[strideBytes];

            using (var ms = new MemoryStream(buffer, true))
            using (var writer = new BinaryWriter(ms))
            {
                // BinaryWriter writes every field little-endian.
                writer.Write(MagicNumber);
                writer.Write(SlabVersionV2);
                writer.Write((ushort)layoutCount);
                writer.Write((ushort)0); // Padding

                // Layout records go tiles first, then props, and the instance runs below use the
                // same order. The reader therefore takes the count in the nth record as the number
                // of following 8-byte entries that belong to that GUID.
                for (int i = 0; i < uniqueGuidsOrder.Count; i++)
                {
                    string guidStr = uniqueGuidsOrder[i];
                    writer.Write(GetTileGuidBytes(guidStr));
                    writer.Write((ushort)groupsByGuid[guidStr].Count);
                    writer.Write((ushort)0); // Padding
                }

                for (int i = 0; i < uniqueAssetsOrder.Count; i++)
                {
                    Guid assetId = uniqueAssetsOrder[i];
                    writer.Write(GetPropGuidBytes(assetId));
                    writer.Write((ushort)groupsByAssetId[assetId].Count);
                    writer.Write((ushort)0); // Padding
                }

                for (int g = 0; g < uniqueGuidsOrder.Count; g++)
                {
                    var tilesInGroup = groupsByGuid[uniqueGuidsOrder[g]];
                    for (int i = 0; i < tilesInGroup.Count; i++)
                    {
                        PlacedTile2x2 t = tilesInGroup[i];
                        // Subtracting the shared minimum makes every offset non-negative, so the
                        // encoder's clamp at 0 discards nothing; callers restore world positions
                        // by adding OffsetX, OffsetY and OffsetZ back.
                        float rx = Math.Max(0f, t.RelX - minX);
                        float ry = Math.Max(0f, t.RelY - minY);
                        float rz = Math.Max(0f, t.RelZ - minZ);
                        ulong encoded = EncodePos54Bits10(rx, ry, rz, t.RotationCode);
                        writer.Write(encoded);
                    }
                }

                // Prop positions follow all tile positions, matching the layout record order.
                for (int g = 0; g < uniqueAssetsOrder.Count; g++)
                {
                    var propsInGroup = groupsByAssetId[uniqueAssetsOrder[g]];
                    for (int i = 0; i < propsInGroup.Count; i++)
                    {
                        PropPlacement p = propsInGroup[i];
                        float rx = Math.Max(0f, p.RelX - minX);
                        float ry = Math.Max(0f, p.RelY - minY);
                        float rz = Math.Max(0f, p.RelZ - minZ);
                        ulong encoded = EncodePos54Bits10(rx, ry, rz, p.RotationCode);
                        writer.Write(encoded);
                    }
                }

                writer.Flush();
            }

            byte[] compressed;
            using (var msComp = new MemoryStream())
            {
                // Using Optimal compression level for best compression ratio.
                using (var gz = new GZipStream(msComp, CompressionLevel.Optimal, leaveOpen: true))
                {
                    gz.Write(buffer, 0, buffer.Length);
                }
                // Read only after the GZipStream has been disposed, because disposing it writes
                // the final compressed block and the gzip trailer; leaveOpen: true keeps msComp
                // open for this read.
                compressed = msComp.ToArray();
            }

            return new BuiltSlabV2Payload
            {
                UncompressedBytes = buffer,
                CompressedGZipBytes = compressed,
                LayoutCount = layoutCount,
                AssetCount = totalInstances,
                OffsetX = minX,
                OffsetY = minY,
                OffsetZ = minZ,
                CenterX = 0.5f * (minX + maxX),
                CenterZ = 0.5f * (minZ + maxZ)
            };
        }

        /// <summary>
        /// Generator-scale overload: builds chunked Slabs by spatial block.
        /// Uses a 2D spatial bucket algorithm and recursive bisection to keep each compressed Slab within the size target.
        /// </summary>
        public static List<BuiltSlabV2Payload> BuildChunkedSlabs(IReadOnlyList<PlacedTile2x2> tiles, IReadOnlyList<PropPlacement> props = null)
        {
            // Unlike BuildSingleSlab, empty or null input returns an empty list instead of
            // throwing.
            var results = new List<BuiltSlabV2Payload>();
            int tileCount = tiles != null ? tiles.Count : 0;
            int propCount = props != null ? props.Count : 0;
            int totalAssets = tileCount + propCount;
            if (totalAssets == 0)
            {
                return results;
            }

            // The maxima start at 0, so negative grid coordinates never widen the block grid; the
            // clamps below put such instances in block 0.
            int maxGridX = 0;
            int maxGridZ = 0;
            for (int i = 0; i < tileCount; i++)
            {
                if (tiles[i].GridX > maxGridX) maxGridX = tiles[i].GridX;
                if (tiles[i].GridZ > maxGridZ) maxGridZ = tiles[i].GridZ;
            }
            for (int i = 0; i < propCount; i++)
            {
                if (props[i].GridX > maxGridX) maxGridX = props[i].GridX;
                if (props[i].GridZ > maxGridZ) maxGridZ = props[i].GridZ;
            }

            // Fastest common case: map is small enough (under 32x32 cells) AND compressed payload is safe.
            // Using global bounds, we check if the entire region compresses to 25,000 bytes or less.
            if (maxGridX < 32 && maxGridZ < 32 && totalAssets <= MaxAssetsPerChunk)
            {
                BuiltSlabV2Payload single = BuildSingleSlab(tiles, props);
                if (single.CompressedGZipBytes.Length <= 25000)
                {
                    results.Add(single);
                    return results;
                }
            }

            // Spatial clustering: divide the map into spatial buckets of 24x24 cells.
            int blocksX = (maxGridX / SpatialBlockCells2x2) + 1;
            int blocksZ = (maxGridZ / SpatialBlockCells2x2) + 1;
            int numBuckets = blocksX * blocksZ;

            // Buckets are indexed row-major as bz*blocksX + bx and allocated only when first used,
            // so empty blocks cost only a null slot. Results come out ordered by Z block first,
            // then X block.
            var tileBuckets = new List<PlacedTile2x2>[numBuckets];
            var propBuckets = new List<PropPlacement>[numBuckets];

            for (int i = 0; i < tileCount; i++)
            {
                PlacedTile2x2 t = tiles[i];
                int bx = Math.Clamp(t.GridX / SpatialBlockCells2x2, 0, blocksX - 1);
                int bz = Math.Clamp(t.GridZ / SpatialBlockCells2x2, 0, blocksZ - 1);
                int bIdx = bz * blocksX + bx;
                if (tileBuckets[bIdx] == null) tileBuckets[bIdx] = new List<PlacedTile2x2>(1024);
                tileBuckets[bIdx].Add(t);
            }

            for (int i = 0; i < propCount; i++)
            {
                PropPlacement p = props[i];
                int bx = Math.Clamp(p.GridX / SpatialBlockCells2x2, 0, blocksX - 1);
                int bz = Math.Clamp(p.GridZ / SpatialBlockCells2x2, 0, blocksZ - 1);
                int bIdx = bz * blocksX + bx;
                if (propBuckets[bIdx] == null) propBuckets[bIdx] = new List<PropPlacement>(512);
                propBuckets[bIdx].Add(p);
            }

            for (int bIdx = 0; bIdx < numBuckets; bIdx++)
            {
                var tList = tileBuckets[bIdx];
                var pList = propBuckets[bIdx];
                if ((tList == null || tList.Count == 0) && (pList == null || pList.Count == 0))
                {
                    continue;
                }

                // An empty array replaces a missing list because the recursive splitter reads
                // Count without checking for null.
                var tSafe = (IReadOnlyList<PlacedTile2x2>)(tList ?? (IReadOnlyList<PlacedTile2x2>)Array.Empty<PlacedTile2x2>());
                var pSafe = (IReadOnlyList<PropPlacement>)(pList ?? (IReadOnlyList<PropPlacement>)Array.Empty<PropPlacement>());

                SplitAndBuildBucketRecursive(tSafe, pSafe, results);
            }

            return results;
        }

        /// <summary>
        /// Appends one or more payloads for the given instances to output, recursing until each
        /// piece is accepted. When a set is split, the lower half is always emitted before the
        /// upper half.
        /// </summary>
        private static void SplitAndBuildBucketRecursive(IReadOnlyList<PlacedTile2x2> tiles, IReadOnlyList<PropPlacement> props, List<BuiltSlabV2Payload> output)
        {
            int tileCount = tiles.Count;
            int propCount = props.Count;
            int totalAssets = tileCount + propCount;
            if (totalAssets == 0)
            {
                return;
            }

            // If assets count is safe, attempt to compress the single bucket Slab directly.
            if (totalAssets <= MaxAssetsPerChunk)
            {
                // A set of more than 1800 instances is never built here and goes straight to
                // splitting. A built slab is kept if it compresses to 27,500 bytes or less, or,
                // for 32 or fewer instances, if it stays within the 30,720-byte hard maximum.
                BuiltSlabV2Payload single = BuildSingleSlab(tiles, props);
                if (single.CompressedGZipBytes.Length <= AdaptiveSplitTargetBytes || (totalAssets <= 32 && single.CompressedGZipBytes.Length <= MaxCompressedSlabBytes))
                {
                    output.Add(single);
                    return;
                }
            }

            // Calculate bounding box of both tiles and props to choose a split axis
            int minGridX = int.MaxValue, maxGridX = int.MinValue, minGridZ = int.MaxValue, maxGridZ = int.MinValue;
            // The bounding box is taken from integer grid cells, not from the Rel world
            // coordinates.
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

            // Split along the longer axis.
            bool splitAlongX = spanX >= spanZ;

            // Ties between the spans favour X. When all instances share one cell, both spans are 0
            // and control goes to the index split below.
            if (spanX > 0 || spanZ > 0)
            {
                // Integer midpoint; instances at or below it go to half A. Example: an X range of
                // 10..13 gives 23/2 = 11, so A holds cells 10–11 and B holds 12–13.
                int splitValue = splitAlongX ? (minGridX + maxGridX) / 2 : (minGridZ + maxGridZ) / 2;

                var tHalfA = new List<PlacedTile2x2>(tileCount / 2 + 1);
                var tHalfB = new List<PlacedTile2x2>(tileCount / 2 + 1);
                var pHalfA = new List<PropPlacement>(propCount / 2 + 1);
                var pHalfB = new List<PropPlacement>(propCount / 2 + 1);

                for (int i = 0; i < tileCount; i++)
                {
                    int val = splitAlongX ? tiles[i].GridX : tiles[i].GridZ;
                    if (val <= splitValue) tHalfA.Add(tiles[i]);
                    else tHalfB.Add(tiles[i]);
                }
                for (int i = 0; i < propCount; i++)
                {
                    int val = splitAlongX ? props[i].GridX : props[i].GridZ;
                    if (val <= splitValue) pHalfA.Add(props[i]);
                    else pHalfB.Add(props[i]);
                }

                int countA = tHalfA.Count + pHalfA.Count;
                int countB = tHalfB.Count + pHalfB.Count;

                // With non-negative cells, both halves are non-empty here, because the minimum
                // cell lands in A and the maximum in B. Division truncates toward zero, though, so
                // with negative cells B can be empty: a range of -1..0 gives a split of 0. In that
                // case the index split below takes over.
                if (countA > 0 && countB > 0)
                {
                    SplitAndBuildBucketRecursive(tHalfA, pHalfA, output);
                    SplitAndBuildBucketRecursive(tHalfB, pHalfB, output);
                    return;
                }
            }

            // Sequential 50/50 index split fallback (when everything shares the same grid cell coordinates).
            var fallbackA = new List<PlacedTile2x2>();
            var fallbackB = new List<PlacedTile2x2>();
            var propFallbackA = new List<PropPlacement>();
            var propFallbackB = new List<PropPlacement>();

            int mid = tileCount / 2;
            for (int i = 0; i < tileCount; i++)
            {
                if (i < mid) fallbackA.Add(tiles[i]);
                else fallbackB.Add(tiles[i]);
            }
            int propMid = propCount / 2;
            for (int i = 0; i < propCount; i++)
            {
                if (i < propMid) propFallbackA.Add(props[i]);
                else propFallbackB.Add(props[i]);
            }

            // A is empty whenever each list has at most one entry; for example, one tile plus one
            // prop both land in B because mid and propMid are 0. The whole set is then emitted as
            // one slab with no size check, which ends the recursion.
            if ((fallbackA.Count + propFallbackA.Count) == 0 || (fallbackB.Count + propFallbackB.Count) == 0)
            {
                output.Add(BuildSingleSlab(tiles, props));
                return;
            }

            // Each half has strictly fewer instances than the input, so the recursion always
            // terminates.
            SplitAndBuildBucketRecursive(fallbackA, propFallbackA, output);
            SplitAndBuildBucketRecursive(fallbackB, propFallbackB, output);
        }
    }
}
