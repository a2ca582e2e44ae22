/*
 * Describes properties of the printer settings view models and print models as property-info
 * objects, so a binding engine can read them by name and, where allowed, write them. Each entry is
 * a private static field holding a ClrPropertyInfo built from four parts: the property name, a
 * getter lambda that casts the source object to its declaring type and reads the property, a
 * setter lambda (or null when the property is read-only here), and the declared value type. Each
 * field is paired with a public static method that returns that same cached instance. Fields
 * sharing a prefix such as _XamlIlPopulate_19_16 sit together and may span several source types,
 * so a binding path can step from one object to another, for example from a part override through
 * its Section to that section's Instruments. The static initializers create every instance once,
 * before the class's statics are first used, and all callers then share them; no per-instance
 * state exists.
 */
using Avalonia.Data.Core;

namespace CompiledAvaloniaXaml
{
    internal partial class XamlIlHelpers
    {
        /// <summary>
        /// Read-only entry for a section's Rows collection. The setter slot is null, so this entry
        /// gives no way to write the property: a binding can read the
        /// ObservableCollection&lt;object&gt; but never replace it. The getter casts its argument
        /// directly, so passing a source that is not a SectionPrintViewModel throws
        /// InvalidCastException rather than yielding null.
        /// </summary>
        static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_13_8_Property_0_Source_RowsInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"Rows",
        static o => ((global::rallezo.ViewModels.Settings.Printer.SectionPrintViewModel)o).Rows,
        null,
        typeof(global::System.Collections.ObjectModel.ObservableCollection<object>)
		);

		/// <summary>
		/// Returns the instance cached in the field rather than allocating a new one. Every call
		/// hands back the same object, so results can be compared by reference.
		/// </summary>
		public static IPropertyInfo _XamlIlPopulate_13_8_Property_0_Source_Rows() => _XamlIlPopulate_13_8_Property_0_Source_RowsInfo;
/// <summary>
/// Writable bool entry. The setter unboxes with (bool)v, so writing null throws
/// NullReferenceException, and writing a boxed value of any other type (a boxed int 1, say) throws
/// InvalidCastException; only a boxed bool gets through to the view model.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_13_8_Property_1_Source_IsStripedInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"IsStriped",
        static o => ((global::rallezo.ViewModels.Settings.Printer.SectionPrintViewModel)o).IsStriped,
        (o, v) => ((global::rallezo.ViewModels.Settings.Printer.SectionPrintViewModel)o).IsStriped = (bool)v,
        typeof(bool)
		);

		public static IPropertyInfo _XamlIlPopulate_13_8_Property_1_Source_IsStriped() => _XamlIlPopulate_13_8_Property_1_Source_IsStripedInfo;
/// <summary>
/// Exposes the section's toggle command as a read-only value typed ReactiveCommand&lt;Unit,
/// bool&gt;, so the command takes no parameter and produces a bool. Bindings can invoke the command
/// they read, but cannot swap in another.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_13_8_Property_2_Source_ToggleCommandInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"ToggleCommand",
        static o => ((global::rallezo.ViewModels.Settings.Printer.SectionPrintViewModel)o).ToggleCommand,
        null,
        typeof(global::ReactiveUI.ReactiveCommand<global::System.Reactive.Unit, bool>)
		);

		public static IPropertyInfo _XamlIlPopulate_13_8_Property_2_Source_ToggleCommand() => _XamlIlPopulate_13_8_Property_2_Source_ToggleCommandInfo;
/// <summary>
/// Writable expansion flag on the same SectionPrintViewModel that exposes ToggleCommand. This entry
/// only reads and writes the property; any link between the two lives in the view model. The
/// unboxing rules of IsStriped apply here too.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_13_8_Property_3_Source_IsExpandedInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"IsExpanded",
        static o => ((global::rallezo.ViewModels.Settings.Printer.SectionPrintViewModel)o).IsExpanded,
        (o, v) => ((global::rallezo.ViewModels.Settings.Printer.SectionPrintViewModel)o).IsExpanded = (bool)v,
        typeof(bool)
		);

		public static IPropertyInfo _XamlIlPopulate_13_8_Property_3_Source_IsExpanded() => _XamlIlPopulate_13_8_Property_3_Source_IsExpandedInfo;
/// <summary>
/// Read-only Name of a section. A null string is returned as is. This is a different field from the
/// writable Name entry for PrintOverrideInstrumentOption further down; the prefix in each field
/// name keeps the two apart.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_13_8_Property_4_Source_NameInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"Name",
        static o => ((global::rallezo.ViewModels.Settings.Printer.SectionPrintViewModel)o).Name,
        null,
        typeof(string)
		);

		public static IPropertyInfo _XamlIlPopulate_13_8_Property_4_Source_Name() => _XamlIlPopulate_13_8_Property_4_Source_NameInfo;
