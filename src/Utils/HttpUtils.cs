/*
 * Wraps one shared HttpClient for GET and JSON POST calls. Every request gets the client's
 * 20-second timeout, a JSON Accept header and a fixed User-Agent, plus any caller headers whose
 * key is not blank. The string helpers return the response body whatever the status code.
 * GetBytesAsync returns null on a non-success status.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace IxroVex.Utils;

internal static class HttpUtils
{
    /// <summary>
    /// Created once and reused by every call, so the default headers set in CreateClient apply to
    /// all requests made through this class.
    /// </summary>
    public static readonly HttpClient Client = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.Accept.Clear();
        client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        client.DefaultRequestHeaders.UserAgent.ParseAdd("IxroVex/1.0");
        return client;
    }

    public static async Task<string> GetStringAsync(string url, IDictionary<string, string>? headers = null)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (headers != null)
        {
            foreach (var kv in headers)
            {
                // A header that the request-header collection will not take makes
                // TryAddWithoutValidation return false, and it is dropped without notice.
                if (!string.IsNullOrWhiteSpace(kv.Key))
                    req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
            }
        }

        using var resp = await Client.SendAsync(req).ConfigureAwait(false);
        return await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
    }

    /// <summary>GET 二进制（图片代理等）；请求失败时返回 null。</summary>
    public static async Task<byte[]?> GetBytesAsync(string url, IDictionary<string, string>? headers = null)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.TryAddWithoutValidation("Accept", "*/*");
        if (headers != null)
        {
            foreach (var kv in headers)
            {
                if (!string.IsNullOrWhiteSpace(kv.Key))
                    req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
            }
        }

        using var resp = await Client.SendAsync(req).ConfigureAwait(false);
        // Only a non-success status yields null here. Exceptions from SendAsync, such as a
        // timeout, are not caught and reach the caller.
        if (!resp.IsSuccessStatusCode)
            return null;
        return await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
    }

    public static async Task<string> PostJsonAsync(string url, string json, IDictionary<string, string?>? headers = null)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        // A null json argument is sent as the empty object "{}".
        req.Content = new StringContent(json ?? "{}", Encoding.UTF8, "application/json");
        if (headers != null)
        {
            foreach (var kv in headers)
            {
                if (!string.IsNullOrWhiteSpace(kv.Key))
                    req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
            }
        }

        using var resp = await Client.SendAsync(req).ConfigureAwait(false);
        return await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
    }
}
