/*
 * Holds a template menu entry's Id and DisplayName, raising a change notification when either is
 * set to a new value.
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

    public string DisplayName
    {
        get => _displayName;
        set => this.RaiseAndSetIfChanged(ref _displayName, value);
    }

    private string _displayName = "";
}
