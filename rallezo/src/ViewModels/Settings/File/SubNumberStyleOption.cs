/*
 * Pairs a nullable sub-number style with its display text.
 */
using rallezo.Domain.Entities;

namespace rallezo.ViewModels.Settings.File;

public sealed record SubNumberStyleOption(SubNumberStyle? Value, string DisplayText);
