using System.Diagnostics;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;
using LorneRo.Teacher.Core;
using LorneRo.Teacher.Core.Services;
using LorneRo.Teacher.Services;
using LorneRo.Teacher.ViewModels;
using LorneRo.Teacher.Views;

namespace LorneRo.Teacher;

public partial class App : Application
{
    private Mutex? _singleInstanceMutex;
    private IHost? _host;
    private ILogger<App>? _logger;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        if (!TryAcquireSingleInstance())
        {
            Shutdown();
            return;
        }

        _host = CreateHostBuilder(e.Args).Build();
        _logger = _host.Services.GetRequiredService<ILogger<App>>();
        // Dispatcher exceptions are logged and marked handled so the window stays open instead of
        // the process ending.
        DispatcherUnhandledException += (_, args) =>
        {
            _logger.LogError(args.Exception, "Unhandled dispatcher exception");
            args.Handled = true;
        };

        var version = FileVersionInfo.GetVersionInfo(Environment.ProcessPath ?? "").FileVersion ?? "0.0.0.0";
        _host.Services.GetRequiredService<DeviceIdentityService>().EnsureInstallMetadata(AppLayout.InstallRoot, version);
        // Starting the host runs the hosted update check in the background.
        await _host.StartAsync();

        var window = _host.Services.GetRequiredService<CefShellWindow>();
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_host != null)
        {
            // Shutdown does not wait for OnExit, so the host is stopped before it returns.
            _host.StopAsync(TimeSpan.FromSeconds(3)).GetAwaiter().GetResult();
            _host.Dispose();
        }

        if (_singleInstanceMutex != null)
        {
            // ReleaseMutex must run on the thread that acquired it; OnExit runs on the UI thread,
            // which is the one that created it in OnStartup.
            _singleInstanceMutex.ReleaseMutex();
            _singleInstanceMutex.Dispose();
        }

        base.OnExit(e);
    }

    private bool TryAcquireSingleInstance()
    {
        _singleInstanceMutex = new Mutex(true, AppConstants.SingleInstanceMutexName, out var createdNew);
        if (createdNew)
        {
            return true;
        }

        _singleInstanceMutex.Dispose();
        _singleInstanceMutex = null;
        return false;
    }

    private static IHostBuilder CreateHostBuilder(string[] args)
    {
        return Host.CreateDefaultBuilder(args)
            .ConfigureAppConfiguration((_, configuration) =>
            {
                configuration.SetBasePath(AppContext.BaseDirectory);
                configuration.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
                // Command line is added last so its values override the JSON file.
                configuration.AddCommandLine(args);
            })
            .ConfigureLogging((context, logging) =>
            {
                logging.ClearProviders();
                logging.SetMinimumLevel(LogLevel.Information);
                logging.AddNLog(context.Configuration);
            })
            .ConfigureServices(services =>
            {
                services.AddHttpClient();
                services.AddSingleton<IDeviceRegistry, RegistryDeviceStore>();
                services.AddSingleton<DeviceIdentityService>();
                services.AddSingleton<UrlBuilder>();
                services.AddSingleton<StartupNavigationService>();
                services.AddSingleton<WindowSizeStore>();
                services.AddSingleton<CefShellViewModel>();
                services.AddSingleton<CefShellWindow>();
                services.AddHostedService<UpdateCheckService>();
            });
    }
}
