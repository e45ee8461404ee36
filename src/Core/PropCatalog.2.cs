/*
 * Holds a fixed catalogue of scenery definitions and answers which of them fit a given spot on the
 * map. Each definition is a static PropDef field. A static constructor groups them into lookup
 * tables keyed by biome, category, water kind or pairs of these, covering open ground, shorelines,
 * water surfaces, underwater beds and roadside verges. Fixed arrays cover sandy beaches, road
 * cuts, embankments, bridges and stacked pines. Public getters only read those tables and return a
 * shared empty array on a miss, while the constructor also gathers one copy of each distinct
 * definition for GetAllUniquePropDefs; labels and preview colours come from plain switches.
 */
namespace TSTerrainGenerator.Core;

using System;
using System.Collections.Generic;

/// <summary>
/// All state is static and is built once, by the field initialisers and then the static
/// constructor, before any getter runs. No shown code writes to the tables afterwards, and every
/// getter hands back the very array instance stored in a table rather than a copy.
/// </summary>
public static class PropCatalog
{
    /// <summary>
    /// Listed in the Forest, Jungle and AncientRuins tree pools and in the Forest shoreline trees.
    /// TreeOakSolitary below passes the same first two strings with footprintRadius 0.32 instead of
    /// 1.55.
    /// </summary>
    private static readonly PropDef TreeOak01 = new(
        "28b95682-24d4-48c1-ae40-c5f02404c9b1", "Tree 01", "Дуб",
        PropCategory.Trees, snapWidth: 0.72f, height: 2.72f, footprintRadius: 1.55f,
        isTreeTrunk: true);

    /// <summary>
    /// Only the Grassland tree pool lists this narrow-footprint variant. It repeats TreeOak01's
    /// first string, so the Guid comparison in the static constructor's dedup may leave just one of
    /// the pair in AllUniqueProps.
    /// </summary>
    private static readonly PropDef TreeOakSolitary = new(
        "28b95682-24d4-48c1-ae40-c5f02404c9b1", "Tree 01", "Одинокий дуб",
        PropCategory.Trees, snapWidth: 0.72f, height: 2.72f, footprintRadius: 0.32f,
        isTreeTrunk: true);

    /// <summary>
    /// Forest, RockyHighlands and AncientRuins list this cypress. TaigaDarkCypress repeats its
    /// first two strings but uses footprintRadius 0.42 instead of 0.9.
    /// </summary>
    private static readonly PropDef TreeCypress01 = new(
        "63b75cb6-2493-4364-8acb-9343304adaf6", "cypress_tree_01", "Кипарис",
        PropCategory.Trees, snapWidth: 0.38f, height: 3.91f, footprintRadius: 0.9f,
        isTreeTrunk: true);

    /// <summary>
    /// The two cherry entries appear only in the Grassland tree pool, where they sit beside the
    /// bushes and TreeOakSolitary.
    /// </summary>
    private static readonly PropDef TreeCherry01 = new(
        "e2dee7d0-6ca3-4369-925e-318dc6ab92fd", "cherry_blossom_01", "Сакура (малая)",
        PropCategory.Trees, snapWidth: 0.62f, height: 1.72f, footprintRadius: 0.18f,
        isTreeTrunk: true);

    /// <summary>
    /// Differs from TreeCherry01 in its first string and its size: height 2.3 against 1.72,
    /// footprintRadius 0.14 against 0.18.
    /// </summary>
    private static readonly PropDef TreeCherry05 = new(
        "8d04358c-460b-4ef9-961b-1e9545a82a02", "cherry_blossom_05", "Сакура (средняя)",
        PropCategory.Trees, snapWidth: 0.66f, height: 2.3f, footprintRadius: 0.14f,
        isTreeTrunk: true);

    /// <summary>
    /// PineStackTop, ModularTaigaPine and TaigaPineSapling all pass this same first string, so the
    /// dedup may collapse the four of them into one entry. This copy feeds the Forest and
    /// RockyHighlands tree pools and the Forest shoreline.
    /// </summary>
    private static readonly PropDef TreePineGreen = new(
        "3f883945-6d03-4a4b-a1bb-511213c3b9da", "Stackable Pine Top", "Ель зелёная",
        PropCategory.Trees, snapWidth: 0.74f, height: 2.42f, footprintRadius: 1.5f,
        isTreeTrunk: true);

    /// <summary>
    /// This is the only conifer in the Snow tree pool and in the Snow shoreline trees. Its
    /// footprintRadius is slightly wider than TreePineGreen's, 1.65 against 1.5.
    /// </summary>
    private static readonly PropDef TreePineSnow = new(
        "2d376ad1-ceb0-4014-b46f-20805d0dcf78", "Stackable Pine Top (Snow)", "Ель заснеженная",
        PropCategory.Trees, snapWidth: 0.74f, height: 2.42f, footprintRadius: 1.65f,
        isTreeTrunk: true);

    /// <summary>
    /// The most widely shared tree in the biome pools: Swamp, RockyHighlands, Volcanic,
    /// AncientRuins and Aberration all list it.
    /// </summary>
    private static readonly PropDef TreeDead01 = new(
        "ecac8c32-c044-4e97-8d8f-157a83968956", "Dead Tree 01", "Сухое дерево (большое)",
        PropCategory.Trees, snapWidth: 0.78f, height: 4.17f, footprintRadius: 0.12f,
        isTreeTrunk: true);

    /// <summary>
    /// Keeps TreeDead01's snapWidth and height under its own first string. Only the Snow tree pool
    /// uses it.
    /// </summary>
    private static readonly PropDef TreeDead01Snow = new(
        "24f43e36-e8a4-4ea9-80b3-be32045eb75c", "Dead Tree 01 (Snow)", "Заснеженное сухое дерево",
        PropCategory.Trees, snapWidth: 0.78f, height: 4.17f, footprintRadius: 0.14f,
        isTreeTrunk: true);

    /// <summary>
    /// Has the same snapWidth and height as TreeDead01 but a different first string. Only the
    /// Forest and AncientRuins tree pools list it.
    /// </summary>
    private static readonly PropDef TreeMapleAutumn = new(
        "96cf5f92-9d99-47f1-a0e2-dc1da1c9be4a", "Dead Tree 01 falling Maple leaves", "Осенний клён",
        PropCategory.Trees, snapWidth: 0.78f, height: 4.17f, footprintRadius: 0.1f,
        isTreeTrunk: true);

    /// <summary>
    /// Used by the Desert, Swamp, RockyHighlands, Volcanic and AncientRuins tree pools and by the
    /// Swamp shoreline. TaigaDeadSnag reuses its strings with footprintRadius 0.07.
    /// </summary>
    private static readonly PropDef TreeDead02 = new(
        "afc09e2f-3673-4f91-b8b1-5b9df1537da6", "Dead Tree 02", "Сухое дерево (среднее)",
        PropCategory.Trees, snapWidth: 0.48f, height: 2.51f, footprintRadius: 0.14f,
        isTreeTrunk: true);

    /// <summary>
    /// Swamp, RockyHighlands, AncientRuins and Aberration list it.
    /// </summary>
    private static readonly PropDef TreeDead03 = new(
        "431d6291-4b36-4c52-89da-db337a0c6073", "Dead Tree 03", "Корявое сухое дерево",
        PropCategory.Trees, snapWidth: 0.72f, height: 3.29f, footprintRadius: 0.12f,
        isTreeTrunk: true);

    /// <summary>
    /// Only Volcanic and Aberration use this tree.
    /// </summary>
    private static readonly PropDef TreeHellCrisp = new(
        "42b019d8-6973-48f6-92e7-26d35621dab1", "hell_tree_crisp", "Обугленное дерево",
        PropCategory.Trees, snapWidth: 0.42f, height: 2.44f, footprintRadius: 1.35f,
        isTreeTrunk: true);

    /// <summary>
    /// Palms are reached by several routes: the Jungle and Desert biome pools, the Jungle and
    /// Desert shorelines, the Sea water-kind shoreline trees, and TropicalBeachTrees.
    /// </summary>
    private static readonly PropDef TreePalm01 = new(
        "4d2eb6a6-781f-4e5d-805f-1bb591579365", "Palm Tree 01", "Пальма 1",
        PropCategory.Trees, snapWidth: 0.56f, height: 2.74f, footprintRadius: 0.85f,
        isTreeTrunk: true);

    /// <summary>
    /// Every palm route listed for TreePalm01 includes this palm too, except the Desert biome pool,
    /// which lists only TreePalm01.
    /// </summary>
    private static readonly PropDef TreePalm02 = new(
        "3ecafe71-bba7-4580-b7c4-694b47303b2f", "Palm Tree 02", "Пальма 2",
        PropCategory.Trees, snapWidth: 0.64f, height: 3.48f, footprintRadius: 0.8f,
        isTreeTrunk: true);

    /// <summary>
    /// The three jungle tops appear only in the Jungle tree pool. Their footprintRadius steps down
    /// from 1.3 to 1.15 to 1.0 across the set.
    /// </summary>
    private static readonly PropDef TreeJungle01 = new(
        "c0a9dd10-96b7-46fe-8ff3-9d46184f106f", "Jungle tree top 01", "Дерево джунглей 1",
        PropCategory.Trees, snapWidth: 0.76f, height: 3.01f, footprintRadius: 1.3f,
        isTreeTrunk: true);

    private static readonly PropDef TreeJungle02 = new(
        "143c029c-34d6-4821-a5d3-76437114b7e0", "Jungle tree top 02", "Дерево джунглей 2",
        PropCategory.Trees, snapWidth: 0.8f, height: 3.02f, footprintRadius: 1.15f,
        isTreeTrunk: true);

    private static readonly PropDef TreeJungle03 = new(
        "e2ed469f-6bce-4da0-823a-76dc049d8cbf", "Jungle tree top 03", "Дерево джунглей 3",
        PropCategory.Trees, snapWidth: 0.82f, height: 3.39f, footprintRadius: 1f,
        isTreeTrunk: true);

    /// <summary>
    /// Used by the Swamp biome pool, the Swamp shoreline and the default shoreline tree arm. Every
    /// biome without its own seaTrees arm, Grassland for one, therefore gets it on its shore.
    /// </summary>
    private static readonly PropDef TreeSwampTop = new(
        "efa2e065-77ef-4a1c-b43b-f43f1b9eaf66", "Swamp tree top", "Болотное дерево",
        PropCategory.Trees, snapWidth: 0.74f, height: 2.05f, footprintRadius: 1.25f,
        isTreeTrunk: true);

    /// <summary>
    /// The bushes carry PropCategory.Trees but pass no isTreeTrunk argument, unlike the tree
    /// entries above.
    /// </summary>
    private static readonly PropDef BushMedium = new(
        "6665514a-cf77-4cab-ad3c-457a924a68d9", "Bush - Medium", "Куст (средний)",
        PropCategory.Trees, snapWidth: 0.54f, height: 0.9f, footprintRadius: 1.05f);

    /// <summary>
    /// Appears in the Grassland, Forest, Jungle and AncientRuins tree pools and in four roadside
    /// verge sets: Jungle, Forest, AncientRuins and the default.
    /// </summary>
    private static readonly PropDef BushReg01 = new(
        "481673ea-29a8-43e6-a0f4-83e455506137", "bush_reg_01", "Лиственный куст",
        PropCategory.Trees, snapWidth: 0.52f, height: 0.7f, footprintRadius: 1.15f);

    /// <summary>
    /// Besides four biome tree pools, this is the bush in the Forest shoreline trees, the default
    /// shoreline trees and the Swamp and Jungle verges.
    /// </summary>
    private static readonly PropDef BushWild01 = new(
        "5953e149-ebe9-48af-8dbd-114775080a86", "bush_wild_01", "Дикий куст",
        PropCategory.Trees, snapWidth: 0.58f, height: 1.16f, footprintRadius: 1f);

    /// <summary>
    /// Grassland, Forest and Jungle list it, along with four verge sets. TaigaBushBerry reuses its
    /// strings with footprintRadius 0.2 instead of 0.85.
    /// </summary>
    private static readonly PropDef BushBerry01 = new(
        "01ec8a0f-2971-4ddb-9612-98ce6c2d315e", "bush_berry_01", "Ягодный куст",
        PropCategory.Trees, snapWidth: 0.35f, height: 0.6f, footprintRadius: 0.85f);

    /// <summary>
    /// Used by the Grassland, RockyHighlands and AncientRuins tree pools and by several verges.
    /// TaigaBushBoxwood repeats its strings with footprintRadius 0.28.
    /// </summary>
    private static readonly PropDef BushBoxwood01 = new(
        "102b7dd6-26db-4584-96e9-bb2b3acffcac", "boxwood_wild_01", "Самшитовый куст",
        PropCategory.Trees, snapWidth: 0.48f, height: 1f, footprintRadius: 0.75f);

    /// <summary>
    /// Only the AncientRuins tree pool includes the hedge.
    /// </summary>
    private static readonly PropDef BushHedge01 = new(
        "4e48eef6-f74a-41c2-a58f-348ec01f114e", "hedge_piece_01", "Живая изгородь",
        PropCategory.Trees, snapWidth: 0.62f, height: 1f, footprintRadius: 0.45f);

    /// <summary>
    /// The most reused bush. It appears in six biome tree pools, the Snow shoreline, the Sea
    /// water-kind trees, both beach tree arrays and six verge sets, and it is the sole member of
    /// TemperateBeachScrub.
    /// </summary>
    private static readonly PropDef BushDead01 = new(
        "c3aa7f07-217c-4f99-81c6-6137637692c7", "Dead Bush 01", "Сухой куст (малый)",
        PropCategory.Trees, snapWidth: 0.42f, height: 0.75f, footprintRadius: 1.05f);

    /// <summary>
    /// Used by the Desert, Swamp, RockyHighlands and Volcanic tree pools.
    /// </summary>
    private static readonly PropDef BushDead02 = new(
        "5b6166d1-98c7-46d3-83e6-040ad6231621", "Dead Bush 02", "Сухой куст (большой)",
        PropCategory.Trees, snapWidth: 0.58f, height: 1.51f, footprintRadius: 0.8f);

    /// <summary>
    /// Both tall cacti sit in the Desert tree pool, and this one is also the Desert verge tree next
    /// to BushDead01.
    /// </summary>
    private static readonly PropDef CactusStanding01 = new(
        "58c490aa-ccd3-4008-87f3-13935b8a4f1c", "Cactus standing 01", "Кактус высокий 1",
        PropCategory.Trees, snapWidth: 0.34f, height: 1.52f, footprintRadius: 1.25f);