/// <summary>
/// Read-only note text shown next to a section's name; the getter returns whatever string the view
/// model holds, null included.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_13_8_Property_5_Source_NameNoteInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"NameNote",
        static o => ((global::rallezo.ViewModels.Settings.Printer.SectionPrintViewModel)o).NameNote,
        null,
        typeof(string)
		);

		public static IPropertyInfo _XamlIlPopulate_13_8_Property_5_Source_NameNote() => _XamlIlPopulate_13_8_Property_5_Source_NameNoteInfo;
/// <summary>
/// Read-only tooltip string paired with NameNote; like NameNote, it has no setter, so the view is
/// never able to change it.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_13_8_Property_6_Source_NameNoteTooltipInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"NameNoteTooltip",
        static o => ((global::rallezo.ViewModels.Settings.Printer.SectionPrintViewModel)o).NameNoteTooltip,
        null,
        typeof(string)
		);

		public static IPropertyInfo _XamlIlPopulate_13_8_Property_6_Source_NameNoteTooltip() => _XamlIlPopulate_13_8_Property_6_Source_NameNoteTooltipInfo;
/// <summary>
/// Writable section-level problem flag. The per-part HasProblem entry in the _19_16 group has a
/// null setter, so only this section-level flag can be written back through these entries.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_13_8_Property_7_Source_HasOverrideProblemsInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"HasOverrideProblems",
        static o => ((global::rallezo.ViewModels.Settings.Printer.SectionPrintViewModel)o).HasOverrideProblems,
        (o, v) => ((global::rallezo.ViewModels.Settings.Printer.SectionPrintViewModel)o).HasOverrideProblems = (bool)v,
        typeof(bool)
		);

		public static IPropertyInfo _XamlIlPopulate_13_8_Property_7_Source_HasOverrideProblems() => _XamlIlPopulate_13_8_Property_7_Source_HasOverrideProblemsInfo;
/// <summary>
/// Read-only access to the section's SectionPrintModel. The entries for NumCopies, PrintedPageSize,
/// SelectedPrintType and AddNumbering cast their source to SectionPrintModel, so a path continues
/// from the section view model into this model object. The model's properties can be written that
/// way, but the model reference itself cannot be replaced here.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_13_8_Property_8_Source_SectionPrintModelInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"SectionPrintModel",
        static o => ((global::rallezo.ViewModels.Settings.Printer.SectionPrintViewModel)o).SectionPrintModel,
        null,
        typeof(global::rallezo.Services.Printing.Models.SectionPrintModel)
		);

		public static IPropertyInfo _XamlIlPopulate_13_8_Property_8_Source_SectionPrintModel() => _XamlIlPopulate_13_8_Property_8_Source_SectionPrintModelInfo;
/// <summary>
/// Writable copy count on SectionPrintModel, not on the view model. The setter unboxes with (int)v,
/// which demands an exact boxed int: a boxed long 2 throws InvalidCastException, and null throws
/// NullReferenceException. No range is checked here, so 0 or -1 reaches the model's setter
/// unchanged.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_13_8_Property_9_Source_NumCopiesInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"NumCopies",
        static o => ((global::rallezo.Services.Printing.Models.SectionPrintModel)o).NumCopies,
        (o, v) => ((global::rallezo.Services.Printing.Models.SectionPrintModel)o).NumCopies = (int)v,
        typeof(int)
		);

		public static IPropertyInfo _XamlIlPopulate_13_8_Property_9_Source_NumCopies() => _XamlIlPopulate_13_8_Property_9_Source_NumCopiesInfo;
/// <summary>
/// Writable page size of type PaperModel. The setter uses a reference cast, so null is assigned as
/// null, while an object of another class throws InvalidCastException.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_13_8_Property_10_Source_PrintedPageSizeInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"PrintedPageSize",
        static o => ((global::rallezo.Services.Printing.Models.SectionPrintModel)o).PrintedPageSize,
        (o, v) => ((global::rallezo.Services.Printing.Models.SectionPrintModel)o).PrintedPageSize = (global::rallezo.Services.Printing.Models.PaperModel)v,
        typeof(global::rallezo.Services.Printing.Models.PaperModel)
		);

		public static IPropertyInfo _XamlIlPopulate_13_8_Property_10_Source_PrintedPageSize() => _XamlIlPopulate_13_8_Property_10_Source_PrintedPageSizeInfo;
