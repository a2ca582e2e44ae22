/*
 * Names one entry in the ensemble filter list. With an ensemble, Name follows that ensemble's
 * Name. With null, it shows the translated "AllInstruments" label, re-read on each culture change.
 * Dispose ends whichever subscription is used.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using rallezo.Services.Ensembles.Models;
using rallezo.ViewModels.Settings.Ensemble;
using ReactiveUI;
using Avalonia.Platform.Storage;
using Avalonia.Svg.Skia;
using rallezo.Lang;

namespace rallezo.ViewModels.Settings.Instrument;

public class EnsembleFilterViewModel : ReactiveUI.ReactiveObject, IDisposable
{
    private readonly ObservableAsPropertyHelper<string> _name;
    
    public EnsembleFilterViewModel(
        EnsembleViewModel? ensemble,
        TranslationSource translationSource)
    {
        Ensemble = ensemble;
        // The null branch stands for the unfiltered entry.
        _name = (ensemble is not null ? ensemble.WhenAnyValue(e => e.Name) : translationSource.WhenAnyValue(t => t.CurrentCulture).Select(_ => translationSource["AllInstruments"]))
            .ToProperty(this, f => f.Name);
    }
    
    public EnsembleViewModel? Ensemble { get; }
    
    public string Name => _name.Value;
    
    public void Dispose()
    {
        _name.Dispose();
    }
}
