/*
 * Four page selections; AllPages is the default zero value.
 */
namespace rallezo.Domain.Entities;

public enum Pages
{
    AllPages,
    OddPages,
    EvenPages,
    CurrentPage
}
