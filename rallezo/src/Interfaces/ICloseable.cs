/*
 * Lets callers ask an object to close without knowing its concrete type.
 */
namespace rallezo.Interfaces;

public interface ICloseable
{
    void Close();
}
