/*
 * Holds one CopyTotal choice with its option label and result text, both settable so they can be
 * refreshed, for example after a culture change, with change notification.
 */
using ReactiveUI;
using rallezo.Domain.Entities;

namespace rallezo.ViewModels.Printing
{
    public sealed class CopyTotalOption : ReactiveObject
    {
        /// <summary>
        /// Stays null until Result is first set, whereas Text starts as an empty string.
        /// </summary>
        private string _result;
        private string _text = "";

        public CopyTotalOption(CopyTotal value)
        {
            Value = value;
        }

        public CopyTotal Value { get; }

        public string Text
        {
            get => _text;
            set => this.RaiseAndSetIfChanged(ref _text, value);
        }

        public string Result
        {
            get => _result;
            set => this.RaiseAndSetIfChanged(ref _result, value);
        }
    }
}
