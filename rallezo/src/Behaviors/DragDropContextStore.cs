/*
 * Hands drag data between a drag source and a drop target in the same process through string keys.
 * Add stores the value under a new GUID key and returns the key, Get looks the value up, and
 * Remove drops it. Values are held weakly, and a key whose target has been collected is removed on
 * the next Get.
 */
using System;
using System.Collections.Concurrent;

namespace rallezo.Behaviors;

/// <summary>
/// Slim process wide clipboard that carries a strongly typed drag context between a drag source and drop
/// target. The drag data format stays generic (a string key); only the transported value is a CLR reference,
/// which is the idiom used for in-process drag & drop between ViewModels.
/// Entries are weakly referenced, so a lost drop can not leak.
/// </summary>
internal static class DragDropContextStore
{
    private static readonly ConcurrentDictionary<string, WeakReference<object>> s_entries = new();

    public static string? Add(object? value)
    {
        if (value is null)
        {
            return null;
        }

        // A new GUID per call means two drags never share a key; null values get no key at all.
        string key = Guid.NewGuid().ToString();
        s_entries[key] = new WeakReference<object>(value);
        return key;
    }

    public static object? Get(string? key)
    {
        if (key is null)
        {
            return null;
        }

        if (s_entries.TryGetValue(key, out WeakReference<object>? reference))
        {
            if (reference.TryGetTarget(out object? value))
            {
                return value;
            }

            // The target was collected, so the stale entry is dropped and null is returned.
            s_entries.TryRemove(key, out _);
        }

        return null;
    }

    public static void Remove(string? key)
    {
        if (key is null)
        {
            return;
        }

        s_entries.TryRemove(key, out _);
    }
}
