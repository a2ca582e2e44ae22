/*
 * Online state as a current value plus an observable stream of changes.
 */
using System;

namespace rallezo.Services.Network
{
    public interface INetworkStatus
	{
		bool IsOnline { get; }
		IObservable<bool> IsOnlineChanged { get; }
	}
}
