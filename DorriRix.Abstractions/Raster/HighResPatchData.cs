using DorriRix.Abstractions.Geo;

namespace DorriRix.Abstractions.Raster;

/// <summary>
/// Высокодетальный патч ортофотоплана в виде BGRA32-пикселей. Геометрия размещения — в пикселях
/// обзорного растра (overview), которые задал запрос.
/// </summary>
public readonly record struct HighResPatchData(
    /// <summary>BGRA32 байты. Длина = PixelWidth * PixelHeight * 4.</summary>
    byte[] Bgra,
    int PixelWidth,
    int PixelHeight,
    /// <summary>Левая граница в пикселях обзора.</summary>
    double ContentX,
    /// <summary>Верхняя граница в пикселях обзора.</summary>
    double ContentY,
    /// <summary>Ширина в пикселях обзора.</summary>
    double ContentWidth,
    /// <summary>Высота в пикселях обзора.</summary>
    double ContentHeight,
    /// <summary>Индекс уровня детализации патча (по умолчанию 0).</summary>
    int LevelIndex = 0)
{
    /// <summary>Полностью ли патч покрывает прямоугольник (x, y, width, height) в той же системе.</summary>
    public bool Covers(double x, double y, double w, double h) =>
        ContentX <= x && ContentY <= y &&
        ContentX + ContentWidth >= x + w &&
        ContentY + ContentHeight >= y + h;
}

/// <summary>
/// Описание загруженного большого ортофотоплана: размеры, число уровней и геопривязка.
/// </summary>
public readonly record struct OrthoImageInfo(
    int Width,
    int Height,
    int LevelCount,
    GeoReference Reference,
    /// <summary>EPSG проецированной СК, либо 0, если неизвестна.</summary>
    int ProjectedEpsg);
