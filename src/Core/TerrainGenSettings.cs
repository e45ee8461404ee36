/*
 * Defines one serializable options object for the terrain generator, with preset methods, a
 * clamping pass and static display-name helpers. The fields start at working defaults.
 * ApplyReliefPreset, ApplyRoadTypePreset and ApplyPropDensityPreset each overwrite a group of
 * fields and then call ClampAndValidate, so every preset path ends with in-range values.
 * ClampAndValidate can also be called on its own after values are edited or loaded, because it
 * resets undefined enum values and bounds every numeric field. The static Get…NameRu and Format…
 * helpers pair an English and a Russian string through Loc.Tr and read no instance state.
 */
using System;
using System.Globalization;

namespace TSTerrainGenerator.Core
{
    /// <summary>
    /// The attribute lets the whole options set be serialized as one object. Values read back that
    /// way can be out of range or hold undefined enum numbers, which ClampAndValidate is there to
    /// repair.
    /// </summary>
    [Serializable]
    public sealed class TerrainGenSettings
    {
        /// <summary>
        /// Each grid unit covers two world units, so the default GridWidth2x2 of 32 gives 64.
        /// </summary>
        public int WorldWidthUnits => GridWidth2x2 * 2;
        public int WorldDepthUnits => GridDepth2x2 * 2;
        /// <summary>
        /// Each elevation step is half a unit, so the default 10 steps gives 5 units and the
        /// 32-step cap gives 16.
        /// </summary>
        public float MaxWorldHeightUnits => MaxElevationSteps * 0.5f;

        /// <summary>
        /// These two bounds are the range ClampAndValidate applies to both GridWidth2x2 and
        /// GridDepth2x2.
        /// </summary>
        public const int MinGridSize2x2 = 4;
        public const int MaxGridSize2x2 = 256;
        /// <summary>
        /// This matches the MaxPropsPerCell value of the Standard prop preset and the field
        /// default. ClampAndValidate itself allows up to 8.
        /// </summary>
        public const int RecommendedMaxPropsPerCell = 3;

        /// <summary>
        /// ClampAndValidate resets an undefined value to English.
        /// </summary>
        public UiLanguage Language;
        /// <summary>
        /// This bitmask seeds MultiBiomeEnabledMask. It is restored whenever the mask is found to
        /// be zero, so multi-biome mode always has at least one biome bit set.
        /// </summary>
        public const uint DefaultMultiBiomeMask = 1599u;

        public ReliefProfile Profile;
        /// <summary>
        /// Only the TerracedPlateau relief preset sets this above zero (to 5). ClampAndValidate
        /// keeps it within 0..16.
        /// </summary>
        public int TerraceSteps;

        public RiverFlowDirection RiverDirection;
        public bool EnableWaterLevel;

        public BiomeId PrimaryBiome;

        public AutoRoadLayout AutoRoadLayout;
        /// <summary>
        /// The value is kept within -4..4 steps. FormatRoadElevationOffsetRu shows negative values
        /// as a cut and positive values as a fill.
        /// </summary>
        public int RoadElevationOffsetSteps;
        public BridgeStyle RoadBridgeStyle;

        // Even grid sizes only (each unit = 2 snap cells)
        public int GridWidth2x2 = 32;
        public int GridDepth2x2 = 32;

        // Noise controls
        public int Seed = 1337;
        public float NoiseScale = 20f;
        public int Octaves = 4;
        public float Persistence = 0.5f;
        public float Lacunarity = 2.0f;
        public float DomainWarpStrength = 0.35f;

        // Height layout: 0..MaxElevationSteps, each step = 0.5 terrain units
        public int MaxElevationSteps = 10;
        public float ElevationCurvePower = 1.15f;

        // If true, neighbor-height gaps (>1 step on any side) are filled with support columns.
        // If false, neighbor diff is clamped to 1 step, producing clean slab stepping.
        public bool FillVerticalGaps = true;

        // Layers of 2×2 base shrouds underneath the initial upper slab (must match under-slab config at runtime).
        public int UnderSlabOverlapLayers = 1;

        // Safety cap for tall support columns per cell (total surface in same X/Z column; up to 32 on game grid).
        public int MaxColumnStackCap = 12;

        // Free water-body generator
        public AutoWaterPreset WaterPreset = AutoWaterPreset.RiverAndTributaries;
        /// <summary>
        /// The value is clamped to 1..4. ShoreBlendCells on the next line is clamped to 1..14.
        /// </summary>
        public int RiverWidthCells = 2;
        public int ShoreBlendCells = 5;
        public bool BlendShorelineTiles = true;
        // Step index (0..MaxElevationSteps) used as water level when preset != None
        public int WaterLevelStep = 1;

