/*
 * Works on the process-wide default HttpClient proxy or a given one: it lets the proxy sign in
 * with the current user's credentials and reports which proxy a destination would go through.
 */
using System;
using System.Net;
using System.Net.Http;

namespace rallezo.Services.Network;

public static class ProxySetup
{
    public static void UseDefaultCredentials()
    {
        UseDefaultCredentials(HttpClient.DefaultProxy);
    }

    public static void UseDefaultCredentials(IWebProxy proxy)
    {
        proxy.Credentials = CredentialCache.DefaultCredentials;
    }

    public static string? ProxyFor(Uri destination)
    {
        return ProxyFor(HttpClient.DefaultProxy, destination);
    }

    public static string? ProxyFor(IWebProxy proxy, Uri destination)
    {
        if (proxy.IsBypassed(destination))
            return null;

        var used = proxy.GetProxy(destination);
        return used is null || used == destination ? null : $"{used.Host}:{used.Port}";
    }
}
