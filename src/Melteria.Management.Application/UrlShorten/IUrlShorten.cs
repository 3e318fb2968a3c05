namespace Melteria.Management.UrlShorten;

public interface IUrlShorten
{
    /// <summary>The short link of the URL, or the URL itself when it is not shortened.</summary>
    Task<string> Shorten(string url);
}

/// <summary>The YOURLS service: its address and signature token (section "UrlShortenConfiguration").</summary>
public class UrlShortenConfiguration
{
    public string BaseUrl { get; set; }
    public string Token { get; set; }
}
