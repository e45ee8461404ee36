/*
 * Holds one placeable prop as an immutable record: asset identity, Russian display name, category,
 * footprint radius, height, EmbedY, weight and placement flags, all set once in the constructor.
 */
using System;

namespace TSTerrainGenerator.Core
{
    public sealed class PropDef
    {
        public string Guid { get; }
        public System.Guid AssetId { get; }
        public string AssetName { get; }
        public string DisplayNameRu { get; }
        public PropCategory Category { get; }
        public float FootprintRadius { get; }
        public float Height { get; }
        public float EmbedY { get; }
        public float Weight { get; }
        public bool IsLarge { get; }
        public bool AllowOnWater { get; }
        public bool ShorelineOnly { get; }
        public bool IsModularTaigaPine { get; }

        /// <summary>
        /// The four flags default to false, so callers pass only those that apply.
        /// </summary>
        public PropDef(string guid, string assetName, string displayNameRu, PropCategory category,
            float footprintRadius, float height, float embedY, float weight,
            bool isLarge = false, bool allowOnWater = false, bool shorelineOnly = false,
            bool isModularTaigaPine = false)
        {
            Guid = guid;
            // The id string is parsed once and kept alongside its raw form; a malformed string
            // makes Guid.Parse throw, so the object is never built.
            AssetId = System.Guid.Parse(guid);
            AssetName = assetName;
            DisplayNameRu = displayNameRu;
            Category = category;
            FootprintRadius = footprintRadius;
            Height = height;
            EmbedY = embedY;
            Weight = weight;
            IsLarge = isLarge;
            AllowOnWater = allowOnWater;
            ShorelineOnly = shorelineOnly;
            IsModularTaigaPine = isModularTaigaPine;
        }
    }
}
