/*
 * Fixed MSAL settings: the app's client ID, the multi-tenant common authority and the requested
 * API scopes.
 */
namespace rallezo.Services.Auth;

public static class AuthConfig
{
    public const string ClientId = "YOUR_CLIENT_ID"; // Application (client) ID
    public const string Authority = "https://login.microsoftonline.com/common";
    public static readonly string[] Scopes = ["api://YOUR_API_APP_ID/Licensing.Read"];
}
