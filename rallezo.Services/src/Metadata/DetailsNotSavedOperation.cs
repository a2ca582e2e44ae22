/*
 * Records files whose details could not be saved in an ambient operation that flows with the async
 * context. Nested operations form a chain, and Add records into the outermost one. Disposing an
 * operation stops further additions to its own list and makes the enclosing operation current
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using rallezo.Services.FileNaming.Models;

namespace rallezo.Services.Metadata;

public sealed record DetailsNotSavedFile(string FullFileName, Exception Reason);

// Collects the PDFs that cannot have their details saved, for the whole lifetime of one operation —
// so a batch job reports every one, not just the first on screen.
public sealed class DetailsNotSavedOperation : IDisposable
{
    /// <summary>
    /// AsyncLocal, so code awaited or started after Begin sees the operation without it being
    /// passed along.
    /// </summary>
    private static readonly AsyncLocal<DetailsNotSavedOperation?> Current = new();
    private readonly DetailsNotSavedOperation? _outer;
    private readonly List<DetailsNotSavedFile> _files = [];
    private bool _ended;

    private DetailsNotSavedOperation(DetailsNotSavedOperation? outer)
    {
        _outer = outer;
    }

    public static DetailsNotSavedOperation Begin()
    {
        var operation = new DetailsNotSavedOperation(Current.Value);
        Current.Value = operation;
        return operation;
    }

    public static bool Add(IFile file, Exception reason)
    {
        var operation = Current.Value;
        if (operation is null) return false;

        var outermost = operation;
        while (outermost._outer is not null) outermost = outermost._outer;
        // Locked because parallel tasks sharing the flowed context may add at once, and the ended
        // check under the same lock rejects additions after Dispose.
        lock (outermost._files)
        {
            if (outermost._ended) return false;
            outermost._files.Add(new DetailsNotSavedFile(file.FullFileName, reason));
        }
        return true;
    }

    public IReadOnlyList<DetailsNotSavedFile> Files
    {
        get
        {
            lock (_files) return _files.ToList();
        }
    }

    public void Dispose()
    {
        lock (_files) _ended = true;
        Current.Value = _outer;
    }
}
