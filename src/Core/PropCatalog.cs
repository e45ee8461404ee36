/*
 * Defines every decorative prop as a static readonly PropDef field, then groups them into lookup
 * tables in the static constructor. Tables are keyed by biome, PropCategory and WaterBodyKind, and
 * cover general biome pools, roadside verges, the water surface, shorelines and underwater beds.
 * Fixed arrays serve sandy beaches, road cuts, embankments, bridges and stacked pine parts. Field
 * initializers run first; the constructor then fills the tables and scans them into one list that
 * keeps a single PropDef per Guid. After that nothing in the class writes to them: getters
 * bounds-check or test their inputs and return a stored array, or a shared empty array when
 * nothing fits.
 */
using System;
using System.Collections.Generic;

namespace TSTerrainGenerator.Core
{
    /// <summary>
    /// Every table below is built once, during type initialization. If filling a table throws, for
    /// example because an enum value lies past a table bound, the error appears as a
    /// TypeInitializationException on the first access to any member. The class then stays unusable
    /// for the rest of the process.
    /// </summary>
    public static class PropCatalog
    {
        // === TREES ===
        private static readonly PropDef TreeOak01 = new PropDef("28b95682-24d4-48c1-ae40-c5f02404c9b1", "Tree 01", "Дуб", PropCategory.Trees, 0.72f, 2.72f, 0.00f, 1.55f, true, false, false, false);
        /// <summary>
        /// Passes the same GUID string as TreeOak01 and differs only in the Russian label and the
        /// fourth float, 0.32 against 1.55. Grassland's tree pool uses this entry, while Forest,
        /// Jungle and AncientRuins use TreeOak01. Both objects therefore live on in their pools,
        /// even though the unique list built later keeps only one PropDef per Guid.
        /// </summary>
        private static readonly PropDef TreeOakSolitary = new PropDef("28b95682-24d4-48c1-ae40-c5f02404c9b1", "Tree 01", "Одинокий дуб", PropCategory.Trees, 0.72f, 2.72f, 0.00f, 0.32f, true, false, false, false);
        private static readonly PropDef TreeCypress01 = new PropDef("63b75cb6-2493-4364-8acb-9343304adaf6", "cypress_tree_01", "Кипарис", PropCategory.Trees, 0.38f, 3.91f, 0.00f, 0.90f, true, false, false, false);
        private static readonly PropDef TreeCherry01 = new PropDef("e2dee7d0-6ca3-4369-925e-318dc6ab92fd", "cherry_blossom_01", "Сакура (малая)", PropCategory.Trees, 0.62f, 1.72f, 0.00f, 0.18f, true, false, false, false);
        private static readonly PropDef TreeCherry05 = new PropDef("8d04358c-460b-4ef9-961b-1e9545a82a02", "cherry_blossom_05", "Сакура (средняя)", PropCategory.Trees, 0.66f, 2.30f, 0.00f, 0.14f, true, false, false, false);
        /// <summary>
        /// The same GUID string is also given to PineStackTop, ModularTaigaPine and
        /// TaigaPineSapling. PineStackTop repeats this entry's first three floats (0.74, 2.42,
        /// 0.00) and uses 1.00 instead of 1.50 as the fourth. ModularTaigaPine changes the first
        /// two floats as well (0.56, 6.20) and sets the last flag.
        /// </summary>
        private static readonly PropDef TreePineGreen = new PropDef("3f883945-6d03-4a4b-a1bb-511213c3b9da", "Stackable Pine Top", "Ель зелёная", PropCategory.Trees, 0.74f, 2.42f, 0.00f, 1.50f, true, false, false, false);
        private static readonly PropDef TreePineSnow = new PropDef("2d376ad1-ceb0-4014-b46f-20805d0dcf78", "Stackable Pine Top (Snow)", "Ель заснеженная", PropCategory.Trees, 0.74f, 2.42f, 0.00f, 1.65f, true, false, false, false);
        private static readonly PropDef TreeDead01 = new PropDef("ecac8c32-c044-4e97-8d8f-157a83968956", "Dead Tree 01", "Сухое дерево (большое)", PropCategory.Trees, 0.78f, 4.17f, 0.00f, 0.12f, true, false, false, false);
        private static readonly PropDef TreeDead01Snow = new PropDef("24f43e36-e8a4-4ea9-80b3-be32045eb75c", "Dead Tree 01 (Snow)", "Заснеженное сухое дерево", PropCategory.Trees, 0.78f, 4.17f, 0.00f, 0.14f, true, false, false, false);
        /// <summary>
        /// Reuses the first two floats of TreeDead01 and TreeDead01Snow (0.78, 4.17) under its own
        /// GUID, with a lower fourth float of 0.10. It appears only in the Forest and AncientRuins
        /// tree pools.
        /// </summary>
        private static readonly PropDef TreeMapleAutumn = new PropDef("96cf5f92-9d99-47f1-a0e2-dc1da1c9be4a", "Dead Tree 01 falling Maple leaves", "Осенний клён", PropCategory.Trees, 0.78f, 4.17f, 0.00f, 0.10f, true, false, false, false);
        private static readonly PropDef TreeDead02 = new PropDef("afc09e2f-3673-4f91-b8b1-5b9df1537da6", "Dead Tree 02", "Сухое дерево (среднее)", PropCategory.Trees, 0.48f, 2.51f, 0.00f, 0.14f, true, false, false, false);
        private static readonly PropDef TreeDead03 = new PropDef("431d6291-4b36-4c52-89da-db337a0c6073", "Dead Tree 03", "Корявое сухое дерево", PropCategory.Trees, 0.72f, 3.29f, 0.00f, 0.12f, true, false, false, false);
        private static readonly PropDef TreeHellCrisp = new PropDef("42b019d8-6973-48f6-92e7-26d35621dab1", "hell_tree_crisp", "Обугленное дерево", PropCategory.Trees, 0.42f, 2.44f, 0.00f, 1.35f, true, false, false, false);
        private static readonly PropDef TreePalm01 = new PropDef("4d2eb6a6-781f-4e5d-805f-1bb591579365", "Palm Tree 01", "Пальма 1", PropCategory.Trees, 0.56f, 2.74f, 0.00f, 0.85f, true, false, false, false);
        private static readonly PropDef TreePalm02 = new PropDef("3ecafe71-bba7-4580-b7c4-694b47303b2f", "Palm Tree 02", "Пальма 2", PropCategory.Trees, 0.64f, 3.48f, 0.00f, 0.80f, true, false, false, false);
        private static readonly PropDef TreeJungle01 = new PropDef("c0a9dd10-96b7-46fe-8ff3-9d46184f106f", "Jungle tree top 01", "Дерево джунглей 1", PropCategory.Trees, 0.76f, 3.01f, 0.00f, 1.30f, true, false, false, false);
        private static readonly PropDef TreeJungle02 = new PropDef("143c029c-34d6-4821-a5d3-76437114b7e0", "Jungle tree top 02", "Дерево джунглей 2", PropCategory.Trees, 0.80f, 3.02f, 0.00f, 1.15f, true, false, false, false);
        private static readonly PropDef TreeJungle03 = new PropDef("e2ed469f-6bce-4da0-823a-76dc049d8cbf", "Jungle tree top 03", "Дерево джунглей 3", PropCategory.Trees, 0.82f, 3.39f, 0.00f, 1.00f, true, false, false, false);
        private static readonly PropDef TreeSwampTop = new PropDef("efa2e065-77ef-4a1c-b43b-f43f1b9eaf66", "Swamp tree top", "Болотное дерево", PropCategory.Trees, 0.74f, 2.05f, 0.00f, 1.25f, true, false, false, false);
        /// <summary>
        /// From here to the end of the Trees group the first flag is false; every tree entry above
        /// sets it. The category is still Trees, so bushes, cacti and HellSpearV2 come back
        /// together with the trees from every Trees-category lookup.
        /// </summary>
        private static readonly PropDef BushMedium = new PropDef("6665514a-cf77-4cab-ad3c-457a924a68d9", "Bush - Medium", "Куст (средний)", PropCategory.Trees, 0.54f, 0.90f, 0.00f, 1.05f, false, false, false, false);
        private static readonly PropDef BushReg01 = new PropDef("481673ea-29a8-43e6-a0f4-83e455506137", "bush_reg_01", "Лиственный куст", PropCategory.Trees, 0.52f, 0.70f, 0.00f, 1.15f, false, false, false, false);
        private static readonly PropDef BushWild01 = new PropDef("5953e149-ebe9-48af-8dbd-114775080a86", "bush_wild_01", "Дикий куст", PropCategory.Trees, 0.58f, 1.16f, 0.00f, 1.00f, false, false, false, false);
        private static readonly PropDef BushBerry01 = new PropDef("01ec8a0f-2971-4ddb-9612-98ce6c2d315e", "bush_berry_01", "Ягодный куст", PropCategory.Trees, 0.35f, 0.60f, 0.00f, 0.85f, false, false, false, false);
        private static readonly PropDef BushBoxwood01 = new PropDef("102b7dd6-26db-4584-96e9-bb2b3acffcac", "boxwood_wild_01", "Самшитовый куст", PropCategory.Trees, 0.48f, 1.00f, 0.00f, 0.75f, false, false, false, false);
        private static readonly PropDef BushHedge01 = new PropDef("4e48eef6-f74a-41c2-a58f-348ec01f114e", "hedge_piece_01", "Живая изгородь", PropCategory.Trees, 0.62f, 1.00f, 0.00f, 0.45f, false, false, false, false);
        private static readonly PropDef BushDead01 = new PropDef("c3aa7f07-217c-4f99-81c6-6137637692c7", "Dead Bush 01", "Сухой куст (малый)", PropCategory.Trees, 0.42f, 0.75f, 0.00f, 1.05f, false, false, false, false);
        private static readonly PropDef BushDead02 = new PropDef("5b6166d1-98c7-46d3-83e6-040ad6231621", "Dead Bush 02", "Сухой куст (большой)", PropCategory.Trees, 0.58f, 1.51f, 0.00f, 0.80f, false, false, false, false);
        private static readonly PropDef CactusStanding01 = new PropDef("58c490aa-ccd3-4008-87f3-13935b8a4f1c", "Cactus standing 01", "Кактус высокий 1", PropCategory.Trees, 0.34f, 1.52f, 0.00f, 1.25f, false, false, false, false);
        private static readonly PropDef CactusStanding02 = new PropDef("a40f8e11-9143-45b6-b81d-2d78b81b917d", "Cactus standing 02", "Кактус высокий 2", PropCategory.Trees, 0.38f, 1.99f, 0.00f, 1.10f, false, false, false, false);
        /// <summary>
        /// Filed under Trees, while its sibling HellSpearV1 is filed under Grass. In the Volcanic
        /// pools the two therefore sit in different category cells; Aberration lists only this one.
        /// </summary>
        private static readonly PropDef HellSpearV2 = new PropDef("f025e20f-32f0-4af0-a29b-639f90e9362a", "hell_plant_spear_v2", "Обсидиановый побег (высокий)", PropCategory.Trees, 0.24f, 3.31f, 0.00f, 0.90f, false, false, false, false);

