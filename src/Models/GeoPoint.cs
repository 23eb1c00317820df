/*
 * Holds a longitude and latitude pair and builds a NetTopologySuite Point from it through
 * Geocoding.CreatePoint, passing longitude first.
 */
using NetTopologySuite.Geometries;
using ALDENO.Services;

namespace ALDENO.API.Models;

public record GeoPoint(double Longitude, double Latitude)
{
    public Point ToNtsPoint() 
        => Geocoding.CreatePoint(Longitude, Latitude);
}
