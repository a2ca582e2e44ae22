/*
 * Bundles the text and format options for building player part names. The last four settings are
 * optional and are null when omitted.
 */
using rallezo.Services.InstrumentationParsing.Model;

namespace rallezo.Services.InstrumentsAndSections.Models;

public sealed record PlayerBuildSettings(
    string DoublingText,
    string InstrumentAndNumberSeparator,
    bool UseRomanPartNumbers,
    string OverdubAbbreviation,
    InstrumentAbbreviationModel[] Abbreviations,
    PartDesignationPatterns? DesignationPatterns = null,
    SubNumberFormat? SubNumbers = null,
    CombinedPartFormat? CombinedParts = null,
    NameSubNumberFormats? NameSubNumbers = null);
