/*
 * Family filter option with a localized label; All carries a null FamilyId and no family.
 */
using System;
using rallezo.Lang;

namespace rallezo.ViewModels.Settings.Instrument;

public sealed record FamilyFilterViewModel(string Name, Guid? FamilyId)
{
    public static FamilyFilterViewModel All(TranslationSource translationSource) =>
        new(translationSource["AllFamilies"], null);
}
