using System.Text.RegularExpressions;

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

/// <summary>Finds the web links in a message text and shortens them.</summary>
public static class UrlShortenExtensions
{
    public static readonly Regex UrlPattern = new(@"\bhttps?:\/\/[^\s()<>]+(?:\([\w\d]+\)|([^\s\p{P}]|\/))");

    /// <summary>The text with each of its links replaced by the link's <see cref="IUrlShorten.Shorten"/>.</summary>
    public static async Task<string> ShortenUrlsAsync(this IUrlShorten urlShorten, string text)
    {
        foreach (var url in UrlPattern.Matches(text).Select(match => match.Value).ToList())
        {
            text = text.Replace(url, await urlShorten.Shorten(url));
        }

        return text;
    }
}
