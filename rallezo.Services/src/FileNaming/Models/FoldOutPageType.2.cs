/*
 * Marks whether a page is the left or right side of a foldout, or neither.
 */
using rallezo.Domain.Entities;

namespace rallezo.Services.FileNaming.Models;

public enum FoldOutPageType
{
    None,
    Left,
    Right
}
