namespace rallezo.Controls;

/// <summary>
/// How ZoomControl.FitMatrix fits a page into a view: the whole page, or its width.
/// </summary>
public enum ZoomFit
{
    Page,
    Width
}
