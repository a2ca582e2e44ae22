/*
 * Backs the pagination settings tab. It loads stored display, export-protection and protected-PDF
 * defaults into bindable properties, and writes them back when the tab is saved. InitialiseAsync
 * must run first for the values to mean anything, and SaveData writes whatever the properties hold
 * at that moment. The three thumbnail properties follow a separate path: they come from the shared
 * ThumbnailPreferences object, and each change is pushed to it at once, so SaveData never touches
 * them. Annotation rendering and protected-PDF handling are edited here but stored under the
 * GeneralSettings key prefix rather than PaginationSettings.
 */
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.Export;
using rallezo.Services.Pdf;
using rallezo.Services.Settings;
using rallezo.Utilities;
using ReactiveUI;
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace rallezo.ViewModels.Settings;

public class PaginationSettingsViewModel : SettingsTabViewModelBase
{
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Shared thumbnail preference store. It is read in InitialiseAsync and written on every change
    /// of the three thumbnail properties.
    /// </summary>
    private readonly ThumbnailPreferences _thumbnailPreferences;
    private ThumbnailSize _previewSize;
    private PreviewDelay _previewDelay;
    private ThumbnailSize _pageThumbnailSize;
    private PaginationDisplayMode _defaultDisplayMode;
    private ImagePageSize _defaultImagePageSize;
    private bool _displayTwoPagePartsAsTwoUp;
    private ProtectedPdfDefault _protectedPdfs;
    private bool _exportPasswordToOpen;
    private bool _exportRestrict;
    private bool _exportPermitPrint;
    private bool _exportPermitHighQualityPrint;
    private bool _exportPermitFillForms;
    private bool _exportPermitModify;
    private bool _exportPermitCopy;
    private bool _exportPermitAnnotate;
    private bool _exportPermitAssemble;
    private bool _renderPdfAnotations;

    public PaginationSettingsViewModel(ISettingsService settingsService, ThumbnailPreferences thumbnailPreferences,
        TranslationSource translationSource) : base(translationSource, "PaginationSettings",
        "PaginationSettingsToolTip")
    {
        _icon = "mdi-cogs";
        _settingsService = settingsService;
        _thumbnailPreferences = thumbnailPreferences;

        // Each subscription skips the first value, which WhenAnyValue emits as soon as it
        // subscribes, so creating the view model does not write the field defaults back to the
        // preferences. Later changes start the write without awaiting it, so the setter returns
        // before the write completes.
        this.WhenAnyValue(vm => vm.PreviewSize).Skip(1)
            .Subscribe(size => _ = _thumbnailPreferences.SetPreviewSizeAsync(size));
        this.WhenAnyValue(vm => vm.PreviewDelay).Skip(1)
            .Subscribe(delay => _ = _thumbnailPreferences.SetPreviewDelayAsync(delay));
        this.WhenAnyValue(vm => vm.PageThumbnailSize).Skip(1)
            .Subscribe(size => _ = _thumbnailPreferences.SetPageThumbnailSizeAsync(size));
    }

    public ThumbnailSize PreviewSize
    {
        get => _previewSize;
        set => this.RaiseAndSetIfChanged(ref _previewSize, value);
    }

    public PreviewDelay PreviewDelay
    {
        get => _previewDelay;
        set => this.RaiseAndSetIfChanged(ref _previewDelay, value);
    }

    public ThumbnailSize PageThumbnailSize
    {
        get => _pageThumbnailSize;
        set => this.RaiseAndSetIfChanged(ref _pageThumbnailSize, value);
    }

    public PaginationDisplayMode DefaultDisplayMode
    {
        get => _defaultDisplayMode;
        set => this.RaiseAndSetIfChanged(ref _defaultDisplayMode, value);
    }

    public ImagePageSize DefaultImagePageSize
    {
        get => _defaultImagePageSize;
        set => this.RaiseAndSetIfChanged(ref _defaultImagePageSize, value);
    }

    public bool DisplayTwoPagePartsAsTwoUp
    {
        get => _displayTwoPagePartsAsTwoUp;
        set => this.RaiseAndSetIfChanged(ref _displayTwoPagePartsAsTwoUp, value);
    }

    public ProtectedPdfDefault ProtectedPdfs
    {
        get => _protectedPdfs;
        set => this.RaiseAndSetIfChanged(ref _protectedPdfs, value);
    }

    public bool ExportPasswordToOpen
    {
        get => _exportPasswordToOpen;
        set => this.RaiseAndSetIfChanged(ref _exportPasswordToOpen, value);
    }

    public bool ExportRestrict
    {
        get => _exportRestrict;
        set => this.RaiseAndSetIfChanged(ref _exportRestrict, value);
    }

    public bool ExportPermitPrint
    {
        get => _exportPermitPrint;
        set => this.RaiseAndSetIfChanged(ref _exportPermitPrint, value);
    }

    public bool ExportPermitHighQualityPrint
    {
        get => _exportPermitHighQualityPrint;
        set => this.RaiseAndSetIfChanged(ref _exportPermitHighQualityPrint, value);
    }

    public bool ExportPermitFillForms
    {
        get => _exportPermitFillForms;
        set => this.RaiseAndSetIfChanged(ref _exportPermitFillForms, value);
    }

    public bool ExportPermitModify
    {
        get => _exportPermitModify;
        set => this.RaiseAndSetIfChanged(ref _exportPermitModify, value);
    }

