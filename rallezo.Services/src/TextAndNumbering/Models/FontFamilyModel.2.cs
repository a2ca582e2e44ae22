/*
 * Wraps an Avalonia FontFamily together with its name and a sorted map of font styles to strings,
 * raising ReactiveUI change notifications. Name and FontStyles are marked as Newtonsoft JSON
 * properties. The bold and italic flags are derived from the style keys.
 */
using Avalonia.Media;
using rallezo.Domain.Entities;
using rallezo.Services.TextAndNumbering.Interfaces;
using ReactiveUI;
using System.Collections.Generic;
using System.Linq;

namespace rallezo.Services.TextAndNumbering.Models
{
    [Serializable]
    public class FontFamilyModel : ReactiveObject
    {


        private FontFamily _fontFamily;
        private string _name;
        private SortedList<Domain.Entities.FontStyle, string> _fontStyles;

        /// <summary>
        /// Leaves every field null, so FontStyles must be assigned before HasBoldStyle or
        /// HasItalicStyle is read.
        /// </summary>
        public FontFamilyModel() { }

        public FontFamilyModel(FontFamily fontFamily)
        {
            _fontFamily = fontFamily;
            _name = fontFamily.Name;
            _fontStyles = [];
        }

        public FontFamilyModel(FontFamily fontFamily, SortedList<Domain.Entities.FontStyle, string> fontFiles)
        {
            _fontFamily = fontFamily;
            _name = fontFamily.Name;
            // The caller's list is kept by reference, so later changes to it show up here.
            _fontStyles = fontFiles;
        }

        public FontFamily FontFamily
        {
            get => _fontFamily;
            set
            {
                this.RaiseAndSetIfChanged(ref _fontFamily, value);
                // Name is set directly from the new family, replacing any earlier Name, so its
                // notification is raised by hand.
                _name = _fontFamily.Name;
                this.RaisePropertyChanged(nameof(Name));
            }
        }

        [Newtonsoft.Json.JsonProperty]
        public string Name
        {
            get => _name;
            set => this.RaiseAndSetIfChanged(ref _name, value);
        }

        [Newtonsoft.Json.JsonProperty]
        public SortedList<Domain.Entities.FontStyle, string> FontStyles
        {
            get => _fontStyles;
            set
            {
                _fontStyles = value;
            }
        }

        /// <summary>
        /// BoldItalic counts for both flags, so the keys {Regular, BoldItalic} make HasBoldStyle
        /// and HasItalicStyle both true.
        /// </summary>
        public bool HasBoldStyle => _fontStyles.Keys.Any(f => f == Domain.Entities.FontStyle.Bold || f == Domain.Entities.FontStyle.BoldItalic);

        public bool HasItalicStyle => _fontStyles.Keys.Any(f => f == Domain.Entities.FontStyle.Italic || f == Domain.Entities.FontStyle.BoldItalic);

    }
}
