/*
 * Fetches a signed update manifest from a list of feeds, checks its RSA-PSS signature and field
 * rules, and downloads the installer it names while checking size and SHA-256. CheckAsync reads
 * each feed body into a capped buffer and hands it to Verify, which returns the manifest only
 * after DownloadUri has accepted its Url. DownloadAsync checks the Url through DownloadUri again,
 * re-checks expiry and version, then streams to a uniquely named file. All requests share one
 * HttpClient, and time limits come from per-call linked cancellation sources.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace SplitVpn.Core;

public sealed class UpdateClient : IDisposable
{
    /// <summary>
    /// MaxDepth 8 limits nesting for both the outer envelope and the inner manifest, which are
    /// parsed with these same options.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        MaxDepth = 8
    };
    private readonly HttpClient http;
    private readonly string publicKey;

    public UpdateClient(string publicKey, HttpMessageHandler? handler = null)
    {
        this.publicKey = publicKey;
        // A caller-supplied handler replaces these settings entirely, so redirect, cookie and
        // decompression behaviour then depend on that handler.
        var inner = handler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false, UseCookies = false,
            AutomaticDecompression = DecompressionMethods.None
        };
        // The client-wide timeout is turned off because each call applies its own limit through a
        // linked token: 30 seconds per feed and 15 minutes per download.
        http = new(inner) { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"SplitVPN/{AppRelease.Version}");
    }
    /// <summary>
    /// Returns the parsed Uri only for an absolute https address on port 443 with no user info,
    /// query or fragment, whose IDN host equals the installer host and whose path has the installer
    /// prefix and suffix. Any '%' in the path is rejected outright. Every other input throws
    /// InvalidDataException.
    /// </summary>
    public static Uri DownloadUri(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
            uri.Port != 443 || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0 ||
            uri.IdnHost != AppRelease.InstallerHost || !uri.AbsolutePath.StartsWith(AppRelease.InstallerPathPrefix, StringComparison.Ordinal) ||
            !uri.AbsolutePath.EndsWith(AppRelease.InstallerSuffix, StringComparison.Ordinal) ||
            uri.AbsolutePath.Contains('%', StringComparison.Ordinal)) throw new InvalidDataException("Nepovolená adresa aktualizace.");
        return uri;
    }
    /// <summary>
    /// The size limit is checked before any parsing, and the signature is verified over the raw
    /// payload bytes before those bytes are deserialized; all time checks use the caller's now.
    /// </summary>
    public UpdateManifest Verify(ReadOnlySpan<byte> envelope, DateTimeOffset now)
    {
        if (envelope.Length > 65536) throw new InvalidDataException("Podepsaný seznam aktualizací je příliš velký.");
        var signed = JsonSerializer.Deserialize<SignedUpdate>(envelope, Options);
        if (signed is null) throw new InvalidDataException("Podepsaný seznam aktualizací chybí.");
        // Invalid Base64 throws FormatException and a null field throws ArgumentNullException;
        // CheckAsync counts both as a failed feed.
        var payload = Convert.FromBase64String(signed.Payload);
        var signature = Convert.FromBase64String(signed.Signature);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKey);
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new CryptographicException("Neplatný podpis aktualizace.");
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(payload, Options)
            ?? throw new InvalidDataException("Podepsaný manifest aktualizace chybí.");
        // The version must have exactly three parts and round-trip. "1.2.3" passes because
        // Revision is -1 and ToString(3) gives "1.2.3". "1.2" fails because Build is -1, and
        // "1.02.3" fails because it formats back as "1.2.3". IssuedAt may be up to 15 minutes
        // later than now, and the validity span may not exceed 90 days.
        if (manifest.Schema != 1 || manifest.Product != AppRelease.Product || manifest.Channel != AppRelease.Channel ||
            manifest.Platform != AppRelease.Platform || !Version.TryParse(manifest.Version, out var parsedVersion) || parsedVersion.Revision != -1 ||
            parsedVersion.Build < 0 || manifest.Version != parsedVersion.ToString(3) || manifest.Size is < 1024 or > 512L * 1024 * 1024 ||
            manifest.Sha256?.Length != 64 || manifest.Sha256.Any(static ch => !char.IsAsciiHexDigit(ch)) ||
            manifest.Notes is null || manifest.Notes.Length > 6000 || manifest.IssuedAt > now.AddMinutes(15) ||
            manifest.ExpiresAt <= now || manifest.ExpiresAt <= manifest.IssuedAt || manifest.ExpiresAt - manifest.IssuedAt > TimeSpan.FromDays(90))
            throw new InvalidDataException("Podepsaný manifest aktualizace je neúplný nebo mimo aktuální časové okno.");
        // The return value is discarded; the call is made only so that an unacceptable Url throws
        // and rejects the whole manifest.
        DownloadUri(manifest.Url);
        return manifest;
    }
    /// <summary>
    /// Returns the result from the first feed that verifies. That result is null when the manifest
    /// is expired or not newer than current, and later feeds are not tried.
    /// </summary>
    public async Task<UpdateManifest?> CheckAsync(Version current, CancellationToken ct)
    {
        Exception? last = null;
        foreach (var url in AppRelease.Feeds)
        {
            using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The listed exceptions move on to the next feed, including this 30-second timeout,
            // which cancels only requestTimeout. Once ct itself is cancelled, the error is
            // rethrown instead.
            requestTimeout.CancelAfter(TimeSpan.FromSeconds(30));
            try
            {
                using var response = await http.GetAsync(url, requestTimeout.Token).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                await using var stream = await response.Content.ReadAsStreamAsync(requestTimeout.Token).ConfigureAwait(false);
                using var buffer = new MemoryStream();
                var chunk = new byte[8192];
                int count;
                while ((count = await stream.ReadAsync(chunk, requestTimeout.Token).ConfigureAwait(false)) > 0)
                {
                    // The check runs before the write, so the buffer never holds more than the
                    // 65536 bytes that Verify also allows.
                    if (buffer.Length + count > 65536) throw new InvalidDataException("Podepsaný seznam aktualizací je příliš velký.");
                    buffer.Write(chunk, 0, count);
                }
                // GetBuffer avoids a copy; the span is cut to Length because the underlying array
                // can be larger than the data written.
                var manifest = Verify(buffer.GetBuffer().AsSpan(0, (int)buffer.Length), DateTimeOffset.UtcNow);
                // Version.Parse cannot fail here because Verify has already accepted this string.
                return manifest.ExpiresAt > DateTimeOffset.UtcNow && Version.Parse(manifest.Version) > current ? manifest : null;
            }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException or OperationCanceledException or InvalidDataException or CryptographicException or JsonException or FormatException or ArgumentNullException)
            { last = error; if (ct.IsCancellationRequested) throw; }
        }
        // The last recorded failure is rethrown; a generic error is raised only when the feed list
        // is empty.
        throw last ?? new HttpRequestException("Podepsané manifesty aktualizací nejsou dostupné.");
    }
    /// <summary>
    /// The public entry passes the manifest Url through DownloadUri again, so the address is
    /// checked even if the manifest never went through Verify.
    /// </summary>
    public Task<string> DownloadAsync(UpdateManifest manifest, string folder, IProgress<int> progress, CancellationToken ct) =>
        DownloadAsync(manifest, DownloadUri(manifest.Url), folder, progress, ct);
    private async Task<string> DownloadAsync(UpdateManifest manifest, Uri url, string folder, IProgress<int> progress, CancellationToken ct)
    {
        // Rejects a manifest that has expired since it was checked or is not newer than the
        // running release.
        if (manifest.ExpiresAt <= DateTimeOffset.UtcNow || Version.Parse(manifest.Version) <= AppRelease.Version)
            throw new InvalidDataException("Podepsaný manifest už není platný pro instalaci.");
        Directory.CreateDirectory(folder);
        // A new GUID gives each call its own file name, and FileMode.CreateNew fails rather than
        // overwriting an existing file.
        var target = Path.Combine(folder, $"SplitVPN-Update-{Guid.NewGuid():N}{AppRelease.InstallerSuffix}");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromMinutes(15));
        // Any failure, including cancellation, deletes the partial file before the exception is
        // rethrown.
        try
        {
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // When Content-Length is missing, the running total in the loop enforces the size
            // instead.
            if (response.Content.Headers.ContentLength is { } length && length != manifest.Size)
                throw new InvalidDataException("Velikost aktualizace neodpovídá podepsanému manifestu.");
            await using var source = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous))
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[65536]; long total = 0; int last = -1; int count;
                while ((count = await source.ReadAsync(buffer, timeout.Token).ConfigureAwait(false)) > 0)
                {
                    total += count; if (total > manifest.Size) throw new InvalidDataException("Aktualizace překročila podepsanou velikost.");
                    sha.AppendData(buffer, 0, count); await output.WriteAsync(buffer.AsMemory(0, count), timeout.Token).ConfigureAwait(false);
                    // For a Size of 2,000,000 and a total of 65,536, this gives 3. Only changes
                    // are reported, so there are at most 101 reports.
                    var percent = (int)(total * 100 / manifest.Size);
                    if (percent != last) { progress?.Report(percent); last = percent; }
                }
                // Both the byte count and the digest must match; FixedTimeEquals compares the
                // digest with the decoded hex in constant time.
                if (total != manifest.Size || !CryptographicOperations.FixedTimeEquals(sha.GetHashAndReset(), Convert.FromHexString(manifest.Sha256)))
                    throw new CryptographicException("Otisk aktualizace neodpovídá podepsanému manifestu.");
                await output.FlushAsync(timeout.Token).ConfigureAwait(false);
            }
            return target;
        }
        catch { if (File.Exists(target)) File.Delete(target); throw; }
    }
    /// <summary>
    /// HttpClient was built with a handler, so disposing it also disposes that handler, including
    /// one supplied by the caller.
    /// </summary>
    public void Dispose() => http.Dispose();
}