/// <summary>
/// Writable print type on SectionPrintModel. The setter casts with
/// (global::rallezo.Domain.Entities.PrintType)v, so a value of any other runtime type throws
/// InvalidCastException before the model is touched.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_13_8_Property_11_Source_SelectedPrintTypeInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"SelectedPrintType",
        static o => ((global::rallezo.Services.Printing.Models.SectionPrintModel)o).SelectedPrintType,
        (o, v) => ((global::rallezo.Services.Printing.Models.SectionPrintModel)o).SelectedPrintType = (global::rallezo.Domain.Entities.PrintType)v,
        typeof(global::rallezo.Domain.Entities.PrintType)
		);

		public static IPropertyInfo _XamlIlPopulate_13_8_Property_11_Source_SelectedPrintType() => _XamlIlPopulate_13_8_Property_11_Source_SelectedPrintTypeInfo;
/// <summary>
/// Writable numbering switch on SectionPrintModel, with the same boxed-bool requirement as the
/// other bool setters.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_13_8_Property_12_Source_AddNumberingInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"AddNumbering",
        static o => ((global::rallezo.Services.Printing.Models.SectionPrintModel)o).AddNumbering,
        (o, v) => ((global::rallezo.Services.Printing.Models.SectionPrintModel)o).AddNumbering = (bool)v,
        typeof(bool)
		);

		public static IPropertyInfo _XamlIlPopulate_13_8_Property_12_Source_AddNumbering() => _XamlIlPopulate_13_8_Property_12_Source_AddNumberingInfo;
/// <summary>
/// Read-only copy-numbers summary, taken from SectionPrintViewModel even though the entries around
/// it read SectionPrintModel. A path reaching it must start from the section view model, not the
/// model. A same-named entry further down reads from PartPrintOverrideViewModel instead.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_13_8_Property_13_Source_CopyNumbersSummaryInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"CopyNumbersSummary",
        static o => ((global::rallezo.ViewModels.Settings.Printer.SectionPrintViewModel)o).CopyNumbersSummary,
        null,
        typeof(string)
		);

		public static IPropertyInfo _XamlIlPopulate_13_8_Property_13_Source_CopyNumbersSummary() => _XamlIlPopulate_13_8_Property_13_Source_CopyNumbersSummaryInfo;
/// <summary>
/// Read-only link from a part override to its owning SectionPrintViewModel. The Instruments entry
/// in this same group casts its source to SectionPrintViewModel, so a path such as
/// Section.Instruments resolves in two steps: first this getter, then that one on the returned
/// section.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_19_16_Property_0_Source_SectionInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"Section",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).Section,
        null,
        typeof(global::rallezo.ViewModels.Settings.Printer.SectionPrintViewModel)
		);

		public static IPropertyInfo _XamlIlPopulate_19_16_Property_0_Source_Section() => _XamlIlPopulate_19_16_Property_0_Source_SectionInfo;
/// <summary>
/// Read-only per-part problem flag. Unlike HasOverrideProblems on the section, it has no setter.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_19_16_Property_1_Source_HasProblemInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"HasProblem",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).HasProblem,
        null,
        typeof(bool)
		);

		public static IPropertyInfo _XamlIlPopulate_19_16_Property_1_Source_HasProblem() => _XamlIlPopulate_19_16_Property_1_Source_HasProblemInfo;
/// <summary>
/// Read-only problem message for the part. The getter returns the view model's string unchanged;
/// this entry applies no link to HasProblem.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_19_16_Property_2_Source_ProblemTextInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"ProblemText",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).ProblemText,
        null,
        typeof(string)
		);

		public static IPropertyInfo _XamlIlPopulate_19_16_Property_2_Source_ProblemText() => _XamlIlPopulate_19_16_Property_2_Source_ProblemTextInfo;
/// <summary>
/// Read-only flag on the override row. With a null setter, a row's IsBumper value cannot be changed
/// through this entry.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_19_16_Property_3_Source_IsBumperInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"IsBumper",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).IsBumper,
        null,
        typeof(bool)
		);

		public static IPropertyInfo _XamlIlPopulate_19_16_Property_3_Source_IsBumper() => _XamlIlPopulate_19_16_Property_3_Source_IsBumperInfo;
/// <summary>
/// Read-only descriptive string for the row, passed through as the view model provides it.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_19_16_Property_4_Source_AppliesToTextInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"AppliesToText",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).AppliesToText,
        null,
        typeof(string)
		);

		public static IPropertyInfo _XamlIlPopulate_19_16_Property_4_Source_AppliesToText() => _XamlIlPopulate_19_16_Property_4_Source_AppliesToTextInfo;
