/*
 * Wraps a file-name component model for display, exposing its token as text translated into the
 * current culture, and clones itself with a copied model that shares the same translation source.
 */
using System;
using System.Reactive.Linq;
using rallezo.Lang;
using rallezo.Services.FileNaming.Models;
using ReactiveUI;

namespace rallezo.ViewModels.Settings.File;

public class FileNameComponentViewModel : ReactiveObject, ICloneable
{
    public FileNameComponentModel FileNameComponentModel { get; }
    private readonly TranslationSource _translationSource;

    public FileNameComponentViewModel(TranslationSource translationSource,
        FileNameComponentModel fileNameComponentModel)
    {
        _translationSource = translationSource;
        FileNameComponentModel = fileNameComponentModel;
        // This value is recomputed on every culture change. The token's angle brackets are trimmed
        // to form the lookup key, so a token "<Title>" is looked up as "Title".
        _displayText = _translationSource.WhenAnyValue(t => t.CurrentCulture)
            .Select(c => _translationSource.GetString(FileNameComponentModel.Token.Trim('<', '>')))
            .ToProperty(this, vm => vm.DisplayText);
    }

    private ObservableAsPropertyHelper<string> _displayText;
    public string DisplayText => _displayText.Value;

    public object Clone()
    {
        return new FileNameComponentViewModel(_translationSource,
            (FileNameComponentModel)FileNameComponentModel.Clone());
    }
}
