/*
 * Records carrying the About dialog's facts (version, installer, system, user, license, date) and
 * its label–value pairs.
 */
using rallezo.Services.License;
using System;

namespace rallezo.ViewModels.Dialogs;

public sealed record AboutFacts(
    Version Version,
    AboutInstaller Installer,
    string OperatingSystem,
    string Architecture,
    string Runtime,
    string UserName,
    string UserEmail,
    string Ensemble,
    LicenseDetails License,
    DateTime Today);

public sealed record AboutRow(string Label, string Value);
