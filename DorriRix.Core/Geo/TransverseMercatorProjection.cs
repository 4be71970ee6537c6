/*
 * Projects latitude/longitude onto a transverse Mercator plane and back, with ellipsoid, origin,
 * scale factor and false offsets fixed per instance. The constructor derives the eccentricities
 * and the meridian arc of the origin latitude once. ToPlane adds the point's own meridian arc and
 * series in the longitude offset. ToGeographic inverts the arc to a footpoint latitude and
 * corrects it with series in the scaled easting. Both return the None value for invalid input and
 * never modify the instance.
 */
using System;
using DorriRix.Abstractions.Geo;

namespace DorriRix.Core.Geo;

/// <summary>
/// 일반 횡축 메르카토르(Transverse Mercator) 투영. Snyder, Map Projections — A Working
/// Manual의 급수를 쓴다.
///
/// 이유: 클래스 하나를 좌표계마다 복제하지 않고 원점·타원체·가산값·축척계수를 매개변수로 받아
/// EPSG 코드만으로 정합한다. Datum 변환(TOWGS84)은 하지 않는다.
/// </summary>
public sealed class TransverseMercatorProjection
{
    private readonly double _semiMajorAxis;
    private readonly double _eccentricitySquared;
    private readonly double _secondEccentricitySquared;
    private readonly double _originLongitude;
    private readonly double _scaleFactor;
    private readonly double _falseEasting;
    private readonly double _falseNorthing;
    /// <summary>
    /// Meridian arc from the equator to the origin latitude. ToPlane subtracts it and ToGeographic
    /// adds it back, so northings count from the origin parallel; it is 0 for origin latitude 0.
    /// </summary>
    private readonly double _originMeridianArc;

    public int Epsg { get; }
    public string Name { get; }

    public TransverseMercatorProjection(
        int epsg,
        string name,
        double semiMajorAxis,
        double inverseFlattening,
        double originLatitudeDegrees,
        double originLongitudeDegrees,
        double scaleFactor,
        double falseEasting,
        double falseNorthing)
    {
        Epsg = epsg;
        Name = name;
        _semiMajorAxis = semiMajorAxis;

        // With inverse flattening 298.257223563, f ≈ 0.0033528, e² = f(2 − f) ≈ 0.0066944, and e′²
        // = e²/(1 − e²) ≈ 0.0067395.
        var flattening = 1.0 / inverseFlattening;
        _eccentricitySquared = flattening * (2.0 - flattening);
        _secondEccentricitySquared = _eccentricitySquared / (1.0 - _eccentricitySquared);

        _originLongitude = double.DegreesToRadians(originLongitudeDegrees);
        _scaleFactor = scaleFactor;
        _falseEasting = falseEasting;
        _falseNorthing = falseNorthing;
        // This must stay after the assignments above: MeridianArc reads _semiMajorAxis and
        // _eccentricitySquared, which would still be zero if it ran earlier.
        _originMeridianArc = MeridianArc(double.DegreesToRadians(originLatitudeDegrees));
    }

    public TmPlanePoint ToPlane(GeoPoint point)
    {
        if (!point.IsValid)
        {
            return TmPlanePoint.None;
        }

        var latitude = double.DegreesToRadians(point.Latitude);
        var deltaLongitude = double.DegreesToRadians(point.Longitude) - _originLongitude;
        var sin = Math.Sin(latitude);
        var cos = Math.Cos(latitude);
        var tan = Math.Tan(latitude);

        // curvatureRadius is the prime-vertical radius N at this latitude. d is the longitude
        // offset scaled by cos φ, and the series below are powers of it.
        var curvatureRadius = _semiMajorAxis / Math.Sqrt(1.0 - _eccentricitySquared * sin * sin);
        var tanSquared = tan * tan;
        var etaSquared = _secondEccentricitySquared * cos * cos;
        var d = deltaLongitude * cos;
        var d2 = d * d;
        var d3 = d2 * d;
        var d4 = d3 * d;
        var d5 = d4 * d;
        var d6 = d5 * d;

        // Easting uses odd powers of d and northing even powers. A point on the central meridian
        // (d = 0) therefore gets easting exactly falseEasting, and northing falseNorthing plus k0
        // times the arc difference, which is zero at the origin latitude.
        var easting = _falseEasting + _scaleFactor * curvatureRadius *
            (d + (1 - tanSquared + etaSquared) * d3 / 6
               + (5 - 18 * tanSquared + tanSquared * tanSquared + 72 * etaSquared
                  - 58 * _secondEccentricitySquared) * d5 / 120);

        var northing = _falseNorthing + _scaleFactor *
            (MeridianArc(latitude) - _originMeridianArc +
             curvatureRadius * tan * (d2 / 2
               + (5 - tanSquared + 9 * etaSquared + 4 * etaSquared * etaSquared) * d4 / 24
               + (61 - 58 * tanSquared + tanSquared * tanSquared + 600 * etaSquared
                  - 330 * _secondEccentricitySquared) * d6 / 720));

        return new TmPlanePoint(easting, northing);
    }

