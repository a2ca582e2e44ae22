/*
 * Value record that pairs a template id with a page index.
 */
namespace rallezo.ViewModels.Pagination;

public record struct CreatePageModel(Guid TemplateId, int PageIndex);
