/*
 * Three ruler tick sizes, declared from Major through Middle to Minor.
 */
namespace rallezo.Services.Editor
{
    public enum RulerTickSize
    {
        Major,
        Middle,
        Minor,
    }
}