        // === GRASS & FLORA, WATER PLANTS ===
        private static readonly PropDef Fern01 = new PropDef("6b9e66b5-2b8c-4ccf-a4e0-53acb0d8a273", "Fern 01", "Папоротник (малый)", PropCategory.Grass, 0.24f, 0.23f, 0.00f, 1.45f, false, false, false, false);
        private static readonly PropDef Fern02 = new PropDef("e7ad17da-7bd9-47d1-be33-46b0c1bc637f", "Fern 02", "Папоротник (раскидистый)", PropCategory.Grass, 0.55f, 0.58f, 0.00f, 0.95f, false, false, false, false);
        private static readonly PropDef JunglePlant01 = new PropDef("4de18886-e851-41db-a907-42bef532f1f5", "Jungle plant 01", "Тропический кустик 1", PropCategory.Grass, 0.38f, 0.52f, 0.00f, 1.35f, false, false, false, false);
        private static readonly PropDef JunglePlant02 = new PropDef("9634779e-6d8f-4101-b552-af178d551b5f", "Jungle plant 02", "Тропический кустик 2", PropCategory.Grass, 0.56f, 1.00f, 0.00f, 0.90f, false, false, false, false);
        private static readonly PropDef JunglePhilodendron = new PropDef("46ad1cbe-0854-4a36-a238-adad7b408ceb", "Jungle plant, Philodendron single", "Филодендрон", PropCategory.Grass, 0.33f, 0.76f, 0.00f, 1.05f, false, false, false, false);
        private static readonly PropDef PitcherPlant = new PropDef("40d23a3b-aad4-4725-ab94-4e71c37b2a32", "Pitcher plant", "Кувшиночник", PropCategory.Grass, 0.24f, 1.04f, 0.00f, 0.65f, false, false, false, false);
        private static readonly PropDef PlumeriaFlower = new PropDef("c04bb850-c0fb-4621-9980-53cb3935f72f", "plumeria flower", "Полевые цветы", PropCategory.Grass, 0.42f, 0.50f, 0.00f, 1.20f, false, false, false, false);
        private static readonly PropDef BrushRose01 = new PropDef("6cbbf084-41fb-42be-a5a0-ba3988bbd345", "brush_rose_01", "Дикие розы", PropCategory.Grass, 0.44f, 0.53f, 0.00f, 1.05f, false, false, false, false);
        private static readonly PropDef CherryPetals01 = new PropDef("628ad431-e66e-4551-a8ed-ba0ce115b141", "cherryblossom_flowers_01", "Опавшие лепестки", PropCategory.Grass, 0.48f, 0.25f, 0.00f, 0.45f, false, false, false, false);
        private static readonly PropDef MapleLeaves01 = new PropDef("e391e24f-6d92-4e9d-9500-1289d739554e", "Maple leaves pile 01", "Опавшая листва 1", PropCategory.Grass, 0.50f, 0.37f, 0.00f, 0.10f, false, false, false, false);
        private static readonly PropDef MapleLeaves02 = new PropDef("a5eb26fd-6d44-4101-8d48-38ae3358045a", "Maple leaves pile 02", "Опавшая листва 2", PropCategory.Grass, 0.48f, 0.08f, 0.00f, 0.45f, false, false, false, false);
        private static readonly PropDef ForestPinecones = new PropDef("2b7c37c4-8dff-4095-873e-592031892dec", "pine 01", "Хвоя и шишки", PropCategory.Grass, 0.48f, 0.20f, 0.00f, 1.55f, false, false, false, false);
        private static readonly PropDef CactusRoundGroup = new PropDef("d1376c81-4b7e-4fe8-b4a1-20b3379caed0", "Cactus round group", "Шаровидные кактусы", PropCategory.Grass, 0.36f, 0.25f, 0.00f, 1.15f, false, false, false, false);
        private static readonly PropDef CactusRoundSingle = new PropDef("6d5f9341-398c-4ae4-847b-2a59f88bcb4e", "Cactus round single 01", "Малый кактус", PropCategory.Grass, 0.24f, 0.28f, 0.00f, 1.30f, false, false, false, false);
        private static readonly PropDef HellSpearV1 = new PropDef("b19d1f37-fe11-443e-ad2a-f277e5b75246", "hell_plant_spear_v1", "Огненный шип-побег", PropCategory.Grass, 0.20f, 2.19f, 0.00f, 1.20f, false, false, false, false);
        private static readonly PropDef VineFloor01 = new PropDef("f32d3808-8956-4123-b359-11d68f972fc0", "Vine strand floor 01", "Ползучие лианы 1", PropCategory.Grass, 0.48f, 0.35f, 0.00f, 0.90f, false, false, false, false);
        private static readonly PropDef VineFloor02 = new PropDef("2f38f8c4-796a-4be8-a507-ebf761baa4a6", "Vine strand floor 02", "Ползучие лианы 2", PropCategory.Grass, 0.42f, 0.30f, 0.00f, 0.80f, false, false, false, false);
        private static readonly PropDef VinesThornsH01 = new PropDef("b30ef496-801a-4e53-8038-130bbfa23573", "vines_thorns_h_01", "Колючие плети", PropCategory.Grass, 0.58f, 0.44f, 0.00f, 0.75f, false, false, false, false);
        private static readonly PropDef SwampReed01 = new PropDef("63650e1d-6b11-4807-afd1-17aaf3330a68", "swamp reed 01", "Камыш 1", PropCategory.Grass, 0.45f, 1.60f, 0.00f, 1.35f, false, false, false, false);
        private static readonly PropDef SwampReed02 = new PropDef("a2d4ea14-e21c-43d2-a884-0037f6ac4c25", "swamp reed 02", "Камыш 2", PropCategory.Grass, 0.34f, 1.59f, 0.00f, 1.30f, false, false, false, false);
        /// <summary>
        /// LilyPad01, LilyPad02, LilyPad03 and LilyFlower are the only definitions here whose
        /// second flag is true. They are also the whole content of the water-surface pool that the
        /// static constructor builds.
        /// </summary>
        private static readonly PropDef LilyPad01 = new PropDef("277edf44-e481-45a6-8a67-f91579e22778", "swamp lily pad 01", "Кувшинка 1", PropCategory.Grass, 0.42f, 0.07f, 0.00f, 1.40f, false, true, false, false);
        private static readonly PropDef LilyPad02 = new PropDef("90e6eb4a-36ce-47db-b9dc-8ad6d69b12af", "swamp lily pad 02", "Кувшинка 2", PropCategory.Grass, 0.25f, 0.04f, 0.00f, 1.35f, false, true, false, false);
        private static readonly PropDef LilyPad03 = new PropDef("9a38a18c-44fd-4dcf-9957-c30e234d8845", "swamp lily pad 03", "Кувшинка цветущая", PropCategory.Grass, 0.25f, 0.26f, 0.00f, 1.05f, false, true, false, false);
        private static readonly PropDef LilyFlower = new PropDef("2fa04957-41fa-480b-9099-8939dd25956d", "swamp lily flower", "Водяная лилия", PropCategory.Grass, 0.24f, 0.27f, 0.00f, 0.90f, false, true, false, false);
        /// <summary>
        /// The first definition with the third flag set. Every definition carrying that flag is
        /// used in a shore, beach or underwater bed pool. SeaweedSmall also sits in the generic
        /// shore grass pool of every biome except Volcanic and Aberration, so GetShorelineProps can
        /// return it for desert, snow or forest shores as well.
        /// </summary>
        private static readonly PropDef SeaweedSmall = new PropDef("9b346719-a894-429f-926b-5b4a3ac3a346", "Seaweed v1 small", "Прибрежные водоросли", PropCategory.Grass, 0.25f, 1.17f, -0.02f, 0.9f, false, false, true, false);
        /// <summary>
        /// The two small corals are placed only in sea-related pools: SeaSandSurfGrass, the Sea
        /// grass cell of the water-kind shoreline table, and MarineBed. Cold biomes never get them
        /// on sand, because GetSandyBeachProps switches to ColdSeaSandSurfGrass for those biomes.
        /// </summary>
        private static readonly PropDef CoralSmall01 = new PropDef("8526aef4-481d-488e-a191-aa8958e705ec", "Coral v1 small", "Малый коралл 1", PropCategory.Grass, 0.18f, 0.38f, -0.01f, 0.75f, false, false, true, false);
        private static readonly PropDef CoralSmall02 = new PropDef("5e8b4822-a4e3-407d-9736-62381bb83fe4", "Coral v2 small", "Малый коралл 2", PropCategory.Grass, 0.33f, 0.19f, -0.01f, 0.85f, false, false, true, false);

        // === FOREST MUSHROOMS, FUNGUS & ABERRATION ===
        private static readonly PropDef MushroomPatch01 = new PropDef("c5c65fd7-190d-4b9d-8c57-b7f9a2378ee5", "Mushroom Patch (Forest) 01", "Лесные грибы 1", PropCategory.Grass, 0.44f, 0.28f, 0.00f, 1.10f, false, false, false, false);
        private static readonly PropDef MushroomPatch02 = new PropDef("3dab9ecb-f25d-43ed-aec1-719d3e5a8928", "Mushroom Patch (Forest) 02", "Лесные грибы 2", PropCategory.Grass, 0.44f, 0.26f, 0.00f, 1.05f, false, false, false, false);
        private static readonly PropDef MushroomPatch03 = new PropDef("6f1904bf-6a03-4c3a-a710-2722d23d6397", "Mushroom Patch (Forest) 03", "Лесные грибы 3", PropCategory.Grass, 0.42f, 0.28f, 0.00f, 0.95f, false, false, false, false);
        private static readonly PropDef ShroomBulbs01 = new PropDef("c62cb4b4-e037-4065-9253-a9ec481b20fa", "bg_prop_shroombulbs_01", "Красные спорогрибы", PropCategory.Grass, 0.26f, 0.62f, 0.00f, 1.05f, false, false, false, false);
        private static readonly PropDef ShroomFlaired01 = new PropDef("4a8e23c7-b71e-4663-96bd-7377bcb5b64f", "bg_prop_shroomflaired_01", "Лиловые грибы", PropCategory.Grass, 0.36f, 1.26f, 0.00f, 0.95f, false, false, false, false);
        private static readonly PropDef ShroomHat01 = new PropDef("7a377720-5ede-4951-98ab-d56bb563b787", "bg_prop_shroomhat_01", "Светящиеся грибы", PropCategory.Grass, 0.24f, 0.70f, 0.00f, 1.15f, false, false, false, false);
        private static readonly PropDef Polips01 = new PropDef("34c69006-fdeb-44aa-aba7-f51f6e2a03a7", "bg_prop_polips_01", "Светящиеся полипы", PropCategory.Grass, 0.46f, 0.76f, 0.00f, 1.05f, false, false, false, false);
        private static readonly PropDef FungusBulb01 = new PropDef("26481f50-8d71-40ca-81ed-af839a4fedb8", "bg_prop_fungusbulb_01", "Иномирный гриб", PropCategory.Grass, 0.40f, 0.85f, 0.00f, 0.90f, false, false, false, false);
        private static readonly PropDef AberrationGrass = new PropDef("d6c15207-5af2-4ad6-8532-814c160154a0", "nosy grass aberration", "Искажённая трава", PropCategory.Grass, 0.22f, 0.77f, 0.00f, 1.35f, false, false, false, false);
        private static readonly PropDef AberrationGrassSingle = new PropDef("810ec31a-b36c-4c65-b4e4-d870ba10327e", "nosy grass aberration single", "Стебель искажения", PropCategory.Grass, 0.14f, 0.86f, 0.00f, 1.10f, false, false, false, false);

        // === ROCKS, BOULDERS, CRYSTALS, CAVE CLUSTERS ===
        private static readonly PropDef RockSmall = new PropDef("923bc5e3-a845-403f-93dd-035dbd276279", "Rock - Small", "Малый камень", PropCategory.Rocks, 0.26f, 0.34f, -0.02f, 1.50f, false, false, false, false);
        /// <summary>
        /// Included in all eleven underwater bed arrays and in the rock cell of every roadside
        /// verge row. It is also in most shoreline rock pools, which makes it the most widely
        /// shared rock here.
        /// </summary>
        private static readonly PropDef RockPebbles01 = new PropDef("6ba81f8e-9a9c-4745-990f-2cb27bb29cfc", "Rock pebbles 01", "Россыпь гальки", PropCategory.Rocks, 0.38f, 0.08f, -0.01f, 1.30f, false, false, false, false);
        /// <summary>
        /// Within the Rocks group, entries with the first flag true use a third float between -0.32
        /// and -0.08, while the others stay between -0.05 and -0.01. Keeping a new rock in step
        /// with its neighbours means following that split.
        /// </summary>
        private static readonly PropDef BoulderLarge = new PropDef("451e9727-bc73-462c-8c46-512687e6e170", "Boulder - Large", "Большой валун", PropCategory.Rocks, 0.90f, 1.62f, -0.20f, 0.65f, true, false, false, false);
        private static readonly PropDef BoulderLargeSnow = new PropDef("7c29ce52-5f82-4889-9579-3d6bd6c280a5", "Boulder - Large (Snow)", "Заснеженный валун", PropCategory.Rocks, 0.90f, 1.62f, -0.20f, 0.90f, true, false, false, false);
        private static readonly PropDef MossRock01 = new PropDef("2e255c74-6c6a-463d-a2a2-d8d97c327bfe", "Moss Rock 01", "Мшистый камень", PropCategory.Rocks, 0.56f, 0.50f, -0.04f, 1.25f, false, false, false, false);
        private static readonly PropDef RockMossyLarge = new PropDef("c570e4c5-0c97-43b1-b22d-dc8e402804c5", "rock_mossy_large001", "Мшистая скала", PropCategory.Rocks, 1.60f, 3.26f, -0.32f, 0.38f, true, false, false, false);
        private static readonly PropDef RockLarge02 = new PropDef("3f5088fa-09eb-403c-a395-a131406f046f", "rock_large002", "Горный утёс", PropCategory.Rocks, 1.25f, 2.36f, -0.30f, 0.55f, true, false, false, false);
        private static readonly PropDef DesertRockPile = new PropDef("31a706bc-f39a-427b-b66d-80f7d52e80e2", "Desert Cliff04 pile", "Песчаные камни", PropCategory.Rocks, 0.40f, 0.27f, -0.02f, 1.45f, false, false, false, false);
        private static readonly PropDef DesertCliff03 = new PropDef("f4e9d129-c175-4efb-9462-662793171443", "Desert Cliff 03", "Песчаниковый выступ", PropCategory.Rocks, 0.42f, 1.30f, -0.04f, 1.05f, false, false, false, false);
        private static readonly PropDef DesertCliff02 = new PropDef("adf63b33-bf80-4176-8d6d-07dcee579684", "Desert Cliff 02", "Песчаный гребень", PropCategory.Rocks, 0.92f, 2.03f, -0.22f, 0.60f, true, false, false, false);
        private static readonly PropDef DesertCliff05 = new PropDef("cdfc2068-f4e6-42a0-9672-cd99ff162509", "Desert Cliff 05", "Песчаный валун", PropCategory.Rocks, 0.98f, 1.99f, -0.24f, 0.55f, true, false, false, false);
        private static readonly PropDef SnowMound01 = new PropDef("18dae9f1-8935-440d-950c-e6e35eb679b6", "Snowy Mound 01", "Снежный сугроб 1", PropCategory.Rocks, 0.48f, 0.52f, -0.03f, 1.35f, false, false, false, false);
        private static readonly PropDef SnowMound02 = new PropDef("07172511-8baf-407e-b238-89dfb3183868", "Snowy Mound 02", "Снежный сугроб 2", PropCategory.Rocks, 0.98f, 0.97f, -0.18f, 0.75f, true, false, false, false);
        private static readonly PropDef SnowMound03 = new PropDef("9c0c91cc-3445-43e4-8f5c-6c96b29a7e3d", "Snowy Mound 03", "Снежный нанос", PropCategory.Rocks, 0.97f, 0.51f, -0.18f, 0.85f, true, false, false, false);
        private static readonly PropDef IcicleBulk = new PropDef("0af3d40e-ce75-4f46-b93e-289f8e6bcdfa", "Icicle bulk v1", "Ледяная глыба", PropCategory.Rocks, 0.85f, 2.09f, -0.18f, 0.65f, true, false, false, false);
        private static readonly PropDef IcicleColumn = new PropDef("ba60b010-6ac6-44cd-a710-789fb0b729c7", "Icicle column v3", "Ледяной шпиль", PropCategory.Rocks, 0.28f, 1.01f, -0.02f, 0.95f, false, false, false, false);
        private static readonly PropDef Crystal01 = new PropDef("716de01b-3a49-43c6-8774-55af744acf30", "Crystal 01", "Синий кристалл 1", PropCategory.Rocks, 0.36f, 1.26f, -0.02f, 0.65f, false, false, false, false);
        private static readonly PropDef Crystal02 = new PropDef("bd5942e2-37c2-40b1-a958-7c14cba8d64d", "Crystal 02", "Синий кристалл 2", PropCategory.Rocks, 0.44f, 0.77f, -0.02f, 0.70f, false, false, false, false);
        private static readonly PropDef Crystal03 = new PropDef("5d0c0182-7a5f-425c-a016-3b09ded7ad68", "Crystal 03", "Малый синий кристалл", PropCategory.Rocks, 0.28f, 0.54f, -0.02f, 0.80f, false, false, false, false);
        private static readonly PropDef Crystal05 = new PropDef("7016f341-dbe7-4f90-9076-ff8f8288be82", "Crystal 05", "Зелёный кристалл", PropCategory.Rocks, 0.36f, 1.26f, -0.02f, 0.70f, false, false, false, false);
        private static readonly PropDef LavaChunkShort = new PropDef("403fbd7b-7a7e-4ac3-a160-36d8ea32f213", "lava chunk short", "Базальтовая глыба", PropCategory.Rocks, 1.08f, 0.59f, -0.20f, 1.00f, true, false, false, false);
        private static readonly PropDef LavaChunkTall = new PropDef("7d809881-0be3-49d5-afa1-1053072c9b04", "lava chunk tall", "Вулканический шпиль", PropCategory.Rocks, 1.04f, 2.58f, -0.26f, 0.65f, true, false, false, false);
        private static readonly PropDef LavaPustules = new PropDef("864e49ef-9e74-4440-afe8-d634c89e0bf3", "lava chunk pustules", "Лавовый нарост", PropCategory.Rocks, 0.68f, 0.82f, -0.05f, 0.9f, false, false, false, false);
        /// <summary>
        /// Its second argument is the same text as LavaChunkShort's, but it has its own GUID string
        /// and different floats. The Guid-based scan therefore keeps both entries.
        /// </summary>
        private static readonly PropDef LavaFlowPillar = new PropDef("608615a2-4aa0-49eb-b1a0-a6aae4ee1ea1", "lava chunk short", "Лавовая колонна", PropCategory.Rocks, 0.42f, 2.06f, -0.04f, 0.8f, false, false, false, false);
        private static readonly PropDef HellSpikeV1 = new PropDef("1b7798bd-4009-49bf-b7fa-d29178d028cd", "hell_spike_crisp_v1", "Чёрный шип 1", PropCategory.Rocks, 0.46f, 0.86f, -0.04f, 1.10f, false, false, false, false);
        private static readonly PropDef HellSpikeV2 = new PropDef("826de29e-8f08-4f77-b642-fc04fe8d5fb0", "hell_spike_crisp_v2", "Чёрный шип 2", PropCategory.Rocks, 0.34f, 2.07f, -0.04f, 0.85f, false, false, false, false);
        private static readonly PropDef StalagmiteDark01 = new PropDef("7ff41975-e1b9-4ac2-8659-2e84b69c988c", "bg_prop_stalagmite_01", "Тёмный сталагмит", PropCategory.Rocks, 0.60f, 2.32f, -0.04f, 0.85f, false, false, false, false);
        private static readonly PropDef StalagmiteFormation = new PropDef("2256896b-0b3f-4d6e-828d-4522d48d5e1e", "bg_prop_stalagmite_formation_01", "Скальная формация", PropCategory.Rocks, 0.89f, 2.98f, -0.22f, 0.55f, true, false, false, false);
        private static readonly PropDef Stalagmite02 = new PropDef("b3c6b821-ad57-4242-b408-93d72cd9ec2d", "Stalagmite_02", "Каменный сталагмит", PropCategory.Rocks, 0.30f, 1.84f, -0.04f, 0.9f, false, false, false, false);
        private static readonly PropDef StalagmiteFlowstone = new PropDef("ef0117fb-c8e2-4465-8571-ee7c5d761dff", "Stalagmite flowstone 02", "Натёчный камень", PropCategory.Rocks, 0.50f, 0.74f, -0.04f, 1f, false, false, false, false);
        private static readonly PropDef CoalHeap = new PropDef("31f47e65-9b70-4701-907b-db49e891fe3b", "Cavern Coal Heap", "Куча шлака и угля", PropCategory.Rocks, 0.56f, 0.46f, -0.04f, 0.95f, false, false, false, false);
        /// <summary>
        /// One of only two entries, with ReefRockTop, whose first and third flags are both true.
        /// ReefRockBottom goes into the shoreline rock pool of every biome except Volcanic and
        /// Snow, and into the sea surf rocks.
        /// </summary>
        private static readonly PropDef ReefRockBottom = new PropDef("41aa3bd6-ff73-481e-ae82-311908e66e79", "Reef rock bottom", "Прибрежный риф", PropCategory.Rocks, 1.05f, 1.23f, -0.22f, 0.60f, true, false, true, false);
        private static readonly PropDef ReefRockTop = new PropDef("3cf00ccf-5aa4-4ec7-b2ed-9c491146ab8d", "Reef rock top", "Рифовый камень", PropCategory.Rocks, 0.78f, 0.89f, -0.08f, 0.55f, true, false, true, false);
        private static readonly PropDef AberrationPillarV1 = new PropDef("40f8d09c-4187-4f63-9afe-ca037c9f773b", "piller aberration v1", "Шпиль искажения 1", PropCategory.Rocks, 0.24f, 2.44f, -0.02f, 1.10f, false, false, false, false);
        private static readonly PropDef AberrationPillarV2 = new PropDef("697f1b7a-43b9-4868-9a22-5075345c7fad", "piller aberration v2", "Шпиль искажения 2", PropCategory.Rocks, 0.22f, 2.14f, -0.02f, 1.00f, false, false, false, false);

