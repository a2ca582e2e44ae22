/*
 * Edits saved default numbering with no file attached. The editor loads the given prefix and
 * settings, and every edit passes the edited prefix and settings to the write callback supplied by
 * the caller.
 */
using System;
using rallezo.Domain.Entities;
using rallezo.Services.Printing;

namespace rallezo.ViewModels.Printing;

public class DefaultsCopyNumbersViewModel : CopyNumbersEditorViewModel
{
    private readonly Action<string?, CopyNumberingSettings> _write;
    private readonly string? _subtitle;

    public DefaultsCopyNumbersViewModel(
        string? subtitle,
        string? prefix,
        CopyNumberingSettings? settings,
        Action<string?, CopyNumberingSettings> write,
        CopyNumbersTexts? texts = null) : base(texts)
    {
        _subtitle = subtitle;
        _write = write;
        Loading(() => LoadSettings(prefix, settings));
    }

    public override string? Subtitle => _subtitle;

    public override bool HasFileFields => false;

    /// <summary>
    /// The editor counts as editable only when a write callback was supplied; OnEdited checks the
    /// same condition.
    /// </summary>
    public override bool IsEditable => _write is not null;

    /// <summary>
    /// An empty prefix becomes null, so the callback receives null rather than an empty string.
    /// </summary>
    protected (string? Prefix, CopyNumberingSettings Settings) Edited =>
        (Prefix.Length > 0 ? Prefix : null, ToSettings());

    protected override void OnEdited()
    {
        if (_write is not null)
        {
            var (prefix, settings) = Edited;
            _write(prefix, settings);
        }
    }
}
