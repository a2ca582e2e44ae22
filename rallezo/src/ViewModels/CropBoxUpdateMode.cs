/*
 * Crop box update choice: none, reset or set.
 */
namespace rallezo.ViewModels;

internal enum CropBoxUpdateMode
{
    None,
    Reset,
    Set
}
