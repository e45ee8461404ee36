/*
 * Holds the fixed catalogue of road types, paving materials and their tile pieces, indexed by enum
 * so that lookups of unknown ids fall back to the first entry. Tile placement starts from a
 * four-bit mask of neighbouring road cells. SelectRoadTile sends that mask to the directional
 * pieces, to the cobblestone edge and corner scheme, or to a weighted random surface tile, and
 * returns a rotation code through an out parameter. Bridges first resolve wooden or stone;
 * SelectBridgeDeckTile then either reuses the road logic for stone or picks a weighted wooden deck
 * that follows the road axis. Retaining foundations are chosen by biome, material and cut or fill
 * depth, and every random choice comes from PerlinNoise2D hashes of the seed and the cell
 * coordinates rather than from a generator with state.
 */
using System.Collections.Generic;

namespace TSTerrainGenerator.Core
{
    // ══════════════════════════════════════════════════════════════════
    //  Определения типов дорог (ширина, обочины, покрытие)
    // ══════════════════════════════════════════════════════════════════
    public sealed class RoadTypeDef
    {
        /// <summary>
        /// The Russian texts are private and are reached only through the Ru properties, which pass
        /// them to Loc.Tr together with the English text.
        /// </summary>
        private readonly string _nameRu;
        private readonly string _shortNameRu;
        private readonly string _descriptionRu;

        public RoadType Id { get; }
        public string NameEn { get; }
        public string ShortNameEn { get; }
        public string DescriptionEn { get; }
        /// <summary>
        /// These are evaluated on every read and never cached, so the returned string follows
        /// whatever Loc.Tr gives at the moment of the call.
        /// </summary>
        public string NameRu => Loc.Tr(NameEn, _nameRu);
        public string ShortNameRu => Loc.Tr(ShortNameEn, _shortNameRu);
        public string DescriptionRu => Loc.Tr(DescriptionEn, _descriptionRu);
        public RgbColor PreviewColor { get; }
        /// <summary>
        /// Widths are counted in cells; the descriptions give one cell as two units, so the
        /// highway's width of 3 reads as 6 units.
        /// </summary>
        public int DefaultWidthCells { get; }
        public int DefaultShoulderBlendCells { get; }
        public float DefaultSlopeAvoidance { get; }
        public float DefaultMeanderStrength { get; }
        /// <summary>
        /// The catalogue pairs Trail with GrassyTrail, CountryRoad with GravelDirt and
        /// IntercityHighway with Cobblestone.
        /// </summary>
        public RoadMaterial DefaultMaterial { get; }

        /// <summary>
        /// The constructor only stores its arguments; it checks no widths, strengths or nulls.
        /// </summary>
        public RoadTypeDef(RoadType id,
                           string nameEn, string shortNameEn, string descriptionEn,
                           string nameRu, string shortNameRu, string descriptionRu,
                           RgbColor previewColor,
                           int defaultWidthCells, int defaultShoulderBlendCells,
                           float defaultSlopeAvoidance, float defaultMeanderStrength,
                           RoadMaterial defaultMaterial)
        {
            Id = id;
            NameEn = nameEn;
            ShortNameEn = shortNameEn;
            DescriptionEn = descriptionEn;
            _nameRu = nameRu;
            _shortNameRu = shortNameRu;
            _descriptionRu = descriptionRu;
            PreviewColor = previewColor;
            DefaultWidthCells = defaultWidthCells;
            DefaultShoulderBlendCells = defaultShoulderBlendCells;
            DefaultSlopeAvoidance = defaultSlopeAvoidance;
            DefaultMeanderStrength = defaultMeanderStrength;
            DefaultMaterial = defaultMaterial;
        }
    }

    // ══════════════════════════════════════════════════════════════════
    //  Каталог дорог
    // ══════════════════════════════════════════════════════════════════
    public static class RoadCatalog
    {
        /// <summary>
        /// Neighbour bit flags. A cell's mask ORs the directions that hold road, so north plus
        /// south is 5 and all four is 15; the tile switches below match on these values.
        /// </summary>
        public const int DirNorth = 1;
        public const int DirEast = 2;
        public const int DirSouth = 4;
        public const int DirWest = 8;

        /// <summary>
        /// Foundation ids returned by SelectRetainingFoundationGuid. Only the rock and masonry ids
        /// also have RoadTileDef entries here, so the sandstone and basalt ids never appear in
        /// GetAllUniqueTileDefs.
        /// </summary>
        public const string RockFoundationGuid = "b83392b1-8833-43c9-a97f-2ac3df659e66";
        public const string MasonryFoundationGuid = "074f33e5-bf55-47cc-802a-11542f510e5e";
        public const string SandstoneFoundationGuid = "ed6a96ab-857f-4ea2-ae2c-490f0da92533";
        public const string BasaltFoundationGuid = "0fc0a09b-35fa-4d8f-9397-3639f4404b8a";

