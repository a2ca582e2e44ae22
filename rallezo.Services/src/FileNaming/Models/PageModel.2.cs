/*
 * Bindable state for one page of a file: an Id fixed at creation, version counters, selection,
 * fold-out type and size. Each setter raises change notification only when the value changes;
 * FileModel watches FoldOutPageType to rebuild its fold-out range and bumps Version to refresh
 * page bindings.
 */
using ReactiveUI;
using System;

namespace rallezo.Services.FileNaming.Models
{
    public class PageModel : ReactiveObject
    {
        public Guid Id  { get; } = Guid.NewGuid();
        /// <summary>
        /// FileModel.TriggerPageUpdates increments this value; the number carries no page data, and
        /// only the change matters.
        /// </summary>
        public int Version 
        {
            get => _version;
            set => this.RaiseAndSetIfChanged(ref _version, value);
        }
        public int FoldOutVersion
        {
            get => _foldOutVersion;
            set => this.RaiseAndSetIfChanged(ref _foldOutVersion, value);
        }
        public bool IsSelected 
        { 
            get => _isSelected; 
            set => this.RaiseAndSetIfChanged (ref _isSelected, value); 
        }

        public FoldOutPageType FoldOutPageType
        {
            get => _foldOutPageType;
            set => this.RaiseAndSetIfChanged(ref _foldOutPageType, value);
        }

        private double _width;
        public double Width
        {
            get => _width;
            set => this.RaiseAndSetIfChanged(ref _width, value);
        }
        private double _height;
        public double Height
        {
            get => _height;
            set => this.RaiseAndSetIfChanged (ref _height, value);
        }

        int _version = 0;
        int _foldOutVersion = 0;
        bool _isSelected = false;
        /// <summary>
        /// Pages start with no fold-out, so they are left out of FileModel.FoldOutPageModels until
        /// a type is set.
        /// </summary>
        FoldOutPageType _foldOutPageType = FoldOutPageType.None;
    }

}
