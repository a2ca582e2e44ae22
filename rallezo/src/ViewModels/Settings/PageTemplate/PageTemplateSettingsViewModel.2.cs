/*
 * Holds every canvas template in one editable collection and exposes two live, read-only filtered
 * views of it. One view holds the mandatory file-type templates and the other holds the page-type
 * templates. Adding to or removing from CanvasTemplates updates both views through DynamicData
 * pipelines set up in the constructor. Saving writes the whole collection back through the editor
 * service.
 */
using DynamicData;
using DynamicData.Binding;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.Canvas;
using rallezo.Services.Editor.Models;
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace rallezo.ViewModels.Settings.PageTemplate;

public class PageTemplateSettingsViewModel : SettingsTabViewModelBase
{
    private readonly IEditorService _editorService;

    public PageTemplateSettingsViewModel(
        IEditorService editorService,
        TranslationSource translationSource) : base(translationSource, "PageTemplateSettings",
        "PageTemplateSettingsToolTip")
    {
        _icon = "mdi-file-document";
        _editorService = editorService;

        RemovePageTemplateCommand = ReactiveCommand.Create<CanvasTemplateModel>(RemovePageTemplate);

        // Subscribe is what starts the pipeline, and Bind assigns the backing field directly with
        // a collection that tracks the filter. Only templates that are both file-type and
        // mandatory appear here.
        CanvasTemplates
            .ToObservableChangeSet()
            .Filter(ct => ct.Type == PageType.File && ct.IsMandatory)
            .Bind(out _defaultCanvasTemplates)
            .DisposeMany()
            .Subscribe();

        // Every page-type template appears here, whether mandatory or not.
        CanvasTemplates
            .ToObservableChangeSet()
            .Filter(ct => ct.Type == PageType.Page)
            .Bind(out _pageCanvasTemplates)
            .DisposeMany()
            .Subscribe();
    }

    private ReadOnlyObservableCollection<CanvasTemplateModel> _defaultCanvasTemplates;

    public ReadOnlyObservableCollection<CanvasTemplateModel> DefaultCanvasTemplates
    {
        get => _defaultCanvasTemplates;
        set => this.RaiseAndSetIfChanged(ref _defaultCanvasTemplates, value);
    }

    private ReadOnlyObservableCollection<CanvasTemplateModel> _pageCanvasTemplates;

    public ReadOnlyObservableCollection<CanvasTemplateModel> PageCanvasTemplates
    {
        get => _pageCanvasTemplates;
        set => this.RaiseAndSetIfChanged(ref _pageCanvasTemplates, value);
    }

    public ObservableCollection<CanvasTemplateModel> CanvasTemplates { get; set; } = [];

    /// <summary>
    /// Appends the loaded templates to CanvasTemplates, and the filtered views fill from those
    /// additions.
    /// </summary>
    public override async Task InitialiseAsync()
    {
        var ctms = CanvasTemplates;
        var canvasTemplates = await _editorService.GetCanvasTemplatesAsync();
        ctms.AddRange(canvasTemplates);
    }

    public override async Task SaveData()
    {
        // All templates are saved together, including any the user removed from neither view.
        await _editorService.SaveCanvasTemplatesAsync(CanvasTemplates);
    }

    public ICommand RemovePageTemplateCommand { get; }

    /// <summary>
    /// Removing a template from the master collection also drops it from whichever filtered view
    /// showed it.
    /// </summary>
    private void RemovePageTemplate(CanvasTemplateModel canvasTemplateModel)
    {
        CanvasTemplates.Remove(canvasTemplateModel);
    }
}
