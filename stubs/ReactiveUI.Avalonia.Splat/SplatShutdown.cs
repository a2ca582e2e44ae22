// Stand-in for ReactiveUI.Avalonia.Splat's SplatShutdown: the Splat resolver over the Microsoft DI
// container, and its disposal at exit.
using Microsoft.Extensions.DependencyInjection;
using Splat;

namespace ReactiveUI.Avalonia.Splat;

public static class SplatShutdown
{
    private static (IDependencyResolver Resolver, ServiceProviderHolder Container)? _installed;

    /// <summary>
    /// Disposes the resolver that was installed over <paramref name="serviceProvider"/>, and with it
    /// the provider and the singletons it made. A provider Splat did not install is disposed
    /// directly; null does nothing.
    /// </summary>
    public static void DisposeContainer(IServiceProvider? serviceProvider)
    {
        if (serviceProvider is null)
        {
            return;
        }

        if (_installed is { } installed && ReferenceEquals(installed.Container.Provider, serviceProvider))
        {
            _installed = null;
            installed.Resolver.Dispose();
        }
        else
        {
            (serviceProvider as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// A resolver that answers from the container's provider (once built) after
    /// <paramref name="fallback"/>, so a service both hold comes from the provider; registrations
    /// and removals go to <paramref name="fallback"/>, since a built provider takes no more.
    /// </summary>
    internal static IDependencyResolver Install(IDependencyResolver fallback, ServiceProviderHolder container)
    {
        var resolver = new FuncDependencyResolver(
            (serviceType, contract) =>
            {
                // FuncDependencyResolver takes null for "nothing registered".
                if (serviceType is null)
                {
                    return null!;
                }

                var services = (string.IsNullOrEmpty(contract)
                        ? fallback.GetServices(serviceType)
                        : fallback.GetServices(serviceType, contract)).ToList();
                if (string.IsNullOrEmpty(contract) && container.Provider is { } provider)
                {
                    services.AddRange(provider.GetServices(serviceType).OfType<object>());
                }

                return services.Count == 0 ? null! : services;
            },
            (factory, serviceType, contract) => fallback.Register(factory, serviceType, contract),
            (serviceType, contract) => fallback.UnregisterCurrent(serviceType, contract),
            (serviceType, contract) => fallback.UnregisterAll(serviceType, contract),
            container);

        _installed = (resolver, container);
        return resolver;
    }
}