    private static readonly PropDef CactusStanding02 = new(
        "a40f8e11-9143-45b6-b81d-2d78b81b917d", "Cactus standing 02", "Кактус высокий 2",
        PropCategory.Trees, snapWidth: 0.38f, height: 1.99f, footprintRadius: 1.1f);

    /// <summary>
    /// Filed under Trees without isTreeTrunk. Volcanic and Aberration put it in their tree slot,
    /// while the shorter HellSpearV1 further down is filed under Grass.
    /// </summary>
    private static readonly PropDef HellSpearV2 = new(
        "f025e20f-32f0-4af0-a29b-639f90e9362a", "hell_plant_spear_v2", "Обсидиановый побег (высокий)",
        PropCategory.Trees, snapWidth: 0.24f, height: 3.31f, footprintRadius: 0.9f);

    /// <summary>
    /// The most reused flora entry. It appears in eight biome grass lists, the default shoreline
    /// grass, the Stream, River and Lake water-kind grass, FreshSandEdgeGrass and six underwater
    /// bed pools.
    /// </summary>
    private static readonly PropDef Fern01 = new(
        "6b9e66b5-2b8c-4ccf-a4e0-53acb0d8a273", "Fern 01", "Папоротник (малый)",
        PropCategory.Grass, snapWidth: 0.24f, height: 0.23f, footprintRadius: 1.45f);

    private static readonly PropDef Fern02 = new(
        "e7ad17da-7bd9-47d1-be33-46b0c1bc637f", "Fern 02", "Папоротник (раскидистый)",
        PropCategory.Grass, snapWidth: 0.55f, height: 0.58f, footprintRadius: 0.95f);

    /// <summary>
    /// Shared by the Jungle and Swamp grass lists and the Jungle verge.
    /// </summary>
    private static readonly PropDef JunglePlant01 = new(
        "4de18886-e851-41db-a907-42bef532f1f5", "Jungle plant 01", "Тропический кустик 1",
        PropCategory.Grass, snapWidth: 0.38f, height: 0.52f, footprintRadius: 1.35f);

    private static readonly PropDef JunglePlant02 = new(
        "9634779e-6d8f-4101-b552-af178d551b5f", "Jungle plant 02", "Тропический кустик 2",
        PropCategory.Grass, snapWidth: 0.56f, height: 1f, footprintRadius: 0.9f);

    private static readonly PropDef JunglePhilodendron = new(
        "46ad1cbe-0854-4a36-a238-adad7b408ceb", "Jungle plant, Philodendron single", "Филодендрон",
        PropCategory.Grass, snapWidth: 0.33f, height: 0.76f, footprintRadius: 1.05f);

    /// <summary>
    /// Listed only in the Jungle and Swamp grass lists.
    /// </summary>
    private static readonly PropDef PitcherPlant = new(
        "40d23a3b-aad4-4725-ab94-4e71c37b2a32", "Pitcher plant", "Кувшиночник",
        PropCategory.Grass, snapWidth: 0.24f, height: 1.04f, footprintRadius: 0.65f);

    /// <summary>
    /// Grassland and Jungle grass lists use it, along with the Jungle, Forest, AncientRuins and
    /// default verge sets.
    /// </summary>
    private static readonly PropDef PlumeriaFlower = new(
        "c04bb850-c0fb-4621-9980-53cb3935f72f", "plumeria flower", "Полевые цветы",
        PropCategory.Grass, snapWidth: 0.42f, height: 0.5f, footprintRadius: 1.2f);

    /// <summary>
    /// Used by the Grassland and AncientRuins grass lists and by the RockyHighlands, Forest,
    /// AncientRuins and default verges.
    /// </summary>
    private static readonly PropDef BrushRose01 = new(
        "6cbbf084-41fb-42be-a5a0-ba3988bbd345", "brush_rose_01", "Дикие розы",
        PropCategory.Grass, snapWidth: 0.44f, height: 0.53f, footprintRadius: 1.05f);

    /// <summary>
    /// Appears only in the Grassland grass list and the default verge grass.
    /// </summary>
    private static readonly PropDef CherryPetals01 = new(
        "628ad431-e66e-4551-a8ed-ba0ce115b141", "cherryblossom_flowers_01", "Опавшие лепестки",
        PropCategory.Grass, snapWidth: 0.48f, height: 0.25f, footprintRadius: 0.45f);

    /// <summary>
    /// Has the smallest footprintRadius among the Grass entries, 0.1. Forest and AncientRuins list
    /// it.
    /// </summary>
    private static readonly PropDef MapleLeaves01 = new(
        "e391e24f-6d92-4e9d-9500-1289d739554e", "Maple leaves pile 01", "Опавшая листва 1",
        PropCategory.Grass, snapWidth: 0.5f, height: 0.37f, footprintRadius: 0.1f);

    /// <summary>
    /// Used by the Grassland and Forest grass lists.
    /// </summary>
    private static readonly PropDef MapleLeaves02 = new(
        "a5eb26fd-6d44-4101-8d48-38ae3358045a", "Maple leaves pile 02", "Опавшая листва 2",
        PropCategory.Grass, snapWidth: 0.48f, height: 0.08f, footprintRadius: 0.45f);

    /// <summary>
    /// Used by the Forest, Taiga, Snow and RockyHighlands grass lists and by the Snow,
    /// RockyHighlands, Forest and Taiga verges.
    /// </summary>
    private static readonly PropDef ForestPinecones = new(
        "2b7c37c4-8dff-4095-873e-592031892dec", "pine 01", "Хвоя и шишки",
        PropCategory.Grass, snapWidth: 0.48f, height: 0.2f, footprintRadius: 1.55f);

    /// <summary>
    /// The two round cacti are the whole Desert grass list and also the whole Desert verge grass
    /// set.
    /// </summary>
    private static readonly PropDef CactusRoundGroup = new(
        "d1376c81-4b7e-4fe8-b4a1-20b3379caed0", "Cactus round group", "Шаровидные кактусы",
        PropCategory.Grass, snapWidth: 0.36f, height: 0.25f, footprintRadius: 1.15f);

    private static readonly PropDef CactusRoundSingle = new(
        "6d5f9341-398c-4ae4-847b-2a59f88bcb4e", "Cactus round single 01", "Малый кактус",
        PropCategory.Grass, snapWidth: 0.24f, height: 0.28f, footprintRadius: 1.3f);

    /// <summary>
    /// Filed under Grass even though its height is 2.19. It is used by the Volcanic grass list, the
    /// Volcanic shoreline grass and the Volcanic verge.
    /// </summary>
    private static readonly PropDef HellSpearV1 = new(
        "b19d1f37-fe11-443e-ad2a-f277e5b75246", "hell_plant_spear_v1", "Огненный шип-побег",
        PropCategory.Grass, snapWidth: 0.2f, height: 2.19f, footprintRadius: 1.2f);

    /// <summary>
    /// Used by the Jungle, Swamp and AncientRuins grass lists and by the Swamp, Jungle and
    /// AncientRuins verges; VineFloor02 appears only in Jungle and AncientRuins.
    /// </summary>
    private static readonly PropDef VineFloor01 = new(
        "f32d3808-8956-4123-b359-11d68f972fc0", "Vine strand floor 01", "Ползучие лианы 1",
        PropCategory.Grass, snapWidth: 0.48f, height: 0.35f, footprintRadius: 0.9f);

    private static readonly PropDef VineFloor02 = new(
        "2f38f8c4-796a-4be8-a507-ebf761baa4a6", "Vine strand floor 02", "Ползучие лианы 2",
        PropCategory.Grass, snapWidth: 0.42f, height: 0.3f, footprintRadius: 0.8f);

    /// <summary>
    /// Shared by five grass lists (Taiga, Swamp, Volcanic, AncientRuins, Aberration), the Volcanic
    /// shoreline grass and the Volcanic verge.
    /// </summary>
    private static readonly PropDef VinesThornsH01 = new(
        "b30ef496-801a-4e53-8038-130bbfa23573", "vines_thorns_h_01", "Колючие плети",
        PropCategory.Grass, snapWidth: 0.58f, height: 0.44f, footprintRadius: 0.75f);

    /// <summary>
    /// Apart from the Swamp grass list, the two reeds serve only water edges: the default shoreline
    /// grass, the River and Lake water-kind grass, and FreshSandEdgeGrass.
    /// </summary>
    private static readonly PropDef SwampReed01 = new(
        "63650e1d-6b11-4807-afd1-17aaf3330a68", "swamp reed 01", "Камыш 1",
        PropCategory.Grass, snapWidth: 0.45f, height: 1.6f, footprintRadius: 1.35f);

    private static readonly PropDef SwampReed02 = new(
        "a2d4ea14-e21c-43d2-a884-0037f6ac4c25", "swamp reed 02", "Камыш 2",
        PropCategory.Grass, snapWidth: 0.34f, height: 1.59f, footprintRadius: 1.3f);

    /// <summary>
    /// The four isWaterSurface entries make up the whole Grass and AllBiome lists of WaterPools and
    /// appear in no other pool.
    /// </summary>
    private static readonly PropDef LilyPad01 = new(
        "277edf44-e481-45a6-8a67-f91579e22778", "swamp lily pad 01", "Кувшинка 1",
        PropCategory.Grass, snapWidth: 0.42f, height: 0.07f, footprintRadius: 1.4f, isWaterSurface: true);

    private static readonly PropDef LilyPad02 = new(
        "90e6eb4a-36ce-47db-b9dc-8ad6d69b12af", "swamp lily pad 02", "Кувшинка 2",
        PropCategory.Grass, snapWidth: 0.25f, height: 0.04f, footprintRadius: 1.35f, isWaterSurface: true);

    private static readonly PropDef LilyPad03 = new(
        "9a38a18c-44fd-4dcf-9957-c30e234d8845", "swamp lily pad 03", "Кувшинка цветущая",
        PropCategory.Grass, snapWidth: 0.25f, height: 0.26f, footprintRadius: 1.05f, isWaterSurface: true);

    private static readonly PropDef LilyFlower = new(
        "2fa04957-41fa-480b-9099-8939dd25956d", "swamp lily flower", "Водяная лилия",
        PropCategory.Grass, snapWidth: 0.24f, height: 0.27f, footprintRadius: 0.9f, isWaterSurface: true);

    /// <summary>
    /// First of the isUnderwaterDecor entries. It is in SeaSandSurfGrass, the default shoreline
    /// grass, and the river, lake, seaSand, swamp and ruins bed pools.
    /// </summary>
    private static readonly PropDef SeaweedSmall = new(
        "9b346719-a894-429f-926b-5b4a3ac3a346", "Seaweed v1 small", "Прибрежные водоросли",
        PropCategory.Grass, snapWidth: 0.25f, height: 1.17f, yOffset: -0.02f, footprintRadius: 0.9f,
        isUnderwaterDecor: true);

    /// <summary>
    /// The two small corals appear only in SeaSandSurfGrass and the seaSand bed pool.
    /// </summary>
    private static readonly PropDef CoralSmall01 = new(
        "8526aef4-481d-488e-a191-aa8958e705ec", "Coral v1 small", "Малый коралл 1",
        PropCategory.Grass, snapWidth: 0.18f, height: 0.38f, yOffset: -0.01f, footprintRadius: 0.75f,
        isUnderwaterDecor: true);

    private static readonly PropDef CoralSmall02 = new(
        "5e8b4822-a4e3-407d-9736-62381bb83fe4", "Coral v2 small", "Малый коралл 2",
        PropCategory.Grass, snapWidth: 0.33f, height: 0.19f, yOffset: -0.01f, footprintRadius: 0.85f,
        isUnderwaterDecor: true);

    /// <summary>
    /// The forest mushroom patches spread over the Forest, Taiga, Jungle, Swamp and AncientRuins
    /// grass lists. Each patch is in a different subset of these lists and of the verges.
    /// </summary>
    private static readonly PropDef MushroomPatch01 = new(
        "c5c65fd7-190d-4b9d-8c57-b7f9a2378ee5", "Mushroom Patch (Forest) 01", "Лесные грибы 1",
        PropCategory.Grass, snapWidth: 0.44f, height: 0.28f, footprintRadius: 1.1f);

    private static readonly PropDef MushroomPatch02 = new(
        "3dab9ecb-f25d-43ed-aec1-719d3e5a8928", "Mushroom Patch (Forest) 02", "Лесные грибы 2",
        PropCategory.Grass, snapWidth: 0.44f, height: 0.26f, footprintRadius: 1.05f);

    private static readonly PropDef MushroomPatch03 = new(
        "6f1904bf-6a03-4c3a-a710-2722d23d6397", "Mushroom Patch (Forest) 03", "Лесные грибы 3",
        PropCategory.Grass, snapWidth: 0.42f, height: 0.28f, footprintRadius: 0.95f);

    /// <summary>
    /// Used by the Volcanic and Aberration grass lists and by the Volcanic verge.
    /// </summary>
    private static readonly PropDef ShroomBulbs01 = new(
        "c62cb4b4-e037-4065-9253-a9ec481b20fa", "bg_prop_shroombulbs_01", "Красные спорогрибы",
        PropCategory.Grass, snapWidth: 0.26f, height: 0.62f, footprintRadius: 1.05f);

    private static readonly PropDef ShroomFlaired01 = new(
        "4a8e23c7-b71e-4663-96bd-7377bcb5b64f", "bg_prop_shroomflaired_01", "Лиловые грибы",
        PropCategory.Grass, snapWidth: 0.36f, height: 1.26f, footprintRadius: 0.95f);

    /// <summary>
    /// Like Polips01, this also appears in the Aberration shoreline grass, the aberrationBed pool
    /// and the Aberration verge.
    /// </summary>
    private static readonly PropDef ShroomHat01 = new(
        "7a377720-5ede-4951-98ab-d56bb563b787", "bg_prop_shroomhat_01", "Светящиеся грибы",
        PropCategory.Grass, snapWidth: 0.24f, height: 0.7f, footprintRadius: 1.15f);

    private static readonly PropDef Polips01 = new(
        "34c69006-fdeb-44aa-aba7-f51f6e2a03a7", "bg_prop_polips_01", "Светящиеся полипы",
        PropCategory.Grass, snapWidth: 0.46f, height: 0.76f, footprintRadius: 1.05f);

