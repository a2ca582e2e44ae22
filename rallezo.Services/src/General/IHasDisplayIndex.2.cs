/*
 * Implemented by items that carry a settable display position.
 */
namespace rallezo.Services.General;

public interface IHasDisplayIndex
{
    int DisplayIndex { get; set; }
}
