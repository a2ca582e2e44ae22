/*
 * Represents a history step while it is open. The constructor records what was there before:
 * canvas, recovered objects, files, each file's pages, print settings and the tracked states.
 * While the scope is open it serves as the file version keeper: KeepPathFor is called before a
 * write, Written or NotWritten after it, and Moved after a file moves. EndAsync or disposal hands
 * the scope to the history's EndStepAsync, and Close stops further recording. A lock guards the
 * versions, the moves and the open flag.
 */
namespace rallezo.Context.History;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Services.FileNaming.Models;
using Services.History;
using Services.Pdf;
using Services.TextAndNumbering;

/// <summary>
/// One step of the history, while it is open.
///
/// It holds what the program had when the step began — canvas, recovered objects, files,
/// their pages and print settings, and the tracked states — and, while it is open, keeps
/// the earlier versions of files the step writes and records the files it moves.
/// </summary>
public sealed class HistoryStepScope : IFileVersionKeeper, IAsyncDisposable {
    /// <summary>
    /// Inner has no history and no folder, so it is never open: KeepPathFor returns null, Moved
    /// records nothing and EndAsync completes at once.
    /// </summary>
    internal static readonly HistoryStepScope Inner = new(null, null, null, null, null, null, [], []);

    private readonly HistoryContext? _history;
    private readonly HistoryFolder? _folder;
    private readonly IReadOnlyDictionary<string, (IFile File, IReadOnlyList<PageState> Pages)> _pagesBefore;
    /// <summary>
    /// Keyed by target path ignoring case, so a step holds at most one version of each file.
    /// </summary>
    private readonly Dictionary<string, FileVersion> _versions =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly List<FileMove> _moves = [];
    private readonly object _lock = new();
    private bool _isOpen = true;

    internal HistoryStepScope(
        HistoryContext? history,
        HistoryDescription? description,
        HistoryLocation? location,
        CanvasContextMemento? canvasBefore,
        ImmutableDictionary<IFile, IReadOnlySet<Guid>>? recoveredBefore,
        HistoryFolder? folder,
        IReadOnlyList<FileModel> files,
        IEnumerable<IHistoryState> states
    ) {
        _history = history;
        Description = description;
        Location = location;
        CanvasBefore = canvasBefore;
        RecoveredBefore = recoveredBefore;
        _folder = folder;
        FilesBefore = files.ToList();
        PrintSettingsBefore = PrintSettings.OfEach(files);

        // Grouping by path ignoring case keeps only the first model for each file, so "A.pdf" and
        // "a.pdf" do not make ToDictionary throw on a duplicate key.
        _pagesBefore = files
            .GroupBy(f => f.FullFileName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => ((IFile)g.First(), (IReadOnlyList<PageState>)FilePages.Of(g.First())),
                StringComparer.OrdinalIgnoreCase);

        // Each state is captured right here, so its snapshot holds the value from before the step;
        // the pairs keep the order they were given in.
        StatesBefore = states
            .Select(state => (state, snapshot: state.Capture()))
            .ToList();
    }

    public HistoryDescription? Description { get; }
    public HistoryLocation? Location { get; }
    public CanvasContextMemento? CanvasBefore { get; }
    public ImmutableDictionary<IFile, IReadOnlySet<Guid>>? RecoveredBefore { get; }
    public IReadOnlyList<FileModel> FilesBefore { get; }
    public IReadOnlyDictionary<FileModel, PrintSettings> PrintSettingsBefore { get; }
    public IReadOnlyList<(IHistoryState state, object snapshot)> StatesBefore { get; }
    public HistoryStep? Taken { get; internal set; }

    public bool IsOpen {
        get { lock (_lock) return _isOpen && _folder is not null; }
    }

    public Task EndAsync() => _history?.EndStepAsync(this) ?? Task.CompletedTask;

    public async ValueTask DisposeAsync() => await EndAsync();

    internal void Close() {
        lock (_lock) {
            _isOpen = false;
        }
    }

    internal IReadOnlyList<FileVersion> Versions {
        get { lock (_lock) return _versions.Values.ToList(); }
    }

    internal IReadOnlyList<FileMove> Moves {
        get { lock (_lock) return _moves.ToList(); }
    }

    /// <summary>
    /// A path that was not among the files when the step began gives (null, null) rather than
    /// throwing.
    /// </summary>
    internal (IFile? File, IReadOnlyList<PageState>? Pages) PagesBefore(string fullFileName) =>
        _pagesBefore.TryGetValue(fullFileName, out var before) ? before : (null, null);

    public string? KeepPathFor(string target) {
        lock (_lock) {
            if (!_isOpen || _folder is null) {
                return null;
            }

            // Only the first write to a target in a step gets a kept path; later writes get null,
            // so the earliest content is the one that stays kept.
            if (_versions.ContainsKey(target)) {
                return null;
            }

            var path = _folder.NewPath();
            _versions[target] = new FileVersion(target, null) {
                KeptPath = path,
            };
            return path;
        }
    }

    public void Written(string target, string keptAt, bool existed) {
        lock (_lock) {
            // A file that the step creates gets a version with no kept path; an entry that
            // KeepPathFor already made is left as it is.
            if (!existed && !_versions.ContainsKey(target)) {
                _versions[target] = new FileVersion(target, null);
            }
        }
    }

    public void NotWritten(string target, string keptAt) {
        lock (_lock) {
            _versions.Remove(target);
        }

        // If the write left nothing at the target and the kept copy exists, the copy is moved
        // back; otherwise the kept copy is deleted. Removing the entry first lets a later
        // KeepPathFor on the same target start over.
        if (!File.Exists(target) && File.Exists(keptAt)) {
            File.Move(keptAt, target);
        } else {
            HistoryFolder.Delete(keptAt);
        }
    }

    public void Moved(string from, string to) {
        // The fingerprint is read before the lock is taken, so reading the file never holds the
        // lock.
        var fingerprint = FileFingerprint.Of(to);
        bool watched;
        lock (_lock) {
            watched = _isOpen && _folder is not null;
            if (watched) {
                // The file's versions are not re-keyed here; the move is recorded with the
                // fingerprint of the file at its new place.
                _moves.Add(new FileMove(from, to, fingerprint));
            }
        }

        if (watched) {
            // Runs only for a move that was recorded, and only after the lock has been released.
            _history?.FileMoved(from, to);
        }
    }
}
