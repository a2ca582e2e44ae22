/*
 * Holds the built-in Extra texts per culture and turns them into section and family name rows with
 * repeatable ids. Derive makes each row's id by overwriting one byte of its owner's id with a
 * running counter. Seeding the same owner again therefore yields the same ids. AddTexts numbers
 * its rows per culture as singular, plural, abbreviation, and then the aliases. FamilyNames uses
 * two numbers per culture. CreateModel only passes the Extra role on to RoleSections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentsAndSections.Models;
using Section = rallezo.Domain.Entities.Section;

namespace rallezo.Services.InstrumentsAndSections;

/// <summary>Shared constants and builders for the Extra sections seeded with
/// the orchestra and the brass band.</summary>
public static class ExtraSection
{
    /// <summary>Each seeded ensemble kind's Extra section.</summary>
    public static readonly Guid OrchestraSectionId = new("6F1C2D3E-4B5A-4C6D-8E7F-9A0B1C2D3E01");
    /// <summary>
    /// The two section ids differ only in their last byte, which Derive never changes, so the text
    /// ids derived from them stay distinct.
    /// </summary>
    public static readonly Guid BrassBandSectionId = new("6F1C2D3E-4B5A-4C6D-8E7F-9A0B1C2D3E02");

    /// <summary>The built-in Extra texts per culture: name, plural name and abbreviation.</summary>
    public static readonly IReadOnlyList<(string Culture, string Name, string PluralName, string Abbreviation)> Texts =
    [
        ("en", "Extra", "Extras", "Ext"),
        ("fr", "Supplémentaire", "Supplémentaires", "Suppl"),
        ("pl", "Dodatkowe", "Dodatkowe", "Dod"),
        ("sv", "Extra", "Extra", "Extra"),
        ("fi", "Lisä", "Lisät", "Lisä"),
    ];

    /// <summary>English aliases added as further names of the Extra section.</summary>
    public static readonly IReadOnlyList<string> EnglishAliases = ["Other", "Additional"];

    /// <summary>Derive a stable id: the base id with byte 14 set to 0xB0-plus index.</summary>
    private static Guid Derive(Guid baseId, byte n)
    {
        // In ToByteArray the last eight bytes keep the order they have in the string, so byte 14
        // is the second-to-last pair of hex digits.
        byte[] bytes = baseId.ToByteArray();
        // For example, n = 3 gives 0xB3. The sum is cast back to byte, so n above 79 would wrap
        // past 0xFF. The callers here stay well below that.
        bytes[14] = (byte)(0xB0 + n);
        return new Guid(bytes);
    }

    /// <summary>A section model of the <c>Extra</c> role.</summary>
    public static SectionModel CreateModel(Guid ensembleId, int displayIndex, int withinOrchestraIndex, FamilyModel family)
        => RoleSections.CreateModel(SectionRole.Extra, ensembleId, displayIndex, withinOrchestraIndex, family);

    /// <summary>The built-in Extra family's names for every culture: the singular is the
    /// default, the plural is not.</summary>
    public static IEnumerable<FamilyName> FamilyNames(Guid familyId)
    {
        // Index i uses counters 2i and 2i+1. For example, "fi" at index 4 gets 0xB8 for the
        // singular and 0xB9 for the plural.
        return Texts.SelectMany((t, i) => new[]
        {
            new FamilyName { Id = Derive(familyId, (byte)(i * 2)), FamilyId = familyId, Name = t.Name, Culture = t.Culture, IsDefault = true, IsPlural = false },
            new FamilyName { Id = Derive(familyId, (byte)(i * 2 + 1)), FamilyId = familyId, Name = t.PluralName, Culture = t.Culture, IsDefault = false, IsPlural = true },
        });
    }

    /// <summary>Add the built-in Extra[s] texts as admin-editable rows of an <c>Extra</c>
    /// section: its names and abbreviations, plus the English aliases.</summary>
    public static void AddTexts(Section section)
    {
        // One counter spans names, abbreviations and aliases, so no two rows of the section share
        // an id. Five cultures take 0 to 14 (0xB0 to 0xBE), and the aliases take 15 and 16 (0xBF
        // and 0xC0).
        int n = 0;
        foreach ((string culture, string name, string pluralName, string abbreviation) in Texts)
        {
            // These three rows are numbered in a fixed order. Reordering them, or changing Texts,
            // shifts the id of every later row.
            section.Names.Add(new SectionName
            {
                Id = Derive(section.Id, (byte)(n++)), Name = name, Culture = culture,
                IsDefault = true, IsPlural = false, IsBuiltIn = true,
            });
            section.Names.Add(new SectionName
            {
                Id = Derive(section.Id, (byte)(n++)), Name = pluralName, Culture = culture,
                IsDefault = false, IsPlural = true, IsBuiltIn = true,
            });
            section.Abbreviations.Add(new SectionAbbreviation
            {
                Id = Derive(section.Id, (byte)(n++)), Name = abbreviation, Culture = culture,
                IsDefault = true, IsBuiltIn = true,
            });
        }
        // Aliases are neither default nor plural, so the English singular from Texts stays the
        // default English name.
        foreach (string alias in EnglishAliases)
        {
            section.Names.Add(new SectionName
            {
                Id = Derive(section.Id, (byte)(n++)), Name = alias, Culture = "en",
                IsDefault = false, IsPlural = false, IsBuiltIn = true,
            });
        }
    }
}