    private static readonly PropDef FungusBulb01 = new(
        "26481f50-8d71-40ca-81ed-af839a4fedb8", "bg_prop_fungusbulb_01", "Иномирный гриб",
        PropCategory.Grass, snapWidth: 0.4f, height: 0.85f, footprintRadius: 0.9f);

    /// <summary>
    /// The two aberration grasses appear only in the Aberration grass list and the Aberration
    /// verge, and this one also in the Aberration shoreline grass.
    /// </summary>
    private static readonly PropDef AberrationGrass = new(
        "d6c15207-5af2-4ad6-8532-814c160154a0", "nosy grass aberration", "Искажённая трава",
        PropCategory.Grass, snapWidth: 0.22f, height: 0.77f, footprintRadius: 1.35f);

    private static readonly PropDef AberrationGrassSingle = new(
        "810ec31a-b36c-4c65-b4e4-d870ba10327e", "nosy grass aberration single", "Стебель искажения",
        PropCategory.Grass, snapWidth: 0.14f, height: 0.86f, footprintRadius: 1.1f);

    /// <summary>
    /// From here on the Rocks entries pass a negative yOffset. The value grows with size, from
    /// -0.01 for pebbles up to -0.32 for RockMossyLarge.
    /// </summary>
    private static readonly PropDef RockSmall = new(
        "923bc5e3-a845-403f-93dd-035dbd276279", "Rock - Small", "Малый камень",
        PropCategory.Rocks, snapWidth: 0.26f, height: 0.34f, yOffset: -0.02f, footprintRadius: 1.5f);

    /// <summary>
    /// Appears in every underwater bed pool, every roadside verge set and both beach rock arrays,
    /// as well as most biome rock lists and shoreline rock sets.
    /// </summary>
    private static readonly PropDef RockPebbles01 = new(
        "6ba81f8e-9a9c-4745-990f-2cb27bb29cfc", "Rock pebbles 01", "Россыпь гальки",
        PropCategory.Rocks, snapWidth: 0.38f, height: 0.08f, yOffset: -0.01f, footprintRadius: 1.3f);

    /// <summary>
    /// Filed under Rocks but flagged isTreeTrunk, like the other large rocks below. Grassland,
    /// Forest, Taiga, RockyHighlands and AncientRuins list it.
    /// </summary>
    private static readonly PropDef BoulderLarge = new(
        "451e9727-bc73-462c-8c46-512687e6e170", "Boulder - Large", "Большой валун",
        PropCategory.Rocks, snapWidth: 0.9f, height: 1.62f, yOffset: -0.2f, footprintRadius: 0.65f,
        isTreeTrunk: true);

    /// <summary>
    /// Used by the Snow rock list and the Snow shoreline rocks.
    /// </summary>
    private static readonly PropDef BoulderLargeSnow = new(
        "7c29ce52-5f82-4889-9579-3d6bd6c280a5", "Boulder - Large (Snow)", "Заснеженный валун",
        PropCategory.Rocks, snapWidth: 0.9f, height: 1.62f, yOffset: -0.2f, footprintRadius: 0.9f,
        isTreeTrunk: true);

    /// <summary>
    /// A common mid-size rock. It appears in many biome rock lists, the default shoreline rocks,
    /// every water-kind rock set, most bed pools and most verges.
    /// </summary>
    private static readonly PropDef MossRock01 = new(
        "2e255c74-6c6a-463d-a2a2-d8d97c327bfe", "Moss Rock 01", "Мшистый камень",
        PropCategory.Rocks, snapWidth: 0.56f, height: 0.5f, yOffset: -0.04f, footprintRadius: 1.25f);

    /// <summary>
    /// Has the widest snapWidth in the catalogue, 1.6, and the deepest yOffset, -0.32. Taiga,
    /// Jungle and Swamp list it.
    /// </summary>
    private static readonly PropDef RockMossyLarge = new(
        "c570e4c5-0c97-43b1-b22d-dc8e402804c5", "rock_mossy_large001", "Мшистая скала",
        PropCategory.Rocks, snapWidth: 1.6f, height: 3.26f, yOffset: -0.32f, footprintRadius: 0.38f,
        isTreeTrunk: true);

    /// <summary>
    /// Used only by the Taiga and RockyHighlands rock lists.
    /// </summary>
    private static readonly PropDef RockLarge02 = new(
        "3f5088fa-09eb-403c-a395-a131406f046f", "rock_large002", "Горный утёс",
        PropCategory.Rocks, snapWidth: 1.25f, height: 2.36f, yOffset: -0.3f, footprintRadius: 0.55f,
        isTreeTrunk: true);

    /// <summary>
    /// Reused outside the Desert rock list by the Desert shoreline, both beach rock arrays,
    /// RoadCutAridPool and the Desert verge.
    /// </summary>
    private static readonly PropDef DesertRockPile = new(
        "31a706bc-f39a-427b-b66d-80f7d52e80e2", "Desert Cliff04 pile", "Песчаные камни",
        PropCategory.Rocks, snapWidth: 0.4f, height: 0.27f, yOffset: -0.02f, footprintRadius: 1.45f);

    /// <summary>
    /// The desert cliff pieces appear only in the Desert rock list. Of the three, only the two
    /// taller ones (02 and 05) are flagged isTreeTrunk.
    /// </summary>
    private static readonly PropDef DesertCliff03 = new(
        "f4e9d129-c175-4efb-9462-662793171443", "Desert Cliff 03", "Песчаниковый выступ",
        PropCategory.Rocks, snapWidth: 0.42f, height: 1.3f, yOffset: -0.04f, footprintRadius: 1.05f);

    private static readonly PropDef DesertCliff02 = new(
        "adf63b33-bf80-4176-8d6d-07dcee579684", "Desert Cliff 02", "Песчаный гребень",
        PropCategory.Rocks, snapWidth: 0.92f, height: 2.03f, yOffset: -0.22f, footprintRadius: 0.6f,
        isTreeTrunk: true);

    private static readonly PropDef DesertCliff05 = new(
        "cdfc2068-f4e6-42a0-9672-cd99ff162509", "Desert Cliff 05", "Песчаный валун",
        PropCategory.Rocks, snapWidth: 0.98f, height: 1.99f, yOffset: -0.24f, footprintRadius: 0.55f,
        isTreeTrunk: true);

    /// <summary>
    /// Only the smallest snow mound omits isTreeTrunk. It is also the one used by the Snow
    /// shoreline and the Snow verge.
    /// </summary>
    private static readonly PropDef SnowMound01 = new(
        "18dae9f1-8935-440d-950c-e6e35eb679b6", "Snowy Mound 01", "Снежный сугроб 1",
        PropCategory.Rocks, snapWidth: 0.48f, height: 0.52f, yOffset: -0.03f, footprintRadius: 1.35f);

    private static readonly PropDef SnowMound02 = new(
        "07172511-8baf-407e-b238-89dfb3183868", "Snowy Mound 02", "Снежный сугроб 2",
        PropCategory.Rocks, snapWidth: 0.98f, height: 0.97f, yOffset: -0.18f, footprintRadius: 0.75f,
        isTreeTrunk: true);

    private static readonly PropDef SnowMound03 = new(
        "9c0c91cc-3445-43e4-8f5c-6c96b29a7e3d", "Snowy Mound 03", "Снежный нанос",
        PropCategory.Rocks, snapWidth: 0.97f, height: 0.51f, yOffset: -0.18f, footprintRadius: 0.85f,
        isTreeTrunk: true);

    /// <summary>
    /// Snow-only rocks. IcicleColumn also stands on the Snow shoreline.
    /// </summary>
    private static readonly PropDef IcicleBulk = new(
        "0af3d40e-ce75-4f46-b93e-289f8e6bcdfa", "Icicle bulk v1", "Ледяная глыба",
        PropCategory.Rocks, snapWidth: 0.85f, height: 2.09f, yOffset: -0.18f, footprintRadius: 0.65f,
        isTreeTrunk: true);

    private static readonly PropDef IcicleColumn = new(
        "ba60b010-6ac6-44cd-a710-789fb0b729c7", "Icicle column v3", "Ледяной шпиль",
        PropCategory.Rocks, snapWidth: 0.28f, height: 1.01f, yOffset: -0.02f, footprintRadius: 0.95f);

    /// <summary>
    /// The crystals are shared by Snow, RockyHighlands and Aberration in differing subsets.
    /// Crystal03 also appears in the snow and aberration beds and in the Snow and Aberration
    /// verges.
    /// </summary>
    private static readonly PropDef Crystal01 = new(
        "716de01b-3a49-43c6-8774-55af744acf30", "Crystal 01", "Синий кристалл 1",
        PropCategory.Rocks, snapWidth: 0.36f, height: 1.26f, yOffset: -0.02f, footprintRadius: 0.65f);

    private static readonly PropDef Crystal02 = new(
        "bd5942e2-37c2-40b1-a958-7c14cba8d64d", "Crystal 02", "Синий кристалл 2",
        PropCategory.Rocks, snapWidth: 0.44f, height: 0.77f, yOffset: -0.02f, footprintRadius: 0.7f);

    private static readonly PropDef Crystal03 = new(
        "5d0c0182-7a5f-425c-a016-3b09ded7ad68", "Crystal 03", "Малый синий кристалл",
        PropCategory.Rocks, snapWidth: 0.28f, height: 0.54f, yOffset: -0.02f, footprintRadius: 0.8f);

    private static readonly PropDef Crystal05 = new(
        "7016f341-dbe7-4f90-9076-ff8f8288be82", "Crystal 05", "Зелёный кристалл",
        PropCategory.Rocks, snapWidth: 0.36f, height: 1.26f, yOffset: -0.02f, footprintRadius: 0.7f);

    /// <summary>
    /// The large lava chunks are flagged isTreeTrunk and appear in the Volcanic rock list.
    /// LavaChunkShort is also in the Volcanic shoreline rocks.
    /// </summary>
    private static readonly PropDef LavaChunkShort = new(
        "403fbd7b-7a7e-4ac3-a160-36d8ea32f213", "lava chunk short", "Базальтовая глыба",
        PropCategory.Rocks, snapWidth: 1.08f, height: 0.59f, yOffset: -0.2f, footprintRadius: 1f,
        isTreeTrunk: true);

    private static readonly PropDef LavaChunkTall = new(
        "7d809881-0be3-49d5-afa1-1053072c9b04", "lava chunk tall", "Вулканический шпиль",
        PropCategory.Rocks, snapWidth: 1.04f, height: 2.58f, yOffset: -0.26f, footprintRadius: 0.65f,
        isTreeTrunk: true);

    private static readonly PropDef LavaPustules = new(
        "864e49ef-9e74-4440-afe8-d634c89e0bf3", "lava chunk pustules", "Лавовый нарост",
        PropCategory.Rocks, snapWidth: 0.68f, height: 0.82f, yOffset: -0.05f, footprintRadius: 0.9f);

    /// <summary>
    /// Repeats LavaChunkShort's second string but has its own first string and size. Only the
    /// Volcanic rock list uses it.
    /// </summary>
    private static readonly PropDef LavaFlowPillar = new(
        "608615a2-4aa0-49eb-b1a0-a6aae4ee1ea1", "lava chunk short", "Лавовая колонна",
        PropCategory.Rocks, snapWidth: 0.42f, height: 2.06f, yOffset: -0.04f, footprintRadius: 0.8f);

    /// <summary>
    /// Both spikes are listed by Volcanic and Aberration.
    /// </summary>
    private static readonly PropDef HellSpikeV1 = new(
        "1b7798bd-4009-49bf-b7fa-d29178d028cd", "hell_spike_crisp_v1", "Чёрный шип 1",
        PropCategory.Rocks, snapWidth: 0.46f, height: 0.86f, yOffset: -0.04f, footprintRadius: 1.1f);

    private static readonly PropDef HellSpikeV2 = new(
        "826de29e-8f08-4f77-b642-fc04fe8d5fb0", "hell_spike_crisp_v2", "Чёрный шип 2",
        PropCategory.Rocks, snapWidth: 0.34f, height: 2.07f, yOffset: -0.04f, footprintRadius: 0.85f);

    /// <summary>
    /// Used by the RockyHighlands, Volcanic and Aberration rock lists.
    /// </summary>
    private static readonly PropDef StalagmiteDark01 = new(
        "7ff41975-e1b9-4ac2-8659-2e84b69c988c", "bg_prop_stalagmite_01", "Тёмный сталагмит",
        PropCategory.Rocks, snapWidth: 0.6f, height: 2.32f, yOffset: -0.04f, footprintRadius: 0.85f);

    /// <summary>
    /// Flagged isTreeTrunk and listed by RockyHighlands and Aberration.
    /// </summary>
    private static readonly PropDef StalagmiteFormation = new(
        "2256896b-0b3f-4d6e-828d-4522d48d5e1e", "bg_prop_stalagmite_formation_01", "Скальная формация",
        PropCategory.Rocks, snapWidth: 0.89f, height: 2.98f, yOffset: -0.22f, footprintRadius: 0.55f,
        isTreeTrunk: true);

    /// <summary>
    /// The two lighter stalagmites are shared only by the Desert and RockyHighlands rock lists.
    /// </summary>
    private static readonly PropDef Stalagmite02 = new(
        "b3c6b821-ad57-4242-b408-93d72cd9ec2d", "Stalagmite_02", "Каменный сталагмит",
        PropCategory.Rocks, snapWidth: 0.3f, height: 1.84f, yOffset: -0.04f, footprintRadius: 0.9f);

    private static readonly PropDef StalagmiteFlowstone = new(
        "ef0117fb-c8e2-4465-8571-ee7c5d761dff", "Stalagmite flowstone 02", "Натёчный камень",
        PropCategory.Rocks, snapWidth: 0.5f, height: 0.74f, yOffset: -0.04f, footprintRadius: 1f);

    /// <summary>
    /// Reaches RockyHighlands and Volcanic rocks, the Volcanic shoreline, volcanicBed and the
    /// Volcanic verge.
    /// </summary>
    private static readonly PropDef CoalHeap = new(
        "31f47e65-9b70-4701-907b-db49e891fe3b", "Cavern Coal Heap", "Куча шлака и угля",
        PropCategory.Rocks, snapWidth: 0.56f, height: 0.46f, yOffset: -0.04f, footprintRadius: 0.95f);