        /// <summary>
        /// This field must stay above AllMaterialDefs because the cobblestone material references
        /// it; C# runs static field initialisers in textual order, so moving it below would pass
        /// null into that definition.
        /// </summary>
        public static readonly RoadTileDef RockFoundationTile =
            new RoadTileDef(RockFoundationGuid, "Cave Floor - Rock 01", "Каменный фундамент (2x2)",
                RoadTilePieceKind.Foundation, 1f, new RgbColor(118, 122, 130), false);

        /// <summary>
        /// It shares its id with the first ancient paved surface tile, so BuildUniqueTiles keeps
        /// that surface entry and skips this one.
        /// </summary>
        public static readonly RoadTileDef MasonryFoundationTile =
            new RoadTileDef(MasonryFoundationGuid, "Castle Ruins floor stone 2x2", "Опорная каменная кладка (2x2)",
                RoadTilePieceKind.Foundation, 1f, new RgbColor(142, 136, 122), false);

        /// <summary>
        /// The wooden deck weights 0.46, 0.34 and 0.20 sum to 1.0, so each weight is also that
        /// deck's share of picks.
        /// </summary>
        public static readonly RoadTileDef BridgeWoodHeavyTile =
            new RoadTileDef("3769a3d0-b979-4a9d-a358-f02554ee5b92", "Castle Ruins Wood - Large", "Мост: тяжёлый деревянный настил (2x2)",
                RoadTilePieceKind.Surface, 0.46f, new RgbColor(136, 96, 58), false);

        public static readonly RoadTileDef BridgeWoodPlankTile =
            new RoadTileDef("6e8cee0f-afe4-4538-b0df-b339ab42bebb", "Rural Floor 04", "Мост: дощатый настил (2x2)",
                RoadTilePieceKind.Surface, 0.34f, new RgbColor(148, 108, 66), false);

        public static readonly RoadTileDef BridgeWoodTavernTile =
            new RoadTileDef("e62c6746-cecf-46bf-8b20-f81738f1d220", "Tavern Floor 03", "Мост: тёсаный брус (2x2)",
                RoadTilePieceKind.Surface, 0.20f, new RgbColor(128, 88, 54), false);

        /// <summary>
        /// This is the pool SelectWeightedSurfaceTile draws from for wooden bridges;
        /// BuildUniqueTiles also appends it to the unique tile list.
        /// </summary>
        private static readonly RoadTileDef[] WoodenBridgeDeckTiles =
        {
            BridgeWoodHeavyTile,
            BridgeWoodPlankTile,
            BridgeWoodTavernTile
        };

        /// <summary>
        /// Order matters: GetRoadType returns the first entry, Trail, for any road type missing
        /// from this array.
        /// </summary>
        private static readonly RoadTypeDef[] AllRoadTypeDefs =
        {
            new RoadTypeDef(RoadType.Trail,
                nameEn: "Footpath Trail",
                shortNameEn: "Trail",
                descriptionEn: "Narrow winding footpath (1 cell = 2 u.) gently skirting steep hills.",
                nameRu: "Тропинка",
                shortNameRu: "Тропа",
                descriptionRu: "Узкая извилистая тропа (1 яч. = 2 ед.) с мягким огибанием крутых холмов.",
                new RgbColor(148, 152, 92),
                defaultWidthCells: 1, defaultShoulderBlendCells: 1,
                defaultSlopeAvoidance: 0.55f, defaultMeanderStrength: 0.55f,
                defaultMaterial: RoadMaterial.GrassyTrail),
            new RoadTypeDef(RoadType.CountryRoad,
                nameEn: "Country Road",
                shortNameEn: "Country",
                descriptionEn: "Packed rural track (2 cells = 4 u.) with smoothed roadside verges.",
                nameRu: "Просёлочная дорога",
                shortNameRu: "Просёлочная",
                descriptionRu: "Укатанная сельская дорога (2 яч. = 4 ед.) со сглаженными обочинами.",
                new RgbColor(168, 132, 90),
                defaultWidthCells: 2, defaultShoulderBlendCells: 2,
                defaultSlopeAvoidance: 0.72f, defaultMeanderStrength: 0.35f,
                defaultMaterial: RoadMaterial.GravelDirt),
            new RoadTypeDef(RoadType.IntercityHighway,
                nameEn: "King's Highway",
                shortNameEn: "Highway",
                descriptionEn: "Wide paved highway (3 cells = 6 u.) smoothly avoiding slopes with broad shoulders.",
                nameRu: "Межгородской тракт",
                shortNameRu: "Тракт",
                descriptionRu: "Широкий мощёный тракт (3 яч. = 6 ед.), плавно обходящий склоны с широкими откосами.",
                new RgbColor(174, 178, 188),
                defaultWidthCells: 3, defaultShoulderBlendCells: 3,
                defaultSlopeAvoidance: 0.9f, defaultMeanderStrength: 0.18f,
                defaultMaterial: RoadMaterial.Cobblestone)
        };

