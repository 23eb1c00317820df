using NetTopologySuite.Geometries;

namespace ALDENO.Services;

public static class Geocoding
{
    private static readonly GeometryFactory Factory = new(new PrecisionModel(), 4326);

    public static Point CreatePoint(double longitude, double latitude) => Factory.CreatePoint(new Coordinate(longitude, latitude));
}
