/*
 * Hands objects between windows by a random string key while holding them only weakly, so the
 * store never keeps an object alive.
 */
using System;
using System.Collections.Concurrent;

namespace rallezo.Behaviors;

internal static class DragDropContextStore
{
    private static readonly ConcurrentDictionary<string, WeakReference<object>> s_entries = new();

    public static string? Add(object? value)
    {
        if (value is null) return null;
        // Every call makes a new key, so adding one object twice gives two entries.
        var key = Guid.NewGuid().ToString();
        s_entries[key] = new WeakReference<object>(value);
        return key;
    }

    public static object? Get(string? key)
    {
        if (key is null) return null;
        if (s_entries.TryGetValue(key, out var reference))
        {
            if (reference.TryGetTarget(out var value))
            {
                return value;
            }
            // Dead entries are dropped only here or by Remove.
            s_entries.TryRemove(key, out _);
        }
        return null;
    }

    public static void Remove(string? key)
    {
        if (key is null) return;
        s_entries.TryRemove(key, out _);
    }
}
