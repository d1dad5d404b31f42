namespace Lordalin.SyncService;

/// <summary>
/// Service start: the generic host, run as the Windows service the console installs
/// ('LordalinCaSync', see the console's CaSyncServiceHelper), or as a console process
/// anywhere else.
/// </summary>
public static class Program
{
    public static void Main(string[] args) => CreateHostBuilder(args).Build().Run();

    public static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .UseWindowsService(o => o.ServiceName = "LordalinCaSync")
            .ConfigureServices(services =>
            {
                services.AddSingleton<ServiceConfigReader>();
                services.AddSingleton<ResourceMonitor>();
                services.AddSingleton<SyncDbAccess>();
                // Singleton: it holds the 30-minute CA discovery cache.
                services.AddSingleton<CaDiscovery>();
                services.AddScoped<CertSyncRepo>();
                services.AddHostedService<SyncWorker>();
            });
}
