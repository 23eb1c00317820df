using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using ALDENO.API.Models.Responses;
using ALDENO.DataProviders.Models;
using ALDENO.Messages;

namespace ALDENO.API.Hubs
{
	/// <summary>
	/// Carries chat events to connected players.
	///
	/// Connections are addressed by the PlayerId claim (see PlayerIdUserIdProvider). The only
	/// client-callable methods register and unregister the connection as a geo chat map watcher.
	/// </summary>
	[Authorize]
	public class ChatHub : Hub
	{
		private readonly IGeoChatWatchers _watchers;
		private readonly IGeoChatReaderResolver _resolver;

		public ChatHub(IGeoChatWatchers _watchers, IGeoChatReaderResolver _resolver)
		{
			this._watchers = _watchers;
			this._resolver = _resolver;
		}


		/// <summary>
		/// The client's map is open and wants GeoChatMessage pushes for it.
		///
		/// Primes the resolver for the player as well, so the first message to reach this
		/// map does not pay for the resolver's loads.
		/// </summary>
		public async Task JoinGeoChat()
		{
			// Connections with no numeric PlayerId claim are never registered as watchers.
			var playerId = PlayerId();
			if (playerId == 0)
			{
				return;
			}

			// Registered before priming, so a message can be pushed while priming is still
			// running.
			_watchers.Add(Context.ConnectionId, playerId);
			await _resolver.PrimeAsync(playerId, Context.ConnectionAborted);
		}

		/// <summary>
		/// The client left its map, so geo chat pushes to this connection stop.
		/// </summary>
		public Task LeaveGeoChat()
		{
			_watchers.Remove(Context.ConnectionId);
			return Task.CompletedTask;
		}


		/// <summary>
		/// Drops the watcher entry however the connection ends, so a crashed client receives no geo
		/// chat pushes.
		/// </summary>
		public override Task OnDisconnectedAsync(Exception? exception)
		{
			_watchers.Remove(Context.ConnectionId);
			return base.OnDisconnectedAsync(exception);
		}

		private int PlayerId()
		{
			var playerIdClaim = Context.User?.FindFirst("PlayerId")?.Value;
			return int.TryParse(playerIdClaim, out var playerId) ? playerId : 0;
		}
	}


	/// <summary>
	/// Routes SignalR user connections by the PlayerId claim. One id can hold several connections.
	/// </summary>
	public sealed class PlayerIdUserIdProvider : IUserIdProvider
	{
		public string? GetUserId(HubConnectionContext connection)
		{
			// Returns the raw claim, so the user id matches playerId.ToString() used when sending.
			return connection.User?.FindFirst("PlayerId")?.Value;
		}
	}


	/// <summary>
	/// Connection ids of the geo chat map watchers, mapped to their player ids.
	/// </summary>
	public sealed class GeoChatWatchers : IGeoChatWatchers
	{
		private readonly ConcurrentDictionary<string, int> _connections = new();

		public void Add(string connectionId, int playerId)
		{
			// Rejoining on the same connection overwrites the entry and adds no duplicate.
			_connections[connectionId] = playerId;
		}

		public void Remove(string connectionId)
		{
			_connections.TryRemove(connectionId, out _);
		}

		/// <summary>
		/// A snapshot with each player once, so a player with two open maps is resolved and sent to
		/// once; SendAsync reaches all of that player's connections anyway.
		/// </summary>
		public IReadOnlyCollection<int> PlayerIds => _connections.Values.Distinct().ToArray();
	}


	/// <summary>
	/// Fans chat events out to every connection of the right user. Service methods call those
	/// users' clients directly, without joining groups.
	/// </summary>
	public sealed class SignalRChatLiveBroadcaster : IChatLiveBroadcaster
	{
		private readonly IHubContext<ChatHub> _hub;
		private readonly IGeoChatWatchers _watchers;
		private readonly IGeoChatReaderResolver _resolver;
		private readonly ILogger<SignalRChatLiveBroadcaster> _logger;

		public const string PrivateMessageMethod = "PrivateMessage";
		public const string PrivateReadMethod = "PrivateRead";
		public const string GeoChatMessageMethod = "GeoChatMessage";
		public const string GeoChatSeenMethod = "GeoChatSeen";
		public const string GeoChatMessagesHiddenMethod = "GeoChatMessagesHidden";
		public const string GeoChatBanMethod = "GeoChatBan";

