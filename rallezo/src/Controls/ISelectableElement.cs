namespace rallezo.Controls;

/// <summary>
/// Marks a control the user can select on a canvas.
/// </summary>
public interface ISelectableElement
{
}
