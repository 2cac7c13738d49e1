namespace SplitVpn.Core;

/// <summary>The version compiled into this build and the release-feed URLs it uses.</summary>
public static class AppRelease
{
    /// <summary>The feed transports this build may contact.</summary>
    public static readonly Uri[] Feeds =
    [
        new("https://0.3.5/SplitVpn/releases/latest.manifest"),
        new("https://3lr.0.3.5/update.manifest"),
    ];

    /// <summary>The release label the app displays.</summary>
    public const string Label = "0.3.5 · preview";

    /// <summary>Current build version.</summary>
    public static readonly Version Version = new(0, 3, 5);

    /// <summary>What a signed manifest must name: this product, the channel Label names and a Windows build.</summary>
    public const string Product = "SplitVPN", Channel = "preview", Platform = "windows";

    /// <summary>Installers come from the first feed's host, under its folder, as Windows executables.</summary>
    public static readonly string InstallerHost = Feeds[0].IdnHost;
    public static readonly string InstallerPathPrefix = Feeds[0].AbsolutePath[..(Feeds[0].AbsolutePath.LastIndexOf('/') + 1)];
    public const string InstallerSuffix = ".exe";

    /// <summary>The embedded public key used to verify release manifests.</summary>
    public static string PublicKey()
    {
        // The name must match the embedded resource's logical name exactly; a null stream becomes
        // an exception so callers never get an empty key.
        using var s = typeof(AppRelease).Assembly.GetManifestResourceStream("release.pem")
            ?? throw new InvalidOperationException("Missing release.pem resource.");
        // The PEM text is returned whole, headers included, for the caller to parse.
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }
}

/// <summary>The release manifest.</summary>
public sealed record UpdateManifest(
    int Schema, string Product, string Channel, string Platform, string Version,
    string Url, long Size, string Sha256, string Notes, DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt);

/// <summary>A manifest payload and its signature.</summary>
public sealed record SignedUpdate(string Payload, string Signature);