    /// <summary>
    /// Sets both isTreeTrunk and isUnderwaterDecor. It appears in SeaSandRocksSurf, the Desert and
    /// default shoreline rocks and the seaSand bed pool.
    /// </summary>
    private static readonly PropDef ReefRockBottom = new(
        "41aa3bd6-ff73-481e-ae82-311908e66e79", "Reef rock bottom", "Прибрежный риф",
        PropCategory.Rocks, snapWidth: 1.05f, height: 1.23f, yOffset: -0.22f, footprintRadius: 0.6f,
        isTreeTrunk: true, isUnderwaterDecor: true);

    /// <summary>
    /// Also carries both flags, but is used only by SeaSandRocksSurf and the seaSand bed pool.
    /// </summary>
    private static readonly PropDef ReefRockTop = new(
        "3cf00ccf-5aa4-4ec7-b2ed-9c491146ab8d", "Reef rock top", "Рифовый камень",
        PropCategory.Rocks, snapWidth: 0.78f, height: 0.89f, yOffset: -0.08f, footprintRadius: 0.55f,
        isTreeTrunk: true, isUnderwaterDecor: true);

    /// <summary>
    /// The two aberration pillars appear only in the Aberration rock list.
    /// </summary>
    private static readonly PropDef AberrationPillarV1 = new(
        "40f8d09c-4187-4f63-9afe-ca037c9f773b", "piller aberration v1", "Шпиль искажения 1",
        PropCategory.Rocks, snapWidth: 0.24f, height: 2.44f, yOffset: -0.02f, footprintRadius: 1.1f);

    private static readonly PropDef AberrationPillarV2 = new(
        "697f1b7a-43b9-4868-9a22-5075345c7fad", "piller aberration v2", "Шпиль искажения 2",
        PropCategory.Rocks, snapWidth: 0.22f, height: 2.14f, yOffset: -0.02f, footprintRadius: 1f);

    /// <summary>
    /// Debris entries mostly pass yOffset -0.01. This log is in four biome debris lists, the Swamp
    /// and default shoreline debris, and the river, lake and swamp beds.
    /// </summary>
    private static readonly PropDef LogWithMoss = new(
        "3ef32c7a-ddab-41c1-aac4-4b59abad193e", "log with moss", "Мшистое бревно",
        PropCategory.Debris, snapWidth: 0.58f, height: 0.51f, yOffset: -0.01f, footprintRadius: 1.2f);

    /// <summary>
    /// Used by the Forest, Taiga, Snow and RockyHighlands debris lists, the Taiga shoreline, the
    /// snow and taiga beds and the Taiga verge.
    /// </summary>
    private static readonly PropDef PineChopped = new(
        "0bc16682-4aa9-4b5d-984e-2756817044a5", "Stackable Pine chopped", "Поваленная сосна",
        PropCategory.Debris, snapWidth: 0.46f, height: 0.46f, yOffset: -0.01f, footprintRadius: 1.05f);

    private static readonly PropDef TreeMushroomChopped = new(
        "393f6447-e2ae-4a5d-9781-39adb5c6fbfb", "Tree w mushrooms Chopped", "Бревно с грибами",
        PropCategory.Debris, snapWidth: 0.44f, height: 0.24f, yOffset: -0.01f, footprintRadius: 1.15f);

    /// <summary>
    /// Shares its first two strings with PineStackStump, which is filed under Trees and flagged
    /// isTreeTrunk. This Debris copy serves Forest, Taiga, Snow, RockyHighlands and the Taiga
    /// shoreline.
    /// </summary>
    private static readonly PropDef PineStump = new(
        "e5a66bdc-37cc-4317-b4c6-a1b88c3392e9", "Stackable Pine Stump", "Пень",
        PropCategory.Debris, snapWidth: 0.5f, height: 1.3f, yOffset: -0.01f, footprintRadius: 0.95f);

    /// <summary>
    /// Root01 shows up in five biome debris lists, the Taiga and Swamp shoreline debris, three
    /// beds, and the Swamp and Jungle verges.
    /// </summary>
    private static readonly PropDef Root01 = new(
        "b0383828-cf1e-465c-962f-46d29a58e4de", "Root 01", "Корни 1",
        PropCategory.Debris, snapWidth: 0.54f, height: 0.16f, yOffset: -0.01f, footprintRadius: 1.1f);

    /// <summary>
    /// Root02 is the most reused root. It is in all three sea-sand and fresh-sand beach debris
    /// arrays and in almost every verge debris set.
    /// </summary>
    private static readonly PropDef Root02 = new(
        "2aebb836-9255-499e-ac9d-dfd8f1381c97", "Root 02", "Корни 2",
        PropCategory.Debris, snapWidth: 0.42f, height: 0.1f, yOffset: -0.01f, footprintRadius: 1.15f);

    private static readonly PropDef Root03 = new(
        "9da254b5-0e7c-47ad-9a34-d2017984b155", "Root 03", "Корни 3",
        PropCategory.Debris, snapWidth: 0.62f, height: 0.19f, yOffset: -0.01f, footprintRadius: 0.95f);

    /// <summary>
    /// Used by every road-cut and embankment pool, the RockyHighlands, Volcanic and AncientRuins
    /// debris lists, and ruinsBed.
    /// </summary>
    private static readonly PropDef RuinsRockpile = new(
        "a990c316-75dd-45dc-9cc3-cfb8bde0a9ff", "Castle Ruins Rockpile", "Обломки кладки",
        PropCategory.Debris, snapWidth: 0.42f, height: 0.49f, yOffset: -0.01f, footprintRadius: 1.3f);

    /// <summary>
    /// Besides the RockyHighlands and AncientRuins debris lists and ruinsBed, only RoadCutDeepPool
    /// uses it.
    /// </summary>
    private static readonly PropDef Rubble = new(
        "510604be-2661-4da8-a440-da370f746fcc", "Rubble", "Каменный завал",
        PropCategory.Debris, snapWidth: 0.6f, height: 0.25f, yOffset: -0.01f, footprintRadius: 1.25f);

    /// <summary>
    /// Appears in the Desert, RockyHighlands and AncientRuins debris lists, five bed pools and most
    /// verge debris sets.
    /// </summary>
    private static readonly PropDef RubblePebbles = new(
        "ac288dec-372b-4c7a-b70f-3a48115920ab", "Rubble pebbles spread out", "Щебень и осколки",
        PropCategory.Debris, snapWidth: 0.64f, height: 0.11f, yOffset: -0.01f, footprintRadius: 1.2f);

    private static readonly PropDef RubbleRocksPile = new(
        "829e84f1-b425-4ff5-ac34-824ecea3d859", "Rubble Rocks pile", "Груда обломков",
        PropCategory.Debris, snapWidth: 0.56f, height: 0.27f, yOffset: -0.01f, footprintRadius: 1.15f);

    /// <summary>
    /// Used by the Volcanic debris list, volcanicBed, the Volcanic verge and
    /// RoadEmbankmentStoneOnlyPool.
    /// </summary>
    private static readonly PropDef LavaDebris = new(
        "550b7275-d28f-48e1-a56d-cf454edf3a18", "lava chunk break out", "Осколок лавовой корки",
        PropCategory.Debris, snapWidth: 0.46f, height: 0.55f, yOffset: -0.01f, footprintRadius: 1.4f);

    /// <summary>
    /// Passes no yOffset, unlike most debris. It appears in five biome debris lists, the Taiga and
    /// Swamp shorelines and all three beach debris arrays.
    /// </summary>
    private static readonly PropDef WoodPile = new(
        "71edc3f6-ffd9-4971-be7b-c5002e984053", "Wood Pile", "Хворост и щепки",
        PropCategory.Debris, snapWidth: 0.54f, height: 0.11f, footprintRadius: 1f);

    private static readonly PropDef LogPile = new(
        "65e28f8c-9e8e-48fd-abbf-88dfb5d4385e", "Log Pile", "Поленница",
        PropCategory.Debris, snapWidth: 0.36f, height: 0.51f, footprintRadius: 0.75f);

    private static readonly PropDef DirtPile = new(
        "18a14b3e-1713-4453-869d-4c41abd353e7", "Dirt Pile", "Земляная насыпь",
        PropCategory.Debris, snapWidth: 0.44f, height: 0.28f, yOffset: -0.01f, footprintRadius: 0.85f);

    /// <summary>
    /// Shared by the Desert, Swamp, Volcanic, AncientRuins and Aberration debris lists and by six
    /// bed pools.
    /// </summary>
    private static readonly PropDef BonePile01 = new(
        "863ba7a4-742b-4a35-b451-bc384621ce83", "Bone Pile 01", "Груда костей",
        PropCategory.Debris, snapWidth: 0.42f, height: 0.16f, footprintRadius: 1f);

    private static readonly PropDef AnimalBone01 = new(
        "b6652d9a-09ac-4dd0-8d6f-32e27da28083", "Animal Bone 01", "Кости зверя",
        PropCategory.Debris, snapWidth: 0.46f, height: 0.46f, footprintRadius: 0.95f);

    private static readonly PropDef AnimalSkull = new(
        "587da238-dda5-4fa1-b816-b41ac4dfe098", "Animal Skull", "Череп зверя",
        PropCategory.Debris, snapWidth: 0.36f, height: 0.51f, footprintRadius: 0.9f);

    private static readonly PropDef SkullPile = new(
        "3515d28e-927e-49f5-bdac-f0845e5db22b", "Skull Pile", "Груда черепов",
        PropCategory.Debris, snapWidth: 0.26f, height: 0.47f, footprintRadius: 0.85f);

    /// <summary>
    /// Used by the Desert, Swamp, Volcanic and AncientRuins debris lists and by the seaSand,
    /// volcanic, swamp and ruins beds.
    /// </summary>
    private static readonly PropDef Skeleton01 = new(
        "737d0f69-857d-481f-949a-e8b4930b11ac", "Skeleton 01", "Скелет павшего",
        PropCategory.Debris, snapWidth: 0.44f, height: 0.17f, footprintRadius: 0.55f);

    /// <summary>
    /// The gravestone and the obelisk are used only by AncientRuins.
    /// </summary>
    private static readonly PropDef Gravestone02 = new(
        "0ec92df2-c6c9-4be4-85f9-ca340e102201", "Gravestone 02", "Надгробие",
        PropCategory.Debris, snapWidth: 0.26f, height: 1.06f, footprintRadius: 0.7f);

    private static readonly PropDef StoneMonument01 = new(
        "33a69f83-2ced-42cd-a2a2-1aabe366f7db", "stoneMoniment01", "Древний обелиск",
        PropCategory.Debris, snapWidth: 0.32f, height: 0.82f, footprintRadius: 0.65f);

    private static readonly PropDef RuinStatue03 = new(
        "bab76375-3286-4eec-a9b1-b41558166773", "Statue 003", "Разбитая статуя",
        PropCategory.Debris, snapWidth: 0.3f, height: 1.21f, footprintRadius: 0.55f);

    /// <summary>
    /// Used by the Jungle and AncientRuins debris lists.
    /// </summary>
    private static readonly PropDef JunglePillar01 = new(
        "23aaa1bc-4e2c-4872-b644-c9b0c3912b01", "jungle pillar 01", "Колонна джунглей",
        PropCategory.Debris, snapWidth: 0.36f, height: 1.96f, footprintRadius: 0.55f);

    /// <summary>
    /// The three aberration debris pieces belong to the Aberration debris list, and this one also
    /// to aberrationBed and the Aberration verge.
    /// </summary>
    private static readonly PropDef AberrationDecor03 = new(
        "18fc679b-2b9d-4909-ac69-3ba7b85de9f0", "Aberration Decor03", "Щупальца на земле",
        PropCategory.Debris, snapWidth: 0.58f, height: 0.17f, footprintRadius: 1.25f);

    private static readonly PropDef AberrationDecor01 = new(
        "2b3c72e3-654b-4a6c-8280-f735feb5ea61", "Aberration Decor01", "Нарост искажения",
        PropCategory.Debris, snapWidth: 0.44f, height: 0.61f, footprintRadius: 1.15f);

    private static readonly PropDef AberrationMound = new(
        "79bf4f91-8c2a-4b0f-9fbb-20086c256e9d", "Aberration Pillar", "Органика искажения",
        PropCategory.Debris, snapWidth: 0.38f, height: 0.53f, footprintRadius: 1.05f);

    /// <summary>
    /// The camp props (campfire, supplies, barrels, crates, sacks, wheel, sign) recur in the
    /// Grassland, Desert, Snow, RockyHighlands and AncientRuins debris lists in differing subsets.
    /// </summary>
    private static readonly PropDef Campfire = new(
        "6e22a681-4902-4cc4-a5f2-2284fb3c53b6", "Campfire", "Костёр",
        PropCategory.Debris, snapWidth: 0.38f, height: 0.68f, footprintRadius: 0.3f);

    private static readonly PropDef CampSupplies = new(
        "5161b3d7-09ac-4e3f-9c54-1685e5ac404e", "camp supplies", "Походные припасы",
        PropCategory.Debris, snapWidth: 0.3f, height: 0.29f, footprintRadius: 0.35f);

    /// <summary>
    /// Also part of the Desert and default shoreline debris.
    /// </summary>
    private static readonly PropDef Barrel = new(
        "6b834055-c529-4c15-a3e1-eaf72d7aef4b", "Barrel", "Бочка",
        PropCategory.Debris, snapWidth: 0.32f, height: 0.76f, footprintRadius: 0.35f);

    /// <summary>
    /// Used by the AncientRuins debris list, the default shoreline, SeaSandDebrisSurf, and the
    /// lake, seaSand and ruins beds.
    /// </summary>
    private static readonly PropDef BrokenBarrel = new(
        "24313f42-23ee-412d-8469-9fd7179202a1", "Broken Dark Barrel 01", "Разбитая бочка",
        PropCategory.Debris, snapWidth: 0.38f, height: 0.88f, footprintRadius: 0.45f);

    private static readonly PropDef StackedCrates = new(
        "2ed62f17-ca95-4705-a69d-6ee25930261a", "Stacked Crates", "Ящики",
        PropCategory.Debris, snapWidth: 0.44f, height: 0.75f, footprintRadius: 0.3f);

    private static readonly PropDef Sacks = new(
        "43a45ce0-9cc6-4b17-afaf-8ce392731565", "Sacks", "Мешки",
        PropCategory.Debris, snapWidth: 0.56f, height: 0.57f, footprintRadius: 0.3f);

