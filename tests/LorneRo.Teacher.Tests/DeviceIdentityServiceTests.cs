using LorneRo.Teacher.Core.Services;

namespace LorneRo.Teacher.Tests;

public sealed class DeviceIdentityServiceTests
{
    [Fact]
    public void CreatesTheIdOnceAndKeepsItInTheRegistry()
    {
        var registry = new MemoryRegistry();

        var id = new DeviceIdentityService(registry).GetDeviceId();

        Assert.Matches("^[0-9a-f]{32}$", id);
        Assert.Equal(id, registry.Values["DeviceId"]);
        Assert.Equal(id, new DeviceIdentityService(registry).GetDeviceId());
    }

    [Fact]
    public void KeepsAStoredIdAndReplacesAShortOne()
    {
        var stored = new MemoryRegistry { Values = { ["DeviceId"] = new string('7', 32) } };
        var shortId = new MemoryRegistry { Values = { ["DeviceId"] = "1234" } };

        Assert.Equal(new string('7', 32), new DeviceIdentityService(stored).GetDeviceId());
        var replaced = new DeviceIdentityService(shortId).GetDeviceId();
        Assert.Matches("^[0-9a-f]{32}$", replaced);
        Assert.Equal(replaced, shortId.Values["DeviceId"]);
    }

    private sealed class MemoryRegistry : IDeviceRegistry
    {
        public Dictionary<string, string> Values { get; } = new();

        public string? Read(string name) => Values.GetValueOrDefault(name);

        public void Write(string name, string value) => Values[name] = value;
    }
}
