/*
 * Turns a list of part files into printed copy labels: each file expands into one draft per
 * printed copy, and copies past the set's numbered range become spares. For single-style files
 * that carry their own number, Starts first works out where each file's numbering begins, pushing
 * later numbers up by the extra copies of earlier files. Label builds each copy's text from that
 * start. WithTotal then appends a running total found by Count over all drafts at once, so every
 * draft must exist before any total is computed. Plan also returns the start per file, the totals
 * each file offers, and labels shared by more than one part.
 */
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Metadata.Models;

namespace rallezo.Services.Printing;

public static class CopyLabelPlanner
{
    public static CopyLabelPlan Plan(IEnumerable<CopyLabelFile> files, CopyLabelSet? set = null)
    {
        // Materialised once because list positions serve as file indexes in drafts, starts and
        // counts.
        var ordered = files.ToList();
        var (starts, shift, sectionShifts) = Starts(ordered);
        var drafts = ordered.SelectMany((file, index) =>
        {
            var gross = Math.Max(0, file.CopiesToPrint);
            // Copies above lastNumbered are spares; e.g. FirstCopy 1, CopiesToPrint 5, no
            // CopiesInSet, Spares 2 gives SetEnd 5 and lastNumbered 3, so copies 4 and 5 are
            // spares.
            var lastNumbered = Math.Max(0, SetEnd(file) - file.Numbering.Spares);
            return Enumerable.Range(file.FirstCopy, gross).Select(copy => copy <= lastNumbered
                ? Label(file, index, copy, starts.GetValueOrDefault(index))
                : new Draft(file, index, copy, file.Numbering.Spares == 1
                    ? file.Numbering.SpareLabel!
                    : $"{file.Numbering.SpareLabel} {copy - lastNumbered}", 0, false, true));
        }).ToList();

        var run = new Run(drafts, shift, sectionShifts, set ?? new CopyLabelSet(null, null));
        var labels = drafts.Select(d => WithTotal(d, run)).ToList();
        // Each offered total is measured on the file's first draft, so a file that prints no
        // copies has no drafts and gets no entry here.
        var counts = drafts.GroupBy(d => d.FileIndex).ToDictionary(
            g => ordered[g.Key].Key,
            g => (IReadOnlyDictionary<CopyTotal, int?>)CopyTotals.Offered(ordered[g.Key].Numbering.Style, ordered[g.Key].Numbering.Number)
                .ToDictionary(total => total, total => Count(g.First(), total, run).Count));
        var collisions = drafts
            .Where(d => d.IsPart)
            .GroupBy(d => (Label: d.File.Numbering.Prefix + d.Text,
                Section: d.File.Numbering.Number == CopyPartNumberSource.CopyPartNumberInSection ? d.File.SectionId : null))
            .Where(g => g.Count() > 1)
            .Select(g => g.Key.Label)
            .Distinct()
            .ToList();
        return new CopyLabelPlan(labels, collisions, starts.ToDictionary(s => ordered[s.Key].Key, s => s.Value), counts);
    }

    /// <summary>
    /// Handles only single-style files with an own number, in order of section, sub and file
    /// position. Shifts are kept per key, (true, SectionId) for own-number files and (false, null)
    /// otherwise, so each file starts after the extra copies of the files before it.
    /// </summary>
    private static (Dictionary<int, CopyLabelStart> Starts, int Shift, Dictionary<Guid, int> SectionShifts) Starts(IReadOnlyList<CopyLabelFile> files)
    {
        var starts = new Dictionary<int, CopyLabelStart>();
        var shifts = new Dictionary<(bool Part, Guid? Section), int>();
        var sectionShifts = new Dictionary<int, int>();
        var ordered = files
            .Select((file, index) => (File: file, index, Own: OwnNumber(file)))
            .Where(p => p.File.Numbering.Style == CopyNumberStyle.CopyNumberPart && p.Own is not null)
            .OrderBy(p => p.Own!.Value.Section).ThenBy(p => p.Own!.Value.Sub).ThenBy(p => p.index);
        foreach (var (file, i, own) in ordered)
        {
            var (section, sub) = own!.Value;
            var numbering = file.Numbering;
            var key = numbering.Number == CopyPartNumberSource.CopyPartNumberInSection ? (true, file.SectionId) : (false, (Guid?)null);
            var highest = shifts.GetValueOrDefault(key);
            var firstCopy = file.FirstLabel ?? section + highest;
            // A fixed FirstLabel also resets the running shift, so later files in the same key
            // continue from it.
            if (file.FirstLabel is { } layingOver)
            {
                highest = layingOver - section;
            }
            int first;
            if (sub > 0)
            {
                var ownSub = file.FirstSubLabel;
                // Sub-numbered files take their sub start from FirstSubLabel, or from the sub
                // number plus the extras already used in this ensemble number; a FirstSubLabel
                // rebases that section shift.
                first = ownSub > 0 ? ownSub : sub + sectionShifts.GetValueOrDefault(section);
                if (file.FirstSubLabel > 0)
                {
                    sectionShifts[section] = first - sub;
                }
            }
            else
            {
                var ownSub = file.FirstSubLabel;
                // Without a sub start, 1 when the first copy is printed, else 0, which lets Label
                // number copies as plain numbers.
                first = ownSub > 0 ? ownSub : numbering.FirstCopy == CopyFirstCopy.CopyFirstCopyNumbered ? 1 : 0;
            }
            starts[i] = new CopyLabelStart(firstCopy, first);
            var players = Players(file);
            // Example: ensemble numbers 3 and 4 with Added extras and one player each; file 3
            // prints 3 copies, so extra is 2, file 3 starts at 3 and file 4 at 4 + 2 = 6.
            var extra = Math.Max(0, file.CopiesToPrint - players);
            if (sub > 0)
            {
                sectionShifts[section] = sectionShifts.GetValueOrDefault(section) + extra;
            }
            else if (first == 0 && numbering.ExtraCopies == CopyExtraCopies.CopyExtraAdditions)
            {
                highest += extra;
            }
            shifts[key] = highest;
        }
        // Own-number shifts are re-keyed by SectionId for SectionLastNumber; the shared shift
        // feeds NumberOnly totals.
        var floating = shifts
            .Where(s => s.Key.Part && s.Key.Section.HasValue)
            .ToDictionary(s => s.Key.Section!.Value, s => s.Value);
        return (starts, shifts.GetValueOrDefault((false, null)), floating);
    }

