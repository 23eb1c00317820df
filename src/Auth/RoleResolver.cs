/*
 * Resolves a player's roles from the persisted role store, adding Admin for the player whose
 * Telegram id matches the configured super admin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using ALDENO.Configuration;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.API.Auth
{
    public class RoleResolver : IRoleResolver
    {
        private readonly AldenoConfiguration _configuration;
        private readonly IPlayerRolesStore _store;
        private readonly ILogger<RoleResolver> _logger;

        public RoleResolver(AldenoConfiguration configuration, IPlayerRolesStore store, ILogger<RoleResolver> logger)
        {
            _configuration = configuration;
            _store = store;
            _logger = logger;
        }

        /// <summary>
        /// Leaves the store and logger null; GetRoles then treats persisted roles as empty, so only
        /// the super-admin check applies.
        /// </summary>
        internal RoleResolver(AldenoConfiguration configuration)
        {
            _configuration = configuration;
        }

        public IReadOnlyCollection<Role> GetRoles(PlayerModel player)
        {
            var isSuperAdmin = player.TelegramUserId != null && player.TelegramUserId == _configuration.SuperAdmin;

            // A store failure is logged and treated as no roles, so the call returns fewer rights
            // rather than throwing.
            IReadOnlyCollection<Role> persisted;
            try
            {
                persisted = _store?.GetRoles(player.Id) ?? Array.Empty<Role>();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to read persisted roles for player {PlayerId}; degrading to none.", player.Id);
                persisted = Array.Empty<Role>();
            }

            // Admin goes first and is never duplicated, e.g. the super admin with persisted roles
            // [X] gets [Admin, X], while [Admin, X] is returned unchanged.
            if (isSuperAdmin && !persisted.Contains(Role.Admin))
            {
                return new System.Collections.Generic.List<Role>(new[] { Role.Admin }).Concat(persisted).ToList();
            }

            return persisted;
        }
    }
}
