/*
 * Hosts the teacher web pages in a WPF window through a WebView2 control, and restores and saves
 * the window size with WindowSizeStore. On the first Loaded event it creates a WebView2
 * environment in a per-user data folder. If the runtime is missing, it runs a bundled silent
 * installer once. It then configures settings and handlers, logs MP4 codec support and navigates
 * to the URL chosen by StartupNavigationService. The right-click menu is replaced by five commands
 * plus any browser save-as entries, downloads go through a save dialog, and logout clears cookies
 * and cache before returning to login.
 */
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using LorneRo.Teacher.Services;
using LorneRo.Teacher.ViewModels;

namespace LorneRo.Teacher.Views;

/// <summary>Hosts the embedded Teacher Web Shell.</summary>
public partial class CefShellWindow : Window
{
    private readonly CefShellViewModel _viewModel;
    private readonly StartupNavigationService _startupNavigation;
    private readonly WindowSizeStore _windowSizeStore;
    private readonly ILogger<CefShellWindow> _logger;
    /// <summary>
    /// The menu items are created once in InitializeContextMenuItems and reused for every context
    /// menu. They stay null until the browser is configured.
    /// </summary>
    private CoreWebView2ContextMenuItem? _backMenuItem;
    private CoreWebView2ContextMenuItem? _forwardMenuItem;
    private CoreWebView2ContextMenuItem? _refreshMenuItem;
    private CoreWebView2ContextMenuItem? _homeMenuItem;
    private CoreWebView2ContextMenuItem? _logoutMenuItem;
    /// <summary>
    /// Holds the folder of the last accepted save, in memory only, to use as the next save dialog's
    /// starting folder.
    /// </summary>
    private string? _lastDownloadDirectory;
    /// <summary>
    /// Stops OnLoaded from initializing a second time if Loaded fires again.
    /// </summary>
    private bool _initialized;

    /// <summary>Initializes a new shell window.</summary>
    public CefShellWindow(
        CefShellViewModel viewModel,
        StartupNavigationService startupNavigation,
        WindowSizeStore windowSizeStore,
        ILogger<CefShellWindow> logger)
    {
        InitializeComponent();
        DataContext = viewModel;
        _viewModel = viewModel;
        _startupNavigation = startupNavigation;
        _windowSizeStore = windowSizeStore;
        _logger = logger;
        Title = $"priretro-教师端 v{GetCurrentVersion()}";
        // The stored size is applied before the window is shown, and it is saved again in
        // OnClosing.
        _windowSizeStore.Apply(this);
        Loaded += OnLoaded;
        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>
    /// When the executable has no file version, the title shows 0.0.0.0.
    /// </summary>
    private static string GetCurrentVersion()
    {
        var fileVersion = FileVersionInfo
            .GetVersionInfo(Environment.ProcessPath ?? string.Empty)
            .FileVersion;

        return string.IsNullOrWhiteSpace(fileVersion)
            ? "0.0.0.0"
            : fileVersion;
    }

    /// <summary>
    /// This is an async void event handler, so both catch blocks must handle every failure here: an
    /// exception would otherwise escape to the dispatcher.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_initialized) return;
        _initialized = true;

        try
        {
            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "耀白板教师端",
                "WebView2");
            Directory.CreateDirectory(userDataFolder);
            var environment = await CreateWebView2EnvironmentAsync(userDataFolder);

            await Browser.EnsureCoreWebView2Async(environment);
            ConfigureBrowser(Browser.CoreWebView2);
            await LogMediaSupportAsync(Browser.CoreWebView2);
            // The cookie check has to wait until EnsureCoreWebView2Async completes, because
            // CoreWebView2 and its CookieManager exist only after that.
            var startupUrl = await _startupNavigation.GetStartupUrlAsync(Browser.CoreWebView2.CookieManager);
            // The bound address is set before navigating, so it already shows the target while the
            // page loads.
            _viewModel.AddressUrl = startupUrl;
            Browser.CoreWebView2.Navigate(startupUrl);
        }
        catch (WebView2RuntimeNotFoundException ex)
        {
            _logger.LogError(ex, "Microsoft Edge WebView2 Runtime is not installed");
            MessageBox.Show(
                "缺少 Microsoft Edge WebView2 Runtime，请重新运行安装程序。",
                "priretro-教师端",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Close();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize WebView2");
            MessageBox.Show(
                "浏览器初始化失败，请重新启动程序。",
                "priretro-教师端",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Close();
        }
    }

    private async Task<CoreWebView2Environment> CreateWebView2EnvironmentAsync(string userDataFolder)
    {
        try
        {
            return await CoreWebView2Environment.CreateAsync(userDataFolder: userDataFolder);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // Only one install attempt is made. Rethrowing keeps the original exception, so
            // OnLoaded shows its missing-runtime message. If the second CreateAsync also throws,
            // that error propagates too.
            if (!await TryInstallWebView2RuntimeAsync()) throw;
            return await CoreWebView2Environment.CreateAsync(userDataFolder: userDataFolder);
        }
    }

    private async Task<bool> TryInstallWebView2RuntimeAsync()
    {
        var installerPath = Path.Combine(AppContext.BaseDirectory, "MicrosoftEdgeWebview2Setup.exe");
        if (!File.Exists(installerPath))
        {
            _logger.LogError("WebView2 bootstrapper was not found at {Path}", installerPath);
            return false;
        }

        try
        {
            _logger.LogInformation("Installing Microsoft Edge WebView2 Runtime");
            var startInfo = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/silent /install",
                UseShellExecute = true
            };
            using var process = Process.Start(startInfo);
            // A null process or a nonzero exit code both count as a failed install.
            if (process is null) return false;
            await process.WaitForExitAsync();
            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to install Microsoft Edge WebView2 Runtime");
            return false;
        }
    }