/// <summary>
/// Writable part number typed int?. The setter's (int?)v accepts null, which clears the number, and
/// accepts a boxed int. For example, writing a boxed 3 stores 3, and writing null stores null. This
/// differs from Copies, whose (int)v cast throws on null.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_19_16_Property_5_Source_PartNumberInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"PartNumber",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).PartNumber,
        (o, v) => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).PartNumber = (int?)v,
        typeof(global::System.Nullable<int>)
		);

		public static IPropertyInfo _XamlIlPopulate_19_16_Property_5_Source_PartNumber() => _XamlIlPopulate_19_16_Property_5_Source_PartNumberInfo;
/// <summary>
/// Writable designation of type PartDesignation. The setter casts straight to that type, so any
/// value of another runtime type throws InvalidCastException.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_19_16_Property_6_Source_DesignationInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"Designation",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).Designation,
        (o, v) => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).Designation = (global::rallezo.Services.InstrumentationParsing.Model.PartDesignation)v,
        typeof(global::rallezo.Services.InstrumentationParsing.Model.PartDesignation)
		);

		public static IPropertyInfo _XamlIlPopulate_19_16_Property_6_Source_Designation() => _XamlIlPopulate_19_16_Property_6_Source_DesignationInfo;
/// <summary>
/// Read-only IReadOnlyList of instrument options. The getter casts its source to
/// SectionPrintViewModel, not to PartPrintOverrideViewModel, so it is reached from a part only
/// through the Section entry.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_19_16_Property_7_Source_InstrumentsInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"Instruments",
        static o => ((global::rallezo.ViewModels.Settings.Printer.SectionPrintViewModel)o).Instruments,
        null,
        typeof(global::System.Collections.Generic.IReadOnlyList<global::rallezo.ViewModels.Settings.Printer.PrintOverrideInstrumentOption>)
		);

		public static IPropertyInfo _XamlIlPopulate_19_16_Property_7_Source_Instruments() => _XamlIlPopulate_19_16_Property_7_Source_InstrumentsInfo;
/// <summary>
/// Writable selected instrument on the part override, typed PrintOverrideInstrumentOption. The
/// setter uses a reference cast, so null is stored as null.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_19_16_Property_8_Source_InstrumentInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"Instrument",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).Instrument,
        (o, v) => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).Instrument = (global::rallezo.ViewModels.Settings.Printer.PrintOverrideInstrumentOption)v,
        typeof(global::rallezo.ViewModels.Settings.Printer.PrintOverrideInstrumentOption)
		);

		public static IPropertyInfo _XamlIlPopulate_19_16_Property_8_Source_Instrument() => _XamlIlPopulate_19_16_Property_8_Source_InstrumentInfo;
/// <summary>
/// Writable Name on PrintOverrideInstrumentOption. It is separate from the read-only section Name
/// entry and casts its source to the option type. Writing through it changes the option object that
/// the Instrument entry returned.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_19_16_Property_9_Source_NameInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"Name",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PrintOverrideInstrumentOption)o).Name,
        (o, v) => ((global::rallezo.ViewModels.Settings.Printer.PrintOverrideInstrumentOption)o).Name = (string)v,
        typeof(string)
		);

		public static IPropertyInfo _XamlIlPopulate_19_16_Property_9_Source_Name() => _XamlIlPopulate_19_16_Property_9_Source_NameInfo;
/// <summary>
/// First of five flag-and-value pairs on a part override: copies, paper, print type, part numbers
/// and copy numbers. Each IsXSet flag and its value are independent writable properties here; how a
/// flag gates its value is decided by the view model, not by these entries.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_19_16_Property_10_Source_IsCopiesSetInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"IsCopiesSet",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).IsCopiesSet,
        (o, v) => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).IsCopiesSet = (bool)v,
        typeof(bool)
		);

		public static IPropertyInfo _XamlIlPopulate_19_16_Property_10_Source_IsCopiesSet() => _XamlIlPopulate_19_16_Property_10_Source_IsCopiesSetInfo;
/// <summary>
/// Writable copy count on the part override. The setter's (int)v cast throws on null and on any
/// boxed type other than int, and no range check happens at this level.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_19_16_Property_11_Source_CopiesInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"Copies",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).Copies,
        (o, v) => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).Copies = (int)v,
        typeof(int)
		);

		public static IPropertyInfo _XamlIlPopulate_19_16_Property_11_Source_Copies() => _XamlIlPopulate_19_16_Property_11_Source_CopiesInfo;
