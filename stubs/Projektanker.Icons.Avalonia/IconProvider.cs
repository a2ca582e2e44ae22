// Stand-in for Projektanker.Icons.Avalonia: the icon providers and the process-wide provider container.
using Projektanker.Icons.Avalonia.Models;

namespace Projektanker.Icons.Avalonia;

/// <summary>An icon set, chosen by the part of an icon name before its first '-' or ' ' ("mdi" in "mdi-close").</summary>
public interface IIconProvider
{
    string Prefix { get; }
}

/// <summary>Reads an icon of the set by its full name, prefix included.</summary>
public interface IIconReader
{
    IconModel GetIcon(string value);
}

public interface IIconProviderContainer
{
    IIconProviderContainer Register<TProvider>() where TProvider : IIconProvider, IIconReader, new();

    IconModel GetIcon(string value);
}

public static class IconProvider
{
    public static IIconProviderContainer Current { get; } = new IconProviderContainer();

    private sealed class IconProviderContainer : IIconProviderContainer
    {
        private readonly Dictionary<string, IIconReader> _readers = new(StringComparer.Ordinal);

        public IIconProviderContainer Register<TProvider>() where TProvider : IIconProvider, IIconReader, new()
        {
            var provider = new TProvider();
            _readers[provider.Prefix] = provider;
            return this;
        }

        public IconModel GetIcon(string value)
        {
            ArgumentNullException.ThrowIfNull(value);
            var end = value.IndexOfAny(['-', ' ']);
            var prefix = end < 0 ? value : value[..end];
            return !_readers.TryGetValue(prefix, out var reader)
                ? throw new KeyNotFoundException($"No icon provider is registered for \"{value}\".")
                : reader.GetIcon(value);
        }
    }
}
