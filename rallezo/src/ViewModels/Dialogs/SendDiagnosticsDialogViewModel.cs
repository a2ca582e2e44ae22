/*
 * Backs the diagnostics contact form: first name, last name and email are required, phone and
 * description are optional. InitialiseAsync fills the four contact fields from saved settings, and
 * SaveAsync writes the same four back, so the description is never persisted. The validation rules
 * produce per-field translated messages, while CanSave expresses the same three checks as one
 * observable for the save button. Model takes a fresh snapshot of all five fields each time it is
 * read.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DynamicData.Binding;
using rallezo.Lang;
using rallezo.Services.Diagnostics.Models;
using rallezo.Services.Settings;
using ReactiveUI;
using ReactiveUI.Validation.Abstractions;
using ReactiveUI.Validation.Contexts;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;

namespace rallezo.ViewModels.Dialogs;

public class SendDiagnosticsDialogViewModel : ViewModelBase
{
    private readonly ISettingsService _settingsService;

    public SendDiagnosticsDialogViewModel(ISettingsService settingsService, TranslationSource translationSource)
    {
        _settingsService = settingsService;

        // Whitespace-only input fails the rule just as empty input does.
        this.ValidationRule(vm => vm.FirstName, name => !string.IsNullOrWhiteSpace(name),
            _ => translationSource["FirstNameRequired"]);
        this.ValidationRule(vm => vm.LastName, name => !string.IsNullOrWhiteSpace(name),
            _ => translationSource["LastNameRequired"]);
        this.ValidationRule(vm => vm.Email, email => !string.IsNullOrWhiteSpace(email),
            _ => translationSource["EmailRequired"]);

        // Duplicates the three validation checks so the button state does not depend on the
        // validation context; changing a rule means changing both places.
        CanSave = this.WhenAnyValue(vm => vm.FirstName, vm => vm.LastName, vm => vm.Email)
            .Select(x => !string.IsNullOrWhiteSpace(x.Property1) && !string.IsNullOrWhiteSpace(x.Property2) &&
                         !string.IsNullOrWhiteSpace(x.Property3));
    }

    private string _firstName = "";
    public string FirstName
    {
        get => _firstName;
        set => this.RaiseAndSetIfChanged(ref _firstName, value);
    }

    private string _lastName = "";
    public string LastName
    {
        get => _lastName;
        set => this.RaiseAndSetIfChanged(ref _lastName, value);
    }

    private string _email = "";
    public string Email
    {
        get => _email;
        set => this.RaiseAndSetIfChanged(ref _email, value);
    }

    private string _phone = "";
    public string Phone
    {
        get => _phone;
        set => this.RaiseAndSetIfChanged(ref _phone, value);
    }

    private string _description = "";
    public string Description
    {
        get => _description;
        set => this.RaiseAndSetIfChanged(ref _description, value);
    }

    /// <summary>
    /// Reads the backing fields directly, so each read reflects the current form values.
    /// </summary>
    public DiagnosticInformationModel Model => new()
    {
        FirstName = _firstName, LastName = _lastName, Email = _email, Phone = _phone, Description = _description
    };

    public async Task InitialiseAsync()
    {
        // Each setting is read and assigned in turn, so change notifications fire field by field
        // as the values arrive.
        FirstName = await _settingsService.ReadSettingAsync<string>("DiagnosticsSettings.FirstName");
        LastName = await _settingsService.ReadSettingAsync<string>("DiagnosticsSettings.LastName");
        Email = await _settingsService.ReadSettingAsync<string>("DiagnosticsSettings.Email");
        Phone = await _settingsService.ReadSettingAsync<string>("DiagnosticsSettings.Phone");
    }

    /// <summary>
    /// Description is not among the settings saved here, so it is entered afresh each time.
    /// </summary>
    public async Task SaveAsync()
    {
        await _settingsService.UpdateSettingAsync("DiagnosticsSettings.FirstName", FirstName);
        await _settingsService.UpdateSettingAsync("DiagnosticsSettings.LastName", LastName);
        await _settingsService.UpdateSettingAsync("DiagnosticsSettings.Email", Email);
        await _settingsService.UpdateSettingAsync("DiagnosticsSettings.Phone", Phone);
    }

    public IObservable<bool> CanSave
    {
        get;
    }
}
