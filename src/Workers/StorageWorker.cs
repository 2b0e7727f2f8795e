/*
 * Cleans blob storage for every tenant on a timer: each round waits first, reads the tenant list
 * in a short-lived scope, then cleans each tenant in its own scope.
 */
using MelviZa.API.Database.Security;
using MelviZa.API.Database.Security.Models;
using MelviZa.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Threading.Tasks;

namespace MelviZa.API.Workers;

internal class StorageWorker(System.IServiceProvider sp) : BackgroundService
{
	protected override async System.Threading.Tasks.Task ExecuteAsync(System.Threading.CancellationToken stoppingToken)
	{
		while (stoppingToken.IsCancellationRequested == false)
		{
			try
			{
				// Waits 60000 ms (one minute) while a debugger is attached and 3600000 ms (one
				// hour) otherwise; a stop request during the wait ends the loop.
				await Task.Delay(System.Diagnostics.Debugger.IsAttached == true ? 1000 * 60 : 1000 * 60 * 60, stoppingToken);
			}
			catch (TaskCanceledException)
			{
				break;
			}

			var scope = sp.CreateAsyncScope();
			Tenant[] tenants;
			try
			{
				var database = scope.ServiceProvider.GetRequiredService<SecurityDb>();
				tenants = await database.Set<Tenant>().ToArrayAsync(stoppingToken);
			}
			finally
			{
				await scope.DisposeAsync();
			}

			foreach (var tenant in tenants)
			{
				scope = sp.CreateAsyncScope();
				try
				{
					// Session gets the tenant id before IBlobStorage is resolved from this scope;
					// CleanAsync receives no cancellation token, so stopping does not interrupt a
					// clean in progress.
					scope.ServiceProvider.GetRequiredService<Session>().TenantId = tenant.TenantId;
					var blobStorage = scope.ServiceProvider.GetRequiredService<IBlobStorage>();
					await blobStorage.CleanAsync(new CleanRequest(), default);
				}
				finally
				{
					await scope.DisposeAsync();
				}
			}
		}
	}
}
