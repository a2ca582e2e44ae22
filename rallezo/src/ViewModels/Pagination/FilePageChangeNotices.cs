/*
 * Merges the four page-change contracts on a message bus (PagesMoved, PagesInserted, PagesRemoved,
 * FileContentReplaced) into one stream that carries only the affected file's full name. The merged
 * stream is built once per bus and shared by every caller of On.
 */
using System;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using rallezo.Interactions;
using ReactiveUI;

namespace rallezo.ViewModels.Pagination;

/// <summary>
/// Shared file-keyed message bus streams for page changes (insert / remove /
/// reorder) and full tray replacement. Subscribers filter by their own file
/// path so unrelated tray changes don't reset pagination.
///
/// Cached per IMessageBus so multiple view-models don't allocate separate
/// observable graphs; ReactiveUI's default bus is shared across a session.
/// </summary>
public static class FilePageChangeNotices
{
    /// <summary>
    /// The bus is held weakly, so a bus that is no longer used can be collected together with its
    /// stream. GetValue stores only one stream per bus, and every caller gets that same one.
    /// </summary>
    private static readonly ConditionalWeakTable<IMessageBus, IObservable<string>> ByBus = new();

    public static IObservable<string> On(IMessageBus bus)
    {
        // Publish().RefCount() subscribes to the four bus contracts when the first subscriber
        // arrives and drops them when the last one leaves. A subscriber that arrives later gets
        // only the notices sent after it subscribed.
        return ByBus.GetValue(
            bus,
            b => b.Listen<PagesMovedPayload>("PagesMoved")
                .Select(payload => payload.FullFileName)
                .Merge(b.Listen<PagesInsertedPayload>("PagesInserted")
                    .Select(payload => payload.FullFileName))
                .Merge(b.Listen<PagesRemovedPayload>("PagesRemoved")
                    .Select(payload => payload.FullFileName))
                .Merge(b.Listen<FileContentReplacedPayload>("FileContentReplaced")
                    .Select(payload => payload.FullFileName))
                .Publish()
                .RefCount());
    }
}
