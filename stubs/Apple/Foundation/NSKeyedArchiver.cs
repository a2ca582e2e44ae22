/*
 * Stands in for Foundation's keyed archiving (NSCoder, NSKeyedArchiver, NSKeyedUnarchiver). An
 * archive here is UTF-8 JSON: the archived class's name under "$class" and the values the object
 * encodes under their keys. Only classes that encode themselves (INSCoding) can be archived.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using ObjCRuntime;

namespace Foundation;

internal interface INSCoding
{
    void EncodeTo(NSCoder encoder);
}

public abstract class NSCoder : NSObject
{
    private const string ClassKey = "$class";

    private protected NSCoder(JsonObject values)
    {
        Values = values;
    }

    private protected JsonObject Values { get; }

    internal void Encode(string? value, string key) => Values[key] = value;

    internal void Encode(double value, string key) => Values[key] = value;

    internal void Encode(long value, string key) => Values[key] = value;

    internal string? DecodeString(string key) => Values[key]?.GetValue<string>();

    internal double DecodeDouble(string key) => Values[key]?.GetValue<double>() ?? 0;

    internal long DecodeLong(string key) => Values[key]?.GetValue<long>() ?? 0;

    private protected string? ClassName
    {
        get => DecodeString(ClassKey);
        set => Encode(value, ClassKey);
    }
}

public class NSKeyedArchiver : NSCoder
{
    private NSKeyedArchiver() : base([])
    {
    }

    /// <summary>
    /// requiresSecureCoding is ignored here, so any INSCoding class archives; in Foundation, true
    /// makes archiving fail for a class that does not adopt NSSecureCoding.
    /// </summary>
    public static NSData? GetArchivedData(NSObject @object, bool requiresSecureCoding, out NSError? error)
    {
        if (@object is not INSCoding coding)
        {
            error = new NSError(@object.GetType().Name + " does not support keyed archiving.");
            return null;
        }

        var archiver = new NSKeyedArchiver { ClassName = @object.GetType().Name };
        coding.EncodeTo(archiver);

        error = null;
        return new NSData(JsonSerializer.SerializeToUtf8Bytes(archiver.Values));
    }
}

public class NSKeyedUnarchiver : NSCoder
{
    private NSKeyedUnarchiver(JsonObject values) : base(values)
    {
    }

    /// <summary>
    /// Returns null with an error when the data is no archive or holds another class.
    /// </summary>
    public static NSObject? GetUnarchivedObject(Class cls, NSData data, out NSError? error)
    {
        try
        {
            var values = JsonSerializer.Deserialize<JsonObject>(data.Bytes);
            var unarchiver = values is null ? null : new NSKeyedUnarchiver(values);

            // The archived class name must equal the name asked for exactly, so a subclass is
            // refused here; Foundation's unarchiver also accepts a subclass of the class asked
            // for.
            if (unarchiver?.ClassName != cls.Name || !typeof(INSCoding).IsAssignableFrom(cls.Type))
            {
                error = new NSError("The data is not an archived " + cls.Name + ".");
                return null;
            }

            error = null;
            return (NSObject)Activator.CreateInstance(
                cls.Type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, [unarchiver], null)!;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException or TargetInvocationException)
        {
            error = new NSError("The data could not be read: " + (e.InnerException ?? e).Message);
            return null;
        }
    }
}