    private void ConfigureBrowser(CoreWebView2 core)
    {
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsPinchZoomEnabled = false;
        // Default menus stay enabled because OnContextMenuRequested keeps the browser's save-as
        // entries while replacing the rest.
        core.Settings.AreDefaultContextMenusEnabled = true;
        core.Settings.AreDevToolsEnabled = true;
        InitializeContextMenuItems(core.Environment);
        core.ContextMenuRequested += OnContextMenuRequested;
        core.DownloadStarting += OnDownloadStarting;
        core.NavigationCompleted += OnNavigationCompleted;
        core.SourceChanged += (_, _) => _viewModel.AddressUrl = core.Source;
        core.StatusBarTextChanged += (_, _) =>
            _logger.LogDebug("WebView2 status: {Message}", core.StatusBarText);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // F12 is caught at window level before the page sees it. Marking it handled stops further
        // processing. Key repeats are ignored, so holding F12 opens the tools only once.
        // BeginInvoke opens them after the key event finishes.
        if (e.Key != Key.F12 || Browser.CoreWebView2 is null) return;

        e.Handled = true;
        if (!e.IsRepeat) Dispatcher.BeginInvoke(OpenDeveloperTools);
    }

    private void OpenDeveloperTools()
    {
        try
        {
            Browser.CoreWebView2?.OpenDevToolsWindow();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to open WebView2 developer tools");
        }
    }

    private async Task LogMediaSupportAsync(CoreWebView2 core)
    {
        // canPlayType returns "", "maybe" or "probably". ExecuteScriptAsync hands back that value
        // JSON-encoded, with quotes, and it is logged as is.
        const string query = "document.createElement('video').canPlayType('video/mp4; codecs=\"avc1.42E01E, mp4a.40.2\"')";
        var result = await core.ExecuteScriptAsync(query);
        _logger.LogInformation(
            "WebView2 runtime {RuntimeVersion}, H.264/AAC MP4 support: {Support}",
            core.Environment.BrowserVersionString,
            result);
    }

    private void InitializeContextMenuItems(CoreWebView2Environment environment)
    {
        _backMenuItem = CreateMenuItem(environment, "←  回退", () => Browser.CoreWebView2.GoBack());
        _forwardMenuItem = CreateMenuItem(environment, "→  前进", () => Browser.CoreWebView2.GoForward());
        _refreshMenuItem = CreateMenuItem(environment, "↻  刷新", () => Browser.CoreWebView2.Reload());
        _homeMenuItem = CreateMenuItem(environment, "⌂  主页", () =>
            Browser.CoreWebView2.Navigate(_viewModel.IndexUrl));
        // The task is discarded because LogoutAsync catches its own errors.
        _logoutMenuItem = CreateMenuItem(environment, "退出登录", () => _ = LogoutAsync());
    }

    private CoreWebView2ContextMenuItem CreateMenuItem(
        CoreWebView2Environment environment,
        string label,
        Action execute)
    {
        var item = environment.CreateContextMenuItem(label, null, CoreWebView2ContextMenuItemKind.Command);
        // Dispatcher.Invoke runs the command on the UI thread, which the browser calls require.
        item.CustomItemSelected += (_, _) => Dispatcher.Invoke(execute);
        return item;
    }