    private static readonly PropDef DesertPottery = new(
        "59cc29d4-a9bc-45e4-b673-013ee49abb3f", "Desert pottery 01", "Глиняные кувшины",
        PropCategory.Debris, snapWidth: 0.48f, height: 1.24f, footprintRadius: 0.55f);

    private static readonly PropDef WagonWheel = new(
        "3ca6cc0f-97b5-49ee-9cc8-52acf64aa330", "wagon_wheel_01", "Колесо телеги",
        PropCategory.Debris, snapWidth: 0.5f, height: 0.31f, footprintRadius: 0.4f);

    private static readonly PropDef RoadSign = new(
        "84e1b0a1-8554-4b06-983d-1aabd07ed245", "Sign (Road) 01", "Дорожный указатель",
        PropCategory.Debris, snapWidth: 0.32f, height: 1.77f, footprintRadius: 0.25f);

    /// <summary>
    /// The shells, barnacles and starfish below are flagged isUnderwaterDecor. This one is in
    /// SeaSandDebrisSurf but not SeaSandDebrisDry, and also in the Desert and default shorelines
    /// and the lake and seaSand beds.
    /// </summary>
    private static readonly PropDef Barnacles01 = new(
        "f6e51d9f-ae54-48ba-b128-60a01ddb3fad", "Barnacles01", "Ракушки-балянусы",
        PropCategory.Debris, snapWidth: 0.46f, height: 0.43f, yOffset: -0.02f, footprintRadius: 0.9f,
        isUnderwaterDecor: true);

    /// <summary>
    /// Reused by all three beach debris arrays, the Desert and default shoreline debris, and the
    /// river, lake, seaSand and ruins beds.
    /// </summary>
    private static readonly PropDef ShellsSet03 = new(
        "39c41cb8-bf5a-4b7b-8268-09de48bcef92", "shells set 03", "Россыпь раковин",
        PropCategory.Debris, snapWidth: 0.24f, height: 0.17f, footprintRadius: 1.05f,
        isUnderwaterDecor: true);

    /// <summary>
    /// Appears in SeaSandDebrisSurf and FreshSandDebris but not in the dry sea array. It is also in
    /// five bed pools.
    /// </summary>
    private static readonly PropDef ClamMedium = new(
        "ecb4cd7d-f59f-4763-b930-64922a77ad82", "clam medium", "Речная раковина",
        PropCategory.Debris, snapWidth: 0.18f, height: 0.2f, footprintRadius: 0.85f,
        isUnderwaterDecor: true);

    private static readonly PropDef BlueShell02 = new(
        "152ef8ef-5575-43e8-b1e6-fc02943c41d9", "blue shell 02", "Ракушка",
        PropCategory.Debris, snapWidth: 0.18f, height: 0.15f, footprintRadius: 0.8f,
        isUnderwaterDecor: true);

    private static readonly PropDef StarfishSmall = new(
        "b74ae302-b7ea-4218-b13c-1729ddfa8862", "fish star deco 01", "Морская звезда",
        PropCategory.Debris, snapWidth: 0.16f, height: 0.11f, footprintRadius: 0.55f,
        isUnderwaterDecor: true);

    /// <summary>
    /// Has a very small footprintRadius, 0.08. It appears only in SeaSandDebrisSurf and the lake,
    /// seaSand and ruins beds.
    /// </summary>
    private static readonly PropDef SunkenAnchorSmall = new(
        "d8ffef1f-8795-4dae-9368-dfee17965456", "Harbor Decor Ancor01", "Затонувший якорь",
        PropCategory.Debris, snapWidth: 0.41f, height: 0.33f, yOffset: -0.02f, footprintRadius: 0.08f,
        isUnderwaterDecor: true);

    /// <summary>
    /// Its footprintRadius of 0.05 is shared only with CoastalBeachedBoatBow. The seaSand bed pool
    /// is its only use.
    /// </summary>
    private static readonly PropDef SunkenClamChest = new(
        "3f887c93-6887-4393-bfe9-0ecca64d5113", "Clam Chest", "Жемчужная раковина",
        PropCategory.Debris, snapWidth: 0.44f, height: 0.49f, yOffset: -0.04f, footprintRadius: 0.05f,
        isUnderwaterDecor: true);

    private static readonly PropDef SeaStarfishDecor = new(
        "5bb65bb9-a8c0-41da-8ca4-dcbd2292127e", "HarborDecor starfish 01", "Морские звёзды на песке",
        PropCategory.Debris, snapWidth: 0.42f, height: 0.14f, footprintRadius: 1.25f,
        isUnderwaterDecor: true);

    /// <summary>
    /// Used only by SeaSandDebrisSurf and the seaSand bed pool.
    /// </summary>
    private static readonly PropDef Barnacles02 = new(
        "a799ee0a-a40b-42e9-92ee-b7a5301a57d2", "Barnacles02", "Колония морских желудей",
        PropCategory.Debris, snapWidth: 0.54f, height: 0.69f, yOffset: -0.02f, footprintRadius: 0.9f,
        isUnderwaterDecor: true);

    private static readonly PropDef BlueShell03 = new(
        "a3ab8851-a361-499b-bbbf-501e420c9a0e", "blue shell 03", "Морская раковина",
        PropCategory.Debris, snapWidth: 0.3f, height: 0.23f, footprintRadius: 1.05f,
        isUnderwaterDecor: true);

    /// <summary>
    /// The medium and large seaweeds are filed under Grass and appear only in the seaSand bed pool.
    /// </summary>
    private static readonly PropDef SeaweedMedium = new(
        "a79142d4-2ea0-420c-ab1c-0ee5a4b70d7d", "Seaweed v1 medium", "Морские водоросли (средние)",
        PropCategory.Grass, snapWidth: 0.3f, height: 1.64f, yOffset: -0.02f, footprintRadius: 0.85f,
        isUnderwaterDecor: true);

    private static readonly PropDef SeaweedLarge = new(
        "a3b8e798-b8f8-4d0a-a1b5-a63ba79dc73c", "Seaweed v1 large", "Морская ламинария",
        PropCategory.Grass, snapWidth: 0.36f, height: 2f, yOffset: -0.02f, footprintRadius: 0.75f,
        isUnderwaterDecor: true);

    /// <summary>
    /// The three coastal wreck pieces appear only in the two sea beach debris arrays,
    /// SeaSandDebrisSurf and SeaSandDebrisDry.
    /// </summary>
    private static readonly PropDef CoastalDriftPlank = new(
        "1c642424-5791-44d4-9fb0-93e20a88f8cc", "ship plank walk the", "Обломок корабельной доски",
        PropCategory.Debris, snapWidth: 0.62f, height: 0.23f, yOffset: -0.01f, footprintRadius: 0.65f,
        isUnderwaterDecor: true);

    private static readonly PropDef CoastalShipAnchor = new(
        "e71fdad9-8cd6-4ebe-a279-50f5c584e5d3", "anchor_ship_01", "Старый корабельный якорь",
        PropCategory.Debris, snapWidth: 0.52f, height: 1.35f, footprintRadius: 0.14f,
        isUnderwaterDecor: true);

    /// <summary>
    /// Sets both isTreeTrunk and isUnderwaterDecor and has the smallest footprintRadius, 0.05.
    /// </summary>
    private static readonly PropDef CoastalBeachedBoatBow = new(
        "86b03238-2ce1-4de1-8c32-2e66231347a6", "boat small v1 front", "Остов лодки на пляже",
        PropCategory.Debris, snapWidth: 0.85f, height: 1.44f, yOffset: -0.04f, footprintRadius: 0.05f,
        isTreeTrunk: true, isUnderwaterDecor: true);

    /// <summary>
    /// Used by RoadCutModeratePool and RoadCutDeepPool.
    /// </summary>
    private static readonly PropDef RoadTimberSupport = new(
        "5365825c-f0fb-412f-aba3-0c42982a59fc", "Palisade bridge 01 support", "Деревянная подпорка откоса",
        PropCategory.Debris, snapWidth: 0.46f, height: 0.97f, yOffset: -0.01f, footprintRadius: 1.35f);

    /// <summary>
    /// Public, unlike the road pieces around it. It appears in RoadCutDeepPool and
    /// AllBridgeStructuralProps.
    /// </summary>
    public static readonly PropDef RoadShoringPillar2m = new(
        "e1328389-dd42-4dfd-8dfa-7080f1b6d37f", "support beam 2x2 pillar", "Опорный брус (2м)",
        PropCategory.Debris, snapWidth: 0.2f, height: 2f, footprintRadius: 0.95f);

    /// <summary>
    /// Appears in the moderate and deep road-cut pools and in RoadEmbankmentPool.
    /// </summary>
    private static readonly PropDef RoadShoringStake1m = new(
        "b345d974-c166-4894-a4ed-f676d75896bb", "ship beam 1m", "Упорная свая откоса (1м)",
        PropCategory.Debris, snapWidth: 0.2f, height: 1f, footprintRadius: 1.15f);

    /// <summary>
    /// Used by the moderate, deep and arid road-cut pools.
    /// </summary>
    private static readonly PropDef RoadCribBeam1x1 = new(
        "888de99c-97d2-4363-9b77-6327d32dcc2c", "support beam 1x1", "Подпорное бревно",
        PropCategory.Debris, snapWidth: 0.38f, height: 0.25f, footprintRadius: 1.1f);

    /// <summary>
    /// The one piece present in every road-cut pool, both embankment pools and the bridge set.
    /// </summary>
    public static readonly PropDef RoadStoneBollard = new(
        "235b8068-24c7-4848-9fed-18ebc604e2ed", "Stone fence 01", "Каменная тумба",
        PropCategory.Debris, snapWidth: 0.28f, height: 1.02f, footprintRadius: 1.25f);

    /// <summary>
    /// Shared by RoadEmbankmentPool and AllBridgeStructuralProps.
    /// </summary>
    public static readonly PropDef RoadRopeGuard = new(
        "fd4a70b2-71e3-4919-9610-ef3cb8500f29", "Harbor Fence 02", "Канатное ограждение",
        PropCategory.Debris, snapWidth: 0.42f, height: 0.48f, footprintRadius: 0.9f);

    /// <summary>
    /// The public bridge pieces all have footprintRadius 1, except the entry torch at 0.45. No pool
    /// here lists them except AllBridgeStructuralProps, which is private and feeds only the dedup.
    /// </summary>
    public static readonly PropDef BridgeWoodRailing2m = new(
        "b86102fa-7c63-461b-a1e9-6529e3495eec", "Wooden Fence", "Деревянные перила моста (2м)",
        PropCategory.Debris, snapWidth: 0.24f, height: 0.68f, footprintRadius: 1f);

    public static readonly PropDef BridgeHarborRailing2m = new(
        "96ed61ff-c38a-41be-8aab-c2333a670aaf", "Harbor Fence 01", "Причальные перила моста (2м)",
        PropCategory.Debris, snapWidth: 0.24f, height: 1.01f, footprintRadius: 1f);

    public static readonly PropDef BridgeStoneParapet2m = new(
        "538f748b-19ba-496e-87df-10618a931874", "Moorgoth Railing Straight", "Каменный парапет моста (2м)",
        PropCategory.Debris, snapWidth: 0.3f, height: 0.99f, footprintRadius: 1f);

    public static readonly PropDef BridgeStoneRopeFence2m = new(
        "b45932bc-e98b-4a15-b4ad-882b062be804", "Stone fence 02", "Каменное ограждение моста (2м)",
        PropCategory.Debris, snapWidth: 0.3f, height: 0.99f, footprintRadius: 1f);

    public static readonly PropDef BridgeWoodPile1m = new(
        "30c7a9a8-433a-4d63-a6a5-8cd3e4dc60aa", "Harbor Leg 01", "Деревянная свая моста (1м)",
        PropCategory.Debris, snapWidth: 0.2f, height: 1f, footprintRadius: 1f);

    public static readonly PropDef BridgeStonePier2m = new(
        "3e3b2d05-baf8-4140-88f1-88b13c6e35b4", "castle pillar", "Каменный бык моста (2м)",
        PropCategory.Debris, snapWidth: 0.32f, height: 2f, footprintRadius: 1f);

    public static readonly PropDef BridgeEntryTorch = new(
        "b2186aee-55e9-4001-b454-264e2c55a8e0", "Harbor beach torch 01", "Факел у входа на мост",
        PropCategory.Debris, snapWidth: 0.22f, height: 1.53f, footprintRadius: 0.45f);

    /// <summary>
    /// First of the public stacking pine parts. It repeats PineStump's strings but is filed under
    /// Trees and flagged isTreeTrunk.
    /// </summary>
    public static readonly PropDef PineStackStump = new(
        "e5a66bdc-37cc-4317-b4c6-a1b88c3392e9", "Stackable Pine Stump", "Основание таёжной сосны",
        PropCategory.Trees, snapWidth: 0.52f, height: 1.3f, yOffset: -0.01f, footprintRadius: 1f,
        isTreeTrunk: true);

    /// <summary>
    /// The five middle sections all have height 1.3 and footprintRadius 1 and differ only in their
    /// strings and snapWidth.
    /// </summary>
    public static readonly PropDef PineStackMid01 = new(
        "bb8472c0-6690-4879-9afc-147ee7741b43", "Stackable Pine Middle 01", "Ствол сосны 1",
        PropCategory.Trees, snapWidth: 0.31f, height: 1.3f, footprintRadius: 1f,
        isTreeTrunk: true);

    public static readonly PropDef PineStackMid02 = new(
        "11d81942-7c92-437a-841b-a6760d5e907e", "Stackable Pine Middle 02", "Ствол сосны 2 (с сучком)",
        PropCategory.Trees, snapWidth: 0.38f, height: 1.3f, footprintRadius: 1f,
        isTreeTrunk: true);

    public static readonly PropDef PineStackMid03 = new(
        "14cf49de-999e-41cb-a617-7b0b9c10b1a4", "Stackable Pine Middle 03", "Ствол сосны 3",
        PropCategory.Trees, snapWidth: 0.3f, height: 1.3f, footprintRadius: 1f,
        isTreeTrunk: true);

    public static readonly PropDef PineStackMid04 = new(
        "ee63836f-b03a-428b-8fb9-9848595124a4", "Stackable Pine Middle 04", "Ствол сосны 4 (с лапами)",
        PropCategory.Trees, snapWidth: 0.55f, height: 1.3f, footprintRadius: 1f,
        isTreeTrunk: true);

