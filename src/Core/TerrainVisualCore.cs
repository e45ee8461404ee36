/*
 * Immutable value types describe how generated terrain looks: an RGB colour that can be blended
 * and rescaled, floor-tile definitions tied to a biome and a normalized elevation band, and biome
 * records with ideal climate values and their tile list. Each tile names its biome by BiomeId,
 * while each biome holds its tiles directly. The Russian name properties are computed on every
 * read by passing the English text and the stored Russian text to Loc.Tr.
 */
using System;
using System.Collections.Generic;

namespace TSTerrainGenerator.Core
{
    public readonly struct RgbColor
    {
        public readonly byte R;
        public readonly byte G;
        public readonly byte B;

        public RgbColor(byte r, byte g, byte b)
        {
            R = r;
            G = g;
            B = b;
        }

        /// <summary>
        /// t is clamped first, so values outside 0..1 return an endpoint instead of extrapolating.
        /// For example, a.R = 100, b.R = 200 and t = 0.25 give 100 + 100 * 0.25 = 125. Math.Round
        /// rounds exact halves to the even neighbour, so 2.5 becomes 2.
        /// </summary>
        public static RgbColor Lerp(RgbColor a, RgbColor b, float t)
        {
            t = PerlinNoise2D.Clamp01(t);
            return new RgbColor(
                (byte)Math.Clamp((int)Math.Round(a.R + (b.R - a.R) * t), 0, 255),
                (byte)Math.Clamp((int)Math.Round(a.G + (b.G - a.G) * t), 0, 255),
                (byte)Math.Clamp((int)Math.Round(a.B + (b.B - a.B) * t), 0, 255));
        }

        /// <summary>
        /// Each channel is multiplied on its own, which keeps the hue ratios until a channel
        /// saturates. For example, R = 200 with factor 1.5 gives 300, which clamps to 255. Any
        /// negative factor gives black.
        /// </summary>
        public RgbColor Scale(float factor)
        {
            return new RgbColor(
                (byte)Math.Clamp((int)Math.Round(R * factor), 0, 255),
                (byte)Math.Clamp((int)Math.Round(G * factor), 0, 255),
                (byte)Math.Clamp((int)Math.Round(B * factor), 0, 255));
        }
    }

    public sealed class SurfaceTile2x2Def
    {
        private readonly string _displayNameRu;

        public string Guid { get; }
        public string AssetName { get; }
        public string DisplayNameEn { get; }
        public string DisplayNameRu => Loc.Tr(DisplayNameEn, _displayNameRu);

        public BiomeId Biome { get; }
        public float Weight { get; }
        public float MinElevationNorm { get; }
        public float MaxElevationNorm { get; }
        public RgbColor PreviewColor { get; }
        public bool IsWaterTile { get; }

        /// <summary>
        /// The arguments are stored exactly as given. isWaterTile is optional and defaults to
        /// false.
        /// </summary>
        public SurfaceTile2x2Def(string guid, string assetName, string displayNameEn, string displayNameRu, BiomeId biome, float weight, float minElevationNorm, float maxElevationNorm, RgbColor previewColor, bool isWaterTile = false)
        {
            Guid = guid;
            AssetName = assetName;
            DisplayNameEn = displayNameEn;
            _displayNameRu = displayNameRu;
            Biome = biome;
            Weight = weight;
            MinElevationNorm = minElevationNorm;
            MaxElevationNorm = maxElevationNorm;
            PreviewColor = previewColor;
            IsWaterTile = isWaterTile;
        }
    }

    public sealed class BiomeDefinition
    {
        private readonly string _nameRu;
        private readonly string _shortNameRu;
        private readonly string _descriptionRu;

        public BiomeId Id { get; }
        public string NameEn { get; }
        public string ShortNameEn { get; }
        public string DescriptionEn { get; }
        public string NameRu => Loc.Tr(NameEn, _nameRu);
        public string ShortNameRu => Loc.Tr(ShortNameEn, _shortNameRu);
        public string DescriptionRu => Loc.Tr(DescriptionEn, _descriptionRu);
        public RgbColor AccentColor { get; }
        public float IdealTemperature { get; }
        public float IdealMoisture { get; }
        public float IdealElevation { get; }
        public IReadOnlyList<SurfaceTile2x2Def> Tiles { get; }

        /// <summary>
        /// The tiles list is stored by reference.
        /// </summary>
        public BiomeDefinition(BiomeId id, string nameEn, string shortNameEn, string descriptionEn, string nameRu, string shortNameRu, string descriptionRu, RgbColor accentColor, float idealTemperature, float idealMoisture, float idealElevation, IReadOnlyList<SurfaceTile2x2Def> tiles)
        {
            Id = id;
            NameEn = nameEn;
            ShortNameEn = shortNameEn;
            DescriptionEn = descriptionEn;
            _nameRu = nameRu;
            _shortNameRu = shortNameRu;
            _descriptionRu = descriptionRu;
            AccentColor = accentColor;
            IdealTemperature = idealTemperature;
            IdealMoisture = idealMoisture;
            IdealElevation = idealElevation;
            Tiles = tiles;
        }
    }
}
