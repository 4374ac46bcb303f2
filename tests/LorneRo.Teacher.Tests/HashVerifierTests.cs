using System.Security.Cryptography;
using System.Text;
using LorneRo.Teacher.Core.Services;

namespace LorneRo.Teacher.Tests;

public sealed class HashVerifierTests : IDisposable
{
    private static readonly byte[] Content = Encoding.UTF8.GetBytes("installer bytes");
    private readonly string _path = Path.GetTempFileName();

    public HashVerifierTests()
    {
        File.WriteAllBytes(_path, Content);
    }

    public void Dispose()
    {
        File.Delete(_path);
    }

    [Fact]
    public async Task ChoosesMd5OrSha256ByLengthIgnoringDashesAndCase()
    {
        var md5 = Convert.ToHexString(MD5.HashData(Content)).ToLowerInvariant();
        // Uppercase with dashes, as BitConverter writes it.
        var sha256 = BitConverter.ToString(SHA256.HashData(Content));

        Assert.True(await HashVerifier.VerifyFileAsync(_path, md5, CancellationToken.None));
        Assert.True(await HashVerifier.VerifyFileAsync(_path, $" {sha256} ", CancellationToken.None));
    }

    [Fact]
    public async Task NoExpectedValuePassesAndAnyOtherValueFails()
    {
        var otherSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("other")));

        Assert.True(await HashVerifier.VerifyFileAsync(_path, " ", CancellationToken.None));
        Assert.False(await HashVerifier.VerifyFileAsync(_path, otherSha256, CancellationToken.None));
        Assert.False(await HashVerifier.VerifyFileAsync(_path, "abc123", CancellationToken.None));
    }
}
