/*
 * Lists the signed-in account's devices and lets the user deactivate or reactivate one. Both
 * refreshing and toggling first get an access token silently, call the devices service, and report
 * failures through Notifier before returning Unit. A refresh disposes the current items and
 * rebuilds the list, most recently seen first. A toggle confirms a deactivation, calls the
 * matching service method, and then either signs out, when the current machine was deactivated, or
 * refreshes. IsBusy reflects both commands' executing state, and the toggle command is disabled
 * while it is true.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using FluentAvalonia.UI.Controls;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.Auth;
using rallezo.Services.License;
using rallezo.Services.Results;
using rallezo.Services.UserDevices;
using ReactiveUI;

namespace rallezo.ViewModels.Account;

public sealed class UserDevicesViewModel : TabViewModelBase
{
    private readonly IUserDevicesService _devicesService;
    private readonly IAuthService _authService;
    private readonly IDeviceIdStore _deviceIdStore;
    /// <summary>
    /// Volatile so that the flag set by Dispose is seen when RefreshAsync resumes after its awaits.
    /// </summary>
    private volatile bool _disposed;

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
        Devices = new ObservableCollection<UserDeviceItemViewModel>();
        RefreshCommand = ReactiveCommand.CreateFromTask(RefreshAsync);
        var isNotBusy = this.WhenAnyValue(vm => vm.IsBusy).Select(b => !b);
        // Toggling is disabled while either command is running, so a device cannot be toggled
        // during a refresh or another toggle.
        ToggleDeviceActiveCommand = ReactiveCommand.CreateFromTask<UserDeviceItemViewModel>(ToggleDeviceActiveAsync,
            isNotBusy);

        // Both executing streams feed one flag, delivered on the main thread because IsBusy drives
        // bound UI.
        Observable
            .Merge(RefreshCommand.IsExecuting, ToggleDeviceActiveCommand.IsExecuting)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(x => IsBusy = x);
    }

    public ObservableCollection<UserDeviceItemViewModel> Devices { get; }

    private bool _isBusy;

    public bool IsBusy
    {
        get => _isBusy;
        private set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }

    public override async Task InitialiseAsync() =>
        await RefreshAsync();

    private async Task<Unit> RefreshAsync()
    {
        var tokenResult = await _authService.GetAccessTokenWithMicrosoftSilentAsync();

        // A missing or whitespace token is treated like a failed token request and reported with
        // the auth errors.
        if (tokenResult.IsFailure || string.IsNullOrWhiteSpace(tokenResult.Data))
        {
            // Notifications are marshalled to the UI thread because the command may resume off it.
            await Dispatcher.UIThread.InvokeAsync(async () =>
                await Notifier.NotifyGenericErrors(_translationSource, AuthErrors.Of(tokenResult)));
            return Unit.Default;
        }

        var result = await _devicesService.GetDevicesAsync(tokenResult.Data, true);
        // A null device list is treated as a failure even when the result reports success.
        if (result.IsFailure || result.Data == null)
        {
            await Dispatcher.UIThread.InvokeAsync(async () =>
                await Notifier.NotifyGenericErrors(_translationSource, result.Errors));
            return Unit.Default;
        }

        // Checked after all awaits, so a view model disposed mid-refresh does not gain new items
        // that would never be disposed.
        if (_disposed)
            return Unit.Default;

        // Old items are disposed, not just removed, so their culture subscriptions end.
        DisposeDevices();
        // Newest activity first: a device seen today appears above one last seen a month ago.
        foreach (var d in result.Data.OrderByDescending(x => x.LastSeenUtc))
        {
            Devices.Add(new UserDeviceItemViewModel(
                _translationSource,
                d.DeviceId,
                d.DeviceName,
                d.Platform,
                d.AppVersion,
                d.FirstSeenUtc,
                d.LastSeenUtc,
                d.RevokedUtc));
        }

        return Unit.Default;
    }

    public ReactiveCommand<UserDeviceItemViewModel, Unit> ToggleDeviceActiveCommand { get; }

    /// <summary>
    /// Deactivates <paramref name="device"/> for 30 days, or unrevokes it early if it is already revoked.
    /// Deactivating asks for confirmation first. And if it is the device this
    /// copy is running on, the account is signed out — the machine has just removed its own access.
    /// </summary>
    private async Task<Unit> ToggleDeviceActiveAsync(UserDeviceItemViewModel? device)
    {
        if (device == null)
            return Unit.Default;

        // Captured before any await so the sign-out check below uses the state the user acted on.
        bool isDeactivating = !device.IsRevoked;

        if (isDeactivating)
        {
            // Only deactivation asks for confirmation; anything but the primary button cancels.
            // Reactivation goes ahead without asking.
            var confirmResult = await Notifier.NotifyConfirm(_translationSource, "ConfirmDeactivateDevice30Days",
                "ConfirmDeactivateDevice30DaysTitle",
                [device.DisplayName]);
            if (confirmResult != FAContentDialogResult.Primary)
                return Unit.Default;
        }

        var tokenResult = await _authService.GetAccessTokenWithMicrosoftSilentAsync();

        if (tokenResult.IsFailure || string.IsNullOrWhiteSpace(tokenResult.Data))
        {
            await Notifier.NotifyGenericErrors(_translationSource, AuthErrors.Of(tokenResult));
            return Unit.Default;
        }

        // The same revoked flag that set isDeactivating selects the service call here.
        var actionResult = device.IsRevoked
            ? await _devicesService.UnrevokeAsync(tokenResult.Data, device.DeviceId)
            : await _devicesService.RevokeAsync(tokenResult.Data, device.DeviceId);

        if (actionResult.IsFailure)
        {
            await Notifier.NotifyGenericErrors(_translationSource, actionResult.Errors);
            return Unit.Default;
        }

        // The success message is chosen from the same flag, before the list is refreshed.
        await Notifier.NotifySuccess(_translationSource, device.IsRevoked ? "DeviceUnrevoked" : "DeviceRevoked");

        // The stored id of this machine is compared only after a successful deactivation.
        var ownDeviceId = await _deviceIdStore.GetOrCreateAsync();
        if (isDeactivating && ownDeviceId == device.DeviceId)
        {
            // Signing out replaces the refresh, since this machine has just lost its own access.
            UiMessages.Send(new SignOutRequestedPayload(
                SignOutReason.CurrentDeviceDeactivated, null), "SignOutRequested");
            return Unit.Default;
        }

        // Rebuilds the list so the toggled device shows its new state.
        await RefreshAsync();
        return Unit.Default;
    }

    private void DisposeDevices()
    {
        // Each item holds a culture subscription, so all items are disposed before the collection
        // is emptied.
        foreach (var device in Devices)
            device.Dispose();
        Devices.Clear();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Set before the items are disposed so that a refresh still in progress stops before
            // adding new ones.
            _disposed = true;
            DisposeDevices();
        }

        base.Dispose(disposing);
    }
}
