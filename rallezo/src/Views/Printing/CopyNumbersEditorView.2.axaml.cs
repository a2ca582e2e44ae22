/*
 * Empty user control; its markup only declares item templates for number formats and tickable
 * options.
 */
using Avalonia.Controls;

namespace rallezo.Views.Printing;

public partial class CopyNumbersEditorView : UserControl
{
}
