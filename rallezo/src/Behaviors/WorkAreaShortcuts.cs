/*
 * Adds keyboard shortcuts to a control. The platform's command key with Enter runs an attached
 * main command. The same key with PageDown or PageUp moves to the next or previous file through
 * the view model in the DataContext. Setting a non-null command or turning IsEnabled on calls
 * Listen, which hooks a KeyDown handler once per control. The handler resolves the command when
 * the key is pressed, so the command and DataContext can change after the hook is made.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using rallezo.ViewModels;

namespace rallezo.Behaviors;

public static class WorkAreaShortcuts
{
    /// <summary>
    /// The command to execute when pressing the action shortcut: Cmd+Enter on macOS and Ctrl+Enter on other platforms.
    /// </summary>
    public static readonly AttachedProperty<ICommand?> MainCommandProperty =
        AvaloniaProperty.RegisterAttached<Control, ICommand?>(
            "MainCommand",
            typeof(WorkAreaShortcuts));

    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>(
            "IsEnabled",
            typeof(WorkAreaShortcuts),
            false);

    /// <summary>
    /// Private guard against hooking the same control twice. It is never cleared, so the handler
    /// stays for the control's lifetime.
    /// </summary>
    private static readonly AttachedProperty<bool> IsListeningProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>(
            "IsListening",
            typeof(WorkAreaShortcuts),
            false);

    static WorkAreaShortcuts()
    {
        MainCommandProperty.Changed.AddClassHandler<Control>((control, e) =>
        {
            if (e.NewValue != null)
            {
                Listen(control);
            }
        });
        IsEnabledProperty.Changed.AddClassHandler<Control>((control, e) =>
        {
            if (e.NewValue is bool value && value)
            {
                Listen(control);
            }
        });
    }

    public static ICommand? GetMainCommand(Control control) => control.GetValue(MainCommandProperty);

    public static void SetMainCommand(Control control, ICommand? value) => control.SetValue(MainCommandProperty, value);

    public static bool GetIsEnabled(Control control) => control.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(Control control, bool value) => control.SetValue(IsEnabledProperty, value);

    private static void Listen(Control control)
    {
        if (control.GetValue(IsListeningProperty))
        {
            return;
        }
        control.SetValue(IsListeningProperty, true);
        // The tunnel route runs this handler before the focused descendant gets the key, so a
        // child such as a text box cannot take Enter first.
        control.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    private static void OnKeyDown(object? sender, KeyEventArgs e)
    {
        var modifier = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
        // Modifiers must match exactly. For example, Ctrl+Shift+Enter carries Shift as well and is
        // ignored.
        if (sender is not Control control || e.KeyModifiers != modifier)
        {
            return;
        }
        // Enter needs no view model. PageDown and PageUp yield null unless the DataContext derives
        // from ContainsFilesTabViewModelBase.
        var command = e.Key switch
        {
            Key.Enter => GetMainCommand(control),
            Key.PageDown => (control.DataContext as ContainsFilesTabViewModelBase)?.NextFileCommand,
            Key.PageUp => (control.DataContext as ContainsFilesTabViewModelBase)?.PreviousFileCommand,
            _ => null
        };
        // The key is marked handled only when a command actually runs. A missing or disabled
        // command lets the key go on to the focused control.
        if (command != null && command.CanExecute(null))
        {
            command.Execute(null);
            e.Handled = true;
        }
    }
}
