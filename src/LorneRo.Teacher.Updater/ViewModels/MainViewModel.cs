/*
 * Drives one update run for the window. It parses the arguments and runs UpdateWorkflow while
 * mirroring its progress reports into bindable properties, then either shuts the application down
 * or shows the failure.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using LorneRo.Teacher.Updater.Services;

namespace LorneRo.Teacher.Updater.ViewModels;

public sealed partial class MainViewModel(UpdaterOptionsParser parser, UpdateWorkflow workflow, ILogger<MainViewModel> logger) : ObservableObject
{
    [ObservableProperty]
    private string status = "准备更新";

    [ObservableProperty]
    private string details = "正在读取更新参数";

    [ObservableProperty]
    private double progress;

    [ObservableProperty]
    private bool canClose;

    public async Task StartAsync(string[] args)
    {
        // Created on the UI thread, so the workflow's reports are posted back to that thread
        // before they touch the bound properties.
        var progress = new Progress<UpdateProgressInfo>(info =>
        {
            Status = info.Status;
            Progress = info.Progress;
            Details = info.Details;
        });

        try
        {
            CanClose = false;
            var options = parser.Parse(args);
            await workflow.RunAsync(options, progress, CancellationToken.None);
            CanClose = true;
            // Leaves the final status visible for 1.2 seconds before exiting with code 0.
            await Task.Delay(1200);
            Application.Current.Shutdown(0);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Update failed");
            Status = "更新失败";
            Details = ex.Message;
            CanClose = true;
        }
    }
}
