/*
 * Shortens URLs through a YOURLS server's API, signing each request with a timestamp and token.
 * The original URL is returned whenever shortening is not configured, is skipped, or yields no
 * short URL.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Json;

namespace Melteria.Management.UrlShorten;

[ExposeServices(typeof(IUrlShorten))]
public class YourlsUrlShortenProvider : IUrlShorten, ITransientDependency
{
    private readonly UrlShortenConfiguration UrlShortenConfiguration;
    private readonly IHttpClientFactory HttpClientFactory;

    public YourlsUrlShortenProvider(
        IOptions<UrlShortenConfiguration> urlShortenConfiguration,
        IHttpClientFactory httpClientFactory)
    {
        HttpClientFactory = httpClientFactory;
        UrlShortenConfiguration = urlShortenConfiguration.Value;
    }

    public async Task<string> Shorten(string url)
    {
        // Without Token or BaseUrl, shortening is off and the input comes back unchanged.
        if(UrlShortenConfiguration.Token.IsNullOrWhiteSpace() || UrlShortenConfiguration.BaseUrl.IsNullOrWhiteSpace())
        {
            return url;
        }
        if(url.Contains('#')){ //hash causes failure
            return url;
        }

        // Seconds since the Unix epoch; the signature is the MD5 of this number followed by the
        // token, so timestamp 100 signs the string "100" plus the token.
        var timestamp = (int)DateTime.UtcNow.Subtract(DateTime.UnixEpoch).TotalSeconds;
        var client = HttpClientFactory.CreateClient();
        var finalUrl = $"yourls-api.php?timestamp={timestamp}&signature={CreateMD5(timestamp.ToString() + UrlShortenConfiguration.Token)}&action=shorturl&format=json&url={HttpUtility.UrlEncode(url)}";
        // BaseUrl needs a trailing slash, because a relative path resolved against a base address
        // without one replaces its last segment.
        client.BaseAddress = new Uri(UrlShortenConfiguration.BaseUrl);
        // The status code is not inspected; whatever body comes back is handed to GetJsonValue.
        var finalResponse = await (await client.GetAsync(finalUrl)).Content.ReadAsStringAsync();
        finalResponse = GetJsonValue(finalResponse, "shorturl");

        return finalResponse.IsNullOrWhiteSpace() ? url : finalResponse;
    }

     private string CreateMD5(string input)
    {
        // Use input string to calculate MD5 hash
        using (MD5 md5 = MD5.Create())
        {
            byte[] inputBytes = Encoding.ASCII.GetBytes(input);
            byte[] hashBytes = md5.ComputeHash(inputBytes);

            // Convert the byte array to hexadecimal string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hashBytes.Length; i++)
            {
                // Two lowercase hex digits per byte produce the 32-character digest that is sent
                // as the signature.
                sb.Append(hashBytes[i].ToString("x2"));
            }
            return sb.ToString();
        }
    }

    private string GetJsonValue(string json, string property)
    {
        Dictionary<string, object> values;
        try
        {
            values = JsonConvert.DeserializeObject<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();
        }
        catch (JsonException)
        {
            return null; // not JSON (an error page): the caller keeps the original URL
        }

        // Only top-level keys are matched, and the match is case-sensitive; the matched value's
        // ToString is returned.
        foreach (var item in values)
        {
            if (item.Key == property)
            {
                return item.Value.ToString();
            }
        }

        return null;
    }
}
