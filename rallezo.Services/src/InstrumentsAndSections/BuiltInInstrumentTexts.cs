/*
 * Reads the embedded Instruments.xml once and gathers the id attribute of every Name and
 * Abbreviation under each Instrument element into one set. The lazy field holds off the load until
 * Ids is first read, and every later read shares that same set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace rallezo.Services.InstrumentsAndSections;

/// <summary>The ids of the built-in instrument names and abbreviations in the embedded
/// Instruments.xml.</summary>
public static class BuiltInInstrumentTexts
{
    public static IReadOnlySet<Guid> Ids => LazyIds.Value;

    /// <summary>
    /// Lazy built from a delegate alone uses full thread safety, so Read runs at most once even
    /// when several threads read Ids together.
    /// </summary>
    private static readonly Lazy<IReadOnlySet<Guid>> LazyIds = new(Read);

    private static IReadOnlySet<Guid> Read()
    {
        using Stream stream = typeof(BuiltInInstrumentTexts).Assembly
            .GetManifestResourceStream("rallezo.Services.EmbeddedResources.Instruments.xml")
            ?? throw new InvalidOperationException("Instruments.xml isn't embedded.");
        // An element without an id attribute or with a malformed guid throws here. Duplicate ids
        // collapse into one entry of the set.
        return XDocument.Load(stream).Root!
            .Elements("Instrument")
            .SelectMany(instrument => (instrument.Element("Names")?.Elements("Name") ?? [])
                .Concat(instrument.Element("Abbreviations")?.Elements("Abbreviation") ?? []))
            .Select(text => Guid.Parse(text.Attribute("id")!.Value))
            .ToHashSet();
    }
}
