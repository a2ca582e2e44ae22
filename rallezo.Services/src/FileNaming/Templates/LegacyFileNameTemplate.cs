/*
 * Turns a legacy file name, held as text and literal components, into a template with arranger and
 * orchestrator conditionals. Build reproduces what the old removal modes produced by cutting the
 * arranger or orchestrator span out of the flat name. Convert compares candidate conditional
 * templates against those results for each of the four presence cases. It returns the first
 * candidate that matches all four, or else the closest one flagged for review.
 */
namespace rallezo.Services.FileNaming.Templates;

using System.Text;
using rallezo.Domain.Entities;


public static class LegacyFileNameTemplate
{
  /// <summary>
  /// Repeats of each mark are collapsed separately, so only repeats of the same mark merge: "__"
  /// becomes "_", but "_-" stays as it is.
  /// </summary>
  public static IReadOnlyList<string> Punctuation { get; } = [" ", ",", ".", "-", "_", "|", "!", "=", "+", "*", "^", "%", "(", ")", "[", "]", "{", "}"];

  /// <summary>
  /// Pairs each legacy removal mode with the has-arranger and has-orchestrator flags whose
  /// expansion must equal it. NoArr strips the arranger parts, so it goes with no arranger and an
  /// orchestrator present.
  /// </summary>
  private static readonly (ArrOrch occurrence, bool arranger, bool orchestrator)[] Cases =
  [
    (ArrOrch.Complete, true, true),
    (ArrOrch.NoArr, false, true),
    (ArrOrch.NoOrch, true, false),
    (ArrOrch.NoArrOrch, false, false),
  ];
  /// <summary>
  /// These placeholders are matched as exact text, both inside the flat name and against whole
  /// components.
  /// </summary>
  private const string ArrangerFirstName = "<ArrangerFirstName>";
  private const string ArrangerLastName = "<ArrangerLastName>";
  private const string OrchestratorFirstName = "<OrchestratorFirstName>";
  private const string OrchestratorLastName = "<OrchestratorLastName>";

  /// <summary>
  /// Complete keeps the name as it is, even when it is null. Every other mode needs all three
  /// strings and gives null if any is missing.
  /// </summary>
  public static string? Build(string? flat, ArrOrch type, string? arrToken, string? orchToken)
  {
    if (type == ArrOrch.Complete)
    {
      return flat;
    }

    if (flat == null || arrToken == null || orchToken == null)
    {
      return null;
    }

    List<string> items = type switch
    {
      ArrOrch.NoArr => [arrToken, ArrangerFirstName, ArrangerLastName],
      ArrOrch.NoOrch => [orchToken, OrchestratorFirstName, OrchestratorLastName],
      _ => [arrToken, orchToken, ArrangerFirstName, ArrangerLastName, OrchestratorFirstName, OrchestratorLastName],
    };

    // Example: "Title_Arr._<ArrangerLastName>_Score" in NoArr mode loses "Arr._<ArrangerLastName>",
    // becoming "Title__Score" and then "Title_Score".
    return RemoveDoublePunctuation(RemoveSpan(flat, items));
  }

  private static string RemoveSpan(string input, List<string> items)
  {
    // Only the first occurrence of each present item counts, and the spans are sorted by position.
    List<(int index, string item)> spans =
    [
        .. items.Where((item) => input.IndexOf(item) != -1)
                .Select((item) => (input.IndexOf(item), item))
                .Order(),
    ];
    // Cuts from the start of the earliest item to the end of the item that starts last. Replace
    // then drops every copy of that text, not only the first.
    return spans.Count > 0
        ? input.Replace(
            input.Substring(spans[0].index, spans[^1].index - spans[0].index + spans[^1].item.Length),
            ""
        )
        : input;
  }

  private static string RemoveDoublePunctuation(string input)
  {
    foreach (string punctum in Punctuation)
    {
      // The loop is needed because one Replace pass turns "___" into "__".
      while (input.Contains(punctum + punctum))
      {
        input = input.Replace(punctum + punctum, punctum);
      }
    }

    return input;
  }