        /// <summary>
        /// The field is not touched by any preset or by ClampAndValidate.
        /// </summary>
        public bool RandomizeTileRotation = true;

        // Multi-biome settings (Phase A/B)
        public BiomeBlendMode BlendMode = BiomeBlendMode.DualPerlinPatches;
        /// <summary>
        /// An undefined value is reset to RockyHighlands. PrimaryBiome has no initializer, so it
        /// starts at the enum's zero value, and an undefined value is reset to Grassland.
        /// </summary>
        public BiomeId SecondaryBiome = BiomeId.RockyHighlands;
        public float BiomeNoiseScale = 18f;
        /// <summary>
        /// BiomeMixBalance and BiomeTransitionSharpness are both limited to 0..1 by Clamp01 in
        /// ClampAndValidate.
        /// </summary>
        public float BiomeMixBalance = 0.42f;
        public float BiomeTransitionSharpness = 0.35f;
        /// <summary>
        /// ClampAndValidate wraps this angle into 0..360 instead of clamping it.
        /// </summary>
        public float GradientAngleDegrees = 45f;
        /// <summary>
        /// Bit n stands for the BiomeId with numeric value n, as tested by
        /// IsBiomeEnabledInMultiMode.
        /// </summary>
        public uint MultiBiomeEnabledMask = DefaultMultiBiomeMask;

        /// <summary>
        /// The method tests the bit at the biome's enum value. For example, a biome with value 3
        /// checks mask &amp; 8.
        /// </summary>
        public bool IsBiomeEnabledInMultiMode(BiomeId id) => (MultiBiomeEnabledMask & (1u << (int)id)) != 0;

        /// <summary>
        /// Setting a bit always succeeds. Clearing one is skipped when it would leave the mask
        /// empty, so through this method the last enabled biome can never be switched off.
        /// </summary>
        public void SetBiomeEnabledInMultiMode(BiomeId id, bool enabled)
        {
            uint bit = 1u << (int)id;

            if (enabled)
            {
                MultiBiomeEnabledMask |= bit;
            }
            else
            {
                // The cleared mask is computed first and only committed if at least one other
                // biome stays enabled. Clearing the only set bit leaves the mask unchanged.
                uint next = MultiBiomeEnabledMask & ~bit;
                if (next != 0u) MultiBiomeEnabledMask = next;
            }
        }

        /// <summary>
        /// The method writes the stored Profile and a fixed set of noise, height, terrace and
        /// water-flag values. It leaves grid size, seed and water preset untouched. A profile with
        /// no case changes only Profile before the clamp.
        /// </summary>
        public void ApplyReliefPreset(ReliefProfile profile)
        {
            Profile = profile;
            switch (profile)
            {
                case ReliefProfile.Plains:
                    NoiseScale = 24f;
                    Octaves = 3;
                    Persistence = 0.42f;
                    Lacunarity = 2.0f;
                    DomainWarpStrength = 0.20f;
                    MaxElevationSteps = 4;
                    ElevationCurvePower = 1.35f;
                    TerraceSteps = 0;
                    // Every non-Island case turns the water level off. Switching away from Island
                    // therefore disables water even if the user had enabled it.
                    EnableWaterLevel = false;
                    break;
                case ReliefProfile.RollingHills:
                    NoiseScale = 18f;
                    Octaves = 4;
                    Persistence = 0.50f;
                    Lacunarity = 2.0f;
                    DomainWarpStrength = 0.35f;
                    MaxElevationSteps = 10;
                    ElevationCurvePower = 1.15f;
                    TerraceSteps = 0;
                    EnableWaterLevel = false;
                    break;
                case ReliefProfile.MountainRidges:
                    NoiseScale = 22f;
                    Octaves = 5;
                    Persistence = 0.55f;
                    Lacunarity = 2.15f;
                    DomainWarpStrength = 0.45f;
                    MaxElevationSteps = 20;
                    ElevationCurvePower = 1.30f;
                    TerraceSteps = 0;
                    EnableWaterLevel = false;
                    break;
                case ReliefProfile.TerracedPlateau:
                    NoiseScale = 22f;
                    Octaves = 3;
                    Persistence = 0.45f;
                    Lacunarity = 2.0f;
                    DomainWarpStrength = 0.30f;
                    MaxElevationSteps = 14;
                    ElevationCurvePower = 0.80f;
                    TerraceSteps = 5;
                    EnableWaterLevel = false;
                    break;
                case ReliefProfile.ValleyCanyon:
                    NoiseScale = 20f;
                    Octaves = 4;
                    Persistence = 0.50f;
                    Lacunarity = 2.0f;
                    DomainWarpStrength = 0.40f;
                    MaxElevationSteps = 16;
                    ElevationCurvePower = 1.10f;
                    TerraceSteps = 0;
                    EnableWaterLevel = false;
                    break;
                case ReliefProfile.Island:
                    NoiseScale = 18f;
                    Octaves = 4;
                    Persistence = 0.52f;
                    Lacunarity = 2.05f;
                    DomainWarpStrength = 0.35f;
                    MaxElevationSteps = 12;
                    ElevationCurvePower = 1.10f;
                    TerraceSteps = 0;
                    EnableWaterLevel = true;
                    // Only Island also sets the water step. The final clamp keeps it within
                    // 0..MaxElevationSteps, here 12.
                    WaterLevelStep = 1;
                    break;
            }

            // Running the clamp after the switch keeps the preset values within the same bounds as
            // hand-edited ones.
            ClampAndValidate();
        }

