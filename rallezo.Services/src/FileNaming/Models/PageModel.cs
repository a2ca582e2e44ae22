/*
 * Holds a file page's observable state so that views can react to changes. Every setter goes
 * through RaiseAndSetIfChanged, so observers are notified only when the new value differs from the
 * old one.
 */
using ReactiveUI;
using System;

namespace rallezo.Services.FileNaming.Models;

/// <summary>
/// The state of a page of a file, kept apart from rendering-specific code.
/// </summary>
public class PageModel : ReactiveObject

{
    /// <summary>
    /// A new random Id per instance, so two models of the same page remain distinct.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    private int _version = 0;
    /// <summary>
    /// Assigning a value that differs from the current one, such as the old value plus one, raises
    /// a notification even when nothing else on the page changed.
    /// </summary>
    public int Version
    {
        get => _version;
        set => this.RaiseAndSetIfChanged(ref _version, value);
    }
    private int _foldOutVersion = 0;
    public int FoldOutVersion
    {
        get => _foldOutVersion;
        set => this.RaiseAndSetIfChanged(ref _foldOutVersion, value);
    }
    private bool _isSelected = false;
    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }
    private bool _hasKeyboardFocus = false;
    public bool HasKeyboardFocus
    {
        get => _hasKeyboardFocus;
        set => this.RaiseAndSetIfChanged(ref _hasKeyboardFocus, value);
    }
    private FoldOutPageType _foldOutPageType = FoldOutPageType.None;
    public FoldOutPageType FoldOutPageType
    {
        get => _foldOutPageType;
        set => this.RaiseAndSetIfChanged(ref _foldOutPageType, value);
    }
    /// <summary>
    /// Width and height start at zero until they are set.
    /// </summary>
    private double _width;
    public double Width
    {
        get => _width;
        set => this.RaiseAndSetIfChanged(ref _width, value);
    }
    private double _height;
    public double Height
    {
        get => _height;
        set => this.RaiseAndSetIfChanged(ref _height, value);
    }
}
