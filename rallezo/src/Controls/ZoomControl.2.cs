/*
 * Templated zoom control that keeps ZoomPercentage in sync with optional template parts: zoom-in
 * and zoom-out buttons, a slider, a numeric box and a popup.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;

namespace rallezo.Controls;

public class ZoomControl : TemplatedControl
{
    private Button? _zoomInButton;
    private Button? _zoomOutButton;
    private Slider? _zoomSlider;
    private NumericUpDown? _zoomNumericUpDown;
    private Popup? _zoomPopup;
    /// <summary>
    /// The zoom is a factor, not a percent: 1.0 is the default and the CLR setter clamps to 0.2
    /// through 8.
    /// </summary>
    private static double _minZoom = 0.2;
    private static double _maxZoom = 8;
    private static double _defaultZoom = 1.0;
    public static readonly StyledProperty<double> ZoomPercentageProperty =
        AvaloniaProperty.Register<ZoomControl, double>(nameof(ZoomPercentage),
            defaultValue: _defaultZoom,
            defaultBindingMode: BindingMode.TwoWay);

    public double ZoomPercentage
    {
        get => GetValue(ZoomPercentageProperty);
        // Clamping happens only in this CLR setter; values written through SetValue or a binding
        // are stored as given.
        set => SetValue(ZoomPercentageProperty, Math.Clamp(value, _minZoom, _maxZoom));
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        _zoomInButton = e.NameScope.Find<Button>("PART_ZoomInButton");
        _zoomOutButton = e.NameScope.Find<Button>("PART_ZoomOutButton");
        _zoomSlider = e.NameScope.Find<Slider>("PART_ZoomSlider");
        _zoomNumericUpDown = e.NameScope.Find<NumericUpDown>("PART_ZoomNumericUpDown");
        _zoomPopup = e.NameScope.Find<Popup>("PART_ZoomPopup");

        // Handlers are attached only for the parts the template provides; any missing part is
        // skipped, and the other methods check for null before using it.
        if (_zoomInButton is { } b)
        {
            b.Click += ZoomInButton_Click;
        }

        if (_zoomOutButton is not null)
        {
            _zoomOutButton.Click += ZoomOutButton_Click;
        }

        if (_zoomSlider is { } s)
        {
            s.ValueChanged += ZoomSlider_ValueChanged;
        }

        if (_zoomNumericUpDown is not null)
        {
            _zoomNumericUpDown.ValueChanged += ZoomNumericUpDown_ValueChanged;
            // The box limits mirror the clamp range, and the 0.01 step matches the two-decimal
            // rounding of slider-derived zoom.
            _zoomNumericUpDown.Minimum = (decimal)_minZoom;
            _zoomNumericUpDown.Maximum = (decimal)_maxZoom;
            _zoomNumericUpDown.Increment = .01M;
        }

        UpdateSliderAndNumericUpDown();
    }

    private void ZoomInButton_Click(object? sender, RoutedEventArgs e)
    {
        ChangeZoom(1.1);
    }

    private void ZoomOutButton_Click(object? sender, RoutedEventArgs e)
    {
        ChangeZoom(0.9);
    }

    private void ChangeZoom(double factor)
    {
        // Each step multiplies the current zoom, so two zoom-in clicks from 1.0 give 1.1 and then
        // 1.21; the setter stops growth at 8.
        ZoomPercentage *= factor;
        UpdateSliderAndNumericUpDown();

        if (_zoomPopup is not null)
        {
            _zoomPopup.IsOpen = true;
        }
    }

    private void ZoomSlider_ValueChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        // Assigning zoom here and setting the slider elsewhere re-enter each other through
        // ValueChanged, so a programmatic slider update writes the zoom back rounded to two
        // decimals.
        ZoomPercentage = CalculateNonLinearZoom(e.NewValue);
        UpdateNumericUpDown();
    }

    private double CalculateNonLinearZoom(double sliderValue)
    {
        // Quadratic mapping that gives finer control at low zoom: a slider value of 0 gives 0.2, 8
        // gives 8, and 4 gives 0.2 + 0.25 × 7.8 = 2.15.
        return Math.Round(_minZoom + (Math.Pow((sliderValue / _maxZoom), 2) * (_maxZoom - _minZoom)), 2);
    }

    private void UpdateSliderAndNumericUpDown()
    {
        if (_zoomSlider != null)
        {
            _zoomSlider.Value = CalculateSliderPosition(ZoomPercentage);
        }

        UpdateNumericUpDown();
    }

    private double CalculateSliderPosition(double zoomPercentage)
    {
        // Inverse of the slider mapping: a zoom of 1.0 gives sqrt(0.8 / 7.8) × 8 ≈ 2.56.
        return Math.Sqrt((zoomPercentage - _minZoom) / ((_maxZoom - _minZoom))) * _maxZoom;
    }

    private void UpdateNumericUpDown()
    {
        if (_zoomNumericUpDown != null)
        {
            _zoomNumericUpDown.Value = (decimal)ZoomPercentage;
        }
    }

    private void ZoomNumericUpDown_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        // A cleared box reports null; the zoom then stays unchanged, but the slider is still moved
        // to match the current zoom.
        if (e.NewValue is not null)
        {
            ZoomPercentage = (double)e.NewValue;
        }

        UpdateSlider();
    }

    private void UpdateSlider()
    {
        if (_zoomSlider != null)
        {
            _zoomSlider.Value = CalculateSliderPosition(ZoomPercentage);
        }
    }
}