        // ── Road System Settings (Phase C) ──────────────────────────────────
        public bool EnableRoads = true;
        /// <summary>
        /// The defaults here are set individually. ApplyRoadTypePreset replaces type, material,
        /// width, shoulder, slope and meander values together from the catalog definition.
        /// </summary>
        public RoadType RoadType = RoadType.CountryRoad;
        public RoadMaterial RoadMaterial = RoadMaterial.GravelDirt;
        public int RoadWidthCells = 2;
        public int RoadShoulderBlendCells = 2;
        public float RoadSlopeAvoidance = 0.72f;
        public float RoadMeanderStrength = 0.35f;
        public bool RoadSmoothProfile = true;
        public bool RoadAllowBridgesOverWater = true;

        /// <summary>
        /// The method copies the catalog's defaults for one road type. It forces RoadSmoothProfile
        /// on and leaves EnableRoads, the bridge options and the elevation offset as they were.
        /// </summary>
        public void ApplyRoadTypePreset(RoadType roadType)
        {
            RoadTypeDef def = RoadCatalog.GetRoadType(roadType);
            // RoadType is taken from the returned definition's Id rather than from the argument,
            // so the stored type always matches the copied defaults.
            RoadType = def.Id;
            RoadWidthCells = def.DefaultWidthCells;
            RoadShoulderBlendCells = def.DefaultShoulderBlendCells;
            RoadSlopeAvoidance = def.DefaultSlopeAvoidance;
            RoadMeanderStrength = def.DefaultMeanderStrength;
            RoadMaterial = def.DefaultMaterial;
            RoadSmoothProfile = true;
            // Catalog defaults still pass through the road clamps. For example, a default width
            // above 3 would be stored as 3.
            ClampAndValidate();
        }

        // ── Biomass & Flora Density System (Phase D) ───────────────────────
        public bool EnableProps = true;
        /// <summary>
        /// The field initializers equal preset 1 (Standard), so a fresh settings object already
        /// matches that preset.
        /// </summary>
        public int MaxPropsPerCell = 3;
        public float PropGlobalDensity = 0.42f;
        public float TreesPerCell = 0.30f;
        public float GrassPerCell = 0.85f;
        public float RocksPerCell = 0.25f;
        public float DebrisPerCell = 0.15f;
        public bool PropsAvoidRoads = true;
        public bool PropsAvoidSteepSlopes = true;
        public bool ShowPropsOnPreview = true;

        // ── Viewport & Placement Settings ───────────────────────────────────
        public bool PlaceAtCameraCenter = true;
        public bool ClearTargetAreaBeforePlace = true;
        /// <summary>
        /// These custom origin coordinates are not clamped.
        /// </summary>
        public float CustomOriginX;
        public float CustomOriginY;
        public float CustomOriginZ;