        /// <summary>
        /// The first material is the fallback for GetMaterial, and its primary surface tile is the
        /// fallback when SelectWeightedSurfaceTile gets an empty pool. Weights within a material
        /// need not sum to one, because selection scales the hash by their total. Only Cobblestone
        /// passes a foundation tile.
        /// </summary>
        private static readonly RoadMaterialDef[] AllMaterialDefs =
        {
            new RoadMaterialDef(RoadMaterial.GrassyTrail,
                "Grassy Trail",
                "Trail",
                "Beaten footpath with grassy edges and auto-fitted corners, T-junctions, and crossroads.",
                "Grassy Road (Straight / Corner / T / Crossroad, 2×2, 0.5 u.)",
                "Тропа по траве",
                "Тропа",
                "Утоптанная тропа с травяными кромками и автостыковкой поворотов, T-развязок и перекрёстков.",
                "Grassy Road (Straight / Corner / T / Crossroad, 2×2, 0.5 ед.)",
                new RgbColor(156, 158, 96), new RgbColor(94, 118, 62),
                false,
                true,
                null,
                new[]
                {
                    new RoadTileDef("3d515a3f-0cbd-429b-9d62-a106b789a70b", "Grassy Road ", "Тропа по траве: прямая (2x2)", RoadTilePieceKind.Straight, 1f, new RgbColor(156, 158, 96), false),
                    new RoadTileDef("dff671dd-f026-4f6a-93b0-4d85710d0fcc", "Grassy Road  Corner", "Тропа по траве: поворот (2x2)", RoadTilePieceKind.Corner, 1f, new RgbColor(152, 156, 94), false),
                    new RoadTileDef("cc31a318-192c-400b-a179-e604a8fb9ab8", "Grassy Road T", "Тропа по траве: развилка T (2x2)", RoadTilePieceKind.TJunction, 1f, new RgbColor(158, 158, 98), false),
                    new RoadTileDef("0582fb0c-9fd0-4355-9bf8-821027ecc74d", "Grassy Road Crossroad", "Тропа по траве: перекрёсток (2x2)", RoadTilePieceKind.Crossroad, 1f, new RgbColor(162, 160, 100), false)
                }),
            new RoadMaterialDef(RoadMaterial.GravelDirt,
                "Gravel / Dirt",
                "Gravel",
                "Packed rural gravel-and-dirt road made of compacted earth and stony soil.",
                "burrow_floor_2x2_01, Tilled Earth, Desert Ground Dry 01 (2×2, 0.5 u.)",
                "Гравий / Грунт",
                "Гравий",
                "Плотный грунтово-гравийный просёлок из укатанной земли и каменистой почвы.",
                "burrow_floor_2x2_01, Tilled Earth, Desert Ground Dry 01 (2×2, 0.5 ед.)",
                new RgbColor(154, 120, 82), new RgbColor(96, 74, 48),
                false,
                false,
                null,
                new[]
                {
                    new RoadTileDef("34596a94-234d-4348-8cd1-dc6e468c190f", "burrow_floor_2x2_01", "Гравийный грунт (2x2)", RoadTilePieceKind.Surface, 0.45f, new RgbColor(158, 128, 92), false),
                    new RoadTileDef("d52cfe32-67b6-4717-a2cf-e59a44822f17", "Tilled Earth", "Укатанная земля (2x2)", RoadTilePieceKind.Surface, 0.35f, new RgbColor(138, 106, 72), false),
                    new RoadTileDef("f4fbf14e-df4d-4442-9dc6-c230e83ca495", "Desert Ground Dry 01", "Сухой гравийный тракт (2x2)", RoadTilePieceKind.Surface, 0.20f, new RgbColor(178, 142, 92), false)
                }),
            new RoadMaterialDef(RoadMaterial.SandstoneTrack,
                "Sandstone Track",
                "Sandstone",
                "Desert caravan track and steppe road built from four sandstone road variants.",
                "Desert Ground Road 01..04 (2×2, 0.5 u.)",
                "Песчаный тракт",
                "Песчаник",
                "Караванный песчаный тракт и степная колея из четырёх вариаций дорожных плит.",
                "Desert Ground Road 01..04 (2×2, 0.5 ед.)",
                new RgbColor(206, 166, 102), new RgbColor(142, 108, 60),
                false,
                false,
                null,
                new[]
                {
                    new RoadTileDef("5d08821a-41a6-43d1-80a7-69fbd67a51f1", "Desert Ground Road 01", "Песчаный тракт 1 (2x2)", RoadTilePieceKind.Surface, 0.28f, new RgbColor(210, 170, 104), false),
                    new RoadTileDef("516b9eb3-97c6-4f5d-b54e-d9ead24e090d", "Desert Ground Road 02", "Песчаный тракт 2 (2x2)", RoadTilePieceKind.Surface, 0.26f, new RgbColor(204, 164, 98), false),
                    new RoadTileDef("29a02fe8-1c04-4d43-827c-27bf56bca4fe", "Desert Ground Road 03", "Песчаный тракт 3 (2x2)", RoadTilePieceKind.Surface, 0.24f, new RgbColor(198, 158, 96), false),
                    new RoadTileDef("83a65410-f8f7-4b34-81a3-59606c4ba2eb", "Desert Ground Road 04", "Песчаный тракт 4 (2x2)", RoadTilePieceKind.Surface, 0.22f, new RgbColor(214, 174, 108), false)
                }),
            new RoadMaterialDef(RoadMaterial.Cobblestone,
                "Cobblestone",
                "Cobble",
                "Town and royal cobblestone road double-stacked (2×0.25 u.) over solid rock foundation.",
                "CobbleStone Floor 01 / Edge / Corner (2×2, 0.25×2 + Rock 01)",
                "Брусчатка",
                "Брусчатка",
                "Городская и королевская брусчатка с двойной укладкой по высоте (2×0.25 ед.) и скальным фундаментом без щелей.",
                "CobbleStone Floor 01 / Edge / Corner (2×2, 0.25×2 + Rock 01)",
                new RgbColor(168, 174, 186), new RgbColor(94, 100, 114),
                true,
                false,
                RockFoundationTile,
                new[]
                {
                    new RoadTileDef("6d146ada-02d4-4fab-ad2a-4fbe1a672328", "CobbleStone Floor 01", "Брусчатка: центр (2x2)", RoadTilePieceKind.Surface, 0.7f, new RgbColor(172, 178, 190), true),
                    new RoadTileDef("10a2bcc2-8d6c-4ed7-9116-5310eb225fbf", "CobbleStone Floor Edge", "Брусчатка: край (2x2)", RoadTilePieceKind.Edge, 0.2f, new RgbColor(160, 166, 178), true),
                    new RoadTileDef("24d7027c-dfef-4b55-833f-2fca795396ae", "CobbleStone Corner 01", "Брусчатка: угол (2x2)", RoadTilePieceKind.Corner, 0.1f, new RgbColor(156, 162, 174), true)
                }),
            new RoadMaterialDef(RoadMaterial.MedievalFlagstone,
                "Flagstone",
                "Flagstone",
                "Heavy dressed flagstones for medieval highways and fortress courtyards (6 variants 2×2).",
                "Moorgoth Medieval Floor 01..05 + shogun_stoneFloor2x2 (2×2, 0.5 u.)",
                "Каменная кладка",
                "Кладка",
                "Тяжёлые тёсаные плиты средневекового тракта и крепостного двора (6 вариантов 2×2).",
                "Moorgoth Medieval Floor 01..05 + shogun_stoneFloor2x2 (2×2, 0.5 ед.)",
                new RgbColor(138, 144, 152), new RgbColor(78, 82, 92),
                false,
                false,
                null,
                new[]
                {
                    new RoadTileDef("6f3d2d32-f1bb-429b-b50b-2dc8d235f2d8", "Moorgoth Medieval Floor 01", "Средневековая плита 1 (2x2)", RoadTilePieceKind.Surface, 0.20f, new RgbColor(142, 148, 156), false),
                    new RoadTileDef("604ca0e5-07bb-4544-8c09-f541f2203bf1", "Moorgoth Medieval Floor 02", "Средневековая плита 2 (2x2)", RoadTilePieceKind.Surface, 0.18f, new RgbColor(136, 142, 150), false),
                    new RoadTileDef("b31d6355-009a-45bd-a2f1-19e162c017b9", "Moorgoth Medieval Floor 03", "Средневековая плита 3 (2x2)", RoadTilePieceKind.Surface, 0.17f, new RgbColor(146, 150, 158), false),
                    new RoadTileDef("6373ce3d-54ee-4d89-ba32-bccbac401e1b", "Moorgoth Medieval Floor 04", "Средневековая плита 4 (2x2)", RoadTilePieceKind.Surface, 0.16f, new RgbColor(132, 138, 146), false),
                    new RoadTileDef("68e492d3-c9a7-4666-bffc-411ddc69d2ad", "Moorgoth Medieval Floor 05", "Средневековая плита 5 (2x2)", RoadTilePieceKind.Surface, 0.15f, new RgbColor(140, 144, 152), false),
                    new RoadTileDef("8f726e87-5bde-4e99-b997-a1651485ec92", "shogun_stoneFloor2x2", "Тёсаный камень тракта (2x2)", RoadTilePieceKind.Surface, 0.14f, new RgbColor(150, 154, 160), false)
                }),
            new RoadMaterialDef(RoadMaterial.AncientPaved,
                "Ancient Paved",
                "Ancient",
                "Weathered and cracked imperial flagstones of an ancient abandoned highway.",
                "Castle Ruins floor stone 2x2, Castle Ruins Floor 01, Dungeon Floor - Cracked (2×2)",
                "Древняя мостовая",
                "Древняя",
                "Выветренные и потрескавшиеся имперские плиты древнего заброшенного тракта.",
                "Castle Ruins floor stone 2x2, Castle Ruins Floor 01, Dungeon Floor - Cracked (2×2)",
                new RgbColor(158, 146, 124), new RgbColor(96, 86, 70),
                false,
                false,
                null,
                new[]
                {
                    new RoadTileDef(MasonryFoundationGuid, "Castle Ruins floor stone 2x2", "Древняя кладка 1 (2x2)", RoadTilePieceKind.Surface, 0.40f, new RgbColor(162, 150, 128), false),
                    new RoadTileDef("8c1eaebe-c5a5-44d6-86bd-154ce9dd811d", "Castle Ruins Floor 01", "Древняя кладка 2 (2x2)", RoadTilePieceKind.Surface, 0.35f, new RgbColor(154, 144, 124), false),
                    new RoadTileDef("4c65150a-2e46-41cf-99ef-191d31d968e0", "Dungeon Floor - Cracked", "Треснувшая мостовая (2x2)", RoadTilePieceKind.Surface, 0.25f, new RgbColor(140, 132, 114), false)
                })
        };

