/*
 * Renders work details templates by resolving token keys against the string properties of a work
 * model, with the has flags deciding which conditionals apply. It also checks whether arranger or
 * orchestrator variables sit outside a matching conditional. ConvertLabels wraps runs of those
 * variables in conditionals, first for the arranger and then for the orchestrator, and turns label
 * tokens into literal text.
 */
namespace rallezo.Services.FileNaming.Templates;

using System.Reflection;
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming.Models;

/// <summary>
/// Renders and converts work details text templates.
/// </summary>
public static class WorkDetailsTemplate
{
  /// <summary>
  /// Label tokens never resolve to a property; ConvertLabels replaces them with literal label text.
  /// </summary>
  public const string ArrLabel = "ArrLabel";
  public const string OrchLabel = "OrchLabel";

  /// <summary>
  /// Each label key belongs to its key set, so a label and the names next to it end up in one
  /// conditional.
  /// </summary>
  private static readonly string[] ArrangerKeys = [ArrLabel, "ArrangerFirstName", "ArrangerLastName"];
  private static readonly string[] OrchestratorKeys = [OrchLabel, "OrchestratorFirstName", "OrchestratorLastName"];
  /// <summary>
  /// Keys are matched case-sensitively to public string properties. A key with no such property
  /// resolves to null, while a property holding null renders as an empty string.
  /// </summary>
  private static readonly Dictionary<string, PropertyInfo> WorkProperties =
      typeof(WorkModel).GetProperties(BindingFlags.Public | BindingFlags.Instance)
          .Where((p) => p.PropertyType == typeof(string))
          .ToDictionary((p) => p.Name, StringComparer.Ordinal);

  /// <summary>Renders a template for a full work model; the has flags are the work's own labels.</summary>
  public static string Render(string template, WorkModel work) =>
      Render(template, work, work.HasArranger == Arranger.Yes, work.HasOrchestrator == Orchestrator.Yes);

  /// <summary>
  /// Renders a template against the string properties of a work model. The has flags
  /// state whether an arranger or orchestrator is present.
  /// </summary>
  public static string Render(string template, WorkModel work, bool hasArranger, bool hasOrchestrator) =>
      FileNameTemplate.Parse(template).Render(hasArranger, hasOrchestrator,
          (key) => WorkProperties.TryGetValue(key, out PropertyInfo? property) ? (string?)property.GetValue(work) ?? "" : null);

  /// <summary>
  /// Whether the template holds an arranger variable outside an arranger conditional.
  /// </summary>
  public static bool LeavesOutArranger(string template) =>
      HasUngrouped(template, FileNameCondition.Arranger, ArrangerKeys);

  /// <inheritdoc cref="LeavesOutArranger"/>
  public static bool LeavesOutOrchestrator(string template) =>
      HasUngrouped(template, FileNameCondition.Orchestrator, OrchestratorKeys);

  private static bool HasUngrouped(string template, FileNameCondition condition, string[] keys) =>
      HasUngrouped(FileNameTemplate.Parse(template).Nodes, false, condition, keys);

  /// <summary>
  /// A token counts only if no enclosing conditional so far was a non-negated group for this
  /// condition. An arranger name inside an orchestrator group or a negated arranger group still
  /// counts.
  /// </summary>
  private static bool HasUngrouped(IEnumerable<FileNameTemplateNode> nodes, bool grouped, FileNameCondition condition, string[] keys) =>
        nodes.Any((node) => node switch
        {
          FileNameTokenNode token => !grouped && keys.Contains(token.Key),
          FileNameConditionalNode group => HasUngrouped(group.Children,
              grouped || (group.Condition == condition && !group.Negated), condition, keys),
          _ => false,
        });

  /// <summary>
  /// Wraps the arranger and orchestrator variables of a template in conditionals and replaces the
  /// label variables with the given label texts. A template without any arranger or orchestrator
  /// variable is returned unchanged.
  /// </summary>
  public static string? ConvertLabels(string? template, string arrText, string orchText)
  {
    FileNameTemplate parsed = FileNameTemplate.Parse(template);
    // Only top-level nodes are checked, so a template whose variables already sit inside
    // conditionals is returned unchanged. A null template comes back as an empty string.
    if (!parsed.Nodes.Any((n) => n is FileNameTokenNode t && (ArrangerKeys.Contains(t.Key) || OrchestratorKeys.Contains(t.Key))))
    {
      return template ?? "";
    }

    List<FileNameTemplateNode> nodes = Group(parsed.Nodes,
        FileNameCondition.Arranger, ArrangerKeys);
    // Arranger conditionals are neither keys nor literals, so they pass through this step
    // untouched and end orchestrator runs.
    nodes = Group(nodes, FileNameCondition.Orchestrator, OrchestratorKeys);
    // Labels are replaced only at the top level and among the direct children of conditionals.
    return FileNameTemplate.ToText(nodes.Select((node) => node switch
    {
      FileNameConditionalNode cond => cond with { Children = cond.Children.Select((c) => Label(c, arrText, orchText)).ToList() },
      _ => Label(node, arrText, orchText)
    }));
  }

  /// <summary>
  /// Any node other than a label token is returned as it is.
  /// </summary>
  private static FileNameTemplateNode Label(FileNameTemplateNode node, string arrText, string orchText) =>
      node is not FileNameTokenNode { Key: var key } ? node
        : key == ArrLabel ? new FileNameLiteralNode(arrText)
        : key == OrchLabel ? new FileNameLiteralNode(orchText)
        : node;

  private static bool IsKey(FileNameTemplateNode node, string[] keys) =>
      node is FileNameTokenNode t && keys.Contains(t.Key);

  /// <summary>
  /// Wraps each run of the given variables, together with the literals between them, in a conditional.
  /// </summary>
  private static List<FileNameTemplateNode> Group(IReadOnlyList<FileNameTemplateNode> nodes, FileNameCondition condition, string[] keys)
  {
    List<FileNameTemplateNode> result = [];
    int i = 0;
    // Example: Title, " - ", ArrLabel, " ", ArrangerLastName, ".pdf" becomes Title, " - ", a
    // conditional holding ArrLabel, " " and ArrangerLastName, and ".pdf".
    while (i < nodes.Count)
    {
      if (!IsKey(nodes[i], keys))
      {
        result.Add(nodes[i]);
        i++;
        continue;
      }

      int last = i;
      // The scan stops at the first node that is neither a key nor a literal. The last index moves
      // only on keys, so trailing literals stay outside the group.
      for (int j = i + 1; j < nodes.Count && (IsKey(nodes[j], keys) || nodes[j] is FileNameLiteralNode); j++)
      {
        last = IsKey(nodes[j], keys) ? j : last;
      }

      result.Add(new FileNameConditionalNode(condition.ToString(), condition, false, [.. nodes.Skip(i).Take(last - i + 1)]));
      // Resumes after the last key, so literals scanned past it are added again one by one.
      i = last + 1;
    }

    return result;
  }
}
