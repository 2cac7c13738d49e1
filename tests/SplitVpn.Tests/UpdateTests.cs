using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using SplitVpn.Core;
using Xunit;

namespace SplitVpn.Tests;

public class UpdateTests
{
    static readonly RSA Key = RSA.Create(2048);
    static readonly byte[] Installer = RandomNumberGenerator.GetBytes(4096);
    static readonly string InstallerUrl = $"https://{AppRelease.InstallerHost}{AppRelease.InstallerPathPrefix}SplitVPN-0.4.0{AppRelease.InstallerSuffix}";

    static UpdateManifest Manifest(string version = "0.4.0", string? product = null, string? url = null, string? sha = null) =>
        new(1, product ?? AppRelease.Product, AppRelease.Channel, AppRelease.Platform, version, url ?? InstallerUrl,
            Installer.Length, sha ?? Convert.ToHexString(SHA256.HashData(Installer)), "notes", DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddDays(1));

    static byte[] Envelope(UpdateManifest manifest, bool tamper = false)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        var signature = Key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        if (tamper) signature[0] ^= 1;
        return JsonSerializer.SerializeToUtf8Bytes(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
    }

    sealed class Handler(Func<Uri, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public readonly List<Uri> Asked = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Asked.Add(request.RequestUri!);
            return Task.FromResult(answer(request.RequestUri!));
        }
    }

    [Fact]
    public void VerifyAcceptsOnlyASignedCurrentManifestForThisBuild()
    {
        using var client = new UpdateClient(Key.ExportSubjectPublicKeyInfoPem());
        Assert.Equal("0.4.0", client.Verify(Envelope(Manifest()), DateTimeOffset.UtcNow).Version);
        Assert.Throws<CryptographicException>(() => client.Verify(Envelope(Manifest(), tamper: true), DateTimeOffset.UtcNow));
        Assert.Throws<InvalidDataException>(() => client.Verify(Envelope(Manifest(product: "Other")), DateTimeOffset.UtcNow));
        Assert.Throws<InvalidDataException>(() => client.Verify(Envelope(Manifest(version: "0.4")), DateTimeOffset.UtcNow));
        Assert.Throws<InvalidDataException>(() => client.Verify(Envelope(Manifest()), DateTimeOffset.UtcNow.AddDays(2)));
        Assert.Throws<InvalidDataException>(() => client.Verify(Envelope(Manifest(url: "https://elsewhere.example.com/SplitVPN.exe")), DateTimeOffset.UtcNow));
    }

    [Theory]
    [InlineData("http://{0}{1}a.exe")]
    [InlineData("https://{0}:8443{1}a.exe")]
    [InlineData("https://{0}{1}a.exe?x=1")]
    [InlineData("https://{0}{1}a.msi")]
    [InlineData("https://{0}{1}a%2F.exe")]
    [InlineData("https://{0}/other/a.exe")]
    public void DownloadAddressesOutsideTheApprovedPathAreRefused(string format) =>
        Assert.Throws<InvalidDataException>(() => UpdateClient.DownloadUri(string.Format(format, AppRelease.InstallerHost, AppRelease.InstallerPathPrefix)));

    [Theory]
    [InlineData(null)]
    [InlineData("not json")]
    [InlineData("""{"payload":"@@","signature":"@@"}""")]
    [InlineData("{}")]
    public async Task CheckFallsBackToTheSecondFeedAndReportsOnlyNewerBuilds(string? primary)
    {
        using var handler = new Handler(uri => uri == AppRelease.Feeds[0]
            ? primary is null ? new HttpResponseMessage(HttpStatusCode.NotFound) : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(primary) }
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Envelope(Manifest())) });
        using var client = new UpdateClient(Key.ExportSubjectPublicKeyInfoPem(), handler);
        Assert.Equal("0.4.0", (await client.CheckAsync(AppRelease.Version, CancellationToken.None))!.Version);
        Assert.Equal(AppRelease.Feeds, handler.Asked);
        Assert.Null(await client.CheckAsync(new Version(0, 4, 0), CancellationToken.None));
    }

    [Fact]
    public async Task CheckRethrowsWhenEveryFeedFails()
    {
        using var client = new UpdateClient(Key.ExportSubjectPublicKeyInfoPem(), new Handler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Envelope(Manifest(), tamper: true)) }));
        await Assert.ThrowsAsync<CryptographicException>(() => client.CheckAsync(AppRelease.Version, CancellationToken.None));
    }

    [Fact]
    public async Task DownloadKeepsOnlyAnInstallerMatchingTheManifest()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        using var handler = new Handler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Installer) });
        using var client = new UpdateClient(Key.ExportSubjectPublicKeyInfoPem(), handler);
        var reported = new List<int>();
        var path = await client.DownloadAsync(Manifest(), folder, new Progress<int>(reported.Add), CancellationToken.None);
        Assert.Equal(Installer, await File.ReadAllBytesAsync(path));
        Assert.Equal(InstallerUrl, handler.Asked.Single().AbsoluteUri);
        await Assert.ThrowsAsync<CryptographicException>(() => client.DownloadAsync(Manifest(sha: new string('0', 64)), folder, new Progress<int>(), CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(Manifest(version: "0.3.5"), folder, new Progress<int>(), CancellationToken.None));
        Assert.Single(Directory.GetFiles(folder));
    }

    [Fact]
    public void TheEmbeddedReleaseKeyIsAPublicKey()
    {
        var pem = AppRelease.PublicKey();
        Assert.StartsWith("-----BEGIN PUBLIC KEY-----", pem);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(pem);
        Assert.Throws<CryptographicException>(() => rsa.ExportParameters(true));
    }
}
