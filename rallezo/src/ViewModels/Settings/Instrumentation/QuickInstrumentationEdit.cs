/*
 * Carries the result of the preset edit form: ids, names keyed by language code, icon, parsed
 * structure and written text.
 */
using System;
using System.Collections.Generic;
using rallezo.Services.InstrumentationParsing.Model;

namespace rallezo.ViewModels.Settings.Instrumentation;

public sealed record QuickInstrumentationEdit(Guid Id, Guid EnsembleId, Dictionary<string, string> DisplayNames, string Icon, rallezo.Services.InstrumentationParsing.Model.Instrumentation? Structure, string Text);
