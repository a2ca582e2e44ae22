/*
 * Keeps a zoom factor, where 1.0 is 100%, and lets the template's buttons, slider and menu change
 * it. Each part writes ZoomPercentage, and every change flows back through ShowZoom to the slider
 * position and the level label. Fit menu items only raise FitRequested, and FitMatrix then turns a
 * fit choice and the view and page sizes into a transform. MeasureOverride hides the slider first
 * and then the level button when the content is too wide.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace rallezo.Controls
{
    public partial class ZoomControl : TemplatedControl
    {
        private Button _zoomInButton;
        private Button _zoomOutButton;
        private Slider _zoomSlider;
        private Button _zoomLevelButton;
        private bool _updatingSlider;

        /// <summary>
        /// Smallest zoom the control allows; the largest is 8.0.
        /// </summary>
        public const double MinimumZoom = 0.2;

        /// <summary>
        /// Distance either side of the slider's middle that snaps to exactly 100%.
        /// </summary>
        private const double SnapDistance = 0.02;

        /// <summary>
        /// Coercion clamps every value, including values from a two-way binding, to between
        /// MinimumZoom and 8.0.
        /// </summary>
        public static readonly StyledProperty<double> ZoomPercentageProperty =
            AvaloniaProperty.Register<ZoomControl, double>(
                nameof(ZoomPercentage),
                defaultValue: 1.0,
                defaultBindingMode: BindingMode.TwoWay,
                coerce: (_, value) => Math.Clamp(value, MinimumZoom, 8.0));

        private static readonly IReadOnlyList<double> Steps =
            [MinimumZoom, 0.25, 0.33, 0.5, 0.67, 0.75, 1.0, 1.25, 1.5, 2.0, 3.0, 4.0, 5.0, 6.0, 8.0];

        public double ZoomPercentage
        {
            get => GetValue(ZoomPercentageProperty);
            set => SetValue(ZoomPercentageProperty, value);
        }

        public event Action<ZoomFit> FitRequested;

        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);

            // Handlers on the previous template's parts are removed first, so applying a new
            // template does not leave duplicate subscriptions.
            if (_zoomInButton is not null) _zoomInButton.Click -= ZoomInButton_Click;
            if (_zoomOutButton is not null) _zoomOutButton.Click -= ZoomOutButton_Click;
            if (_zoomSlider is not null) _zoomSlider.ValueChanged -= ZoomSlider_ValueChanged;

            _zoomInButton = e.NameScope.Find<Button>("PART_ZoomInButton");
            _zoomOutButton = e.NameScope.Find<Button>("PART_ZoomOutButton");
            _zoomSlider = e.NameScope.Find<Slider>("PART_ZoomSlider");
            _zoomLevelButton = e.NameScope.Find<Button>("PART_ZoomLevelButton");

            if (_zoomInButton is not null) _zoomInButton.Click += ZoomInButton_Click;
            if (_zoomOutButton is not null) _zoomOutButton.Click += ZoomOutButton_Click;
            if (_zoomSlider is not null) _zoomSlider.ValueChanged += ZoomSlider_ValueChanged;
            if (_zoomLevelButton?.Flyout is MenuFlyout menu)
                foreach (var item in menu.Items.OfType<MenuItem>())
                    item.Click += ZoomLevelItem_Click;

            ShowZoom();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == ZoomPercentageProperty) ShowZoom();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            double Needed()
            {
                // Measuring with unlimited width gives the full natural width of the content,
                // which is then compared with the space on offer.
                var contents = (Layoutable)VisualChildren[0];
                contents.Measure(new(double.PositiveInfinity, availableSize.Height));
                return contents.DesiredSize.Width;
            }

            if (_zoomSlider is null || _zoomLevelButton is null) return base.MeasureOverride(availableSize);
            // Both parts are shown again on every pass, so they come back once the control has
            // room.
            _zoomSlider.IsVisible = _zoomLevelButton.IsVisible = true;

            if (VisualChildren.Count > 0 && Needed() > availableSize.Width)
            {
                _zoomSlider.IsVisible = false;
                if (Needed() > availableSize.Width) _zoomLevelButton.IsVisible = false;
            }

            return base.MeasureOverride(availableSize);
        }

        private void ShowZoom()
        {
            if (_zoomSlider is not null)
            {
                // The flag stops the slider's ValueChanged from writing back ZoomAt's rounded or
                // snapped value; without it, a zoom of 1.03 would turn into 1.0.
                _updatingSlider = true;
                _zoomSlider.Value = SliderPosition(ZoomPercentage);
                _updatingSlider = false;
            }

            if (_zoomLevelButton is not null) _zoomLevelButton.Content = Percentage(ZoomPercentage);
        }

        private void ZoomInButton_Click(object sender, RoutedEventArgs e) => ZoomPercentage = NextStep(ZoomPercentage);
        private void ZoomOutButton_Click(object sender, RoutedEventArgs e) => ZoomPercentage = PreviousStep(ZoomPercentage);
        private void ZoomSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (!_updatingSlider) ZoomPercentage = ZoomAt(e.NewValue);
        }

        private void ZoomLevelItem_Click(object sender, RoutedEventArgs e)
        {
            switch ((sender as MenuItem)?.Tag)
            {
                case ZoomFit fit:
                    // A fit needs the view and page sizes, so the control raises the event and
                    // does not change the zoom itself.
                    FitRequested?.Invoke(fit);
                    break;
                // Tags are parsed with the invariant culture, so "1.5" gives 150% in any locale,
                // and coercion then clamps the value.
                case string tag when double.TryParse(tag, NumberStyles.Float, CultureInfo.InvariantCulture, out var value):
                    ZoomPercentage = value;
                    break;
            }
        }

        public static string Percentage(double zoom) => $"{Math.Round(zoom * 100.0):0}%";
        /// <summary>
        /// The 0.001 tolerance makes a value next to a step move past it, so 1.0 gives 1.25; at 8.0
        /// no step is larger and 8.0 is returned.
        /// </summary>
        public static double NextStep(double zoom) => Steps.FirstOrDefault(step => step > zoom + 0.001, 8.0);
        public static double PreviousStep(double zoom) => Steps.LastOrDefault(step => step < zoom - 0.001, MinimumZoom);

        /// <summary>
        /// The slider runs from 0 to 1. The lower half is linear from MinimumZoom, and the upper
        /// half is linear from 1.0 to 8.0: 0.75 gives 1 + 7 × 0.25 / 0.5 = 4.5. Positions within
        /// SnapDistance of the middle give exactly 100%.
        /// </summary>
        public static double ZoomAt(double position)
        {
            if (Math.Abs(position - 0.5) <= SnapDistance) return 1.0;

            return Math.Round(position switch
            {
                < 0.5 => MinimumZoom + 0.8 * position / 0.5,
                _ => 1.0 + 7.0 * (position - 0.5) / 0.5
            }, 2);
        }

        /// <summary>
        /// This is the inverse of ZoomAt without snapping or rounding, so 4.5 gives 0.5 + 0.5 × 3.5
        /// / 7 = 0.75.
        /// </summary>
        public static double SliderPosition(double zoom) => zoom switch
        {
            <= 1.0 => 0.5 * (zoom - MinimumZoom) / 0.8,
            _ => 0.5 + 0.5 * (zoom - 1.0) / 7.0
        };

        public static Matrix FitMatrix(ZoomFit fit, Size viewSize, Size pageSize, double margin = 16.0)
        {
            // A page with no size, or a view no larger than the margins, gives no transform.
            if (pageSize.Width <= 0.0 || pageSize.Height <= 0.0 || viewSize.Width <= 2 * margin || viewSize.Height <= 2 * margin) return Matrix.Identity;
            var width = (viewSize.Width - 2 * margin) / pageSize.Width;
            // For a 1000×800 view, a 500×1000 page and margin 16, the width ratio is 968/500 =
            // 1.936 and the height ratio is 768/1000 = 0.768. A width fit uses 1.936, and any
            // other fit uses the smaller value, 0.768.
            var scale = Math.Clamp(fit == ZoomFit.Width ? width : Math.Min(width, (viewSize.Height - 2 * margin) / pageSize.Height), MinimumZoom, 8.0);
            var x = (viewSize.Width - pageSize.Width * scale) / 2.0;
            // A page fit is centred on both axes, giving x = 308 and y = 16 in the example. A
            // width fit sits at the top margin and scrolls vertically.
            var y = fit == ZoomFit.Width ? margin : (viewSize.Height - pageSize.Height * scale) / 2.0;
            return Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(x, y);
        }
    }
}
