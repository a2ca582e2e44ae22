/*
 * Drives the editing tab: it holds the editor view model, mirrors progress reports into a bindable
 * progress-bar value, and saves the editor's canvas objects into the files of the files context.
 * The constructor wires the Progress object to ProgressBarValue, builds the commands, starts
 * editor initialisation, and forwards message-bus notifications about removed files and removed,
 * inserted, moved or duplicated pages to the matching editor handlers. Saving runs the PDF drawing
 * through the base error handler, reports completion, and then refreshes the selected file's
 * pages.
 */
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using rallezo.Context;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using rallezo.Services.Progress.Models;
using rallezo.Utilities;
using rallezo.ViewModels.Editor;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace rallezo.ViewModels
{
    public class EditingViewModel : ContainsFilesTabViewModelBase, IContainsFiles, IActivatableViewModel
    {
        #region Members

        readonly IPdfDrawingService _pdfService;
        private EditorViewModel _editorViewModel;
        double _progressBarValue;
        /// <summary>
        /// Progress&lt;T&gt; raises ProgressChanged on the synchronization context current when it
        /// is created, which is where OnProgressChanged then updates ProgressBarValue.
        /// </summary>
        private Progress<ProgressReportModel> _progress;

        #endregion

        public ViewModelActivator Activator { get; } = new ViewModelActivator();

        #region Constructors

        public EditingViewModel(IFilesContext filesContext,
            ILogger<ContainsFilesTabViewModelBase> logger,
            IPdfDrawingService pdfService,
            EditorViewModel editorViewModel,
            TranslationSource translationSource)
            : base(filesContext, logger, translationSource, "Editing", "EditingToolTip")
        {
            _pdfService = pdfService;
            _editorViewModel = editorViewModel;
            _icon = "mdi-file-edit";
            _progress = new Progress<ProgressReportModel>();
            Progress.ProgressChanged += OnProgressChanged;

            OverrideAllCommand = ReactiveCommand.Create<bool>(OverrideAll);
            // The command parameter is ignored, because the lambda always passes this view model's
            // Progress. EditorViewModel.CommandsEnabled decides when the command can execute.
            SaveCommand = ReactiveCommand.CreateFromTask<IProgress<ProgressReportModel>, Unit>(
                                async x => await Save(Progress),
                                EditorViewModel.CommandsEnabled);

            // Runs for each value the command produces, including the early return when no files
            // are selected.
            SaveCommand.Subscribe(_ =>
            {
                TriggerUpdate();
            });

            // InitialiseAsync is not awaited, so the constructor carries on while the editor
            // initialises. The report that follows, 100 of 100, goes through the same Progress
            // object and therefore through OnProgressChanged.
            InitialiseAsync();
            ((IProgress<ProgressReportModel>)Progress).Report(new ProgressReportModel()
            {
                ProgressMax = 100,
                ProgressIncrement = 100,
            });

            // Each listener is keyed on a contract string and a payload type, so a sender must use
            // the same pair or the editor never receives the message.
            MessageBus.Current.Listen<List<string>>("FilesRemoved")
                .Subscribe(EditorViewModel.OnRemoveFiles);
            MessageBus.Current.Listen<PagesRemovedPayload>("PagesRemoved")
                .Subscribe(payload =>
                {
                    EditorViewModel.OnRemovePages(payload.FullFileName, payload.PageRangeToRemove);
                });
            MessageBus.Current.Listen<PagesInsertedPayload>("PagesInserted")
                .Subscribe(payload =>
                {
                    EditorViewModel.OnInsertPages(
                        payload.FullFileName,
                        payload.InsertionIndex,
                        payload.NumPagesToInsert);
                });
            MessageBus.Current.Listen<PagesMovedPayload>("PagesMoved")
                .Subscribe(payload =>
                {
                    EditorViewModel.OnMovePages(
                        payload.FullFileName,
                        payload.PageIndicesToMove,
                        payload.MoveBy);
                });
            MessageBus.Current.Listen<PageDuplicatedPayload>("PageDuplicated")
                .Subscribe(payload =>
                {
                    EditorViewModel.OnDuplicatePage(
                        payload.FullFileName,
                        payload.PageToDuplicateIndex,
                        payload.CurrentPageNumber,
                        payload.NumPages);
                });
        }

        protected void TriggerUpdate()
        {
            // With no selected file there are no pages to refresh.
            if (FilesContext.SelectedFile == null)
            {
                return;
            }

            FilesContext.SelectedFile.TriggerPageUpdates();
        }

        #endregion

        #region Properties

        public EditorViewModel EditorViewModel
        {
            get => _editorViewModel;
            set => this.RaiseAndSetIfChanged(ref _editorViewModel, value);
        }

        /// <summary>
        /// Maximum is the current file count. Save reuses this report for completion by setting the
        /// increment to that count; for example, 4 files gives an increment of 4 out of 4.
        /// </summary>
        ProgressReportModel InitialiseReport()
        {
            return new ProgressReportModel
            {
                CurrentStage = "Initialising",
                ProgressMax = FilesContext.Files.Count,
                ProgressIncrement = 0
            };
        }

        /// <summary>
        /// Only the percentage is taken from the report; the stage name is not shown through this
        /// view model.
        /// </summary>
        void OnProgressChanged(object sender, ProgressReportModel e)
        {
            ProgressBarValue = e.ProgressPercentage;
        }

        public double ProgressBarValue
        {
            get => _progressBarValue;
            set => this.RaiseAndSetIfChanged(ref _progressBarValue, value);
        }

        public Progress<ProgressReportModel> Progress
        {
            get => _progress;
            set => this.RaiseAndSetIfChanged(ref _progress, value);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Initialises the editor view model.
        /// </summary>
        public async override Task InitialiseAsync()
        {
            await EditorViewModel.InitialiseAsync();
        }

        /// <summary>
        /// Override all command
        /// </summary>
        public ICommand OverrideAllCommand { get; set; }

        /// <summary>
        /// Sets every file's OverrideNumbering to the checkbox state, which amounts to assigning
        /// isChecked to each one. An empty file list changes nothing.
        /// </summary>
        private void OverrideAll(bool isChecked)
        {
            for (int i = 0; i < FilesContext.Files.Count; i++)
            {
                if (isChecked)
                {
                    FilesContext.Files[i].OverrideNumbering = true;
                }
                else
                {
                    FilesContext.Files[i].OverrideNumbering = false;
                }
            }
        }

        public ReactiveCommand<IProgress<ProgressReportModel>, Unit> SaveCommand { get; set; }

        private async Task<Unit> Save(IProgress<ProgressReportModel> progress)
        {
            // An early return skips both the save and the completion report.
            if (!await CheckHasSelectedFiles())
            {
                return Unit.Default;
            }

            // Errors from SaveImpl go through the base class's handler. The completion report
            // below is sent once that handler returns.
            await ExecuteFunctionWithErrorHandling(async () => await SaveImpl(progress));

            var report = InitialiseReport();
            report.CurrentStage = "Complete";
            report.ProgressIncrement = FilesContext.Files.Count;
            progress.Report(report);

            // add a short delay to report completion before hiding the progress bar
            await Task.Delay(10);

            return Unit.Default;
        }

        private async Task SaveImpl(IProgress<ProgressReportModel> progress)
        {
            // Draws all of the editor's canvas objects into all files in the context and passes
            // progress through to the PDF service.
            await _pdfService.DrawCanvasObjectsToFiles((IList<FileModel>)FilesContext.Files, EditorViewModel.CanvasObjectModels, progress);
            // Deleting the canvas objects and clearing the undo history touch UI-bound state, so
            // this work is marshalled to the UI thread because the awaited draw may have resumed
            // on another thread.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                EditorViewModel.DeleteCanvasObjects(false);
                EditorViewModel.HistoryContext.ClearHistory();
            });
        }
        #endregion
    }
}