        // === LOGS, STUMPS, ROOTS, WOOD DEBRIS, CORPSES ===
        private static readonly PropDef LogWithMoss = new PropDef("3ef32c7a-ddab-41c1-aac4-4b59abad193e", "log with moss", "Мшистое бревно", PropCategory.Debris, 0.58f, 0.51f, -0.01f, 1.20f, false, false, false, false);
        private static readonly PropDef PineChopped = new PropDef("0bc16682-4aa9-4b5d-984e-2756817044a5", "Stackable Pine chopped", "Поваленная сосна", PropCategory.Debris, 0.46f, 0.46f, -0.01f, 1.05f, false, false, false, false);
        private static readonly PropDef TreeMushroomChopped = new PropDef("393f6447-e2ae-4a5d-9781-39adb5c6fbfb", "Tree w mushrooms Chopped", "Бревно с грибами", PropCategory.Debris, 0.44f, 0.24f, -0.01f, 1.15f, false, false, false, false);
        /// <summary>
        /// Built from the same GUID string as PineStackStump. The two differ in category (Debris
        /// here, Trees there), in the first flag, in the first float (0.50 against 0.52) and in the
        /// fourth (0.95 against 1.00).
        /// </summary>
        private static readonly PropDef PineStump = new PropDef("e5a66bdc-37cc-4317-b4c6-a1b88c3392e9", "Stackable Pine Stump", "Пень", PropCategory.Debris, 0.50f, 1.30f, -0.01f, 0.95f, false, false, false, false);
        private static readonly PropDef Root01 = new PropDef("b0383828-cf1e-465c-962f-46d29a58e4de", "Root 01", "Корни 1", PropCategory.Debris, 0.54f, 0.16f, -0.01f, 1.10f, false, false, false, false);
        private static readonly PropDef Root02 = new PropDef("2aebb836-9255-499e-ac9d-dfd8f1381c97", "Root 02", "Корни 2", PropCategory.Debris, 0.42f, 0.10f, -0.01f, 1.15f, false, false, false, false);
        private static readonly PropDef Root03 = new PropDef("9da254b5-0e7c-47ad-9a34-d2017984b155", "Root 03", "Корни 3", PropCategory.Debris, 0.62f, 0.19f, -0.01f, 0.95f, false, false, false, false);
        private static readonly PropDef RuinsRockpile = new PropDef("a990c316-75dd-45dc-9cc3-cfb8bde0a9ff", "Castle Ruins Rockpile", "Обломки кладки", PropCategory.Debris, 0.42f, 0.49f, -0.01f, 1.30f, false, false, false, false);
        private static readonly PropDef Rubble = new PropDef("510604be-2661-4da8-a440-da370f746fcc", "Rubble", "Каменный завал", PropCategory.Debris, 0.60f, 0.25f, -0.01f, 1.25f, false, false, false, false);
        private static readonly PropDef RubblePebbles = new PropDef("ac288dec-372b-4c7a-b70f-3a48115920ab", "Rubble pebbles spread out", "Щебень и осколки", PropCategory.Debris, 0.64f, 0.11f, -0.01f, 1.20f, false, false, false, false);
        private static readonly PropDef RubbleRocksPile = new PropDef("829e84f1-b425-4ff5-ac34-824ecea3d859", "Rubble Rocks pile", "Груда обломков", PropCategory.Debris, 0.56f, 0.27f, -0.01f, 1.15f, false, false, false, false);
        private static readonly PropDef LavaDebris = new PropDef("550b7275-d28f-48e1-a56d-cf454edf3a18", "lava chunk break out", "Осколок лавовой корки", PropCategory.Debris, 0.46f, 0.55f, -0.01f, 1.40f, false, false, false, false);
        private static readonly PropDef WoodPile = new PropDef("71edc3f6-ffd9-4971-be7b-c5002e984053", "Wood Pile", "Хворост и щепки", PropCategory.Debris, 0.54f, 0.11f, 0.00f, 1.00f, false, false, false, false);
        private static readonly PropDef LogPile = new PropDef("65e28f8c-9e8e-48fd-abbf-88dfb5d4385e", "Log Pile", "Поленница", PropCategory.Debris, 0.36f, 0.51f, 0.00f, 0.75f, false, false, false, false);
        private static readonly PropDef DirtPile = new PropDef("18a14b3e-1713-4453-869d-4c41abd353e7", "Dirt Pile", "Земляная насыпь", PropCategory.Debris, 0.44f, 0.28f, -0.01f, 0.85f, false, false, false, false);
        private static readonly PropDef BonePile01 = new PropDef("863ba7a4-742b-4a35-b451-bc384621ce83", "Bone Pile 01", "Груда костей", PropCategory.Debris, 0.42f, 0.16f, 0.00f, 1.00f, false, false, false, false);
        private static readonly PropDef AnimalBone01 = new PropDef("b6652d9a-09ac-4dd0-8d6f-32e27da28083", "Animal Bone 01", "Кости зверя", PropCategory.Debris, 0.46f, 0.46f, 0.00f, 0.95f, false, false, false, false);
        private static readonly PropDef AnimalSkull = new PropDef("587da238-dda5-4fa1-b816-b41ac4dfe098", "Animal Skull", "Череп зверя", PropCategory.Debris, 0.36f, 0.51f, 0.00f, 0.90f, false, false, false, false);
        private static readonly PropDef SkullPile = new PropDef("3515d28e-927e-49f5-bdac-f0845e5db22b", "Skull Pile", "Груда черепов", PropCategory.Debris, 0.26f, 0.47f, 0.00f, 0.85f, false, false, false, false);
        private static readonly PropDef Skeleton01 = new PropDef("737d0f69-857d-481f-949a-e8b4930b11ac", "Skeleton 01", "Скелет павшего", PropCategory.Debris, 0.44f, 0.17f, 0.00f, 0.55f, false, false, false, false);
        private static readonly PropDef Gravestone02 = new PropDef("0ec92df2-c6c9-4be4-85f9-ca340e102201", "Gravestone 02", "Надгробие", PropCategory.Debris, 0.26f, 1.06f, 0.00f, 0.70f, false, false, false, false);
        private static readonly PropDef StoneMonument01 = new PropDef("33a69f83-2ced-42cd-a2a2-1aabe366f7db", "stoneMoniment01", "Древний обелиск", PropCategory.Debris, 0.32f, 0.82f, 0.00f, 0.65f, false, false, false, false);
        private static readonly PropDef RuinStatue03 = new PropDef("bab76375-3286-4eec-a9b1-b41558166773", "Statue 003", "Разбитая статуя", PropCategory.Debris, 0.30f, 1.21f, 0.00f, 0.55f, false, false, false, false);
        private static readonly PropDef JunglePillar01 = new PropDef("23aaa1bc-4e2c-4872-b644-c9b0c3912b01", "jungle pillar 01", "Колонна джунглей", PropCategory.Debris, 0.36f, 1.96f, 0.00f, 0.55f, false, false, false, false);
        private static readonly PropDef AberrationDecor03 = new PropDef("18fc679b-2b9d-4909-ac69-3ba7b85de9f0", "Aberration Decor03", "Щупальца на земле", PropCategory.Debris, 0.58f, 0.17f, 0.00f, 1.25f, false, false, false, false);
        private static readonly PropDef AberrationDecor01 = new PropDef("2b3c72e3-654b-4a6c-8280-f735feb5ea61", "Aberration Decor01", "Нарост искажения", PropCategory.Debris, 0.44f, 0.61f, 0.00f, 1.15f, false, false, false, false);
        private static readonly PropDef AberrationMound = new PropDef("79bf4f91-8c2a-4b0f-9fbb-20086c256e9d", "Aberration Pillar", "Органика искажения", PropCategory.Debris, 0.38f, 0.53f, 0.00f, 1.05f, false, false, false, false);
        private static readonly PropDef Campfire = new PropDef("6e22a681-4902-4cc4-a5f2-2284fb3c53b6", "Campfire", "Костёр", PropCategory.Debris, 0.38f, 0.68f, 0.00f, 0.30f, false, false, false, false);
        private static readonly PropDef CampSupplies = new PropDef("5161b3d7-09ac-4e3f-9c54-1685e5ac404e", "camp supplies", "Походные припасы", PropCategory.Debris, 0.30f, 0.29f, 0.00f, 0.35f, false, false, false, false);
        private static readonly PropDef Barrel = new PropDef("6b834055-c529-4c15-a3e1-eaf72d7aef4b", "Barrel", "Бочка", PropCategory.Debris, 0.32f, 0.76f, 0.00f, 0.35f, false, false, false, false);
        private static readonly PropDef BrokenBarrel = new PropDef("24313f42-23ee-412d-8469-9fd7179202a1", "Broken Dark Barrel 01", "Разбитая бочка", PropCategory.Debris, 0.38f, 0.88f, 0.00f, 0.45f, false, false, false, false);
        private static readonly PropDef StackedCrates = new PropDef("2ed62f17-ca95-4705-a69d-6ee25930261a", "Stacked Crates", "Ящики", PropCategory.Debris, 0.44f, 0.75f, 0.00f, 0.30f, false, false, false, false);
        private static readonly PropDef Sacks = new PropDef("43a45ce0-9cc6-4b17-afaf-8ce392731565", "Sacks", "Мешки", PropCategory.Debris, 0.56f, 0.57f, 0.00f, 0.30f, false, false, false, false);
        private static readonly PropDef DesertPottery = new PropDef("59cc29d4-a9bc-45e4-b673-013ee49abb3f", "Desert pottery 01", "Глиняные кувшины", PropCategory.Debris, 0.48f, 1.24f, 0.00f, 0.55f, false, false, false, false);
        private static readonly PropDef WagonWheel = new PropDef("3ca6cc0f-97b5-49ee-9cc8-52acf64aa330", "wagon_wheel_01", "Колесо телеги", PropCategory.Debris, 0.50f, 0.31f, 0.00f, 0.40f, false, false, false, false);
        private static readonly PropDef RoadSign = new PropDef("84e1b0a1-8554-4b06-983d-1aabd07ed245", "Sign (Road) 01", "Дорожный указатель", PropCategory.Debris, 0.32f, 1.77f, 0.00f, 0.25f, false, false, false, false);

