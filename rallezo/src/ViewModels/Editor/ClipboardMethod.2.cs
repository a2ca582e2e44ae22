/*
 * Whether a clipboard action copies or cuts.
 */
namespace rallezo.ViewModels.Editor;

public enum ClipboardMethod
{
    Copy,
    Cut
}
