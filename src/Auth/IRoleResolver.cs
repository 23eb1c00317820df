using System.Collections.Generic;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.API.Auth;

/// <summary>
/// Resolves the roles of a <see cref="PlayerModel"/>; keeps role storage
/// and claim minting loosely coupled.
/// </summary>
public interface IRoleResolver
{
    /// <summary>
    /// Returns a read-only set so callers can read the roles but cannot edit the player's stored
    /// roles.
    /// </summary>
    IReadOnlyCollection<Role> GetRoles(PlayerModel player);
}
