/*
 * Runs the integration work as a hosted background service: ExecuteAsync creates a coordinator and
 * awaits its StartAsync with the host's stopping token. RunAsConsoleAsync runs the same path
 * outside the host.
 */
using SolveLor.Service.Extensions;
using SolveLor.Entities.Models;
using EllaNo.Core;
using EllaNo.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ExchangeOnlineConnectorUtility.Service
{
    public class ServiceWorker : BackgroundService
    {
        public ServiceWorker()
        {
        }

        public async Task RunAsConsoleAsync()
        {
            Console.WriteLine("Running console");
            // Passing CancellationToken.None means the coordinator never receives a stop signal in
            // console mode.
            await ExecuteAsync(CancellationToken.None);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
               IntegrationServiceCoordinator coordinator = new IntegrationServiceCoordinator();
               await coordinator.StartAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                // Catching here lets the worker's task complete instead of faulting. Only the
                // exception message is logged, not the stack trace.
                Program.Logger.LogError("Error creating NamedPipeServerManager. Error: " + ex.Message);
            }
        }
    }
}
