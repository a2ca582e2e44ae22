/*
 * Recognises HTTP failures caused by the proxy, either because it requires authentication or
 * because it fails to open a tunnel.
 */
using System;
using System.Net;
using System.Net.Http;

namespace rallezo.Services.Network;

public static class ProxyErrors
{
    public const string ProxySignInBlocked = "ProxySignInBlocked";

    public static bool IsProxyFailure(Exception exception)
    {
        // Walks the whole inner-exception chain, so a proxy error wrapped in other exceptions is
        // still found.
        for (var e = exception; e != null; e = e.InnerException)
        {
            if (e is HttpRequestException { StatusCode: HttpStatusCode.ProxyAuthenticationRequired } or HttpRequestException { HttpRequestError: HttpRequestError.ProxyTunnelError })
                return true;
        }

        return false;
    }
}
