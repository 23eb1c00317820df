/*
 * Declares batch registration of new games for one player, taking a list of game requests and
 * returning a list of batch entity responses, with optional cancellation.
 */
using Microsoft.Extensions.Logging;
using NetTopologySuite.Algorithm;
using NetTopologySuite.Geometries;
using System.Collections.Generic;
using System.Threading.Tasks;
using ALDENO.API.Models.Requests;
using ALDENO.API.Models.Responses;
using ALDENO.DataProviders.Models;
using ALDENO.DataProviders.Repositories;

namespace ALDENO.API.Services
{
    public interface IGameRegistrationService
    {
        Task<List<GameBatchEntityResponse>> RegisterGamesAsync(int playerId, List<NewGameRequest> requests, CancellationToken cancellationToken = default);
    }
}