        // === SHORE & SEA DECOR ===
        private static readonly PropDef Barnacles01 = new PropDef("f6e51d9f-ae54-48ba-b128-60a01ddb3fad", "Barnacles01", "Ракушки-балянусы", PropCategory.Debris, 0.46f, 0.43f, -0.02f, 0.9f, false, false, true, false);
        private static readonly PropDef ShellsSet03 = new PropDef("39c41cb8-bf5a-4b7b-8268-09de48bcef92", "shells set 03", "Россыпь раковин", PropCategory.Debris, 0.24f, 0.17f, 0.00f, 1.05f, false, false, true, false);
        private static readonly PropDef ClamMedium = new PropDef("ecb4cd7d-f59f-4763-b930-64922a77ad82", "clam medium", "Речная раковина", PropCategory.Debris, 0.18f, 0.20f, 0.00f, 0.85f, false, false, true, false);
        private static readonly PropDef BlueShell02 = new PropDef("152ef8ef-5575-43e8-b1e6-fc02943c41d9", "blue shell 02", "Ракушка", PropCategory.Debris, 0.18f, 0.15f, 0.00f, 0.8f, false, false, true, false);
        private static readonly PropDef StarfishSmall = new PropDef("b74ae302-b7ea-4218-b13c-1729ddfa8862", "fish star deco 01", "Морская звезда", PropCategory.Debris, 0.16f, 0.11f, 0.00f, 0.55f, false, false, true, false);
        /// <summary>
        /// SunkenAnchorSmall appears in the surf debris lists but is left out of SeaSandDebrisDry.
        /// Among the bed pools it is found in LakeBed, MarineBed, IcyMarineBed and TownBed.
        /// </summary>
        private static readonly PropDef SunkenAnchorSmall = new PropDef("d8ffef1f-8795-4dae-9368-dfee17965456", "Harbor Decor Ancor01", "Затонувший якорь", PropCategory.Debris, 0.41f, 0.33f, -0.02f, 0.08f, false, false, true, false);
        /// <summary>
        /// Used in exactly one place, the MarineBed array, so it can only be returned for sea or
        /// Natural water in the biomes that map to MarineBed.
        /// </summary>
        private static readonly PropDef SunkenClamChest = new PropDef("3f887c93-6887-4393-bfe9-0ecca64d5113", "Clam Chest", "Жемчужная раковина", PropCategory.Debris, 0.44f, 0.49f, -0.04f, 0.05f, false, false, true, false);
        private static readonly PropDef SeaStarfishDecor = new PropDef("5bb65bb9-a8c0-41da-8ca4-dcbd2292127e", "HarborDecor starfish 01", "Морские звёзды на песке", PropCategory.Debris, 0.42f, 0.14f, 0.00f, 1.25f, false, false, true, false);
        private static readonly PropDef Barnacles02 = new PropDef("a799ee0a-a40b-42e9-92ee-b7a5301a57d2", "Barnacles02", "Колония морских желудей", PropCategory.Debris, 0.54f, 0.69f, -0.02f, 0.9f, false, false, true, false);
        private static readonly PropDef BlueShell03 = new PropDef("a3ab8851-a361-499b-bbbf-501e420c9a0e", "blue shell 03", "Морская раковина", PropCategory.Debris, 0.30f, 0.23f, 0.00f, 1.05f, false, false, true, false);
        /// <summary>
        /// Filed under Grass even though it sits in the shore group. SeaweedMedium and SeaweedLarge
        /// appear only in bed arrays: Medium in MarineBed and IcyMarineBed, Large only in
        /// MarineBed.
        /// </summary>
        private static readonly PropDef SeaweedMedium = new PropDef("a79142d4-2ea0-420c-ab1c-0ee5a4b70d7d", "Seaweed v1 medium", "Морские водоросли (средние)", PropCategory.Grass, 0.30f, 1.64f, -0.02f, 0.85f, false, false, true, false);
        private static readonly PropDef SeaweedLarge = new PropDef("a3b8e798-b8f8-4d0a-a1b5-a63ba79dc73c", "Seaweed v1 large", "Морская ламинария", PropCategory.Grass, 0.36f, 2.00f, -0.02f, 0.75f, false, false, true, false);
        /// <summary>
        /// The three coastal pieces appear in both sea sand debris arrays and in the Sea debris
        /// cell of the water-kind table, and nowhere else. CoastalBeachedBoatBow is the only one
        /// with the first flag true.
        /// </summary>
        private static readonly PropDef CoastalDriftPlank = new PropDef("1c642424-5791-44d4-9fb0-93e20a88f8cc", "ship plank walk the", "Обломок корабельной доски", PropCategory.Debris, 0.62f, 0.23f, -0.01f, 0.65f, false, false, true, false);
        private static readonly PropDef CoastalShipAnchor = new PropDef("e71fdad9-8cd6-4ebe-a279-50f5c584e5d3", "anchor_ship_01", "Старый корабельный якорь", PropCategory.Debris, 0.52f, 1.35f, 0.00f, 0.14f, false, false, true, false);
        private static readonly PropDef CoastalBeachedBoatBow = new PropDef("86b03238-2ce1-4de1-8c32-2e66231347a6", "boat small v1 front", "Остов лодки на пляже", PropCategory.Debris, 0.85f, 1.44f, -0.04f, 0.05f, true, false, true, false);

        // === ROAD CUT WALLS, RETAINING & BRIDGE ELEMENTS ===
        private static readonly PropDef RoadTimberSupport = new PropDef("5365825c-f0fb-412f-aba3-0c42982a59fc", "Palisade bridge 01 support", "Деревянная подпорка откоса", PropCategory.Debris, 0.46f, 0.97f, -0.01f, 1.35f, false, false, false, false);
        /// <summary>
        /// Public, unlike most definitions. Inside this class it is listed in
        /// AllBridgeStructuralProps and in RoadCutDeepPool, so GetRoadCutRetainingProps returns it
        /// only for deep cuts outside Desert, Volcanic and Aberration.
        /// </summary>
        public static readonly PropDef RoadShoringPillar2m = new PropDef("e1328389-dd42-4dfd-8dfa-7080f1b6d37f", "support beam 2x2 pillar", "Опорный брус (2м)", PropCategory.Debris, 0.20f, 2.00f, 0.00f, 0.95f, false, false, false, false);
        /// <summary>
        /// Shared by the moderate and deep road-cut pools and by the embankment pool; the arid and
        /// stone-only pools leave it out.
        /// </summary>
        private static readonly PropDef RoadShoringStake1m = new PropDef("b345d974-c166-4894-a4ed-f676d75896bb", "ship beam 1m", "Упорная свая откоса (1м)", PropCategory.Debris, 0.20f, 1.00f, 0.00f, 1.15f, false, false, false, false);
        private static readonly PropDef RoadCribBeam1x1 = new PropDef("888de99c-97d2-4363-9b77-6327d32dcc2c", "support beam 1x1", "Подпорное бревно", PropCategory.Debris, 0.38f, 0.25f, 0.00f, 1.10f, false, false, false, false);
        /// <summary>
        /// The only piece in all five road-cut and embankment pools, so every result of
        /// GetRoadCutRetainingProps and GetRoadEmbankmentGuardProps contains it.
        /// </summary>
        public static readonly PropDef RoadStoneBollard = new PropDef("235b8068-24c7-4848-9fed-18ebc604e2ed", "Stone fence 01", "Каменная тумба", PropCategory.Debris, 0.28f, 1.02f, 0.00f, 1.25f, false, false, false, false);
        /// <summary>
        /// Among the road pools, it appears only in RoadEmbankmentPool. GetRoadEmbankmentGuardProps
        /// therefore returns it for any biome except Volcanic and Aberration, and no road-cut
        /// request returns it.
        /// </summary>
        public static readonly PropDef RoadRopeGuard = new PropDef("fd4a70b2-71e3-4919-9610-ef3cb8500f29", "Harbor Fence 02", "Канатное ограждение", PropCategory.Debris, 0.42f, 0.48f, 0.00f, 0.90f, false, false, false, false);
        /// <summary>
        /// This railing and the bridge pieces below it are listed only in AllBridgeStructuralProps,
        /// which feeds the unique-list scan and nothing else. No getter in this class returns them,
        /// so other code reaches them through these public fields.
        /// </summary>
        public static readonly PropDef BridgeWoodRailing2m = new PropDef("b86102fa-7c63-461b-a1e9-6529e3495eec", "Wooden Fence", "Деревянные перила моста (2м)", PropCategory.Debris, 0.24f, 0.68f, 0.00f, 1.00f, false, false, false, false);
        public static readonly PropDef BridgeHarborRailing2m = new PropDef("96ed61ff-c38a-41be-8aab-c2333a670aaf", "Harbor Fence 01", "Причальные перила моста (2м)", PropCategory.Debris, 0.24f, 1.01f, 0.00f, 1.00f, false, false, false, false);
        public static readonly PropDef BridgeStoneParapet2m = new PropDef("538f748b-19ba-496e-87df-10618a931874", "Moorgoth Railing Straight", "Каменный парапет моста (2м)", PropCategory.Debris, 0.30f, 0.99f, 0.00f, 1.00f, false, false, false, false);
        public static readonly PropDef BridgeStoneRopeFence2m = new PropDef("b45932bc-e98b-4a15-b4ad-882b062be804", "Stone fence 02", "Каменное ограждение моста (2м)", PropCategory.Debris, 0.30f, 0.99f, 0.00f, 1.00f, false, false, false, false);
        public static readonly PropDef BridgeWoodPile1m = new PropDef("30c7a9a8-433a-4d63-a6a5-8cd3e4dc60aa", "Harbor Leg 01", "Деревянная свая моста (1м)", PropCategory.Debris, 0.20f, 1.00f, 0.00f, 1.00f, false, false, false, false);
        public static readonly PropDef BridgeStonePier2m = new PropDef("3e3b2d05-baf8-4140-88f1-88b13c6e35b4", "castle pillar", "Каменный бык моста (2м)", PropCategory.Debris, 0.32f, 2.00f, 0.00f, 1.00f, false, false, false, false);
        public static readonly PropDef BridgeEntryTorch = new PropDef("b2186aee-55e9-4001-b454-264e2c55a8e0", "Harbor beach torch 01", "Факел у входа на мост", PropCategory.Debris, 0.22f, 1.53f, 0.00f, 0.45f, false, false, false, false);

        /// <summary>
        /// Base segment of the stacked pine. It shares its GUID string and second float (1.30) with
        /// PineStump, but sits in Trees with the first flag set. It is not placed in any biome
        /// pool; it is reached through this public field and AllStackablePineParts.
        /// </summary>
        public static readonly PropDef PineStackStump = new PropDef(
            "e5a66bdc-37cc-4317-b4c6-a1b88c3392e9",
            "Stackable Pine Stump",
            "Основание таёжной сосны",
            PropCategory.Trees,
            0.52f,
            1.30f,
            -0.01f,
            1.00f,
            true, false, false, false);
        /// <summary>
        /// Middle segments 01 to 05 all take 1.30 as the second float, 0.00 as the third and 1.00
        /// as the fourth. Only the first float varies, from 0.30 for Mid03 to 0.55 for Mid04. None
        /// of the five appears in a biome, shore, bed or verge pool.
        /// </summary>
        public static readonly PropDef PineStackMid01 = new PropDef(
            "bb8472c0-6690-4879-9afc-147ee7741b43",
            "Stackable Pine Middle 01",
            "Ствол сосны 1",
            PropCategory.Trees,
            0.31f,
            1.30f,
            0.00f,
            1.00f,
            true, false, false, false);
        public static readonly PropDef PineStackMid02 = new PropDef(
            "11d81942-7c92-437a-841b-a6760d5e907e",
            "Stackable Pine Middle 02",
            "Ствол сосны 2 (с сучком)",
            PropCategory.Trees,
            0.38f,
            1.30f,
            0.00f,
            1.00f,
            true, false, false, false);
        public static readonly PropDef PineStackMid03 = new PropDef(
            "14cf49de-999e-41cb-a617-7b0b9c10b1a4",
            "Stackable Pine Middle 03",
            "Ствол сосны 3",
            PropCategory.Trees,
            0.30f,
            1.30f,
            0.00f,
            1.00f,
            true, false, false, false);
        /// <summary>
        /// Widest middle segment, with a first float of 0.55. It is listed in PineStackUpperTrunks
        /// but not in PineStackBareTrunks.
        /// </summary>
        public static readonly PropDef PineStackMid04 = new PropDef(
            "ee63836f-b03a-428b-8fb9-9848595124a4",
            "Stackable Pine Middle 04",
            "Ствол сосны 4 (с лапами)",
            PropCategory.Trees,
            0.55f,
            1.30f,
            0.00f,
            1.00f,
            true, false, false, false);
        public static readonly PropDef PineStackMid05 = new PropDef(
            "4b4ffc04-4534-4924-84d4-9f3b9e438d81",
            "Stackable Pine Middle 05",
            "Ствол сосны 5 (с ветвями)",
            PropCategory.Trees,
            0.43f,
            1.30f,
            0.00f,
            1.00f,
            true, false, false, false);
        /// <summary>
        /// Repeats TreePineGreen's GUID string and first three floats. Like every stack part it
        /// uses 1.00 as the fourth float and sets the first flag.
        /// </summary>
        public static readonly PropDef PineStackTop = new PropDef(
            "3f883945-6d03-4a4b-a1bb-511213c3b9da",
            "Stackable Pine Top",
            "Ярус кроны ели",
            PropCategory.Trees,
            0.74f,
            2.42f,
            0.00f,
            1.00f,
            true, false, false, false);

