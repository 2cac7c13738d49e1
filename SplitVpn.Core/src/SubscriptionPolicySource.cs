/*
 * Supplies the subscription domain policy, refreshing it from HTTPS sources at most every 12 hours
 * unless forced. GetAsync loads an optional persisted copy once, then, one caller at a time, tries
 * sources in order and keeps the first body passing status, freshness, size, UTF-8 and
 * canonical-form checks, saving it through the cache callback. If all fail, the previous policy
 * stays, starting from the built-in one.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
namespace SplitVpn.Core;
public sealed class SubscriptionPolicySource : IDisposable
{
    private readonly HttpClient client; private readonly Uri[] sources; private readonly SemaphoreSlim gate = new(1,1);
    private readonly Func<CancellationToken, Task<string?>>? readCache; private readonly Func<string, CancellationToken, Task>? writeCache;
    private bool cacheLoaded; private SubscriptionDomainPolicy current = SubscriptionDomainPolicy.BuiltIn; private DateTimeOffset checkedAt;
    /// <summary>
    /// A blank URL yields no sources, so only the cached or built-in policy is returned.
    /// </summary>
    public SubscriptionPolicySource(string url, HttpMessageHandler? handler = null) : this(string.IsNullOrWhiteSpace(url)?[]:new[]{url}, handler) { }
    public SubscriptionPolicySource(IEnumerable<string> urls, HttpMessageHandler? handler = null, Func<CancellationToken,Task<string?>>? readCache=null, Func<string,CancellationToken,Task>? writeCache=null)
    {
        this.readCache=readCache; this.writeCache=writeCache;
        var parsed = new List<Uri>();
        foreach (var raw in urls) { if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || uri.Scheme!="https" || uri.UserInfo!="" || !uri.IsDefaultPort || uri.Fragment!="") throw new InvalidDataException("domain policy URL is unsafe"); parsed.Add(uri); }
        sources = parsed.Distinct().ToArray();
        // Redirects are off only for the default handler; with a supplied handler, redirected
        // responses are skipped in GetAsync instead.
        var httpHandler = handler ?? new HttpClientHandler { AllowAutoRedirect = false };
        client = new HttpClient(httpHandler) { Timeout = TimeSpan.FromSeconds(5) };
        client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
    }
    public async Task<SubscriptionDomainPolicy> GetAsync(CancellationToken ct, bool force = false)
    {
        // An unparsable cache is ignored; other readCache errors propagate and the load is retried
        // on the next call.
        if (!cacheLoaded && readCache!=null) { try { var json = await readCache(ct).ConfigureAwait(false); if(json!=null) current=SubscriptionDomainPolicy.Parse(json); } catch (InvalidDataException) { } cacheLoaded=true; }
        if (!force && DateTimeOffset.UtcNow - checkedAt < TimeSpan.FromHours(12)) return current;
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!force && DateTimeOffset.UtcNow - checkedAt < TimeSpan.FromHours(12)) return current;
            // Set before fetching, so a round where every source fails still waits 12 hours before
            // retrying.
            checkedAt = DateTimeOffset.UtcNow;
            foreach (var source in sources)
            {
                // Each failing source falls through to the next; a timeout moves on, while a
                // cancellation of ct is rethrown and the check is not counted.
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, source);
                    using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                    // A 304 keeps the current policy and skips the remaining sources.
                    if (response.StatusCode == HttpStatusCode.NotModified) return current;
                    if (response.StatusCode is not HttpStatusCode.OK || !string.Equals(response.RequestMessage?.RequestUri?.AbsoluteUri, source.AbsoluteUri, StringComparison.Ordinal)) continue;
                    if (response.Content.Headers.Expires is DateTimeOffset exp && exp < DateTimeOffset.UtcNow) continue;
                    if (response.Content.Headers.ContentLength > 64 * 1024) throw new InvalidDataException("oversized domain policy");
                    var serverAge = response.Headers.Age ?? TimeSpan.Zero;
                    // Date plus Age must not exceed 90 seconds: Date 60 seconds ago with Age 40
                    // totals 100 and is skipped; without Date only Age counts.
                    if ((DateTimeOffset.UtcNow - response.Headers.Date?.ToUniversalTime()).GetValueOrDefault() + serverAge > TimeSpan.FromSeconds(90)) continue;
                    using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                    using var body = new MemoryStream(); var buffer = new byte[4096]; int read;
                    while ((read = await stream.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false)) > 0) { if (body.Length + read > 64*1024) throw new InvalidDataException("oversized domain policy"); body.Write(buffer,0,read); }
                    // Invalid UTF-8 throws a DecoderFallbackException, an ArgumentException
                    // absorbed below.
                    var json = new UTF8Encoding(false,true).GetString(body.ToArray());
                    var parsed = SubscriptionDomainPolicy.Parse(json);
                    // Extra properties, whitespace, unsorted or uppercase domains, or an omitted
                    // migrations object make the body differ from ToJson and be refused.
                    if (!string.Equals(parsed.ToJson(), json, StringComparison.Ordinal)) continue;
                    current = parsed;
                    if(writeCache!=null) await writeCache(json,ct).ConfigureAwait(false);
                    return current;
                } catch (InvalidDataException) { }
                catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException or IOException or UnauthorizedAccessException or ArgumentException or OutOfMemoryException) { if (ex is OperationCanceledException && ct.IsCancellationRequested) { checkedAt = default; throw; } }
            }
            return current;
        }
        finally { gate.Release(); }
    }
    public void Dispose() { client.Dispose(); gate.Dispose(); }
}
