using NetTopologySuite.Geometries;

namespace ALDENO.Services;

public static class Geocoding
{
    private static readonly GeometryFactory Factory = new(new PrecisionModel(), 4326);

    public static Point CreatePoint(double longitude, double latitude) => Factory.CreatePoint(new Coordinate(longitude, latitude));

    private const double EarthRadiusMeters = 6_371_000;

    /// <summary>The great-circle (haversine) distance in metres between two points of longitude X and latitude Y.</summary>
    public static double DistanceMeters(Point a, Point b)
    {
        static double Rad(double degrees) => degrees * Math.PI / 180;
        double dLat = Rad(b.Y - a.Y), dLon = Rad(b.X - a.X);
        double h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(Rad(a.Y)) * Math.Cos(Rad(b.Y)) * Math.Pow(Math.Sin(dLon / 2), 2);
        return 2 * EarthRadiusMeters * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }
}
