using System;
using System.Buffers;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using ALDENO.API.Configuration;
using ALDENO.API.Controllers;
using ALDENO.API.Extensions;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Idempotency
{
	/// <summary>
	/// <para>
	/// Makes mutating requests carrying an Idempotency-Key header safe to retry.
	/// </para>
	/// <para>
	/// Placed after authentication so the key is namespaced by player: clients generate
	/// arbitrary keys (UUIDs), and a shared namespace would let one player reserve or
	/// replay another player's key.
	/// </para>
	/// <para>
	/// The first request stores its response in the idempotency_key table. A retry with
	/// the same key replays the stored response. A retry that arrives while the first
	/// request is still running gets 409 Conflict and should back off. A retry with the
	/// same key but a different request gets 422 Unprocessable Entity. Stored responses
	/// expire after the configured retention period.
	/// </para>
	/// <para>
	/// The middleware buffers responses of covered requests before storing them, so a
	/// covered endpoint must not stream large responses. Covered requests are POST, PUT,
	/// PATCH and DELETE requests to controller actions; specific actions opt out
	/// with <see cref="SkipIdempotencyAttribute"/>, and when the store itself is down
	/// covered requests fall through without replay protection.
	/// </para>
	/// </summary>
	public class IdempotencyMiddleware
	{
		private readonly RequestDelegate _next;
		/// <summary>
		/// Options are read on each request, not captured at construction.
		/// </summary>
		private readonly IOptions<IdempotencyOptions> _options;
		private readonly TimeProvider _timeProvider;
		private readonly ILogger<IdempotencyMiddleware> _logger;

		// Longest key the client may send. UUIDs and other short identifiers are expected,
		// 64 covers them while keeping a single index entry small.
		private const int MaxKeyLength = 64;

		// A key can never contain a character that breaks a header or a log line.
		private static readonly SearchValues<char> KeyChars =
			SearchValues.Create("0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz-_");

		public IdempotencyMiddleware(
			RequestDelegate _next,
			IOptions<IdempotencyOptions> _options,
			TimeProvider _timeProvider,
			ILogger<IdempotencyMiddleware> _logger)
		{
			this._next = _next;
			this._options = _options;
			this._timeProvider = _timeProvider;
			this._logger = _logger;
		}

		/// <summary>
		/// Claims the key and runs, waits or replays.
		/// </summary>
		public async Task InvokeAsync(HttpContext context, IIdempotencyRepository repository)
		{

			var options = _options.Value;
			// Any request lacking the header, or not covered, passes straight through untouched.
			StringValues headerValue = default;
			var covered = options.Enabled &&
				IsCovered(context) &&
				context.Request.Headers.TryGetValue(IdempotencyHeaders.Key, out headerValue);
			if (!covered)
			{
				await _next(context);
				return;
			}

			// A repeated header gives several values and is rejected like an empty one.
			var key = headerValue.Count == 1 ? headerValue[0] : null;
			if (string.IsNullOrEmpty(key) ||
				key.Length > MaxKeyLength ||
				key.AsSpan().ContainsAnyExcept(KeyChars))
			{
				await WriteErrorAsync(context, ErrorCode.InvalidInput,
					$"Idempotency-Key must be 1-{MaxKeyLength} letters, digits, '-' or '_'.",
					StatusCodes.Status400BadRequest);
				return;
			}

			// The claim uses the request hash to tell a retry from a different request.
			var keyBytes = Encoding.UTF8.GetBytes(key);
			// Hashing reads the whole body before the claim, so a huge body is read even for a
			// retry that will be replayed.
			var requestHash = await ComputeRequestHashAsync(context.Request, keyBytes, context.RequestAborted);

			IdempotencyClaim claim;
			try
			{
				// Only a SHA-256 digest of the key is stored. CancellationToken.None keeps a
				// client disconnect from leaving the claim half made.
				claim = await repository.ClaimAsync(GetPlayerId(context),
					SHA256.HashData(keyBytes), requestHash,
					options.Retention, options.InProgressTimeout, CancellationToken.None);
			}
			catch (Exception e)
			{
				// The store is a side safety net: a database hiccup must not 500
				// every retryable call, so the request runs unprotected.
				_logger.LogError(e, "Idempotency key store failed; {Method} {Path} runs without replay protection",
					context.Request.Method, context.Request.Path.Value);
				await _next(context);
				return;
			}

			switch (claim.Status)
			{
				case IdempotencyClaimStatus.Claimed:
					// Row is non-null for Claimed, Replay and InProgress; the default case does
					// not read it.
					await RunAndStoreAsync(context, repository, claim.Row!, options);
					break;

				case IdempotencyClaimStatus.Replay:
					await ReplayAsync(context, claim.Row!);
					break;

				case IdempotencyClaimStatus.InProgress:
					await WriteInProgressAsync(context, claim.Row!);
					break;

				// Any other status means the same key came with a different request hash.
				default:
					_logger.LogWarning("{Header} reused for a different request: {Method} {Path}",
						IdempotencyHeaders.Key, context.Request.Method, context.Request.Path.Value);
					await WriteErrorAsync(context, ErrorCode.InvalidInput,
						"This Idempotency-Key was already used for a different request.",
						StatusCodes.Status422UnprocessableEntity);
					break;
			}
		}

		/// <summary>
		/// Mutating requests to controller actions, unless the action opts out with
		/// <see cref="SkipIdempotencyAttribute"/>.
		/// </summary>
		private static bool IsCovered(HttpContext context)
		{
			var method = context.Request.Method;
			if (!HttpMethods.IsPost(method) && !HttpMethods.IsPut(method) &&
				!HttpMethods.IsPatch(method) && !HttpMethods.IsDelete(method))
			{
				return false;
			}

			var metadata = context.GetEndpoint()?.Metadata;
			// Minimal APIs, static files and other non-controller endpoints are never covered.
			return metadata?.GetMetadata<ControllerActionDescriptor>() != null &&
				metadata.GetMetadata<SkipIdempotencyAttribute>() == null;
		}

		// PlayerId claim, read only to namespace claims; 0 when absent.
		private static int GetPlayerId(HttpContext context)
		{
			// Anonymous callers all share namespace 0.
			return int.TryParse(context.User.FindFirst("PlayerId")?.Value, out var playerId)
				? playerId
				: 0;
		}

		// SHA-256 keyed with the caller's own key: retries still match their first
		// attempt, outsiders learn nothing about the body from the stored hash.
		private static async Task<byte[]> ComputeRequestHashAsync(HttpRequest request, byte[] keyBytes,
			CancellationToken cancellationToken)
		{
			using var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, keyBytes);
			hmac.AppendData(Encoding.UTF8.GetBytes(
				$"{request.Method} {request.Path.Value}{request.QueryString.Value}\n"));
			// Buffering lets the body be rewound and read again by model binding after hashing.
			request.EnableBuffering();

			// Pooled 16 KB chunk keeps large bodies out of a single allocation; it is returned
			// even if the read throws.
			var chunk = ArrayPool<byte>.Shared.Rent(16 * 1024);
			try
			{
				int read;
				while ((read = await request.Body.ReadAsync(chunk, cancellationToken)) > 0)
				{
					hmac.AppendData(chunk, 0, read);
				}
			}
			finally
			{
				ArrayPool<byte>.Shared.Return(chunk);
			}

			// Later middleware still needs the body.
			request.Body.Position = 0;
			return hmac.GetHashAndReset();
		}

		private async Task RunAndStoreAsync(HttpContext context, IIdempotencyRepository repository, IdempotencyKeyModel row, IdempotencyOptions options)
		{

			// The request runs to completion even when the client disconnects; a retry
			// then learns the result from the replay.
			var clientAborted = context.RequestAborted;
			// Handlers that observe RequestAborted now run on even after the client has gone.
			context.RequestAborted = CancellationToken.None;

			var originalBody = context.Response.Body;
			using var buffer = new MemoryStream();
			// The response is captured whole so it can be stored before anything reaches the
			// client.
			context.Response.Body = buffer;
			var completed = false;
			try
			{
				await _next(context);
				completed = await TryCompleteAsync(context.Response, repository, row, buffer,
					options);
			}
			finally
			{
				// The real body is restored even when the handler throws; an uncompleted claim is
				// released so a retry can run again.
				context.Response.Body = originalBody;
				if (!completed)
				{
					await ReleaseAsync(repository, row);
				}
			}

			// The client is answered only after storing, so a replayed response matches exactly
			// what was sent.
			buffer.Position = 0;
			try
			{
				// Only this copy honours the client's abort token.
				await buffer.CopyToAsync(originalBody, clientAborted);
			}
			catch (Exception) when (clientAborted.IsCancellationRequested)
			{
				// Client closed; nothing to answer and a retry will replay instead.
			}
		}

		private async Task<bool> TryCompleteAsync(HttpResponse response, IIdempotencyRepository repository, IdempotencyKeyModel row, MemoryStream buffer, IdempotencyOptions options)
		{
			// 5xx is a server failure and 429 a transient load rejection: neither is a
			// determined outcome of the request, so the next retry must get a fresh
			// attempt instead of this response.
			if (response.StatusCode is >= 500 or 429)
			{
				return false;
			}

			// Oversized responses are still sent, just not stored; the key is released and a retry
			// runs the request again.
			if (buffer.Length > options.MaxResponseBytes)
			{
				_logger.LogWarning("Response of {Path} ({Bytes} bytes) exceeds Idempotency:MaxResponseBytes and is not stored for retries",
					response.HttpContext.Request.Path.Value, buffer.Length);
				return false;
			}

			var location = response.Headers.Location;
			var locationValues = location.Count > 0 ? location.ToString() : null;
			try
			{
				// Storing checks the lock token, so a row taken over after InProgressTimeout
				// rejects the late writer and reports false.
				return await repository.CompleteAsync(row.Id, row.LockToken, response.StatusCode, response.ContentType,
					locationValues, buffer.ToArray(), CancellationToken.None);
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Failed to store the response of {Path} for idempotent retries",
					response.HttpContext.Request.Path.Value);
				return false;
			}
		}

		private async Task ReleaseAsync(IIdempotencyRepository repository, IdempotencyKeyModel row)
		{
			try
			{
				await repository.ReleaseAsync(row.Id, row.LockToken, CancellationToken.None);
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Failed to release idempotency key {Id}", row.Id);
			}
		}

		private static async Task ReplayAsync(HttpContext context, IdempotencyKeyModel row)
		{
			var response = context.Response;
			// Claim guarantees the status once a key leaves the in-progress state.
			response.StatusCode = row.StatusCode!.Value;
			response.ContentType = row.ContentType;
			if (row.Location != null)
			{
				response.Headers.Location = row.Location;
			}
			response.Headers[IdempotencyHeaders.Replayed] = "true";
			if (row.ResponseBody is { Length: > 0 } body)
			{
				// Headers other than status, content type and Location are not replayed.
				await response.Body.WriteAsync(body, context.RequestAborted);
			}
		}

		// Suggests a quick retry while the first attempt is young and backs off once
		// it has been running for a while.
		private Task WriteInProgressAsync(HttpContext context, IdempotencyKeyModel row)
		{
			var age = _timeProvider.GetUtcNow().UtcDateTime - row.LockedAt;
			// For example, an attempt 3 seconds old suggests 1 second, and one 8 seconds old
			// suggests 5.
			int retryAfterSeconds = age < TimeSpan.FromSeconds(5) ? 1 : 5;

			context.Response.Headers[IdempotencyHeaders.Status] = IdempotencyHeaders.InProgress;
			context.Response.SetRetryAfter(TimeSpan.FromSeconds(retryAfterSeconds));
			return WriteErrorAsync(context, ErrorCode.IdempotencyRequestInProgress,
				"A request with this Idempotency-Key is still being processed. Retry later.",
				StatusCodes.Status409Conflict);
		}

		private static Task WriteErrorAsync(HttpContext context, ErrorCode errorCode, string detail, int status)
		{
			var result = AldenoControllerBase.ErrorResult(errorCode, detail, status, null);
			// A bare ActionContext is built because no controller action has run at this point.
			return result.ExecuteResultAsync(new ActionContext(context, context.GetRouteData(), new ActionDescriptor()));
		}
	}
}
