/*
 * Renders a work's details into a text box through a token template, keeping the template string,
 * a lazily created token editor and four example renderings in step. SetText stores the work and
 * renders the current template into Text, while setting TextTemplate refreshes the leaves-out
 * flags and examples and then pushes the new text into the editor if one exists. Edits made in the
 * editor flow back into TextTemplate through its TemplateChanged subscription, and the
 * _loadingEditor flag stops a load from echoing back. InitialiseAsync fills style, position and
 * template from stored defaults, and ToModel copies them back out.
 */
using Avalonia.Media;
using DynamicData;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.Canvas;
using rallezo.Services.Editor.Models;
using rallezo.Services.Extensions;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.FileNaming.Templates;
using rallezo.Services.Settings;
using rallezo.Services.TextAndNumbering.Models;
using rallezo.ViewModels.Templates;
using rallezo.Utilities.Extensions;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;

namespace rallezo.ViewModels.Editor.CanvasObjects;

public class WorkDetailsCanvasObject : TextCanvasObject
{
    /// <summary>
    /// Token keys offered in the editor's single token menu.
    /// </summary>
    private static readonly string[] WorkDetailKeys =
    [
        "Title",
        "Edition",
        "ComposerFirstName",
        "ComposerLastName",
        "ArrangerFirstName",
        "ArrangerLastName",
        "OrchestratorFirstName",
        "OrchestratorLastName",
        "WorkNumber",
        "Season",
        "Series"
    ];

    private static readonly string[] Separators = [Environment.NewLine, " ", "-", "–", ",", ".", ":", "(", ")"];
    private readonly IFileService _fileService;
    /// <summary>
    /// Starts as the example work so the examples render something before SetText is first called.
    /// </summary>
    private WorkModel _work = TemplateExamples.Work();
    private string _textTemplate = string.Empty;
    private TemplateEditorViewModel? _editor;
    /// <summary>
    /// True only while LoadEditor writes TextTemplate into the editor; both sync paths check it so
    /// a load is never written back into TextTemplate.
    /// </summary>
    private bool _loadingEditor;

    public WorkDetailsCanvasObject(ISettingsService settingsService, IEditorService editorService, IFileService fileService, TranslationSource translationSource)
        : base(settingsService, editorService, translationSource)
    {
        _fileService = fileService;
    }

    public void SetText(WorkModel workDetails)
    {
        _work = workDetails;
        Text = WorkDetailsTemplate.Render(TextTemplate, workDetails);
        RaiseExamplesChanged();
    }

    protected override IObservable<string> EditedText => this.WhenAnyValue(vm => vm.TextTemplate);

    public string TextTemplate
    {
        get => _textTemplate;
        set
        {
            // The field is set first so the leaves-out flags and examples read the new template,
            // and the editor sync runs last; Text itself is not re-rendered here, only in SetText.
            this.RaiseAndSetIfChanged(ref _textTemplate, value);
            this.RaisePropertyChanged(nameof(LeavesOutArranger));
            this.RaisePropertyChanged(nameof(LeavesOutOrchestrator));
            RaiseExamplesChanged();
            OnTextTemplateChanged();
        }
    }

    public bool LeavesOutArranger => WorkDetailsTemplate.LeavesOutArranger(TextTemplate);

    public bool LeavesOutOrchestrator => WorkDetailsTemplate.LeavesOutOrchestrator(TextTemplate);

    public string ExampleText => Example(true, true);

    public string ExampleNoArrText => Example(false, true);

    public string ExampleNoOrchText => Example(true, false);

    public string ExampleNoArrOrchText => Example(false, false);

