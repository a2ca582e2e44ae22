/*
 * Loads the stored canvas templates into one editable collection. DynamicData pipelines built in
 * the constructor keep two filtered, read-only views of it in step. Removing a template edits only
 * the source, and both views follow. SaveData writes the whole source back, so templates neither
 * filter shows, such as a non-mandatory cover, are still kept.
 */
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.Canvas;
using rallezo.Services.Editor;
using rallezo.Services.Editor.Models;
using rallezo.ViewModels.Settings;
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Windows.Input;
using DynamicData;
using DynamicData.Binding;

namespace rallezo.ViewModels.Settings.PageTemplate;

public class PageTemplateSettingsViewModel : SettingsTabViewModelBase
{
    private readonly IEditorService _editorService;

    private ReadOnlyObservableCollection<CanvasTemplateModel> _defaultCanvasTemplates = null!;
    public ObservableCollection<CanvasTemplateModel> CanvasTemplates { get; set; } = new();
    
    public PageTemplateSettingsViewModel(IEditorService editorService, TranslationSource translationSource)
        : base(translationSource, "PageTemplateSettings", "PageTemplateSettingsToolTip")
    {
        _icon = "mdi-file-document";
        
        _editorService = editorService;
        
        RemovePageTemplateCommand = ReactiveCommand.Create<CanvasTemplateModel>(RemovePageTemplate);
        
        // Bind assigns the backing field directly, so each view exists from construction and
        // raises no property change.
        CanvasTemplates.ToObservableChangeSet()
            .Filter(ct => ct.Type == PageType.ExistingPage && ct.IsMandatory)
            .Bind(out _defaultCanvasTemplates)
            .DisposeMany()
            .Subscribe();
        
        // Unlike the default view, this filter ignores IsMandatory, so mandatory pages appear here
        // too.
        CanvasTemplates.ToObservableChangeSet()
            .Filter(ct => ct.Type == PageType.NewPage)
            .Bind(out _pageCanvasTemplates)
            .DisposeMany()
            .Subscribe();
    }
    
    /// <summary>
    /// The initialiser runs before the constructor body, so its later position does not overwrite
    /// the bound collection.
    /// </summary>
    private ReadOnlyObservableCollection<CanvasTemplateModel> _pageCanvasTemplates = null!;
    public ReadOnlyObservableCollection<CanvasTemplateModel> DefaultCanvasTemplates
    {
        get => _defaultCanvasTemplates;
        set => this.RaiseAndSetIfChanged(ref _defaultCanvasTemplates, value);
    }
    
    public ReadOnlyObservableCollection<CanvasTemplateModel> PageCanvasTemplates
    {
        get => _pageCanvasTemplates;
        set => this.RaiseAndSetIfChanged(ref _pageCanvasTemplates, value);
    }
    
    public override async Task InitialiseAsync()
    {
        var canvasTemplates = await _editorService.GetCanvasTemplatesAsync();
        
        // Clearing first makes a repeated call replace the templates instead of duplicating them.
        CanvasTemplates.Clear();
        CanvasTemplates.AddRange(canvasTemplates);
    }
    
    public override async Task SaveData()
    {
        await _editorService.SaveCanvasTemplatesAsync(CanvasTemplates);
    }
    
    public ICommand RemovePageTemplateCommand { get; }
    
    private void RemovePageTemplate(CanvasTemplateModel canvasTemplateModel)
    {
        // An item that is not in the collection is ignored without error.
        CanvasTemplates.Remove(canvasTemplateModel);
    }
}
