/*
 * Describes road surfacing. RoadTileDef holds one 2x2 tile and also presents it as a
 * SurfaceTile2x2Def. RoadMaterialDef groups a material's tiles and indexes the first tile of each
 * piece kind for direct lookup. Russian texts are stored privately and resolved through Loc.Tr
 * with the English text on each read.
 */
namespace TSTerrainGenerator.Core;

using System;
using System.Collections.Generic;

/// <summary>
/// Конкретный 2x2 тайл дорожного покрытия.
/// </summary>
public sealed class RoadTileDef
{
    /// <summary>
    /// Read only through DisplayNameRu, which hands it to Loc.Tr together with the English name.
    /// </summary>
    private readonly string _displayNameRu;

    public string Guid { get; }
    public string AssetName { get; }
    public string DisplayNameEn { get; }
    public string DisplayNameRu => Loc.Tr(DisplayNameEn, _displayNameRu);
    public RoadTilePieceKind PieceKind { get; }
    public float Weight { get; }
    public bool IsHalfThickness { get; }
    /// <summary>
    /// Half-thickness tiles expect a vertical extent of 0.125 and full ones 0.25.
    /// </summary>
    public float ExpectedExtY { get; }
    public RgbColor PreviewColor { get; }
    public SurfaceTile2x2Def AsSurfaceTileDef { get; }

    public RoadTileDef(string guid, string assetName, string displayNameRu, RoadTilePieceKind pieceKind, float weight, RgbColor previewColor, bool isHalfThickness = false)
    {
        Guid = guid;
        AssetName = assetName;
        // The English name is the trimmed asset name plus " (2x2)". The surface definition below
        // reuses it.
        DisplayNameEn = assetName.Trim() + " (2x2)";
        _displayNameRu = displayNameRu;
        PieceKind = pieceKind;
        Weight = weight;
        IsHalfThickness = isHalfThickness;
        ExpectedExtY = isHalfThickness
            ? 0.125f
            : 0.25f;
        PreviewColor = previewColor;
        // Built once in the constructor. It shares the guid, names, weight and colour, is tagged
        // AncientRuins, spans the whole elevation range 0..1, and passes false as the last flag.
        AsSurfaceTileDef = new SurfaceTile2x2Def(
            guid,
            assetName,
            DisplayNameEn,
            displayNameRu,
            BiomeId.AncientRuins,
            weight,
            minElevationNorm: 0f,
            maxElevationNorm: 1f,
            previewColor,
            false);
    }
}

/// <summary>
/// Определение выбираемого материала дороги: тайлы по типам фигур (прямая, угол, T-образный стык,
/// перекрёсток, край, покрытие) и необязательный тайл основания.
/// </summary>
public sealed class RoadMaterialDef
{
    private readonly string _nameRu;
    private readonly string _shortNameRu;
    private readonly string _descriptionRu;
    private readonly string _tilesSummaryRu;

    public RoadMaterial Id { get; }
    public string NameEn { get; }
    public string NameRu => Loc.Tr(NameEn, _nameRu);
    public string ShortNameEn { get; }
    public string ShortNameRu => Loc.Tr(ShortNameEn, _shortNameRu);
    public string DescriptionEn { get; }
    public string DescriptionRu => Loc.Tr(DescriptionEn, _descriptionRu);
    public string TilesSummaryEn { get; }
    public string TilesSummaryRu => Loc.Tr(TilesSummaryEn, _tilesSummaryRu);
    public RgbColor PreviewColor { get; }
    public RgbColor BorderColor { get; }
    /// <summary>
    /// Материал состоит из тайлов половинной толщины.
    /// </summary>
    public bool IsHalfThickness { get; }
    public bool UsesDirectionalPieces { get; }
    /// <summary>
    /// GUID тайла основания, если он задан.
    /// </summary>
    public string? FoundationGuid { get; }
    public RoadTileDef? FoundationTile { get; }
    /// <summary>
    /// Все тайлы этого материала.
    /// </summary>
    public IReadOnlyList<RoadTileDef> Tiles { get; }
    public RoadTileDef? StraightTile { get; }
    public RoadTileDef? CornerTile { get; }
    public RoadTileDef? TJunctionTile { get; }
    public RoadTileDef? CrossroadTile { get; }
    public RoadTileDef? EdgeTile { get; }
    public RoadTileDef? PrimarySurfaceTile { get; }

    public RoadMaterialDef(
        RoadMaterial id,
        string nameEn,
        string shortNameEn,
        string descriptionEn,
        string tilesSummaryEn,
        string nameRu,
        string shortNameRu,
        string descriptionRu,
        string tilesSummaryRu,
        RgbColor previewColor,
        RgbColor borderColor,
        bool isHalfThickness,
        bool usesDirectionalPieces,
        RoadTileDef? foundationTile,
        IReadOnlyList<RoadTileDef> tiles)
    {
        Id = id;
        NameEn = nameEn;
        ShortNameEn = shortNameEn;
        DescriptionEn = descriptionEn;
        TilesSummaryEn = tilesSummaryEn;
        _nameRu = nameRu;
        _shortNameRu = shortNameRu;
        _descriptionRu = descriptionRu;
        _tilesSummaryRu = tilesSummaryRu;
        PreviewColor = previewColor;
        BorderColor = borderColor;
        IsHalfThickness = isHalfThickness;
        UsesDirectionalPieces = usesDirectionalPieces;
        FoundationTile = foundationTile;
        // Null when the material has no foundation tile.
        FoundationGuid = foundationTile?.Guid;
        Tiles = tiles;
        // Only the first tile of each piece kind fills its slot. Later tiles of the same kind
        // appear only in Tiles, and kinds that are absent leave their slot null.
        for (int ti = 0; ti < tiles.Count; ti++)
        {
            RoadTileDef tile = tiles[ti];
            switch (tile.PieceKind)
            {
                case RoadTilePieceKind.Straight:
                    StraightTile ??= tile;
                    break;
                case RoadTilePieceKind.Corner:
                    CornerTile ??= tile;
                    break;
                case RoadTilePieceKind.TJunction:
                    TJunctionTile ??= tile;
                    break;
                case RoadTilePieceKind.Crossroad:
                    CrossroadTile ??= tile;
                    break;
                case RoadTilePieceKind.Edge:
                    EdgeTile ??= tile;
                    break;
                case RoadTilePieceKind.Surface:
                    PrimarySurfaceTile ??= tile;
                    break;
            }
        }

        // With no Surface tile, the first tile of any kind becomes the primary surface. An empty
        // list leaves it null.
        PrimarySurfaceTile ??= tiles.Count > 0 ? tiles[0] : null;
    }
}
