using LorneRo.Teacher.Core;
using LorneRo.Teacher.Core.Services;
using Microsoft.Extensions.Configuration;

namespace LorneRo.Teacher.Tests;

public sealed class UrlBuilderTests
{
    private const string DeviceId = "0123456789abcdef0123456789abcdef";

    [Fact]
    public void FillsConfiguredTemplatesWithDeviceIdBrandAndVersion()
    {
        var builder = CreateBuilder(new Dictionary<string, string?>
        {
            ["Endpoints:ClassLogin"] = "http://127.0.0.1:5080/tea/default/pc-login?brand={1}&pcid={0}",
            ["Endpoints:ClassHome"] = "http://127.0.0.1:5080/tea/default?pcid={0}",
            ["Endpoints:UpdateCheck"] = "http://127.0.0.1:5080/api/app/update-check?version_code={0}&version_name={1}&machine_id={2}"
        });

        Assert.Equal($"http://127.0.0.1:5080/tea/default/pc-login?brand={AppConstants.Brand}&pcid={DeviceId}", builder.BuildClassLoginUrl());
        Assert.Equal($"http://127.0.0.1:5080/tea/default?pcid={DeviceId}", builder.BuildClassHomeUrl());
        Assert.Equal(
            $"http://127.0.0.1:5080/api/app/update-check?version_code=1204&version_name=1.2.0%20beta&machine_id={DeviceId}",
            builder.BuildUpdateCheckUrl(1204, "1.2.0 beta"));
    }

    [Fact]
    public void UsesTheDefaultsWhenNothingIsConfigured()
    {
        var builder = CreateBuilder(new Dictionary<string, string?>());

        Assert.Equal($"http://pb.example/tea/default/pc-login?brand=NorvoTixTeacher&pcid={DeviceId}", builder.BuildClassLoginUrl());
        Assert.Contains($"version_code=5&version_name=1.0&machine_id={DeviceId}", builder.BuildUpdateCheckUrl(5, "1.0"));
    }

    private static UrlBuilder CreateBuilder(Dictionary<string, string?> settings)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        return new UrlBuilder(configuration, new DeviceIdentityService(new FixedRegistry()));
    }

    private sealed class FixedRegistry : IDeviceRegistry
    {
        public string? Read(string name) => DeviceId;

        public void Write(string name, string value)
        {
        }
    }
}
