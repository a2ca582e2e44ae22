using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows.Input;
using rallezo.Infrastructure.Helpers;
using rallezo.Lang;
using rallezo.Services.Helpers;
using rallezo.Services.License;
using ReactiveUI;

namespace rallezo.ViewModels.Dialogs;

/// <summary>
/// Support details for the About dialog: the app version, install source and platform facts are
/// gathered once in <c>AboutFacts</c>; each culture's texts are then gathered for display (see <see cref="Rows"/>),
/// while the copyable text (<see cref="DetailsText"/>) is always in English.
/// </summary>
public class AboutDialogViewModel : ViewModelBase
{
    public const string AppName = "Orchestra Librarian's Toolkit";
    public const string Author = "Orchestra Librarian's Toolkit";
    public const string SupportEmail = "support@vendor-site.example";
    public const string Website = "https://www.vendor-site.example";
    public const string WebsiteText = "vendor-site.example";

    /// <summary>
    /// Fixed neutral English culture used for DetailsText's labels and its date formatting,
    /// whatever the UI language is.
    /// </summary>
    private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en");
    private readonly TranslationSource _translationSource;
    private readonly AboutFacts _facts;
    private bool _copied;

    /// <summary>
    /// The View subscribes to this interaction and copies the text to the system clipboard.
    /// </summary>
    public Interaction<string, Unit> CopyText { get; } = new();

    public AboutDialogViewModel(TranslationSource translationSource, AboutFacts facts)
    {
        _translationSource = translationSource;
        _facts = facts;
        // Only the short version number goes into the localised template here; the full four-part
        // version appears in the Version row.
        VersionText =
            translationSource.GetStringWithLiteralArguments(
                "SplashVersion", [ApplicationVersionHelper.GetShortVersionNumber(facts.Version)]);
        Copyright = $"© {facts.Today.Year} {AppName}";
        // Rows are built once in the culture active at construction, so a later language change
        // does not rebuild them.
        Rows = RowsIn(translationSource.CurrentCulture, key => translationSource[key], withContact: false);

        // Copied is set only after the View's handler completes; an error from the handler skips
        // the Do step and leaves Copied unchanged.
        CopyDetailsCommand = ReactiveCommand.CreateFromObservable(() =>
            CopyText.WhenHandled(DetailsText).Do(_ => Copied = true));
        OpenSupportCommand = ReactiveCommand.Create(() => LinkHelper.TryOpenLink($"mailto:{SupportEmail}"));
        OpenWebsiteCommand = ReactiveCommand.Create(() => LinkHelper.TryOpenLink(Website));
    }

    public string VersionText { get; }
    public string Copyright { get; }
    public string SupportLabel => _translationSource["AboutSupport"];
    public string WebsiteLabel => _translationSource["AboutWebsite"];

    public IReadOnlyList<AboutRow> Rows { get; }

    /// <summary>
    /// The details line as plain text, for copying — always in English, whatever the user's language,
    /// so it reads the same when pasted into an e-mail to support.
    /// </summary>
    public string DetailsText =>
        string.Join(Environment.NewLine,
            new[] { $"{AppName} {ApplicationVersionHelper.GetShortVersionNumber(_facts.Version)}" }.Concat(
                RowsIn(English, key => Resources.ResourceManager.GetString(key, English) ?? key, withContact: true)
                    .Select(r => $"{r.Label}: {r.Value}")));

    public ICommand CopyDetailsCommand { get; }
    public ICommand OpenSupportCommand { get; }
    public ICommand OpenWebsiteCommand { get; }

    public bool Copied
    {
        get => _copied;
        // Copied is only ever set to true, so once the details have been copied it stays true for
        // the dialog's lifetime.
        private set => this.RaiseAndSetIfChanged(ref _copied, value);
    }

    /// <summary>
    /// The rows in a given culture: version, install source and system first, then the signed-in user,
    /// the ensemble and the licence lines, then the author; the contact rows only when asked for.
    /// </summary>
    private List<AboutRow> RowsIn(CultureInfo culture, Func<string, string> text, bool withContact)
    {
        // The first three rows are always present; every row after them depends on which facts are
        // filled in.
        var rows = new List<AboutRow>
        {
            new(Label: text("AboutVersion"),
                Value: $"{ApplicationVersionHelper.GetShortVersionNumber(_facts.Version)} ({_facts.Version.ToString(4)})"),
            new(Label: text("AboutInstalledWith"),
                Value: _facts.Installer == AboutInstaller.MicrosoftStore
                    ? "Microsoft Store"
                    : text("AboutDirectDownload")),
            new(Label: text("AboutSystem"),
                Value: $"{_facts.OperatingSystem} ({_facts.Architecture}), {_facts.Runtime}")
        };

        var email = _facts.UserName is { Length: > 0 } || _facts.UserEmail is { Length: > 0 }
            ? _facts.UserName is { Length: > 0 } name
                ? _facts.UserEmail is { Length: > 0 } mail
                    ? $"{name} ({mail})"
                    : name
                : _facts.UserEmail
            : null;

        if (email is not null)
            rows.Add(new AboutRow(Label: text("AboutSignedInAs"), Value: email!));

        if (_facts.Ensemble is { Length: > 0 } ensemble)
            rows.Add(new AboutRow(Label: text("Ensemble"), Value: ensemble));

        // With no licence facts, no licence rows are added at all, including the works-offline
        // row.
        if (_facts.License is { } license)
            rows.AddRange(LicenseRows(license, culture, text));

        rows.Add(new AboutRow(Label: text("AboutAuthor"), Value: Author));
        if (withContact)
        {
            rows.Add(new AboutRow(Label: text("AboutSupport"), Value: SupportEmail));
            rows.Add(new AboutRow(Label: text("AboutWebsite"), Value: WebsiteText));
        }

        return rows;
    }

    private static IEnumerable<AboutRow> LicenseRows(LicenseDetails license, CultureInfo culture,
        Func<string, string> text)
    {
        // Monthly and annual periods use translated product names; any other period falls back to
        // ProductSku, which may be null.
        var product = license.Period switch
        {
            LicensePeriod.Monthly => text("AboutLicenceMonthly"),
            LicensePeriod.Annual => text("AboutLicenceAnnual"),
            _ => license.ProductSku
        };

        // With a null product the licence row is skipped, but the end and offline rows below are
        // still produced.
        if (product is not null)
        {
            yield return new AboutRow(Label: text("AboutLicence"),
                Value: license.IsTrial ? string.Format(culture, text("AboutLicenceTrial"), product) : product);
        }

        if (license.PeriodEndsUtc is { } end)
        {
            yield return new AboutRow(
                Label: text(license.IsTrial ? "AboutTrialEnds" : "AboutRenewsOrEnds"),
                Value: end.ToLocalTime().ToString("D", culture));
        }

        // The works-offline row is always yielded; the short "g" pattern gives date and time in
        // the row culture.
        var offline = license.WorksOfflineUntilUtc.ToLocalTime().ToString("g", culture);
        yield return new AboutRow(Label: text("AboutWorksOfflineUntil"),
            Value: license.IsKeptCopy ? $"{offline} {text("AboutUsingSavedLicence")}" : offline);
    }
}
