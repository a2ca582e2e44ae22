/*
 * Immutable records with no logic: a job's inputs go in CopyLabelFile, and its results come out as
 * CopyLabel entries and a CopyLabelStart.
 */
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentsAndSections.Models;
using System.Diagnostics.CodeAnalysis;

namespace rallezo.Services.Printing;


/// <summary>
/// Record equality compares every field, including Key by its own Equals, so two jobs differing
/// only in an optional count are distinct.
/// </summary>
public sealed record CopyLabelFile(
   object Key,
   CopyNumbering Numbering,
   Guid? SectionId = null,
   int? EnsembleNumber = null,
   int? SectionNumber = null,
   int SubNumber = 0,
   string? SubNumberText = null,
   SubNumberFormat? SubNumbers = null,
   int CombinedCount = 1,
   int? HighestNumberInSet = null,
   int FirstCopy = 1,
   int CopiesToPrint = 1,
   int? CopiesInSet = null,
   int? FirstLabel = null,
   int? TotalOverride = null,
   int FirstSubLabel = 0);


public sealed record CopyNumbersDefaults(
   bool Numbered,
   string? Prefix,
   CopyNumberingSettings? CopyNumbering);

public sealed record CopyLabel(
   object Key,
   int Copy,
   string Text,
   int? Counted = null,
   bool IsSpare = false);

public sealed record CopyLabelStart(int Number, int SubNumber);