    private void OnContextMenuRequested(object? sender, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        // If the items do not exist yet, the browser's default menu is left unchanged.
        if (_backMenuItem is null || _forwardMenuItem is null || _refreshMenuItem is null ||
            _homeMenuItem is null || _logoutMenuItem is null) return;

        _backMenuItem.IsEnabled = Browser.CoreWebView2.CanGoBack;
        _forwardMenuItem.IsEnabled = Browser.CoreWebView2.CanGoForward;

        // The save-as entries are captured before Clear empties the list, then appended after the
        // custom commands.
        var downloadItems = e.MenuItems
            .Where(item => item.Name is "saveLinkAs" or "saveVideoAs" or "saveAudioAs" or "saveImageAs")
            .ToList();
        e.MenuItems.Clear();
        e.MenuItems.Add(_backMenuItem);
        e.MenuItems.Add(_forwardMenuItem);
        e.MenuItems.Add(_refreshMenuItem);
        e.MenuItems.Add(_homeMenuItem);
        e.MenuItems.Add(_logoutMenuItem);
        if (downloadItems.Count > 0)
        {
            // The separator is added only when there are save-as entries to set apart.
            e.MenuItems.Add(Browser.CoreWebView2.Environment.CreateContextMenuItem(
                "", null, CoreWebView2ContextMenuItemKind.Separator));
            foreach (var item in downloadItems) e.MenuItems.Add(item);
        }
    }

    private async void OnDownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        // The deferral keeps WebView2 waiting until this method ends, when the using releases it.
        // Cancel is set to true first, so every path that does not end in a confirmed dialog
        // leaves the download cancelled.
        using var deferral = e.GetDeferral();
        e.Cancel = true;

        try
        {
            await Dispatcher.InvokeAsync(() => SelectDownloadLocation(e));
        }
        catch (Exception ex)
        {
            e.Cancel = true;
            _logger.LogError(ex, "Failed to select a download location");
        }
    }

    private void SelectDownloadLocation(CoreWebView2DownloadStartingEventArgs e)
    {
        // When the window is hidden, no dialog is shown and the download stays cancelled.
        if (!IsVisible)
        {
            return;
        }

        var fileName = Path.GetFileName(e.ResultFilePath);
        // A download counts as MP4 by its extension or by its MIME type without parameters. For
        // example, "video/mp4; codecs=x" reduces to video/mp4.
        var isMp4Download = string.Equals(Path.GetExtension(fileName), ".mp4", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(e.DownloadOperation.MimeType.Split(';')[0].Trim(), "video/mp4", StringComparison.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = isMp4Download ? "视频.mp4" : "下载文件";
        }
        else if (isMp4Download && string.IsNullOrEmpty(Path.GetExtension(fileName)))
        {
            fileName += ".mp4";
        }

        // The last used folder wins over the folder WebView2 proposed. A folder that no longer
        // exists gives an empty starting folder.
        var defaultDirectory = _lastDownloadDirectory ?? Path.GetDirectoryName(e.ResultFilePath);
        var dialog = new SaveFileDialog
        {
            Title = isMp4Download ? "保存 MP4 视频" : "保存下载文件",
            FileName = fileName,
            InitialDirectory = Directory.Exists(defaultDirectory) ? defaultDirectory : string.Empty,
            Filter = isMp4Download ? "MP4 视频 (*.mp4)|*.mp4|所有文件 (*.*)|*.*" : "所有文件 (*.*)|*.*",
            DefaultExt = isMp4Download ? ".mp4" : Path.GetExtension(fileName),
            AddExtension = true,
            OverwritePrompt = true
        };

        // ShowDialog returns a nullable bool, and only true accepts the chosen path and resumes
        // the download.
        if (dialog.ShowDialog(this) == true)
        {
            e.ResultFilePath = dialog.FileName;
            _lastDownloadDirectory = Path.GetDirectoryName(dialog.FileName);
            e.Cancel = false;
        }
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Successful loads are ignored. Every failure is logged, but only a lost connection also
        // shows a message.
        if (e.IsSuccess) return;
        _logger.LogWarning("WebView2 load error: {Status}", e.WebErrorStatus);
        if (e.WebErrorStatus == CoreWebView2WebErrorStatus.Disconnected)
        {
            MessageBox.Show(
                "网络错误，请检查本地网络",
                "priretro-教师端",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private async Task LogoutAsync()
    {
        try
        {
            // Deleting cookies removes the identity cookie, so the next startup check in
            // StartupNavigationService goes to the login page.
            Browser.CoreWebView2.CookieManager.DeleteAllCookies();
            await Browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Network.clearBrowserCache", "{}");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clear browser data during logout");
        }
        finally
        {
            // This runs in finally, so the login page loads even if clearing the browser data
            // failed.
            _viewModel.AddressUrl = _startupNavigation.LoginUrl;
            Browser.CoreWebView2.Navigate(_startupNavigation.LoginUrl);
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The size is saved before base.OnClosing runs.
        _windowSizeStore.Save(this);
        base.OnClosing(e);
    }
}