        /// <summary>
        /// These indexes must stay below the arrays they read, for the same reason of textual
        /// initialisation order. UniqueTileDefs also reads WoodenBridgeDeckTiles and
        /// MasonryFoundationTile, which are both declared earlier.
        /// </summary>
        private static readonly Dictionary<RoadMaterial, RoadMaterialDef> MaterialsById = BuildMaterialIndex();
        private static readonly Dictionary<RoadType, RoadTypeDef> RoadTypesById = BuildRoadTypeIndex();
        private static readonly RoadTileDef[] UniqueTileDefs = BuildUniqueTiles();

        /// <summary>
        /// A later entry with the same Id overwrites an earlier one, so a duplicated id resolves to
        /// its last definition. The capacity is sized from the array so that no resize is needed.
        /// </summary>
        private static Dictionary<RoadMaterial, RoadMaterialDef> BuildMaterialIndex()
        {
            var index = new Dictionary<RoadMaterial, RoadMaterialDef>(AllMaterialDefs.Length);
            for (int i = 0; i < AllMaterialDefs.Length; i++)
                index[AllMaterialDefs[i].Id] = AllMaterialDefs[i];
            return index;
        }

        /// <summary>
        /// This follows the same rule as BuildMaterialIndex: when ids repeat, the last definition
        /// wins.
        /// </summary>
        private static Dictionary<RoadType, RoadTypeDef> BuildRoadTypeIndex()
        {
            var index = new Dictionary<RoadType, RoadTypeDef>(AllRoadTypeDefs.Length);
            for (int i = 0; i < AllRoadTypeDefs.Length; i++)
                index[AllRoadTypeDefs[i].Id] = AllRoadTypeDefs[i];
            return index;
        }

