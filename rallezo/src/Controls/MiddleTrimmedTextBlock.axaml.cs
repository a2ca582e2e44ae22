/*
 * Shows FullText in the inherited Text property, shortened around a middle ellipsis when it is
 * wider than the control's laid-out width plus KeepFromEnd. Changes to FullText, Bounds or
 * KeepFromEnd, and arrange passes at a new width, rerun UpdateDisplayText, which hands the string and width
 * budget to SetMaxDisplayWidth. That method writes candidate strings into Text and measures each
 * one through MeasureOverride until it finds the longest one that fits. Text is therefore
 * overwritten by the control itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media;

namespace rallezo.Controls
{
    /// <summary>
    /// A TextBlock that trims text by removing characters from the middle,
    /// binary-searching for the maximum text that fits within the available width.
    /// Useful for file paths where both the beginning and end are meaningful.
    /// </summary>
    public class MiddleTrimmedTextBlock : TextBlock
    {
        /// <summary>
        /// Source string; Text only ever holds this value or a middle-trimmed copy of it.
        /// </summary>
        public static readonly StyledProperty<string?> FullTextProperty =
            AvaloniaProperty.Register<MiddleTrimmedTextBlock, string?>(nameof(FullText));

        public string? FullText
        {
            get => GetValue(FullTextProperty);
            set => SetValue(FullTextProperty, value);
        }

        /// <summary>
        /// Extra width added to the available width when trimming.
        /// Default is 0.
        /// </summary>
        public static readonly StyledProperty<double> KeepFromEndProperty =
            AvaloniaProperty.Register<MiddleTrimmedTextBlock, double>(nameof(KeepFromEnd));

        public double KeepFromEnd
        {
            get => GetValue(KeepFromEndProperty);
            set => SetValue(KeepFromEndProperty, value);
        }

        /// <summary>
        /// Text itself is not in this list, so the candidate strings written during the search do
        /// not restart it.
        /// </summary>
        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            if (change.Property == FullTextProperty)
            {
                UpdateDisplayText();
            }
            else if (change.Property == BoundsProperty || change.Property == KeepFromEndProperty)
            {
                UpdateDisplayText();
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return base.MeasureOverride(availableSize);
        }

        private double _lastArrangeWidth = double.NaN;

        protected override Size ArrangeOverride(Size finalSize)
        {
            var result = base.ArrangeOverride(finalSize);
            // Recomputes on arrange passes whose width differs from the previous one, in addition
            // to changes of the watched properties.
            if (finalSize.Width != _lastArrangeWidth)
            {
                _lastArrangeWidth = finalSize.Width;
                UpdateDisplayText();
            }
            return result;
        }

        private void UpdateDisplayText()
        {
            var fullText = FullText;
            // Null or empty text is copied through unchanged, since there is nothing to trim.
            if (string.IsNullOrEmpty(fullText))
            {
                Text = fullText;
                return;
            }

            // Before the first layout Bounds.Width is 0, which maps to infinity and so shows the
            // untrimmed text.
            var availableWidth = Bounds.Width > 0 ? Bounds.Width : double.PositiveInfinity;

            if (double.IsInfinity(availableWidth) || availableWidth <= 0)
            {
                Text = fullText;
                return;
            }

            // KeepFromEnd widens the budget; at its default of 0 the budget is exactly the
            // control's width.
            SetMaxDisplayWidth(fullText, availableWidth + KeepFromEnd);
        }

        private void SetMaxDisplayWidth(string fullText, double maxWidth)
        {
            // If full text fits, use it
            Text = fullText;
            var sz = MeasureOverride(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Strings of two characters or fewer are never trimmed, even when they are too wide.
            if (sz.Width <= maxWidth || fullText.Length <= 2)
                return;

            // Binary search for the largest number of visible characters
            // that fit when trimmed from the middle
            int lo = 0;
            // Upper bound for visible characters is one less than the length, since the full text
            // did not fit: 11 characters give hi = 10.
            int hi = fullText.Length - 1;

            while (lo < hi)
            {
                // Rounding mid up keeps the loop moving when hi = lo + 1. With lo = 0 and hi = 6,
                // mid = 3 and the candidate is 1 leading and 2 trailing characters around the
                // ellipsis; if it fits, lo becomes 3, otherwise hi becomes 2.
                int mid = (lo + hi + 1) / 2;
                var candidate = TrimMiddle(fullText, mid);
                Text = candidate;
                sz = MeasureOverride(new Size(double.PositiveInfinity, double.PositiveInfinity));

                if (sz.Width <= maxWidth)
                    lo = mid;
                else
                    hi = mid - 1;
            }

            // lo = 0 means not even one character plus the ellipsis fit, so the full text is
            // restored rather than showing a lone ellipsis.
            if (lo > 0)
            {
                Text = TrimMiddle(fullText, lo);
            }
            else
            {
                Text = fullText;
            }
        }

        private static string TrimMiddle(string text, int visibleChars)
        {
            if (visibleChars >= text.Length)
                return text;

            // The extra character of an odd count goes to the end: 5 visible gives 2 from the
            // start and 3 from the end.
            int left = visibleChars / 2;
            int right = visibleChars - left;
            return text[..left] + "…" + text[^right..];
        }
    }
}
