/*
 * Pairs a template id with the page index where a new page is created.
 */
using System;

namespace rallezo.ViewModels.Pagination;

public record struct CreatePageModel(Guid TemplateId, int PageIndex);
