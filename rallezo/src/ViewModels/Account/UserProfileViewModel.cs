/*
 * Keeps editable copies of the signed-in user's profile fields, fills them from the session's
 * current user when the tab initialises, and sends them back through the session manager on save.
 * First name, last name, e-mail and company each carry a required-value rule, and the save command
 * is enabled only while the whole validation context is valid. A welcome string is rebuilt from
 * the first name whenever it changes. In start-up mode saving does nothing; otherwise it shows
 * either a success notice or the returned errors.
 */
using DynamicData.Kernel;
using rallezo.Domain.Entities;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.User;
using rallezo.Services.User.Models;
using rallezo.Utilities;
using ReactiveUI;
using ReactiveUI.Validation.Abstractions;
using ReactiveUI.Validation.Extensions;
using System;
using System.Reactive;
using System.Reactive.Linq;

namespace rallezo.ViewModels.Account
{
    public sealed class UserProfileViewModel : TabViewModelBase
    {
        private readonly IUserSessionManager _userSessionManager;



        private string _firstName;
        private string _lastName;
        private string _phone;
        private string _email;
        private string _preferredName;
        private string _company;
        public UserProfileViewModel(
            TranslationSource translationSource,
            IUserSessionManager userSessionManager,
            bool isStartUp = false)
            : base(translationSource, "UserProfile", "UserProfileToolTip")
        {
            _userSessionManager = userSessionManager;

            _icon = "mdi-account";

            // CanSave follows the whole validation context, so every rule registered below also
            // gates SaveCommand, and SaveAsync does no checks of its own.
            CanSave = this.WhenAnyValue(vm => vm.ValidationContext.IsValid);
            SaveCommand = ReactiveCommand.CreateFromTask(SaveAsync, CanSave);

            // Each rule passes optional as false, so whitespace counts as empty: "  " fails and
            // "Ann" passes. Every field shows the same shared "Required" message.
            this.ValidationRule(vm => vm.FirstName,
                this.WhenAnyValue(r => r.FirstName)
                    .Select(r => IsFieldValid(r, false)),
                valid => valid,
                valid => _translationSource["Required"]);

            this.ValidationRule(vm => vm.LastName,
                this.WhenAnyValue(r => r.LastName)
                    .Select(r => IsFieldValid(r, false)),
                valid => valid,
                valid => _translationSource["Required"]);

            this.ValidationRule(vm => vm.Email,
                this.WhenAnyValue(r => r.Email)
                    .Select(r => IsFieldValid(r, false)),
                valid => valid,
                valid => _translationSource["Required"]);

            this.ValidationRule(vm => vm.Company,
                this.WhenAnyValue(r => r.Company)
                    .Select(r => IsFieldValid(r, false)),
                valid => valid,
                valid => _translationSource["Required"]);

            IsStartUp = isStartUp;

            // The null fallback keeps the formatted welcome from getting null before the profile
            // is prefilled.
            WelcomeText = this.WhenAnyValue(vm => vm.FirstName).Select(fn => _translationSource.GetStringWithLiteralArguments("Welcome", fn ?? ""));
        }

        public IObservable<bool> CanSave { get; }

        public bool IsStartUp { get;  }

        /// <summary>
        /// When optional is true the value is valid without being looked at; every caller in this
        /// class passes false.
        /// </summary>
        private bool IsFieldValid(string value, bool optional = false)
        {
            if (optional)
            {
                return true;
            }

            return !string.IsNullOrWhiteSpace(value);
        }

        public IObservable<string?> WelcomeText { get; }

        public string? FirstName
        {
            get => _firstName;
            set => this.RaiseAndSetIfChanged(ref _firstName, value);
        }

        public string? LastName
        {
            get => _lastName;
            set => this.RaiseAndSetIfChanged(ref _lastName, value);
        }

        public string? Phone
        {
            get => _phone;
            set => this.RaiseAndSetIfChanged(ref _phone, value);
        }

        public string? Email
        {
            get => _email;
            set => this.RaiseAndSetIfChanged(ref _email, value);
        }

        public string? PreferredName
        {
            get => _preferredName;
            set => this.RaiseAndSetIfChanged(ref _preferredName, value);
        }

        public string? Company
        {
            get => _company;
            set => this.RaiseAndSetIfChanged(ref _company, value);
        }

        /// <summary>
        /// Assigns through the properties rather than the fields, so change notifications fire and
        /// the validation rules and welcome text are evaluated again for the loaded values.
        /// </summary>
        public void PrefillFrom(UserModel user)
        {
            FirstName = user.FirstName;
            LastName = user.LastName;
            Phone = user.Phone;
            Email = user.Email;
            PreferredName = user.PreferredName;
            Company = user.Company;
        }

        public ReactiveCommand<Unit, Unit> SaveCommand { get; }

        private async Task<Unit> SaveAsync()
        {
            // In start-up mode the command finishes without calling the session manager and
            // without showing any notice.
            if (IsStartUp)
            {
                return Unit.Default;
            }

            // FirstName and LastName use the null-forgiving operator and rely on the required
            // rules, which keep the command disabled while either is blank.
            var userRequest = new UpdateUserRequest(
                FirstName!,
                LastName!,
                Phone,
                Email,
                PreferredName,
                Company);

            var result = await _userSessionManager.UpdateProfileAsync(userRequest);
            // Both branches end by returning Unit.Default, so a failed update shows a notice and
            // does not fault the command.
            if (result.IsFailure)
            {
                await Notifier.NotifyGenericErrors(_translationSource, result.Errors);    
            }
            else
            {
                await Notifier.NotifySuccess(_translationSource, "UserProfileUpdated");
            }

            return Unit.Default;
        }

        /// <summary>
        /// With no current user the fields stay null, the required rules fail, and saving stays
        /// disabled.
        /// </summary>
        public override async Task InitialiseAsync()
        {
            UserModel? user = _userSessionManager.UserSessionContext.CurrentUser;
            if (user != null)
            {
                PrefillFrom(user);
            }
        }
    }
}