    /// <summary>
    /// Combined parts count as several players only under Multiply or Added, and never fewer than
    /// one.
    /// </summary>
    private static int Players(CopyLabelFile file) =>
        file.Numbering.CombinedParts == CopyCombinedParts.CopyCombinedEachPlayer
                || file.Numbering.ExtraCopies == CopyExtraCopies.CopyExtraAdditions
            ? Math.Max(1, file.CombinedCount)
            : 1;

    /// <summary>
    /// Own-number files use the section number with sub 0; others use the ensemble number with a
    /// sub clamped at 0; null when the number is missing.
    /// </summary>
    private static (int Section, int Sub)? OwnNumber(CopyLabelFile file) =>
        file.Numbering.Number == CopyPartNumberSource.CopyPartNumberInSection
            ? file.SectionNumber is { } section
                ? (section, 0)
                : null
            : file.EnsembleNumber is { } ensemble ? (ensemble, Math.Max(0, file.SubNumber)) : null;

    private static Draft Label(CopyLabelFile file, int fileIndex, int copy, CopyLabelStart? labelStart)
    {
        var numbering = file.Numbering;
        if (numbering.Style == CopyNumberStyle.CopyNumberDesk || labelStart is null)
        {
            return new Draft(file, fileIndex, copy, copy.ToString(), copy, false);
        }
        var (start, firstSub) = labelStart;
        int At(int n) => start + n - 1;
        if (OwnNumber(file) is { } own && own.Sub > 0)
        {
            var format = file.SubNumbers ?? SubNumberFormat.Default;
            // The stored sub text replaces the formatted sub only on copy 1, and only when no sub
            // start was set and the start still equals the file's own sub number.
            var subText = copy == 1 && file.FirstSubLabel <= 0 && firstSub == file.SubNumber && file.SubNumberText is { } text
                ? text
                : format.Format(firstSub + copy - 1);
            return new Draft(file, fileIndex, copy, start + subText, start, true);
        }
        if (firstSub > 0)
        {
            return new Draft(file, fileIndex, copy, start + numbering.Suffix.Format(firstSub + copy - 1), start, true);
        }
        var players = Players(file);
        // Beyond the players, copies reuse the last player's number with a suffix: start 5,
        // players 2, copy 4 gives 6 plus suffix 2.
        return copy <= players || numbering.ExtraCopies == CopyExtraCopies.CopyExtraAdditions
            ? new Draft(file, fileIndex, copy, At(copy).ToString(), At(copy), true)
            : new Draft(file, fileIndex, copy, At(players) + numbering.Suffix.Format(copy - players), At(players), true);
    }

    private static CopyLabel WithTotal(Draft draft, Run run)
    {
        if (draft.IsSpare)
        {
            return new(draft.File.Key, draft.Copy, draft.Text, null, true);
        }
        var numbering = draft.File.Numbering;
        var shown = numbering.Prefix + draft.Text;
        // Non-part drafts of a single-style file always count by Played.
        var total = draft.IsPart || numbering.Style == CopyNumberStyle.CopyNumberDesk
            ? numbering.EffectiveTotal
            : CopyTotal.Played;
        var (number, count) = Count(draft, total, run);
        var running = draft.File.TotalOverride ?? count;
        var hasTotal = running is { } r && numbering.ShowTotalOn.HasTotal(number, r);
        // A part with no total shows no fraction bar; other labels ask the bar for the no-total
        // form.
        var fraction = draft.IsPart && !hasTotal ? "" : numbering.FractionBar.GetFractionBar(hasTotal);
        return new(draft.File.Key, draft.Copy,
            hasTotal ? $"{shown}{fraction}{running}" : shown + fraction,
            count, false);
    }

