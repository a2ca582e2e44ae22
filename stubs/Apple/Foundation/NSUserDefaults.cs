/*
 * Stands in for Foundation's NSUserDefaults. This machine has no macOS global defaults, so every
 * key reads as unset.
 */
namespace Foundation;

public class NSUserDefaults : NSObject
{
    public static NSUserDefaults StandardUserDefaults { get; } = new();

    public NSObject? this[string key] => null;

    public string? StringForKey(string defaultName) => (this[defaultName] as NSString)?.ToString();
}
