using ALDENO.Types;

namespace ALDENO.DataProviders.Abstractions;

/// <summary>The roles stored for players.</summary>
public interface IPlayerRolesStore
{
    IReadOnlyCollection<Role> GetRoles(int playerId);
}
