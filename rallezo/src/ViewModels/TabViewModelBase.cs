/*
 * Base for tabs whose header and tooltip are translation keys, looked up again in the
 * TranslationSource each time its CurrentCulture changes. The two ObservableAsPropertyHelpers hold
 * the latest translated values for binding. Subclasses may set _icon and _toolTipPropertyName and
 * override InitialiseAsync, and disposing the tab ends both culture subscriptions.
 */
using System.Reactive.Linq;
using System.Threading.Tasks;
using Projektanker.Icons.Avalonia;
using Projektanker.Icons.Avalonia.Models;
using rallezo.Lang;
using ReactiveUI;

namespace rallezo.ViewModels;

public class TabViewModelBase : ViewModelBase, ITabViewModelBase
{
    public readonly TranslationSource _translationSource;
    private string _headerPropertyName;
    private ObservableAsPropertyHelper<string> _header;
    protected string? _toolTipPropertyName;
    protected string _icon = "fa fa-github";
    private ObservableAsPropertyHelper<string> _toolTip;

    public TabViewModelBase(TranslationSource translationSource, string headerPropertyName, string? toolTipPropertyName)
    {
        _translationSource = translationSource;
        _headerPropertyName = headerPropertyName;
        _toolTipPropertyName = toolTipPropertyName;

        // WhenAnyValue emits the current culture at once, so Header has a value from construction,
        // and every later culture change repeats the lookup.
        _header = this.WhenAnyValue(vm => vm._translationSource.CurrentCulture)
                      .Select(_ => _translationSource[_headerPropertyName])
                      .ToProperty(this, x => x.Header);

        // The lambda reads _toolTipPropertyName on each emission, so a subclass that assigns it
        // after construction is picked up at the next culture change.
        _toolTip = this
                   .WhenAnyValue(vm => vm._translationSource.CurrentCulture)
                   .Select(_ => _translationSource[_toolTipPropertyName])
                   .ToProperty(this, x => x.ToolTip);
    }

    public string HeaderPropertyName => _headerPropertyName;
    public string Header => _header.Value;

    /// <summary>
    /// Resolved from _icon on every read, and no change notification is raised when _icon changes.
    /// </summary>
    public IconModel Icon => IconProvider.Current.GetIcon(_icon);
    public string ToolTip => _toolTip.Value;


    public virtual async Task InitialiseAsync()
    {
    }

    protected override void Dispose(bool disposing)
    {
        if(disposing)
        {
            // Disposing the helpers stops their subscriptions to the culture.
            _header.Dispose();
            _toolTip.Dispose();
        }

        base.Dispose(disposing);
    }
}