        // Тип моста: явно заданный стиль либо автоматически по типу и покрытию дороги.
        public static bool ResolveBridgeIsStone(BridgeStyle style, RoadType roadType, RoadMaterial material)
        {
            // An explicit Wooden or Stone style always wins; every other style value falls through
            // to the automatic rule.
            if (style == BridgeStyle.Wooden)
                return false;
            if (style == BridgeStyle.Stone)
                return true;
            // Under the automatic rule, highways and the three stone-paved materials get stone. A
            // CountryRoad on GravelDirt gets wood, while a Trail on AncientPaved gets stone.
            return roadType == RoadType.IntercityHighway
                || material == RoadMaterial.Cobblestone
                || material == RoadMaterial.MedievalFlagstone
                || material == RoadMaterial.AncientPaved;
        }

        /// <summary>
        /// Returns the deck tile and sets rotationCode. The mask uses the Dir bit flags, and only
        /// its low four bits are read.
        /// </summary>
        public static RoadTileDef SelectBridgeDeckTile(bool isStoneBridge, RoadMaterial roadMaterial, int neighborMask4,
                                                        int seed, int gx, int gz, bool randomizeRotation, out byte rotationCode)
        {
            if (isStoneBridge)
            {
                // Каменный мост сохраняет каменное покрытие дороги, иначе выкладывается брусчаткой.
                RoadMaterial bridgeMat = roadMaterial == RoadMaterial.Cobblestone
                    || roadMaterial == RoadMaterial.MedievalFlagstone
                    || roadMaterial == RoadMaterial.AncientPaved
                        ? roadMaterial
                        : RoadMaterial.Cobblestone;
                // Stone decks reuse ordinary road selection, so they get the same directional,
                // edge or corner pieces as a road of that material would.
                return SelectRoadTile(bridgeMat, neighborMask4, seed, gx, gz, randomizeRotation, out rotationCode);
            }

            // Wooden decks care only about the axis. A cell counts as north-south when it has a
            // north or south neighbour and no east or west one, so a lone north neighbour (mask 1)
            // also qualifies. Corners, junctions and isolated cells match neither axis.
            int mask = neighborMask4 & 0xF;
            bool isStraightNs = (mask & (RoadCatalog.DirNorth | RoadCatalog.DirSouth)) != 0 &&
                                (mask & (RoadCatalog.DirEast | RoadCatalog.DirWest)) == 0;
            bool isStraightEw = (mask & (RoadCatalog.DirEast | RoadCatalog.DirWest)) != 0 &&
                                (mask & (RoadCatalog.DirNorth | RoadCatalog.DirSouth)) == 0;
            if (isStraightNs)
            {
                // Picks code 0 or 12 by comparing the salt-97 hash with 0.5, so decks along this
                // axis vary between those two codes only.
                rotationCode = PerlinNoise2D.Hash01(seed, gx, gz, 97) < 0.5f ? (byte)0 : (byte)12;
            }
            else if (isStraightEw)
            {
                // East-west decks use the other pair of codes, 6 or 18, from the same salt-97
                // hash.
                rotationCode = PerlinNoise2D.Hash01(seed, gx, gz, 97) < 0.5f ? (byte)6 : (byte)18;
            }
            else
            {
                // Mixed and empty masks get a code from HashRotation90Code only when
                // randomizeRotation is set; otherwise the code is 0.
                rotationCode = randomizeRotation ? PerlinNoise2D.HashRotation90Code(seed, gx, gz, 97) : (byte)0;
            }
            // The deck tile is drawn separately from the rotation, by weight from the three wooden
            // decks.
            return SelectWeightedSurfaceTile(WoodenBridgeDeckTiles, seed, gx, gz);
        }

