/*
 * Sign-in screen titled with the "Login" text at construction. Its command asks the auth service
 * for an access token and passes the service result back to whoever runs the command.
 */
using System.Reactive;
using rallezo.Lang;
using rallezo.Services.Auth;
using rallezo.Services.Results;
using rallezo.ViewModels.Navigation;
using ReactiveUI;

namespace rallezo.ViewModels.Home;

public class HomeViewModel : NavigationViewModelBase
{
    private readonly TranslationSource _translationSource;
    private readonly IAuthService _authService;

    private bool _isLoading;

    public HomeViewModel(TranslationSource translationSource, IAuthService authService)
    {
        _translationSource = translationSource;
        _authService = authService;
        
        LoginWithMicrosoftCommand = ReactiveCommand.CreateFromTask(LoginWithMicrosoftAsync);
        Title = _translationSource["Login"];
    }

    public ReactiveCommand<Unit, ServiceResult<string>> LoginWithMicrosoftCommand { get; }

    public async Task<ServiceResult<string>> LoginWithMicrosoftAsync()
    {
        // Set before the request is awaited, so the view can show progress while the token is
        // fetched.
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
