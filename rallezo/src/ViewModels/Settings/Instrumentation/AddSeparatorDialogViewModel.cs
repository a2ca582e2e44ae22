/*
 * Picks a character pattern and a localized error message from the rule kind. A validation rule
 * shows that error when the entry does not match, and CanSave emits true only for a non-empty,
 * matching entry.
 */
using System;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using rallezo.Lang;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;

namespace rallezo.ViewModels.Settings.Instrumentation;

public partial class AddSeparatorDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Any run of whitespace or punctuation other than @, _ and &amp;.
    /// </summary>
    [GeneratedRegex(@"^(?:(?![@_&])[\s\p{P}])*$")]
    private static partial Regex SeparatorPattern();

    /// <summary>
    /// Exactly one opening or closing punctuation mark, or &lt; or &gt;; for example "(" matches
    /// and "()" does not.
    /// </summary>
    [GeneratedRegex(@"^[\p{Ps}\p{Pe}<>]\z")]
    private static partial Regex BracketPattern();

    /// <summary>
    /// Any run of punctuation or symbols other than @ and _.
    /// </summary>
    [GeneratedRegex(@"^(?:(?![@_])[\p{P}\p{S}])*\z")]
    private static partial Regex DoublingSymbolPattern();

    private string _separator = string.Empty;

    public AddSeparatorDialogViewModel(SeparatorRule rule)
    {
        // An unlisted rule yields null, so no error is shown and any non-empty entry can be saved.
        var check = rule switch
        {
            SeparatorRule.Separator => (SeparatorPattern(), Resources.SeparatorCharactersError),
            SeparatorRule.Bracket => (BracketPattern(), Resources.BracketCharactersError),
            SeparatorRule.DoublingSymbol => (DoublingSymbolPattern(), Resources.DoublingSymbolCharactersError),
            _ => ((Regex, string)?)null
        };

        if (check.HasValue)
        {
            // Empty text passes, so no error appears before the user types; CanSave still rejects
            // it.
            this.ValidationRule(vm => vm.Separator,
                s => string.IsNullOrEmpty(s) || !check.HasValue || check.Value.Item1.IsMatch(s),
                check.Value.Item2);
        }

        // DistinctUntilChanged emits only when savability flips, not on every keystroke.
        CanSave = this.WhenAnyValue(x => x.Separator)
            .Select(s => !string.IsNullOrEmpty(s) &&
                         (!check.HasValue || check.Value.Item1.IsMatch(s)))
            .DistinctUntilChanged();
    }

    public string Separator
    {
        get => _separator;
        set => this.RaiseAndSetIfChanged(ref _separator, value);
    }

    public IObservable<bool> CanSave { get; }
}
