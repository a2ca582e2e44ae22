/*
 * Extends the canvas text object with a template of work tokens, such as <Title>, that is expanded
 * into display text from a WorkModel. The list of insertable tokens is rebuilt with translated
 * labels whenever the culture changes. AddWorkPropertyCommand appends a chosen token to
 * TextTemplate. SetText renders the template through IFileService. InitialiseAsync and ToModel
 * load and save the template itself rather than the rendered text.
 */
using rallezo.Lang;
using rallezo.Services.Canvas;
using rallezo.Services.Editor.Models;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.FileNaming.Validation;
using rallezo.Services.Settings;
using rallezo.Services.TextAndNumbering.Models;
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Reactive.Concurrency;
using System.Windows.Input;
using Avalonia.Media;
using DynamicData;
using rallezo.Domain.Entities;
using rallezo.Services.Extensions;
using rallezo.Utilities.Extensions;

namespace rallezo.ViewModels.Editor.CanvasObjects
{
    public class WorkDetailsCanvasObject : TextCanvasObject
    {
        /// <summary>
        /// Supplies the token replacement that SetText uses to render the template.
        /// </summary>
        private readonly IFileService _fileService;
        private string _textTemplate = string.Empty;

        /// <summary>
        /// Tokens offered for insertion, in the order returned by GetWorkProperties. The list is
        /// cleared and refilled on each culture change.
        /// </summary>
        public ObservableCollection<FileNameComponentModel> WorkProperties { get; } = [];

        public WorkDetailsCanvasObject(
            ISettingsService settingsService,
            IEditorService editorService,
            IFileService fileService,
            TranslationSource translationSource
        ) : base(
            settingsService,
            editorService,
            translationSource
        )
        {
            _fileService = fileService;

            // The command passes its parameter straight to AddWorkProperty, so it expects a
            // FileNameComponentModel.
            AddWorkPropertyCommand = ReactiveCommand.Create<FileNameComponentModel>(AddWorkProperty);
            // WhenAnyValue fires once at subscription, so the list is filled during construction.
            // It is then refilled with new translations each time CurrentCulture changes.
            this.WhenAnyValue(vm => vm._translationSource.CurrentCulture).Subscribe((_) =>
            {
                // Clearing first keeps the list from gaining a full extra set of entries on every
                // change.
                WorkProperties.Clear();
                IEnumerable<FileNameComponentModel> workProperties = GetWorkProperties();
                WorkProperties.AddRange(workProperties);
            });
        }

        /// <summary>
        /// Renders TextTemplate for the given work and stores the result in Text. The work is
        /// copied field by field first, so blanking labels below never alters the caller's model.
        /// </summary>
        public void SetText(WorkModel workDetails)
        {
            var clonedWorkDetails = new WorkModel
            {
                Title = workDetails.Title,
                Edition = workDetails.Edition,
                ComposerFirstName = workDetails.ComposerFirstName,
                ComposerLastName = workDetails.ComposerLastName,
                ArrangerFirstName = workDetails.ArrangerFirstName,
                ArrangerLastName = workDetails.ArrangerLastName,
                OrchestratorFirstName = workDetails.OrchestratorFirstName,
                OrchestratorLastName = workDetails.OrchestratorLastName,
                ArrLabel = workDetails.ArrLabel,
                OrchLabel = workDetails.OrchLabel,
                HasArranger = workDetails.HasArranger,
                HasOrchestrator = workDetails.HasOrchestrator,
                WorkNumber = workDetails.WorkNumber,
                Season = workDetails.Season,
                Series = workDetails.Series
            };

            // When there is no orchestrator or no arranger, the matching label is emptied, so a
            // template containing <OrchLabel> or <ArrLabel> does not print a dangling label.
            if(clonedWorkDetails.HasOrchestrator == Orchestrator.No)
            {
                clonedWorkDetails.OrchLabel = "";
            }

            if(clonedWorkDetails.HasArranger == Arranger.No)
            {
                clonedWorkDetails.ArrLabel = "";
            }

            // Text changes only here. InitialiseAsync leaves it empty until SetText is called.
            Text = _fileService.ReplaceWorkComponents(
                TextTemplate,
                clonedWorkDetails,
                [],
                true
            );
        }

        public string TextTemplate
        {
            get => _textTemplate;
            set => this.RaiseAndSetIfChanged(ref _textTemplate, value);
        }

