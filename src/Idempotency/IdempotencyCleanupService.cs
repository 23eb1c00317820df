/*
 * Runs a background loop that, every configured cleanup interval, opens a DI scope, resolves the
 * idempotency repository and deletes rows older than the retention period. ExecuteAsync drives the
 * timer and ends quietly on host shutdown. DeleteExpiredAsync does a single pass and logs its
 * failures so the loop keeps going.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ALDENO.API.Configuration;
using ALDENO.DataProviders.Abstractions;

namespace ALDENO.API.Idempotency
{
	/// <summary>
	/// Deletes stored responses older than the idempotency retention period. Expired
	/// rows are also filtered out at claim time, this only bounds table growth.
	/// </summary>
	public class IdempotencyCleanupService : BackgroundService
	{
		private readonly IServiceScopeFactory _scopeFactory;
		private readonly IOptions<IdempotencyOptions> _options;
		private readonly TimeProvider _timeProvider;
		private readonly ILogger<IdempotencyCleanupService> _logger;

		public IdempotencyCleanupService(
			IServiceScopeFactory _scopeFactory,
			IOptions<IdempotencyOptions> _options,
			TimeProvider _timeProvider,
			ILogger<IdempotencyCleanupService> _logger)
		{
			this._scopeFactory = _scopeFactory;
			this._options = _options;
			this._timeProvider = _timeProvider;
			this._logger = _logger;
		}

		/// <summary>
		/// The first pass runs one full CleanupInterval after start, because PeriodicTimer does not
		/// tick immediately. Options are read once here, so the interval and retention stay fixed
		/// for the service's life.
		/// </summary>
		protected override async Task ExecuteAsync(CancellationToken stoppingToken)
		{
			var options = _options.Value;
			using var timer = new PeriodicTimer(options.CleanupInterval, _timeProvider);

			try
			{
				while (await timer.WaitForNextTickAsync(stoppingToken))
				{
					await DeleteExpiredAsync(options, stoppingToken);
				}
			}
			catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
			{
				// Host shutdown.
			}
		}

		private async Task DeleteExpiredAsync(IdempotencyOptions options, CancellationToken stoppingToken)
		{
			// Errors are logged and swallowed only while the host runs. Once stopping is requested
			// they propagate, and a cancellation then ends the loop in ExecuteAsync.
			try
			{
				// A fresh scope per pass gives the repository a lifetime that ends with this pass.
				using var scope = _scopeFactory.CreateScope();
				var repository = scope.ServiceProvider.GetRequiredService<IIdempotencyRepository>();
				var deleted = await repository.DeleteExpiredAsync(options.Retention, stoppingToken);
				_logger.LogDebug("Deleted {Count} expired idempotency keys", deleted);
			}
			catch (Exception e) when (!stoppingToken.IsCancellationRequested)
			{
				// Best effort: a missed pass runs again after the next interval.
				_logger.LogWarning(e, "Failed to delete expired idempotency keys");
			}
		}
	}
}
