/*
 * A class with no members beyond an empty constructor.
 */
namespace rallezo.Services.Results;

public class EmptyResult
{
    public EmptyResult() { }
}
