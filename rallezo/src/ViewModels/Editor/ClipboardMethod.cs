/*
 * Declares ClipboardMethod, which tells whether a clipboard action copies or cuts.
 */
namespace rallezo.ViewModels.Editor;

/// <summary>
/// Clipboard operations of the editor.
/// </summary>
public enum ClipboardMethod
{
    Copy,
    Cut
}