    public bool ExportPermitCopy
    {
        get => _exportPermitCopy;
        set => this.RaiseAndSetIfChanged(ref _exportPermitCopy, value);
    }

    public bool ExportPermitAnnotate
    {
        get => _exportPermitAnnotate;
        set => this.RaiseAndSetIfChanged(ref _exportPermitAnnotate, value);
    }

    public bool ExportPermitAssemble
    {
        get => _exportPermitAssemble;
        set => this.RaiseAndSetIfChanged(ref _exportPermitAssemble, value);
    }

    public bool RenderPdfAnotations
    {
        get => _renderPdfAnotations;
        set => this.RaiseAndSetIfChanged(ref _renderPdfAnotations, value);
    }

    /// <summary>
    /// Values go through the public setters, so bound values update one by one as each read
    /// completes. Keys are a prefix plus a name: nameof(PaginationSettings) gives
    /// "PaginationSettings.DefaultDisplayMode". SaveData must build the same strings, or the values
    /// will not round-trip.
    /// </summary>
    public override async Task InitialiseAsync()
    {
        DefaultDisplayMode =
            await _settingsService.ReadSettingAsync<PaginationDisplayMode>($"{nameof(PaginationSettings)}.DefaultDisplayMode");
        DefaultImagePageSize =
            await _settingsService.ReadSettingAsync<ImagePageSize>($"{nameof(PaginationSettings)}.DefaultImagePageSize");
        DisplayTwoPagePartsAsTwoUp =
            await _settingsService.ReadSettingAsync<bool>($"{nameof(PaginationSettings)}.DisplayTwoPagePartsAsTwoUp");
        RenderPdfAnotations =
            await _settingsService.ReadSettingAsync<bool>($"{nameof(GeneralSettings)}.RenderPdfAnotations");

        // Export protection is stored as one ExportDefaults object. Here it is flattened into nine
        // properties so each can be bound on its own, and SaveData reassembles it.
        var exportDefaults = await ExportDefaults.ReadAsync(_settingsService);
        ExportPasswordToOpen = exportDefaults.PasswordToOpen;
        ExportRestrict = exportDefaults.Restrict;
        ExportPermitPrint = exportDefaults.Permissions.Print;
        ExportPermitHighQualityPrint = exportDefaults.Permissions.HighQualityPrint;
        ExportPermitFillForms = exportDefaults.Permissions.FillForms;
        ExportPermitModify = exportDefaults.Permissions.Modify;
        ExportPermitCopy = exportDefaults.Permissions.Copy;
        ExportPermitAnnotate = exportDefaults.Permissions.Annotate;
        ExportPermitAssemble = exportDefaults.Permissions.Assemble;

        // A missing setting yields the enum default without a read. A stored value that is not a
        // defined member, such as an out-of-range integer, is replaced by the default on the next
        // line, so the property always holds a named member.
        var protectedPdfs = await _settingsService.HasSettingAsync($"{nameof(GeneralSettings)}.ProtectedPdfs") ==
                            true
            ? await _settingsService.ReadSettingAsync<ProtectedPdfDefault>(
                $"{nameof(GeneralSettings)}.ProtectedPdfs")
            : default;
        ProtectedPdfs = Enum.IsDefined(protectedPdfs) ? protectedPdfs : default;

        // The thumbnail values are read synchronously from ThumbnailPreferences rather than from
        // the settings service. The backing fields are set first and the three notifications are
        // raised afterwards, so bound controls show the stored values.
        _previewSize = _thumbnailPreferences.PreviewSize;
        _previewDelay = _thumbnailPreferences.PreviewDelay;
        _pageThumbnailSize = _thumbnailPreferences.PageThumbnailSize;
        this.RaisePropertyChanged(nameof(PreviewSize));
        this.RaisePropertyChanged(nameof(PreviewDelay));
        this.RaisePropertyChanged(nameof(PageThumbnailSize));
    }

    /// <summary>
    /// The writes run one after another. If one throws, the exception propagates: the later writes
    /// are not made, and the earlier ones stay stored.
    /// </summary>
    public override async Task SaveData()
    {
        await _settingsService.UpdateSettingAsync($"{nameof(PaginationSettings)}.DefaultDisplayMode",
            DefaultDisplayMode);
        await _settingsService.UpdateSettingAsync($"{nameof(PaginationSettings)}.DefaultImagePageSize",
            DefaultImagePageSize);
        await _settingsService.UpdateSettingAsync($"{nameof(PaginationSettings)}.DisplayTwoPagePartsAsTwoUp",
            DisplayTwoPagePartsAsTwoUp);
        await _settingsService.UpdateSettingAsync($"{nameof(GeneralSettings)}.RenderPdfAnotations",
            RenderPdfAnotations);
        // The seven booleans are passed by position, so their order must match the
        // ExportPermissions parameters. Swapping two would still compile but would silently swap
        // those permissions.
        await new ExportDefaults(ExportPasswordToOpen, ExportRestrict, new ExportPermissions(
            ExportPermitPrint,
            ExportPermitHighQualityPrint,
            ExportPermitFillForms,
            ExportPermitModify,
            ExportPermitCopy,
            ExportPermitAnnotate,
            ExportPermitAssemble)).SaveAsync(_settingsService);
        // Uses the GeneralSettings prefix, matching the key InitialiseAsync checks and reads.
        await _settingsService.UpdateSettingAsync($"{nameof(GeneralSettings)}.ProtectedPdfs",
            ProtectedPdfs);
    }
}