        /// <summary>
        /// Fixed priority: the biome overrides come first, then the road-bed rules, then the
        /// general cut and fill thresholds.
        /// </summary>
        public static string SelectRetainingFoundationGuid(RoadMaterial material, BiomeId biome, bool isRoadBed,
                                                            float fillHeight, float cutDepth)
        {
            // Volcanic beats every other input, including material and depth.
            if (biome == BiomeId.Volcanic)
                return BasaltFoundationGuid;
            // Sandstone needs both the desert biome and the sandstone material; a desert gravel
            // road falls through to the rules below.
            if (biome == BiomeId.Desert && material == RoadMaterial.SandstoneTrack)
                return SandstoneFoundationGuid;

            // Road-bed cells switch to masonry at a lower fill of 1.15, and always do so for
            // stone-paved materials. For example, GravelDirt with fill 1.2 gets masonry here but
            // would get rock off the road bed.
            if (isRoadBed)
            {
                if (material == RoadMaterial.MedievalFlagstone || material == RoadMaterial.AncientPaved
                    || material == RoadMaterial.Cobblestone || fillHeight >= 1.15f)
                    return MasonryFoundationGuid;
                return RockFoundationGuid;
            }

            // Off the road bed the material is ignored. Masonry needs a fill of at least 1.4 or a
            // cut of at least 2.2, and both limits are inclusive.
            if (fillHeight >= 1.4f || cutDepth >= 2.2f)
                return MasonryFoundationGuid;
            return RockFoundationGuid;
        }

        /// <summary>
        /// Collects every distinct tile once, keyed by Guid without regard to case. The order is
        /// each material's tiles followed by its foundation, then the masonry foundation, then the
        /// wooden decks, and the first entry with a given Guid wins.
        /// </summary>
        private static RoadTileDef[] BuildUniqueTiles()
        {
            var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var list = new List<RoadTileDef>(32);
            for (int m = 0; m < AllMaterialDefs.Length; m++)
            {
                var mat = AllMaterialDefs[m];
                for (int t = 0; t < mat.Tiles.Count; t++)
                {
                    var tile = mat.Tiles[t];
                    // HashSet.Add returns false for an id already seen, which drops tiles repeated
                    // across materials.
                    if (seen.Add(tile.Guid))
                        list.Add(tile);
                }
                if (mat.FoundationTile != null && seen.Add(mat.FoundationTile.Guid))
                    list.Add(mat.FoundationTile);
            }
            // With the current data this add is skipped, because the ancient paved surface tile
            // has already registered this id.
            if (seen.Add(MasonryFoundationTile.Guid))
                list.Add(MasonryFoundationTile);
            for (int i = 0; i < WoodenBridgeDeckTiles.Length; i++)
                if (seen.Add(WoodenBridgeDeckTiles[i].Guid))
                    list.Add(WoodenBridgeDeckTiles[i]);
            return list.ToArray();
        }

