/*
 * Gives tab view models a header and tooltip that re-read their translated text whenever the
 * translation source's current culture changes, plus an icon looked up by name from the icon
 * provider. Subclasses can set the icon name and override the async initialise hook.
 */
using Avalonia.Media;
using rallezo.Lang;
using Projektanker.Icons.Avalonia;
using Projektanker.Icons.Avalonia.Models;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Linq;

namespace rallezo.ViewModels;


/// <summary>
/// Base class for all tab view models in the application. Implements ITabViewModelBase.
/// </summary>
public class TabViewModelBase : ViewModelBase, ITabViewModelBase
{

    public readonly TranslationSource _translationSource;

    public TabViewModelBase(TranslationSource translationSource, string headerPropertyName, string toolTipPropertyName)
    {
        // The header and tooltip keys are stored before the pipelines below are built because the
        // selectors read these fields on every culture emission, including the first one.
        _translationSource = translationSource;
        _headerPropertyName = headerPropertyName;
        _toolTipPropertyName = toolTipPropertyName;

        // The culture value only triggers a refresh; the text itself comes from indexing the
        // translation source with the stored key.
        _header = this.WhenAnyValue(vm => vm._translationSource.CurrentCulture).Select(_ => _translationSource[_headerPropertyName])
            .ToProperty(this, x => x.Header);
        _toolTip = this.WhenAnyValue(vm => vm._translationSource.CurrentCulture).Select(_ => _translationSource[_toolTipPropertyName])
            .ToProperty(this, x => x.ToolTip);
    }

    // headers

    private string _headerPropertyName;
    public string HeaderPropertyName => _headerPropertyName;

    private readonly ObservableAsPropertyHelper<string> _header;
    public string Header => _header.Value;

    // icon

    protected string _icon = "fa fa-github";

    public IconModel Icon
    {
        get
        {
            // The icon is resolved again from the current _icon name on each read.
            return IconProvider.Current.GetIcon(_icon);
        }
    }

    // tooltips

    protected string _toolTipPropertyName;

    private readonly ObservableAsPropertyHelper<string> _toolTip;
    public string ToolTip => _toolTip.Value;

    /// <summary>
    /// The base version does nothing, so overriding is optional.
    /// </summary>
    public virtual async Task InitialiseAsync()
    {
    }


}