		public SignalRChatLiveBroadcaster(
			IHubContext<ChatHub> _hub,
			IGeoChatWatchers _watchers,
			IGeoChatReaderResolver _resolver,
			ILogger<SignalRChatLiveBroadcaster> _logger)
		{
			this._hub = _hub;
			this._watchers = _watchers;
			this._resolver = _resolver;
			this._logger = _logger;
		}


		public Task PrivateMessageAsync(PrivateMessagesModel message, CancellationToken cancellationToken = default)
		{
			return SendAsync(message.RecipientId, PrivateMessageMethod,
				new object[] { new PrivateMessageResponse(message, null) }, cancellationToken);
		}

		public Task PrivateReadAsync(int readerId, int authorId, int? upToId, CancellationToken cancellationToken = default)
		{
			// Tells the author that readerId has read their messages up to upToId.
			return SendAsync(authorId, PrivateReadMethod, new object[] { readerId, upToId }, cancellationToken);
		}

		public Task GeoChatMessageAsync(GeoChatMessageModel message, CancellationToken cancellationToken = default)
		{
			// Each watching player gets the message only when the resolver finds it visible
			// to them; a failure for one player does not stop the others.
			return Task.WhenAll(_watchers.PlayerIds.Select(async playerId =>
			{
				try
				{
					var view = await _resolver.ResolveAsync(message, playerId, cancellationToken);
					if (view.Visible)
					{
						await SendAsync(playerId, GeoChatMessageMethod,
							new object[] { new GeoChatMessageResponse(message, view, playerId) }, cancellationToken);
					}
				}
				catch (Exception e)
				{
					_logger.LogWarning(e, "Geo chat message {MessageId} was not pushed to player {PlayerId}", message.Id, playerId);
				}
			}));
		}

		public Task GeoChatSeenAsync(int authorId, IReadOnlyCollection<int> messageIds, CancellationToken cancellationToken = default)
		{
			// Copied to an array so the pushed payload is a plain list.
			return SendAsync(authorId, GeoChatSeenMethod, new object[] { messageIds.ToArray() }, cancellationToken);
		}

		public Task GeoChatMessagesHiddenAsync(IReadOnlyCollection<int> messageIds, int? keepForAuthorId, CancellationToken cancellationToken = default)
		{
			// One push per watching player, except the author named by keepForAuthorId.
			return Task.WhenAll(_watchers.PlayerIds
				.Where(playerId => playerId != keepForAuthorId)
				.Select(playerId => HideForWatcherAsync(messageIds, playerId, cancellationToken)));
		}

		private async Task HideForWatcherAsync(IReadOnlyCollection<int> messageIds, int playerId, CancellationToken cancellationToken)
		{
			try
			{
				var readerState = await _resolver.GetReaderStateAsync(playerId, cancellationToken);
				// Moderators get no hide push.
				if (readerState.IsModerator)
				{
					return;
				}

				await SendAsync(playerId, GeoChatMessagesHiddenMethod, new object[] { messageIds.ToArray() }, cancellationToken);
			}
			catch (Exception e)
			{
				_logger.LogWarning(e, "Hidden geo chat messages were not pushed to player {PlayerId}", playerId);
			}
		}

		public Task GeoChatBanAsync(int playerId, PlayerBan ban, CancellationToken cancellationToken = default)
		{
			// Tells the player about the change in their geo chat ban the moment it happens.
			return SendAsync(playerId, GeoChatBanMethod, new object[] { ChatBanResponse.From(ban) }, cancellationToken);
		}

		private async Task SendAsync(int playerId, string method, object[] args, CancellationToken cancellationToken)
		{
			try
			{
				// Players with no open connection are simply not reached; SignalR keeps nothing to
				// deliver later.
				await _hub.Clients.User(playerId.ToString()).SendCoreAsync(method, args, cancellationToken);
			}
			catch (Exception e)
			{
				_logger.LogWarning(e, "Chat hub {Method} to player {PlayerId} failed", method, playerId);
			}
		}
	}
}
