/*
 * One instrument choice: optional id, display name, section flag defaulting true.
 */
using System;

namespace rallezo.ViewModels.Settings.Printer;

public sealed record PrintOverrideInstrumentOption(Guid? Id, string Name, bool InSection = true);
