using NetTopologySuite.Geometries;

namespace ALDENO.Services;

public static class Geocoding
{
    private const double EarthRadiusMetres = 6371008.8;

    private static readonly GeometryFactory Factory = new(new PrecisionModel(), 4326);

    public static Point CreatePoint(double longitude, double latitude) => Factory.CreatePoint(new Coordinate(longitude, latitude));

    /// <summary>The great-circle (Haversine) distance in metres between two points of longitude X and latitude Y.</summary>
    public static double DistanceMetres(Point a, Point b)
    {
        static double Rad(double degrees) => degrees * Math.PI / 180;
        var dLat = Rad(b.Y - a.Y);
        var dLon = Rad(b.X - a.X);
        var h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(Rad(a.Y)) * Math.Cos(Rad(b.Y)) * Math.Pow(Math.Sin(dLon / 2), 2);
        return 2 * EarthRadiusMetres * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }
}
