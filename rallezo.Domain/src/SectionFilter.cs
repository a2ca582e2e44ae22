/*
 * Lists instrument section groups, with None as the first member and therefore the enum's default
 * value.
 */
namespace rallezo.Domain.Entities
{
    public enum SectionFilter
    {
        None,
        Woodwind,
        Brass,
        Percussion,
        Guitar,
        Harp,
        Keyboard,
        Strings,
        WBP,
    }
}
