/*
 * Constant keys for part-file metadata, shaped for the string key parameters of IMetadataService;
 * each value is the stored name, so changing one leaves files written earlier under the old key.
 */
namespace rallezo.Services.Metadata
{
    /// <summary>
    /// Property keys written into part files. They share the "rallezo:" prefix so they stay apart
    /// from other tools' properties.
    /// </summary>
    public static class MetadataKeys
    {
        /// <summary>
        /// People are stored as separate first and last name keys for composer, arranger and
        /// orchestrator.
        /// </summary>
        public const string ComposerFirstName = "rallezo:composer_first_name";
        public const string ComposerLastName = "rallezo:composer_last_name";
        public const string ArrangerFirstName = "rallezo:arranger_first_name";
        public const string ArrangerLastName = "rallezo:arranger_last_name";
        public const string OrchestratorFirstName = "rallezo:orchestrator_first_name";
        public const string OrchestratorLastName = "rallezo:orchestrator_last_name";
        public const string Title = "rallezo:title";
        public const string Edition = "rallezo:edition";
        public const string PartInstruments = "rallezo:part_instruments";
        public const string PartAbbreviations = "rallezo:part_abbreviations";
        /// <summary>
        /// These three position keys mirror ISection.SectionWithinOrchestraIndex and the two
        /// IPlayer index properties by name.
        /// </summary>
        public const string SectionWithinOrchestraIndex = "rallezo:section_within_orchestra_index";
        public const string PlayerWithinOrchestraIndex = "rallezo:player_within_orchestra_index";
        public const string PlayerWithinSectionIndex = "rallezo:player_within_section_index";
        /// <summary>
        /// Daniels abbreviations have their own key, apart from PartAbbreviations.
        /// </summary>
        public const string DanielsPartAbbreviations = "rallezo:daniels_part_abbreviations";
        public const string SectionId = "rallezo:section_id";
        /// <summary>
        /// FoldOuts through DeskNumberPrefix are the print-related keys.
        /// </summary>
        public const string FoldOuts = "rallezo:foldouts";
        public const string NumberOfCopies = "rallezo:num_copies";
        public const string PageRange = "rallezo:page_range";
        public const string PrintType = "rallezo:print_type";
        /// <summary>
        /// Paper size is kept as two keys, width and height, in millimetres.
        /// </summary>
        public const string PaperWidthMM = "rallezo:paper_width_mm";
        public const string PaperHeightMM = "rallezo:paper_height_mm";
        public const string AddDeskNumbers = "rallezo:add_desk_numbers";
        public const string DeskNumberPrefix = "rallezo:desk_number_prefix";
        public const string WorkNumber = "rallezo:work_number";
        public const string Season = "rallezo:season";
        public const string Series = "rallezo:series";
    }
}
