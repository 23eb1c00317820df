using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Database;
using ALDENO.Types;

namespace ALDENO.DataProviders;

public class PlayerRolesStore(AldenoDbContext db) : IPlayerRolesStore
{
    public IReadOnlyCollection<Role> GetRoles(int playerId) =>
        db.PlayerRoles.Where(r => r.PlayerId == playerId).Select(r => r.Role).ToList();
}