        /// <summary>
        /// These return read-only views over the static arrays; the arrays themselves are returned,
        /// not copies.
        /// </summary>
        public static IReadOnlyList<RoadMaterialDef> AllMaterials => AllMaterialDefs;
        public static IReadOnlyList<RoadTypeDef> AllRoadTypes => AllRoadTypeDefs;
        /// <summary>
        /// The list is built once during type initialisation, and every call returns that same
        /// array.
        /// </summary>
        public static IReadOnlyList<RoadTileDef> GetAllUniqueTileDefs() => UniqueTileDefs;

        public static RoadMaterialDef GetMaterial(RoadMaterial material)
        {
            // An unknown material id falls back to the first material instead of throwing.
            return MaterialsById.TryGetValue(material, out var def) ? def : AllMaterialDefs[0];
        }

        public static RoadTypeDef GetRoadType(RoadType roadType)
        {
            return RoadTypesById.TryGetValue(roadType, out var def) ? def : AllRoadTypeDefs[0];
        }

        /// <summary>
        /// Each accessor goes through the fallback lookups above, so an unknown id yields the first
        /// entry's text or colour.
        /// </summary>
        public static string GetRoadTypeNameRu(RoadType roadType) => GetRoadType(roadType).NameRu;
        public static string GetRoadTypeShortNameRu(RoadType roadType) => GetRoadType(roadType).ShortNameRu;
        public static string GetRoadTypeDescriptionRu(RoadType roadType) => GetRoadType(roadType).DescriptionRu;
        public static RgbColor GetRoadTypePreviewColor(RoadType roadType) => GetRoadType(roadType).PreviewColor;

        public static string GetRoadMaterialNameRu(RoadMaterial material) => GetMaterial(material).NameRu;
        public static string GetRoadMaterialShortNameRu(RoadMaterial material) => GetMaterial(material).ShortNameRu;
        public static string GetRoadMaterialDescriptionRu(RoadMaterial material) => GetMaterial(material).DescriptionRu;
        public static RgbColor GetRoadMaterialPreviewColor(RoadMaterial material) => GetMaterial(material).PreviewColor;

        /// <summary>
        /// Layout labels go through Loc.Tr, and any layout not listed returns its enum name.
        /// </summary>
        public static string GetAutoRoadLayoutNameRu(AutoRoadLayout layout)
        {
            switch (layout)
            {
                case AutoRoadLayout.Disabled: return Loc.Tr("Manual Only", "Только ручные");
                case AutoRoadLayout.SingleThroughRoad: return Loc.Tr("Through Road", "Сквозной тракт");
                case AutoRoadLayout.Crossroads: return Loc.Tr("Crossroads", "Перекрёсток");
                case AutoRoadLayout.ForkThreeWay: return Loc.Tr("3-Way Fork", "Развилка (3)");
                case AutoRoadLayout.WindingValleyPath: return Loc.Tr("Switchbacks", "Серпантин");
                default: return layout.ToString();
            }
        }

        /// <summary>
        /// Dispatch order matters. A material flagged UsesDirectionalPieces takes the directional
        /// switch even if it is Cobblestone. Cobblestone uses its edge and corner scheme only when
        /// it has a primary surface tile, and every other material gets a weighted random tile.
        /// </summary>
        public static RoadTileDef SelectRoadTile(RoadMaterial material, int neighborMask4, int seed, int gx, int gz, bool randomizeRotation, out byte rotationCode)
        {
            var mat = GetMaterial(material);
            // Bits above the four direction flags are dropped, so 0x13 is treated as 3, north plus
            // east.
            int m = neighborMask4 & 0xF;
            if (mat.UsesDirectionalPieces)
                return SelectDirectionalPiece(mat, m, seed, gx, gz, out rotationCode);

            if (material == RoadMaterial.Cobblestone && mat.PrimarySurfaceTile != null)
                return SelectCobblestonePiece(mat, m, seed, gx, gz, randomizeRotation, out rotationCode);

            // Salt 41 differs from salt 73 in SelectWeightedSurfaceTile, so rotation and tile
            // choice use different hash inputs for the same cell.
            rotationCode = randomizeRotation ? PerlinNoise2D.HashRotation90Code(seed, gx, gz, 41) : (byte)0;
            return SelectWeightedSurfaceTile(mat.Tiles, seed, gx, gz);
        }

