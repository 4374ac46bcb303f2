using CommunityToolkit.Mvvm.ComponentModel;
using LorneRo.Teacher.Core.Services;

namespace LorneRo.Teacher.ViewModels;

/// <summary>Provides state for the embedded browser shell.</summary>
public sealed partial class CefShellViewModel : ObservableObject
{
    /// <summary>
    /// Computed once at construction; the home menu item navigates here.
    /// </summary>
    [ObservableProperty]
    private string? indexUrl;

    /// <summary>
    /// Starts as about:blank until the startup URL is chosen.
    /// </summary>
    [ObservableProperty]
    private string addressUrl = "about:blank";

    /// <summary>Initializes a new view model.</summary>
    public CefShellViewModel(UrlBuilder urlBuilder)
    {
        IndexUrl = urlBuilder.BuildClassHomeUrl();
    }
}
