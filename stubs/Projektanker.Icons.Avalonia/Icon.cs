// Stand-in for Projektanker.Icons.Avalonia's Icon control: draws the vector icon that the registered
// provider hands out for Value, FontSize wide and high, in the Foreground brush.
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Styling;
using Projektanker.Icons.Avalonia.Models;

namespace Projektanker.Icons.Avalonia;

public enum IconAnimation
{
    None,
    /// <summary>Turns the icon round its centre without stopping.</summary>
    Spin,
}

public class Icon : Control
{
    public static readonly StyledProperty<string?> ValueProperty =
        AvaloniaProperty.Register<Icon, string?>(nameof(Value));

    public static readonly StyledProperty<IconAnimation> AnimationProperty =
        AvaloniaProperty.Register<Icon, IconAnimation>(nameof(Animation));

    public static readonly StyledProperty<double> FontSizeProperty =
        TextElement.FontSizeProperty.AddOwner<Icon>();

    // Set by some views; an outline has no weight, so it changes nothing drawn.
    public static readonly StyledProperty<FontWeight> FontWeightProperty =
        TextElement.FontWeightProperty.AddOwner<Icon>();

    public static readonly StyledProperty<IBrush?> ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner<Icon>();

    private static readonly global::Avalonia.Animation.Animation SpinAnimation = new()
    {
        Duration = TimeSpan.FromSeconds(1),
        Children =
        {
            new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(RotateTransform.AngleProperty, 0d) } },
            new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(RotateTransform.AngleProperty, 360d) } },
        },
    };

    private ViewBoxModel? _viewBox;
    private Geometry? _geometry;
    private CancellationTokenSource? _spin;
    private bool _attached;

    static Icon()
    {
        AffectsRender<Icon>(ForegroundProperty);
        AffectsMeasure<Icon>(FontSizeProperty);
    }

    /// <summary>The icon's full name, e.g. "mdi-close" or "fa-solid fa-print".</summary>
    public string? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public IconAnimation Animation
    {
        get => GetValue(AnimationProperty);
        set => SetValue(AnimationProperty, value);
    }

    public double FontSize
    {
        get => GetValue(FontSizeProperty);
        set => SetValue(FontSizeProperty, value);
    }

    public FontWeight FontWeight
    {
        get => GetValue(FontWeightProperty);
        set => SetValue(FontWeightProperty, value);
    }

    public IBrush? Foreground
    {
        get => GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == ValueProperty)
        {
            var value = change.GetNewValue<string?>();
            var icon = string.IsNullOrEmpty(value) ? null : IconProvider.Current.GetIcon(value);
            _viewBox = icon?.ViewBox;
            _geometry = string.IsNullOrWhiteSpace(icon?.Path.Value) ? null : Geometry.Parse(icon.Path.Value);
            InvalidateVisual();
        }
        else if (change.Property == AnimationProperty)
        {
            UpdateSpin();
        }
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        _attached = true;
        UpdateSpin();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        _attached = false;
        UpdateSpin();
    }

    protected override Size MeasureOverride(Size availableSize) => new(FontSize, FontSize);

    public override void Render(DrawingContext context)
    {
        if (_geometry is null || _viewBox is not { Width: > 0, Height: > 0 } viewBox)
        {
            return;
        }

        // The view box is scaled to fit, keeping its proportions, and centred.
        var size = Bounds.Size;
        var scale = Math.Min(size.Width / viewBox.Width, size.Height / viewBox.Height);
        var transform = Matrix.CreateTranslation(-viewBox.X, -viewBox.Y)
                        * Matrix.CreateScale(scale, scale)
                        * Matrix.CreateTranslation((size.Width - viewBox.Width * scale) / 2,
                                                   (size.Height - viewBox.Height * scale) / 2);

        using (context.PushTransform(transform))
        {
            context.DrawGeometry(Foreground, null, _geometry);
        }
    }

    private void UpdateSpin()
    {
        _spin?.Cancel();
        _spin = null;

        if (Animation != IconAnimation.Spin || !_attached)
        {
            return;
        }

        // Avalonia runs no looping animation by hand, so one turn is run after another.
        _spin = new CancellationTokenSource();
        _ = SpinAsync(_spin.Token);
    }

    private async Task SpinAsync(CancellationToken token)
    {
        // The animation runs on this control, whose RotateTransform Avalonia's transform animator turns.
        RenderTransform = new RotateTransform();
        while (!token.IsCancellationRequested)
        {
            await SpinAnimation.RunAsync(this, token);
        }
    }
}
