using System.Net.NetworkInformation;
using System.Reactive.Linq;
using ReactiveUI;

namespace rallezo.Services.Network
{
    /// <summary>
    /// Network availability monitor.
    /// </summary>
    public sealed class NetworkStatus : ReactiveObject, INetworkStatus, IDisposable
    {
        private bool _isOnline;

        /// <summary>
        /// True if a network interface is available and has an IP address.
        /// This does NOT guarantee internet (e.g., captive portal / no route).
        /// </summary>
        public bool IsOnline
        {
            get => _isOnline;
            // Setting through RaiseAndSetIfChanged raises change notification only when the value
            // differs, so repeated identical readings emit nothing.
            private set => this.RaiseAndSetIfChanged(ref _isOnline, value);
        }

        /// <summary>
        /// Emits the "current" value when at least one listener subscribes (subject-like behavior).
        /// </summary>
        public IObservable<bool> IsOnlineChanged => this.WhenAnyValue(x => x.IsOnline)
                                                        .DistinctUntilChanged();

        public NetworkStatus()
        {
            // Seed the value before subscribing so IsOnlineChanged has a real starting value for
            // the first listener.
            IsOnline = NetworkInterface.GetIsNetworkAvailable();
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        }

        private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
        {
            // With ReactiveUI, setting IsOnline automatically raises IObservable updates.
            IsOnline = e.IsAvailable;
        }

        /// <summary>
        /// Address changes can arrive without an availability event, so the state is re-read rather
        /// than assumed.
        /// </summary>
        private void OnNetworkAddressChanged(object? sender, EventArgs e)
        {
            // Revalidate in case an interface/IP address changed. ReactiveObject avoids duplicate events
            // when the value is unchanged.
            IsOnline = NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// NetworkChange events are static; without unsubscribing, the static handlers keep this
        /// instance alive and still calling in.
        /// </summary>
        public void Dispose()
        {
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        }
    }
}
