/*
 * A two-value enum: the default zero value is SingleFile, the other is MultipleFiles.
 */
namespace rallezo.Domain.Entities;

public enum FileScope
{
    SingleFile,
    MultipleFiles
}
