/*
 * Migrates and seeds the security database at startup, then migrates tenant databases one at a
 * time from Global.TenantsQueue, starting with every tenant id stored in the security database.
 * Nothing runs unless Global.HandleMigration is true.
 */
using MelviZa.API.Database.Security;
using MelviZa.API.Database.Security.Models;
using MelviZa.API.Database.Tenants;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace MelviZa.API.Workers;

internal class SetupWorker(IServiceProvider sp, ILogger<SetupWorker> logger) : BackgroundService
{
	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		if (Global.HandleMigration == false)
		{
			return;
		}

		var securityScope = sp.CreateAsyncScope();
		try
		{
			var securityDb = securityScope.ServiceProvider.GetRequiredService<SecurityDb>();
			await securityDb.Database.MigrateAsync(stoppingToken);

			var securitySeeder = securityScope.ServiceProvider.GetRequiredService<SecuritySeeder>();
			await securitySeeder.SeedAsync(stoppingToken);


			await foreach (var tId in securityDb.Set<Tenant>().Select(t => t.TenantId).AsAsyncEnumerable().WithCancellation(stoppingToken))
			{
				Global.TenantsQueue.Enqueue(tId);
			}
			// Polls once per second and migrates at most one tenant per tick; the loop keeps
			// running after the initial ids are drained, so ids queued later are migrated too.
			while (stoppingToken.IsCancellationRequested == false)
			{
				try
				{
					await Task.Delay(1000, stoppingToken);
				}
				catch (TaskCanceledException)
				{
					break;
				}
				if (Global.TenantsQueue.TryDequeue(out string? tId))
				{
					var tenantScope = sp.CreateAsyncScope();
					try
					{
						// Session must get its TenantId before TenantDb is resolved from the same
						// scope.
						tenantScope.ServiceProvider.GetRequiredService<Session>().TenantId = tId;
						var tenantDb = tenantScope.ServiceProvider.GetRequiredService<TenantDb>();
						await tenantDb.Database.MigrateAsync(stoppingToken);
					}
					catch (Exception e) when (!stoppingToken.IsCancellationRequested)
					{
						// Una azienda che non migra non ferma le altre
						logger.LogError(e, "Migrazione del database dell'azienda {TenantId} non riuscita", tId);
					}
					finally
					{
						await tenantScope.DisposeAsync();
					}
				}
			}
		}
		finally
		{
			await securityScope.DisposeAsync();
		}
	}
}
