// Stands in for MSAL's AcquireTokenInteractiveParameterBuilder and AcquireTokenSilentParameterBuilder.
namespace Microsoft.Identity.Client;

public sealed class AcquireTokenInteractiveParameterBuilder
{
    private readonly PublicClientApplication _application;
    private readonly string[] _scopes;

    internal AcquireTokenInteractiveParameterBuilder(PublicClientApplication application, string[] scopes)
    {
        _application = application;
        _scopes = scopes;
    }

    /// <summary>There is only one local account, so every prompt signs in that one.</summary>
    public AcquireTokenInteractiveParameterBuilder WithPrompt(Prompt prompt) => this;

    /// <summary>
    /// Returns at once with the configured local account and opens no browser or sign-in page,
    /// unlike MSAL, which shows one.
    /// </summary>
    public Task<AuthenticationResult> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(_application.SignInInteractively(_scopes));
    }
}

public sealed class AcquireTokenSilentParameterBuilder
{
    private readonly PublicClientApplication _application;
    private readonly string[] _scopes;
    private readonly IAccount? _account;

    internal AcquireTokenSilentParameterBuilder(PublicClientApplication application, string[] scopes, IAccount? account)
    {
        _application = application;
        _scopes = scopes;
        _account = account;
    }

    public Task<AuthenticationResult> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(_application.SignInSilently(_scopes, _account));
    }
}

/// <summary>How the sign-in page treats accounts it knows.</summary>
public readonly struct Prompt
{
    private Prompt(string value) => Value = value;

    public static readonly Prompt SelectAccount = new("select_account");

    internal string Value { get; }
}
