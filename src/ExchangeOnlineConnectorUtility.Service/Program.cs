using SolveLor.Abstractions;
using SolveLor.Service.Extensions;
using SolveLor.Entities.Models;
using SolveLor.LiteDb;
using EllaNo.Core;
using EllaNo.Core.Interfaces;
using LiteDB;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ExchangeOnlineConnectorUtility.Service
{
    public class Program
    {
        public static IServiceProvider ServiceProvider { get; private set; }
        public static IConfiguration Configuration { get; private set; }
        public static Logger Logger { get; private set; }

        public static void Main(string[] args)
        {
            // Set the current directory to the application's base directory
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            Logger = new Logger(LogAppComponent.Service, LogAppArea.EOSvcWorker);

            // Build the configuration
            var builder = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appservicesettings.json", optional: true, reloadOnChange: true);

            Configuration = builder.Build();

            // Initialize and register services
            var services = new ServiceCollection();
            ConfigureServices(services);

            // Build the service provider
            ServiceProvider = services.BuildServiceProvider();

            // Run the host; the hosted service worker does the background work
            var host = Host.CreateDefaultBuilder(args)
                .UseWindowsService(options => { options.ServiceName = "ExchangeOnlineConnectorService"; })
                .ConfigureServices((hostContext, services) => {
                    services.AddHostedService<ServiceWorker>();
                })
                .Build();
            host.Run();

            Logger.LogInformation("Running windows service application");
        }

        private static void ConfigureServices(IServiceCollection services)
        {
            // Configure LiteDbOptions from appservicesettings.json
            services.Configure<LiteDbOptions>(Configuration?.GetSection("ConnectionStrings"));

            // Register LiteDbRepository as a singleton
            services.AddSingleton<IRepository<ILiteRepository>, LiteDbRepository>();

            // Register data services
            // AddDataService to the services to enable interactions with the data 
            services.AddDataService<User>();

            // Register servers
            services.AddSingleton<IMailServerManager, MailServerManager>();
            services.AddSingleton<IMSALUserManager, MSALUserManager>();

            // Add the Servers data service 
            services.AddDataService<Server>();

            // Register SoapSettings
            services.Configure<SoapSettings>(Configuration?.GetSection("SoapSettingStrings"));

            // Register the Microsoft mail servers the proxies reach
            services.Configure<MicrosoftServerSettings>(Configuration?.GetSection("MicrosoftServerSettingStrings"));
        }
    }

    public class ConnectionStrings
    {
        public string LocalDatabase { get; set; }
    }

    public class SoapSettingStrings
    {
        public string SoapSettings { get; set; }
    }

    public class SoapSettings
    {
        public int? Port { get; set; }
        public bool? UseTLS { get; set; }
        public int? Timeout { get; set; }
    }

    public class MicrosoftServerSettings
    {
        public string? Pop3Host { get; set; }
        public int? Pop3Port { get; set; }
        public string? SmtpHost { get; set; }
        public int? SmtpPort { get; set; }
    }
}
