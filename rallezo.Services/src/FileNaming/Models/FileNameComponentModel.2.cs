/*
 * Describes one piece of a file-name pattern: its display text, a token, its display position and
 * whether it is punctuation. The public properties are marked for Newtonsoft JSON and raise change
 * notification, and Clone makes an independent copy with a new Id.
 */
using Newtonsoft.Json;
using ReactiveUI;
using System;

namespace rallezo.Services.FileNaming.Models
{
    [Serializable]
    public class FileNameComponentModel : ReactiveObject, IFileNameComponent, ICloneable
	{
		/// <summary>
		/// Id is not assigned here; only the clone path generates one, and DisplayIndex starts at
		/// 0.
		/// </summary>
		public FileNameComponentModel(string displayText, string token, bool isPunctuation = false)
		{
            _displayText = displayText;
            _token = token;
            _isPunctuation = isPunctuation;
		}

        /// <summary>
        /// Leaves every field at its default, so Token and DisplayText stay null until they are
        /// set.
        /// </summary>
        public FileNameComponentModel()
        {
            
        }

        private FileNameComponentModel(FileNameComponentModel fileNameComponentModel) : this()
        {
            // Gives the copy its own Id so it can be told apart from the source, while the other
            // four properties are copied over.
            _id = Guid.NewGuid();
            _displayText = fileNameComponentModel.DisplayText;
            _token = fileNameComponentModel.Token;
            _isPunctuation = fileNameComponentModel.IsPunctuation;
            _displayIndex = fileNameComponentModel.DisplayIndex;
        }

        Guid _id;
        string _token;
        string _displayText;
        int _displayIndex;
        bool _isPunctuation;

        [JsonProperty]
        public Guid Id 
        { 
            get => _id; 
            set => this.RaiseAndSetIfChanged(ref _id, value); 
        }

        [JsonProperty]
		public string Token 
	    { 
            get => _token;
            set => this.RaiseAndSetIfChanged(ref _token, value);
        }

        [JsonProperty]
        public string DisplayText
        {
            get => _displayText;
            set => this.RaiseAndSetIfChanged(ref _displayText, value);
        }

        [JsonProperty]
        public int DisplayIndex
        { 
            get => _displayIndex; 
            set => this.RaiseAndSetIfChanged(ref _displayIndex, value); 
        }


        [JsonProperty]
        public bool IsPunctuation
        { 
            get => _isPunctuation;
            set => this.RaiseAndSetIfChanged(ref _isPunctuation, value); 
        }
        /// <summary>
        /// Returns object, so callers must cast the result back to FileNameComponentModel.
        /// </summary>
        public object Clone()
        {
            return new FileNameComponentModel(this);
        }
    }
}
