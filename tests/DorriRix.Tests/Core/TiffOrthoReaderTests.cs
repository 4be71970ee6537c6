/*
 * Writes a small tiled GeoTIFF with LibTiff and opens it with the ortho reader. The tests check
 * the projection, the pyramid levels, the chosen overview and its scale, the level picked for a
 * zoomed patch and no-data transparency. They also cover shrinking when no stored level fits, and
 * a missing file.
 */
using BitMiracle.LibTiff.Classic;
using DorriRix.Core.Raster;

namespace DorriRix.Tests.Core;

public class TiffOrthoReaderTests
{
    /// <summary>
    /// Writes a tiled 512×512 RGB GeoTIFF (EPSG:5186, 0.5 m pixels) with one 256×256 overview.
    /// The base is grey except the top-left 64×64, which is pure black (no data).
    /// </summary>
    internal static string WriteGeoTiff(string path, int epsg = 5186)
    {
        // LibTiff writes only tags it knows: the GeoTIFF tags are declared for the writer.
        Tiff.TiffExtendProc? parent = null;
        // SetTagExtender returns the extender already installed, which is kept in parent and
        // chained so other registrations keep working.
        parent = Tiff.SetTagExtender(t =>
        {
            t.MergeFieldInfo([
                new TiffFieldInfo(TiffTag.GEOTIFF_MODELPIXELSCALETAG, -1, -1, TiffType.DOUBLE, FieldBit.Custom, false, true, "ModelPixelScale"),
                new TiffFieldInfo(TiffTag.GEOTIFF_MODELTIEPOINTTAG, -1, -1, TiffType.DOUBLE, FieldBit.Custom, false, true, "ModelTiepoint"),
                new TiffFieldInfo(TiffTag.GEOTIFF_GEOKEYDIRECTORYTAG, -1, -1, TiffType.SHORT, FieldBit.Custom, false, true, "GeoKeyDirectory"),
            ], 3);
            parent?.Invoke(t);
        });
        using var tiff = Tiff.Open(path, "w");
        // Two directories: the 512 base, which alone gets the geo tags, and a 256 overview marked
        // as a reduced image.
        foreach (var (size, reduced) in new[] { (512, false), (256, true) })
        {
            tiff.SetField(TiffTag.IMAGEWIDTH, size);
            tiff.SetField(TiffTag.IMAGELENGTH, size);
            tiff.SetField(TiffTag.SAMPLESPERPIXEL, 3);
            tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
            tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
            tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
            tiff.SetField(TiffTag.COMPRESSION, Compression.NONE);
            tiff.SetField(TiffTag.TILEWIDTH, 128);
            tiff.SetField(TiffTag.TILELENGTH, 128);
            if (reduced) tiff.SetField(TiffTag.SUBFILETYPE, FileType.REDUCEDIMAGE);
            else
            {
                tiff.SetField(TiffTag.GEOTIFF_MODELPIXELSCALETAG, 3, new[] { 0.5, 0.5, 0.0 });
                // Tie point: raster (0, 0, 0) sits at easting 200000, northing 550000, height 0.
                tiff.SetField(TiffTag.GEOTIFF_MODELTIEPOINTTAG, 6, new[] { 0.0, 0, 0, 200000, 550000, 0 });
                // GeoKey directory: version 1, revision 1.0, two keys; key 1024 (model type) = 1
                // for projected, key 3072 (projected CRS) = the EPSG code.
                tiff.SetField(TiffTag.GEOTIFF_GEOKEYDIRECTORYTAG, 12,
                    new short[] { 1, 1, 0, 2, 1024, 0, 1, 1, 3072, 0, 1, (short)epsg });
            }
            var tile = new byte[128 * 128 * 3];
            for (int ty = 0; ty < size; ty += 128)
                for (int tx = 0; tx < size; tx += 128)
                {
                    for (int i = 0; i < 128 * 128; i++)
                    {
                        int x = tx + i % 128, y = ty + i / 128;
                        // Base grey is 200 and overview grey 100, so a read shows which level it
                        // came from.
                        byte v = !reduced && x < 64 && y < 64 ? (byte)0 : (byte)(reduced ? 100 : 200);
                        tile[i * 3] = tile[i * 3 + 1] = tile[i * 3 + 2] = v;
                    }
                    tiff.WriteTile(tile, tx, ty, 0, 0);
                }
            // WriteDirectory ends one image, so the next pass writes the overview.
            tiff.WriteDirectory();
        }
        return path;
    }

    [Fact]
    public void OpensGeoTiffAndGivesOverviewAndHighResPatch()
    {
        var path = WriteGeoTiff(Path.Combine(Directory.CreateTempSubdirectory().FullName, "map.tif"));
        using var reader = TiffOrthoReader.TryOpen(path)!;

        Assert.Equal(5186, reader.Info.ProjectedEpsg);
        Assert.Equal(2, reader.Levels.Count);

        // A limit of 300 lets the 256 level fit; its scale is 0.5 × 512 / 256 = 1.0 m, and pixel
        // (100, 100) holds the overview grey 100.
        var overview = reader.ReadOverviewBgra(out var w, out var h, out var reference, 300);
        Assert.Equal((256, 256), (w, h));
        Assert.Equal(1.0, reference.ScaleX, 9);
        Assert.Equal(100, overview![(100 * w + 100) * 4]);

        // Zoomed in on the top-left quarter of the overview, a 256-pixel screen needs the base level.
        var patch = reader.ReadHighResPatch(0, 0, 64, 64, w, h, 256, 256, CancellationToken.None)!.Value;
        Assert.Equal(0, patch.LevelIndex);
        Assert.True(patch.Covers(0, 0, 64, 64));
        Assert.Equal(patch.PixelWidth * patch.PixelHeight * 4, patch.Bgra.Length);
        Assert.Equal(0, patch.Bgra[3]);                                 // no data is transparent
        Assert.Equal(200, patch.Bgra[(100 * patch.PixelWidth + 100) * 4]); // grey pixel of the base level
        Assert.Equal(255, patch.Bgra[(100 * patch.PixelWidth + 100) * 4 + 3]);
    }

    [Fact]
    public void ShrinksWhenNoLevelFitsAndRefusesMissingFile()
    {
        var path = WriteGeoTiff(Path.Combine(Directory.CreateTempSubdirectory().FullName, "map.tif"));
        using var reader = TiffOrthoReader.TryOpen(path)!;

        Assert.NotNull(reader.ReadOverviewBgra(out var w, out var h, out var reference, 100));
        Assert.Equal((100, 100), (w, h));
        // With a limit of 100 neither stored level fits, so the overview is scaled to 100 pixels:
        // 0.5 × 512 / 100 = 2.56 m per pixel.
        Assert.Equal(2.56, reference.ScaleX, 9);
        Assert.Null(TiffOrthoReader.TryOpen(path + ".missing"));
    }
}