/// <summary>
/// Writable flag saying whether the part overrides the paper, stored as a boxed bool like the other
/// IsXSet flags.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_19_16_Property_12_Source_IsPaperSetInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"IsPaperSet",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).IsPaperSet,
        (o, v) => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).IsPaperSet = (bool)v,
        typeof(bool)
		);

		public static IPropertyInfo _XamlIlPopulate_19_16_Property_12_Source_IsPaperSet() => _XamlIlPopulate_19_16_Property_12_Source_IsPaperSetInfo;
/// <summary>
/// Writable per-part PaperModel. A reference cast lets null through, so a binding can clear the
/// paper. The group-level Paper entry further down is read-only.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_19_16_Property_13_Source_PaperInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"Paper",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).Paper,
        (o, v) => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).Paper = (global::rallezo.Services.Printing.Models.PaperModel)v,
        typeof(global::rallezo.Services.Printing.Models.PaperModel)
		);

		public static IPropertyInfo _XamlIlPopulate_19_16_Property_13_Source_Paper() => _XamlIlPopulate_19_16_Property_13_Source_PaperInfo;
/// <summary>
/// Writable flag saying whether the part overrides the print type.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_19_16_Property_14_Source_IsPrintTypeSetInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"IsPrintTypeSet",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).IsPrintTypeSet,
        (o, v) => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).IsPrintTypeSet = (bool)v,
        typeof(bool)
		);

		public static IPropertyInfo _XamlIlPopulate_19_16_Property_14_Source_IsPrintTypeSet() => _XamlIlPopulate_19_16_Property_14_Source_IsPrintTypeSetInfo;
/// <summary>
/// Writable per-part print type, cast the same way as SelectedPrintType on SectionPrintModel; the
/// two entries write different objects.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_19_16_Property_15_Source_PrintTypeInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"PrintType",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).PrintType,
        (o, v) => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).PrintType = (global::rallezo.Domain.Entities.PrintType)v,
        typeof(global::rallezo.Domain.Entities.PrintType)
		);

		public static IPropertyInfo _XamlIlPopulate_19_16_Property_15_Source_PrintType() => _XamlIlPopulate_19_16_Property_15_Source_PrintTypeInfo;
/// <summary>
/// Writable flag saying whether the part overrides part-number printing.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_19_16_Property_16_Source_IsPrintPartNumbersSetInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"IsPrintPartNumbersSet",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).IsPrintPartNumbersSet,
        (o, v) => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).IsPrintPartNumbersSet = (bool)v,
        typeof(bool)
		);

		public static IPropertyInfo _XamlIlPopulate_19_16_Property_16_Source_IsPrintPartNumbersSet() => _XamlIlPopulate_19_16_Property_16_Source_IsPrintPartNumbersSetInfo;
/// <summary>
/// Writable bool value for part-number printing on the part override; it requires a boxed bool like
/// the other bool setters.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_19_16_Property_17_Source_PrintPartNumbersInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"PrintPartNumbers",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).PrintPartNumbers,
        (o, v) => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).PrintPartNumbers = (bool)v,
        typeof(bool)
		);

		public static IPropertyInfo _XamlIlPopulate_19_16_Property_17_Source_PrintPartNumbers() => _XamlIlPopulate_19_16_Property_17_Source_PrintPartNumbersInfo;
/// <summary>
/// Writable flag saying whether the part overrides copy numbering. It has no writable value partner
/// in this group; only the read-only CopyNumbersSummary follows it.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_19_16_Property_18_Source_IsCopyNumbersSetInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"IsCopyNumbersSet",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).IsCopyNumbersSet,
        (o, v) => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).IsCopyNumbersSet = (bool)v,
        typeof(bool)
		);

		public static IPropertyInfo _XamlIlPopulate_19_16_Property_18_Source_IsCopyNumbersSet() => _XamlIlPopulate_19_16_Property_18_Source_IsCopyNumbersSetInfo;
/// <summary>
/// Read-only copy-numbers summary taken from the part override, distinct from the section-level
/// summary entry. Both are typed string and both have null setters.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_19_16_Property_19_Source_CopyNumbersSummaryInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"CopyNumbersSummary",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).CopyNumbersSummary,
        null,
        typeof(string)
		);

		public static IPropertyInfo _XamlIlPopulate_19_16_Property_19_Source_CopyNumbersSummary() => _XamlIlPopulate_19_16_Property_19_Source_CopyNumbersSummaryInfo;
