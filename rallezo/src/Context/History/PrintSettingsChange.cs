/*
 * Records the earlier print settings of documents whose settings changed, so the change can be
 * undone and redone. Between compares the before-snapshots with each document's current settings
 * and keeps only the ones that differ. KeepChanged later drops entries that match again. Each
 * SwapAsync exchanges the stored and current settings, so the next call reverses it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using rallezo.Services.FileNaming.Models;
using SettingsByFile = System.Collections.Generic.Dictionary<rallezo.Services.FileNaming.Models.FileModel, rallezo.Context.History.PrintSettings>;

namespace rallezo.Context.History;

public sealed class PrintSettingsChange(SettingsByFile other) : IHistoryChange {
    private SettingsByFile _other = other;

    public IReadOnlyCollection<FileModel> SettingsOf => _other.Keys;

    /// <summary>
    /// Returns null when no document's settings differ. For example, if three documents are
    /// snapshotted and only one is edited, the change holds just that document's old settings.
    /// </summary>
    public static PrintSettingsChange? Between(IReadOnlyDictionary<FileModel, PrintSettings> before) {
        SettingsByFile ret =
            before
            .Where(b => PrintSettings.Of(b.Key) != b.Value)
            .ToDictionary(b => b.Key, b => b.Value);

        if (ret.Count > 0) {
            return new PrintSettingsChange(ret);
        } else {
            return null;
        }
    }

    /// <summary>
    /// Returns false once every document already matches its stored settings, which means the
    /// change has nothing left to restore.
    /// </summary>
    public bool KeepChanged() {
        _other =
            _other
            .Where(o => PrintSettings.Of(o.Key) != o.Value)
            .ToDictionary(o => o.Key, o => o.Value);

        return _other.Count > 0;
    }

    /// <summary>
    /// Current settings must be read before the stored ones are applied. Reading them afterwards
    /// would capture the applied values and make the next swap do nothing.
    /// </summary>
    public Task SwapAsync(HistorySwap swap) {
        SettingsByFile oldSettings =
            _other
            .ToDictionary(o => o.Key, o => PrintSettings.Of(o.Key));

        foreach ((FileModel file, PrintSettings settings) in _other) {
            settings.ApplyTo(file);
        }

        _other = oldSettings;

        return Task.CompletedTask;
    }
}
