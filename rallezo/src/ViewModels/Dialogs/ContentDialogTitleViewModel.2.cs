/*
 * Holds the title, icon name, icon brush and icon visibility for a content dialog header. Each
 * setter raises a ReactiveUI change notification when it is given a different value.
 */
using Avalonia.Media;
using ReactiveUI;

namespace rallezo.ViewModels.Dialogs
{
    public class ContentDialogTitleViewModel : ViewModelBase
    {
        private string _title = "";
        private string _icon = "mdi-alert-circle";
        private SolidColorBrush _iconColor = new SolidColorBrush(Colors.Black);
        /// <summary>
        /// False by default, so the icon stays hidden until a caller sets it, even though an icon
        /// name and a black brush are already preset.
        /// </summary>
        private bool _showIcon;

        public string Title
        {
            get => _title;
            set => this.RaiseAndSetIfChanged(ref _title, value);
        }

        public string Icon
        {
            get => _icon;
            set => this.RaiseAndSetIfChanged(ref _icon, value);
        }

        public SolidColorBrush IconColor
        {
            get => _iconColor;
            set => this.RaiseAndSetIfChanged(ref _iconColor, value);
        }

        public bool ShowIcon
        {
            get => _showIcon;
            set => this.RaiseAndSetIfChanged(ref _showIcon, value);
        }
    }
}
