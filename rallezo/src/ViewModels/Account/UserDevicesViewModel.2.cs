/*
 * Account tab that lists the signed-in user's devices and lets each one be deactivated or
 * reactivated. Both operations first get an access token silently and stop with a notification on
 * failure. A refresh rebuilds the list, newest last-seen first. A toggle asks for confirmation
 * before deactivating, then calls the service. If the current machine was deactivated it requests
 * sign-out; otherwise it refreshes. IsBusy mirrors whether either command is running.
 */
using Avalonia.Threading;
using FluentAvalonia.UI.Controls;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.Auth;
using rallezo.Services.License;
using rallezo.Services.Results;
using rallezo.Services.UserDevices;
using rallezo.Services.User;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace rallezo.ViewModels.Account;

public sealed class UserDevicesViewModel : TabViewModelBase
{
    private readonly IUserDevicesService _devicesService;
    private readonly IAuthService _authService;
    private readonly IDeviceIdStore _deviceIdStore;

    /// <summary>
    /// Rebuilt as a whole by RefreshAsync rather than updated item by item.
    /// </summary>
    public ObservableCollection<UserDeviceItemViewModel> Devices { get; }

    private bool _isBusy;
    /// <summary>
    /// Only the merged IsExecuting subscription below sets this. It is true while either command
    /// runs.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    public UserDevicesViewModel(
        TranslationSource translationSource,
        IUserDevicesService devicesService,
        IAuthService authService,
        IDeviceIdStore deviceIdStore)
        : base(translationSource, "Devices", "DevicesToolTip")
    {
        _devicesService = devicesService;
        _authService = authService;
        _deviceIdStore = deviceIdStore;

        _icon = "mdi-laptop";

        Devices = [];

        // No canExecute is passed, so refreshing is not tied to IsBusy, unlike toggling.
        RefreshCommand = ReactiveCommand.CreateFromTask(RefreshAsync, null);

        var notBusy = this.WhenAnyValue(vm => vm.IsBusy).Select(b => !b);
        // Toggling is disabled while either command is executing, which blocks a second toggle or
        // a toggle during a refresh.
        ToggleDeviceActiveCommand = ReactiveCommand.CreateFromTask<UserDeviceItemViewModel>(ToggleDeviceActiveAsync, notBusy);

        // ObserveOn moves IsBusy updates to the UI thread, since the property is bound by the
        // view.
        Observable.Merge(
                RefreshCommand.IsExecuting,
                ToggleDeviceActiveCommand.IsExecuting
            )
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(x => IsBusy = x);
    }

    /// <summary>
    /// Calls RefreshAsync directly rather than through RefreshCommand, so IsBusy stays false during
    /// this first load.
    /// </summary>
    public override async Task InitialiseAsync()
    {
        await RefreshAsync();
    }

    #region Refresh...

    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }

    private async Task<Unit> RefreshAsync()
    {
        var tokenResult = await _authService.GetAccessTokenWithMicrosoftSilentAsync();
        // On failure the errors are shown on the UI thread and the current list is left as it was.
        if (tokenResult.IsFailure || tokenResult.Data is null)
        {
            var result = await Dispatcher.UIThread.InvokeAsync(async () => 
                await Notifier.NotifyGenericErrors(_translationSource, tokenResult.Errors)
            );

            return Unit.Default;
        }

        // Revoked devices are included so they stay listed and can be reactivated.
        var result1 = await _devicesService.GetDevicesAsync(tokenResult.Data, includeRevoked: true);
        if (result1.IsFailure || result1.Data is null)
        {
            var result = await Dispatcher.UIThread.InvokeAsync(async () =>
                await Notifier.NotifyGenericErrors(_translationSource, result1.Errors)
            );

            return Unit.Default;
        }

        // Old items are copied out before clearing so each can be disposed after it leaves the
        // collection, if it implements IDisposable.
        var oldDevices = Devices.ToList();
        Devices.Clear();
        foreach (var old in oldDevices)
            (old as IDisposable)?.Dispose();
        // Devices last seen at 10:00, 09:00 and 08:00 are added in that order, top to bottom.
        foreach (var d in result1.Data.OrderByDescending(x => x.LastSeenUtc))
        {
            Devices.Add(new UserDeviceItemViewModel(
                _translationSource,
                d.DeviceId,
                d.DeviceName,
                d.Platform,
                d.AppVersion,
                d.FirstSeenUtc,
                d.LastSeenUtc,
                d.RevokedUtc
            ));
        }

        return Unit.Default;
    }

    #endregion

    #region Toggle Device Active...

    public ReactiveCommand<UserDeviceItemViewModel, Unit> ToggleDeviceActiveCommand { get; }

    private async Task<Unit> ToggleDeviceActiveAsync(UserDeviceItemViewModel device)
    {
        if (device is null) 
            return Unit.Default;

        // A device that is not revoked is being deactivated, and only that direction asks for
        // confirmation.
        var isDeactivating = !device.IsRevoked;

        if (isDeactivating)
        {
            // The display name fills the message placeholder. Any answer other than the primary
            // button cancels without contacting the service.
            var confirm = await Notifier.NotifyConfirm(_translationSource, "ConfirmDeactivateDevice30Days", "ConfirmDeactivateDevice30DaysTitle", [device.DisplayName]);
            if (confirm != ContentDialogResult.Primary)
                return Unit.Default;
        }

        var tokenResult = await _authService.GetAccessTokenWithMicrosoftSilentAsync();
        if (tokenResult.IsFailure || tokenResult.Data is null)
        {
            await Notifier.NotifyGenericErrors(_translationSource, tokenResult.Errors);
            return Unit.Default;
        }

        // The item is not changed by the call, so IsRevoked still reflects the state before it.
        // That state chooses both the call here and the success message below.
        var result = device.IsRevoked
            ? await _devicesService.UnrevokeAsync(tokenResult.Data, device.DeviceId)
            : await _devicesService.RevokeAsync(tokenResult.Data, device.DeviceId);

        if (result.IsFailure)
        {
            await Notifier.NotifyGenericErrors(_translationSource, result.Errors);
            return Unit.Default;
        }

        await Notifier.NotifySuccess(_translationSource, device.IsRevoked ? "DeviceUnrevoked" : "DeviceRevoked");

        // Compares against this machine's stored device id to detect that the user deactivated the
        // device they are using.
        var currentDeviceId = await _deviceIdStore.GetOrCreateAsync();
        if (isDeactivating && currentDeviceId == device.DeviceId)
        {
            // Sent with the "SignOutRequested" contract on the shared message bus for whatever
            // handles sign-out.
            MessageBus.Current.SendMessage(new SignOutRequestedPayload(SignOutReason.CurrentDeviceDeactivated), "SignOutRequested");

            // Stop here; no point refreshing a devices list after being signed out.
            return Unit.Default;
        }

        // Reloads so the list shows the new revoked state. It runs inside the toggle command, so
        // IsBusy stays true throughout.
        await RefreshAsync();
        return Unit.Default;
    }

    #endregion
}