        /// <summary>
        /// Holds Mid01 to Mid03; Mid04 and Mid05 are left out. These array initializers depend on
        /// C# running static field initializers in textual order. Each field they list is declared
        /// above, so the slots get real objects; an array moved above a field it lists would
        /// capture null in that slot.
        /// </summary>
        public static readonly PropDef[] PineStackBareTrunks =
        {
            PineStackMid01, PineStackMid02, PineStackMid03
        };

        /// <summary>
        /// Mid05 is listed twice and Mid03 is absent. An index-based pick over these five slots
        /// therefore lands on Mid05 two times in five, 40 percent, and on each of the other three
        /// one time in five.
        /// </summary>
        public static readonly PropDef[] PineStackUpperTrunks =
        {
            PineStackMid05, PineStackMid04, PineStackMid05, PineStackMid01, PineStackMid02
        };

        /// <summary>
        /// Used only by the unique-list scan, which handles it last. Any part whose GUID string
        /// already came up in an earlier table is skipped at that point, because the biome pools
        /// are scanned first. That applies to the stump (PineStump, Forest debris) and the top
        /// (TreePineGreen, Forest trees), which leaves the five middle segments as the new entries.
        /// </summary>
        private static readonly PropDef[] AllStackablePineParts =
        {
            PineStackStump, PineStackMid01, PineStackMid02, PineStackMid03,
            PineStackMid04, PineStackMid05, PineStackTop
        };

        // === ТАЙГА ===
        public static readonly PropDef ModularTaigaPine = new PropDef("3f883945-6d03-4a4b-a1bb-511213c3b9da", "Stackable Pine Top", "Модульная таёжная ель/сосна", PropCategory.Trees, 0.56f, 6.20f, 0.00f, 4.6f, true, false, false, true);
        /// <summary>
        /// A Taiga variant of TreePineGreen with a narrower first float, 0.56 against 0.74, and a
        /// lower fourth float, 0.65 against 1.50.
        /// </summary>
        private static readonly PropDef TaigaPineSapling = new PropDef("3f883945-6d03-4a4b-a1bb-511213c3b9da", "Stackable Pine Top", "Молодая таёжная ёлка", PropCategory.Trees, 0.56f, 2.42f, 0.00f, 0.65f, true, false, false, false);
        private static readonly PropDef TaigaDarkCypress = new PropDef("63b75cb6-2493-4364-8acb-9343304adaf6", "cypress_tree_01", "Узкая пихта", PropCategory.Trees, 0.38f, 3.91f, 0.00f, 0.42f, true, false, false, false);
        /// <summary>
        /// Same GUID string and floats as TreeDead02 except the fourth, which is halved to 0.07
        /// from 0.14.
        /// </summary>
        private static readonly PropDef TaigaDeadSnag = new PropDef("afc09e2f-3673-4f91-b8b1-5b9df1537da6", "Dead Tree 02", "Тёмный сухостой", PropCategory.Trees, 0.48f, 2.51f, 0.00f, 0.07f, true, false, false, false);
        /// <summary>
        /// The four Taiga bushes reuse the GUID strings and first three floats of BushBoxwood01,
        /// BushWild01, BushBerry01 and BushDead01. Their fourth floats drop from 0.75, 1.00, 0.85
        /// and 1.05 to 0.28, 0.24, 0.2 and 0.14.
        /// </summary>
        private static readonly PropDef TaigaBushBoxwood = new PropDef("102b7dd6-26db-4584-96e9-bb2b3acffcac", "boxwood_wild_01", "Тёмный кустарник", PropCategory.Trees, 0.48f, 1.00f, 0.00f, 0.28f, false, false, false, false);
        private static readonly PropDef TaigaBushWild = new PropDef("5953e149-ebe9-48af-8dbd-114775080a86", "bush_wild_01", "Таёжный куст", PropCategory.Trees, 0.58f, 1.16f, 0.00f, 0.24f, false, false, false, false);
        private static readonly PropDef TaigaBushBerry = new PropDef("01ec8a0f-2971-4ddb-9612-98ce6c2d315e", "bush_berry_01", "Таёжный ягодник", PropCategory.Trees, 0.35f, 0.60f, 0.00f, 0.2f, false, false, false, false);
        private static readonly PropDef TaigaBushDead = new PropDef("c3aa7f07-217c-4f99-81c6-6137637692c7", "Dead Bush 01", "Сухой валежник", PropCategory.Trees, 0.42f, 0.75f, 0.00f, 0.14f, false, false, false, false);

        /// <summary>
        /// Passed to AddProps during the unique-list scan and returned by no getter.
        /// RoadShoringPillar2m, RoadStoneBollard and RoadRopeGuard are also in road pools scanned
        /// earlier, so listing them here adds nothing new to the unique list.
        /// </summary>
        private static readonly PropDef[] AllBridgeStructuralProps =
        {
            BridgeWoodRailing2m, BridgeHarborRailing2m, BridgeStoneParapet2m,
            BridgeStoneRopeFence2m, BridgeWoodPile1m, RoadShoringPillar2m,
            BridgeStonePier2m, RoadStoneBollard, RoadRopeGuard, BridgeEntryTorch
        };

        /// <summary>
        /// Six pieces used for cuts that are not deep, in every biome except Desert, Volcanic and
        /// Aberration.
        /// </summary>
        private static readonly PropDef[] RoadCutModeratePool = { RoadTimberSupport, RoadShoringStake1m, RoadCribBeam1x1, RoadStoneBollard, RuinsRockpile, RubbleRocksPile };
        /// <summary>
        /// Seven pieces. Compared with the moderate pool it adds RoadShoringPillar2m and replaces
        /// RubbleRocksPile with Rubble.
        /// </summary>
        private static readonly PropDef[] RoadCutDeepPool = { RoadTimberSupport, RoadShoringPillar2m, RoadShoringStake1m, RoadCribBeam1x1, RoadStoneBollard, RuinsRockpile, Rubble };
        /// <summary>
        /// Returned for Desert whatever the deepCut argument. It has none of RoadTimberSupport,
        /// RoadShoringStake1m or RoadShoringPillar2m, and it adds DesertRockPile.
        /// </summary>
        private static readonly PropDef[] RoadCutAridPool = { RoadStoneBollard, RuinsRockpile, DesertRockPile, RubbleRocksPile, RoadCribBeam1x1 };
        /// <summary>
        /// Returned by GetRoadEmbankmentGuardProps for every biome except Volcanic and Aberration;
        /// it is the only road pool with RoadRopeGuard.
        /// </summary>
        private static readonly PropDef[] RoadEmbankmentPool = { RoadStoneBollard, RoadRopeGuard, RuinsRockpile, RoadShoringStake1m };
        /// <summary>
        /// Shared by both road getters for Volcanic and Aberration. For those two biomes, a road
        /// cut and an embankment therefore get the same three pieces, whatever the value of
        /// deepCut.
        /// </summary>
        private static readonly PropDef[] RoadEmbankmentStoneOnlyPool = { RoadStoneBollard, RuinsRockpile, LavaDebris };
        /// <summary>
        /// Every (int)PropCategory used as an index must be below this value. The getters answer
        /// anything else, including negatives that become large values when cast to uint, with
        /// EmptyProps instead of throwing.
        /// </summary>
        private const int PropCategoryCount = 5;   // AllBiome, Trees, Grass, Rocks, Debris
        /// <summary>
        /// Covers the six WaterBodyKind names used in this class. The constructor writes cells for
        /// Stream, River, Lake, Natural and Sea, so each must convert to an int from 0 to 5 or type
        /// initialization fails. None is never written.
        /// </summary>
        private const int WaterBodyKindCount = 6;
        /// <summary>
        /// Array.Empty returns one cached instance per element type. Every empty result from this
        /// class is therefore the same zero-length array, and nothing is allocated per call.
        /// </summary>
        private static readonly PropDef[] EmptyProps = Array.Empty<PropDef>();

        // Плоский уникальный список, построенный один раз в статическом конструкторе из всех таблиц
        private static readonly PropDef[] AllUniqueProps;

        // === GENERATOR TABLES ===
        // Pools are indexed by PropCategory (PropCategory.AllBiome combines the other four pools).
        private static readonly PropDef[,][] BiomePoolsArray = new PropDef[BiomeCatalog.BiomeCount, PropCategoryCount][];
        /// <summary>
        /// Filled by BuildRoadsideVergePools for every BiomeId value. Biomes without their own case
        /// still get a row through the default branch.
        /// </summary>
        private static readonly PropDef[,][] RoadsideVergePoolsArray = new PropDef[BiomeCatalog.BiomeCount, PropCategoryCount][];
        /// <summary>
        /// Not keyed by biome, since GetWaterProps takes only a category. It has no initializer, so
        /// it is null until the static constructor assigns it; for a readonly static field that is
        /// the only place an assignment is allowed.
        /// </summary>
        private static readonly PropDef[][] WaterPoolsArray;
        /// <summary>
        /// The shoreline loop fills every row, because it calls RegisterShoreline once for each
        /// BiomeId value. Unlike BiomePoolsArray, no row depends on an explicit registration.
        /// </summary>
        private static readonly PropDef[,][] ShorelinePoolsArray = new PropDef[BiomeCatalog.BiomeCount, PropCategoryCount][];
        /// <summary>
        /// Sparse: only the Stream, River, Lake and Sea rows get cells, and only for some
        /// categories. Every null cell makes GetShorelinePropsForWaterKind fall back to the biome's
        /// row in ShorelinePoolsArray.
        /// </summary>
        private static readonly PropDef[,][] WaterKindShorelinePoolsArray = new PropDef[WaterBodyKindCount, PropCategoryCount][];
        /// <summary>
        /// The second index is WaterBodyKind, not PropCategory, so each cell is one mixed pool for
        /// every category. The None column stays null because GetUnderwaterBedProps reads the River
        /// column instead.
        /// </summary>
        private static readonly PropDef[,][] UnderwaterBedPoolsArray = new PropDef[BiomeCatalog.BiomeCount, WaterBodyKindCount][];
        /// <summary>
        /// Holds the same three entries as the Sea grass cell of the water-kind table, but as a
        /// separate array instance, so editing one list leaves the other unchanged.
        /// </summary>
        private static readonly PropDef[] SeaSandSurfGrass = { SeaweedSmall, CoralSmall01, CoralSmall02 };
        // Холодные биомы (снег, тайга, нагорья) получают на морском пляже только водоросли.
        private static readonly PropDef[] ColdSeaSandSurfGrass = { SeaweedSmall };
        /// <summary>
        /// SeaSandRocksDry below is this pool without the two reef rocks. GetSandyBeachProps picks
        /// between the two at a sea shoreDistance of 2.6.
        /// </summary>
        private static readonly PropDef[] SeaSandRocksSurf = { RockPebbles01, DesertRockPile, RockSmall, ReefRockBottom, ReefRockTop };
        private static readonly PropDef[] SeaSandRocksDry = { RockPebbles01, DesertRockPile, RockSmall };
        /// <summary>
        /// Fifteen entries, the same as the Sea debris cell of the water-kind table.
        /// GetSandyBeachProps returns it for sea debris up to shoreDistance 3, and for any category
        /// outside the four named ones on a sea shore.
        /// </summary>
        private static readonly PropDef[] SeaSandDebrisSurf =
        {
            ShellsSet03, SeaStarfishDecor, BlueShell02, BlueShell03,
            ClamMedium, StarfishSmall, Barnacles01, Barnacles02,
            Root02, WoodPile, CoastalDriftPlank, BrokenBarrel,
            SunkenAnchorSmall, CoastalShipAnchor, CoastalBeachedBoatBow
        };
        /// <summary>
        /// The surf list without ClamMedium, Barnacles01, Barnacles02, BrokenBarrel and
        /// SunkenAnchorSmall: ten entries against fifteen.
        /// </summary>
        private static readonly PropDef[] SeaSandDebrisDry =
        {
            ShellsSet03, SeaStarfishDecor, BlueShell02, BlueShell03,
            StarfishSmall, Root02, WoodPile, CoastalDriftPlank,
            CoastalShipAnchor, CoastalBeachedBoatBow
        };
        /// <summary>
        /// Used only for non-sea water within shoreDistance 1.85. Farther out, fresh-water sand
        /// gets no grass.
        /// </summary>
        private static readonly PropDef[] FreshSandEdgeGrass = { SwampReed01, SwampReed02, Fern01 };
        /// <summary>
        /// Returned for every non-sea debris request whatever the distance, and for the default
        /// category branch when the water is not sea.
        /// </summary>
        private static readonly PropDef[] FreshSandDebris = { ClamMedium, ShellsSet03, Root02, WoodPile };
        /// <summary>
        /// Returned for Jungle and Desert at a shoreDistance of 2 or more, whether the water is sea
        /// or fresh.
        /// </summary>
        private static readonly PropDef[] TropicalBeachTrees = { TreePalm01, TreePalm02, BushDead01 };
        /// <summary>
        /// The tree pool for every biome outside Jungle and Desert, cold biomes included, once
        /// shoreDistance reaches 2.
        /// </summary>
        private static readonly PropDef[] TemperateBeachScrub = { BushDead01 };

