/*
 * Builds, in code, the control templates and the control theme for a round add button and a
 * rounded content frame. The theme points its Template setter at the button template builder. Both
 * templates give each named part a name and register it in the supplied name scope, so the nested
 * state styles in the theme can reach the focus ring by name. Colours come from dynamic resource
 * keys, which follow resource changes at run time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;

namespace rallezo.Views.FileNaming;

public partial class SectionPlayersView : UserControl
{
    /// <summary>
    /// Holds only static builders, so it needs no instance or shared state.
    /// </summary>
    private class PlayerTemplates
    {
        /// <summary>
        /// Layers the parts bottom to top: a base-coloured outer border, an inner border that takes
        /// the control's own background and border, the content, and a hidden focus ring on top.
        /// </summary>
        public static Control BuildRoundedContentTemplate(TemplatedControl parent, INameScope scope)
        {
            var root = new Panel();

            var outerBorder = new Border();
            root.Children.Add(outerBorder);
            // Paints the base fill under the inner border, so a translucent control Background
            // still shows an opaque base under it.
            outerBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SolidBackgroundFillColorBaseBrush"));
            outerBorder.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));

            var innerBorder = new Border();
            outerBorder.Child = innerBorder;
            innerBorder.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            innerBorder.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            innerBorder.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
            innerBorder.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));

            var contentPresenter = new ContentPresenter();
            innerBorder.Child = contentPresenter;
            // Avalonia's content controls look up their presenter by this name, so the name and
            // the scope registration must match exactly.
            contentPresenter.Name = "PART_ContentPresenter";
            scope.Register("PART_ContentPresenter", contentPresenter);
            contentPresenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            // Template priority is below style priority, so a style setter on the presenter can
            // still override these alignments.
            contentPresenter.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
            contentPresenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));

            var focusRing = new Border();
            root.Children.Add(focusRing);
            focusRing.Name = "FocusRing";
            scope.Register("FocusRing", focusRing);
            // A margin of -3 with a thickness of 2 places the ring 3 pixels outside the edges. The
            // corner radius of 16 is fixed and does not follow the control's CornerRadius.
            focusRing.SetValue(Layoutable.MarginProperty, new Thickness(-3, -3, -3, -3), BindingPriority.Template);
            focusRing.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("FocusStrokeColorOuterBrush"));
            focusRing.SetValue(Border.BorderThicknessProperty, new Thickness(2, 2, 2, 2), BindingPriority.Template);
            focusRing.SetValue(Border.CornerRadiusProperty, new CornerRadius(16, 16, 16, 16), BindingPriority.Template);
            // Starts hidden at template priority, so the :focus-visible style setter, which has
            // higher priority, can show it.
            focusRing.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);

            return root;
        }

        /// <summary>
        /// Returns a theme rather than a style, so a Button opts in by setting its Theme.
        /// </summary>
        public static ControlTheme BuildInsertPlayerButtonTheme()
        {
            var theme = new ControlTheme(typeof(Button));

            theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("AccentFillColorDefaultBrush")));
            theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextOnAccentFillColorPrimaryBrush")));
            // 26 by 26 with a corner radius of 13, which is half of 26, gives a circle.
            theme.Setters.Add(new Setter(Layoutable.WidthProperty, 26d));
            theme.Setters.Add(new Setter(Layoutable.HeightProperty, 26d));
            theme.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(13, 13, 13, 13)));
            theme.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)));
            theme.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
            // Turned off so the focus ring, which reaches 3 pixels past the 26-pixel bounds, is
            // not cut off.
            theme.Setters.Add(new Setter(Visual.ClipToBoundsProperty, false));
            // A null adorner removes the default keyboard focus adorner, which leaves the
            // FocusRing border as the only focus visual.
            theme.Setters.Add(new Setter(Control.FocusAdornerProperty, null));
            theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate(BuildInsertPlayerButtonTemplate)));

            // Matches the Border named FocusRing inside the button's template only while focus
            // came from the keyboard. This relies on the name being registered in the template's
            // scope.
            var focusVisibleStyle = new Style(x => x.Nesting().Class(":focus-visible").Template().OfType<Border>().Name("FocusRing"));
            focusVisibleStyle.Setters.Add(new Setter(Visual.IsVisibleProperty, true));
            theme.Children.Add(focusVisibleStyle);

            // Swaps only Background. The template binds the presenter's Background to it, so the
            // new colour reaches the drawn surface.
            var pointerOverStyle = new Style(x => x.Nesting().Class(":pointerover"));
            pointerOverStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("InsertPlayerHoverBrush")));
            theme.Children.Add(pointerOverStyle);

            // Added after the hover style, so while both apply, as when the button is pressed
            // under the pointer, this later setter wins.
            var pressedStyle = new Style(x => x.Nesting().Class(":pressed"));
            pressedStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("InsertPlayerPressedBrush")));
            theme.Children.Add(pressedStyle);

            return theme;
        }

        /// <summary>
        /// Has no border layer. The presenter itself paints Background and CornerRadius from the
        /// button, so the theme's state styles repaint it directly.
        /// </summary>
        public static Control BuildInsertPlayerButtonTemplate(TemplatedControl parent, INameScope scope)
        {
            var root = new Panel();

            var contentPresenter = new ContentPresenter();
            root.Children.Add(contentPresenter);
            contentPresenter.Name = "PART_ContentPresenter";
            scope.Register("PART_ContentPresenter", contentPresenter);
            contentPresenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            contentPresenter.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
            contentPresenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            // Without this binding the hover and pressed brushes would change a property that
            // nothing draws.
            contentPresenter.Bind(ContentPresenter.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            contentPresenter.Bind(ContentPresenter.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));

            var focusRing = new Border();
            root.Children.Add(focusRing);
            focusRing.Name = "FocusRing";
            scope.Register("FocusRing", focusRing);
            // With the 26-pixel button this gives a 32-pixel ring (26 plus 3 on each side), and
            // its radius of 16 is half of 32, so the ring is a circle around the button.
            focusRing.SetValue(Layoutable.MarginProperty, new Thickness(-3, -3, -3, -3), BindingPriority.Template);
            focusRing.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("FocusStrokeColorOuterBrush"));
            focusRing.SetValue(Border.BorderThicknessProperty, new Thickness(2, 2, 2, 2), BindingPriority.Template);
            focusRing.SetValue(Border.CornerRadiusProperty, new CornerRadius(16, 16, 16, 16), BindingPriority.Template);
            focusRing.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);

            return root;
        }
    }
}
