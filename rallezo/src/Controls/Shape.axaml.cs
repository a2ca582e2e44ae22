/*
 * Declares an empty abstract user-control base implementing ISelectableElement.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using ReactiveUI;

namespace rallezo.Controls
{
    public abstract class Shape : UserControl, ISelectableElement
    {
    }
}