        /// <summary>
        /// Runs once, after every static field initializer above, so all PropDef fields and fixed
        /// pools already exist. The order inside matters. Biome, water and shoreline tables are
        /// filled before the scan, the underwater and verge tables are each built just before they
        /// are scanned, and AllUniqueProps is assigned last.
        /// </summary>
        static PropCatalog()
        {
            // Each RegisterBiome call fills the four category cells of one row and builds the
            // AllBiome cell as their concatenation, trees first and debris last. For Grassland, 8
            // + 6 + 4 + 9 gives an AllBiome cell of 27 entries.
            RegisterBiome(BiomeId.Grassland,
                new[] { BushMedium, BushReg01, BushWild01, BushBerry01, BushBoxwood01, TreeOakSolitary, TreeCherry01, TreeCherry05 },
                new[] { Fern01, BrushRose01, PlumeriaFlower, MapleLeaves02, CherryPetals01, Fern02 },
                new[] { RockSmall, RockPebbles01, MossRock01, BoulderLarge },
                new[] { Root02, DirtPile, Campfire, CampSupplies, Barrel, StackedCrates, Sacks, WagonWheel, RoadSign });
            RegisterBiome(BiomeId.Forest,
                new[] { TreeOak01, TreePineGreen, TreeCypress01, TreeMapleAutumn, BushMedium, BushReg01, BushWild01, BushBerry01 },
                new[] { ForestPinecones, MushroomPatch01, MushroomPatch02, MushroomPatch03, MapleLeaves01, MapleLeaves02, Fern01, Fern02 },
                new[] { MossRock01, RockSmall, RockPebbles01, BoulderLarge },
                new[] { LogWithMoss, PineStump, PineChopped, TreeMushroomChopped, Root01, Root02, WoodPile, LogPile, DirtPile });
            RegisterBiome(BiomeId.Taiga,
                new[] { ModularTaigaPine, TaigaPineSapling, TaigaDarkCypress, TaigaDeadSnag, TaigaBushBoxwood, TaigaBushWild, TaigaBushBerry, TaigaBushDead },
                new[] { ForestPinecones, Fern01, Fern02, MushroomPatch02, MushroomPatch03, VinesThornsH01 },
                new[] { MossRock01, RockPebbles01, RockSmall, BoulderLarge, RockMossyLarge, RockLarge02 },
                new[] { PineChopped, PineStump, TreeMushroomChopped, Root01, Root02, Root03, WoodPile, LogPile, DirtPile, AnimalBone01 });
            RegisterBiome(BiomeId.Jungle,
                new[] { TreeJungle01, TreeJungle02, TreeJungle03, TreeOak01, TreePalm01, TreePalm02, BushWild01, BushReg01, BushMedium, BushBerry01 },
                new[] { Fern01, Fern02, JunglePlant01, JunglePlant02, JunglePhilodendron, PitcherPlant, PlumeriaFlower, VineFloor01, VineFloor02, MushroomPatch01, MushroomPatch02, MushroomPatch03 },
                new[] { MossRock01, RockSmall, RockMossyLarge },
                new[] { LogWithMoss, TreeMushroomChopped, Root01, Root02, Root03, WoodPile, RuinStatue03, JunglePillar01 });
            RegisterBiome(BiomeId.Desert,
                new[] { CactusStanding01, CactusStanding02, BushDead01, BushDead02, TreeDead02, TreePalm01 },
                new[] { CactusRoundSingle, CactusRoundGroup },
                new[] { DesertRockPile, DesertCliff03, DesertCliff02, DesertCliff05, Stalagmite02, StalagmiteFlowstone },
                new[] { BonePile01, AnimalBone01, AnimalSkull, Skeleton01, DesertPottery, RubblePebbles, Campfire, CampSupplies, StackedCrates, Sacks, WagonWheel });
            RegisterBiome(BiomeId.Snow,
                new[] { TreePineSnow, TreeDead01Snow, BushDead01 },
                new[] { ForestPinecones, Fern01 },
                new[] { BoulderLargeSnow, SnowMound01, SnowMound02, SnowMound03, IcicleBulk, IcicleColumn, Crystal01, Crystal02, Crystal03 },
                new[] { PineChopped, PineStump, LogPile, AnimalBone01, Campfire, CampSupplies, RoadSign });
            RegisterBiome(BiomeId.Swamp,
                new[] { TreeSwampTop, TreeDead01, TreeDead02, TreeDead03, BushWild01, BushDead01, BushDead02 },
                new[] { SwampReed01, SwampReed02, Fern01, Fern02, JunglePlant01, PitcherPlant, VineFloor01, VinesThornsH01, MushroomPatch01, MushroomPatch02, MushroomPatch03 },
                new[] { MossRock01, RockMossyLarge },
                new[] { LogWithMoss, TreeMushroomChopped, Root01, Root02, Root03, WoodPile, DirtPile, BonePile01, AnimalSkull, Skeleton01 });
            RegisterBiome(BiomeId.RockyHighlands,
                new[] { TreePineGreen, TreeCypress01, TreeDead01, TreeDead02, TreeDead03, BushBoxwood01, BushDead01, BushDead02 },
                new[] { ForestPinecones, Fern01 },
                new[] { RockSmall, RockPebbles01, BoulderLarge, RockLarge02, StalagmiteDark01, StalagmiteFormation, Stalagmite02, StalagmiteFlowstone, CoalHeap, Crystal01, Crystal05 },
                new[] { PineChopped, PineStump, RuinsRockpile, Rubble, RubblePebbles, RubbleRocksPile, LogPile, DirtPile, AnimalBone01, AnimalSkull, Campfire, CampSupplies });
            RegisterBiome(BiomeId.Volcanic,
                new[] { TreeHellCrisp, TreeDead01, TreeDead02, BushDead01, BushDead02, HellSpearV2 },
                new[] { HellSpearV1, VinesThornsH01, ShroomBulbs01 },
                new[] { LavaChunkShort, LavaChunkTall, LavaPustules, LavaFlowPillar, HellSpikeV1, HellSpikeV2, StalagmiteDark01, CoalHeap, RockPebbles01 },
                new[] { LavaDebris, RuinsRockpile, BonePile01, AnimalBone01, AnimalSkull, SkullPile, Skeleton01 });
            // The largest biome pool: 11 trees, 8 grass, 3 rocks and 22 debris make 44 AllBiome
            // entries. Half of them are debris, so a uniform pick from the AllBiome cell lands on
            // debris one time in two.
            RegisterBiome(BiomeId.AncientRuins,
                new[] { TreeOak01, TreeCypress01, TreeMapleAutumn, TreeDead01, TreeDead02, TreeDead03, BushMedium, BushReg01, BushWild01, BushBoxwood01, BushHedge01 },
                new[] { Fern01, Fern02, BrushRose01, MapleLeaves01, VineFloor01, VineFloor02, VinesThornsH01, MushroomPatch03 },
                new[] { RockSmall, BoulderLarge, MossRock01 },
                new[] { RuinsRockpile, Rubble, RubblePebbles, RubbleRocksPile, Gravestone02, StoneMonument01, RuinStatue03, JunglePillar01, LogWithMoss, Root01, WoodPile, BonePile01, SkullPile, Skeleton01, Campfire, Barrel, BrokenBarrel, StackedCrates, Sacks, DesertPottery, WagonWheel, RoadSign });
            RegisterBiome(BiomeId.Aberration,
                new[] { TreeDead01, TreeDead03, TreeHellCrisp, BushDead01, HellSpearV2 },
                new[] { AberrationGrass, AberrationGrassSingle, ShroomBulbs01, ShroomFlaired01, ShroomHat01, Polips01, FungusBulb01, VinesThornsH01 },
                new[] { AberrationPillarV1, AberrationPillarV2, Crystal01, Crystal02, Crystal03, Crystal05, HellSpikeV1, HellSpikeV2, StalagmiteDark01, StalagmiteFormation },
                new[] { AberrationDecor03, AberrationDecor01, AberrationMound, BonePile01, SkullPile });

            // Sized by PropCategoryCount and indexed by (int)PropCategory, like the category
            // columns of the two-dimensional tables.
            WaterPoolsArray = new PropDef[PropCategoryCount][];
            WaterPoolsArray[(int)PropCategory.Grass] = new[] { LilyPad01, LilyPad02, LilyPad03, LilyFlower };
            // AllBiome is given the very same array as Grass, not a copy, so both lookups return
            // one instance.
            WaterPoolsArray[(int)PropCategory.AllBiome] = WaterPoolsArray[(int)PropCategory.Grass];
            // В воде нет деревьев/камней/предметов — лилии остаются единственным водным декором
            WaterPoolsArray[(int)PropCategory.Trees] = EmptyProps;
            WaterPoolsArray[(int)PropCategory.Rocks] = EmptyProps;
            WaterPoolsArray[(int)PropCategory.Debris] = EmptyProps;

            // Stream gets only grass and rock cells. Its tree, debris and AllBiome cells stay
            // null, so those requests fall back to the biome's shoreline pool.
            WaterKindShorelinePoolsArray[(int)WaterBodyKind.Stream, (int)PropCategory.Grass] = new[] { Fern01, Fern02 };
            WaterKindShorelinePoolsArray[(int)WaterBodyKind.Stream, (int)PropCategory.Rocks] = new[] { RockPebbles01, RockSmall, MossRock01 };
            // Rivers swap Fern02 for the two reeds, while their rock cell holds the same three
            // rocks as Stream.
            WaterKindShorelinePoolsArray[(int)WaterBodyKind.River, (int)PropCategory.Grass] = new[] { SwampReed01, SwampReed02, Fern01 };
            WaterKindShorelinePoolsArray[(int)WaterBodyKind.River, (int)PropCategory.Rocks] = new[] { RockPebbles01, RockSmall, MossRock01 };
            WaterKindShorelinePoolsArray[(int)WaterBodyKind.Lake, (int)PropCategory.Grass] = new[] { SwampReed01, SwampReed02, Fern01, Fern02 };
            WaterKindShorelinePoolsArray[(int)WaterBodyKind.Lake, (int)PropCategory.Rocks] = new[] { MossRock01, RockSmall, RockPebbles01 };
            // The Sea row is the only one with all four categories. Its AllBiome cell is still
            // null, so an AllBiome request for any water kind ends in the biome shoreline pool.
            WaterKindShorelinePoolsArray[(int)WaterBodyKind.Sea, (int)PropCategory.Grass] = new[] { SeaweedSmall, CoralSmall01, CoralSmall02 };
            WaterKindShorelinePoolsArray[(int)WaterBodyKind.Sea, (int)PropCategory.Rocks] = new[] { RockPebbles01, DesertRockPile, RockSmall, ReefRockBottom, ReefRockTop };
            WaterKindShorelinePoolsArray[(int)WaterBodyKind.Sea, (int)PropCategory.Debris] = new[]
            {
                ShellsSet03, SeaStarfishDecor, BlueShell02, BlueShell03, ClamMedium, StarfishSmall,
                Barnacles01, Barnacles02, Root02, WoodPile, CoastalDriftPlank, BrokenBarrel,
                SunkenAnchorSmall, CoastalShipAnchor, CoastalBeachedBoatBow
            };
            // Only the Sea row has a Trees cell, so tree requests at streams, rivers and lakes
            // come from the biome shoreline pool.
            WaterKindShorelinePoolsArray[(int)WaterBodyKind.Sea, (int)PropCategory.Trees] = new[] { BushDead01, TreePalm01, TreePalm02 };

            // Береговые пулы для каждого биома
            foreach (BiomeId biome in Enum.GetValues(typeof(BiomeId)))
            {
                // Tested in order: Desert or Jungle, then Swamp, Taiga, Snow and Forest. Any other
                // biome, for example Grassland, Volcanic or AncientRuins, gets BushWild01 and
                // TreeSwampTop. The uneven indentation does not change the nesting; each ?: simply
                // falls through to the next test.
                PropDef[] trees = biome == BiomeId.Desert || biome == BiomeId.Jungle
                    ? new[] { TreePalm01, TreePalm02 }
                    : biome == BiomeId.Swamp
                        ? new[] { TreeSwampTop, TreeDead02 }
                        : biome == BiomeId.Taiga
                            ? new[] { ModularTaigaPine, TaigaPineSapling, TaigaBushBoxwood }
                    : biome == BiomeId.Snow
                            ? new[] { TreePineSnow, BushDead01 }
                        : biome == BiomeId.Forest
                                ? new[] { TreeOak01, TreePineGreen, BushWild01 }
                                : new[] { BushWild01, TreeSwampTop };
                // Only Volcanic and Aberration get their own shore grass. Every other biome,
                // Desert and Snow included, gets the reeds, both ferns and SeaweedSmall.
                PropDef[] grass = biome == BiomeId.Volcanic
                    ? new[] { HellSpearV1, VinesThornsH01 }
                    : biome == BiomeId.Aberration
                        ? new[] { ShroomHat01, Polips01, AberrationGrass }
                        : new[] { SwampReed01, SwampReed02, Fern01, Fern02, SeaweedSmall };
                // Volcanic, Snow and Desert have their own rock sets. The rest share MossRock01,
                // RockSmall, RockPebbles01 and ReefRockBottom, which leaves ReefRockBottom out of
                // only the Volcanic and Snow shore rocks.
                PropDef[] rocks = biome == BiomeId.Volcanic
                    ? new[] { LavaChunkShort, CoalHeap, RockPebbles01 }
                    : biome == BiomeId.Snow
                        ? new[] { SnowMound01, IcicleColumn, BoulderLargeSnow }
                        : biome == BiomeId.Desert
                            ? new[] { DesertRockPile, RockPebbles01, ReefRockBottom }
                            : new[] { MossRock01, RockSmall, RockPebbles01, ReefRockBottom };
                // Taiga and Swamp get wood debris, and Desert gets shells, barnacles, pottery and
                // a barrel. Every other biome, Snow and Volcanic included, gets the default mix of
                // barnacles, shells, a mossy log and two barrels.
                PropDef[] debris = biome == BiomeId.Taiga
                    ? new[] { PineChopped, PineStump, Root01, Root02, WoodPile }
                    : biome == BiomeId.Swamp
                        ? new[] { LogWithMoss, Root01, Root02, WoodPile }
                        : biome == BiomeId.Desert
                            ? new[] { ShellsSet03, Barnacles01, DesertPottery, Barrel }
                            : new[] { Barnacles01, ShellsSet03, LogWithMoss, Barrel, BrokenBarrel };

                // After this loop every ShorelinePoolsArray row, AllBiome cell included, holds an
                // array, so GetShorelineProps returns EmptyProps only for out-of-range indices.
                RegisterShoreline(biome, trees, grass, rocks, debris);
            }

            // Keyed on each PropDef's Guid with OrdinalIgnoreCase, so two GUID strings that differ
            // only in letter case count as one.
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // 128 is only the starting capacity; the List grows as needed.
            var unique = new System.Collections.Generic.List<PropDef>(128);
            // The scan order decides which PropDef survives when several share a Guid. Biome pools
            // come first, each row in index order with its AllBiome cell, followed by water,
            // shoreline, water-kind, underwater and verge tables, then the road, bridge and
            // stacked-pine lists.
            AddTable(BiomePoolsArray);
            // Walks all five category slots; AllBiome and Grass hold the same array, so the second
            // visit adds nothing.
            for (int i = 0; i < WaterPoolsArray.Length; i++) AddProps(WaterPoolsArray[i]);
            AddTable(ShorelinePoolsArray);
            AddTable(WaterKindShorelinePoolsArray);
            // Must run before the next AddTable call; scanning the table earlier would read only
            // null cells and add nothing from the bed pools.
            BuildUnderwaterBedPools();
            AddTable(UnderwaterBedPoolsArray);
            // Same order rule as the underwater table: the verge rows must exist before AddTable
            // reads them.
            BuildRoadsideVergePools();
            AddTable(RoadsideVergePoolsArray);
            AddProps(RoadCutModeratePool);
            AddProps(RoadCutDeepPool);
            AddProps(RoadCutAridPool);
            AddProps(RoadEmbankmentPool);
            AddProps(RoadEmbankmentStoneOnlyPool);
            AddProps(AllBridgeStructuralProps);
            // Scanned last, which is why the stacked pine stump and top come after PineStump and
            // TreePineGreen, which share their GUID strings.
            AddProps(AllStackablePineParts);
            // ToArray copies the list into a fixed-size array; GetAllUniquePropDefs hands out this
            // one instance on every call.
            AllUniqueProps = unique.ToArray();

            // A local function that captures seen and unique from the constructor. Entries enter
            // unique in the order they are first met.
            void AddProps(System.Collections.Generic.IEnumerable<PropDef> list)
            {
                // Null cells are common, for example in the sparse water-kind rows and the None
                // column of the bed table, and are skipped here.
                if (list == null) return;
                // HashSet.Add returns false for a Guid already present, so only the first PropDef
                // met with a given Guid reaches unique. Later ones are skipped even when their
                // floats, flags or category differ, as with PineStump and PineStackStump, which
                // are built from the same GUID string.
                foreach (var d in list)
                    if (seen.Add(d.Guid)) unique.Add(d);
            }

            // Visits every cell of a two-dimensional table, all columns of row 0, then row 1 and
            // so on, and passes each cell to AddProps.
            void AddTable(PropDef[,][] table)
            {
                // GetLength gives the size of each dimension, so the same helper works for tables
                // sized 11 by 5, 6 by 5 and 11 by 6.
                int b2 = table.GetLength(0), c2 = table.GetLength(1);
                for (int x = 0; x < b2; x++) for (int y = 0; y < c2; y++) AddProps(table[x, y]);
            }
        }

