namespace ALDENO.Types;

/// <summary>A map service a place comes from.</summary>
public enum MapProvider
{
    Google,
    Yandex,
    OpenStreetMap,
}
