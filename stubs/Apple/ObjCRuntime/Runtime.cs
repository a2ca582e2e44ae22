/*
 * Stands in for ObjCRuntime's Class and Runtime. A Class names a managed stand-in type. No
 * Objective-C runtime exists here, so no native handle maps to an object.
 */
using Foundation;

namespace ObjCRuntime;

public class Class
{
    public Class(Type type)
    {
        Type = type;
    }

    internal Type Type { get; }

    internal string Name => Type.Name;
}

public static class Runtime
{
    public static T? GetNSObject<T>(nint ptr) where T : NSObject => null;
}