    public static readonly PropDef PineStackMid05 = new(
        "4b4ffc04-4534-4924-84d4-9f3b9e438d81", "Stackable Pine Middle 05", "Ствол сосны 5 (с ветвями)",
        PropCategory.Trees, snapWidth: 0.43f, height: 1.3f, footprintRadius: 1f,
        isTreeTrunk: true);

    /// <summary>
    /// Shares its strings and height with TreePineGreen but uses footprintRadius 1 instead of 1.5.
    /// </summary>
    public static readonly PropDef PineStackTop = new(
        "3f883945-6d03-4a4b-a1bb-511213c3b9da", "Stackable Pine Top", "Ярус кроны ели",
        PropCategory.Trees, snapWidth: 0.74f, height: 2.42f, footprintRadius: 1f,
        isTreeTrunk: true);

    /// <summary>
    /// Must stay below the pieces it lists. Static field initialisers run in textual order, so an
    /// array naming a field declared further down would capture null.
    /// </summary>
    public static readonly PropDef[] PineStackBareTrunks =
    {
        PineStackMid01, PineStackMid02, PineStackMid03
    };

    /// <summary>
    /// PineStackMid05 appears twice and PineStackMid03 not at all. An index picked uniformly over
    /// this array therefore lands on Mid05 two times in five.
    /// </summary>
    public static readonly PropDef[] PineStackUpperTrunks =
    {
        PineStackMid05, PineStackMid04, PineStackMid05,
        PineStackMid01, PineStackMid02
    };

    /// <summary>
    /// No pool lists the stacking parts, so this private array is what brings all seven into
    /// AllUniqueProps through the dedup.
    /// </summary>
    private static readonly PropDef[] AllStackablePineParts =
    {
        PineStackStump, PineStackMid01, PineStackMid02, PineStackMid03,
        PineStackMid04, PineStackMid05, PineStackTop
    };

    /// <summary>
    /// The only entry with isModularTaigaPine. Its height of 6.2 and footprintRadius of 4.6 are the
    /// largest in the catalogue; the Taiga tree pool and the Taiga shoreline list it.
    /// </summary>
    public static readonly PropDef ModularTaigaPine = new(
        "3f883945-6d03-4a4b-a1bb-511213c3b9da", "Stackable Pine Top", "Модульная таёжная ель/сосна",
        PropCategory.Trees, snapWidth: 0.56f, height: 6.2f, footprintRadius: 4.6f,
        isTreeTrunk: true, isModularTaigaPine: true);

    /// <summary>
    /// Used by the Taiga tree pool and the Taiga shoreline trees.
    /// </summary>
    private static readonly PropDef TaigaPineSapling = new(
        "3f883945-6d03-4a4b-a1bb-511213c3b9da", "Stackable Pine Top", "Молодая таёжная ёлка",
        PropCategory.Trees, snapWidth: 0.56f, height: 2.42f, footprintRadius: 0.65f,
        isTreeTrunk: true);

    private static readonly PropDef TaigaDarkCypress = new(
        "63b75cb6-2493-4364-8acb-9343304adaf6", "cypress_tree_01", "Узкая пихта",
        PropCategory.Trees, snapWidth: 0.38f, height: 3.91f, footprintRadius: 0.42f,
        isTreeTrunk: true);

    /// <summary>
    /// Shares TreeDead02's strings with footprintRadius cut from 0.14 to 0.07. Only the Taiga tree
    /// pool uses it.
    /// </summary>
    private static readonly PropDef TaigaDeadSnag = new(
        "afc09e2f-3673-4f91-b8b1-5b9df1537da6", "Dead Tree 02", "Тёмный сухостой",
        PropCategory.Trees, snapWidth: 0.48f, height: 2.51f, footprintRadius: 0.07f,
        isTreeTrunk: true);

    /// <summary>
    /// The four Taiga bushes reuse base bush strings with much smaller footprintRadius values, for
    /// example 0.28 against BushBoxwood01's 0.75. They fill the Taiga verge trees, and this one
    /// also the Taiga shoreline.
    /// </summary>
    private static readonly PropDef TaigaBushBoxwood = new(
        "102b7dd6-26db-4584-96e9-bb2b3acffcac", "boxwood_wild_01", "Тёмный кустарник",
        PropCategory.Trees, snapWidth: 0.48f, height: 1f, footprintRadius: 0.28f);

    private static readonly PropDef TaigaBushWild = new(
        "5953e149-ebe9-48af-8dbd-114775080a86", "bush_wild_01", "Таёжный куст",
        PropCategory.Trees, snapWidth: 0.58f, height: 1.16f, footprintRadius: 0.24f);

    private static readonly PropDef TaigaBushBerry = new(
        "01ec8a0f-2971-4ddb-9612-98ce6c2d315e", "bush_berry_01", "Таёжный ягодник",
        PropCategory.Trees, snapWidth: 0.35f, height: 0.6f, footprintRadius: 0.2f);

    private static readonly PropDef TaigaBushDead = new(
        "c3aa7f07-217c-4f99-81c6-6137637692c7", "Dead Bush 01", "Сухой валежник",
        PropCategory.Trees, snapWidth: 0.42f, height: 0.75f, footprintRadius: 0.14f);

    /// <summary>
    /// Private and read only by the dedup in the static constructor; no getter returns it.
    /// </summary>
    private static readonly PropDef[] AllBridgeStructuralProps =
    {
        BridgeWoodRailing2m, BridgeHarborRailing2m, BridgeStoneParapet2m,
        BridgeStoneRopeFence2m, BridgeWoodPile1m, RoadShoringPillar2m,
        BridgeStonePier2m, RoadStoneBollard, RoadRopeGuard, BridgeEntryTorch
    };

    /// <summary>
    /// Returned for biomes other than Volcanic, Aberration and Desert when deepCut is false.
    /// </summary>
    private static readonly PropDef[] RoadCutModeratePool =
    {
        RoadTimberSupport, RoadShoringStake1m, RoadCribBeam1x1,
        RoadStoneBollard, RuinsRockpile, RubbleRocksPile
    };

    /// <summary>
    /// Differs from the moderate pool by adding RoadShoringPillar2m and Rubble and dropping
    /// RubbleRocksPile.
    /// </summary>
    private static readonly PropDef[] RoadCutDeepPool =
    {
        RoadTimberSupport, RoadShoringPillar2m, RoadShoringStake1m,
        RoadCribBeam1x1, RoadStoneBollard, RuinsRockpile, Rubble
    };

    /// <summary>
    /// Desert's road-cut pool, whichever value deepCut has.
    /// </summary>
    private static readonly PropDef[] RoadCutAridPool =
    {
        RoadStoneBollard, RuinsRockpile, DesertRockPile, RubbleRocksPile, RoadCribBeam1x1
    };

    private static readonly PropDef[] RoadEmbankmentPool =
    {
        RoadStoneBollard, RoadRopeGuard, RuinsRockpile, RoadShoringStake1m
    };

    /// <summary>
    /// Shared by the road-cut and embankment getters for Volcanic and Aberration.
    /// </summary>
    private static readonly PropDef[] RoadEmbankmentStoneOnlyPool =
    {
        RoadStoneBollard, RuinsRockpile, LavaDebris
    };

    /// <summary>
    /// The single zero-length array returned on every lookup miss and stored as the water Trees,
    /// Rocks and Debris pools.
    /// </summary>
    private static readonly PropDef[] EmptyProps = Array.Empty<PropDef>();

    /// <summary>
    /// Assigned once at the end of the static constructor, after every table it draws from has been
    /// filled.
    /// </summary>
    private static readonly PropDef[] AllUniqueProps;

    /// <summary>
    /// Only the eleven biomes passed to RegisterBiome get entries here, five per biome counting
    /// AllBiome. Any other BiomeId value gets EmptyProps from GetPropsForBiome.
    /// </summary>
    private static readonly Dictionary<(BiomeId Biome, PropCategory Category), PropDef[]> BiomePools = new();
    /// <summary>
    /// Filled by BuildRoadsideVergePools with five entries for every BiomeId value.
    /// </summary>
    private static readonly Dictionary<(BiomeId Biome, PropCategory Category), PropDef[]> RoadsideVergePools = new();
    /// <summary>
    /// Keyed by category alone; every biome shares the same water surface pools.
    /// </summary>
    private static readonly Dictionary<PropCategory, PropDef[]> WaterPools = new();
    /// <summary>
    /// Filled by RegisterShoreline for every BiomeId value, including AllBiome entries.
    /// </summary>
    private static readonly Dictionary<(BiomeId Biome, PropCategory Category), PropDef[]> ShorelinePools = new();
    /// <summary>
    /// Holds Grass and Rocks for Stream, River and Lake and all four categories for Sea. It has no
    /// AllBiome or Natural keys, so those lookups always fall back to ShorelinePools.
    /// </summary>
    private static readonly Dictionary<(WaterBodyKind WaterKind, PropCategory Category), PropDef[]> WaterKindShorelinePools = new();
    /// <summary>
    /// Keyed by biome and water kind; filled for every biome over the five kinds listed in
    /// BuildUnderwaterBedPools.
    /// </summary>
    private static readonly Dictionary<(BiomeId Biome, WaterBodyKind WaterKind), PropDef[]> UnderwaterBedPools = new();

    /// <summary>
    /// These beach arrays are returned as-is by GetSandyBeachProps. SeaSandSurfGrass,
    /// SeaSandRocksSurf and SeaSandDebrisSurf are also the same instances stored as the Sea
    /// water-kind shoreline pools.
    /// </summary>
    private static readonly PropDef[] SeaSandSurfGrass =
    {
        SeaweedSmall, CoralSmall01, CoralSmall02
    };

    /// <summary>
    /// Adds the two reef rocks to the three plain stones of SeaSandRocksDry.
    /// </summary>
    private static readonly PropDef[] SeaSandRocksSurf =
    {
        RockPebbles01, DesertRockPile, RockSmall, ReefRockBottom, ReefRockTop
    };

    private static readonly PropDef[] SeaSandRocksDry =
    {
        RockPebbles01, DesertRockPile, RockSmall
    };

    /// <summary>
    /// The wet sea-beach debris: every shell, barnacle and wreck piece, plus driftwood and roots.
    /// </summary>
    private static readonly PropDef[] SeaSandDebrisSurf =
    {
        ShellsSet03, SeaStarfishDecor, BlueShell02, BlueShell03, ClamMedium,
        StarfishSmall, Barnacles01, Barnacles02, Root02, WoodPile,
        CoastalDriftPlank, BrokenBarrel, SunkenAnchorSmall, CoastalShipAnchor, CoastalBeachedBoatBow
    };

    /// <summary>
    /// Drops Barnacles01, Barnacles02, ClamMedium, BrokenBarrel and SunkenAnchorSmall from the surf
    /// set but keeps the other wreck pieces.
    /// </summary>
    private static readonly PropDef[] SeaSandDebrisDry =
    {
        ShellsSet03, SeaStarfishDecor, BlueShell02, BlueShell03,
        StarfishSmall, Root02, WoodPile, CoastalDriftPlank, CoastalShipAnchor, CoastalBeachedBoatBow
    };

    private static readonly PropDef[] FreshSandEdgeGrass =
    {
        SwampReed01, SwampReed02, Fern01
    };

    private static readonly PropDef[] FreshSandDebris =
    {
        ClamMedium, ShellsSet03, Root02, WoodPile
    };

    /// <summary>
    /// Returned for Jungle and Desert beach trees once shoreDistance reaches 2.
    /// </summary>
    private static readonly PropDef[] TropicalBeachTrees =
    {
        TreePalm01, TreePalm02, BushDead01
    };

    private static readonly PropDef[] TemperateBeachScrub =
    {
        BushDead01
    };

