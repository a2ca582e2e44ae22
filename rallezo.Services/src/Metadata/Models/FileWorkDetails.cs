/*
 * Carries the piece-identifying block of a file's details as an immutable record and moves it
 * between three shapes. From reads a possibly-null WorkModel, putting an empty string in place of
 * any missing value so every field starts non-null. ToWorkModel builds a new WorkModel and works
 * out the arranger and orchestrator flags from whether either name is non-blank, so a block built
 * from a null work gives False for both. CopyTo writes the same eleven fields onto an existing
 * FileMetadataModel.
 */
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming.Models;

namespace rallezo.Services.Metadata.Models;


/// <summary>
/// The swappable Work portion of a file's details: which piece it is (title,
/// composer, arranger, orchestrator, edition) plus its catalogue details
/// (work number, season, series).
/// </summary>
/// <remarks>
/// Changing a file's piece replaces this whole block. Editing a part's own
/// details is a separate operation.
///
/// An immutable snapshot, value-held: <c>with</c>-copy it to produce an edited
/// version. It copies its name fields onto <see cref="FileMetadataModel"/>'s
/// matching properties.
/// </remarks>
public sealed record FileWorkDetails(string Title, string ComposerFirstName, string ComposerLastName, string ArrangerFirstName, string ArrangerLastName, string OrchestratorFirstName, string OrchestratorLastName, string Edition, string WorkNumber, string Season, string Series)
{
	/// <summary>
	/// Builds the Work block from a <see cref="WorkModel"/>, treating a null
	/// work (nothing selected yet) as an empty block.
	/// </summary>
	public static FileWorkDetails From(WorkModel? work) => new(
		Title: work?.Title ?? "",
		ComposerFirstName: work?.ComposerFirstName ?? "",
		ComposerLastName: work?.ComposerLastName ?? "",
		ArrangerFirstName: work?.ArrangerFirstName ?? "",
		ArrangerLastName: work?.ArrangerLastName ?? "",
		OrchestratorFirstName: work?.OrchestratorFirstName ?? "",
		OrchestratorLastName: work?.OrchestratorLastName ?? "",
		Edition: work?.Edition ?? "",
		WorkNumber: work?.WorkNumber ?? "",
		Season: work?.Season ?? "",
		Series: work?.Series ?? ""
	);

	/// <summary>
	/// Projects this block out as a fresh <see cref="WorkModel"/>.
	/// </summary>
	public WorkModel ToWorkModel() => new()
	{
		Title = Title,
		ComposerFirstName = ComposerFirstName,
		ComposerLastName = ComposerLastName,
		ArrangerFirstName = ArrangerFirstName,
		ArrangerLastName = ArrangerLastName,
		OrchestratorFirstName = OrchestratorFirstName,
		OrchestratorLastName = OrchestratorLastName,
		Edition = Edition,
		WorkNumber = WorkNumber,
		Season = Season,
		Series = Series,
		// Derived (not user-editable): set when a first or last name is present.
		HasArranger = IsNamed(ArrangerFirstName, ArrangerLastName) ? Arranger.Arranger : Arranger.None,
		HasOrchestrator = IsNamed(OrchestratorFirstName, OrchestratorLastName) ? Orchestrator.Orchestrator : Orchestrator.None
	};

	/// <summary>
	/// Writes every field in this block onto <paramref name="metadata"/>'s
	/// mirrored Work properties (rather than replacing the object itself, so
	/// any other part of it survives).
	/// </summary>
	public void CopyTo(FileMetadataModel metadata)
	{
		// Each field is assigned in place, so the target's part, numbering, copy and printing
		// properties are left as they were; a record field missing from this list would keep the
		// metadata's previous value.
		metadata.Title = Title;
		metadata.ComposerFirstName = ComposerFirstName;
		metadata.ComposerLastName = ComposerLastName;
		metadata.ArrangerFirstName = ArrangerFirstName;
		metadata.ArrangerLastName = ArrangerLastName;
		metadata.OrchestratorFirstName = OrchestratorFirstName;
		metadata.OrchestratorLastName = OrchestratorLastName;
		metadata.Edition = Edition;
		// These three are declared nullable on the metadata, but when the block was built by From
		// they always receive a string, at worst an empty one.
		metadata.WorkNumber = WorkNumber;
		metadata.Season = Season;
		metadata.Series = Series;
	}

	/// <summary>
	/// True when at least one of the two names has a non-whitespace character; first "" and last
	/// "B" gives true, while " " and "" gives false, so a blank-only name still counts as no
	/// arranger or orchestrator.
	/// </summary>
	private static bool IsNamed(string firstName, string lastName) =>
		!string.IsNullOrWhiteSpace(firstName) ||
		!string.IsNullOrWhiteSpace(lastName);
}
