using System.Net;
using SplitVpn.Core;
using Xunit;

namespace SplitVpn.Tests;

public class SubscriptionDomainPolicyTests
{
    const string Policy = """{"version":1,"domains":["Sub.Example.com","new.example.com"],"migrations":{"old.example.com":"mid.example.com","mid.example.com":"new.example.com"}}""";

    [Fact]
    public void ParsedPolicyValidatesAndMigratesUrls()
    {
        var policy = SubscriptionDomainPolicy.Parse(Policy);
        Assert.Equal(["new.example.com", "sub.example.com"], policy.Domains.Order());
        Assert.Equal("sub.example.com", policy.ValidateUrl("https://SUB.example.com/s?token=1").Host);
        Assert.Equal("https://new.example.com/s?token=1", policy.ResolveUrl("https://old.example.com/s?token=1").AbsoluteUri);
        Assert.Throws<InvalidDataException>(() => policy.ValidateUrl("https://old.example.com/s"));
    }

    [Theory]
    [InlineData("http://sub.example.com/")]
    [InlineData("https://sub.example.com:8443/")]
    [InlineData("https://user@sub.example.com/")]
    [InlineData("https://sub.example.com/#f")]
    [InlineData(" https://sub.example.com/")]
    public void UnsafeUrlsAreRejected(string url) =>
        Assert.Throws<InvalidDataException>(() => SubscriptionDomainPolicy.Parse(Policy).ValidateUrl(url));

    [Theory]
    [InlineData("""{"version":2,"domains":["a.example"]}""")]
    [InlineData("""{"version":1,"domains":[]}""")]
    [InlineData("""{"version":1,"Version":1,"domains":["a.example"]}""")]
    [InlineData("""{"version":1,"domains":["*.a.example"]}""")]
    [InlineData("""{"version":1,"domains":["a.example"],"migrations":{"b.example":"c.example"}}""")]
    [InlineData("""{"version":1,"domains":["a.example"],"migrations":{"b.example":"c.example","c.example":"b.example"}}""")]
    [InlineData("""{"version":1,"domains":[1]}""")]
    public void InvalidPoliciesAreRejected(string json) => Assert.Throws<InvalidDataException>(() => SubscriptionDomainPolicy.Parse(json));

    [Fact]
    public void CanonicalJsonParsesBackToItself()
    {
        var json = SubscriptionDomainPolicy.Parse(Policy).ToJson();
        Assert.Equal(json, SubscriptionDomainPolicy.Parse(json).ToJson());
    }
}

public class SubscriptionPolicySourceTests
{
    sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public int Calls;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Calls++;
            var response = answer(request);
            ct.ThrowIfCancellationRequested();
            response.RequestMessage = request;
            response.Headers.Date = DateTimeOffset.UtcNow;
            return Task.FromResult(response);
        }
    }

    static readonly string Canonical = SubscriptionDomainPolicy.Parse("""{"version":1,"domains":["fetched.example.com"]}""").ToJson();

    [Fact]
    public async Task FetchedPolicyIsCachedAndHeldForTwelveHours()
    {
        string? written = null;
        using var handler = new Handler(request => request.RequestUri!.Host == "down.example.com"
            ? new HttpResponseMessage(HttpStatusCode.InternalServerError)
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Canonical) });
        using var source = new SubscriptionPolicySource(["https://down.example.com/p", "https://up.example.com/p"], handler,
            writeCache: (json, _) => { written = json; return Task.CompletedTask; });
        var policy = await source.GetAsync(CancellationToken.None);
        Assert.Equal(["fetched.example.com"], policy.Domains);
        Assert.Equal(Canonical, written);
        await source.GetAsync(CancellationToken.None);
        Assert.Equal(2, handler.Calls);
    }

    [Fact]
    public async Task NonCanonicalOrFailingSourcesKeepTheCachedPolicy()
    {
        using var handler = new Handler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Canonical + " ") });
        using var source = new SubscriptionPolicySource(["https://p.example.com/p"], handler,
            readCache: _ => Task.FromResult<string?>("""{"version":1,"domains":["cached.example.com"]}"""));
        Assert.Equal(["cached.example.com"], (await source.GetAsync(CancellationToken.None)).Domains);
        using var failing = new SubscriptionPolicySource("https://p.example.com/p", new Handler(_ => throw new HttpRequestException("down")));
        Assert.Same(SubscriptionDomainPolicy.BuiltIn, await failing.GetAsync(CancellationToken.None));
    }

    [Fact]
    public async Task ACancelledFetchIsRethrownAndNotCounted()
    {
        using var cancel = new CancellationTokenSource();
        var calls = 0;
        using var handler = new Handler(_ =>
        {
            if (++calls == 1) cancel.Cancel();
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Canonical) };
        });
        using var source = new SubscriptionPolicySource("https://p.example.com/p", handler);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => source.GetAsync(cancel.Token));
        Assert.Equal(["fetched.example.com"], (await source.GetAsync(CancellationToken.None)).Domains);
    }

    [Fact]
    public void UnsafeSourceUrlsAreRefused() =>
        Assert.Throws<InvalidDataException>(() => new SubscriptionPolicySource("http://p.example.com/p"));
}
