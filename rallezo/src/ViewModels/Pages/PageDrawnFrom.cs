/*
 * Snapshots what a page picture depends on, so that a later snapshot can tell whether a redraw is
 * needed. Now builds one at drawing time, and IsSameAs compares it field by field with a fresher
 * one. WrittenAt and SameObjectIds serve that comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using rallezo.Services.FileNaming.Models;

namespace rallezo.ViewModels.Pages;

/// Immutable description of what a page image is drawn from: the file and page being
/// shown, the page's index and version, the hidden objects, the scale and the file's
/// last-write time. Two instances describe the same picture exactly when they agree
/// in every one of these.
public sealed class PageDrawnFrom
{
    private readonly IFile _file;
    private readonly PageModel _page;
    private readonly int _pageIndex;
    private readonly int _version;
    private readonly IReadOnlyCollection<Guid>? _hiddenObjectIds;
    private readonly double _scale;
    private readonly DateTime _written;

    private PageDrawnFrom(IFile file, PageModel page, int pageIndex,
        IReadOnlyCollection<Guid>? hiddenObjectIds, double scale)
    {
        _file = file;
        _page = page;
        _pageIndex = pageIndex;
        // Version is read once here, so a later bump on the same page makes IsSameAs false.
        _version = page.Version;
        // Copied so that later changes to the caller's collection cannot alter this snapshot.
        _hiddenObjectIds = hiddenObjectIds?.ToArray();
        _scale = scale;
        // Read from the file system on every construction, so a file rewritten in between shows a
        // newer time.
        _written = WrittenAt(file.FullFileName);
    }

    /// The description of the picture about to be drawn from `file` on `page` — now.
    public static PageDrawnFrom Now(IFile file, PageModel page, int pageIndex, PageImageRequest request) =>
        new(file, page, pageIndex, request.HiddenObjectIds, request.Scale);

    /// True when both describe the same picture.
    public bool IsSameAs(PageDrawnFrom now) =>
        ReferenceEquals(_file, now._file) &&
        ReferenceEquals(_page, now._page) &&
        _pageIndex == now._pageIndex &&
        _version == now._version &&
        _scale == now._scale &&
        _written == now._written &&
        SameObjectIds(_hiddenObjectIds, now._hiddenObjectIds);

    /// The file's last-write time in UTC, or the default value when it cannot be read.
    public static DateTime WrittenAt(string fullFileName)
    {
        try
        {
            return File.GetLastWriteTimeUtc(fullFileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            // Two unreadable files both give the default time, so this field alone does not tell
            // them apart.
            return default;
        }
    }

    /// Order-insensitive comparison of two hidden-object sets: null and empty are
    /// the same ("nothing hidden"), anything else must hold exactly the same ids.
    public static bool SameObjectIds(IReadOnlyCollection<Guid>? a, IReadOnlyCollection<Guid>? b)
    {
        // Examples: a null and b empty gives true; a {x} and b {x, y} fail the count check; a {x,
        // y} and b {y, x} pass because order is ignored.
        if (a is not { Count: > 0 }) return b is not { Count: > 0 };
        return b is not null && a.Count == b.Count && b.ToHashSet().IsSupersetOf(a);
    }
}