    /// <summary>
    /// Renders a copy of _work for one variant; when the variant includes a role the work leaves
    /// blank, translated placeholders fill it, e.g. Example(true, false) with no arranger names
    /// gives "&lt;" + translated "ArrangerFirstName" + "&gt;" for the first name and leaves the
    /// orchestrator names as they are.
    /// </summary>
    private string Example(bool hasArranger, bool hasOrchestrator)
    {
        WorkModel source = _work;

        // Both names must be null, empty or whitespace; one filled name keeps the real names.
        bool arrangerAbsent = hasArranger &&
                              IsBlank(source.ArrangerFirstName) && IsBlank(source.ArrangerLastName);
        bool orchestratorAbsent = hasOrchestrator &&
                                  IsBlank(source.OrchestratorFirstName) && IsBlank(source.OrchestratorLastName);

        WorkModel work = new()
        {
            Title = source.Title,
            Edition = source.Edition,
            ComposerFirstName = source.ComposerFirstName,
            ComposerLastName = source.ComposerLastName,
            ArrangerFirstName = arrangerAbsent ? Placeholder("ArrangerFirstName") : source.ArrangerFirstName,
            ArrangerLastName = arrangerAbsent ? Placeholder("ArrangerLastName") : source.ArrangerLastName,
            OrchestratorFirstName = orchestratorAbsent ? Placeholder("OrchestratorFirstName") : source.OrchestratorFirstName,
            OrchestratorLastName = orchestratorAbsent ? Placeholder("OrchestratorLastName") : source.OrchestratorLastName,
            WorkNumber = source.WorkNumber,
            Season = source.Season,
            Series = source.Series
        };

        // The two flags also go to Render, so placeholders only matter when the variant includes
        // the role.
        return WorkDetailsTemplate.Render(TextTemplate, work, hasArranger, hasOrchestrator);
    }

    private string Placeholder(string key) => "<" + _translationSource[key] + ">";

    private static bool IsBlank(string? value) => string.IsNullOrWhiteSpace(value);

    private void RaiseExamplesChanged()
    {
        this.RaisePropertyChanged(nameof(ExampleText));
        this.RaisePropertyChanged(nameof(ExampleNoArrText));
        this.RaisePropertyChanged(nameof(ExampleNoOrchText));
        this.RaisePropertyChanged(nameof(ExampleNoArrOrchText));
    }

    /// <summary>
    /// Created on first access and cached in _editor.
    /// </summary>
    public TemplateEditorViewModel Editor => _editor ??= CreateEditor();

    private TemplateEditorViewModel CreateEditor()
    {
        TemplateEditorViewModel editor = new(
            _translationSource,
            [new TemplateTokenMenu(_translationSource["WorkInfo"], WorkDetailKeys)],
            Separators);

        // Stored before LoadEditor, which returns early while _editor is null.
        _editor = editor;

        LoadEditor();

        // Subscribed after the first load, so only later edits reach this handler.
        editor.TemplateChanged.Subscribe(_ =>
        {
            if (!_loadingEditor)
            {
                string text = editor.Template.ToText();
                // Skipping equal text avoids the setter's unconditional notices and another sync
                // pass.
                if (text != TextTemplate)
                {
                    // Through the setter, OnTextTemplateChanged then finds the editor already
                    // matching and only refreshes the warnings.
                    TextTemplate = text;
                }
            }
        });

        return editor;
    }

    /// <summary>
    /// A template set from code (editor text differs) reloads the editor; a change that came from
    /// the editor itself only refreshes the extra warnings.
    /// </summary>
    private void OnTextTemplateChanged()
    {
        if (_editor == null || _loadingEditor)
        {
            return;
        }

        if (_editor.Template.ToText() != TextTemplate)
        {
            LoadEditor();
        }
        else
        {
            _editor.SetExtraProblems(ExtraProblems());
        }
    }

    private void LoadEditor()
    {
        if (_editor == null)
        {
            return;
        }

        // The finally clears the flag even if Load throws, so later editor changes are not
        // ignored.
        _loadingEditor = true;
        try
        {
            _editor.Template.Load(TextTemplate);
        }
        finally
        {
            _loadingEditor = false;
        }

        // Runs after the flag is cleared, against the template just loaded.
        _editor.SetExtraProblems(ExtraProblems());
    }

    /// <summary>
    /// Only unclosed-group diagnostics from parsing the template become warnings here; every other
    /// diagnostic kind is dropped.
    /// </summary>
    private IReadOnlyList<FileNameTemplateProblemViewModel> ExtraProblems()
        => FileNameTemplate.Parse(TextTemplate).Diagnostics
            .Where(d => d.Problem == FileNameTemplateProblem.UnclosedGroup)
            .Select(d => new FileNameTemplateProblemViewModel(
                _translationSource.GetStringWithLiteralArguments("FileNameTemplateUnclosedGroup", d.Text),
                FluentAvalonia.UI.Controls.FAInfoBarSeverity.Warning))
            .ToArray();

