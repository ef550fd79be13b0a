/*
 * Tests the update checker and downloader against a local HTTPS server. For each test,
 * InitializeAsync starts a server on a loopback port chosen by the OS, with a self-signed
 * certificate, and serves a manifest from a field the test can change, together with a fixed
 * random payload. The HttpClient accepts only that certificate, by thumbprint. Tests cover version
 * comparison, manifest errors, and the order of the download checks: HTTPS, SHA-256, then
 * signature. DisposeAsync stops the server and removes the temp download directory.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using ZalveBex.Updater;

namespace ZalveBex.Tests;

public class UpdateManagerTests : IAsyncLifetime
{
    /// <summary>
    /// The payload is static, so hashes and signatures computed in different tests all refer to the
    /// same bytes.
    /// </summary>
    private static readonly byte[] Payload = RandomNumberGenerator.GetBytes(4096);
    private readonly X509Certificate2 _cert = MakeCertificate();
    private WebApplication _app = null!;
    private string _baseUrl = "";
    private HttpClient _client = null!;
    /// <summary>
    /// This field is read on every request to "/manifest.json", so a test can set it before each
    /// check.
    /// </summary>
    private string _manifestJson = "";
    private readonly string _dir = Directory.CreateTempSubdirectory("zalvebex-update").FullName;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS choose a free port, and _app.Urls reports the port actually used
        // after StartAsync.
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, 0, l => l.UseHttps(_cert)));
        _app = builder.Build();
        _app.MapGet("/manifest.json", () => Results.Text(_manifestJson, "application/json"));
        _app.MapGet("/update.zip", () => Results.Bytes(Payload));
        await _app.StartAsync();
        _baseUrl = _app.Urls.First();
        // Accepting the certificate by thumbprint makes the client trust this self-signed server
        // and no other.
        _client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, c, _, _) => c!.Thumbprint == _cert.Thumbprint });
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    private static X509Certificate2 MakeCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        // The IP subject alternative name matches the loopback address the client connects to.
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Exporting to PFX and reloading gives a certificate with its own copy of the private key.
        // That copy remains usable after "rsa" and "cert" are disposed at the end of this method.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    /// <summary>
    /// By default the hash matches the payload and the signature is empty, so each test changes
    /// only the field it is testing.
    /// </summary>
    private UpdateManifest Manifest(string? sha = null, string signature = "") => new()
    {
        Version = "2.0.0", DownloadUrl = $"{_baseUrl}/update.zip", Sha256Hash = sha ?? Convert.ToHexString(SHA256.HashData(Payload)), SignatureBase64 = signature
    };

    [Fact]
    public async Task ChecksManifestServedOverHttps()
    {
        // The download URL in this manifest is never fetched. Only the version, which carries a
        // leading "v", is compared with "1.3.9".
        _manifestJson = "{\"Version\":\"v1.4.0\",\"ReleaseNotes\":\"fixes\",\"DownloadUrl\":\"https://127.0.0.1/u.zip\"}";
        var result = await UpdateManager.CheckForUpdatesAsync($"{_baseUrl}/manifest.json", "1.3.9", _client);
        Assert.Null(result.ErrorMessage);
        Assert.True(result.IsUpdateAvailable);
        Assert.Equal("fixes", result.LatestManifest!.ReleaseNotes);

        Assert.False((await UpdateManager.CheckForUpdatesAsync($"{_baseUrl}/manifest.json", "1.4.0", _client)).IsUpdateAvailable);
    }

    [Fact]
    public async Task CheckReportsBadUrlBadManifestAndMissingPage()
    {
        // Swapping the scheme to plain HTTP is refused before any request is made.
        Assert.Equal("Update manifest URL must use HTTPS.", (await UpdateManager.CheckForUpdatesAsync(_baseUrl.Replace("https", "http"), "1.0.0", _client)).ErrorMessage);
        _manifestJson = "null";
        // The JSON literal "null" deserialises to no manifest and is reported as a parse failure.
        Assert.Equal("Failed to parse update manifest.", (await UpdateManager.CheckForUpdatesAsync($"{_baseUrl}/manifest.json", "1.0.0", _client)).ErrorMessage);
        var missing = await UpdateManager.CheckForUpdatesAsync($"{_baseUrl}/none.json", "1.0.0", _client);
        // The unmapped path returns 404, and the status code appears in the error message.
        Assert.Contains("404", missing.ErrorMessage);
        Assert.False(missing.IsUpdateAvailable);
    }

    [Fact]
    public async Task DownloadChecksShaThenRefusesUnsignedAndWronglySignedArchives()
    {
        // A hash that does not match the payload fails first, with no path returned.
        var (ok, path, error) = await UpdateManager.DownloadAndVerifyAsync(Manifest(sha: new string('0', 64)), _dir, _client);
        Assert.Equal((false, null), (ok, path));
        Assert.StartsWith("SHA-256 verification failed", error);

        (ok, _, error) = await UpdateManager.DownloadAndVerifyAsync(Manifest(), _dir, _client);
        Assert.False(ok);
        Assert.StartsWith("Update manifest is not signed", error);

        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        (ok, _, error) = await UpdateManager.DownloadAndVerifyAsync(Manifest(signature: Convert.ToBase64String(otherKey.SignData(Payload, HashAlgorithmName.SHA256))), _dir, _client);
        Assert.False(ok);
        Assert.Equal("Cryptographic signature verification failed.", error);
        // None of the rejected downloads may leave a file in the target directory.
        Assert.Empty(Directory.GetFiles(_dir));

        (ok, _, error) = await UpdateManager.DownloadAndVerifyAsync(new UpdateManifest { DownloadUrl = "http://127.0.0.1/u.zip", Sha256Hash = "x" }, _dir, _client);
        Assert.Equal("Download URL must use HTTPS.", error);
    }

    [Fact]
    public void SignatureVerifiesOnlyAgainstTheSigningKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string signature = Convert.ToBase64String(key.SignData(Payload, HashAlgorithmName.SHA256));
        Assert.True(UpdateManager.VerifySignature(Payload, signature, Convert.ToBase64String(key.ExportSubjectPublicKeyInfo())));
        // The same signature fails against the built-in key, and malformed base64 returns false
        // rather than throwing.
        Assert.False(UpdateManager.VerifySignature(Payload, signature, UpdateManager.OfficialPublicKeyBase64));
        Assert.False(UpdateManager.VerifySignature(Payload, "not base64", UpdateManager.OfficialPublicKeyBase64));
    }

    /// <summary>
    /// Comparison is numeric, so 10 is greater than 2. "1.2.0" counts as newer than "1.2", so a
    /// missing component is not treated as zero. A target that is not numeric, such as "latest", is
    /// never newer.
    /// </summary>
    [Theory]
    [InlineData("1.2", "v1.10", true)]
    [InlineData("1.2", "1.2.0", true)]
    [InlineData("1.2.0", "1.2.0", false)]
    [InlineData("2.0.0", "1.9.9", false)]
    [InlineData("1.0.0", "latest", false)]
    public void IsNewerVersionComparesNumerically(string current, string target, bool expected)
    {
        Assert.Equal(expected, UpdateManager.IsNewerVersion(current, target));
    }
}
