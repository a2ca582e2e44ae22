/*
 * Dialog model that collects contact details and a description for a diagnostics report.
 * InitialiseAsync loads the four contact fields from settings and SaveAsync writes them back under
 * the same keys. The description is never stored. CanSave requires first name, last name and email
 * to be non-blank, and Model takes a snapshot of all five fields.
 */
using FluentAvalonia.UI.Controls;
using rallezo.Lang;
using rallezo.Services.Diagnostics.Models;
using rallezo.Services.Settings;
using ReactiveUI;
using ReactiveUI.Validation.Helpers;
using System;
using System.ComponentModel.DataAnnotations;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace rallezo.ViewModels.Dialogs;

public class SendDiagnosticsDialogViewModel : ViewModelBase
{
    #region Constructor...

    public SendDiagnosticsDialogViewModel(ISettingsService settingsService)
    {
        _settingsService = settingsService;

        // The three properties arrive as a tuple in declaration order, so Item1 is FirstName,
        // Item2 LastName and Item3 Email. Phone and description do not affect CanSave.
        CanSave = this.WhenAnyValue(x=> x.FirstName, x => x.LastName, x=> x.Email)
            .Select(x => 
                !string.IsNullOrWhiteSpace(x.Item1) && 
                !string.IsNullOrWhiteSpace(x.Item2) && 
                !string.IsNullOrWhiteSpace(x.Item3)
            );
    }

    #endregion

    #region Properties...

    [Required(ErrorMessage = "First name is required.")]
    public string FirstName
    {
        get => _firstName;
        set => this.RaiseAndSetIfChanged(ref _firstName, value);
    }
    /// <summary>
    /// Starts empty, so bindings and CanSave see a string before InitialiseAsync loads saved
    /// values.
    /// </summary>
    private string _firstName = "";

    [Required(ErrorMessage = "Last name is required.")]
    public string LastName
    {
        get => _lastName;
        set => this.RaiseAndSetIfChanged(ref _lastName, value);
    }
    private string _lastName = "";

    [Required(ErrorMessage = "Email is required.")]
    public string Email
    {
        get => _email;
        set => this.RaiseAndSetIfChanged(ref _email, value);
    }
    private string _email = "";

    public string Phone
    {
        get => _phone;
        set => this.RaiseAndSetIfChanged(ref _phone, value);
    }
    private string _phone = "";

    public string Description
    {
        get => _description;
        set => this.RaiseAndSetIfChanged(ref _description, value);
    }
    private string _description = "";


    #endregion

    #region Commands...

    /// <summary>
    /// Builds a new model from the backing fields on each read, so a copy taken earlier does not
    /// reflect later edits.
    /// </summary>
    public DiagnosticInformationModel Model => new DiagnosticInformationModel 
    { 
        FirstName = _firstName, 
        LastName = _lastName, 
        Email = _email, 
        Phone = _phone,
        Description = _description
    };


    #endregion

    #region Services...

    private readonly ISettingsService _settingsService;


    public async Task InitialiseAsync()
    {
        // Values go through the setters, so change notifications fire and CanSave is re-evaluated
        // once loading ends.
        FirstName = await _settingsService.ReadSettingAsync<string>("DiagnosticsSettings.FirstName");
        LastName = await _settingsService.ReadSettingAsync<string>("DiagnosticsSettings.LastName");
        Email = await _settingsService.ReadSettingAsync<string>("DiagnosticsSettings.Email");
        Phone = await _settingsService.ReadSettingAsync<string>("DiagnosticsSettings.Phone");
    }

    /// <summary>
    /// Persists only the four contact fields and does not check CanSave itself.
    /// </summary>
    public async Task SaveAsync()
    {
        await _settingsService.UpdateSettingAsync("DiagnosticsSettings.FirstName", FirstName);
        await _settingsService.UpdateSettingAsync("DiagnosticsSettings.LastName", LastName);
        await _settingsService.UpdateSettingAsync("DiagnosticsSettings.Email", Email);
        await _settingsService.UpdateSettingAsync("DiagnosticsSettings.Phone", Phone);
    }

    #endregion

    #region IObservables...

    public IObservable<bool> CanSave { get; }


    #endregion

}
