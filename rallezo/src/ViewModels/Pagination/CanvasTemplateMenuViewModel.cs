/*
 * Menu entry for a canvas template: an identifier and a display label, each raising change
 * notifications so a bound menu updates.
 */
using System;
using ReactiveUI;

namespace rallezo.ViewModels.Pagination;

public class CanvasTemplateMenuViewModel : ReactiveObject
{
    private Guid _id;

    public Guid Id
    {
        get => _id;
        set => this.RaiseAndSetIfChanged(ref _id, value);
    }

    private string _displayName = "";

    public string DisplayName
    {
        get => _displayName;
        set => this.RaiseAndSetIfChanged(ref _displayName, value);
    }
}
