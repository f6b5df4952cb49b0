/*
 * Stand-in for the maker's Devmasters.Net.HttpClient library, which no registry here serves. It
 * holds only what Client calls: one shared HttpClient, and GET and POST calls that read a success
 * reply's JSON body into T and throw SimpleHttpClientException for any other status.
 */
using System.Net;
using System.Text.Json;

namespace Devmasters.Net.HttpClient;

public class SimpleHttpClientException(HttpStatusCode statusCode, string? textContent)
    : HttpRequestException($"Response status code does not indicate success: {(int)statusCode} ({statusCode}).", null, statusCode)
{
    public int HttpStatusNumber => (int)statusCode;
    public string? TextContent { get; } = textContent;
}

public static class Simple
{
    // Each request gets its own limit through customTimeout, so the shared client sets none.
    private static readonly System.Net.Http.HttpClient _client = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    public static System.Net.Http.HttpClient SharedClient() => _client;

    public static Task<T> GetAsync<T>(string url, TimeSpan? customTimeout = null)
        => SendAsync<T>(new HttpRequestMessage(HttpMethod.Get, url), customTimeout);

    public static Task<T> PostAsync<T>(string url, HttpContent content, TimeSpan? customTimeout = null)
        => SendAsync<T>(new HttpRequestMessage(HttpMethod.Post, url) { Content = content }, customTimeout);

    private static async Task<T> SendAsync<T>(HttpRequestMessage request, TimeSpan? customTimeout)
    {
        using var cts = new CancellationTokenSource(customTimeout ?? System.Threading.Timeout.InfiniteTimeSpan);
        using var response = await _client.SendAsync(request, cts.Token);
        var text = await response.Content.ReadAsStringAsync(cts.Token);
        if (!response.IsSuccessStatusCode)
            throw new SimpleHttpClientException(response.StatusCode, text);
        return JsonSerializer.Deserialize<T>(text)!;
    }
}
