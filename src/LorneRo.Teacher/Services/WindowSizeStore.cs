/*
 * Remembers the main window's size and maximized state in a JSON file under AppCache beside the
 * executable. Apply reads that file and sets width and height within minimums and the screen work
 * area, or sizes the window to a 16:9 default when there is no usable file. Save stores the
 * normal-state size, so position is not kept. Read and write failures are logged and never thrown.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace LorneRo.Teacher.Services;

public sealed class WindowSizeStore
{
    private const double DefaultScreenWidthRatio = 0.8;
    private const double DefaultAspectRatioWidth = 16;
    private const double DefaultAspectRatioHeight = 9;
    private const double DefaultWidth = 1280;
    private const double DefaultHeight = 720;
    private const double MinWidth = 800;
    private const double MinHeight = 500;
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// The file lives under the application folder, so one saved size is shared by everyone who
    /// runs this copy.
    /// </summary>
    private readonly string _statePath = Path.Combine(AppContext.BaseDirectory, "AppCache", "window-state.json");
    private readonly ILogger<WindowSizeStore> _logger;

    public WindowSizeStore(ILogger<WindowSizeStore> logger)
    {
        _logger = logger;
    }

    public void Apply(System.Windows.Window window)
    {
        var state = ReadState();
        var workArea = System.Windows.SystemParameters.WorkArea;

        if (state is null)
        {
            ApplyDefaultSize(window, workArea);
            return;
        }

        // Sizes are limited by the minimums and the current work area; for example a saved width
        // of 3000 on a 1920-wide work area becomes 1920, and a width of 0 becomes 800.
        window.Width = Clamp(state.Width, MinWidth, Math.Max(MinWidth, workArea.Width));
        window.Height = Clamp(state.Height, MinHeight, Math.Max(MinHeight, workArea.Height));

        if (state.IsMaximized)
        {
            window.WindowState = System.Windows.WindowState.Maximized;
        }
    }

    public void Save(System.Windows.Window window)
    {
        try
        {
            // When the window is maximized or minimized, RestoreBounds gives its normal size, so
            // restoring does not store the full-screen size as the normal one.
            var bounds = window.WindowState == System.Windows.WindowState.Normal
                ? new System.Windows.Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
                : window.RestoreBounds;
            var state = new PersistedWindowSize(
                Normalize(bounds.Width, DefaultWidth),
                Normalize(bounds.Height, DefaultHeight),
                window.WindowState == System.Windows.WindowState.Maximized);

            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            File.WriteAllText(_statePath, JsonSerializer.Serialize(state, JsonOptions));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save window size");
        }
    }

    /// <summary>
    /// Returns null for a missing, unreadable or invalid file, which makes Apply use the default
    /// size.
    /// </summary>
    private PersistedWindowSize? ReadState()
    {
        try
        {
            if (!File.Exists(_statePath))
            {
                return null;
            }

            return JsonSerializer.Deserialize<PersistedWindowSize>(File.ReadAllText(_statePath), JsonOptions);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read saved window size");
            return null;
        }
    }

    private static double Normalize(double value, double fallback)
    {
        return double.IsFinite(value) && value > 0 ? value : fallback;
    }

    private static double Clamp(double value, double min, double max)
    {
        // A non-finite or non-positive value becomes the minimum before the range is applied.
        return Math.Min(Math.Max(Normalize(value, min), min), max);
    }

    /// <summary>
    /// With a 1920 by 1040 work area the width is 1536 and the height 864; with a work area only
    /// 800 high the height is cut to 800 and the width becomes about 1422, keeping 16:9.
    /// </summary>
    private static void ApplyDefaultSize(System.Windows.Window window, System.Windows.Rect workArea)
    {
        var availableWidth = Math.Max(MinWidth, workArea.Width);
        var availableHeight = Math.Max(MinHeight, workArea.Height);
        var width = availableWidth * DefaultScreenWidthRatio;
        var height = width * DefaultAspectRatioHeight / DefaultAspectRatioWidth;

        if (height > availableHeight)
        {
            height = availableHeight;
            width = height * DefaultAspectRatioWidth / DefaultAspectRatioHeight;
        }

        window.Width = Clamp(width, MinWidth, availableWidth);
        window.Height = Clamp(height, MinHeight, availableHeight);
    }

    private sealed record PersistedWindowSize(double Width, double Height, bool IsMaximized);
}