        /// <summary>
        /// Preset ids are 0 = Eco, 1 = Standard, 2 = Dense and 3 = None. Any other id leaves every
        /// prop field unchanged and only runs the clamp.
        /// </summary>
        public void ApplyPropDensityPreset(int presetId)
        {
            switch (presetId)
            {
                case 0: // Eco
                    EnableProps = true;
                    MaxPropsPerCell = 2;
                    PropGlobalDensity = 0.35f;
                    TreesPerCell = 0.18f;
                    GrassPerCell = 0.50f;
                    RocksPerCell = 0.18f;
                    DebrisPerCell = 0.08f;
                    break;
                case 1: // Standard
                    EnableProps = true;
                    MaxPropsPerCell = 3;
                    PropGlobalDensity = 0.42f;
                    TreesPerCell = 0.30f;
                    GrassPerCell = 0.85f;
                    RocksPerCell = 0.25f;
                    DebrisPerCell = 0.15f;
                    break;
                case 2: // Dense
                    EnableProps = true;
                    MaxPropsPerCell = 3;
                    PropGlobalDensity = 0.68f;
                    TreesPerCell = 0.58f;
                    GrassPerCell = 1.20f;
                    RocksPerCell = 0.29f;
                    DebrisPerCell = 0.21f;
                    break;
                // Preset 3 zeroes all densities and disables props but keeps the previous
                // MaxPropsPerCell.
                case 3: // None
                    EnableProps = false;
                    PropGlobalDensity = 0f;
                    TreesPerCell = 0f;
                    GrassPerCell = 0f;
                    RocksPerCell = 0f;
                    DebrisPerCell = 0f;
                    break;
            }
            ClampAndValidate();
        }

        /// <summary>
        /// The labels follow the same ids as ApplyPropDensityPreset. Any unknown id is labelled as
        /// Standard, even though applying that id changes nothing.
        /// </summary>
        public static string GetPropDensityPresetNameRu(int presetId)
        {
            switch (presetId)
            {
                case 0: return Loc.Tr("Eco (≤2)", "Эко (≤2)");
                case 1: return Loc.Tr("Standard (≤3)", "Стандарт (≤3)");
                case 2: return Loc.Tr("Dense (≤3)", "Густой (≤3)");
                case 3: return Loc.Tr("None", "Пусто");
                default: return Loc.Tr("Standard (≤3)", "Стандарт (≤3)");
            }
        }

        /// <summary>
        /// This method and the two after it only forward to RoadCatalog, keeping all road names
        /// next to the road definitions.
        /// </summary>
        public static string GetRoadTypeNameRu(RoadType roadType)
        {
            return RoadCatalog.GetRoadTypeNameRu(roadType);
        }

        public static string GetRoadMaterialNameRu(RoadMaterial material)
        {
            return RoadCatalog.GetRoadMaterialNameRu(material);
        }

        public static string GetAutoRoadLayoutNameRu(AutoRoadLayout layout)
        {
            return RoadCatalog.GetAutoRoadLayoutNameRu(layout);
        }

        public static string GetWaterPresetNameRu(AutoWaterPreset preset)
        {
            switch (preset)
            {
                case AutoWaterPreset.None:
                    return Loc.Tr("No Water", "Без воды");
                case AutoWaterPreset.ThroughRiver:
                    return Loc.Tr("River", "Река");
                case AutoWaterPreset.RiverAndTributaries:
                    return Loc.Tr("River & Forks", "Река и притоки");
                case AutoWaterPreset.Lakeland:
                    return Loc.Tr("Lakeland", "Озёрный край");
                case AutoWaterPreset.GreatLake:
                    return Loc.Tr("Great Lake", "Большое озеро");
                case AutoWaterPreset.SeaCoast:
                    return Loc.Tr("Sea Coast", "Морской берег");
                // Enum values without a case fall back to the raw enum name rather than a
                // translated label. The other name helpers below do the same.
                default: return preset.ToString();
            }
        }

        public static string GetBridgeStyleNameRu(BridgeStyle style)
        {
            switch (style)
            {
                case BridgeStyle.AutoByRoad: return Loc.Tr("Auto (by Road)", "Авто (по дороге)");
                case BridgeStyle.Wooden: return Loc.Tr("Wooden", "Деревянный");
                case BridgeStyle.Stone: return Loc.Tr("Stone", "Каменный");
                default: return style.ToString();
            }
        }

        public static string GetRiverDirectionNameRu(RiverFlowDirection dir)
        {
            switch (dir)
            {
                case RiverFlowDirection.AutoByRelief: return Loc.Tr("Auto (Slope)", "Авто (по уклону)");
                case RiverFlowDirection.TopToBottom: return Loc.Tr("North → South", "Сверху вниз");
                case RiverFlowDirection.Horizontal: return Loc.Tr("Horizontal", "По горизонтали");
                default: return dir.ToString();
            }
        }

