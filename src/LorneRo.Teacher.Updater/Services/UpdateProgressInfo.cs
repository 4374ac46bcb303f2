/*
 * Carries one progress report: status text, a numeric progress value and optional details.
 */
namespace LorneRo.Teacher.Updater.Services;

public sealed record UpdateProgressInfo(string Status, double Progress, string Details = "");
