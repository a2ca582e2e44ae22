/*
 * Lists three ways to number copies of a part using numbers and letters.
 */
namespace rallezo.ViewModels.Printing;

/// <summary>
/// How copies of a part are numbered.
/// </summary>
public enum CopiesChoice
{
    NumberThenLetters,
    NumberThenNext,
    LettersFromFirst
}