/// <summary>
/// Read-only removal command typed ReactiveCommand&lt;Unit, Unit&gt;, taking no parameter and
/// producing no useful value. Bindings read and invoke it but cannot replace it.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_19_16_Property_20_Source_RemoveCommandInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"RemoveCommand",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PartPrintOverrideViewModel)o).RemoveCommand,
        null,
        typeof(global::ReactiveUI.ReactiveCommand<global::System.Reactive.Unit, global::System.Reactive.Unit>)
		);

		public static IPropertyInfo _XamlIlPopulate_19_16_Property_20_Source_RemoveCommand() => _XamlIlPopulate_19_16_Property_20_Source_RemoveCommandInfo;
/// <summary>
/// Writable Section on AddPartPrintOverrideRow, unlike the read-only Section on
/// PartPrintOverrideViewModel. The setter's reference cast stores null as null and throws for any
/// non-SectionPrintViewModel object.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_29_16_Property_0_Source_SectionInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"Section",
        static o => ((global::rallezo.ViewModels.Settings.Printer.AddPartPrintOverrideRow)o).Section,
        (o, v) => ((global::rallezo.ViewModels.Settings.Printer.AddPartPrintOverrideRow)o).Section = (global::rallezo.ViewModels.Settings.Printer.SectionPrintViewModel)v,
        typeof(global::rallezo.ViewModels.Settings.Printer.SectionPrintViewModel)
		);

		public static IPropertyInfo _XamlIlPopulate_29_16_Property_0_Source_Section() => _XamlIlPopulate_29_16_Property_0_Source_SectionInfo;
/// <summary>
/// Read-only add-override command, cast from SectionPrintViewModel. In this group it is reached
/// after stepping through AddPartPrintOverrideRow.Section.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_29_16_Property_1_Source_AddOverrideCommandInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"AddOverrideCommand",
        static o => ((global::rallezo.ViewModels.Settings.Printer.SectionPrintViewModel)o).AddOverrideCommand,
        null,
        typeof(global::ReactiveUI.ReactiveCommand<global::System.Reactive.Unit, global::System.Reactive.Unit>)
		);

		public static IPropertyInfo _XamlIlPopulate_29_16_Property_1_Source_AddOverrideCommand() => _XamlIlPopulate_29_16_Property_1_Source_AddOverrideCommandInfo;
/// <summary>
/// Read-only add-bumper command on the section, sitting beside OffersBumper. These entries expose
/// both as separate properties and do not tie the command's availability to the flag.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_29_16_Property_2_Source_AddBumperCommandInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"AddBumperCommand",
        static o => ((global::rallezo.ViewModels.Settings.Printer.SectionPrintViewModel)o).AddBumperCommand,
        null,
        typeof(global::ReactiveUI.ReactiveCommand<global::System.Reactive.Unit, global::System.Reactive.Unit>)
		);

		public static IPropertyInfo _XamlIlPopulate_29_16_Property_2_Source_AddBumperCommand() => _XamlIlPopulate_29_16_Property_2_Source_AddBumperCommandInfo;
/// <summary>
/// Read-only bool telling the view whether the bumper option is offered; it has no setter, so the
/// view cannot switch the option on.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_29_16_Property_3_Source_OffersBumperInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"OffersBumper",
        static o => ((global::rallezo.ViewModels.Settings.Printer.SectionPrintViewModel)o).OffersBumper,
        null,
        typeof(bool)
		);

		public static IPropertyInfo _XamlIlPopulate_29_16_Property_3_Source_OffersBumper() => _XamlIlPopulate_29_16_Property_3_Source_OffersBumperInfo;
/// <summary>
/// Read-only add-score command on the section, typed ReactiveCommand&lt;Unit, Unit&gt; like
/// AddOverrideCommand and AddBumperCommand.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_29_16_Property_4_Source_AddScoreCommandInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"AddScoreCommand",
        static o => ((global::rallezo.ViewModels.Settings.Printer.SectionPrintViewModel)o).AddScoreCommand,
        null,
        typeof(global::ReactiveUI.ReactiveCommand<global::System.Reactive.Unit, global::System.Reactive.Unit>)
		);

		public static IPropertyInfo _XamlIlPopulate_29_16_Property_4_Source_AddScoreCommand() => _XamlIlPopulate_29_16_Property_4_Source_AddScoreCommandInfo;
/// <summary>
/// Read-only bool paired with AddScoreCommand, in the same way OffersBumper is paired with
/// AddBumperCommand.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_29_16_Property_5_Source_OffersScoreInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"OffersScore",
        static o => ((global::rallezo.ViewModels.Settings.Printer.SectionPrintViewModel)o).OffersScore,
        null,
        typeof(bool)
		);

		public static IPropertyInfo _XamlIlPopulate_29_16_Property_5_Source_OffersScore() => _XamlIlPopulate_29_16_Property_5_Source_OffersScoreInfo;
