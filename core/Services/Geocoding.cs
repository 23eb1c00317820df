/*
 * Builds WGS 84 points (SRID 4326, X longitude, Y latitude) and measures great-circle distance
 * between them with the haversine formula.
 */
using NetTopologySuite.Geometries;

namespace ALDENO.Services;

public static class Geocoding
{
    private static readonly GeometryFactory Factory = new(new PrecisionModel(), 4326);

    public static Point CreatePoint(double longitude, double latitude) => Factory.CreatePoint(new Coordinate(longitude, latitude));

    /// <summary>The great-circle (haversine) distance in metres between two points (X longitude, Y latitude).</summary>
    public static double DistanceMeters(Point a, Point b)
    {
        // Mean Earth radius in metres.
        const double EarthRadius = 6371008.8;
        double Radians(double degrees) => degrees * Math.PI / 180;
        var dLat = Radians(b.Y - a.Y);
        var dLon = Radians(b.X - a.X);
        var h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(Radians(a.Y)) * Math.Cos(Radians(b.Y)) * Math.Pow(Math.Sin(dLon / 2), 2);
        // Math.Min keeps rounding from pushing the Asin argument above 1, which would give NaN.
        return 2 * EarthRadius * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }
}
