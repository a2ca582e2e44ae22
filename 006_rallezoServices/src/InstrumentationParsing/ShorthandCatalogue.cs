using System;
using System.Collections.Generic;
using rallezo.Services.InstrumentationParsing.Engine;

namespace rallezo.Services.InstrumentationParsing;

/// <summary>One row segment a template element feeds, for the per-element "see sections" hints.</summary>
public sealed record ShorthandSlot(
    int Index,
    Guid SourceSectionId,
    int SegmentIndex,
    int Position,
    SegmentKind Kind,
    LocatorKind Locator,
    int GroupIndex);

/// <summary>One entry of the built-in shorthand catalogue (blueprint: Built-in shorthand catalogue).</summary>
public sealed record CatalogueShorthand(
    string Key,
    string Name,
    string Example,
    bool IsChoosable,
    bool UsesSeparatorSettings,
    Guid EnsembleId,
    Func<ParsingSchemeDefinition> Create)
{
    /// <summary>The template elements, derived by walking the definition itself (DEC-BT07).</summary>
    public IReadOnlyList<ShorthandSlot> Slots => ShorthandCatalogue.SlotsOf(Create());
}
