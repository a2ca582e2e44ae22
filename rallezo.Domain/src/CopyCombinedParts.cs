/*
 * Whether combined parts are copied per player or as one part, each with display text.
 */
using System.ComponentModel;

namespace rallezo.Domain.Entities;

public enum CopyCombinedParts
{
    [Description("Copy Each Player Individually")]
    CopyCombinedEachPlayer,
    [Description("Copy as One Part")]
    CopyCombinedOneNumber
}
