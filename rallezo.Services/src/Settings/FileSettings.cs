/*
 * Keys for how part file names are built. They cover number styles for the section, player within
 * orchestra and player within section, and the ArrText, OrchText and DoublingText strings. Further
 * keys cover separators, a start number, Roman part numbers, the overdub abbreviation, and
 * sub-number and combined-part options. Three older PadZeros keys remain, marked obsolete.
 */
using System;

namespace rallezo.Services.Settings
{
    public static class FileSettings
    {
        /// <summary>
        /// Obsolete makes the compiler warn wherever these three keys are referenced. Their strings
        /// are unchanged, so code that still has to read them by name can do so, with a warning.
        /// </summary>
        [Obsolete]
        public const string SectionNumberPadZeros = "FileSettings.SectionNumberPadZeros";
        [Obsolete]
        public const string PlayerWithinOrchestraNumberPadZeros = "FileSettings.PlayerWithinOrchestraNumberPadZeros";
        [Obsolete]
        public const string PlayerWithinSectionNumberPadZeros = "FileSettings.PlayerWithinSectionNumberPadZeros";

        /// <summary>
        /// These three Style keys name the same three numbers as the obsolete PadZeros keys above:
        /// section, player within orchestra and player within section.
        /// </summary>
        public const string SectionNumberStyle = "FileSettings.SectionNumberStyle";
        public const string PlayerWithinOrchestraNumberStyle = "FileSettings.PlayerWithinOrchestraNumberStyle";
        public const string PlayerWithinSectionNumberStyle = "FileSettings.PlayerWithinSectionNumberStyle";
        public const string ArrText = "FileSettings.ArrText";
        public const string OrchText = "FileSettings.OrchText";
        public const string DoublingText = "FileSettings.DoublingText";
        public const string InstrumentAndNumberSeparator = "FileSettings.InstrumentAndNumberSeparator";
        public const string PlayerWithinOrchestraNumberStartNumber = "FileSettings.PlayerWithinOrchestraNumberStartNumber";
        public const string UseRomanPartNumbers = "FileSettings.UseRomanPartNumbers";
        public const string OverdubAbbreviation = "FileSettings.OverdubAbbreviation";
        /// <summary>
        /// The SubNumber and NameSubNumber keys form two parallel groups, each with a style and a
        /// separator.
        /// </summary>
        public const string SubNumberStyle           = "FileSettings.SubNumberStyle";
        public const string SubNumberSeparator       = "FileSettings.SubNumberSeparator";
        public const string SubNumberOverdubs        = "FileSettings.SubNumberOverdubs";
        public const string SubNumberInPartName      = "FileSettings.SubNumberInPartName";
        /// <summary>
        /// CombinedPartNameStyle says Part and CombinedPartsSkipNumbers says Parts; keys match by
        /// exact string, so each must be used as spelled.
        /// </summary>
        public const string CombinedPartNameStyle    = "FileSettings.CombinedPartNameStyle";
        public const string NameSubNumberStyle       = "FileSettings.NameSubNumberStyle";
        public const string NameSubNumberSeparator   = "FileSettings.NameSubNumberSeparator";
        public const string CombinedPartsSkipNumbers = "FileSettings.CombinedPartsSkipNumbers";
    }
}
