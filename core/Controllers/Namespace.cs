namespace ALDENO.Controllers;

/// <summary>Marks the namespace that the API's controllers import; nothing of the core lives here yet.</summary>
internal static class NamespaceMarker
{
}
