/*
 * Player contract: orchestra and section positions each pair a settable int index with a read-only
 * string number.
 */
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.Printing.Models;
using System.Collections.Generic;
using System.Globalization;

namespace rallezo.Services.InstrumentsAndSections.Models
{
    internal interface IPlayer
	{
		string PartInstruments { get; }
        string PartAbbreviations { get; }
        /// <summary>
        /// PartInstruments and PartAbbreviations have no setters here, so this call is the
        /// interface's only way to fill them; its last three parameters are optional.
        /// </summary>
        void SetPartAbbreviationsAndInstruments(PlayerSpec part, IEnumerable<InstrumentAbbreviationModel> abbreviations, string doublingText, string instrumentAndNumberSeparator, bool useRomanNumbers, string overdubAbbreviation, CultureInfo culture, PartDesignationPatterns? designationPatterns = null, SubNumberFormat? nameSubNumbers = null, int mainNameSubNumber = 0);
        int PlayerWithinOrchestraIndex { get; set; }
        string PlayerWithinOrchestraNumber { get; }
        int PlayerWithinSectionIndex { get; set; }
        string PlayerWithinSectionNumber { get; }
    }

}
