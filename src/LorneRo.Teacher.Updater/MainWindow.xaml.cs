/*
 * Hosts the view model, starts its update run once the window has loaded and refuses to close
 * while the view model says it cannot.
 */
using System.ComponentModel;
using System.Windows;
using LorneRo.Teacher.Updater.ViewModels;

namespace LorneRo.Teacher.Updater;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private bool _started;

    public string[] StartupArgs { get; set; } = Array.Empty<string>();

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once, and the flag keeps StartAsync from running a second
        // time.
        if (_started)
        {
            return;
        }

        _started = true;
        await _viewModel.StartAsync(StartupArgs);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // CanClose stays false while the workflow runs, so every close request is ignored until
        // then.
        if (!_viewModel.CanClose)
        {
            e.Cancel = true;
            return;
        }

        base.OnClosing(e);
    }
}
