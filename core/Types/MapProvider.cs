namespace ALDENO.Types;

/// <summary>A map service whose links and place cards are understood.</summary>
public enum MapProvider
{
    Google = 1,
    Yandex = 2,
    TwoGis = 3,
    OpenStreetMap = 4,
    Apple = 5,
    Waze = 6,
}
