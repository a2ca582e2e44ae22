/*
 * A single-method contract for anything that can be closed.
 */
namespace rallezo.Interfaces;

public interface ICloseable
{
    void Close();
}
