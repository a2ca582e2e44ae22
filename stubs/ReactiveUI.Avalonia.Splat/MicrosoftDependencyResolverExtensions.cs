// Stand-in for ReactiveUI.Avalonia.Splat's UseReactiveUIWithMicrosoftDependencyResolver: ReactiveUI
// over a Microsoft.Extensions.DependencyInjection container, set up through ReactiveUI.Avalonia's
// own container support (UseReactiveUIWithDIContainer).
using Avalonia;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI.Builder;
using Splat;

namespace ReactiveUI.Avalonia.Splat;

public static class MicrosoftDependencyResolverExtensions
{
    /// <summary>
    /// Once Avalonia's platform services are up: builds ReactiveUI, then fills a new service
    /// collection through <paramref name="containerConfig"/>, builds the service provider from it
    /// and hands that to <paramref name="withResolver"/>. Splat's locator then answers from the
    /// provider first and from the services ReactiveUI registered itself, where later Splat
    /// registrations also go.
    /// </summary>
    public static AppBuilder UseReactiveUIWithMicrosoftDependencyResolver(
        this AppBuilder builder,
        Action<IServiceCollection> containerConfig,
        Action<IServiceProvider?> withResolver,
        Action<ReactiveUIBuilder> withReactiveUIBuilder)
    {
        ArgumentNullException.ThrowIfNull(containerConfig);
        ArgumentNullException.ThrowIfNull(withResolver);

        var container = new ServiceProviderHolder();
        return builder.UseReactiveUIWithDIContainer<IServiceCollection>(
            () => new ServiceCollection(),
            services =>
            {
                containerConfig(services);
                container.Provider = services.BuildServiceProvider();
                withResolver(container.Provider);
            },
            // Called while the locator still holds the resolver ReactiveUI was built into.
            _ => SplatShutdown.Install(AppLocator.GetLocator(), container),
            withReactiveUIBuilder);
    }
}

/// <summary>The service provider a resolver answers from, once built; disposing it disposes the provider.</summary>
internal sealed class ServiceProviderHolder : IDisposable
{
    public ServiceProvider? Provider { get; set; }

    public void Dispose() => Provider?.Dispose();
}
