/*
 * Turns file rows into copy-label plans. AssignAsync and PreviewAsync choose which files to number
 * and group them into runs. SetOf gathers the part numbers used across all files. PlanAsync reads
 * the desk-number template and each ensemble's sub-number format once, then hands each run,
 * converted by ToLabelFile, to CopyLabelPlanner. AssignAsync writes each numbered file's labels
 * back as a copy-to-text dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using rallezo.Domain.Entities;
using rallezo.Services.Canvas;
using rallezo.Services.Editor.Models;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Settings;

namespace rallezo.Services.Printing;

// Loads the template and the ensembles' sub-number formats, pushes them into CopyLabelPlanner,
// and paints the result back onto the file rows.
public sealed class CopyLabelService : ICopyLabelService
{
    private readonly IEditorService _editorService;
    private readonly IFileNamingProfileService _fileNamingProfileService;
    private readonly ICopyLabelTexts _texts;

    public CopyLabelService(
        IEditorService editorService,
        IFileNamingProfileService fileNamingProfileService,
        ICopyLabelTexts texts)
    {
        _editorService = editorService;
        _fileNamingProfileService = fileNamingProfileService;
        _texts = texts;
    }

    // The set is taken across every file, not just the numbered ones.
    public async Task<CopyLabelPlan> AssignAsync(IEnumerable<FileModel> files)
    {
        var numbered = files
            .Where(f => f.IsSelected && f.AddNumbering && f.NumCopies > 0)
            .ToList();

        // Every file is cleared, so rows that are deselected or no longer numbered lose labels
        // from an earlier assignment.
        foreach (var file in files)
            file.CopyLabels = null;

        // With a single run PlanAsync returns exactly one plan, which is empty with null starts
        // and counts when no file is numbered.
        var plan = (await PlanAsync([numbered], SetOf(files))).Single();
        // Labels are matched to files by reference on the key, and ToDictionary throws if one file
        // gets two labels for the same copy.
        foreach (var file in numbered)
            file.CopyLabels = plan.Labels
                .Where(l => ReferenceEquals(l.Key, file))
                .ToDictionary(l => l.Copy, l => l.Text);
        return plan;
    }

    // Selected files are planned as one run; every other numbered file is planned on its own.
    public async Task<CopyLabelPlan> PreviewAsync(IEnumerable<FileModel> files)
    {
        var numbered = files.Where(f => f.AddNumbering && f.NumCopies > 0).ToList();
        // Run zero always holds the selected files, even when empty, so plans[0] is the selected
        // run; for example, selected A and B with unselected C give runs [A, B] and [C].
        var runs = new IReadOnlyList<FileModel>[] { numbered.Where(f => f.IsSelected).ToList() }
            .Concat(numbered.Where(f => !f.IsSelected).Select(f => (IReadOnlyList<FileModel>)new[] { f })).ToArray();
        var plans = await PlanAsync(runs, SetOf(files));

        // Clashes come only from the selected run. Starts and counts from all runs are merged, and
        // ToDictionary throws if two runs report the same key.
        return new CopyLabelPlan(
            plans.SelectMany(p => p.Labels).ToArray(),
            plans[0].Clashes.ToArray(),
            plans.SelectMany(p => p.Starts ?? new Dictionary<object, CopyLabelStart>())
                .ToDictionary(s => s.Key, s => s.Value),
            plans.SelectMany(p => p.Counts ?? new Dictionary<object, IReadOnlyDictionary<CopyTotal, int?>>())
                .ToDictionary(c => c.Key, c => c.Value));
    }

    public async Task<TotalStyle> GetTemplateTotalStyleAsync()
    {
        var template = await _editorService
            .GetPartNumbersCanvasObjectModelByIdAsync(DefaultCanvasObjectSettings.DeskNumbersCanvasObjectId);

        return template?.TotalStyle ?? TotalStyle.TotalOnAll;
    }

    private static CopyLabelSet SetOf(IEnumerable<FileModel> files)
    {
        // A combined part adds every number it covers, so orchestra index 3 with CombinedCount 2
        // adds 3 and 4.
        var topNumbers = files
            .Where(f => !PartNumberingMustFollowTheLineNumber(f) && f.PlayerWithinOrchestraIndex is not null)
            .SelectMany(f => PartNumberSpan(f.PlayerWithinOrchestraIndex!.Value, f));

        // Each section keeps only its highest covered index; section indexes 1 and 2, the second
        // with CombinedCount 2, give 3.
        var sectionNumbers = files
            .Where(f => PartNumberingMustFollowTheLineNumber(f) && f.PlayerWithinSectionIndex is not null
                                                               && FileSection.SectionId(f) is not null)
            .GroupBy(f => FileSection.SectionId(f)!.Value)
            .ToDictionary(
                g => g.Key,
                g => g.SelectMany(f => PartNumberSpan(f.PlayerWithinSectionIndex!.Value, f)).Max());

        return new CopyLabelSet(topNumbers.ToHashSet(), sectionNumbers);
    }

    // Sub-number formats are read once per ensemble from the file naming profiles.
    private async Task<IReadOnlyList<CopyLabelPlan>> PlanAsync(
        IReadOnlyList<IReadOnlyList<FileModel>> runs,
        CopyLabelSet set)
    {
        // Returns one empty plan per run without calling the editor or profile services.
        if (runs.All(r => r.Count == 0))
            return runs.Select(_ => new CopyLabelPlan([], [], null, null)).ToList();

        var template = await _editorService
            .GetPartNumbersCanvasObjectModelByIdAsync(DefaultCanvasObjectSettings.DeskNumbersCanvasObjectId);
        var totalStyle = template?.TotalStyle ?? TotalStyle.TotalOnAll;
        // Without a template, the total style is OfTotal and the fraction bar is shown per
        // section.
        var fractionBar = template?.FractionBarDisplayType ?? FractionBarDisplayType.WhenTotal;

        var subNumbers = new Dictionary<Guid, SubNumberFormat>();
        // Ensembles are collected across all runs and their profiles are awaited one after
        // another.
        foreach (var ensembleId in runs.SelectMany(r => r)
                     .Select(f => f.SectionDetails?.EnsembleId)
                     .OfType<Guid>()
                     .Distinct())
            subNumbers[ensembleId] = (await _fileNamingProfileService.GetForEnsembleAsync(ensembleId)).SubNumbers;

        return runs
            .Select(run => CopyLabelPlanner.Plan(
                run.Select(file => ToLabelFile(file, totalStyle, fractionBar, subNumbers, _texts.DefaultSpareLabel)),
                set))
            .ToList();
    }

    public static CopyLabelFile ToLabelFile(
        FileModel file, TotalStyle templateTotalStyle, FractionBarDisplayType fractionBar,
        IReadOnlyDictionary<Guid, SubNumberFormat>? subNumbers = null,
        string defaultSpareLabel = "Spare")
    {
        // A file without its own settings gets continuous numbering from its parts, every copy
        // numbered, letter suffixes with no separator, and no spares.
        var numbering = file.CopyNumbering ?? new CopyNumberingSettings(
                CopyNumberStyle.CopyNumberDesk, CopyPartNumberSource.CopyPartNumberInEnsemble, CopyFirstCopy.CopyFirstCopyPlain,
                CopyCombinedParts.CopyCombinedEachPlayer, CopyExtraCopies.CopyExtraAdditions, SubNumberStyle.SubNumberLetters,
                string.Empty, null, 0, null);

        var copyNumbering = new CopyNumbering(
            numbering.Style, numbering.Number, numbering.FirstCopy, numbering.CombinedParts, numbering.ExtraCopies,
            new SubNumberFormat(numbering.SuffixStyle, numbering.SuffixSeparator, false, false),
            file.DeskNumberPrefix ?? string.Empty, numbering.Total, templateTotalStyle, fractionBar,
            numbering.SpareCopies, string.IsNullOrWhiteSpace(numbering.SpareLabel) ? defaultSpareLabel : numbering.SpareLabel);

        // A missing sub-number becomes 0. The ensemble format is null when the file has no section
        // details or no format was loaded for its ensemble.
        return new CopyLabelFile(
            file, copyNumbering, FileSection.SectionId(file),
            file.PlayerWithinOrchestraIndex, file.PlayerWithinSectionIndex,
            file.SubNumber ?? 0, file.SubNumberText,
            file.SectionDetails is null ? null : subNumbers?.GetValueOrDefault(file.SectionDetails.EnsembleId),
            Math.Max(1, file.CombinedCount ?? 1),
            file.HighestNumberInSet,
            CopyLabelPlanner.FirstCopyPrinted(file),
            file.NumCopies,
            file.LastDeskNumber,
            file.FirstLabel,
            file.TotalOverride,
            file.FirstSubLabel ?? default);
    }

    /// <summary>
    /// A file with a null CopyNumbering fails this pattern and is treated as not following the line
    /// number.
    /// </summary>
    internal static bool PartNumberingMustFollowTheLineNumber(FileModel f) => f is
    {
        AddNumbering: true,
        CopyNumbering.Style: CopyNumberStyle.CopyNumberPart,
        CopyNumbering.Number: CopyPartNumberSource.CopyPartNumberInSection,
    };

    /// <summary>
    /// Never empty, because a missing, zero or negative CombinedCount still yields the single
    /// number first.
    /// </summary>
    internal static IEnumerable<int> PartNumberSpan(int first, FileModel f) =>
        Enumerable.Range(first, Math.Max(1, f.CombinedCount ?? 1));
}
