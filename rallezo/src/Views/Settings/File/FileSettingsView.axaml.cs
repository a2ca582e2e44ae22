/*
 * Runs the name-template toolbar on the file settings card. At construction it keeps the full
 * primary command list for the bar to measure, adds a tunnelling key handler, and writes shortcut
 * hints into the first seven button tooltips. Card resizes set the bar's width to the space beside
 * the title. Cmd or Ctrl with digit 1–7 opens that button's flyout or runs its command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using Avalonia.VisualTree;
using rallezo.Controls;
using rallezo.ViewModels.Settings.File;
using rallezo.Views.Templates;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.File;

public partial class FileSettingsView : ReactiveUserControl<FileSettingsViewModel>
{
	private static readonly KeyModifiers CommandKey;
	private static readonly string CommandKeyName;
	// Room the title row keeps beside the title for its own margins.
	private const double SuffixMargins = 32;

	private readonly List<ICommandBarElement> _templateCommands;

	static FileSettingsView()
	{
		CommandKey = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
		CommandKeyName = OperatingSystem.IsMacOS() ? "Cmd" : "Ctrl";
	}

	private IEnumerable<CommandBarButton> InsertButtons => _templateCommands.OfType<CommandBarButton>().Take(7);

	public FileSettingsView()
	{
		InitializeComponent();

		_templateCommands = TemplateCommandBar.PrimaryCommands.ToList(); // Have to save the full command list for when the window is resized
		TemplateCommandBar.SetMeasuredPrimaryCommands(_templateCommands);

		// Tunnel routing lets the view see the shortcut before a focused child handles the key.
		AddHandler(InputElement.KeyDownEvent, OnInsertMenuShortcut, RoutingStrategies.Tunnel);

		foreach (var (button, number) in InsertButtons.Select((b, i) => (b, i + 1)))
		{
			// Tooltips follow label changes, and numbering is one-based.
			button.GetObservable(CommandBarButton.LabelProperty).Subscribe(label => Avalonia.Controls.ToolTip.SetTip(button, $"{label} ({CommandKeyName}+{number})"));
		}
	}

	private void OnFileNamesCardSizeChanged(object? sender, SizeChangedEventArgs e)
	{
		var cardTitle = FileNamesCard.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(t => t.Name == "Title");
		if (cardTitle?.Parent is not Grid parent)
			return;

		var titleWidth = string.IsNullOrEmpty(cardTitle.Text)
			? 0
			: new TextLayout(cardTitle.Text, new Typeface(cardTitle.FontFamily, cardTitle.FontStyle, cardTitle.FontWeight), cardTitle.FontSize).WidthIncludingTrailingWhitespace;

		var suffixMargins = parent.Bounds.Width - titleWidth - SuffixMargins;

		// Floor keeps the width whole, and Max stops it going negative when the title fills the
		// row.
		TemplateCommandBar.Width = Math.Max(0, Math.Floor(suffixMargins));
	}

	private void OnInsertMenuShortcut(object? sender, KeyEventArgs e)
	{
		// The exact comparison ignores extra modifiers such as Shift.
		if (e.KeyModifiers != CommandKey || TemplateEditor.IsDragging)
			return;

		// Converts the key to a zero-based index; for example, D3 gives 2, the third button.
		var numberKeyCode = e.Key switch
		{
			>= Key.NumPad1 and <= Key.NumPad7 => e.Key - Key.NumPad1,
			>= Key.D1 and <= Key.D7 => e.Key - Key.D1,
			_ => -1
		};

		if (numberKeyCode < 0)
			return;

		var button = InsertButtons.ElementAtOrDefault(numberKeyCode);
		if (button == null)
			return;

		if (button.Flyout is { } flyout)
			flyout.ShowAt(TemplateCommandBar.PrimaryCommands.Contains(button) ? button : TemplateCommandBar);
		else if (button.Command?.CanExecute(button.CommandParameter) is true)
			button.Command.Execute(button.CommandParameter);
		// This is reached even when the command cannot execute, so the key still stops here.
		e.Handled = true;
	}
}
