/*
 * Tracks whether any network interface is usable and exposes it as a reactive property. The
 * constructor takes the current state and subscribes to two static system events that keep it
 * updated, and Dispose detaches them.
 */
using System;
using System.Net.NetworkInformation;
using System.Reactive.Linq;
using ReactiveUI;

namespace rallezo.Services.Network;

public sealed class NetworkStatus : ReactiveObject, INetworkStatus, IDisposable
{
    private bool _isOnline;

    public bool IsOnline
    {
        get => _isOnline;
        private set => this.RaiseAndSetIfChanged(ref _isOnline, value);
    }

    /// <summary>
    /// WhenAnyValue also emits the current value on subscription, so a subscriber gets the state at
    /// once and then each change.
    /// </summary>
    public IObservable<bool> IsOnlineChanged => this.WhenAnyValue(x => x.IsOnline).DistinctUntilChanged();

    public NetworkStatus()
    {
        IsOnline = NetworkInterface.GetIsNetworkAvailable();
        
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        IsOnline = e.IsAvailable;
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        // Address changes carry no availability flag, so the state is polled again.
        IsOnline = NetworkInterface.GetIsNetworkAvailable();
    }

    public void Dispose()
    {
        // Best practice: Unsubscribe from static events to avoid memory leaks
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
    }
}
