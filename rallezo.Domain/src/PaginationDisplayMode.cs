/*
 * Three display modes; Single is the default zero value.
 */
namespace rallezo.Domain.Entities;

public enum PaginationDisplayMode
{
    Single,
    Booklet,
    Accordion
}