    /// <summary>
    /// Runs after every field initialiser above. It fills the biome, water and shoreline tables,
    /// builds the bed and verge tables, then walks all of them to build AllUniqueProps. The build
    /// calls must come before their dictionaries are walked, or those pools would be missing from
    /// the unique list.
    /// </summary>
    static PropCatalog()
    {
        // Each RegisterBiome call also stores the four arrays joined as the biome's AllBiome pool.
        RegisterBiome(
            BiomeId.Grassland,
            trees: new[] {BushMedium, BushReg01, BushWild01, BushBerry01, BushBoxwood01, TreeOakSolitary, TreeCherry01, TreeCherry05},
            grass: new[] {Fern01, BrushRose01, PlumeriaFlower, MapleLeaves02, CherryPetals01, Fern02},
            rocks: new[] {RockSmall, RockPebbles01, MossRock01, BoulderLarge},
            debris: new[] {Root02, DirtPile, Campfire, CampSupplies, Barrel, StackedCrates, Sacks, WagonWheel, RoadSign});

        RegisterBiome(
            BiomeId.Forest,
            trees: new[] {TreeOak01, TreePineGreen, TreeCypress01, TreeMapleAutumn, BushMedium, BushReg01, BushWild01, BushBerry01},
            grass: new[] {ForestPinecones, MushroomPatch01, MushroomPatch02, MushroomPatch03, MapleLeaves01, MapleLeaves02, Fern01, Fern02},
            rocks: new[] {MossRock01, RockSmall, RockPebbles01, BoulderLarge},
            debris: new[] {LogWithMoss, PineStump, PineChopped, TreeMushroomChopped, Root01, Root02, WoodPile, LogPile, DirtPile});

        // Taiga alone uses the Taiga-specific tree variants, led by ModularTaigaPine.
        RegisterBiome(
            BiomeId.Taiga,
            trees: new[] {ModularTaigaPine, TaigaPineSapling, TaigaDarkCypress, TaigaDeadSnag,
                TaigaBushBoxwood, TaigaBushWild, TaigaBushBerry, TaigaBushDead},
            grass: new[] {ForestPinecones, Fern01, Fern02, MushroomPatch02, MushroomPatch03, VinesThornsH01},
            rocks: new[] {MossRock01, RockPebbles01, RockSmall, BoulderLarge, RockMossyLarge, RockLarge02},
            debris: new[] {PineChopped, PineStump, TreeMushroomChopped, Root01, Root02, Root03, WoodPile, LogPile, DirtPile, AnimalBone01});

        RegisterBiome(
            BiomeId.Jungle,
            trees: new[] {TreeJungle01, TreeJungle02, TreeJungle03, TreeOak01, TreePalm01, TreePalm02, BushWild01, BushReg01, BushMedium, BushBerry01},
            grass: new[] {Fern01, Fern02, JunglePlant01, JunglePlant02, JunglePhilodendron, PitcherPlant, PlumeriaFlower, VineFloor01, VineFloor02, MushroomPatch01, MushroomPatch02, MushroomPatch03},
            rocks: new[] {MossRock01, RockSmall, RockMossyLarge},
            debris: new[] {LogWithMoss, TreeMushroomChopped, Root01, Root02, Root03, WoodPile, RuinStatue03, JunglePillar01});

        RegisterBiome(
            BiomeId.Desert,
            trees: new[] {CactusStanding01, CactusStanding02, BushDead01, BushDead02, TreeDead02, TreePalm01},
            grass: new[] {CactusRoundSingle, CactusRoundGroup},
            rocks: new[] {DesertRockPile, DesertCliff03, DesertCliff02, DesertCliff05, Stalagmite02, StalagmiteFlowstone},
            debris: new[] {BonePile01, AnimalBone01, AnimalSkull, Skeleton01, DesertPottery, RubblePebbles, Campfire, CampSupplies, StackedCrates, Sacks, WagonWheel});

        RegisterBiome(
            BiomeId.Snow,
            trees: new[] {TreePineSnow, TreeDead01Snow, BushDead01},
            grass: new[] {ForestPinecones, Fern01},
            rocks: new[] {BoulderLargeSnow, SnowMound01, SnowMound02, SnowMound03, IcicleBulk, IcicleColumn, Crystal01, Crystal02, Crystal03},
            debris: new[] {PineChopped, PineStump, LogPile, AnimalBone01, Campfire, CampSupplies, RoadSign});

        RegisterBiome(
            BiomeId.Swamp,
            trees: new[] {TreeSwampTop, TreeDead01, TreeDead02, TreeDead03, BushWild01, BushDead01, BushDead02},
            grass: new[] {SwampReed01, SwampReed02, Fern01, Fern02, JunglePlant01, PitcherPlant, VineFloor01, VinesThornsH01, MushroomPatch01, MushroomPatch02, MushroomPatch03},
            rocks: new[] {MossRock01, RockMossyLarge},
            debris: new[] {LogWithMoss, TreeMushroomChopped, Root01, Root02, Root03, WoodPile, DirtPile, BonePile01, AnimalSkull, Skeleton01});

        RegisterBiome(
            BiomeId.RockyHighlands,
            trees: new[] {TreePineGreen, TreeCypress01, TreeDead01, TreeDead02, TreeDead03, BushBoxwood01, BushDead01, BushDead02},
            grass: new[] {ForestPinecones, Fern01},
            rocks: new[] {RockSmall, RockPebbles01, BoulderLarge, RockLarge02, StalagmiteDark01, StalagmiteFormation, Stalagmite02, StalagmiteFlowstone, CoalHeap, Crystal01, Crystal05},
            debris: new[] {PineChopped, PineStump, RuinsRockpile, Rubble, RubblePebbles, RubbleRocksPile, LogPile, DirtPile, AnimalBone01, AnimalSkull, Campfire, CampSupplies});

        RegisterBiome(
            BiomeId.Volcanic,
            trees: new[] {TreeHellCrisp, TreeDead01, TreeDead02, BushDead01, BushDead02, HellSpearV2},
            grass: new[] {HellSpearV1, VinesThornsH01, ShroomBulbs01},
            rocks: new[] {LavaChunkShort, LavaChunkTall, LavaPustules, LavaFlowPillar, HellSpikeV1, HellSpikeV2, StalagmiteDark01, CoalHeap, RockPebbles01},
            debris: new[] {LavaDebris, RuinsRockpile, BonePile01, AnimalBone01, AnimalSkull, SkullPile, Skeleton01});

        RegisterBiome(
            BiomeId.AncientRuins,
            trees: new[] {TreeOak01, TreeCypress01, TreeMapleAutumn, TreeDead01, TreeDead02, TreeDead03, BushMedium, BushReg01, BushWild01, BushBoxwood01, BushHedge01},
            grass: new[] {Fern01, Fern02, BrushRose01, MapleLeaves01, VineFloor01, VineFloor02, VinesThornsH01, MushroomPatch03},
            rocks: new[] {RockSmall, BoulderLarge, MossRock01},
            debris: new[] {RuinsRockpile, Rubble, RubblePebbles, RubbleRocksPile, Gravestone02, StoneMonument01, RuinStatue03, JunglePillar01, LogWithMoss, Root01, WoodPile, BonePile01, SkullPile, Skeleton01, Campfire, Barrel, BrokenBarrel, StackedCrates, Sacks, DesertPottery, WagonWheel, RoadSign});

        RegisterBiome(
            BiomeId.Aberration,
            trees: new[] {TreeDead01, TreeDead03, TreeHellCrisp, BushDead01, HellSpearV2},
            grass: new[] {AberrationGrass, AberrationGrassSingle, ShroomBulbs01, ShroomFlaired01, ShroomHat01, Polips01, FungusBulb01, VinesThornsH01},
            rocks: new[] {AberrationPillarV1, AberrationPillarV2, Crystal01, Crystal02, Crystal03, Crystal05, HellSpikeV1, HellSpikeV2, StalagmiteDark01, StalagmiteFormation},
            debris: new[] {AberrationDecor03, AberrationDecor01, AberrationMound, BonePile01, SkullPile});

        // Only surface flora is defined for open water. AllBiome points at the very same array as
        // Grass, so both keys return one instance.
        WaterPools[PropCategory.Grass] = new[] {LilyPad01, LilyPad02, LilyPad03, LilyFlower};
        WaterPools[PropCategory.AllBiome] = WaterPools[PropCategory.Grass];
        WaterPools[PropCategory.Trees] = EmptyProps;
        WaterPools[PropCategory.Rocks] = EmptyProps;
        WaterPools[PropCategory.Debris] = EmptyProps;

        // The water-kind shoreline pools override the biome shoreline pools in
        // GetShorelinePropsForWaterKind, except for Volcanic and Aberration.
        WaterKindShorelinePools[(WaterBodyKind.Stream, PropCategory.Grass)] =
            new[] {Fern01, Fern02};
        WaterKindShorelinePools[(WaterBodyKind.Stream, PropCategory.Rocks)] =
            new[] {RockPebbles01, RockSmall, MossRock01};
        WaterKindShorelinePools[(WaterBodyKind.River, PropCategory.Grass)] =
            new[] {SwampReed01, SwampReed02, Fern01};
        WaterKindShorelinePools[(WaterBodyKind.River, PropCategory.Rocks)] =
            new[] {RockPebbles01, RockSmall, MossRock01};
        WaterKindShorelinePools[(WaterBodyKind.Lake, PropCategory.Grass)] =
            new[] {SwampReed01, SwampReed02, Fern01, Fern02};
        WaterKindShorelinePools[(WaterBodyKind.Lake, PropCategory.Rocks)] =
            new[] {MossRock01, RockSmall, RockPebbles01};
        // Sea reuses the surf beach arrays for Grass, Rocks and Debris, so these lookups return
        // the same instances as GetSandyBeachProps near the surf.
        WaterKindShorelinePools[(WaterBodyKind.Sea, PropCategory.Grass)] = SeaSandSurfGrass;
        WaterKindShorelinePools[(WaterBodyKind.Sea, PropCategory.Rocks)] = SeaSandRocksSurf;
        WaterKindShorelinePools[(WaterBodyKind.Sea, PropCategory.Debris)] = SeaSandDebrisSurf;
        WaterKindShorelinePools[(WaterBodyKind.Sea, PropCategory.Trees)] =
            new[] {BushDead01, TreePalm01, TreePalm02};

        // Walks every BiomeId value, so biomes never passed to RegisterBiome still get shoreline
        // pools; each switch's discard arm covers them.
        foreach (BiomeId biome in Enum.GetValues(typeof(BiomeId)))
        {
            // Picks shore trees per biome. Grassland, for example, takes the discard arm and gets
            // BushWild01 and TreeSwampTop.
            PropDef[] seaTrees = biome switch
            {
                BiomeId.Jungle => new[] {TreePalm01, TreePalm02},
                BiomeId.Desert => new[] {TreePalm01, TreePalm02},
                BiomeId.Swamp => new[] {TreeSwampTop, TreeDead02},
                BiomeId.Taiga => new[] {ModularTaigaPine, TaigaPineSapling, TaigaBushBoxwood},
                BiomeId.Snow => new[] {TreePineSnow, BushDead01},
                BiomeId.Forest => new[] {TreeOak01, TreePineGreen, BushWild01},
                _ => new[] {BushWild01, TreeSwampTop}
            };
            // Only Volcanic and Aberration get their own shore grass; every other biome shares
            // reeds, ferns and SeaweedSmall.
            PropDef[] seaGrass = biome switch
            {
                BiomeId.Volcanic => new[] {HellSpearV1, VinesThornsH01},
                BiomeId.Aberration => new[] {ShroomHat01, Polips01, AberrationGrass},
                _ => new[] {SwampReed01, SwampReed02, Fern01, Fern02, SeaweedSmall}
            };
            // Volcanic, Snow and Desert get custom shore rocks; the rest get moss rock, small
            // rock, pebbles and ReefRockBottom.
            PropDef[] seaRocks = biome switch
            {
                BiomeId.Volcanic => new[] {LavaChunkShort, CoalHeap, RockPebbles01},
                BiomeId.Snow => new[] {SnowMound01, IcicleColumn, BoulderLargeSnow},
                BiomeId.Desert => new[] {DesertRockPile, RockPebbles01, ReefRockBottom},
                _ => new[] {MossRock01, RockSmall, RockPebbles01, ReefRockBottom}
            };
            // Forest has no arm here, so its shore debris is the default barnacle, shell, log and
            // barrel set.
            PropDef[] seaDebris = biome switch
            {
                BiomeId.Taiga => new[] {PineChopped, PineStump, Root01, Root02, WoodPile},
                BiomeId.Swamp => new[] {LogWithMoss, Root01, Root02, WoodPile},
                BiomeId.Desert => new[] {ShellsSet03, Barnacles01, DesertPottery, Barrel},
                _ => new[] {Barnacles01, ShellsSet03, LogWithMoss, Barrel, BrokenBarrel}
            };
            // Each call also stores the four arrays joined as the biome's AllBiome shoreline pool.
            RegisterShoreline(biome, seaTrees, seaGrass, seaRocks, seaDebris);
        }

        // Collects each distinct PropDef once, comparing Guid strings with ordinal
        // case-insensitive matching. Several fields above pass the same first string; where that
        // string is the Guid, only whichever copy is reached first survives.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // 128 is only the starting capacity; the list grows as needed.
        var unique = new List<PropDef>(128);
        // Local helper that shares seen and unique with the rest of the constructor. It adds each
        // entry whose Guid has not been seen yet.
        void Add(IEnumerable<PropDef> list)
        {
            foreach (PropDef p in list)
            {
                // HashSet.Add returns false for a Guid already present, so later duplicates,
                // including repeats inside a single pool, are skipped.
                if (!seen.Add(p.Guid))
                    continue;
                unique.Add(p);
            }
        }
        // Which of two same-Guid definitions wins depends on the order these loops visit the
        // tables: biome pools first, then water, shoreline and water-kind shoreline.
        foreach (KeyValuePair<(BiomeId Biome, PropCategory Category), PropDef[]> kv in BiomePools)
            Add(kv.Value);
        foreach (KeyValuePair<PropCategory, PropDef[]> kv in WaterPools)
            Add(kv.Value);
        foreach (KeyValuePair<(BiomeId Biome, PropCategory Category), PropDef[]> kv in ShorelinePools)
            Add(kv.Value);
        foreach (KeyValuePair<(WaterBodyKind WaterKind, PropCategory Category), PropDef[]> kv in WaterKindShorelinePools)
            Add(kv.Value);
        // Must run before the loop that follows; otherwise UnderwaterBedPools would still be empty
        // when walked.
        BuildUnderwaterBedPools();
        foreach (KeyValuePair<(BiomeId Biome, WaterBodyKind WaterKind), PropDef[]> kv in UnderwaterBedPools)
            Add(kv.Value);
        // Same ordering rule: the verge table is filled here, just before it is walked.
        BuildRoadsideVergePools();
        foreach (KeyValuePair<(BiomeId Biome, PropCategory Category), PropDef[]> kv in RoadsideVergePools)
            Add(kv.Value);
        // The road, bridge and stacking pine pieces appear in no table, so they are added
        // directly.
        Add(RoadCutModeratePool);
        Add(RoadCutDeepPool);
        Add(RoadCutAridPool);
        Add(RoadEmbankmentPool);
        Add(RoadEmbankmentStoneOnlyPool);
        Add(AllBridgeStructuralProps);
        Add(AllStackablePineParts);
        AllUniqueProps = unique.ToArray();
    }

