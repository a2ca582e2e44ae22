/*
 * Pairs an insert-menu group's header with the token keys it lists.
 */
using System.Collections.Generic;

namespace rallezo.ViewModels.Templates;

public sealed record TemplateTokenMenu(string Header, IReadOnlyList<string> Keys);