        /// <summary>
        /// Fills UnderwaterBedPoolsArray for every BiomeId and five water kinds from eleven local
        /// arrays. Many cells point at the same array instance; every kind in Volcanic, for
        /// example, gets VolcanicBed.
        /// </summary>
        private static void BuildUnderwaterBedPools()
        {
            // RiverBed has twelve entries, and StreamBed below is a six-entry subset of it. The
            // local arrays remain reachable after the method returns through the table cells that
            // reference them.
            PropDef[] RiverBed = { RockPebbles01, RockSmall, MossRock01, RubblePebbles, Fern01, SeaweedSmall, Root01, Root02, LogWithMoss, ClamMedium, ShellsSet03, BonePile01 };
            PropDef[] StreamBed = { RockPebbles01, RockSmall, MossRock01, Fern01, Root02, ClamMedium };
            PropDef[] LakeBed = { RockPebbles01, RockSmall, MossRock01, Fern01, SeaweedSmall, ShellsSet03, ClamMedium, BlueShell02, Barnacles01, LogWithMoss, Root01, Root03, BrokenBarrel, SunkenAnchorSmall, BonePile01 };
            // With 22 entries this is the largest bed array, and the only one with SeaweedLarge,
            // the two corals or SunkenClamChest.
            PropDef[] MarineBed =
            {
                RockPebbles01, RockSmall, MossRock01, SeaweedSmall, SeaweedMedium, SeaweedLarge,
                CoralSmall01, CoralSmall02, ReefRockTop, ReefRockBottom,
                ShellsSet03, ClamMedium, BlueShell02, BlueShell03, StarfishSmall, SeaStarfishDecor,
                Barnacles01, Barnacles02, SunkenAnchorSmall, SunkenClamChest, BrokenBarrel, Skeleton01
            };
            // A cold counterpart of MarineBed with no corals, SeaweedLarge, MossRock01 or
            // starfish, and with PineChopped and BonePile01 added.
            PropDef[] IcyMarineBed =
            {
                RockPebbles01, RockSmall, SeaweedSmall, SeaweedMedium, ReefRockTop, ReefRockBottom,
                ShellsSet03, ClamMedium, BlueShell02, Barnacles01, Barnacles02,
                SunkenAnchorSmall, BrokenBarrel, PineChopped, BonePile01
            };
            PropDef[] VolcanicBed = { RockPebbles01, CoalHeap, LavaDebris, RubblePebbles, BonePile01, SkullPile, Skeleton01 };
            PropDef[] IcyBed = { RockPebbles01, RockSmall, RubblePebbles, Crystal03, Root02, PineChopped, BonePile01 };
            PropDef[] TaigaRiverBed = { RockPebbles01, RockSmall, MossRock01, RubblePebbles, Fern01, PineChopped, Root01, Root02, ClamMedium };
            PropDef[] AberrationBed = { RockPebbles01, Polips01, ShroomHat01, Crystal03, AberrationDecor03, BonePile01, SkullPile };
            PropDef[] SwampLakeBed = { Fern01, SeaweedSmall, MossRock01, RockPebbles01, Root01, Root02, Root03, LogWithMoss, BonePile01, AnimalSkull, Skeleton01 };
            PropDef[] TownBed = { RockPebbles01, RubblePebbles, Rubble, RuinsRockpile, MossRock01, Fern01, SeaweedSmall, ShellsSet03, BrokenBarrel, SunkenAnchorSmall, Skeleton01 };

            // None is left out, so its column stays null. Natural is included and is treated like
            // Sea wherever marine is tested below.
            WaterBodyKind[] kinds = { WaterBodyKind.Stream, WaterBodyKind.River, WaterBodyKind.Lake, WaterBodyKind.Natural, WaterBodyKind.Sea };
            foreach (BiomeId biome in Enum.GetValues(typeof(BiomeId)))
            {
                for (int ki = 0; ki < kinds.Length; ki++)
                {
                    WaterBodyKind kind = kinds[ki];
                    // True for Sea and Natural. Taiga and Swamp ignore this flag and test for Sea
                    // only.
                    bool marine = kind == WaterBodyKind.Sea || kind == WaterBodyKind.Natural;
                    PropDef[] pool;
                    switch (biome)
                    {
                        // Volcanic and Aberration ignore the water kind: all five cells of each
                        // row get the same array.
                        case BiomeId.Volcanic:
                            pool = VolcanicBed; break;
                        // Snow gets IcyMarineBed for Sea and Natural, and IcyBed for Stream, River
                        // and Lake.
                        case BiomeId.Snow:
                            pool = marine ? IcyMarineBed : IcyBed; break;
                        // Taiga tests only for Sea, so Natural water gets TaigaRiverBed like its
                        // rivers and lakes. In Snow and RockyHighlands, by contrast, Natural
                        // counts as marine.
                        case BiomeId.Taiga:
                            pool = kind == WaterBodyKind.Sea ? IcyMarineBed : TaigaRiverBed; break;
                        // The same split as the default case, except that marine water gets
                        // IcyMarineBed instead of MarineBed.
                        case BiomeId.RockyHighlands:
                            pool = marine ? IcyMarineBed : kind == WaterBodyKind.River ? RiverBed : kind == WaterBodyKind.Stream ? StreamBed : LakeBed; break;
                        case BiomeId.Aberration:
                            pool = AberrationBed; break;
                        // Only Sea gets MarineBed; Natural water, lakes, rivers and streams all
                        // get SwampLakeBed.
                        case BiomeId.Swamp:
                            pool = kind == WaterBodyKind.Sea ? MarineBed : SwampLakeBed; break;
                        // Marine water gets MarineBed; every fresh-water kind, streams included,
                        // gets TownBed.
                        case BiomeId.AncientRuins:
                            pool = marine ? MarineBed : TownBed; break;
                        // Grassland, Forest, Jungle and Desert fall through to this case. Forest
                        // with Lake is neither River nor Stream and marine is false, so it gets
                        // LakeBed; Forest with Natural has marine true and gets MarineBed.
                        default:
                            pool = kind == WaterBodyKind.River
                                    ? RiverBed
                                    : kind == WaterBodyKind.Stream
                                        ? StreamBed
                                        : (marine ? MarineBed : LakeBed);
                            break;
                    }

                    // Indexing by (int)kind needs each of the five listed kinds to map below
                    // WaterBodyKindCount; otherwise the write throws during type initialization.
                    UnderwaterBedPoolsArray[(int)biome, (int)kind] = pool;
                }
            }
        }

        /// <summary>
        /// Stores the four caller arrays by reference, without copying them, and builds a new
        /// concatenated array for AllBiome. Entries are not deduplicated, so a PropDef listed in
        /// two categories would appear twice in the AllBiome cell.
        /// </summary>
        private static void RegisterBiome(BiomeId biome, PropDef[] trees, PropDef[] grass, PropDef[] rocks, PropDef[] debris)
        {
            int i = (int)biome;
            BiomePoolsArray[i, (int)PropCategory.Trees] = trees;
            BiomePoolsArray[i, (int)PropCategory.Grass] = grass;
            BiomePoolsArray[i, (int)PropCategory.Rocks] = rocks;
            BiomePoolsArray[i, (int)PropCategory.Debris] = debris;
            // Capacity is the exact total, so the list never resizes before ToArray.
            var combined = new System.Collections.Generic.List<PropDef>(trees.Length + grass.Length + rocks.Length + debris.Length);
            combined.AddRange(trees); combined.AddRange(grass); combined.AddRange(rocks); combined.AddRange(debris);
            BiomePoolsArray[i, (int)PropCategory.AllBiome] = combined.ToArray();
        }

        /// <summary>
        /// The same layout as RegisterBiome, aimed at ShorelinePoolsArray. Desert, for example,
        /// gets 2 trees, 5 grass, 3 rocks and 4 debris, so its AllBiome shore cell holds 14
        /// entries.
        /// </summary>
        private static void RegisterShoreline(BiomeId biome, PropDef[] trees, PropDef[] grass, PropDef[] rocks, PropDef[] debris)
        {
            int i = (int)biome;
            ShorelinePoolsArray[i, (int)PropCategory.Trees] = trees;
            ShorelinePoolsArray[i, (int)PropCategory.Grass] = grass;
            ShorelinePoolsArray[i, (int)PropCategory.Rocks] = rocks;
            ShorelinePoolsArray[i, (int)PropCategory.Debris] = debris;
            var combined = new System.Collections.Generic.List<PropDef>(trees.Length + grass.Length + rocks.Length + debris.Length);
            combined.AddRange(trees); combined.AddRange(grass); combined.AddRange(rocks); combined.AddRange(debris);
            ShorelinePoolsArray[i, (int)PropCategory.AllBiome] = combined.ToArray();
        }

        /// <summary>
        /// Returns the array built in the static constructor directly, so every call gives back the
        /// same instance.
        /// </summary>
        public static IReadOnlyList<PropDef> GetAllUniquePropDefs() => AllUniqueProps;

        /// <summary>
        /// Reads one cell of BiomePoolsArray and returns EmptyProps when the indices are out of
        /// range or the cell was never registered.
        /// </summary>
        public static IReadOnlyList<PropDef> GetPropsForBiome(BiomeId biome, PropCategory category)
        {
            int biomeIndex = (int)biome;
            int categoryIndex = (int)category;
            // Casting to uint folds the negative check into one comparison. A biome index of -1
            // becomes 4294967295, fails the bound test and yields EmptyProps instead of an
            // IndexOutOfRangeException.
            if ((uint)biomeIndex < BiomeCatalog.BiomeCount && (uint)categoryIndex < PropCategoryCount)
                return BiomePoolsArray[biomeIndex, categoryIndex] ?? EmptyProps;
            return EmptyProps;
        }

        /// <summary>
        /// With the default AllBiome, or with Grass, this returns the four lily entries. Trees,
        /// Rocks and Debris return EmptyProps, as does any category index of 5 or more.
        /// </summary>
        public static IReadOnlyList<PropDef> GetWaterProps(PropCategory category = PropCategory.AllBiome)
        {
            int categoryIndex = (int)category;
            if ((uint)categoryIndex < PropCategoryCount)
                return WaterPoolsArray[categoryIndex] ?? EmptyProps;
            return EmptyProps;
        }

        /// <summary>
        /// Every in-range cell was filled by the shoreline loop, so EmptyProps comes back only for
        /// indices outside 11 biomes by 5 categories.
        /// </summary>
        public static IReadOnlyList<PropDef> GetShorelineProps(BiomeId biome, PropCategory category = PropCategory.AllBiome)
        {
            int biomeIndex = (int)biome;
            int categoryIndex = (int)category;
            if ((uint)biomeIndex < BiomeCatalog.BiomeCount && (uint)categoryIndex < PropCategoryCount)
                return ShorelinePoolsArray[biomeIndex, categoryIndex] ?? EmptyProps;
            return EmptyProps;
        }