    public GeoPoint ToGeographic(TmPlanePoint point)
    {
        if (!point.IsValid)
        {
            return GeoPoint.None;
        }

        // Removing the false northing and the scale factor gives back the arc from the equator.
        // FootpointLatitude then finds the latitude on the central meridian with that arc.
        var arc = _originMeridianArc + (point.Northing - _falseNorthing) / _scaleFactor;
        var footpointLatitude = FootpointLatitude(arc);
        var sin = Math.Sin(footpointLatitude);
        var cos = Math.Cos(footpointLatitude);
        var tan = Math.Tan(footpointLatitude);

        var eccentricityTerm = 1 - _eccentricitySquared * sin * sin;
        var curvatureRadius = _semiMajorAxis / Math.Sqrt(eccentricityTerm);
        var meridianRadius = _semiMajorAxis * (1 - _eccentricitySquared) / (eccentricityTerm * Math.Sqrt(eccentricityTerm));
        var tanSquared = tan * tan;
        var etaSquared = _secondEccentricitySquared * cos * cos;
        // x is the easting offset in units of k0·N. The latitude correction uses its even powers,
        // and the longitude series its odd powers divided by cos of the footpoint latitude.
        var x = (point.Easting - _falseEasting) / (curvatureRadius * _scaleFactor);
        var x2 = x * x;
        var x3 = x2 * x;
        var x4 = x3 * x;
        var x5 = x4 * x;
        var x6 = x5 * x;
        var x7 = x6 * x;

        var latitude = footpointLatitude - curvatureRadius * tan / meridianRadius *
            (x2 / 2
             - (5 + 3 * tanSquared + 10 * etaSquared - 4 * etaSquared * etaSquared
                - 9 * _secondEccentricitySquared) * x4 / 24
             + (61 + 90 * tanSquared + 298 * etaSquared + 45 * tanSquared * tanSquared
                - 252 * _secondEccentricitySquared - 3 * etaSquared * etaSquared) * x6 / 720);

        var longitude = _originLongitude + (x
            - (1 + 2 * tanSquared + etaSquared) * x3 / 6
            + (5 - 2 * etaSquared + 28 * tanSquared - 3 * etaSquared * etaSquared
               + 8 * _secondEccentricitySquared + 24 * tanSquared * tanSquared) * x5 / 120) / cos;

        return new GeoPoint(double.RadiansToDegrees(latitude), double.RadiansToDegrees(longitude));
    }

    /// <summary>자오선 호의 길이 (Snyder, 식 3-21).</summary>
    private double MeridianArc(double latitude)
    {
        // Series in e², e⁴ and e⁶ with latitude in radians; at latitude 0 every term vanishes and
        // the arc is 0.
        var e2 = _eccentricitySquared;
        var e4 = e2 * e2;
        var e6 = e4 * e2;
        return _semiMajorAxis * (
              (1 - e2 / 4 - 3 * e4 / 64 - 5 * e6 / 256) * latitude
            - (3 * e2 / 8 + 3 * e4 / 32 + 45 * e6 / 1024) * Math.Sin(2 * latitude)
            + (15 * e4 / 256 + 45 * e6 / 1024) * Math.Sin(4 * latitude)
            - 35 * e6 / 3072 * Math.Sin(6 * latitude));
    }

    /// <summary>자오선 호 길이 역산 (Snyder, 식 3-26): 발자국 위도(footpoint latitude).</summary>
    private double FootpointLatitude(double meridianArc)
    {
        var e2 = _eccentricitySquared;
        var e4 = e2 * e2;
        var e6 = e4 * e2;
        // mu divides the arc by the same linear coefficient MeridianArc uses. The two methods
        // therefore invert each other to series accuracy, with e1 driving the sin 2mu to sin 8mu
        // corrections.
        var mu = meridianArc / (_semiMajorAxis * (1 - e2 / 4 - 3 * e4 / 64 - 5 * e6 / 256));
        var e1 = (1 - Math.Sqrt(1 - e2)) / (1 + Math.Sqrt(1 - e2));
        var e1Squared = e1 * e1;
        var e1Cubed = e1Squared * e1;
        var e1Fourth = e1Cubed * e1;
        return mu
            + (3 * e1 / 2 - 27 * e1Cubed / 32) * Math.Sin(2 * mu)
            + (21 * e1Squared / 16 - 55 * e1Fourth / 32) * Math.Sin(4 * mu)
            + 151 * e1Cubed / 96 * Math.Sin(6 * mu)
            + 1097 * e1Fourth / 512 * Math.Sin(8 * mu);
    }
}