    public override async Task InitialiseAsync(IEnumerable<FontFamilyModel> fonts, double canvasWidth, double canvasHeight, int pageIndex, string fullFileName, bool isInPageTemplate = false)
    {
        // Defaults come from a fixed stored object; if none is found, a translated error is
        // thrown.
        var defaultCanvasObjectModel = await _editorService.GetWorkDetailsCanvasObjectModelByIdAsync(DefaultCanvasObjectSettings.WorkDetailsCanvasObjectId);
        if (defaultCanvasObjectModel == null)
        {
            throw new InvalidOperationException(_translationSource["Error"]);
        }
        Id = Guid.NewGuid();
        Text = "";
        // An unparsable hex value leaves FontColor unchanged.
        if (Color.TryParse(defaultCanvasObjectModel.HexColor, out var color))
        {
            FontColor = color;
        }
        FontSize = defaultCanvasObjectModel.FontSize;

        // Fonts
        Fonts.AddRange(fonts);
        // Falls back to the first font when the stored name is not found; First throws if no fonts
        // were passed.
        Font = Fonts.Where(x => x.Name == defaultCanvasObjectModel.Font).FirstOrDefault() ?? Fonts.First();
        IsBold = defaultCanvasObjectModel.IsBold;
        IsItalic = defaultCanvasObjectModel.IsItalic;

        // Text alignment
        TextAlignment = defaultCanvasObjectModel.TextAlignment.ToAvalonia();

        // Positioning
        PositionAnchor = defaultCanvasObjectModel.PositionAnchor;
        // Objects in a page template always use InPageTemplate and all files in all versions,
        // whatever the defaults say.
        PagesToAddTo = isInPageTemplate ? PagesToAddTo.CurrentPage : defaultCanvasObjectModel.PagesToAddTo;
        FileScope = isInPageTemplate ? FileScope.MultipleFiles : defaultCanvasObjectModel.FileScope;
        // The page index is zero-based and the range one-based, e.g. index 0 gives "1".
        SpecifiedPageRange = (pageIndex + 1).ToString();
        SpecifiedFullFileName = fullFileName;
        Width = defaultCanvasObjectModel.WidthPdfUnits;
        Height = defaultCanvasObjectModel.HeightPdfUnits;
        RelativeX = defaultCanvasObjectModel.RelativeXPdfUnits;
        RelativeY = defaultCanvasObjectModel.RelativeYPdfUnits;

        // Canvas
        CanvasWidth = canvasWidth;
        CanvasHeight = canvasHeight;

        IsInPageTemplate = isInPageTemplate;

        // Load default text template
        TextTemplate = defaultCanvasObjectModel.TextTemplate;
    }

    public override CanvasObjectModel ToModel()
    {
        // The model stores the font's name, so a font must be chosen.
        if (Font == null)
        {
            throw new ArgumentNullException(nameof(Font));
        }

        // Only the template is saved, not the rendered Text.
        WorkDetailsCanvasObjectModel workDetailsCanvasObjectModel = new()
        {
            Id = Id,
            TextTemplate = TextTemplate,
            WidthPdfUnits = Width,
            HeightPdfUnits = Height,
            RelativeXPdfUnits = RelativeX,
            RelativeYPdfUnits = RelativeY,
            PositionAnchor = PositionAnchor,
            PagesToAddTo = PagesToAddTo,
            SpecifiedPageRange = SpecifiedPageRange,
            FileScope = FileScope,
            SpecifiedFullFileName = SpecifiedFullFileName,
            HexColor = FontColor.ToHexString(),
            FontSize = FontSize,
            TextAlignment = TextAlignment.FromAvalonia(),
            IsBold = IsBold,
            IsItalic = IsItalic,
            Font = Font.Name,
            IsSelectable = IsSelectable
        };

        return workDetailsCanvasObjectModel;
    }
}
