/*
 * Runs startup in a fixed order. A mutex probe turns away a second normal launch, and
 * ShadowUpdateLauncher may relaunch the updater from a copied folder and end this process.
 * Otherwise the process holds the named mutex for its whole life and only then builds the generic
 * host, which supplies configuration, NLog logging and the singleton window, view model, parser
 * and workflow. OnExit stops the host before releasing the mutex.
 */
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;
using LorneRo.Teacher.Core;
using LorneRo.Teacher.Updater.Services;
using LorneRo.Teacher.Updater.ViewModels;

namespace LorneRo.Teacher.Updater;

public partial class App : Application
{
    private Mutex? _singleInstanceMutex;
    private IHost? _host;
    private ILogger<App>? _logger;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var options = new UpdaterOptionsParser().Parse(e.Args);
        // A process started with --shadow skips this probe and goes straight to taking the mutex,
        // while a normal launch that finds the mutex already in use exits before any shadow copy
        // is made.
        if (!e.Args.Any(static arg => string.Equals(arg, "--shadow", StringComparison.OrdinalIgnoreCase)) && IsUpdaterAlreadyRunning())
        {
            Shutdown();
            return;
        }

        if (ShadowUpdateLauncher.TryLaunchShadow(options, e.Args))
        {
            Shutdown();
            return;
        }

        // Reached when no shadow was started; if another instance took the mutex in the meantime,
        // this one exits.
        if (!TryAcquireSingleInstance())
        {
            Shutdown();
            return;
        }

        _host = CreateHostBuilder(e.Args).Build();
        _logger = _host.Services.GetRequiredService<ILogger<App>>();
        DispatcherUnhandledException += (_, args) =>
        {
            _logger.LogError(args.Exception, "Unhandled dispatcher exception");
            // Marking the exception handled keeps the window open after logging instead of letting
            // the process terminate.
            args.Handled = true;
        };

        var window = _host.Services.GetRequiredService<MainWindow>();
        window.StartupArgs = e.Args;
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

    private static bool IsUpdaterAlreadyRunning()
    {
        // createdNew is false when a mutex of this name already exists elsewhere; when it is true
        // the mutex is released and disposed at once, so this only checks and holds nothing.
        var mutex = new Mutex(true, AppConstants.UpdaterMutexName, out var createdNew);
        try
        {
            if (!createdNew)
            {
                return true;
            }

            mutex.ReleaseMutex();
            return false;
        }
        finally
        {
            mutex.Dispose();
        }
    }

    private bool TryAcquireSingleInstance()
    {
        _singleInstanceMutex = new Mutex(true, AppConstants.UpdaterMutexName, out var createdNew);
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
                configuration.AddJsonFile("updater.appsettings.json", optional: true, reloadOnChange: true);
                // Added after the JSON file, so a command-line value overrides a JSON setting with
                // the same key.
                configuration.AddCommandLine(args);
            })
            .ConfigureLogging((context, logging) =>
            {
                // Removes the default builder's providers so NLog is the only log output.
                logging.ClearProviders();
                logging.SetMinimumLevel(LogLevel.Information);
                logging.AddNLog(context.Configuration);
            })
            .ConfigureServices(services =>
            {
                services.AddSingleton<UpdaterOptionsParser>();
                services.AddSingleton<UpdateWorkflow>();
                services.AddSingleton<MainViewModel>();
                services.AddSingleton<MainWindow>();
            });
    }
}