/// <summary>
/// Read-only ObservableCollection&lt;string&gt; of printer names on PrinterSettingsViewModel.
/// Bindings can read the list but never replace it through this entry.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_43_16_Property_0_Source_PrintersInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"Printers",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PrinterSettingsViewModel)o).Printers,
        null,
        typeof(global::System.Collections.ObjectModel.ObservableCollection<string>)
		);

		public static IPropertyInfo _XamlIlPopulate_43_16_Property_0_Source_Printers() => _XamlIlPopulate_43_16_Property_0_Source_PrintersInfo;
/// <summary>
/// Writable selected printer name. The string cast accepts null, and nothing here checks that the
/// value appears in Printers; any such rule must live in the view model.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_43_16_Property_1_Source_SinglePrinterModeSelectedPrinterInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"SinglePrinterModeSelectedPrinter",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PrinterSettingsViewModel)o).SinglePrinterModeSelectedPrinter,
        (o, v) => ((global::rallezo.ViewModels.Settings.Printer.PrinterSettingsViewModel)o).SinglePrinterModeSelectedPrinter = (string)v,
        typeof(string)
		);

		public static IPropertyInfo _XamlIlPopulate_43_16_Property_1_Source_SinglePrinterModeSelectedPrinter() => _XamlIlPopulate_43_16_Property_1_Source_SinglePrinterModeSelectedPrinterInfo;
/// <summary>
/// Writable bool on PrinterSettingsViewModel, unboxed with (bool)v, so null or a non-bool value
/// throws.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_43_16_Property_2_Source_SingleFirstPageAccordionInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"SingleFirstPageAccordion",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PrinterSettingsViewModel)o).SingleFirstPageAccordion,
        (o, v) => ((global::rallezo.ViewModels.Settings.Printer.PrinterSettingsViewModel)o).SingleFirstPageAccordion = (bool)v,
        typeof(bool)
		);

		public static IPropertyInfo _XamlIlPopulate_43_16_Property_2_Source_SingleFirstPageAccordion() => _XamlIlPopulate_43_16_Property_2_Source_SingleFirstPageAccordionInfo;
/// <summary>
/// Writable file-order switch. It is independent of PrintCopiesInReverseOrder; these entries set
/// each one without touching the other.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_43_16_Property_3_Source_PrintFilesInReverseOrderInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"PrintFilesInReverseOrder",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PrinterSettingsViewModel)o).PrintFilesInReverseOrder,
        (o, v) => ((global::rallezo.ViewModels.Settings.Printer.PrinterSettingsViewModel)o).PrintFilesInReverseOrder = (bool)v,
        typeof(bool)
		);

		public static IPropertyInfo _XamlIlPopulate_43_16_Property_3_Source_PrintFilesInReverseOrder() => _XamlIlPopulate_43_16_Property_3_Source_PrintFilesInReverseOrderInfo;
/// <summary>
/// Writable copy-order switch, stored on the same view model as PrintFilesInReverseOrder and
/// written separately from it.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_43_16_Property_4_Source_PrintCopiesInReverseOrderInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"PrintCopiesInReverseOrder",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PrinterSettingsViewModel)o).PrintCopiesInReverseOrder,
        (o, v) => ((global::rallezo.ViewModels.Settings.Printer.PrinterSettingsViewModel)o).PrintCopiesInReverseOrder = (bool)v,
        typeof(bool)
		);

		public static IPropertyInfo _XamlIlPopulate_43_16_Property_4_Source_PrintCopiesInReverseOrder() => _XamlIlPopulate_43_16_Property_4_Source_PrintCopiesInReverseOrderInfo;
/// <summary>
/// Writable metadata-preference switch on PrinterSettingsViewModel, requiring a boxed bool.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_43_16_Property_5_Source_PreferMetadataInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"PreferMetadata",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PrinterSettingsViewModel)o).PreferMetadata,
        (o, v) => ((global::rallezo.ViewModels.Settings.Printer.PrinterSettingsViewModel)o).PreferMetadata = (bool)v,
        typeof(bool)
		);

		public static IPropertyInfo _XamlIlPopulate_43_16_Property_5_Source_PreferMetadata() => _XamlIlPopulate_43_16_Property_5_Source_PreferMetadataInfo;
/// <summary>
/// Writable switch for saving to metadata on print; it is a separate property from PreferMetadata
/// and is written independently.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_43_16_Property_6_Source_SaveToMetadataOnPrintInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"SaveToMetadataOnPrint",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PrinterSettingsViewModel)o).SaveToMetadataOnPrint,
        (o, v) => ((global::rallezo.ViewModels.Settings.Printer.PrinterSettingsViewModel)o).SaveToMetadataOnPrint = (bool)v,
        typeof(bool)
		);

		public static IPropertyInfo _XamlIlPopulate_43_16_Property_6_Source_SaveToMetadataOnPrint() => _XamlIlPopulate_43_16_Property_6_Source_SaveToMetadataOnPrintInfo;
