/*
 * Holds one file's descriptive and printing details as nullable properties, which MetadataService
 * fills from a PDF's "rallezo:" entries and writes back under the same keys. Null generally means
 * the key was absent on read, and on write it leaves the stored entry unchanged.
 */
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming.Models;

namespace rallezo.Services.Metadata.Models
{
    public class FileMetadataModel
    {
        public string? ComposerFirstName { get; set; }
        public string? ComposerLastName { get; set; }
        public string? ArrangerFirstName { get; set; }
        public string? ArrangerLastName { get; set; }
        public string? OrchestratorFirstName { get; set; }
        public string? OrchestratorLastName { get; set; }
        public string? Title { get; set; }
        public string? Edition { get; set; }
        public string? PartInstruments { get; set; }
        public string? PartAbbreviations { get; set; }
        public int? SectionWithinOrchestraIndex { get; set; }
        public int? PlayerWithinOrchestraIndex { get; set; }
        public int? PlayerWithinSectionIndex { get; set; }
        public string? DanielsPartAbbreviations { get; set; }
        /// <summary>
        /// Stored as JSON text rather than as a native PDF value.
        /// </summary>
        public Guid? SectionId { get; set; }
        /// <summary>
        /// ReadMetadataProperties sets an empty array rather than null when no entry exists.
        /// </summary>
        public FoldOutPageModel[]? FoldOutPages { get; set; }
        public int? NumberOfCopies { get; set; }
        public string? PageRange { get; set; }
        /// <summary>
        /// Persisted as the enum's integer value.
        /// </summary>
        public PrintType? PrintType { get; set; }
        public double? PaperWidthMM { get; set; }
        public double? PaperHeightMM { get; set; }
        public bool? AddDeskNumbers { get; set; }
        public string? DeskNumberPrefix { get; set; }
        public bool? IsTacet { get; set;}
        public string? WorkNumber { get; set; }
        public string? Season { get; set; }
        public string? Series { get; set; }
    }
}
