/*
 * Holds one built slab: the raw and gzip bytes, layout and asset counts, the minimum corner
 * subtracted from every position, and the X/Z centre.
 */
using System;

namespace TSTerrainGenerator.Core;

public sealed class BuiltSlabV2Payload
{
    public byte[]? UncompressedBytes { get; set; }

    public byte[]? CompressedGZipBytes { get; set; }

    public int LayoutCount { get; set; }

    public int AssetCount { get; set; }

    public float OffsetX { get; set; }

    public float OffsetY { get; set; }

    public float OffsetZ { get; set; }

    public float CenterX { get; set; }

    public float CenterZ { get; set; }

    public string ToMarkdownSlabCode()
    {
        if (CompressedGZipBytes == null || CompressedGZipBytes.Length == 0)
        {
            return string.Empty;
        }

        // Wraps the Base64 of the compressed bytes in triple backticks; with no compressed bytes
        // the result is an empty string.
        return "```" + Convert.ToBase64String(CompressedGZipBytes) + "```";
    }
}
