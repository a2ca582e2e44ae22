/*
 * Import choices: an optional set of selected domains, plus credential and printer driver imports,
 * both enabled by default.
 */
using System.Collections.Generic;

namespace rallezo.Services.SettingsExchange.Models;

public sealed class SettingsImportOptions
{
    public IReadOnlySet<SettingsPackageContentType>? SelectedDomains { get; init; }

    public bool ImportCredentials { get; init; } = true;

    public bool ImportPrinterDriverSettings { get; init; } = true;
}