        /// <summary>
        /// Builds the insertable tokens, grouped by title, composer, arranger, orchestrator and
        /// numbering. The "-&gt;" entries, whose display text is "-", sit between the groups.
        /// </summary>
        private IEnumerable<FileNameComponentModel> GetWorkProperties()
        {
            return [
                new() { Token = "<Title>", DisplayText = _translationSource["Title"] },
                new() { Token = "<Edition>", DisplayText = _translationSource["Edition"] },
                new() { Token = "->", DisplayText = "-" },

                new() { Token = "<ComposerFirstName>", DisplayText = _translationSource["ComposerFirstName"] },
                new() { Token = "<ComposerLastName>", DisplayText = _translationSource["ComposerLastName"] },
                new() { Token = "->", DisplayText = "-" },

                new() { Token = "<ArrLabel>", DisplayText = _translationSource["ArrLabel"] },
                new() { Token = "<ArrangerFirstName>", DisplayText = _translationSource["ArrangerFirstName"] },
                new() { Token = "<ArrangerLastName>", DisplayText = _translationSource["ArrangerLastName"] },
                new() { Token = "->", DisplayText = "-" },

                new() { Token = "<OrchLabel>", DisplayText = _translationSource["OrchLabel"] },
                new() { Token = "<OrchestratorFirstName>", DisplayText = _translationSource["OrchestratorFirstName"] },
                new() { Token = "<OrchestratorLastName>", DisplayText = _translationSource["OrchestratorLastName"] },
                new() { Token = "->", DisplayText = "-" },

                new() { Token = "<WorkNumber>", DisplayText = _translationSource["WorkNumber"] },
                new() { Token = "<Season>", DisplayText = _translationSource["Season"] },
                new() { Token = "<Series>", DisplayText = _translationSource["Series"] }
            ];
        }

        public ICommand AddWorkPropertyCommand { get; }
        /// <summary>
        /// Appends at the end only. Adding &lt;Title&gt; and then &lt;Edition&gt; to an empty
        /// template gives "&lt;Title&gt;&lt;Edition&gt;", with no separator inserted.
        /// </summary>
        private void AddWorkProperty(FileNameComponentModel workProperty)
        {
            TextTemplate += workProperty.Token;
        }

        /// <summary>
        /// Repeats the base initialisation against the stored default work details object instead
        /// of calling the base method, then also loads its TextTemplate. The same rules on fonts,
        /// colour parsing and page template scope apply.
        /// </summary>
        public override async Task InitialiseAsync(
            IEnumerable<FontFamilyModel> fonts,
            double canvasWidth,
            double canvasHeight,
            int pageIndex,
            string fullFileName,
            bool isInPageTemplate = false
        )
        {
            WorkDetailsCanvasObjectModel defaultCanvasObjectModel =
                await _editorService.GetWorkDetailsCanvasObjectModelByIdAsync(
                    DefaultCanvasObjectSettings.WorkDetailsCanvasObjectId
                )
                ?? throw new InvalidOperationException(_translationSource["Error"]);

            Id = Guid.NewGuid();
            Text = "";
            if (Color.TryParse(defaultCanvasObjectModel.HexColor, out var color))
                FontColor = color;
            FontSize = defaultCanvasObjectModel.FontSize;
            Fonts.AddRange(fonts);
            Font =
                    Fonts.Where(x => x.Name == defaultCanvasObjectModel.Font).FirstOrDefault()
                    ?? Fonts.First();
            IsBold = defaultCanvasObjectModel.IsBold;
            IsItalic = defaultCanvasObjectModel.IsItalic;
            TextAlignment = defaultCanvasObjectModel.TextAlignment.ToAvalonia();
            PositionAnchor = defaultCanvasObjectModel.PositionAnchor;
            PagesToAddTo = isInPageTemplate
                ? Domain.Entities.PagesToAddTo.Specified
                : defaultCanvasObjectModel.PagesToAddTo;
            FileScope = isInPageTemplate
                ? Domain.Entities.FileScope.CurrentFile
                : defaultCanvasObjectModel.FileScope;
            SpecifiedPageRange = (pageIndex + 1).ToString();
            SpecifiedFullFileName = fullFileName;
            Width = defaultCanvasObjectModel.WidthDeviceIndependentPixels;
            Height = defaultCanvasObjectModel.HeightDeviceIndependentPixels;
            RelativeX = defaultCanvasObjectModel.RelativeXDeviceIndependentPixels;
            RelativeY = defaultCanvasObjectModel.RelativeYDeviceIndependentPixels;
            CanvasWidth = canvasWidth;
            CanvasHeight = canvasHeight;
            IsInPageTemplate = isInPageTemplate;
            // Set last, after the shared fields. Text stays empty, so nothing is rendered until
            // SetText runs.
            TextTemplate = defaultCanvasObjectModel.TextTemplate;
        }


        /// <summary>
        /// Saves TextTemplate and not Text, so the rendered text is not part of the stored model.
        /// The other fields match the base ToModel.
        /// </summary>
        public override CanvasObjectModel ToModel()
        {
            // Throws before building the model when no font is set, because the model keeps only
            // Font.Name.
            if (Font is null) { throw new ArgumentNullException(nameof(Font)); }
            WorkDetailsCanvasObjectModel model = new()
            {
                Id = Id,
                TextTemplate = TextTemplate,
                WidthDeviceIndependentPixels = Width,
                HeightDeviceIndependentPixels = Height,
                RelativeXDeviceIndependentPixels = RelativeX,
                RelativeYDeviceIndependentPixels = RelativeY,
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
            return model;
        }

    }
}
