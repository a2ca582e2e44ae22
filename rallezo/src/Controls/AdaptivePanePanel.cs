/*
 * Lays out two or three child panes in one row and picks a mode from the width it gets: Wide,
 * Intermediate, Narrow or Compact for three panes, and Wide or Compact for two. Measure and
 * arrange both call ApplyLayoutMode first. It sets the shared _layoutMode field, drives each
 * pane's visibility, updates the read-only switch flags and tells TogglePaneCommand whether it may
 * run. The sizing helpers then read _layoutMode and ActivePane to give each visible pane its
 * slice. A private Thumb child serves as a divider between two panes in Wide mode, and its drag
 * events rewrite SplitRatio, which triggers a fresh layout pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ReactiveUI;

namespace rallezo.Controls;

public partial class AdaptivePanePanel : Panel
{
    /// <summary>
    /// Starts false, so the command stays disabled until the first layout pass has chosen a mode.
    /// ApplyLayoutMode then pushes true for every mode except Wide.
    /// </summary>
    private readonly BehaviorSubject<bool> _canTogglePane = new(false);

    private enum LayoutMode
    {
        Wide,
        Intermediate,
        Narrow,
        Compact
    }

    /// <summary>
    /// The mode the last layout pass chose; the sizing helpers read it.
    /// </summary>
    private LayoutMode _layoutMode = LayoutMode.Wide;

    private readonly AdaptivePaneSplitter _splitter;

    /// <summary>
    /// Shows the next pane while not all of them fit; disabled in Wide mode.
    /// </summary>
    public ReactiveCommand<Unit, Unit> TogglePaneCommand { get; }

    public AdaptivePanePanel()
    {
        ClipToBounds = true;

        // ApplyLayoutMode pushes a value on every measure and arrange, so DistinctUntilChanged
        // keeps CanExecute from re-firing when nothing changed.
        TogglePaneCommand = ReactiveCommand.Create(
            TogglePane,
            _canTogglePane.DistinctUntilChanged());

        // The splitter is created once and stays a child even with three panes. GetPaneChildren
        // filters it out, so pane indices and counts never include it.
        _splitter = new AdaptivePaneSplitter
        {
            IsHitTestVisible = true
        };
        _splitter.DragDelta += Splitter_DragDelta;
        Children.Add(_splitter);
        // The maximum ZIndex keeps the divider above the panes, because its hit strip is wider
        // than the gap and overlaps the rectangles of both neighbours.
        _splitter.ZIndex = int.MaxValue;
    }

    /// <summary>
    /// A width strictly above a breakpoint selects the wider mode. With the defaults 992, 768 and
    /// 560, three panes at 1000 get Wide, at 800 Intermediate, at 600 Narrow and at 560 Compact.
    /// </summary>
    public double WideBreakpoint
    {
        get => GetValue(WideBreakpointProperty);
        set => SetValue(WideBreakpointProperty, value);
    }

    public double NarrowBreakpoint
    {
        get => GetValue(NarrowBreakpointProperty);
        set => SetValue(NarrowBreakpointProperty, value);
    }

    /// <summary>
    /// This is the only breakpoint two panes use: above it both panes show side by side, otherwise
    /// only one does.
    /// </summary>
    public double CompactBreakpoint
    {
        get => GetValue(CompactBreakpointProperty);
        set => SetValue(CompactBreakpointProperty, value);
    }

    /// <summary>
    /// Picks the pane shown when space is short. The helpers read any value other than 1 or 2 as 0,
    /// and Narrow mode only tells 2 apart from everything else.
    /// </summary>
    public int ActivePane
    {
        get => GetValue(ActivePaneProperty);
        set => SetValue(ActivePaneProperty, value);
    }

    /// <summary>
    /// In Wide mode with three panes, widths follow these ratios: the defaults 3:3:6 over 1200 give
    /// 300, 300 and 600.
    /// </summary>
    public double FirstPaneRatio
    {
        get => GetValue(FirstPaneRatioProperty);
        set => SetValue(FirstPaneRatioProperty, value);
    }

    public double SecondPaneRatio
    {
        get => GetValue(SecondPaneRatioProperty);
        set => SetValue(SecondPaneRatioProperty, value);
    }

    public double ThirdPaneRatio
    {
        get => GetValue(ThirdPaneRatioProperty);
        set => SetValue(ThirdPaneRatioProperty, value);
    }

    /// <summary>
    /// In Intermediate mode, the leading slot (pane 0 or 1) gets leading/(leading+trailing) of the
    /// width and the third pane gets the rest. The defaults 1:2 over 900 give 300 and 600.
    /// </summary>
    public double IntermediateLeadingPaneRatio
    {
        get => GetValue(IntermediateLeadingPaneRatioProperty);
        set => SetValue(IntermediateLeadingPaneRatioProperty, value);
    }

    public double IntermediateTrailingPaneRatio
    {
        get => GetValue(IntermediateTrailingPaneRatioProperty);
        set => SetValue(IntermediateTrailingPaneRatioProperty, value);
    }

    public bool IsSplitResizeEnabled
    {
        get => GetValue(IsSplitResizeEnabledProperty);
        set => SetValue(IsSplitResizeEnabledProperty, value);
    }

    /// <summary>
    /// Fraction of the width left after the divider gap that goes to the first pane. It is clamped
    /// when used, not when set, so a stored value may lie outside the range the layout honours.
    /// </summary>
    public double SplitRatio
    {
        get => GetValue(SplitRatioProperty);
        set => SetValue(SplitRatioProperty, value);
    }

    /// <summary>
    /// Applies only while the divider is active, and is capped at half the pane space so both
    /// minimums can always fit.
    /// </summary>
    public double MinimumPaneWidth
    {
        get => GetValue(MinimumPaneWidthProperty);
        set => SetValue(MinimumPaneWidthProperty, value);
    }

    /// <summary>
    /// Width of the visible gap between the two panes; negative values count as zero.
    /// </summary>
    public double SplitterWidth
    {
        get => GetValue(SplitterWidthProperty);
        set => SetValue(SplitterWidthProperty, value);
    }

    /// <summary>
    /// Width of the draggable strip centred on the gap; it never ends up narrower than the gap
    /// itself.
    /// </summary>
    public double SplitterHitWidth
    {
        get => GetValue(SplitterHitWidthProperty);
        set => SetValue(SplitterHitWidthProperty, value);
    }

    /// <summary>
    /// The three switch flags have private setters and are recomputed on every layout pass; all of
    /// them are false in Wide mode.
    /// </summary>
    public bool ShowFirstSwitch
    {
        get => GetValue(ShowFirstSwitchProperty);
        private set => SetValue(ShowFirstSwitchProperty, value);
    }

    public bool ShowSecondSwitch
    {
        get => GetValue(ShowSecondSwitchProperty);
        private set => SetValue(ShowSecondSwitchProperty, value);
    }

    public bool ShowThirdSwitch
    {
        get => GetValue(ShowThirdSwitchProperty);
        private set => SetValue(ShowThirdSwitchProperty, value);
    }

    public static readonly StyledProperty<double> WideBreakpointProperty =
        AvaloniaProperty.Register<AdaptivePanePanel, double>(nameof(WideBreakpoint), 992);

    public static readonly StyledProperty<double> NarrowBreakpointProperty =
        AvaloniaProperty.Register<AdaptivePanePanel, double>(nameof(NarrowBreakpoint), 768);

    public static readonly StyledProperty<double> CompactBreakpointProperty =
        AvaloniaProperty.Register<AdaptivePanePanel, double>(nameof(CompactBreakpoint), 560);

    public static readonly StyledProperty<int> ActivePaneProperty =
        AvaloniaProperty.Register<AdaptivePanePanel, int>(nameof(ActivePane), 0);

    public static readonly StyledProperty<double> FirstPaneRatioProperty =
        AvaloniaProperty.Register<AdaptivePanePanel, double>(nameof(FirstPaneRatio), 3);

    public static readonly StyledProperty<double> SecondPaneRatioProperty =
        AvaloniaProperty.Register<AdaptivePanePanel, double>(nameof(SecondPaneRatio), 3);

    public static readonly StyledProperty<double> ThirdPaneRatioProperty =
        AvaloniaProperty.Register<AdaptivePanePanel, double>(nameof(ThirdPaneRatio), 6);

    public static readonly StyledProperty<double> IntermediateLeadingPaneRatioProperty =
        AvaloniaProperty.Register<AdaptivePanePanel, double>(nameof(IntermediateLeadingPaneRatio), 1);

    public static readonly StyledProperty<double> IntermediateTrailingPaneRatioProperty =
        AvaloniaProperty.Register<AdaptivePanePanel, double>(nameof(IntermediateTrailingPaneRatio), 2);

    /// <summary>
    /// Off by default, so two panes split evenly with no gap unless a caller enables resizing.
    /// </summary>
    public static readonly StyledProperty<bool> IsSplitResizeEnabledProperty =
        AvaloniaProperty.Register<AdaptivePanePanel, bool>(nameof(IsSplitResizeEnabled));

    public static readonly StyledProperty<double> SplitRatioProperty =
        AvaloniaProperty.Register<AdaptivePanePanel, double>(nameof(SplitRatio), 0.5);

    public static readonly StyledProperty<double> MinimumPaneWidthProperty =
        AvaloniaProperty.Register<AdaptivePanePanel, double>(nameof(MinimumPaneWidth), 200);

    public static readonly StyledProperty<double> SplitterWidthProperty =
        AvaloniaProperty.Register<AdaptivePanePanel, double>(nameof(SplitterWidth), 5);

    public static readonly StyledProperty<double> SplitterHitWidthProperty =
        AvaloniaProperty.Register<AdaptivePanePanel, double>(nameof(SplitterHitWidth), 16);

    public static readonly StyledProperty<bool> ShowFirstSwitchProperty =
        AvaloniaProperty.Register<AdaptivePanePanel, bool>(nameof(ShowFirstSwitch));

    public static readonly StyledProperty<bool> ShowSecondSwitchProperty =
        AvaloniaProperty.Register<AdaptivePanePanel, bool>(nameof(ShowSecondSwitch));

    public static readonly StyledProperty<bool> ShowThirdSwitchProperty =
        AvaloniaProperty.Register<AdaptivePanePanel, bool>(nameof(ShowThirdSwitch));

    /// <summary>
    /// Any change to these properties invalidates measure, which reruns ApplyLayoutMode. The switch
    /// flags are left out because the panel writes them itself during layout.
    /// </summary>
    static AdaptivePanePanel()
    {
        AffectsMeasure<AdaptivePanePanel>(
            WideBreakpointProperty,
            NarrowBreakpointProperty,
            CompactBreakpointProperty,
            ActivePaneProperty,
            FirstPaneRatioProperty,
            SecondPaneRatioProperty,
            ThirdPaneRatioProperty,
            IntermediateLeadingPaneRatioProperty,
            IntermediateTrailingPaneRatioProperty,
            IsSplitResizeEnabledProperty,
            SplitRatioProperty,
            MinimumPaneWidthProperty,
            SplitterWidthProperty,
            SplitterHitWidthProperty);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var panes = GetPaneChildren();
        // Throws when there are fewer than two or more than three panes; the splitter is not
        // counted.
        ValidateChildCount(panes.Count);

        // Infinite or NaN sizes fall back to the current Bounds. Under an unbounded parent the
        // mode therefore follows the last arranged size, which is 0 (Compact) before the first
        // arrange.
        var availableWidth = GetUsableWidth(availableSize.Width);
        var availableHeight = GetUsableHeight(availableSize.Height);
        // Must run before the children are measured, because it sets the visibility and
        // _layoutMode that the loop and GetChildAvailableSize read.
        ApplyLayoutMode(availableWidth, panes.Count);

        double minimumPaneWidth = 0;
        double minimumHeight = 0;

        for (var i = 0; i < panes.Count; i++)
        {
            var pane = panes[i];
            // Hidden panes are not measured, so they add nothing to the desired size.
            if (!pane.IsVisible)
            {
                continue;
            }

            var childAvailableSize = GetChildAvailableSize(
                i,
                panes.Count,
                availableWidth,
                availableHeight);

            pane.Measure(childAvailableSize);
            // Takes the widest single pane rather than the sum; this matters only when the width
            // is unbounded.
            minimumPaneWidth = Math.Max(minimumPaneWidth, pane.DesiredSize.Width);
            minimumHeight = Math.Max(minimumHeight, pane.DesiredSize.Height);
        }

        if (_splitter.IsVisible)
        {
            _splitter.Measure(new Size(GetEffectiveSplitterHitWidth(), Math.Max(0, availableHeight)));
            minimumHeight = Math.Max(minimumHeight, _splitter.DesiredSize.Height);
        }

        // A finite available size is claimed in full, so the panel always fills its slot whatever
        // its panes want.
        var measuredWidth = double.IsInfinity(availableSize.Width)
            ? minimumPaneWidth
            : availableSize.Width;

        var measuredHeight = double.IsInfinity(availableSize.Height)
            ? minimumHeight
            : availableSize.Height;

        return new Size(measuredWidth, measuredHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var panes = GetPaneChildren();
        ValidateChildCount(panes.Count);

        // The mode is recomputed from the final width, which can differ from the measured one when
        // measure was unbounded.
        ApplyLayoutMode(finalSize.Width, panes.Count);

        // Validation leaves only 2 or 3 panes, so every other case here is the three-pane layout.
        if (panes.Count == 2)
        {
            ArrangeTwoPaneLayout(finalSize, panes);
            return finalSize;
        }

        ArrangeThreePaneLayout(finalSize, panes);
        return finalSize;
    }

    private Size GetChildAvailableSize(
        int index,
        int paneCount,
        double availableWidth,
        double availableHeight)
    {
        // Mirrors the widths arrange will use, so each pane is measured at the slot width it will
        // actually get.
        var width = availableWidth;

        if (paneCount == 2)
        {
            // Outside Wide mode only one of the two panes is visible, and it keeps the full width.
            if (_layoutMode == LayoutMode.Wide)
            {
                var widths = GetTwoPaneWidths(availableWidth, paneCount);
                width = index == 0 ? widths.FirstPaneWidth : widths.SecondPaneWidth;
            }

            return new Size(Math.Max(0, width), Math.Max(0, availableHeight));
        }

        switch (_layoutMode)
        {
            case LayoutMode.Wide:
                var totalRatio = FirstPaneRatio + SecondPaneRatio + ThirdPaneRatio;
                width = index switch
                {
                    0 => availableWidth * (FirstPaneRatio / totalRatio),
                    1 => availableWidth * (SecondPaneRatio / totalRatio),
                    2 => availableWidth * (ThirdPaneRatio / totalRatio),
                    _ => availableWidth
                };
                break;

            case LayoutMode.Intermediate:
                var intermediateTotalRatio = IntermediateLeadingPaneRatio + IntermediateTrailingPaneRatio;
                var leadingWidth = availableWidth * (IntermediateLeadingPaneRatio / intermediateTotalRatio);
                var trailingWidth = availableWidth - leadingWidth;
                // Panes 0 and 1 share the leading slot, but only one of them is visible at a time.
                width = index == 2 ? trailingWidth : leadingWidth;
                break;

            case LayoutMode.Narrow:
                // When ActivePane is 2, the third pane takes the whole width; otherwise the first
                // two split it in half and the third is hidden.
                width = ActivePane == 2 ? availableWidth : availableWidth / 2;
                break;

            case LayoutMode.Compact:
                width = availableWidth;
                break;
        }

        return new Size(Math.Max(0, width), Math.Max(0, availableHeight));
    }

    private void ArrangeTwoPaneLayout(Size finalSize, IReadOnlyList<Control> panes)
    {
        var first = panes[0];
        var second = panes[1];

        if (_layoutMode == LayoutMode.Wide)
        {
            // Without an active divider this returns equal halves with a zero-width gap, so no
            // splitter is placed.
            var widths = GetTwoPaneWidths(finalSize.Width, panes.Count);
            Arrange(first, new Rect(0, 0, widths.FirstPaneWidth, finalSize.Height));

            if (widths.SplitterWidth > 0)
            {
                var hitWidth = Math.Min(GetEffectiveSplitterHitWidth(), finalSize.Width);
                // Centres the hit strip on the gap and keeps it inside the panel. With a first
                // pane of 400, a gap of 5 and a hit width of 16, the centre is 402.5 and the strip
                // spans 394.5 to 410.5.
                var splitterCenter = widths.FirstPaneWidth + widths.SplitterWidth / 2;
                var hitLeft = Math.Clamp(
                    splitterCenter - hitWidth / 2,
                    0,
                    Math.Max(0, finalSize.Width - hitWidth));

                _splitter.Arrange(new Rect(hitLeft, 0, hitWidth, finalSize.Height));
            }

            // The second pane starts after the gap, so the gap itself shows only the splitter.
            Arrange(
                second,
                new Rect(
                    widths.FirstPaneWidth + widths.SplitterWidth,
                    0,
                    widths.SecondPaneWidth,
                    finalSize.Height));
            return;
        }

        // In Compact mode, ActivePane 1 shows the second pane and any other value shows the first.
        if (GetTwoPaneActivePane() == 1)
        {
            Arrange(second, new Rect(finalSize));
        }
        else
        {
            Arrange(first, new Rect(finalSize));
        }
    }

    private void ArrangeThreePaneLayout(Size finalSize, IReadOnlyList<Control> panes)
    {
        var first = panes[0];
        var second = panes[1];
        var third = panes[2];

        switch (_layoutMode)
        {
            case LayoutMode.Wide:
                ArrangeThreeWide(finalSize, first, second, third);
                break;

            case LayoutMode.Intermediate:
                ArrangeThreeIntermediate(finalSize, first, second, third);
                break;

            case LayoutMode.Narrow:
                ArrangeThreeNarrow(finalSize, first, second, third);
                break;

            case LayoutMode.Compact:
                ArrangeThreeCompact(finalSize, first, second, third);
                break;
        }
    }

    private void ArrangeThreeWide(Size finalSize, Control first, Control second, Control third)
    {
        var totalRatio = FirstPaneRatio + SecondPaneRatio + ThirdPaneRatio;
        var firstWidth = finalSize.Width * (FirstPaneRatio / totalRatio);
        var secondWidth = finalSize.Width * (SecondPaneRatio / totalRatio);
        // The third pane takes the remainder, so the three widths always add up to exactly the
        // final width.
        var thirdWidth = finalSize.Width - firstWidth - secondWidth;

        Arrange(first, new Rect(0, 0, firstWidth, finalSize.Height));
        Arrange(second, new Rect(firstWidth, 0, secondWidth, finalSize.Height));
        Arrange(third, new Rect(firstWidth + secondWidth, 0, thirdWidth, finalSize.Height));
    }

    private void ArrangeThreeIntermediate(Size finalSize, Control first, Control second, Control third)
    {
        var totalRatio = IntermediateLeadingPaneRatio + IntermediateTrailingPaneRatio;
        var leadingWidth = finalSize.Width * (IntermediateLeadingPaneRatio / totalRatio);
        var trailingWidth = finalSize.Width - leadingWidth;

        // The first and second panes take turns in the leading slot, and the third pane always
        // sits on the right.
        if (GetIntermediateActivePane() == 1)
        {
            Arrange(second, new Rect(0, 0, leadingWidth, finalSize.Height));
        }
        else
        {
            Arrange(first, new Rect(0, 0, leadingWidth, finalSize.Height));
        }

        Arrange(third, new Rect(leadingWidth, 0, trailingWidth, finalSize.Height));
    }

    private void ArrangeThreeNarrow(Size finalSize, Control first, Control second, Control third)
    {
        if (ActivePane == 2)
        {
            Arrange(third, new Rect(finalSize));
            return;
        }

        // The first two panes split the width evenly: 700 gives 350 each.
        var paneWidth = finalSize.Width / 2;
        Arrange(first, new Rect(0, 0, paneWidth, finalSize.Height));
        Arrange(second, new Rect(paneWidth, 0, paneWidth, finalSize.Height));
    }

    private void ArrangeThreeCompact(Size finalSize, Control first, Control second, Control third)
    {
        // Shows exactly one pane at full size, chosen by the normalised ActivePane.
        switch (GetCompactActivePane())
        {
            case 1:
                Arrange(second, new Rect(finalSize));
                break;
            case 2:
                Arrange(third, new Rect(finalSize));
                break;
            default:
                Arrange(first, new Rect(finalSize));
                break;
        }
    }

    private void ApplyLayoutMode(double width, int paneCount)
    {
        // For two panes, 561 gives Wide and 560 gives Compact under the default breakpoint.
        // Callers validate the count first, so the fallback arm is not reached from layout.
        _layoutMode = paneCount switch
        {
            2 => width > CompactBreakpoint
                ? LayoutMode.Wide
                : LayoutMode.Compact,
            3 => width > WideBreakpoint
                ? LayoutMode.Wide
                : width > NarrowBreakpoint
                    ? LayoutMode.Intermediate
                    : width > CompactBreakpoint
                        ? LayoutMode.Narrow
                        : LayoutMode.Compact,
            _ => LayoutMode.Wide
        };

        var panes = GetPaneChildren();

        // Visibility is controlled entirely here, so any IsVisible a caller sets on a pane is
        // overwritten on the next layout pass.
        for (var i = 0; i < panes.Count; i++)
        {
            var pane = panes[i];
            var isVisible = IsChildVisible(i, paneCount);
            if (pane.IsVisible != isVisible)
            {
                pane.IsVisible = isVisible;
            }
        }

        // Hiding the splitter also removes it from measure, and it is only arranged in Wide mode.
        var splitterIsVisible = IsSplitterActive(paneCount);
        if (_splitter.IsVisible != splitterIsVisible)
        {
            _splitter.IsVisible = splitterIsVisible;
        }

        ShowFirstSwitch = paneCount > 0 && ShouldShowSwitch(0, paneCount);
        ShowSecondSwitch = paneCount > 1 && ShouldShowSwitch(1, paneCount);
        ShowThirdSwitch = paneCount > 2 && ShouldShowSwitch(2, paneCount);
        // Cycling panes is allowed in every mode where at least one pane is hidden, that is,
        // everything except Wide.
        _canTogglePane.OnNext(_layoutMode != LayoutMode.Wide);
    }

    private bool IsChildVisible(int index, int paneCount)
    {
        if (paneCount == 2)
        {
            return _layoutMode == LayoutMode.Wide || index == GetTwoPaneActivePane();
        }

        // Intermediate shows the third pane plus one of the first two; Narrow shows either the
        // first pair or the third pane alone.
        return _layoutMode switch
        {
            LayoutMode.Wide => true,
            LayoutMode.Intermediate => index == 2 || index == GetIntermediateActivePane(),
            LayoutMode.Narrow => ActivePane == 2 ? index == 2 : index is 0 or 1,
            LayoutMode.Compact => index == GetCompactActivePane(),
            _ => false
        };
    }

    private bool ShouldShowSwitch(int index, int paneCount)
    {
        if (_layoutMode == LayoutMode.Wide)
        {
            return false;
        }

        if (paneCount == 2)
        {
            return index == GetTwoPaneActivePane();
        }

        // In Narrow mode, index 0 stands for the pair of first two panes, so only one switch is
        // flagged at a time.
        return _layoutMode switch
        {
            LayoutMode.Intermediate => index == GetIntermediateActivePane(),
            LayoutMode.Narrow => ActivePane == 2 ? index == 2 : index == 0,
            LayoutMode.Compact => index == GetCompactActivePane(),
            _ => false
        };
    }

    private bool IsSplitterActive(int paneCount)
    {
        // The divider exists only for exactly two panes in Wide mode, and only when resizing is
        // enabled.
        return IsSplitResizeEnabled &&
               paneCount == 2 &&
               _layoutMode == LayoutMode.Wide;
    }

    private TwoPaneWidths GetTwoPaneWidths(double totalWidth, int paneCount)
    {
        if (!IsSplitterActive(paneCount))
        {
            var halfWidth = Math.Max(0, totalWidth / 2);
            return new TwoPaneWidths(halfWidth, halfWidth, 0);
        }

        // Example: a total of 1005 with a gap of 5 leaves 1000. A minimum of 200 gives ratios 0.2
        // to 0.8, so a SplitRatio of 0.9 becomes 0.8, giving 800 and 200.
        var splitterWidth = Math.Min(GetEffectiveSplitterWidth(), Math.Max(0, totalWidth));
        var paneSpace = Math.Max(0, totalWidth - splitterWidth);
        if (paneSpace == 0)
        {
            return new TwoPaneWidths(0, 0, splitterWidth);
        }

        // When the space is small the cap forces equal halves: at 295 the minimum becomes 147.5
        // and both ratio bounds become 0.5.
        var minimumPaneWidth = Math.Min(Math.Max(0, MinimumPaneWidth), paneSpace / 2);
        var minimumRatio = minimumPaneWidth / paneSpace;
        var maximumRatio = 1 - minimumRatio;
        var splitRatio = Math.Clamp(SplitRatio, minimumRatio, maximumRatio);
        var firstPaneWidth = paneSpace * splitRatio;
        var secondPaneWidth = paneSpace - firstPaneWidth;

        return new TwoPaneWidths(firstPaneWidth, secondPaneWidth, splitterWidth);
    }

    private void Splitter_DragDelta(object? sender, VectorEventArgs e)
    {
        var paneCount = GetPaneChildren().Count;
        if (!IsSplitterActive(paneCount))
        {
            return;
        }

        var splitterWidth = GetEffectiveSplitterWidth();
        // Uses the arranged width of the panel and bails out when no pane space is left after the
        // gap.
        var paneSpace = Bounds.Width - splitterWidth;
        if (paneSpace <= 0)
        {
            return;
        }

        var widths = GetTwoPaneWidths(Bounds.Width, paneCount);
        var minimumPaneWidth = Math.Min(Math.Max(0, MinimumPaneWidth), paneSpace / 2);
        var minimumRatio = minimumPaneWidth / paneSpace;
        var maximumRatio = 1 - minimumRatio;
        // Adds the horizontal drag vector to the first pane's current width, then turns the result
        // back into a ratio of the pane space.
        var desiredFirstPaneWidth = widths.FirstPaneWidth + e.Vector.X;
        var desiredSplitRatio = desiredFirstPaneWidth / paneSpace;

        // The clamp keeps both panes at or above the minimum. Writing SplitRatio invalidates
        // measure, which moves the panes and the splitter.
        SplitRatio = Math.Clamp(desiredSplitRatio, minimumRatio, maximumRatio);
    }

    /// <summary>
    /// Maps every ActivePane value to 0 or 1, so stray values still show the first pane.
    /// </summary>
    private int GetTwoPaneActivePane() => ActivePane == 1 ? 1 : 0;

    private int GetIntermediateActivePane() => ActivePane == 1 ? 1 : 0;

    /// <summary>
    /// Anything outside 1 and 2, including negative numbers, falls back to the first pane.
    /// </summary>
    private int GetCompactActivePane() => ActivePane switch
    {
        1 => 1,
        2 => 2,
        _ => 0
    };

    private void TogglePane()
    {
        // Two panes just flip between 0 and 1, whatever mode they are in.
        if (GetPaneChildren().Count == 2)
        {
            ActivePane = GetTwoPaneActivePane() == 0 ? 1 : 0;
            return;
        }

        // Wide mode is not handled, so toggling there changes nothing; the command is disabled in
        // that mode anyway.
        switch (_layoutMode)
        {
            case LayoutMode.Intermediate:
                ActivePane = GetIntermediateActivePane() == 0 ? 1 : 0;
                break;

            case LayoutMode.Narrow:
                // Narrow mode flips between the first pair (0) and the third pane (2).
                ActivePane = ActivePane == 2 ? 0 : 2;
                break;

            case LayoutMode.Compact:
                // Compact mode cycles 0, 1, 2 and back to 0.
                ActivePane = GetCompactActivePane() switch
                {
                    0 => 1,
                    1 => 2,
                    _ => 0
                };
                break;
        }
    }

    private List<Control> GetPaneChildren()
    {
        // Keeps the order of Children, so the position of a child among the non-splitter children
        // is its pane index.
        return Children
            .Where(child => child != _splitter)
            .ToList();
    }

    private static void ValidateChildCount(int paneCount)
    {
        if (paneCount is < 2 or > 3)
        {
            throw new InvalidOperationException(
                "AdaptivePanePanel requires exactly two or three direct child controls.");
        }
    }

    private double GetEffectiveSplitterWidth() => Math.Max(0, SplitterWidth);

    /// <summary>
    /// The hit strip is at least as wide as the visible gap.
    /// </summary>
    private double GetEffectiveSplitterHitWidth() => Math.Max(GetEffectiveSplitterWidth(), SplitterHitWidth);

    private static void Arrange(Control control, Rect bounds)
    {
        // Hidden panes are skipped, so their last arranged bounds stay as they were.
        if (control.IsVisible)
        {
            control.Arrange(bounds);
        }
    }

    private double GetUsableWidth(double availableWidth)
    {
        // Falls back to the last arranged width, which is 0 before the first arrange.
        return double.IsInfinity(availableWidth) || double.IsNaN(availableWidth) ? Bounds.Width : availableWidth;
    }

    private double GetUsableHeight(double availableHeight)
    {
        return double.IsInfinity(availableHeight) || double.IsNaN(availableHeight) ? Bounds.Height : availableHeight;
    }

    /// <summary>
    /// Result of GetTwoPaneWidths: the two pane widths plus the gap between them.
    /// </summary>
    private readonly record struct TwoPaneWidths(double FirstPaneWidth, double SecondPaneWidth, double SplitterWidth);

    private sealed class AdaptivePaneSplitter : Thumb
    {
        private static readonly IBrush _fallbackSplitterBrush = new SolidColorBrush(Color.Parse("#d0d0d0"));
        /// <summary>
        /// An alpha of 1 out of 255 makes this fill practically invisible while still covering the
        /// full hit width.
        /// </summary>
        private static readonly IBrush _hitTestBrush = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            // Painting the whole bounds means the entire strip, not just the drawn line, takes
            // part in hit testing.
            context.FillRectangle(_hitTestBrush, new Rect(0, 0, Bounds.Width, Bounds.Height));

            // The visible line is at most 1 unit wide and is centred in the strip.
            var width = Math.Min(1, Bounds.Width);

            // Looks up the themed brush for the current theme variant, and falls back when the
            // resource is missing or is not a brush.
            var brush = this.TryFindResource(
                    "ListSplitterBrush",
                    ActualThemeVariant,
                    out var value)
                ? value as IBrush ?? _fallbackSplitterBrush
                : _fallbackSplitterBrush;

            context.FillRectangle(
                brush,
                new Rect((Bounds.Width - width) / 2, 0, width, Bounds.Height));
        }

        private void OnRenderStateChanged(object? sender, EventArgs e)
        {
            InvalidateVisual();
        }
    }
}