        /// <summary>
        /// The offset is clamped to the same -4..4 range as ClampAndValidate before formatting. For
        /// example, 9 is shown as +4.
        /// </summary>
        public static string FormatRoadElevationOffsetRu(int offsetSteps)
        {
            int s = Math.Clamp(offsetSteps, -4, 4);
            if (s == 0) return Loc.Tr("0 (Flush)", "0 (Вровень)");
            // Each step is half a unit. For example, -3 becomes 1.5, giving "-3 sl. (Cut −1.5
            // u.)", and +2 becomes 1.0, giving "+2 sl. (Fill +1.0 u.)".
            float halfs = Math.Abs(s) * 0.5f;
            // Invariant culture keeps the decimal point as '.' regardless of the user's locale
            // settings.
            string hs = halfs.ToString("0.0", CultureInfo.InvariantCulture);
            // A negative s already carries its own minus sign when interpolated, so only the
            // positive branch adds '+'.
            if (s < 0) return Loc.Tr($"{s} sl. (Cut −{hs} u.)", $"{s} сл. (Выемка −{hs} ед.)");
            return Loc.Tr($"+{s} sl. (Fill +{hs} u.)", $"+{s} сл. (Насыпь +{hs} ед.)");
        }

        public static string GetReliefProfileNameRu(ReliefProfile profile)
        {
            switch (profile)
            {
                case ReliefProfile.Plains: return Loc.Tr("Plains", "Равнина");
                case ReliefProfile.RollingHills: return Loc.Tr("Rolling Hills", "Холмы");
                case ReliefProfile.MountainRidges: return Loc.Tr("Mountains", "Горы и Хребты");
                case ReliefProfile.TerracedPlateau: return Loc.Tr("Plateau & Steps", "Плато и Террасы");
                case ReliefProfile.ValleyCanyon: return Loc.Tr("Valley / Canyon", "Долина / Каньон");
                case ReliefProfile.Island: return Loc.Tr("Island", "Остров");
                default: return profile.ToString();
            }
        }

        public static string GetBlendModeNameRu(BiomeBlendMode mode)
        {
            switch (mode)
            {
                case BiomeBlendMode.SingleBiome: return Loc.Tr("Single Biome", "Один биом");
                case BiomeBlendMode.DualPerlinPatches: return Loc.Tr("2 Biomes: Patches", "2 биома: Пятна");
                case BiomeBlendMode.DualElevation: return Loc.Tr("2 Biomes: Height", "2 биома: Высота");
                case BiomeBlendMode.DualGradient: return Loc.Tr("2 Biomes: Front", "2 биома: Фронт");
                case BiomeBlendMode.DualRadial: return Loc.Tr("2 Biomes: Oasis", "2 биома: Оазис");
                case BiomeBlendMode.MultiBiomeClimate: return Loc.Tr("Multi-Climate", "Мульти-климат");
                default: return mode.ToString();
            }
        }

