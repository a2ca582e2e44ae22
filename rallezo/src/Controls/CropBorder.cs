/*
 * Templated control without members; its look comes entirely from its template.
 */
using Avalonia;
using Avalonia.Controls.Primitives;

namespace rallezo.Controls;

public class CropBorder : TemplatedControl
{
}
