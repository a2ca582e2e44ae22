/*
 * Profile tab that edits the signed-in user's details. Fields are prefilled from the session's
 * current user. First name, last name, email and company must be non-blank before saving is
 * enabled. Saving sends an UpdateUserRequest through the session manager and notifies success or
 * failure. In start-up mode saving does nothing. A localized welcome line tracks the first name.
 */
using Avalonia.Threading;
using FluentAvalonia.UI.Controls;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.Auth;
using rallezo.Services.Results;
using rallezo.Services.User;
using rallezo.Services.User.Models;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;

namespace rallezo.ViewModels.Account;

public sealed class UserProfileViewModel : TabViewModelBase
{
    private readonly IUserSessionManager _userSessionManager;

    public UserProfileViewModel(
        TranslationSource translationSource,
        IUserSessionManager userSessionManager,
        bool isStartUp = false) : base(translationSource, "UserProfile", "UserProfileToolTip")
    {
        _userSessionManager = userSessionManager;

        _icon = "mdi-account";

        // Follows the combined state of the validation rules added below, so SaveCommand enables
        // only when all of them pass.
        CanSave = this.WhenAnyValue(
            vm => vm.ValidationContext.IsValid);

        SaveCommand = ReactiveCommand.CreateFromTask(SaveAsync, CanSave);

        // ----------------------------------------------------
        // Validation Rules
        // ----------------------------------------------------

        this.ValidationRule(
            vm => vm.FirstName,
            this.WhenAnyValue(vm => vm.FirstName).Select(r => IsFieldValid(r)),
            isValid => isValid == true,
            isValid => $"{_translationSource["Required"]}");

        // Last name, email and company use the same non-blank check as first name. Email gets no
        // format check. Phone and preferred name have no rule and may stay empty.
        this.ValidationRule(
            vm => vm.LastName,
            this.WhenAnyValue(vm => vm.LastName).Select(r => IsFieldValid(r)),
            isValid => isValid == true,
            isValid => $"{_translationSource["Required"]}");

        this.ValidationRule(
            vm => vm.Email,
            this.WhenAnyValue(vm => vm.Email).Select(r => IsFieldValid(r)),
            isValid => isValid == true,
            isValid => $"{_translationSource["Required"]}");

        this.ValidationRule(
            vm => vm.Company,
            this.WhenAnyValue(vm => vm.Company).Select(r => IsFieldValid(r)),
            isValid => isValid == true,
            isValid => $"{_translationSource["Required"]}");

        // In start-up mode SaveAsync returns at once without sending anything.
        IsStartUp = isStartUp;

        // A null first name is passed as "", so the "Welcome" format string still receives an
        // argument.
        WelcomeText = this.WhenAnyValue(vm => vm.FirstName)
            .Select(fn => _translationSource.GetString("Welcome", fn ?? ""));
    }

    #region IObservables...

    public IObservable<bool> CanSave { get; }
    public bool IsStartUp { get; }

    /// <summary>
    /// With optional set any value passes. Otherwise null, empty or whitespace such as "  " fails,
    /// and "Ann" passes.
    /// </summary>
    private bool IsFieldValid(string value, bool optional = false)
    {
        if (optional)
            return true;

        return !string.IsNullOrWhiteSpace(value);
    }

    public IObservable<string> WelcomeText { get; }

    #endregion

    #region Properties...

    public string FirstName
    {
        get => _firstName;
        set => this.RaiseAndSetIfChanged(ref _firstName, value);
    }
    private string _firstName;

    public string LastName
    {
        get => _lastName;
        set => this.RaiseAndSetIfChanged(ref _lastName, value);
    }
    private string _lastName;

    public string Phone
    {
        get => _phone;
        set => this.RaiseAndSetIfChanged(ref _phone, value);
    }
    private string _phone;

    public string Email
    {
        get => _email;
        set => this.RaiseAndSetIfChanged(ref _email, value);
    }
    private string _email;

    public string PreferredName
    {
        get => _preferredName;
        set => this.RaiseAndSetIfChanged(ref _preferredName, value);
    }
    private string _preferredName;

    public string Company
    {
        get => _company;
        set => this.RaiseAndSetIfChanged(ref _company, value);
    }
    private string _company;

    #endregion

    #region Commands...

    /// <summary>
    /// With no current user the fields keep their existing values.
    /// </summary>
    public override async Task InitialiseAsync()
    {
        var currentUser = _userSessionManager.UserSessionContext.CurrentUser;
        
        if (currentUser is not null)
            PrefillFrom(currentUser);
    }

    /// <summary>
    /// Assigns through the property setters so change notifications rerun validation and update
    /// WelcomeText.
    /// </summary>
    public void PrefillFrom(UserModel user)
    {
        this.FirstName = user.FirstName;
        this.LastName = user.LastName;
        this.Phone = user.Phone;
        this.Email = user.Email;
        this.PreferredName = user.PreferredName;
        this.Company = user.Company;
    }

    public ReactiveCommand<Unit, Unit> SaveCommand { get; }

    /// <summary>
    /// Returns before building a request, so start-up mode shows no notification either.
    /// </summary>
    private async Task<Unit> SaveAsync()
    {
        if (IsStartUp)
            return Unit.Default;

        // Build request
        var request = new UpdateUserRequest(
            FirstName,
            LastName,
            Phone,
            Email,
            PreferredName,
            Company
        );

        // Call service
        var result = await _userSessionManager.UpdateProfileAsync(request);

        // Handle failure
        if (result.IsFailure)
        {
            // On failure the service's errors are shown and the fields keep the edited values.
            await Notifier.NotifyGenericErrors(_translationSource, result.Errors);
        }
        else
        {
            await Notifier.NotifySuccess(_translationSource, "UserProfileUpdated");
        }

        return Unit.Default;
    }


    #endregion
}
