/*
 * Holds fixed tile data for eleven biomes, plus shared shoreline, underwater-bed and road-slope
 * tiles, and picks one 2x2 tile per map cell from it. SelectTileForBiome draws from a biome's own
 * pool. Each tile's weight is damped when the cell's elevation falls outside that tile's window,
 * and a noise value then walks the running sum of the weights. TrySelectShorelineTile,
 * SelectUnderwaterBedTile and TrySelectRoadEarthworkTile choose among the shared tiles by biome,
 * water kind, distance, depth and slope, using noise and dither inputs as thresholds. The two Try
 * methods return null when no such tile applies. All state is static, read-only and built once at
 * type initialization, so every method depends only on its arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TSTerrainGenerator.Core;

/// <summary>Built-in biome summaries and per-biome 2×2 tile pools (localized Catalog replacement).</summary>
public static class BiomeCatalog
{
    /// <summary>
    /// Matches the eleven entries in AllBiomeDefs; IsValidBiomeId uses it as the exclusive upper
    /// bound for raw ids.
    /// </summary>
    public const int BiomeCount = 11;

    /// <summary>
    /// Accepts raw values 0 through 10 and rejects negatives and anything from 11 up; it checks
    /// only the numeric range and never consults ById.
    /// </summary>
    public static bool IsValidBiomeId(int rawId) => rawId >= 0 && rawId < BiomeCount;
    /// <summary>
    /// The only tile built with isWaterTile set. Like the shared tiles below it, it passes 1f, 0f,
    /// 1f, so the minElevationNorm and maxElevationNorm positions hold 0 and 1 and its elevation
    /// window spans the whole range.
    /// </summary>
    public static readonly SurfaceTile2x2Def WaterTile2x2 = new SurfaceTile2x2Def(
        "798bcc88-cb34-49e6-8a9a-ee98c5721467", "tempWater2x2", "Water (2x2)", "Вода (2x2)",
        BiomeId.Swamp, 1f, 0f, 1f,
        new RgbColor(52, 128, 198), isWaterTile: true);

    /// <summary>
    /// Shared shoreline and bed tiles. Each reuses the asset id and asset name of a biome pool tile
    /// under its own display name; ShoreSandSoft, for example, carries the same id as the desert
    /// pool's sand entry. The BiomeId they carry does not limit where they appear, because the
    /// selection methods below return them for other biomes too.
    /// </summary>
    public static readonly SurfaceTile2x2Def ShoreSandSoft = new SurfaceTile2x2Def(
        "4bfbdf17-8c93-48b2-adf8-f2ab39135e0b", "Desert Ground 01", "Coastal Sand (2x2)", "Прибрежный песок (2x2)",
        BiomeId.Desert, 1f, 0f, 1f, new RgbColor(214, 182, 114));

    public static readonly SurfaceTile2x2Def ShoreSandDamp = new SurfaceTile2x2Def(
        "f4fbf14e-df4d-4442-9dc6-c230e83ca495", "Desert Ground Dry 01", "Damp River Sand (2x2)", "Влажный речной песок (2x2)",
        BiomeId.Desert, 1f, 0f, 1f, new RgbColor(192, 154, 92));

    public static readonly SurfaceTile2x2Def ShoreGravelPebble = new SurfaceTile2x2Def(
        "34596a94-234d-4348-8cd1-dc6e468c190f", "burrow_floor_2x2_01", "River Gravel & Soil (2x2)", "Речная галька и грунт (2x2)",
        BiomeId.RockyHighlands, 1f, 0f, 1f, new RgbColor(146, 128, 102));

    public static readonly SurfaceTile2x2Def ShoreDampEarth = new SurfaceTile2x2Def(
        "d52cfe32-67b6-4717-a2cf-e59a44822f17", "Tilled Earth", "Shoreline Soil (2x2)", "Прибрежная земля (2x2)",
        BiomeId.Grassland, 1f, 0f, 1f, new RgbColor(120, 94, 64));

    public static readonly SurfaceTile2x2Def ShoreSparseGrass = new SurfaceTile2x2Def(
        "3911d10d-142b-4f33-9fea-5d3a10c53781", "Grass - Sparse", "Shoreline Grass (2x2)", "Прибрежная трава (2x2)",
        BiomeId.Grassland, 1f, 0f, 1f, new RgbColor(114, 160, 80));

    public static readonly SurfaceTile2x2Def ShoreWetMudMoss = new SurfaceTile2x2Def(
        "126e3c30-8188-4bd0-9288-493ea00679c3", "Swamp floor 2x2", "Wet Muddy Bank (2x2)", "Влажный илистый берег (2x2)",
        BiomeId.Swamp, 1f, 0f, 1f, new RgbColor(78, 108, 72));

    public static readonly SurfaceTile2x2Def ShorePuddleEdge = new SurfaceTile2x2Def(
        "cc35e061-a0ff-49be-a512-abcf0148aec2", "Swamp floor 2x2 puddle", "Puddled Shallows (2x2)", "Отмель с лужей (2x2)",
        BiomeId.Swamp, 1f, 0f, 1f, new RgbColor(66, 104, 84));

    public static readonly SurfaceTile2x2Def ShoreMarshPuddles = new SurfaceTile2x2Def(
        "4b6a7bf2-d68d-420f-b4f5-5d548a6c98d8", "Swamp floor 2x2 puddles", "Flooded Marsh Bank (2x2)", "Затопленная отмель (2x2)",
        BiomeId.Swamp, 1f, 0f, 1f, new RgbColor(56, 98, 94));

    public static readonly SurfaceTile2x2Def ShoreRiverRock = new SurfaceTile2x2Def(
        "b83392b1-8833-43c9-a97f-2ac3df659e66", "Cave Floor - Rock 01", "Coastal Bedrock (2x2)", "Береговая скала (2x2)",
        BiomeId.RockyHighlands, 1f, 0f, 1f, new RgbColor(132, 138, 148));

    public static readonly SurfaceTile2x2Def ShoreDarkSlate = new SurfaceTile2x2Def(
        "0fc0a09b-35fa-4d8f-9397-3639f4404b8a", "bg_floor_2x2_01", "River Slate (2x2)", "Речной сланец (2x2)",
        BiomeId.RockyHighlands, 1f, 0f, 1f, new RgbColor(108, 114, 126));

    public static readonly SurfaceTile2x2Def ShoreMossyStone = new SurfaceTile2x2Def(
        "bdd9483a-3d7c-4f06-bfdd-145765045c0d", "Dungeon Floor 02", "Mossy Shore Stone (2x2)", "Мшистый береговой камень (2x2)",
        BiomeId.AncientRuins, 1f, 0f, 1f, new RgbColor(120, 128, 108));

    public static readonly SurfaceTile2x2Def ShoreVolcanicAsh = new SurfaceTile2x2Def(
        "2543019f-5c19-48d4-8c09-add6703e801e", "Lava floor 2x2 ashes", "Ash Shore (2x2)", "Пепельный берег (2x2)",
        BiomeId.Volcanic, 1f, 0f, 1f, new RgbColor(74, 70, 76));

    public static readonly SurfaceTile2x2Def ShoreAberrationStone = new SurfaceTile2x2Def(
        "83d57322-6c7f-49d6-8e5e-7ab4a63ef096", "Aberration Floor 2x2 (Stone)", "Corrupted Shore (2x2)", "Искажённый берег (2x2)",
        BiomeId.Aberration, 1f, 0f, 1f, new RgbColor(114, 70, 144));

    /// <summary>
    /// Slope tiles that only TrySelectRoadEarthworkTile returns, except RoadSlopeSandstone, which
    /// TrySelectShorelineTile also returns for desert sea cliffs.
    /// </summary>
    public static readonly SurfaceTile2x2Def RoadSlopeMasonryStone = new SurfaceTile2x2Def(
        "074f33e5-bf55-47cc-802a-11542f510e5e", "Castle Ruins floor stone 2x2", "Stone Slope Revetment (2x2)",
        "Каменное укрепление откоса (2x2)",
        BiomeId.AncientRuins, 1f, 0f, 1f, new RgbColor(148, 142, 126));

    public static readonly SurfaceTile2x2Def RoadSlopeAshlarStone = new SurfaceTile2x2Def(
        "6f3d2d32-f1bb-429b-b50b-2dc8d235f2d8", "Moorgoth Medieval Floor 01", "Dressed Slope Masonry (2x2)",
        "Подпорная кладка откоса (2x2)",
        BiomeId.RockyHighlands, 1f, 0f, 1f, new RgbColor(138, 142, 150));

    public static readonly SurfaceTile2x2Def RoadSlopeSandstone = new SurfaceTile2x2Def(
        "ed6a96ab-857f-4ea2-ae2c-490f0da92533", "Desert stone floor 02", "Sandstone Slope Revetment (2x2)",
        "Укрепление откоса песчаником (2x2)",
        BiomeId.Desert, 1f, 0f, 1f, new RgbColor(182, 140, 82));

    /// <summary>
    /// Order matters here: entry 0, the meadow biome, is the fallback for unknown ids in GetBiome
    /// and for an empty pool in SelectTileForBiome. Each entry pairs English and Russian names and
    /// descriptions with a color, three biome-level numbers and a tile pool. The same asset id can
    /// sit in several pools under different display names, as the tilled-earth id does in the
    /// meadow, forest and taiga pools. The named minElevationNorm and maxElevationNorm values set
    /// the window SelectTileForBiome uses to damp a tile.
    /// </summary>
    private static readonly BiomeDefinition[] AllBiomeDefs =
    {
        new BiomeDefinition(
            BiomeId.Grassland, "Meadows & Plains", "Meadows",
            "Lush and sparse meadow grass with patches of loose earth (2x2).",
            "Луга и Равнины", "Луга",
            "Сочная и редкая трава с проплешинами рыхлой земли (2x2).",
            new RgbColor(86, 168, 82), 0.55f, 0.52f, 0.35f,
            new[]
            {
                new SurfaceTile2x2Def(
                    "01c3a210-94fb-449f-8c47-993eda3e7126", "Grass - Lush", "Lush Grass (2x2)", "Густая трава (2x2)",
                    BiomeId.Grassland, 0.56f, minElevationNorm: 0f, maxElevationNorm: 0.85f,
                    new RgbColor(78, 164, 76)),
                new SurfaceTile2x2Def(
                    "3911d10d-142b-4f33-9fea-5d3a10c53781", "Grass - Sparse", "Sparse Grass (2x2)", "Редкая трава (2x2)",
                    BiomeId.Grassland, 0.32f, minElevationNorm: 0.2f, maxElevationNorm: 1f,
                    new RgbColor(112, 162, 78)),
                new SurfaceTile2x2Def(
                    "d52cfe32-67b6-4717-a2cf-e59a44822f17", "Tilled Earth", "Loose Earth (2x2)", "Рыхлая земля (2x2)",
                    BiomeId.Grassland, 0.12f, minElevationNorm: 0f, maxElevationNorm: 0.7f,
                    new RgbColor(124, 98, 66)),
            }),

        new BiomeDefinition(
            BiomeId.Forest, "Woodland Forest", "Forest",
            "Woodland turf, forest floor litter, damp moss, and earth clearings (2x2).",
            "Лес", "Лес",
            "Тёмная лесная подстилка, густой травяной покров, влажный мох и земляные проталины (2x2).",
            new RgbColor(34, 98, 52), 0.44f, 0.68f, 0.46f,
            new[]
            {
                new SurfaceTile2x2Def(
                    "01c3a210-94fb-449f-8c47-993eda3e7126", "Grass - Lush", "Forest Turf (2x2)", "Лесная трава (2x2)",
                    BiomeId.Forest, 0.64f, 0f, 1f, new RgbColor(48, 118, 56)),
                new SurfaceTile2x2Def(
                    "2a50b735-3621-4880-9e88-11a6fff656c2", "Jungle floor 2x2 01", "Forest Litter (2x2)", "Лесная подстилка (2x2)",
                    BiomeId.Forest, 0.2f, 0f, 1f, new RgbColor(36, 102, 52)),
                new SurfaceTile2x2Def(
                    "126e3c30-8188-4bd0-9288-493ea00679c3", "Swamp floor 2x2", "Damp Mossy Soil (2x2)", "Влажный мшистый грунт (2x2)",
                    BiomeId.Forest, 0.08f, 0f, 0.45f, new RgbColor(56, 86, 52)),
                new SurfaceTile2x2Def(
                    "d52cfe32-67b6-4717-a2cf-e59a44822f17", "Tilled Earth", "Forest Soil (2x2)", "Лесная земля (2x2)",
                    BiomeId.Forest, 0.08f, 0f, 0.55f, new RgbColor(102, 80, 54)),
            }),

        new BiomeDefinition(
            BiomeId.Taiga, "Boreal Taiga", "Taiga",
            "Dense dark conifer forest with tall modular pines, mossy soil, needles, and northern slate (2x2).",
            "Хвойная Тайга", "Тайга",
            "Густой тёмный хвойный бор: высокие модульные ели и сосны, тёмный мшистый грунт, хвоя и сланец (2x2).",
            new RgbColor(20, 68, 52), 0.26f, 0.66f, 0.56f,
            new[]
            {
                new SurfaceTile2x2Def(
                    "126e3c30-8188-4bd0-9288-493ea00679c3", "Swamp floor 2x2", "Dark Mossy Ground (2x2)", "Тёмный мшистый грунт (2x2)",
                    BiomeId.Taiga, 0.4f, 0f, 1f, new RgbColor(28, 58, 44)),
                new SurfaceTile2x2Def(
                    "231d8abb-9fa5-4e49-92e1-bd38f0bcf9b5", "Jungle floor 2x2 03", "Conifer Needle Bed (2x2)", "Хвойная подстилка (2x2)",
                    BiomeId.Taiga, 0.28f, 0f, 0.92f, new RgbColor(22, 66, 48)),
                new SurfaceTile2x2Def(
                    "d52cfe32-67b6-4717-a2cf-e59a44822f17", "Tilled Earth", "Dark Taiga Soil (2x2)", "Тёмная таёжная почва (2x2)",
                    BiomeId.Taiga, 0.16f, 0f, 0.85f, new RgbColor(68, 52, 38)),
                new SurfaceTile2x2Def(
                    "0fc0a09b-35fa-4d8f-9397-3639f4404b8a", "bg_floor_2x2_01", "Northern Slate (2x2)", "Северный тёмный сланец (2x2)",
                    BiomeId.Taiga, 0.11f, 0.48f, 1f, new RgbColor(66, 72, 82)),
                new SurfaceTile2x2Def(
                    "cc35e061-a0ff-49be-a512-abcf0148aec2", "Swamp floor 2x2 puddle", "Mossy Hollow (2x2)", "Таёжная мшистая низина (2x2)",
                    BiomeId.Taiga, 0.05f, 0f, 0.32f, new RgbColor(34, 64, 58)),
            }),

        new BiomeDefinition(
            BiomeId.Jungle, "Tropical Jungle", "Jungle",
            "Lush tropical foliage, mossy rainforest floor, and overgrown temple stone (2x2).",
            "Джунгли и Лес", "Джунгли",
            "Густая тропическая листва, мшистая лесная подстилка и заросшие плиты (2x2).",
            new RgbColor(44, 134, 68), 0.78f, 0.85f, 0.38f,
            new[]
            {
                new SurfaceTile2x2Def(
                    "2a50b735-3621-4880-9e88-11a6fff656c2", "Jungle floor 2x2 01", "Jungle Foliage 1 (2x2)", "Джунгли: листва 1 (2x2)",
                    BiomeId.Jungle, 0.36f, 0f, 1f, new RgbColor(40, 130, 64)),
                new SurfaceTile2x2Def(
                    "5463a50a-4b72-48f4-af5e-ebe46b60e260", "Jungle floor 2x2 02", "Jungle Foliage 2 (2x2)", "Джунгли: листва 2 (2x2)",
                    BiomeId.Jungle, 0.34f, 0f, 1f, new RgbColor(52, 142, 74)),
                new SurfaceTile2x2Def(
                    "231d8abb-9fa5-4e49-92e1-bd38f0bcf9b5", "Jungle floor 2x2 03", "Jungle Foliage 3 (2x2)", "Джунгли: листва 3 (2x2)",
                    BiomeId.Jungle, 0.22f, 0f, 1f, new RgbColor(36, 118, 56)),
                new SurfaceTile2x2Def(
                    "d6377daf-7ece-406d-80be-676bc626577c", "Jungle floor 2x2 (Temple)", "Overgrown Temple Stone (2x2)", "Заросший камень джунглей (2x2)",
                    BiomeId.Jungle, 0.08f, 0.45f, 1f, new RgbColor(74, 128, 78)),
            }),

        new BiomeDefinition(
            BiomeId.Desert, "Desert & Dunes", "Desert",
            "Wind-swept sand dunes, parched desert earth, and weathered sandstone (2x2).",
            "Пустыня и Барханы", "Пустыня",
            "Песчаные дюны, потрескавшаяся сухая земля и выветренный песчаник (2x2).",
            new RgbColor(216, 174, 96), 0.9f, 0.12f, 0.35f,
            new[]
            {
                new SurfaceTile2x2Def(
                    "4bfbdf17-8c93-48b2-adf8-f2ab39135e0b", "Desert Ground 01", "Desert Sand (2x2)", "Песок пустыни (2x2)",
                    BiomeId.Desert, 0.48f, 0f, 1f, new RgbColor(222, 182, 102)),
                new SurfaceTile2x2Def(
                    "f4fbf14e-df4d-4442-9dc6-c230e83ca495", "Desert Ground Dry 01", "Dry Desert Soil (2x2)", "Сухая пустынная почва (2x2)",
                    BiomeId.Desert, 0.32f, 0f, 0.9f, new RgbColor(204, 158, 86)),
                new SurfaceTile2x2Def(
                    "9536a8fb-ab44-4b73-a430-6d17fd6316d4", "Desert floor 02", "Hardpan Sandstone (2x2)", "Плотный песчаник (2x2)",
                    BiomeId.Desert, 0.12f, 0.35f, 1f, new RgbColor(192, 146, 80)),
                new SurfaceTile2x2Def(
                    "ed6a96ab-857f-4ea2-ae2c-490f0da92533", "Desert stone floor 02", "Rocky Sandstone (2x2)", "Каменистый песчаник (2x2)",
                    BiomeId.Desert, 0.08f, 0.55f, 1f, new RgbColor(178, 134, 76)),
            }),

        new BiomeDefinition(
            BiomeId.Snow, "Snowy Tundra", "Snow",
            "Snow-covered tundra plains and frozen rocky outcrops along high peaks (2x2).",
            "Снежная Тундра", "Снег",
            "Заснеженные равнины и промёрзшие скальные выступы на вершинах (2x2).",
            new RgbColor(220, 232, 246), 0.12f, 0.55f, 0.75f,
            new[]
            {
                new SurfaceTile2x2Def(
                    "4b31606e-f19b-4923-8aea-306826b7e13b", "Snow Ground 02", "Snowpack (2x2)", "Снежный покров (2x2)",
                    BiomeId.Snow, 0.82f, 0f, 1f, new RgbColor(226, 236, 248)),
                new SurfaceTile2x2Def(
                    "b83392b1-8833-43c9-a97f-2ac3df659e66", "Cave Floor - Rock 01", "Frost Rock (2x2)", "Морозная скала (2x2)",
                    BiomeId.Snow, 0.18f, 0.62f, 1f, new RgbColor(156, 168, 184)),
            }),

        new BiomeDefinition(
            BiomeId.Swamp, "Swamp & Mire", "Swamp",
            "Sodden bog soil, mossy mud, and shallow marsh puddles in lowlands (2x2).",
            "Болото и Топь", "Болото",
            "Вязкая трясина, мшистая грязь и болотные лужи в низинах (2x2).",
            new RgbColor(74, 108, 72), 0.62f, 0.92f, 0.18f,
            new[]
            {
                new SurfaceTile2x2Def(
                    "126e3c30-8188-4bd0-9288-493ea00679c3", "Swamp floor 2x2", "Swamp Soil (2x2)", "Болотная почва (2x2)",
                    BiomeId.Swamp, 0.46f, 0.15f, 1f, new RgbColor(82, 112, 74)),
                new SurfaceTile2x2Def(
                    "cc35e061-a0ff-49be-a512-abcf0148aec2", "Swamp floor 2x2 puddle", "Swamp Puddle (2x2)", "Болото с лужей (2x2)",
                    BiomeId.Swamp, 0.30f, 0f, 0.70f, new RgbColor(68, 104, 82)),
                new SurfaceTile2x2Def(
                    "4b6a7bf2-d68d-420f-b4f5-5d548a6c98d8", "Swamp floor 2x2 puddles", "Waterlogged Mire (2x2)", "Топь с водой (2x2)",
                    BiomeId.Swamp, 0.24f, 0f, 0.48f, new RgbColor(58, 98, 92)),
            }),

        new BiomeDefinition(
            BiomeId.RockyHighlands, "Rocky Highlands", "Highlands",
            "Craggy bedrock, mountain slate slabs, and stony highland soil (2x2).",
            "Скалы и Нагорье", "Скалы",
            "Каменистая порода, горный сланец, подземные плиты и грунт (2x2).",
            new RgbColor(128, 134, 144), 0.35f, 0.35f, 0.82f,
            new[]
            {
                new SurfaceTile2x2Def(
                    "b83392b1-8833-43c9-a97f-2ac3df659e66", "Cave Floor - Rock 01", "Bedrock (2x2)", "Скальная порода (2x2)",
                    BiomeId.RockyHighlands, 0.44f, 0f, 1f, new RgbColor(134, 140, 150)),
                new SurfaceTile2x2Def(
                    "0fc0a09b-35fa-4d8f-9397-3639f4404b8a", "bg_floor_2x2_01", "Dark Slate 1 (2x2)", "Тёмный сланец 1 (2x2)",
                    BiomeId.RockyHighlands, 0.24f, 0.2f, 1f, new RgbColor(112, 118, 130)),
                new SurfaceTile2x2Def(
                    "354701ef-e436-4494-812c-2efd268f057f", "bg_floor_2x2_02", "Dark Slate 2 (2x2)", "Тёмный сланец 2 (2x2)",
                    BiomeId.RockyHighlands, 0.18f, 0.25f, 1f, new RgbColor(102, 108, 122)),
                new SurfaceTile2x2Def(
                    "34596a94-234d-4348-8cd1-dc6e468c190f", "burrow_floor_2x2_01", "Stony Soil (2x2)", "Каменистый грунт (2x2)",
                    BiomeId.RockyHighlands, 0.14f, 0f, 0.65f, new RgbColor(142, 126, 104)),
            }),

        new BiomeDefinition(
            BiomeId.Volcanic, "Volcanic & Lava", "Volcanic",
            "Volcanic ash, black basalt, and glowing molten lava fissures in low basins (2x2).",
            "Вулкан и Лава", "Вулкан",
            "Вулканический пепел, базальт и раскалённые лавовые разломы в низинах (2x2).",
            new RgbColor(196, 78, 44), 0.96f, 0.05f, 0.68f,
            new[]
            {
                new SurfaceTile2x2Def(
                    "2543019f-5c19-48d4-8c09-add6703e801e", "Lava floor 2x2 ashes", "Volcanic Ash (2x2)", "Вулканический пепел (2x2)",
                    BiomeId.Volcanic, 0.62f, 0.12f, 1f, new RgbColor(76, 72, 78)),
                new SurfaceTile2x2Def(
                    "2714a101-a137-4b40-b897-7ecd7878725d", "Lava floor 2x2 hot", "Molten Lava (2x2)", "Раскалённая лава (2x2)",
                    BiomeId.Volcanic, 0.24f, 0f, 0.45f, new RgbColor(228, 92, 36)),
                new SurfaceTile2x2Def(
                    "0fc0a09b-35fa-4d8f-9397-3639f4404b8a", "bg_floor_2x2_01", "Black Basalt (2x2)", "Чёрный базальт (2x2)",
                    BiomeId.Volcanic, 0.14f, 0.4f, 1f, new RgbColor(62, 60, 68)),
            }),

        new BiomeDefinition(
            BiomeId.AncientRuins, "Ancient Ruins", "Ruins",
            "Weathered castle masonry, cracked flagstones, and moss-grown dungeon stone (2x2).",
            "Древние Руины", "Руины",
            "Разрушенная каменная кладка замков, потрескавшиеся плиты и мшистый камень (2x2).",
            new RgbColor(148, 142, 126), 0.5f, 0.45f, 0.5f,
            new[]
            {
                new SurfaceTile2x2Def(
                    "8c1eaebe-c5a5-44d6-86bd-154ce9dd811d", "Castle Ruins Floor 01", "Ruins Stone 1 (2x2)", "Камень руин 1 (2x2)",
                    BiomeId.AncientRuins, 0.34f, 0f, 1f, new RgbColor(152, 146, 132)),
                new SurfaceTile2x2Def(
                    "074f33e5-bf55-47cc-802a-11542f510e5e", "Castle Ruins floor stone 2x2", "Ruins Stone 2 (2x2)", "Камень руин 2 (2x2)",
                    BiomeId.AncientRuins, 0.30f, 0f, 1f, new RgbColor(138, 134, 122)),
                new SurfaceTile2x2Def(
                    "bdd9483a-3d7c-4f06-bfdd-145765045c0d", "Dungeon Floor 02", "Mossy Flagstone (2x2)", "Мшистая плита (2x2)",
                    BiomeId.AncientRuins, 0.20f, 0f, 0.75f, new RgbColor(124, 128, 108)),
                new SurfaceTile2x2Def(
                    "4c65150a-2e46-41cf-99ef-191d31d968e0", "Dungeon Floor - Cracked", "Cracked Flagstone (2x2)", "Треснувшая плита (2x2)",
                    BiomeId.AncientRuins, 0.16f, 0f, 1f, new RgbColor(116, 114, 104)),
            }),

        new BiomeDefinition(
            BiomeId.Aberration, "Aberrant Lands", "Aberration",
            "Eldritch dark stone and organic Far Realm tendrils (2x2).",
            "Искажённые Земли", "Искажение",
            "Потусторонний тёмный камень и органические щупальца Дальнего Предела (2x2).",
            new RgbColor(136, 78, 168), 0.25f, 0.75f, 0.6f,
            new[]
            {
                new SurfaceTile2x2Def(
                    "83d57322-6c7f-49d6-8e5e-7ab4a63ef096", "Aberration Floor 2x2 (Stone)", "Aberrant Stone (2x2)", "Искажённый камень (2x2)",
                    BiomeId.Aberration, 0.50f, 0f, 1f, new RgbColor(118, 72, 148)),
                new SurfaceTile2x2Def(
                    "b21b9c79-9e15-49b5-aa04-fffe6148909d", "Aberration Floor 2x2 (Tentacles A)", "Biomass A (2x2)", "Искажение: биомасса А (2x2)",
                    BiomeId.Aberration, 0.26f, 0f, 0.85f, new RgbColor(144, 82, 174)),
                new SurfaceTile2x2Def(
                    "6841fe84-efcf-41fc-96d8-742b4e2f7c81", "Aberration Floor 2x2 (Tentacles B)", "Biomass B (2x2)", "Искажение: биомасса Б (2x2)",
                    BiomeId.Aberration, 0.24f, 0f, 0.85f, new RgbColor(156, 88, 184)),
            }),
    };

    /// <summary>
    /// Static fields initialize in textual order, so this lookup must stay below AllBiomeDefs;
    /// placed above it, ToDictionary would run on a null array and type initialization would fail.
    /// ToDictionary also throws on a repeated key, so each BiomeId may appear only once in the
    /// table.
    /// </summary>
    private static readonly Dictionary<BiomeId, BiomeDefinition> ById = AllBiomeDefs.ToDictionary(
        static b => b.Id,
        static b => b);

    /// <summary>
    /// Returns the table array itself, in table order, typed as a read-only list with no copy made.
    /// </summary>
    public static IReadOnlyList<BiomeDefinition> AllBiomes => AllBiomeDefs;

    public static BiomeDefinition GetBiome(BiomeId id)
    {
        // Unknown ids, including integers cast to BiomeId outside the defined set, get the first
        // table entry instead of an exception, so callers always receive a biome.
        return ById.TryGetValue(id, out var def) ? def : AllBiomeDefs[0];
    }

    /// <summary>
    /// Weighted, repeatable draw: the same biome, elevation and noise always give the same tile.
    /// Weights are damped for tiles whose elevation window the clamped elevation misses, then
    /// microNoise01 scaled by the total selects the tile whose cumulative slice contains it.
    /// </summary>
    public static SurfaceTile2x2Def SelectTileForBiome(BiomeId biomeId, float elevationNorm01, float microNoise01)
    {
        var biome = GetBiome(biomeId);
        IReadOnlyList<SurfaceTile2x2Def> tiles = biome.Tiles;
        // Covers a pool left null or empty by returning the first tile of the first biome, so this
        // path never yields null.
        if (tiles == null || tiles.Count == 0)
            return AllBiomeDefs[0].Tiles[0];

        // A one-tile pool skips scoring; the draw could only pick that tile anyway.
        if (tiles.Count == 1)
            return tiles[0];

        // Elevation is clamped before it is compared with the windows, so an input of 1.3 scores
        // exactly like 1.
        float e = PerlinNoise2D.Clamp01(elevationNorm01);
        float total = 0f;
        var scored = new float[tiles.Count];

        for (int i = 0; i < tiles.Count; i++)
        {
            var tile = tiles[i];
            float w = tile.Weight;
            // Below the window the weight fades linearly over 0.2 of elevation and then holds at 8
            // percent. The taiga slate tile, with a minimum of 0.48, keeps half its weight at e =
            // 0.38, because dist is 0.5, and keeps 0.08 of it at e = 0.28 or lower. Out-of-range
            // tiles become rare but are never excluded.
            if (e < tile.MinElevationNorm)
            {
                float dist = (tile.MinElevationNorm - e) / 0.2f;
                w *= Math.Max(0.08f, 1f - PerlinNoise2D.Clamp01(dist));
            }
            else if (e > tile.MaxElevationNorm)
            {
                // Same fade above the window: the meadow loose-earth tile, with a maximum of 0.7,
                // gets dist 0.5 at e = 0.8 and keeps half its weight.
                float dist = (e - tile.MaxElevationNorm) / 0.2f;
                w *= Math.Max(0.08f, 1f - PerlinNoise2D.Clamp01(dist));
            }

            // Damped weights are stored so the second pass walks exactly the values summed into
            // total.
            scored[i] = w;
            total += w;
        }

        // Damping never scales a weight below 0.08, so this only triggers when the raw weights
        // themselves sum to about zero; the first tile is returned rather than spreading the noise
        // over nothing.
        if (total <= 0.00001f)
            return tiles[0];

        // Worked example: with scored weights 0.5, 0.3 and 0.2 (total 1.0) and microNoise01 =
        // 0.65, the target is 0.65; running reaches 0.5 and then 0.8, so the second tile wins. A
        // noise value of 0 lands on the first tile with a positive score.
        float target = PerlinNoise2D.Clamp01(microNoise01) * total;
        float running = 0f;
        for (int i = 0; i < tiles.Count; i++)
        {
            running += scored[i];
            // The last-index test stops float rounding in the running sum from letting a target
            // equal to the total slip past the final tile.
            if (target <= running || i == tiles.Count - 1)
                return tiles[i];
        }

        // The loop always returns on its final index once a pool has tiles, so this line is there
        // only so every path returns a value.
        return tiles[0];
    }

    /// <summary>
    /// Prefer shoreline materials between terrain and still water so lakes/rivers/sea read as inviting
    /// shoreline animation/geometry instead of sudden cuts into rock or forest.
    /// </summary>
    public static SurfaceTile2x2Def TrySelectShorelineTile(
        BiomeId biomeId,
        WaterBodyKind waterKind,
        float shoreDistance,
        int stepsAboveWater,
        int shoreBlendCells,
        float patchNoise01,
        float microNoise01,
        float dither01)
    {
        // Null means no shoreline tile for this cell. That happens when there is no water body,
        // when shoreDistance is zero or less, or when shoreBlendCells is zero or negative.
        if (waterKind == WaterBodyKind.None || shoreDistance <= 0f || shoreBlendCells <= 0)
            return null;

        // The blend width is capped at 1 to 14 cells before scaling, which bounds how far inland
        // the band can reach.
        float shoreRange = Math.Clamp(shoreBlendCells, 1, 14);
        float maxDistance;
        // Band reach per water kind, varied by patchNoise01 so the band's edge is uneven. With
        // shoreBlendCells 5 and patchNoise01 0.5: sea 2.8 + 5 * 0.56 * 0.97 ≈ 5.52, lake or
        // natural water ≈ 2.86, river ≈ 1.89, and the default case, which covers streams, ≈ 1.33.
        // patchNoise01 is not clamped here.
        switch (waterKind)
        {
            case WaterBodyKind.Sea:
                maxDistance = 2.8f + shoreRange * 0.56f * (0.68f + patchNoise01 * 0.58f);
                break;
            case WaterBodyKind.Natural:
            case WaterBodyKind.Lake:
                maxDistance = 1.4f + shoreRange * 0.30f * (0.65f + patchNoise01 * 0.65f);
                break;
            case WaterBodyKind.River:
                maxDistance = 1.1f + shoreRange * 0.17f * (0.55f + patchNoise01 * 0.75f);
                break;
            default:
                maxDistance = 1.05f + shoreRange * 0.07f * (0.5f + patchNoise01 * 0.6f);
                break;
        }

        // Cells past the reach get nothing, so everything below can rely on shoreDistance lying
        // between 0 and maxDistance.
        if (shoreDistance > maxDistance)
            return null;

        // Sea coasts follow their own rules and every path in this block returns. The bank logic
        // further down therefore applies only to non-sea water kinds.
        if (waterKind == WaterBodyKind.Sea)
        {
            // Three or more steps above the water counts as a sea cliff. Only the strip within 2.2
            // of the water gets rock, and only where dither01 is at most 0.72; higher up the cliff
            // nothing is placed.
            if (stepsAboveWater >= 3)
            {
                if (shoreDistance <= 2.2f && dither01 <= 0.72f)
                {
                    return biomeId switch
                    {
                        BiomeId.Volcanic => ShoreDarkSlate,
                        BiomeId.Aberration => ShoreAberrationStone,
                        BiomeId.Desert => RoadSlopeSandstone,
                        _ => microNoise01 < 0.62f ? ShoreRiverRock : ShoreDarkSlate,
                    };
                }
                return null;
            }

            // Position across the beach: 0 at shoreDistance 1 and 1 at the band edge, with the
            // divisor floored at 0.5. With maxDistance 5.52, shoreDistance 3 gives seaNorm ≈ 0.44.
            float seaNorm = PerlinNoise2D.Clamp01((shoreDistance - 1f) / Math.Max(0.5f, maxDistance - 1f));
            // Density is nearly solid (0.96) over the inner 58 percent of the beach. Beyond that
            // it falls linearly to zero at the edge, scaled by 0.48 to 0.96 from patchNoise01. For
            // example, seaNorm 0.886 with patchNoise01 0.5 gives (1 - 0.306 / 0.42) * 0.72 ≈ 0.20.
            float seaDensity = seaNorm < 0.58f
                ? 0.96f
                : (1f - (seaNorm - 0.58f) / 0.42f) * (0.48f + 0.48f * patchNoise01);
            // A dither value above the density leaves the cell untiled, which breaks the outer
            // beach into scattered patches.
            if (dither01 > seaDensity)
                return null;

            // Biome-specific beaches are tested in a fixed order and each branch returns. Only
            // biomes not handled by these branches reach the shared sand rules at the end.
            if (biomeId == BiomeId.Volcanic)
                return seaNorm < 0.35f ? ShoreDarkSlate : ShoreVolcanicAsh;

            // Aberration coasts get a puddle edge only in the innermost quarter of the beach and
            // only for low microNoise01; otherwise they get their own stone.
            if (biomeId == BiomeId.Aberration)
                return seaNorm < 0.25f && microNoise01 < 0.35f ? ShorePuddleEdge : ShoreAberrationStone;

            // Swamp coasts start as flooded marsh at the waterline and turn to damp sand or wet
            // mud beyond seaNorm 0.32.
            if (biomeId == BiomeId.Swamp)
                return seaNorm < 0.32f ? ShoreMarshPuddles : (microNoise01 < 0.55f ? ShoreSandDamp : ShoreWetMudMoss);

            // Snow beaches are all gravel past seaNorm 0.42; nearer the water, microNoise01 splits
            // gravel, rock and slate at 0.52 and 0.84.
            if (biomeId == BiomeId.Snow)
            {
                if (seaNorm < 0.42f)
                    return microNoise01 < 0.52f ? ShoreGravelPebble : (microNoise01 < 0.84f ? ShoreRiverRock : ShoreDarkSlate);
                return ShoreGravelPebble;
            }

            // Taiga coasts move from slate-led mixes at the waterline, through gravel-led mixes,
            // to mostly wet mud, with band edges at seaNorm 0.36 and 0.75.
            if (biomeId == BiomeId.Taiga)
            {
                if (seaNorm < 0.36f)
                    return microNoise01 < 0.46f ? ShoreDarkSlate : (microNoise01 < 0.8f ? ShoreGravelPebble : ShoreRiverRock);
                if (seaNorm < 0.75f)
                    return microNoise01 < 0.58f ? ShoreGravelPebble : (microNoise01 < 0.84f ? ShoreDarkSlate : ShoreWetMudMoss);
                return microNoise01 < 0.62f ? ShoreWetMudMoss : ShoreGravelPebble;
            }

            // Highland beaches get damp sand only where patchNoise01 exceeds 0.48 within the inner
            // 55 percent; everywhere else microNoise01 alone picks gravel, rock or slate.
            if (biomeId == BiomeId.RockyHighlands)
            {
                if (patchNoise01 > 0.48f && seaNorm < 0.55f)
                    return microNoise01 < 0.58f ? ShoreSandDamp : ShoreGravelPebble;
                if (microNoise01 < 0.50f)
                    return ShoreGravelPebble;
                return microNoise01 < 0.82f ? ShoreRiverRock : ShoreDarkSlate;
            }

            // Meadow, forest, jungle, desert, ruins and any other biome share one sand beach. It
            // is mostly damp sand at the waterline and mostly soft sand up to seaNorm 0.72.
            if (seaNorm < 0.24f)
                return microNoise01 < 0.68f ? ShoreSandDamp : (microNoise01 < 0.88f ? ShoreSandSoft : ShoreGravelPebble);
            if (seaNorm < 0.72f)
                return microNoise01 < 0.82f ? ShoreSandSoft : ShoreSandDamp;
            // Past seaNorm 0.72 a desert stays sand, while the other biomes mix in sparse grass
            // for microNoise01 between 0.45 and 0.78.
            if (biomeId == BiomeId.Desert)
                return microNoise01 < 0.7f ? ShoreSandSoft : ShoreSandDamp;
            if (microNoise01 < 0.45f)
                return ShoreSandSoft;
            return microNoise01 < 0.78f ? ShoreSparseGrass : ShoreSandDamp;
        }

        // Non-sea banks two or more steps above the water are steep. Only cells within 1.15 of the
        // water that pass a 0.55 dither test get stone, and all other cells return null.
        if (stepsAboveWater >= 2)
        {
            if (shoreDistance <= 1.15f && dither01 <= 0.55f)
            {
                return biomeId switch
                {
                    BiomeId.Volcanic => ShoreVolcanicAsh,
                    BiomeId.Aberration => ShoreAberrationStone,
                    BiomeId.AncientRuins => ShoreMossyStone,
                    BiomeId.Desert => ShoreSandDamp,
                    _ => microNoise01 < 0.55f ? ShoreRiverRock : ShoreGravelPebble,
                };
            }
            return null;
        }

        // nearBank marks the first ring beside the water; flatBankAdjacent treats zero or negative
        // stepsAboveWater alike, so a cell reported below the water level behaves like a level
        // bank.
        bool nearBank = shoreDistance <= 1.12f;
        bool flatBankAdjacent = stepsAboveWater <= 0;
        // Relative distance across the bank: 0 at distance 1 and 1 at the band edge, with the
        // divisor floored at 0.25. For a river with maxDistance 1.89, shoreDistance 1.5 gives
        // bankNorm ≈ 0.56. When the reach is 1.05 or less the value is 0.
        float bankNorm = maxDistance > 1.05f
            ? PerlinNoise2D.Clamp01((shoreDistance - 1f) / Math.Max(0.25f, maxDistance - 1f))
            : 0f;

        // First-ring cells get fixed densities, higher beside flat banks. Farther out the density
        // fades with bankNorm and patchNoise01 scales it. Streams have the thinnest banks, and
        // lakes, natural water and other kinds the densest. Continuing the river example off the
        // first ring: (1 - 0.56) * (0.32 + 0.52 * 0.5) ≈ 0.25. A stream's outer density is zero
        // wherever patchNoise01 is 0.
        float bankDensity;
        if (waterKind == WaterBodyKind.Stream)
            bankDensity = nearBank ? (flatBankAdjacent ? 0.68f : 0.42f) : (1f - bankNorm) * 0.32f * patchNoise01;
        else if (waterKind == WaterBodyKind.River)
            bankDensity = nearBank ? (flatBankAdjacent ? 0.88f : 0.62f) : (1f - bankNorm) * (0.32f + 0.52f * patchNoise01);
        else
            bankDensity = nearBank ? (flatBankAdjacent ? 0.94f : 0.7f) : (1f - bankNorm) * (0.4f + 0.52f * patchNoise01);
        // A bank exactly one step above the water is thinned again away from the first ring, so
        // the river example's 0.25 drops to about 0.14.
        if (stepsAboveWater == 1 && !nearBank)
            bankDensity *= 0.55f;

        // Same dither test as on the sea: a dither value above the density means no shoreline
        // tile.
        if (dither01 > bankDensity)
            return null;

        // wetBank marks the outer part of the band, past the first ring and more than 45 percent
        // of the way to the edge; the river example at bankNorm 0.56 qualifies.
        bool wetBank = !nearBank && bankNorm > 0.45f;

        // Every case below returns a tile, so once the density test passes the method no longer
        // returns null.
        switch (biomeId)
        {
            // Meadow banks: streams always get gravel, damp earth or sparse grass. Other water
            // gives grass-led mixes on wetBank cells, sand on lake and natural-water banks where
            // patchNoise01 exceeds 0.34, and damp sand or gravel by rivers where it exceeds 0.48.
            case BiomeId.Grassland:
                if (waterKind == WaterBodyKind.Stream)
                {
                    if (microNoise01 < 0.42f) return ShoreGravelPebble;
                    return microNoise01 < 0.74f ? ShoreDampEarth : ShoreSparseGrass;
                }
                if (wetBank)
                    return microNoise01 < 0.58f ? ShoreSparseGrass : (microNoise01 < 0.82f ? ShoreSandDamp : ShoreDampEarth);
                if (waterKind == WaterBodyKind.Lake || waterKind == WaterBodyKind.Natural)
                {
                    if (patchNoise01 > 0.34f)
                        return microNoise01 < 0.62f ? ShoreSandSoft : (microNoise01 < 0.88f ? ShoreSandDamp : ShoreGravelPebble);
                    return microNoise01 < 0.55f ? ShoreGravelPebble : ShoreSparseGrass;
                }
                if (patchNoise01 > 0.48f)
                    return microNoise01 < 0.45f ? ShoreSandDamp : (microNoise01 < 0.82f ? ShoreGravelPebble : ShoreSandSoft);
                return microNoise01 < 0.52f ? ShoreGravelPebble : (microNoise01 < 0.8f ? ShoreDampEarth : ShoreSparseGrass);

            // Forest puddle edges appear only beside flat Lake banks, not Natural water, and only
            // for microNoise01 under 0.28. Gravel and damp sand patches need patchNoise01 above
            // 0.58 and any water kind but Stream.
            case BiomeId.Forest:
                if (wetBank)
                    return microNoise01 < 0.52f ? ShoreSparseGrass : ShoreDampEarth;
                if (flatBankAdjacent && waterKind == WaterBodyKind.Lake && microNoise01 < 0.28f)
                    return ShorePuddleEdge;
                if (patchNoise01 > 0.58f && waterKind != WaterBodyKind.Stream)
                    return microNoise01 < 0.65f ? ShoreGravelPebble : ShoreSandDamp;
                return microNoise01 < 0.46f ? ShoreWetMudMoss : (microNoise01 < 0.78f ? ShoreGravelPebble : ShoreDampEarth);

            // Taiga follows the forest pattern with wet mud on wetBank cells, a lake puddle
            // threshold of 0.3, and dark slate on patches where patchNoise01 exceeds 0.52.
            case BiomeId.Taiga:
                if (wetBank)
                    return microNoise01 < 0.58f ? ShoreWetMudMoss : ShoreDampEarth;
                if (flatBankAdjacent && waterKind == WaterBodyKind.Lake && microNoise01 < 0.3f)
                    return ShorePuddleEdge;
                if (patchNoise01 > 0.52f)
                    return microNoise01 < 0.55f ? ShoreDarkSlate : ShoreGravelPebble;
                return microNoise01 < 0.48f ? ShoreWetMudMoss : (microNoise01 < 0.8f ? ShoreGravelPebble : ShoreDarkSlate);

            // Jungle lake and natural-water banks are sandy where patchNoise01 exceeds 0.45, and
            // otherwise muddy with puddle edges beside flat banks; rivers and streams get mud,
            // gravel and puddle edges.
            case BiomeId.Jungle:
                if (waterKind == WaterBodyKind.Lake || waterKind == WaterBodyKind.Natural)
                {
                    if (patchNoise01 > 0.45f)
                        return microNoise01 < 0.64f ? ShoreSandSoft : ShoreSandDamp;
                    return flatBankAdjacent && microNoise01 < 0.4f ? ShorePuddleEdge : ShoreWetMudMoss;
                }
                return microNoise01 < 0.48f ? ShoreWetMudMoss : (microNoise01 < 0.8f ? ShoreGravelPebble : ShorePuddleEdge);

            // Swamp banks never get sand or gravel: the flat first ring gets marsh puddles or
            // puddle edges, and all other cells get puddle edges or wet mud.
            case BiomeId.Swamp:
                if (flatBankAdjacent && nearBank)
                    return microNoise01 < 0.56f ? ShoreMarshPuddles : ShorePuddleEdge;
                return microNoise01 < 0.55f ? ShorePuddleEdge : ShoreWetMudMoss;

            // Desert banks turn to mud or soil only on the flat first ring; elsewhere they are
            // damp or soft sand.
            case BiomeId.Desert:
                if (nearBank && flatBankAdjacent)
                    return microNoise01 < 0.36f ? ShoreWetMudMoss : (microNoise01 < 0.72f ? ShoreDampEarth : ShoreSandDamp);
                return microNoise01 < 0.6f ? ShoreSandDamp : ShoreSandSoft;

            // Snow banks are gravel beyond the first ring; on the ring, microNoise01 splits rock,
            // gravel and slate at 0.52 and 0.82.
            case BiomeId.Snow:
                return nearBank
                    ? microNoise01 < 0.52f ? ShoreRiverRock : (microNoise01 < 0.82f ? ShoreGravelPebble : ShoreDarkSlate)
                    : ShoreGravelPebble;

            case BiomeId.RockyHighlands:
                return microNoise01 < 0.48f ? ShoreGravelPebble : (microNoise01 < 0.8f ? ShoreRiverRock : ShoreDarkSlate);

            case BiomeId.Volcanic:
                return microNoise01 < 0.72f ? ShoreVolcanicAsh : ShoreDarkSlate;

            // Ruins banks mix mossy stone, gravel and wet mud by microNoise01 alone, whatever the
            // water kind or distance.
            case BiomeId.AncientRuins:
                return microNoise01 < 0.48f ? ShoreMossyStone : (microNoise01 < 0.8f ? ShoreGravelPebble : ShoreWetMudMoss);

            case BiomeId.Aberration:
                return flatBankAdjacent && microNoise01 < 0.3f ? ShorePuddleEdge : ShoreAberrationStone;

            // Reached only for ids outside the named biomes, such as an unknown integer cast to
            // BiomeId.
            default:
                return ShoreGravelPebble;
        }
    }

    /// <summary>Visible river/pond/sea bed under water (carved terrain) — not parchment Catalog values.</summary>
    public static SurfaceTile2x2Def SelectUnderwaterBedTile(
        BiomeId biomeId,
        WaterBodyKind waterKind,
        int waterDepthSteps,
        float microNoise01)
    {
        // Depth is clamped to 1 through 4, so zero or negative depths count as the shallowest bed
        // and anything deeper as 4. The branches below distinguish only 1, 2, and 3 or more, and
        // the method always returns a tile.
        int depth = Math.Clamp(waterDepthSteps, 1, 4);

        // Most biomes favor gravel, sand, mud or ash in the shallows and add rock or slate as
        // depth grows, with microNoise01 choosing between two or three tiles. Only the jungle and
        // default branches read waterKind.
        switch (biomeId)
        {
            // Volcanic beds stay ash at depth 1; deeper, microNoise01 above 0.45 turns them to
            // slate.
            case BiomeId.Volcanic:
                return depth >= 2 && microNoise01 > 0.45f ? ShoreDarkSlate : ShoreVolcanicAsh;

            case BiomeId.Aberration:
                return depth >= 2 && microNoise01 < 0.35f ? ShoreDarkSlate : ShoreAberrationStone;

            case BiomeId.Snow:
                if (depth == 1)
                    return microNoise01 < 0.58f ? ShoreGravelPebble : ShoreRiverRock;
                return microNoise01 < 0.55f ? ShoreRiverRock : ShoreDarkSlate;

            // Highland beds have three depth bands: gravel-led at 1, an even rock and slate split
            // at 2, and slate-led at 3 or more.
            case BiomeId.RockyHighlands:
                if (depth == 1)
                    return microNoise01 < 0.62f ? ShoreGravelPebble : ShoreRiverRock;
                if (depth < 3)
                    return microNoise01 < 0.5f ? ShoreRiverRock : ShoreDarkSlate;
                return microNoise01 < 0.65f ? ShoreDarkSlate : ShoreRiverRock;

            case BiomeId.Swamp:
                if (depth == 1)
                    return microNoise01 < 0.65f ? ShoreWetMudMoss : ShoreDampEarth;
                return microNoise01 < 0.72f ? ShoreWetMudMoss : ShoreDarkSlate;

            case BiomeId.Forest:
                if (depth == 1)
                    return microNoise01 < 0.48f ? ShoreGravelPebble : (microNoise01 < 0.82f ? ShoreDampEarth : ShoreWetMudMoss);
                if (depth == 2)
                    return microNoise01 < 0.45f ? ShoreGravelPebble : (microNoise01 < 0.8f ? ShoreWetMudMoss : ShoreRiverRock);
                return microNoise01 < 0.55f ? ShoreWetMudMoss : ShoreDarkSlate;

            case BiomeId.Taiga:
                if (depth == 1)
                    return microNoise01 < 0.46f ? ShoreGravelPebble : (microNoise01 < 0.8f ? ShoreWetMudMoss : ShoreDarkSlate);
                if (depth == 2)
                    return microNoise01 < 0.5f ? ShoreDarkSlate : (microNoise01 < 0.82f ? ShoreWetMudMoss : ShoreRiverRock);
                return microNoise01 < 0.65f ? ShoreDarkSlate : ShoreRiverRock;

            // Jungle shallows are sandy only for sea, lake and natural water; rivers and streams
            // get mud and gravel instead.
            case BiomeId.Jungle:
                if (depth == 1)
                {
                    if (waterKind == WaterBodyKind.Sea || waterKind == WaterBodyKind.Lake || waterKind == WaterBodyKind.Natural)
                        return microNoise01 < 0.65f ? ShoreSandSoft : ShoreSandDamp;
                    return microNoise01 < 0.52f ? ShoreWetMudMoss : ShoreGravelPebble;
                }

                // Deeper jungle sea beds depend on depth alone: damp sand at depth 2 and gravel
                // from 3.
                if (waterKind == WaterBodyKind.Sea)
                    return depth == 2 ? ShoreSandDamp : ShoreGravelPebble;
                return microNoise01 < 0.58f ? ShoreWetMudMoss : ShoreGravelPebble;

            case BiomeId.Desert:
                if (depth == 1)
                    return microNoise01 < 0.62f ? ShoreSandSoft : ShoreSandDamp;
                return microNoise01 < 0.65f ? ShoreSandDamp : ShoreGravelPebble;

            case BiomeId.AncientRuins:
                if (depth == 1)
                    return microNoise01 < 0.52f ? ShoreMossyStone : ShoreGravelPebble;
                return microNoise01 < 0.48f ? ShoreMossyStone : ShoreRiverRock;

            // Covers the meadow biome, which has no case of its own, and any other id. Sea beds
            // grade from soft sand through damp sand and gravel to gravel and slate as depth
            // rises.
            default:
                if (waterKind == WaterBodyKind.Sea)
                {
                    if (depth == 1)
                        return microNoise01 < 0.72f ? ShoreSandSoft : ShoreSandDamp;
                    if (depth == 2)
                        return microNoise01 < 0.62f ? ShoreSandDamp : ShoreGravelPebble;
                    return microNoise01 < 0.52f ? ShoreGravelPebble : ShoreDarkSlate;
                }

                // Shallow non-sea beds split by kind. For example, a stream at depth 1 with
                // microNoise01 0.7 fails the 0.62 test and gets damp earth.
                if (depth == 1)
                {
                    if (waterKind == WaterBodyKind.Stream)
                        return microNoise01 < 0.62f ? ShoreGravelPebble : ShoreDampEarth;
                    if (waterKind == WaterBodyKind.Lake || waterKind == WaterBodyKind.Natural)
                        return microNoise01 < 0.54f ? ShoreSandSoft : (microNoise01 < 0.84f ? ShoreSandDamp : ShoreGravelPebble);
                    return microNoise01 < 0.46f ? ShoreSandDamp : (microNoise01 < 0.84f ? ShoreGravelPebble : ShoreSandSoft);
                }

                if (depth == 2)
                    return microNoise01 < 0.52f ? ShoreGravelPebble : (microNoise01 < 0.8f ? ShoreSandDamp : ShoreRiverRock);
                return microNoise01 < 0.48f ? ShoreGravelPebble : (microNoise01 < 0.78f ? ShoreRiverRock : ShoreDarkSlate);
        }
    }

    /// <summary>Cut and fill shoulders along roads using vertical slope — samples vary by biome and slope steepness.</summary>
    public static SurfaceTile2x2Def TrySelectRoadEarthworkTile(
        BiomeId biomeId,
        float roadDistance,
        float cutDepth,
        float fillHeight,
        float nearbyRoadCut,
        float nearbyRoadFill,
        int maxOrthoStepDelta,
        float microNoise01,
        float dither01)
    {
        // Only cells up to 9.5 from a road are considered, and a distance of zero or less also
        // returns null.
        if (roadDistance <= 0f || roadDistance > 9.5f)
            return null;

        // Within 2.4 of the road, 72 percent of the nearby cut or fill can stand in for a
        // shallower local value. For example, cutDepth 0.3 with nearbyRoadCut 1.5 at distance 2
        // gives cutEffective 1.08.
        float cutEffective = Math.Max(cutDepth, roadDistance <= 2.4f ? nearbyRoadCut * 0.72f : 0f);
        float fillEffective = Math.Max(fillHeight, roadDistance <= 2.4f ? nearbyRoadFill * 0.72f : 0f);

        // A cut counts once the effective depth reaches 0.75. It also counts when the raw local
        // cutDepth is at least 0.45, maxOrthoStepDelta is 2 or more, and the cell lies within 3.2
        // of the road.
        bool deepCutBand = cutEffective >= 0.75f ||
                           (cutDepth >= 0.45f && maxOrthoStepDelta >= 2 && roadDistance <= 3.2f);

        // Cuts are checked before fills, and a failed dither test inside this block returns null.
        // A cell that qualifies as a cut therefore never reaches the fill rules, even when its
        // fill is large.
        if (deepCutBand)
        {
            // slopeSample is the steepest tier and applies only within 2.15 of the road; slopeBand
            // has no distance limit. In the example, cutEffective 1.08 is no slopeSample, and it
            // is a slopeBand only if maxOrthoStepDelta is 2 or more.
            bool slopeSample = (roadDistance <= 2.15f && (cutEffective >= 1.85f || (cutEffective >= 1.25f && maxOrthoStepDelta >= 2)));
            bool slopeBand = cutEffective >= 1.55f || (cutEffective >= 1.05f && maxOrthoStepDelta >= 2);

            float density;
            // Density is 0.96 on the steepest tier; otherwise it grows with depth and shrinks with
            // distance. For the example at distance 2: as a slopeBand, 0.76 + 0.08 * 0.14 - 0.08 ≈
            // 0.69; otherwise 0.38 + 0.38 * 0.42 - 0.5 * 0.08 ≈ 0.50.
            if (slopeSample)
                density = 0.96f;
            else if (slopeBand)
                density = PerlinNoise2D.Clamp01(0.76f + (cutEffective - 1f) * 0.14f - roadDistance * 0.04f);
            else
                density = PerlinNoise2D.Clamp01(0.38f + (cutEffective - 0.7f) * 0.42f - Math.Max(0f, roadDistance - 1.5f) * 0.08f);

            if (dither01 > density)
                return null;

            // In most biomes steep cells get the masonry slope tiles or river rock, slopeBand
            // cells get rock, gravel or slate, and shallower cuts get gravel or damp earth.
            // Desert, volcanic, aberration, ruins and snow substitute their own stone or sand.
            return biomeId switch
            {
                BiomeId.Desert =>
                    slopeSample
                        ? (microNoise01 < 0.58f ? RoadSlopeSandstone : RoadSlopeMasonryStone)
                        : (microNoise01 < 0.65f ? RoadSlopeSandstone : ShoreSandDamp),
                BiomeId.Volcanic => slopeSample || microNoise01 < 0.68f ? ShoreDarkSlate : ShoreVolcanicAsh,
                BiomeId.Aberration =>
                    slopeSample
                        ? (microNoise01 < 0.45f ? ShoreDarkSlate : ShoreAberrationStone)
                        : ShoreAberrationStone,
                BiomeId.AncientRuins =>
                    slopeSample
                        ? (microNoise01 < 0.6f ? RoadSlopeMasonryStone : RoadSlopeAshlarStone)
                        : (microNoise01 < 0.55f ? ShoreMossyStone : ShoreGravelPebble),
                BiomeId.Snow =>
                    slopeSample
                        ? (microNoise01 < 0.52f ? RoadSlopeAshlarStone : ShoreRiverRock)
                        : (slopeBand
                            ? (microNoise01 < 0.62f ? ShoreRiverRock : ShoreDarkSlate)
                            : ShoreGravelPebble),
                _ =>
                    slopeSample
                        ? (microNoise01 < 0.44f ? RoadSlopeMasonryStone :
                           microNoise01 < 0.72f ? RoadSlopeAshlarStone : ShoreRiverRock)
                        : (slopeBand
                            ? (microNoise01 < 0.48f ? ShoreRiverRock :
                               microNoise01 < 0.78f ? ShoreGravelPebble : ShoreDarkSlate)
                            : (microNoise01 < 0.68f ? ShoreGravelPebble : ShoreDampEarth)),
            };
        }

        // A fill needs an effective height of 0.8. Its single steep tier applies within 2.25 of
        // the road at heights of 1.85, or at 1.3 when maxOrthoStepDelta is 2 or more.
        if (fillEffective >= 0.8f)
        {
            bool slopeSample = roadDistance <= 2.25f && (fillEffective >= 1.85f || (fillEffective >= 1.3f && maxOrthoStepDelta >= 2));
            // Example: fillHeight 1.0 at distance 3 is not steep, so density is 0.36 + 0.2 * 0.4 -
            // 1.5 * 0.09 ≈ 0.31.
            float density = slopeSample
                ? 0.9f
                : PerlinNoise2D.Clamp01(0.36f + (fillEffective - 0.8f) * 0.4f - Math.Max(0f, roadDistance - 1.5f) * 0.09f);

            if (dither01 > density)
                return null;

            // Fill tiles in most biomes come from masonry, gravel, rock and damp earth; aberration
            // always returns ShoreAberrationStone whatever the tier.
            return biomeId switch
            {
                BiomeId.Desert => slopeSample && microNoise01 < 0.55f ? RoadSlopeSandstone : ShoreSandDamp,
                BiomeId.Volcanic => slopeSample ? ShoreDarkSlate : ShoreVolcanicAsh,
                BiomeId.Aberration => ShoreAberrationStone,
                BiomeId.Snow => slopeSample
                    ? (microNoise01 < 0.55f ? RoadSlopeMasonryStone : ShoreRiverRock)
                    : ShoreGravelPebble,
                _ => slopeSample
                    ? (microNoise01 < 0.46f ? RoadSlopeMasonryStone :
                       microNoise01 < 0.76f ? ShoreGravelPebble : ShoreRiverRock)
                    : (microNoise01 < 0.65f ? ShoreGravelPebble : ShoreDampEarth),
            };
        }

        // Cells whose cut and fill both stay below the thresholds get no earthwork tile.
        return null;
    }
}
