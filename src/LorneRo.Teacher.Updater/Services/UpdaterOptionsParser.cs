/*
 * Turns updater command-line arguments into an UpdateOptions. Tokens are first collected into a
 * case-insensitive name/value map, and each option is then read through its list of accepted
 * aliases. A missing argument gives an empty string or null, and a missing or unparsable number
 * gives zero (null for the main process id).
 */
using LorneRo.Teacher.Core.Models;

namespace LorneRo.Teacher.Updater.Services;

public sealed class UpdaterOptionsParser
{
    public UpdateOptions Parse(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            var key = args[i];
            if (!key.StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }

            var name = key[2..];
            // A name takes the next token as its value unless that token starts with --, and
            // otherwise it is a flag set to "true". For example, --silent --version 2 gives
            // silent=true and version=2. Tokens without -- that are not consumed as values are
            // ignored, and a repeated name keeps its last value.
            if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                values[name] = args[++i];
            }
            else
            {
                values[name] = "true";
            }
        }

        var workDirectory = GetValue(values, "workDir", "work-directory", "workDirectory");
        if (string.IsNullOrWhiteSpace(workDirectory))
        {
            // A missing work directory falls back to the executable's folder, and in either case
            // GetFullPath below makes it absolute.
            workDirectory = AppContext.BaseDirectory;
        }

        var options = new UpdateOptions
        {
            Url = GetValue(values, "url") ?? "",
            Version = GetValue(values, "version") ?? "",
            PackageType = GetValue(values, "packageType", "package-type") ?? "",
            FileName = GetValue(values, "fileName", "file-name") ?? "",
            FileSize = long.TryParse(GetValue(values, "fileSize", "file-size"), out var fileSize) ? fileSize : 0,
            ExecuteFile = GetValue(values, "executeFile", "execute-file") ?? "",
            LaunchFile = GetValue(values, "launchFile", "launch-file") ?? "",
            Hash = GetValue(values, "hash", "md5", "sha256"),
            SilentArgs = GetValue(values, "silentArgs", "silent-args"),
            ReportUrl = GetValue(values, "reportUrl", "report-url"),
            Brand = GetValue(values, "brand") ?? "",
            MachineId = GetValue(values, "machineId", "machine-id") ?? "",
            LocalVersionCode = long.TryParse(GetValue(values, "localVersion", "local-version", "localVersionCode", "local-version-code"), out var localVersion) ? localVersion : 0,
            TargetVersionCode = long.TryParse(GetValue(values, "targetVersion", "target-version", "targetVersionCode", "target-version-code"), out var targetVersion) ? targetVersion : 0,
            WorkDirectory = Path.GetFullPath(workDirectory)
        };

        options.MainProcessId = int.TryParse(GetValue(values, "mainPid", "main-pid", "mainProcessId"), out var mainPid) ? mainPid : null;
        return options;
    }

    /// <summary>
    /// Returns the value of the first alias present, in the order given, so --hash wins over --md5
    /// when both appear.
    /// </summary>
    private static string? GetValue(IReadOnlyDictionary<string, string> values, params string[] names)
    {
        foreach (var name in names)
        {
            if (values.TryGetValue(name, out var value))
            {
                return value;
            }
        }

        return null;
    }
}
