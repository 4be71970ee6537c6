/*
 * Checks the DJI photo path end to end. A JPEG carrying drone XMP attributes is read for position
 * and gimbal angles, placed in a Korean projected belt, and georeferenced. Its pixels are then
 * located back to latitude and longitude. Further tests pin the belt boundaries and the aligner
 * that maps pixels of one ortho layer onto a base image, including one in another belt.
 */
using DorriRix.Abstractions.Geo;
using DorriRix.Abstractions.Raster;
using DorriRix.Core.Geo;
using SkiaSharp;
using Xunit;

namespace DorriRix.Tests.Core;

public sealed class DjiPhotoTests
{
    private const double Latitude = 37.618429, Longitude = 128.74912;

    /// <summary>SkiaSharp JPEG with a DJI XMP packet put right after SOI.</summary>
    private static string WritePhoto(string djiAttributes)
    {
        using var bitmap = new SKBitmap(64, 48);
        bitmap.Erase(SKColors.Olive);
        using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 80);
        var jpeg = data.ToArray();
        var xmp = System.Text.Encoding.UTF8.GetBytes("http://ns.adobe.com/xap/1.0/\0" +
            "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF><rdf:Description tiff:Model=\"M3E\" " + djiAttributes +
            " drone-dji:RelativeAltitude=\"+100.00\" drone-dji:CalibratedFocalLength=\"3000\"/></rdf:RDF></x:xmpmeta>");
        // APP1 header: marker FF E1, then a big-endian length that counts its own two bytes plus
        // the XMP payload but not the marker.
        var segment = new byte[] { 0xFF, 0xE1, (byte)((xmp.Length + 2) >> 8), (byte)(xmp.Length + 2) };
        var path = Path.Combine(Path.GetTempPath(), $"dji-{Guid.NewGuid():N}.jpg");
        // The segment goes right after the 2-byte SOI marker, ahead of everything the encoder
        // wrote.
        File.WriteAllBytes(path, [.. jpeg[..2], .. segment, .. xmp, .. jpeg[2..]]);
        return path;
    }

    [Fact]
    public void Photo_centre_locates_back_to_its_position_and_top_follows_yaw()
    {
        var path = WritePhoto($"drone-dji:GpsLatitude=\"{Latitude}\" drone-dji:GpsLongtitude=\"{Longitude}\" " +
            "drone-dji:GimbalYawDegree=\"+30.0\" drone-dji:GimbalPitchDegree=\"-90.0\" drone-dji:RtkFlag=\"50\"");

        Assert.True(DjiPhotoReader.TryRead(path, out var photo));
        Assert.True(DjiPhotoReader.TryReadPixelWidth(path, out var width));
        // The belt comes from the photo's longitude; 128.749 is at least 128 and below 130, so by
        // the boundaries tested below it gives 5187.
        var epsg = DjiPhotoGeoreferencer.ChooseKoreanBelt(photo.Longitude);
        Assert.True(DjiPhotoGeoreferencer.TryBuild(photo, width, 48, epsg, out var reference));
        var info = new OrthoImageInfo(width, 48, 1, reference, epsg);

        // Pixel (32, 24) is the centre of the 64×48 image; looking straight down, it must map back
        // to the GPS position to seven decimals.
        var centre = PixelGeoLocator.Locate(ref info, 32, 24);
        Assert.Equal(Latitude, centre.Latitude, 7);
        Assert.Equal(Longitude, centre.Longitude, 7);
        var top = PixelGeoLocator.Locate(ref info, 32, 0);
        // East and north metres per radian differ by N/M = (1 - e² sin²φ) / (1 - e²) on the ellipsoid.
        var phi = double.DegreesToRadians(Latitude);
        // 0.00669438 stands for e² in the formula above. Scaling the longitude difference by cos φ
        // and N/M makes it comparable with the latitude difference, so Atan2 gives a true bearing.
        var eastScale = Math.Cos(phi) * (1 - 0.00669438 * Math.Sin(phi) * Math.Sin(phi)) / (1 - 0.00669438);
        var bearing = double.RadiansToDegrees(Math.Atan2(
            (top.Longitude - centre.Longitude) * eastScale, top.Latitude - centre.Latitude));
        // The top-centre pixel lies in the image's up direction, which a yaw of +30 turns 30° east
        // of north.
        Assert.Equal(30, bearing, 0.05);
        File.Delete(path);
    }

    [Fact]
    public void Photo_without_position_is_refused()
    {
        // No GPS attributes at all, so reading must fail.
        var path = WritePhoto("drone-dji:GimbalYawDegree=\"0\" drone-dji:GimbalPitchDegree=\"-90\"");
        Assert.False(DjiPhotoReader.TryRead(path, out _));
        File.Delete(path);
    }

    /// <summary>
    /// A longitude exactly on 126, 128 or 130 falls in the eastern belt; 125.99 stays in the
    /// western one.
    /// </summary>
    [Theory]
    [InlineData(125.99, 5185)]
    [InlineData(126.0, 5186)]
    [InlineData(128.0, 5187)]
    [InlineData(130.0, 5188)]
    public void Belt_boundaries_go_east(double longitude, int epsg) =>
        Assert.Equal(epsg, DjiPhotoGeoreferencer.ChooseKoreanBelt(longitude));

    [Theory]
    [InlineData(5186)]
    [InlineData(5187)]
    public void Aligner_puts_layer_pixels_on_base_pixels(int layerEpsg)
    {
        ProjectedCrs.TryGet(5186, out var baseCrs);
        ProjectedCrs.TryGet(layerEpsg, out var layerCrs);
        var ground = new GeoPoint(37.6, 128.7);
        var b = baseCrs.ToPlane(ground);
        var l = layerCrs.ToPlane(ground);
        // The ground point is base pixel (40, 20) and layer pixel (0, 0).
        var baseInfo = new OrthoImageInfo(400, 400, 1, new GeoReference(b.Easting - 20, b.Northing + 10, 0.5, -0.5, 0, 0), 5186);
        var layer = new OrthoImageInfo(200, 200, 1, new GeoReference(l.Easting, l.Northing, 0.25, -0.25, 0, 0), layerEpsg);

        var alignment = OrthoLayerAligner.Align(baseInfo, layer);

        Assert.True(alignment.IsAligned);
        // The transform takes layer pixels to base pixels; with layer EPSG 5187 the images lie in
        // different belts and must still meet within 0.01 pixel.
        var (x, y) = alignment.Transform.Apply(0, 0);
        Assert.Equal(40, x, 0.01);
        Assert.Equal(20, y, 0.01);
    }
}