/// <summary>
/// Read-only command typed ReactiveCommand&lt;PaperUseModel, Unit&gt;. Unlike the other commands
/// here, it takes a PaperUseModel parameter, so the invoking binding must supply one.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_43_16_Property_7_Source_AddOrEditCustomPaperCommandInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"AddOrEditCustomPaperCommand",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PrinterSettingsViewModel)o).AddOrEditCustomPaperCommand,
        null,
        typeof(global::ReactiveUI.ReactiveCommand<global::rallezo.Services.Printing.Models.PaperUseModel, global::System.Reactive.Unit>)
		);

		public static IPropertyInfo _XamlIlPopulate_43_16_Property_7_Source_AddOrEditCustomPaperCommand() => _XamlIlPopulate_43_16_Property_7_Source_AddOrEditCustomPaperCommandInfo;
/// <summary>
/// Read-only entry whose value is an IObservable&lt;bool&gt;, not a bool. The getter returns the
/// observable object itself, so a consumer gets a stream of values, and the declared type passed
/// here is IObservable&lt;bool&gt; accordingly.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_51_20_Property_0_Source_HasPapersInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"HasPapers",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PrinterSettingsViewModel)o).HasPapers,
        null,
        typeof(global::System.IObservable<bool>)
		);

		public static IPropertyInfo _XamlIlPopulate_51_20_Property_0_Source_HasPapers() => _XamlIlPopulate_51_20_Property_0_Source_HasPapersInfo;
/// <summary>
/// Read-only collection of PaperPrintConfigurationGroupViewModel items. The entries that follow
/// cast their source to that item type, so they apply to each element of this collection.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_62_20_Property_0_Source_PaperConfigurationGroupsInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"PaperConfigurationGroups",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PrinterSettingsViewModel)o).PaperConfigurationGroups,
        null,
        typeof(global::System.Collections.ObjectModel.ObservableCollection<global::rallezo.ViewModels.Settings.Printer.PaperPrintConfigurationGroupViewModel>)
		);

		public static IPropertyInfo _XamlIlPopulate_62_20_Property_0_Source_PaperConfigurationGroups() => _XamlIlPopulate_62_20_Property_0_Source_PaperConfigurationGroupsInfo;
/// <summary>
/// Writable expansion flag on a paper configuration group. It is separate from the section-level
/// IsExpanded entry and casts to the group type instead.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_70_40_Property_0_Source_IsExpandedInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"IsExpanded",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PaperPrintConfigurationGroupViewModel)o).IsExpanded,
        (o, v) => ((global::rallezo.ViewModels.Settings.Printer.PaperPrintConfigurationGroupViewModel)o).IsExpanded = (bool)v,
        typeof(bool)
		);

		public static IPropertyInfo _XamlIlPopulate_70_40_Property_0_Source_IsExpanded() => _XamlIlPopulate_70_40_Property_0_Source_IsExpandedInfo;
/// <summary>
/// Read-only paper name of a group, returned as the group's string, null included.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_70_40_Property_1_Source_PaperNameInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"PaperName",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PaperPrintConfigurationGroupViewModel)o).PaperName,
        null,
        typeof(string)
		);

		public static IPropertyInfo _XamlIlPopulate_70_40_Property_1_Source_PaperName() => _XamlIlPopulate_70_40_Property_1_Source_PaperNameInfo;
/// <summary>
/// Read-only PaperModel of a group. Unlike the writable Paper on PartPrintOverrideViewModel, a
/// group's paper cannot be replaced through this entry.
/// </summary>
static global::Avalonia.Data.Core.IPropertyInfo _XamlIlPopulate_79_36_Property_0_Source_PaperInfo = new global::Avalonia.Data.Core.ClrPropertyInfo(
		"Paper",
        static o => ((global::rallezo.ViewModels.Settings.Printer.PaperPrintConfigurationGroupViewModel)o).Paper,
        null,
        typeof(global::rallezo.Services.Printing.Models.PaperModel)
		);

		/// <summary>
		/// Last accessor of the class. Like the others, it returns the instance its static field
		/// built once.
		/// </summary>
		public static IPropertyInfo _XamlIlPopulate_79_36_Property_0_Source_Paper() => _XamlIlPopulate_79_36_Property_0_Source_PaperInfo;
    }
}
