/*
 * FluentAvalonia's info bar, shown as long as the control is visible: the views show and hide it
 * with IsVisible and give it only Message and Severity, so it is always open and has no close
 * button.
 */
using FluentAvalonia.UI.Controls;

namespace rallezo.Controls;

public class InfoBar : FAInfoBar
{
    protected override Type StyleKeyOverride => typeof(FAInfoBar);

    public InfoBar()
    {
        IsOpen = true;
        IsClosable = false;
    }
}