        /// <summary>
        /// The method is idempotent and safe to repeat. Each field is bounded on its own, except
        /// WaterLevelStep, which depends on MaxElevationSteps and so must stay after that clamp.
        /// </summary>
        public void ClampAndValidate()
        {
            // Enum.IsDefined catches integer values that deserialization can place in an enum
            // field without matching any member. The same check repeats for every enum field
            // below, each with its own fallback.
            if (!Enum.IsDefined(typeof(UiLanguage), Language)) Language = UiLanguage.English;

            GridWidth2x2 = Math.Clamp(GridWidth2x2, MinGridSize2x2, MaxGridSize2x2);
            GridDepth2x2 = Math.Clamp(GridDepth2x2, MinGridSize2x2, MaxGridSize2x2);
            NoiseScale = PerlinNoise2D.Clamp(NoiseScale, 3f, 160f);
            Octaves = Math.Clamp(Octaves, 1, 6);
            Persistence = PerlinNoise2D.Clamp(Persistence, 0.15f, 0.85f);
            Lacunarity = PerlinNoise2D.Clamp(Lacunarity, 1.25f, 3.5f);
            DomainWarpStrength = PerlinNoise2D.Clamp(DomainWarpStrength, 0f, 1.5f);

            // The 0..32 range matches the column limit noted for MaxColumnStackCap, so heights
            // stay within the game grid's stack.
            MaxElevationSteps = Math.Clamp(MaxElevationSteps, 0, 32);
            ElevationCurvePower = PerlinNoise2D.Clamp(ElevationCurvePower, 0.35f, 3f);
            TerraceSteps = Math.Clamp(TerraceSteps, 0, 16);
            UnderSlabOverlapLayers = Math.Clamp(UnderSlabOverlapLayers, 1, 4);
            MaxColumnStackCap = Math.Clamp(MaxColumnStackCap, 2, 32);

            // The water step is bounded by the already-clamped height. For example, with
            // MaxElevationSteps 4 a step of 7 becomes 4.
            WaterLevelStep = Math.Clamp(WaterLevelStep, 0, Math.Max(0, MaxElevationSteps));
            RiverWidthCells = Math.Clamp(RiverWidthCells, 1, 4);
            ShoreBlendCells = Math.Clamp(ShoreBlendCells, 1, 14);

            // These water, river and bridge enums fall back to the same values as their field
            // initializers, or to the enum default where none is given.
            if (!Enum.IsDefined(typeof(AutoWaterPreset), WaterPreset)) WaterPreset = AutoWaterPreset.RiverAndTributaries;
            if (!Enum.IsDefined(typeof(RiverFlowDirection), RiverDirection)) RiverDirection = RiverFlowDirection.AutoByRelief;
            if (!Enum.IsDefined(typeof(BridgeStyle), RoadBridgeStyle)) RoadBridgeStyle = BridgeStyle.AutoByRoad;

            BiomeNoiseScale = PerlinNoise2D.Clamp(BiomeNoiseScale, 3f, 160f);
            BiomeMixBalance = PerlinNoise2D.Clamp01(BiomeMixBalance);
            BiomeTransitionSharpness = PerlinNoise2D.Clamp01(BiomeTransitionSharpness);
            // The double modulo handles negative angles, since C# % keeps the dividend's sign. -30
            // gives -30, then 330, then 330, while 400 gives 40.
            GradientAngleDegrees = ((GradientAngleDegrees % 360f) + 360f) % 360f;
            // A mask of zero, such as one loaded from saved data, is replaced by the default. This
            // keeps the non-empty rule that SetBiomeEnabledInMultiMode also enforces.
            if (MultiBiomeEnabledMask == 0u) MultiBiomeEnabledMask = DefaultMultiBiomeMask;
            if (!Enum.IsDefined(typeof(BiomeId), PrimaryBiome)) PrimaryBiome = BiomeId.Grassland;
            if (!Enum.IsDefined(typeof(BiomeId), SecondaryBiome)) SecondaryBiome = BiomeId.RockyHighlands;

            // Roads
            RoadWidthCells = Math.Clamp(RoadWidthCells, 1, 3);
            // The range -4..4 is shared with FormatRoadElevationOffsetRu, so a stored value always
            // shows exactly as entered.
            RoadElevationOffsetSteps = Math.Clamp(RoadElevationOffsetSteps, -4, 4);
            RoadShoulderBlendCells = Math.Clamp(RoadShoulderBlendCells, 0, 5);
            RoadSlopeAvoidance = PerlinNoise2D.Clamp01(RoadSlopeAvoidance);
            RoadMeanderStrength = PerlinNoise2D.Clamp01(RoadMeanderStrength);
            // An undefined layout falls back to Disabled, while road type and material fall back
            // to the same values as their initializers.
            if (!Enum.IsDefined(typeof(AutoRoadLayout), AutoRoadLayout)) AutoRoadLayout = AutoRoadLayout.Disabled;
            if (!Enum.IsDefined(typeof(RoadType), RoadType)) RoadType = RoadType.CountryRoad;
            if (!Enum.IsDefined(typeof(RoadMaterial), RoadMaterial)) RoadMaterial = RoadMaterial.GravelDirt;

            // Props
            MaxPropsPerCell = Math.Clamp(MaxPropsPerCell, 0, 8);
            // The global density is a 0..1 factor. Per-category counts may go up to 4, and
            // MaxPropsPerCell is held to 0..8.
            PropGlobalDensity = PerlinNoise2D.Clamp01(PropGlobalDensity);
            TreesPerCell = PerlinNoise2D.Clamp(TreesPerCell, 0f, 4f);
            GrassPerCell = PerlinNoise2D.Clamp(GrassPerCell, 0f, 4f);
            RocksPerCell = PerlinNoise2D.Clamp(RocksPerCell, 0f, 4f);
            DebrisPerCell = PerlinNoise2D.Clamp(DebrisPerCell, 0f, 4f);
        }
    }
}