        /// <summary>
        /// Prefers the water-kind table and falls back to the biome shoreline pool. For example,
        /// Forest with River and Grass returns the river reeds, while Forest with Lake and Trees
        /// finds a null cell and returns Forest's shore trees: TreeOak01, TreePineGreen and
        /// BushWild01.
        /// </summary>
        public static IReadOnlyList<PropDef> GetShorelinePropsForWaterKind(BiomeId biome, WaterBodyKind waterKind, PropCategory category)
        {
            // Volcanic and Aberration skip the water-kind table altogether and always use their
            // own shoreline pools.
            if (biome != BiomeId.Volcanic && biome != BiomeId.Aberration)
            {
                // Sea trees and sea grass in Snow, Taiga and RockyHighlands would otherwise be
                // palms and corals from the Sea row. This flag sends those requests to the biome
                // shoreline pool instead, for example TreePineSnow and BushDead01 for Snow.
                bool coldSeaFlora = waterKind == WaterBodyKind.Sea
                    && (category == PropCategory.Trees || category == PropCategory.Grass)
                    && (biome == BiomeId.Snow || biome == BiomeId.Taiga || biome == BiomeId.RockyHighlands);
                int kindIndex = (int)waterKind;
                int categoryIndex = (int)category;
                // An out-of-range kind or category index is not rejected here; it simply falls
                // through to GetShorelineProps, which applies its own bounds check.
                if (!coldSeaFlora && (uint)kindIndex < WaterBodyKindCount && (uint)categoryIndex < PropCategoryCount)
                {
                    PropDef[] pool = WaterKindShorelinePoolsArray[kindIndex, categoryIndex];
                    if (pool != null) return pool;
                }
            }
            // Reached for Volcanic, Aberration, cold-sea flora, out-of-range indices and null
            // cells, which covers every AllBiome request as well as Natural and None water.
            return GetShorelineProps(biome, category);
        }

        /// <summary>
        /// Returns a single pool mixing all categories for a biome and water kind. Any biome index
        /// outside 0 to 10 yields EmptyProps.
        /// </summary>
        public static IReadOnlyList<PropDef> GetUnderwaterBedProps(BiomeId biome, WaterBodyKind waterKind)
        {
            int biomeIndex = (int)biome;
            // None is read as River, so a call with no water kind gets the river bed of that biome
            // instead of the null None column.
            int kindIndex = (int)(waterKind == WaterBodyKind.None ? WaterBodyKind.River : waterKind);
            if ((uint)biomeIndex < BiomeCatalog.BiomeCount && (uint)kindIndex < WaterBodyKindCount)
                return UnderwaterBedPoolsArray[biomeIndex, kindIndex] ?? EmptyProps;
            return EmptyProps;
        }

        /// <summary>
        /// Builds one row per BiomeId from a switch. The default case covers Grassland and any
        /// BiomeId without its own case, so no row is left null.
        /// </summary>
        private static void BuildRoadsideVergePools()
        {
            foreach (BiomeId b in Enum.GetValues(typeof(BiomeId)))
            {
                PropDef[] trees, grass, rocks, debris;
                switch (b)
                {
                    case BiomeId.Desert:
                        trees = new[] { BushDead01, CactusStanding01 };
                        grass = new[] { CactusRoundSingle, CactusRoundGroup };
                        rocks = new[] { DesertRockPile, RockPebbles01, RockSmall };
                        debris = new[] { RubblePebbles, Root02 };
                        break;
                    case BiomeId.Snow:
                        trees = new[] { BushDead01 };
                        grass = new[] { Fern01, ForestPinecones };
                        rocks = new[] { SnowMound01, RockSmall, RockPebbles01, Crystal03 };
                        debris = new[] { Root02, RubblePebbles };
                        break;
                    case BiomeId.RockyHighlands:
                        trees = new[] { BushDead01, BushBoxwood01 };
                        grass = new[] { Fern01, BrushRose01, ForestPinecones };
                        rocks = new[] { RockPebbles01, RockSmall, MossRock01 };
                        debris = new[] { RubblePebbles, Root02 };
                        break;
                    case BiomeId.Volcanic:
                        trees = new[] { BushDead01 };
                        grass = new[] { HellSpearV1, ShroomBulbs01, VinesThornsH01 };
                        rocks = new[] { RockPebbles01, CoalHeap };
                        debris = new[] { LavaDebris, RubblePebbles };
                        break;
                    case BiomeId.Aberration:
                        trees = new[] { BushDead01 };
                        grass = new[] { AberrationGrass, AberrationGrassSingle, ShroomHat01, Polips01 };
                        rocks = new[] { RockPebbles01, Crystal03 };
                        debris = new[] { AberrationDecor03 };
                        break;
                    case BiomeId.Swamp:
                        trees = new[] { BushWild01, BushDead01 };
                        grass = new[] { Fern01, Fern02, MushroomPatch01, VineFloor01 };
                        rocks = new[] { MossRock01, RockPebbles01, RockSmall };
                        debris = new[] { Root02, Root01 };
                        break;
                    case BiomeId.Jungle:
                        trees = new[] { BushBerry01, BushReg01, BushMedium, BushWild01 };
                        grass = new[] { PlumeriaFlower, Fern01, Fern02, JunglePlant01, JunglePhilodendron, VineFloor01 };
                        rocks = new[] { RockPebbles01, RockSmall, MossRock01 };
                        debris = new[] { Root02, Root01 };
                        break;
                    case BiomeId.Forest:
                        trees = new[] { BushBerry01, BushReg01, BushMedium, BushBoxwood01 };
                        grass = new[] { PlumeriaFlower, BrushRose01, Fern01, Fern02, MushroomPatch01, MushroomPatch02, ForestPinecones };
                        rocks = new[] { RockPebbles01, RockSmall, MossRock01 };
                        debris = new[] { Root02, RubblePebbles };
                        break;
                    case BiomeId.Taiga:
                        trees = new[] { TaigaBushBoxwood, TaigaBushWild, TaigaBushBerry, TaigaBushDead };
                        grass = new[] { ForestPinecones, Fern01, Fern02, MushroomPatch02, MushroomPatch03 };
                        rocks = new[] { RockPebbles01, MossRock01, RockSmall };
                        debris = new[] { Root02, RubblePebbles, PineChopped };
                        break;
                    case BiomeId.AncientRuins:
                        trees = new[] { BushBoxwood01, BushBerry01, BushReg01 };
                        grass = new[] { BrushRose01, PlumeriaFlower, Fern01, VineFloor01, MushroomPatch03 };
                        rocks = new[] { RockPebbles01, RockSmall, MossRock01 };
                        debris = new[] { RubblePebbles, Root02 };
                        break;
                    default: // Grassland and fallback
                        trees = new[] { BushBerry01, BushReg01, BushBoxwood01, BushMedium };
                        grass = new[] { PlumeriaFlower, BrushRose01, CherryPetals01, Fern01, Fern02 };
                        rocks = new[] { RockPebbles01, RockSmall, MossRock01 };
                        debris = new[] { Root02, RubblePebbles };
                        break;
                }
                RoadsideVergePoolsArray[(int)b, (int)PropCategory.Trees] = trees;
                RoadsideVergePoolsArray[(int)b, (int)PropCategory.Grass] = grass;
                RoadsideVergePoolsArray[(int)b, (int)PropCategory.Rocks] = rocks;
                RoadsideVergePoolsArray[(int)b, (int)PropCategory.Debris] = debris;
                // As in RegisterBiome, the AllBiome cell is the plain concatenation of the four
                // category arrays, trees first.
                var list = new System.Collections.Generic.List<PropDef>(trees.Length + grass.Length + rocks.Length + debris.Length);
                list.AddRange(trees); list.AddRange(grass); list.AddRange(rocks); list.AddRange(debris);
                RoadsideVergePoolsArray[(int)b, (int)PropCategory.AllBiome] = list.ToArray();
            }
        }

        /// <summary>
        /// Picks a fixed beach array from the water kind, the biome group and shoreDistance, and
        /// reads no table, so any biome value still gets a result. Only Sea counts as sea here;
        /// Natural water is handled like fresh water.
        /// </summary>
        public static IReadOnlyList<PropDef> GetSandyBeachProps(WaterBodyKind waterKind, BiomeId biome, float shoreDistance, PropCategory category)
        {
            bool sea = waterKind == WaterBodyKind.Sea;
            bool tropical = biome == BiomeId.Jungle || biome == BiomeId.Desert;
            bool cold = biome == BiomeId.Snow || biome == BiomeId.Taiga || biome == BiomeId.RockyHighlands;
            switch (category)
            {
                case PropCategory.Trees:
                    // Trees never grow closer than 2: a shoreDistance of 1.99 returns EmptyProps,
                    // while 2.0 returns palms plus BushDead01 for Jungle and Desert and BushDead01
                    // alone elsewhere.
                    if (shoreDistance < 2f) return EmptyProps;
                    return tropical ? TropicalBeachTrees : TemperateBeachScrub;
                case PropCategory.Grass:
                    // Sea grass reaches out to 3.2. A Snow beach at 2.5 is cold and within range,
                    // so it gets only SeaweedSmall; the same distance in Grassland gets seaweed
                    // and both corals; beyond 3.2 there is none.
                    if (sea)
                        return shoreDistance <= 3.2f ? (cold ? ColdSeaSandSurfGrass : SeaSandSurfGrass) : EmptyProps;
                    // Fresh-water sand grass stops at 1.85, a tighter band than the sea's 3.2, and
                    // ignores the biome.
                    return shoreDistance <= 1.85f ? FreshSandEdgeGrass : EmptyProps;
                case PropCategory.Rocks:
                    // The surf rocks with reefs are used only for sea within 2.6. Farther out, and
                    // at every distance on fresh water, the dry pebble pool is returned.
                    return sea && shoreDistance <= 2.6f ? SeaSandRocksSurf : SeaSandRocksDry;
                case PropCategory.Debris:
                    // At 3 or less the sea shore gets the full surf list of fifteen; beyond 3 it
                    // gets the ten-entry dry list.
                    if (sea)
                        return shoreDistance <= 3f ? SeaSandDebrisSurf : SeaSandDebrisDry;
                    return FreshSandDebris;
                default:
                    // AllBiome and any other category value get a debris array chosen only by the
                    // water kind; shoreDistance and biome play no part in this branch.
                    return sea ? SeaSandDebrisSurf : FreshSandDebris;
            }
        }

        /// <summary>
        /// Every in-range cell is filled by BuildRoadsideVergePools, so EmptyProps is returned only
        /// for out-of-range indices.
        /// </summary>
        public static IReadOnlyList<PropDef> GetRoadsideVergeProps(BiomeId biome, PropCategory category)
        {
            int biomeIndex = (int)biome;
            int categoryIndex = (int)category;
            if ((uint)biomeIndex < BiomeCatalog.BiomeCount && (uint)categoryIndex < PropCategoryCount)
                return RoadsideVergePoolsArray[biomeIndex, categoryIndex] ?? EmptyProps;
            return EmptyProps;
        }

        /// <summary>
        /// Biome is tested before deepCut. Volcanic and Aberration always get the stone-only pool
        /// and Desert always gets the arid pool, so deepCut matters only for the remaining biomes.
        /// </summary>
        public static IReadOnlyList<PropDef> GetRoadCutRetainingProps(BiomeId biome, bool deepCut) =>
            biome == BiomeId.Volcanic || biome == BiomeId.Aberration
                ? RoadEmbankmentStoneOnlyPool
                : biome == BiomeId.Desert ? RoadCutAridPool
                : deepCut ? RoadCutDeepPool
                : RoadCutModeratePool;

        /// <summary>
        /// Takes no depth argument; every biome other than Volcanic and Aberration gets the same
        /// four-piece pool.
        /// </summary>
        public static IReadOnlyList<PropDef> GetRoadEmbankmentGuardProps(BiomeId biome) =>
            biome == BiomeId.Volcanic || biome == BiomeId.Aberration
                ? RoadEmbankmentStoneOnlyPool
                : RoadEmbankmentPool;

        /// <summary>
        /// Each of the five known categories returns what Loc.Tr gives for an English and a Russian
        /// text pair. Any other value is returned as the enum's ToString() without going through
        /// Loc.Tr.
        /// </summary>
        public static string GetCategoryNameRu(PropCategory category)
        {
            switch (category)
            {
                case PropCategory.AllBiome: return Loc.Tr("All Biome Details", "Весь декор биома");
                case PropCategory.Trees: return Loc.Tr("Trees & Bushes", "Деревья и кусты");
                case PropCategory.Grass: return Loc.Tr("Grass & Flora", "Трава и флора");
                case PropCategory.Rocks: return Loc.Tr("Rocks & Boulders", "Камни и валуны");
                case PropCategory.Debris: return Loc.Tr("Logs & Debris", "Коряги и мусор");
                default: return category.ToString();
            }
        }

        /// <summary>
        /// The short-label counterpart of GetCategoryNameRu. AllBiome maps to the Auto pair, and
        /// unknown values again fall back to ToString().
        /// </summary>
        public static string GetCategoryShortNameRu(PropCategory category)
        {
            switch (category)
            {
                case PropCategory.AllBiome: return Loc.Tr("Auto", "Авто");
                case PropCategory.Trees: return Loc.Tr("Trees", "Деревья");
                case PropCategory.Grass: return Loc.Tr("Flora", "Флора");
                case PropCategory.Rocks: return Loc.Tr("Rocks", "Камни");
                case PropCategory.Debris: return Loc.Tr("Debris", "Декор");
                default: return category.ToString();
            }
        }

        /// <summary>
        /// Returns a new RgbColor per call. AllBiome shares its colour with any category value
        /// outside the four named ones.
        /// </summary>
        public static RgbColor GetCategoryPreviewColor(PropCategory category)
        {
            switch (category)
            {
                case PropCategory.Trees: return new RgbColor(26, 98, 42);   // forest / trunk green
                case PropCategory.Grass: return new RgbColor(112, 192, 82); // meadow / flora green
                case PropCategory.Rocks: return new RgbColor(124, 130, 142); // stone grey
                case PropCategory.Debris: return new RgbColor(156, 108, 62); // wood / rope brown
                // AllBiome falls through to default, so a future PropCategory value with no case
                // of its own also gets this colour.
                case PropCategory.AllBiome:
                default: return new RgbColor(74, 152, 88);  // full biome forest green
            }
        }
    }
}
