/*
 * Detects an internet connection by pinging a fixed list of hosts in parallel and counting
 * replies; a single reply is enough. IsValidUri separately reports whether an HTTP GET to a URI
 * answers with 200 or 202.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace rallezo.Services.Integrations;

public static class InternetConnection
{
    public static async Task<bool> IsConnectedToInternet()
    {
        var hosts = new List<string>
        {
            "8.8.8.8",
            "9.9.9.9",
            "google.com",
            "amazon.com",
            "facebook.com",
            "twitter.com",
            "bing.com"
        };

        var score = 0;

        // Every host is pinged at once, and Interlocked.Add keeps the shared score correct when
        // several lambdas finish together; with seven hosts the score ends between 0 and 7.
        var tasks = hosts.Select(async host =>
        {
            var reachable = await CanReachHost(host);
            Interlocked.Add(ref score, reachable);
        });

        await Task.WhenAll(tasks);

        if (score > 0)
            return true;

        return false;
    }

    public static async Task<int> CanReachHost(string host)
    {
        // Ping is disposed when the method returns.
        using var p = new Ping();

        try
        {
            // Each host gets a 1000 ms timeout; any exception, such as a name that cannot be
            // resolved, is swallowed and counts as unreachable.
            var reply = await p.SendPingAsync(host, 1000);
            if (reply.Status == IPStatus.Success)
                return 1;
        }
        catch
        {
        }

        return 0;
    }

    public static bool IsValidUri(Uri uri)
    {
        using var httpClient = new HttpClient();
        HttpResponseMessage response;
        try
        {
            response = httpClient.GetAsync(uri).Result;
            switch (response.StatusCode)
            {
                case HttpStatusCode.Accepted:
                    return true;

                case HttpStatusCode.OK:
                    return true;
                default:
                    return false;
            }
        }
        catch (Exception)
        {
            return false;
        }
    }
}