        /// <summary>
        /// Maps each of the 16 masks to a straight, corner, T or crossroad piece plus a rotation
        /// code. The codes step through 0, 6, 12 and 18 as the arm pattern turns clockwise from
        /// north: the N+E corner is 0, E+S is 6, S+W is 12 and W+N is 18.
        /// </summary>
        private static RoadTileDef SelectDirectionalPiece(RoadMaterialDef mat, int mask, int seed, int gx, int gz, out byte rotationCode)
        {
            // A missing piece falls back to the straight tile, and a missing straight to the
            // primary surface, so a partial set still places something.
            var straight = mat.StraightTile ?? mat.PrimarySurfaceTile;
            var corner = mat.CornerTile ?? straight;
            var tJunc = mat.TJunctionTile ?? straight;
            var cross = mat.CrossroadTile ?? straight;

            switch (mask)
            {
                // An isolated cell has no arm to follow, so it always gets a hashed rotation;
                // randomizeRotation is not consulted in this method.
                case 0:
                    rotationCode = PerlinNoise2D.HashRotation90Code(seed, gx, gz, 53);
                    return straight;
                // Dead ends are laid as straights along their single arm: north-only and
                // south-only share code 0 with north-south, and east-only and west-only share code
                // 6 with east-west.
                case 1:
                case 4:
                case 5:
                    rotationCode = 0;
                    return straight;
                case 2:
                case 8:
                case 10:
                    rotationCode = 6;
                    return straight;
                case 3:
                    rotationCode = 0;
                    return corner;
                case 6:
                    rotationCode = 6;
                    return corner;
                case 12:
                    rotationCode = 12;
                    return corner;
                case 9:
                    rotationCode = 18;
                    return corner;
                // T junctions are named by their three arms: 7 is N+E+S, 14 is E+S+W, 13 is N+S+W
                // and 11 is N+E+W.
                case 7:
                    rotationCode = 0;
                    return tJunc;
                case 14:
                    rotationCode = 6;
                    return tJunc;
                case 13:
                    rotationCode = 12;
                    return tJunc;
                case 11:
                    rotationCode = 18;
                    return tJunc;
                // After masking, only 15 can reach this case, so the default also yields the
                // crossroad.
                case 15:
                default:
                    rotationCode = 0;
                    return cross;
            }
        }

        /// <summary>
        /// Cobblestone has no straight or T pieces. T junctions use the edge tile and corners use
        /// the corner tile, while straights, dead ends, crossroads and isolated cells use the plain
        /// surface.
        /// </summary>
        private static RoadTileDef SelectCobblestonePiece(RoadMaterialDef mat, int mask, int seed, int gx, int gz, bool randomizeRotation, out byte rotationCode)
        {
            if (mat.EdgeTile != null)
            {
                switch (mask)
                {
                    case 12:
                        // Поворот: обрабатывается угловой плиткой ниже.
                        break;
                    // The edge rotation follows the side without road: a missing west gives 18, a
                    // missing north 0, a missing east 6 and a missing south 12.
                    case 7: rotationCode = 18; return mat.EdgeTile;
                    case 14: rotationCode = 0; return mat.EdgeTile;
                    case 13: rotationCode = 6; return mat.EdgeTile;
                    case 11: rotationCode = 12; return mat.EdgeTile;
                }
            }

            // Every mask the edge switch did not return is handled here, including 12, which that
            // switch passed on.
            if (mat.CornerTile != null)
            {
                switch (mask)
                {
                    case 3: rotationCode = 0; return mat.CornerTile;
                    case 6: rotationCode = 6; return mat.CornerTile;
                    case 12: rotationCode = 12; return mat.CornerTile;
                    case 9: rotationCode = 18; return mat.CornerTile;
                }
            }

            // Salt 61 keeps this draw apart from the other rotation hashes for the same cell.
            rotationCode = randomizeRotation ? PerlinNoise2D.HashRotation90Code(seed, gx, gz, 61) : (byte)0;
            return mat.PrimarySurfaceTile;
        }

        private static RoadTileDef SelectWeightedSurfaceTile(IReadOnlyList<RoadTileDef> tiles, int seed, int gx, int gz)
        {
            // A null or empty pool falls back to the first material's primary surface tile, and a
            // single tile is returned without hashing.
            if (tiles == null || tiles.Count == 0)
                return AllMaterialDefs[0].PrimarySurfaceTile;
            if (tiles.Count == 1)
                return tiles[0];

            // Any weight below 0.001, including zero or a negative value, counts as 0.001. Every
            // tile therefore keeps a small chance and the total stays positive.
            float total = 0f;
            for (int i = 0; i < tiles.Count; i++)
                total += System.Math.Max(0.001f, tiles[i].Weight);

            // Scales the salt-73 hash by the total and walks the running sums. With gravel weights
            // 0.45, 0.35 and 0.20 and a hash of 0.6, the roll is 0.6; it passes 0.45 and stops at
            // 0.80, which selects the second tile.
            float roll = PerlinNoise2D.Hash01(seed, gx, gz, 73) * total;
            float acc = 0f;
            for (int i = 0; i < tiles.Count; i++)
            {
                acc += System.Math.Max(0.001f, tiles[i].Weight);
                // The last-index check returns the final tile even if float rounding leaves the
                // roll just above the accumulated sum.
                if (roll <= acc || i == tiles.Count - 1)
                    return tiles[i];
            }
            return tiles[0];
        }
    }
}