    /// <summary>
    /// Builds one shared array per bed type and maps every biome and water kind pair onto one of
    /// them. Many keys therefore share the same array instance.
    /// </summary>
    private static void BuildUnderwaterBedPools()
    {
        PropDef[] riverBed = {
            RockPebbles01, RockSmall, MossRock01, RubblePebbles,
            Fern01, SeaweedSmall, Root01, Root02, LogWithMoss, ClamMedium, ShellsSet03, BonePile01
        };
        PropDef[] streamBed = { RockPebbles01, RockSmall, MossRock01, Fern01, Root02, ClamMedium };
        PropDef[] lakeBed = {
            RockPebbles01, RockSmall, MossRock01, Fern01, SeaweedSmall,
            ShellsSet03, ClamMedium, BlueShell02, Barnacles01, LogWithMoss, Root01, Root03,
            BrokenBarrel, SunkenAnchorSmall, BonePile01
        };
        PropDef[] seaSand = {
            RockPebbles01, RockSmall, MossRock01, SeaweedSmall, SeaweedMedium, SeaweedLarge,
            CoralSmall01, CoralSmall02, ReefRockTop, ReefRockBottom,
            ShellsSet03, ClamMedium, BlueShell02, BlueShell03, StarfishSmall,
            SeaStarfishDecor, Barnacles01, Barnacles02,
            SunkenAnchorSmall, SunkenClamChest, BrokenBarrel, Skeleton01
        };
        PropDef[] volcanicBed = { RockPebbles01, CoalHeap, LavaDebris, RubblePebbles, BonePile01, SkullPile, Skeleton01 };
        PropDef[] snowBed = { RockPebbles01, RockSmall, RubblePebbles, Crystal03, Root02, PineChopped, BonePile01 };
        PropDef[] taigaBed = { RockPebbles01, RockSmall, MossRock01, RubblePebbles, Fern01, PineChopped, Root01, Root02, ClamMedium };
        PropDef[] aberrationBed = { RockPebbles01, Polips01, ShroomHat01, Crystal03, AberrationDecor03, BonePile01, SkullPile };
        PropDef[] swampBed = {
            Fern01, SeaweedSmall, MossRock01, RockPebbles01,
            Root01, Root02, Root03, LogWithMoss, BonePile01, AnimalSkull, Skeleton01
        };
        PropDef[] ruinsBed = {
            RockPebbles01, RubblePebbles, Rubble, RuinsRockpile, MossRock01, Fern01,
            SeaweedSmall, ShellsSet03, BrokenBarrel, SunkenAnchorSmall, Skeleton01
        };

        // Unknown is not in this list; GetUnderwaterBedProps maps it to River before its lookup.
        // Any other kind missing here gets no entry.
        WaterBodyKind[] kinds = {
            WaterBodyKind.Stream, WaterBodyKind.River, WaterBodyKind.Lake, WaterBodyKind.Natural, WaterBodyKind.Sea
        };
        foreach (BiomeId biome in Enum.GetValues(typeof(BiomeId)))
        {
            foreach (WaterBodyKind wk in kinds)
            {
                // Natural counts with Sea as salt water in the arms below.
                bool saltWater = wk == WaterBodyKind.Sea || wk == WaterBodyKind.Natural;
                // Arm order decides the pool. Snow and AncientRuins use seaSand for Sea and
                // Natural, while Taiga and Swamp use it only for Sea. For example, (Taiga,
                // Natural) gives taigaBed but (Snow, Natural) gives seaSand, and (Grassland, Lake)
                // falls through to lakeBed.
                PropDef[] pool = biome switch
                {
                    BiomeId.Volcanic => volcanicBed,
                    BiomeId.Snow => saltWater ? seaSand : snowBed,
                    BiomeId.Taiga => wk == WaterBodyKind.Sea ? seaSand : taigaBed,
                    BiomeId.Aberration => aberrationBed,
                    BiomeId.Swamp => wk == WaterBodyKind.Sea ? seaSand : swampBed,
                    BiomeId.AncientRuins => saltWater ? seaSand : ruinsBed,
                    _ => wk switch
                    {
                        WaterBodyKind.River => riverBed,
                        WaterBodyKind.Stream => streamBed,
                        _ => saltWater ? seaSand : lakeBed
                    }
                };
                UnderwaterBedPools[(biome, wk)] = pool;
            }
        }
    }

    /// <summary>
    /// Stores the four category arrays under the biome and also stores their concatenation as the
    /// AllBiome pool.
    /// </summary>
    private static void RegisterBiome(
        BiomeId biome,
        PropDef[] trees,
        PropDef[] grass,
        PropDef[] rocks,
        PropDef[] debris)
    {
        BiomePools[(biome, PropCategory.Trees)] = trees;
        BiomePools[(biome, PropCategory.Grass)] = grass;
        BiomePools[(biome, PropCategory.Rocks)] = rocks;
        BiomePools[(biome, PropCategory.Debris)] = debris;
        // Concatenates in trees, grass, rocks, debris order without removing repeats. An entry
        // present in two categories would appear twice in AllBiome.
        var all = new List<PropDef>(trees.Length + grass.Length + rocks.Length + debris.Length);
        all.AddRange(trees);
        all.AddRange(grass);
        all.AddRange(rocks);
        all.AddRange(debris);
        BiomePools[(biome, PropCategory.AllBiome)] = all.ToArray();
    }

    /// <summary>
    /// Mirrors RegisterBiome for ShorelinePools, including the concatenated AllBiome entry.
    /// </summary>
    private static void RegisterShoreline(
        BiomeId biome,
        PropDef[] trees,
        PropDef[] grass,
        PropDef[] rocks,
        PropDef[] debris)
    {
        ShorelinePools[(biome, PropCategory.Trees)] = trees;
        ShorelinePools[(biome, PropCategory.Grass)] = grass;
        ShorelinePools[(biome, PropCategory.Rocks)] = rocks;
        ShorelinePools[(biome, PropCategory.Debris)] = debris;
        var all = new List<PropDef>(trees.Length + grass.Length + rocks.Length + debris.Length);
        all.AddRange(trees);
        all.AddRange(grass);
        all.AddRange(rocks);
        all.AddRange(debris);
        ShorelinePools[(biome, PropCategory.AllBiome)] = all.ToArray();
    }

    /// <summary>
    /// Returns the deduplicated array built at the end of the static constructor.
    /// </summary>
    public static IReadOnlyList<PropDef> GetAllUniquePropDefs() => AllUniqueProps;

    /// <summary>
    /// Returns the stored array for the biome and category, or the shared empty array when that
    /// pair was never registered.
    /// </summary>
    public static IReadOnlyList<PropDef> GetPropsForBiome(BiomeId biome, PropCategory category)
    {
        if (!BiomePools.TryGetValue((biome, category), out PropDef[]? props))
            return EmptyProps;
        return props;
    }

    /// <summary>
    /// With no argument this returns the lily set stored under AllBiome. Trees, Rocks and Debris
    /// return the empty array.
    /// </summary>
    public static IReadOnlyList<PropDef> GetWaterProps(PropCategory category = PropCategory.AllBiome)
    {
        if (!WaterPools.TryGetValue(category, out PropDef[]? props))
            return EmptyProps;
        return props;
    }

    /// <summary>
    /// The AllBiome default returns the concatenated shoreline pool.
    /// </summary>
    public static IReadOnlyList<PropDef> GetShorelineProps(
        BiomeId biome,
        PropCategory category = PropCategory.AllBiome)
    {
        if (!ShorelinePools.TryGetValue((biome, category), out PropDef[]? props))
            return EmptyProps;
        return props;
    }

    /// <summary>
    /// Water kind takes priority over biome where a water-kind pool exists. For example, (Forest,
    /// River, Grass) gives the reeds and fern, while (Forest, River, Debris) has no water-kind
    /// entry and falls back to Forest's shoreline debris.
    /// </summary>
    public static IReadOnlyList<PropDef> GetShorelinePropsForWaterKind(
        BiomeId biome,
        WaterBodyKind waterKind,
        PropCategory category)
    {
        // Volcanic and Aberration skip the water-kind pools, so their shores keep the
        // biome-specific set on every kind of water.
        if (biome == BiomeId.Volcanic || biome == BiomeId.Aberration)
            return GetShorelineProps(biome, category);
        if (WaterKindShorelinePools.TryGetValue((waterKind, category), out PropDef[]? kindProps))
            return kindProps;
        return GetShorelineProps(biome, category);
    }

    /// <summary>
    /// Looks up the bed pool for the biome and water kind and returns the empty array when no pool
    /// matches.
    /// </summary>
    public static IReadOnlyList<PropDef> GetUnderwaterBedProps(BiomeId biome, WaterBodyKind waterKind)
    {
        // Unknown is read as River. A call with (Forest, Unknown) therefore returns riverBed.
        WaterBodyKind wk = waterKind == WaterBodyKind.Unknown ? WaterBodyKind.River : waterKind;
        if (!UnderwaterBedPools.TryGetValue((biome, wk), out PropDef[]? props))
            return EmptyProps;
        return props;
    }

    /// <summary>
    /// Fills five verge entries for every BiomeId value. Grassland and any other biome without a
    /// case take the default arm.
    /// </summary>
    private static void BuildRoadsideVergePools()
    {
        foreach (BiomeId biome in Enum.GetValues(typeof(BiomeId)))
        {
            PropDef[] trees;
            PropDef[] grass;
            PropDef[] rocks;
            PropDef[] debris;

            // Each case assigns all four locals before the break, which the compiler requires
            // because they are read below.
            switch (biome)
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
                // The default arm serves Grassland and any BiomeId without its own case.
                default:
                    trees = new[] { BushBerry01, BushReg01, BushBoxwood01, BushMedium };
                    grass = new[] { PlumeriaFlower, BrushRose01, CherryPetals01, Fern01, Fern02 };
                    rocks = new[] { RockPebbles01, RockSmall, MossRock01 };
                    debris = new[] { Root02, RubblePebbles };
                    break;
            }

            // The verge tables store the same four categories plus an AllBiome concatenation, as
            // RegisterBiome does.
            RoadsideVergePools[(biome, PropCategory.Trees)] = trees;
            RoadsideVergePools[(biome, PropCategory.Grass)] = grass;
            RoadsideVergePools[(biome, PropCategory.Rocks)] = rocks;
            RoadsideVergePools[(biome, PropCategory.Debris)] = debris;
            var all = new List<PropDef>(trees.Length + grass.Length + rocks.Length + debris.Length);
            all.AddRange(trees);
            all.AddRange(grass);
            all.AddRange(rocks);
            all.AddRange(debris);
            RoadsideVergePools[(biome, PropCategory.AllBiome)] = all.ToArray();
        }
    }

    /// <summary>
    /// The switch arms run top to bottom, so the first arm whose condition holds decides, and biome
    /// matters only for trees. For example, Trees at distance 1.5 return nothing, Desert trees at 3
    /// return the palms, and sea rocks at 2.6 are surf but at 2.7 are dry.
    /// </summary>
    public static IReadOnlyList<PropDef> GetSandyBeachProps(
        WaterBodyKind waterKind,
        BiomeId biome,
        float shoreDistance,
        PropCategory category)
    {
        // Only Sea counts as sea here; Natural, Lake, River and Stream all take the fresh-water
        // arms.
        bool sea = waterKind == WaterBodyKind.Sea;
        bool tropical = biome == BiomeId.Jungle || biome == BiomeId.Desert;
        // A NaN distance fails every comparison. It therefore yields beach trees, dry rocks, no
        // grass, and dry sea debris or fresh debris.
        return category switch
        {
            PropCategory.Trees when shoreDistance < 2f => EmptyProps,
            PropCategory.Trees when tropical => TropicalBeachTrees,
            PropCategory.Trees => TemperateBeachScrub,
            PropCategory.Rocks when sea && shoreDistance <= 2.6f => SeaSandRocksSurf,
            PropCategory.Rocks => SeaSandRocksDry,
            PropCategory.Grass when sea && shoreDistance <= 3.2f => SeaSandSurfGrass,
            PropCategory.Grass when !sea && shoreDistance <= 1.85f => FreshSandEdgeGrass,
            PropCategory.Grass => EmptyProps,
            PropCategory.Debris when sea && shoreDistance <= 3f => SeaSandDebrisSurf,
            PropCategory.Debris when sea => SeaSandDebrisDry,
            PropCategory.Debris => FreshSandDebris,
            _ when sea => SeaSandDebrisSurf,
            _ => FreshSandDebris
        };
    }

    /// <summary>
    /// Returns the verge pool for the biome and category, or the empty array when nothing was
    /// stored for them.
    /// </summary>
    public static IReadOnlyList<PropDef> GetRoadsideVergeProps(BiomeId biome, PropCategory category)
    {
        if (!RoadsideVergePools.TryGetValue((biome, category), out PropDef[]? props))
            return EmptyProps;
        return props;
    }

    /// <summary>
    /// deepCut matters only for biomes other than Volcanic, Aberration and Desert.
    /// </summary>
    public static IReadOnlyList<PropDef> GetRoadCutRetainingProps(BiomeId biome, bool deepCut)
    {
        if (biome == BiomeId.Volcanic || biome == BiomeId.Aberration)
            return RoadEmbankmentStoneOnlyPool;
        if (biome == BiomeId.Desert)
            return RoadCutAridPool;
        return deepCut ? RoadCutDeepPool : RoadCutModeratePool;
    }

    /// <summary>
    /// Volcanic and Aberration embankments get the stone-only pool. Every other biome gets the
    /// bollard, rope guard, rockpile and stake set.
    /// </summary>
    public static IReadOnlyList<PropDef> GetRoadEmbankmentGuardProps(BiomeId biome)
    {
        if (biome == BiomeId.Volcanic || biome == BiomeId.Aberration)
            return RoadEmbankmentStoneOnlyPool;
        return RoadEmbankmentPool;
    }

    /// <summary>
    /// Passes an English and a Russian label to Loc.Tr for each category. Any value without an arm
    /// falls back to the enum name.
    /// </summary>
    public static string GetCategoryNameRu(PropCategory category)
    {
        return category switch
        {
            PropCategory.AllBiome => Loc.Tr("All Biome Details", "Весь декор биома"),
            PropCategory.Trees => Loc.Tr("Trees & Bushes", "Деревья и кусты"),
            PropCategory.Grass => Loc.Tr("Grass & Flora", "Трава и флора"),
            PropCategory.Rocks => Loc.Tr("Rocks & Boulders", "Камни и валуны"),
            PropCategory.Debris => Loc.Tr("Logs & Debris", "Коряги и мусор"),
            _ => category.ToString()
        };
    }

    /// <summary>
    /// Short labels for the same categories, with the same enum-name fallback.
    /// </summary>
    public static string GetCategoryShortNameRu(PropCategory category)
    {
        return category switch
        {
            PropCategory.AllBiome => Loc.Tr("Auto", "Авто"),
            PropCategory.Trees => Loc.Tr("Trees", "Деревья"),
            PropCategory.Grass => Loc.Tr("Flora", "Флора"),
            PropCategory.Rocks => Loc.Tr("Rocks", "Камни"),
            PropCategory.Debris => Loc.Tr("Debris", "Декор"),
            _ => category.ToString()
        };
    }

    /// <summary>
    /// Fixed RGB preview colours, one per category. AllBiome and any unlisted value share the same
    /// green, 74, 152, 88.
    /// </summary>
    public static RgbColor GetCategoryPreviewColor(PropCategory category)
    {
        return category switch
        {
            PropCategory.Trees => new RgbColor(26, 98, 42),
            PropCategory.Grass => new RgbColor(112, 192, 82),
            PropCategory.Rocks => new RgbColor(124, 130, 142),
            PropCategory.Debris => new RgbColor(156, 108, 62),
            PropCategory.AllBiome => new RgbColor(74, 152, 88),
            _ => new RgbColor(74, 152, 88)
        };
    }
}
