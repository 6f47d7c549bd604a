namespace NetSentinel;

/// <summary>
/// The organisation behind a host name, read from the domain it ends in. Only well-known
/// providers whose reverse names say who they are; anything else has no tag.
/// </summary>
public static class Organisations
{
    static readonly (string Suffix, string Name)[] Known =
    [
        ("1e100.net", "Google"), ("google.com", "Google"), ("googleusercontent.com", "Google Cloud"),
        ("amazonaws.com", "Amazon AWS"), ("cloudfront.net", "Amazon CloudFront"),
        ("akamaitechnologies.com", "Akamai"), ("akamaiedge.net", "Akamai"), ("akamai.net", "Akamai"),
        ("msedge.net", "Microsoft"), ("microsoft.com", "Microsoft"), ("azure.com", "Microsoft Azure"),
        ("cloudapp.net", "Microsoft Azure"), ("windows.net", "Microsoft"),
        ("fbcdn.net", "Meta"), ("facebook.com", "Meta"), ("cloudflare.com", "Cloudflare"),
        ("apple.com", "Apple"), ("aaplimg.com", "Apple"), ("fastly.net", "Fastly"),
        ("hetzner.com", "Hetzner"), ("your-server.de", "Hetzner"), ("ovh.net", "OVH"),
        ("digitalocean.com", "DigitalOcean"), ("linode.com", "Akamai Linode"),
        ("telecomitalia.it", "TIM"), ("fastwebnet.it", "Fastweb"), ("vodafone.it", "Vodafone"),
    ];

    /// <summary>The organisation for the host name, or null when it is unknown or there is no name.</summary>
    public static string? Of(string? hostName)
    {
        if (string.IsNullOrWhiteSpace(hostName)) return null;
        var host = hostName.TrimEnd('.');
        foreach (var (suffix, name) in Known)
            if (host.Equals(suffix, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase))
                return name;
        return null;
    }
}