    private static (int Number, int? Count) Count(Draft draft, CopyTotal total, Run run)
    {
        var inSection = draft.File.Numbering.Number == CopyPartNumberSource.CopyPartNumberInSection;
        bool SameSection(Draft d) => Equals(d.File.SectionId, draft.File.SectionId);
        // Returns the number the label is counted at and the total, or null when there is none to
        // show.
        return total switch
        {
            CopyTotal.Played => (draft.Copy, SetEnd(draft.File) - draft.File.Numbering.Spares),
            CopyTotal.NumberOnly => (draft.Number,
                HighestPartNumbered(draft.File.HighestNumberInSet, run.Set.NotPartNumbered) is { } h
                    ? h + run.Shift
                    : null),
            CopyTotal.PartNumberOnly => (draft.Number, SectionLastNumber(draft, run)),
            CopyTotal.Part => Place(draft, run.Drafts.Where(d => d.IsPart && d.Number == draft.Number && (!inSection || SameSection(d)))),
            CopyTotal.ByType => Place(draft, run.Drafts.Where(d => !d.IsSpare && d.IsPart == draft.IsPart && SameSection(d))),
            CopyTotal.Overall => Place(draft, run.Drafts.Where(d => !d.IsSpare && d.IsPart == draft.IsPart)),
            _ => (0, null),
        };
    }

    /// <summary>
    /// Example: CopiesInSet 10, FirstCopy 3, printing 4 gives max(10, 6) = 10.
    /// </summary>
    private static int SetEnd(CopyLabelFile file) =>
        Math.Max(file.CopiesInSet ?? 0, file.FirstCopy + Math.Max(0, file.CopiesToPrint) - 1);

    private static int? SectionLastNumber(Draft draft, Run run)
    {
        if (draft.File.SectionId is not { } section)
        {
            return null;
        }
        // The highest section number among this section's parts, or the set's stated highest if
        // larger, raised by that section's shift; 0 means no total.
        var highest = run.Drafts.Where(d => d.IsPart && Equals(d.File.SectionId, section)).Select(d => d.File.SectionNumber ?? 0).DefaultIfEmpty(0).Max();
        var stated = run.Set.SectionHighest?.GetValueOrDefault(section) ?? 0;
        var last = Math.Max(stated, highest);
        return last == 0 ? null : last + run.SectionShifts.GetValueOrDefault(section);
    }

    private static int? HighestPartNumbered(int? highest, IReadOnlySet<int>? notPartNumbered)
    {
        // Steps down past unnumbered parts: highest 12 with {12, 11} excluded yields 10; null
        // stays null.
        while (highest is > 0 && notPartNumbered?.Contains(highest.Value) == true)
        {
            highest = highest is { } h ? h - 1 : null;
        }
        return highest;
    }

    private static (int Number, int? Count) Place(Draft draft, IEnumerable<Draft> group)
    {
        // Parts sort by their number and others by file and copy; the result is a 1-based position
        // and the group size.
        var ordered = group.OrderBy(d => d.IsPart ? d.Number : 0).ThenBy(d => d.FileIndex).ThenBy(d => d.Copy).ToList();
        return (ordered.IndexOf(draft) + 1, ordered.Count);
    }

    /// <summary>
    /// Number is the value totals and sorting use: the copy for consecutive labels, the start or
    /// derived number for parts, 0 for spares.
    /// </summary>
    private sealed record Draft(CopyLabelFile File, int FileIndex, int Copy, string Text, int Number, bool IsPart, bool IsSpare = false);

    private sealed record Run(IReadOnlyList<Draft> Drafts, int Shift, IReadOnlyDictionary<Guid, int> SectionShifts, CopyLabelSet Set);

    /// <summary>
    /// Single-style numbering always starts at 1, otherwise at the file's first desk number.
    /// </summary>
    public static int FirstCopyPrinted(this rallezo.Services.FileNaming.Models.FileModel file) =>
        file.CopyNumbering?.Style == CopyNumberStyle.CopyNumberPart
            ? 1
            : file.FirstDeskNumber;

    /// <summary>
    /// Copies the four values Label and Count read from file numbering out of the metadata.
    /// </summary>
    public static void ReadCopyLabelNumbers(this IFile file, FileMetadataModel metadata)
    {
        file.SubNumber = metadata.SubNumber;
        file.SubNumberText = metadata.SubNumberText;
        file.CombinedCount = metadata.CombinedCount;
        file.HighestNumberInSet = metadata.HighestNumberInSet;
    }
}
