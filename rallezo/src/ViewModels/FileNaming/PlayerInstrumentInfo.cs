/*
 * Record equality compares all eight values, including the PartDesignation type from the
 * instrumentation parsing model.
 */
#pragma warning disable IDE0161
using rallezo.Services.InstrumentationParsing.Model;

namespace rallezo.ViewModels.FileNaming;

/// <summary>
/// Number is nullable, so a label may have no number; SubNumber is stored beside its text form,
/// SubNumberText.
/// </summary>
public sealed record PlayerInstrumentInfo(
    string Label,
    int? Number,
    bool HasSequenceNumber,
    bool IsSinglePlayerPart,
    PartDesignation Designation,
    bool CanDesignate,
    int SubNumber,
    string SubNumberText);