  public static Conversion Convert(IReadOnlyList<(string text, bool literal)> components, string? arrToken, string arrText, string? orchToken, string orchText)
  {
    string flat = string.Concat(components.Select((c) => c.text));
    // Label tokens are swapped for their texts because Write inlines the same texts, so expansions
    // compare as plain strings.
    string?[] expected = Cases.Select((c) => WithLabels(Build(flat, c.occurrence, arrToken, orchToken), arrToken!, arrText, orchToken!, orchText)
            ).ToArray();

    // If the name has none of the items, each list is just null, meaning no conditional for that
    // part.
    List<(int first, int last)?> arrangerSpans = Spans(components, [arrToken!, ArrangerFirstName, ArrangerLastName]);
    List<(int first, int last)?> orchestratorSpans = Spans(components, [orchToken!, OrchestratorFirstName, OrchestratorLastName]);

    Conversion? closest = null;
    int best = -1;
    foreach ((int first, int last)? arr in arrangerSpans)
    {
      foreach ((int first, int last)? orch in orchestratorSpans)
      {
        // Crossing spans cannot become nested conditionals, so they are skipped; nested or
        // disjoint spans are tried.
        if (Overlap(arr, orch))
        {
          continue;
        }

        string candidate = Write(components, arr, orch, arrToken!, arrText, orchToken!, orchText);
        FileNameTemplate template = FileNameTemplate.Parse(candidate);

        // Counts the cases in which this candidate's expansion equals the legacy result.
        int matches = Cases.Select((c, i) => template.Expand(c.arranger, c.orchestrator) == expected[i]).Count((match) => match);
        if (matches == Cases.Length)
        {
          return new Conversion(candidate, false);
        }

        // Since best starts at -1, the first candidate is always kept, even with no matches. The
        // strict comparison keeps the earliest candidate among ties.
        if (matches > best)
        {
          closest = new Conversion(candidate, true);
          best = matches;
        }
      }
    }

    // Only reached when every pair crosses: the labels are inlined with no conditionals, and the
    // result is flagged.
    return closest ?? new Conversion(Write(components, null, null, arrToken!, arrText, orchToken!, orchText), true);
  }

  /// <summary>
  /// A null template passes through, and every occurrence of each token is replaced.
  /// </summary>
  private static string? WithLabels(string? template, string arrToken, string arrText, string orchToken, string orchText)
  {
    if (template == null)
    {
      return null;
    }

    if (arrToken != null)
    {
      template = template.Replace(arrToken, arrText ?? "");
    }

    if (orchToken != null)
    {
      template = template.Replace(orchToken, orchText ?? "");
    }

    return template;
  }

  private static List<(int first, int last)?> Spans(IReadOnlyList<(string text, bool literal)> components, string[] items)
  {
    // Collects the indices of components whose whole text equals one of the items.
    int[] indices = components.Select((c, i) => (c.text, i)).Where((c) => items.Contains(c.text)).Select((c) => c.i).ToArray();
    if (indices.Length == 0)
    {
      return [null];
    }

    int min = indices.Min();
    int max = indices.Max();

    // The first span covers everything between the outermost matches, whatever those components
    // are. The spans that follow extend it over runs of literals on one side only.
    List<(int first, int last)?> spans = [(min, max)];
    for (int length = 1; ; length++)
    {
      // Example: if components 0 and 1 are literals and 5 is not, a run at 2..4 yields (2,4),
      // (1,4) and (0,4).
      bool right = max + length < components.Count && Enumerable.Range(max + 1, length).All((i) => components[i].literal);
      bool left = min - length >= 0 && Enumerable.Range(min - length, length).All((i) => components[i].literal);
      if (!right && !left)
      {
        return spans;
      }

      if (right)
      {
        spans.Add((min, max + length));
      }

      if (left)
      {
        spans.Add((min - length, max));
      }
    }
  }

  /// <summary>
  /// True only for spans that intersect without either containing the other. For example, (1,4) and
  /// (3,6) cross, while (1,6) and (3,4) nest; a null span never overlaps.
  /// </summary>
  private static bool Overlap((int first, int last)? a, (int first, int last)? b)
  {
    return a.HasValue && b.HasValue &&
      a.Value.first <= b.Value.last && b.Value.first <= a.Value.last &&
      !(a.Value.first <= b.Value.first && b.Value.last <= a.Value.last) &&
      !(b.Value.first <= a.Value.first && a.Value.last <= b.Value.last);
  }

  private static string Write(
    IReadOnlyList<(string text, bool literal)> components,
    (int first, int last)? arranger, (int first, int last)? orchestrator,
    string arrToken,
    string arrText,
    string orchToken,
    string orchText
  )
  {
    List<(int first, int last, string condition)> groups = [];
    if (arranger.HasValue)
    {
      groups.Add((arranger.Value.first, arranger.Value.last, "Arranger"));
    }

    if (orchestrator.HasValue)
    {
      groups.Add((orchestrator.Value.first, orchestrator.Value.last, "Orchestrator"));
    }

    StringBuilder builder = new();
    for (int i = 0; i < components.Count; i++)
    {
      // When both groups start at the same component, the one ending later opens first, so the
      // nesting stays balanced.
      foreach ((int, int, string condition) g in groups.Where((g) => g.first == i).OrderByDescending((g) => g.last))
      {
        builder.Append($"<if:{g.condition}>");
      }

      string text = components[i].text;
      // Label tokens become their label text, so the template holds the label as literal text.
      builder.Append(text == arrToken ? arrText : text == orchToken ? orchText : text);

      // Each group ending here gets one closing tag; the tag names no condition, so the closing
      // order does not matter.
      foreach ((int, int, string condition) g in groups.Where((g) => g.last == i))
      {
        builder.Append("</if>");
      }
    }

    return builder.ToString();
  }

  /// <summary>
  /// Holds the written template and whether it failed to reproduce every legacy case.
  /// </summary>
  public sealed record Conversion(string Template, bool NeedsReview);
}
