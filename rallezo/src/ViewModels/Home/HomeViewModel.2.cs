/*
 * Exposes a command that gets an access token through the auth service's Microsoft sign-in, with a
 * loading flag the view can bind to while the call runs.
 */
using ReactiveUI;
using rallezo.Lang;
using rallezo.Services.Auth;
using rallezo.Services.Results;
using rallezo.ViewModels.Navigation;

namespace rallezo.ViewModels.Home;

public class HomeViewModel : NavigationViewModelBase
{
    private readonly IAuthService _authService;
    private readonly TranslationSource _translationSource;

    private bool _isLoading;
    
    public HomeViewModel(TranslationSource translationSource, IAuthService authService)
    {
        _translationSource = translationSource;
        _authService = authService;
        // The command's output is the service result itself, so subscribers can check whether
        // sign-in produced a token.
        LoginWithMicrosoftCommand = ReactiveUI.ReactiveCommand.CreateFromTask<ServiceResult<string>>(LoginWithMicrosoftAsync);
        // The title is looked up once, at construction, from the "Login" key.
        Title = _translationSource["Login"];
    }
    
    public ReactiveUI.ReactiveCommand<System.Reactive.Unit, ServiceResult<string>> LoginWithMicrosoftCommand { get; }
    
    /// <summary>
    /// Sets IsLoading while the token is fetched and clears it when the call ends, whether it
    /// succeeds, fails or throws.
    /// </summary>
    public async Task<ServiceResult<string>> LoginWithMicrosoftAsync()
    {
        IsLoading = true;
        try
        {
            return await _authService.GetAccessTokenWithMicrosoftAsync();
        }
        finally
        {
            IsLoading = false;
        }
    }
    
    public bool IsLoading
    {
        get => _isLoading;
        set => this.RaiseAndSetIfChanged(ref _isLoading, value);
    }
    
}
