using System.Text.Json;
using LorneRo.Teacher.Core.Models;

namespace LorneRo.Teacher.Tests;

public sealed class PublishInfoTests
{
    [Fact]
    public void ReadsTheSnakeCaseUpdateCheckAnswer()
    {
        const string body = """
            {"version_code":1204,"file_url":"http://127.0.0.1:5080/packages/setup.exe","package_type":"full_installer",
             "sha256":"ab","file_size":2048,"file_name":"setup.exe","brand":"NorvoTixTeacher",
             "silent_args":"/S","report_url":"http://127.0.0.1:5080/api/app/update-report"}
            """;

        // GetFromJsonAsync, as UpdateCheckService calls it, reads with the web defaults.
        var info = JsonSerializer.Deserialize<PublishInfo>(body, JsonSerializerOptions.Web)!;

        Assert.Equal(1204, info.VersionCode);
        Assert.Equal("http://127.0.0.1:5080/packages/setup.exe", info.FileUrl);
        Assert.Equal("full_installer", info.PackageType);
        Assert.Equal(2048, info.FileSize);
        Assert.Equal("setup.exe", info.FileName);
        Assert.Equal("/S", info.SilentArgs);
        Assert.Equal("http://127.0.0.1:5080/api/app/update-report", info.ReportUrl);
    }
}
