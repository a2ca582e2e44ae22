/*
 * Stands in for Foundation's NSString, NSData, NSNumber, NSError, NSUrl and NSStringEncoding: plain
 * managed values.
 */
using System.Text;

namespace Foundation;

public enum NSStringEncoding : ulong
{
    UTF8 = 4,
}

public class NSString : NSObject
{
    private readonly string _value;

    internal NSString(string value)
    {
        _value = value;
    }

    /// <summary>
    /// Returns null when the bytes are not valid in the encoding.
    /// </summary>
    public static NSString? FromData(NSData data, NSStringEncoding encoding)
    {
        try
        {
            return new NSString(GetEncoding(encoding).GetString(data.Bytes));
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }

    public override string ToString() => _value;

    internal static Encoding GetEncoding(NSStringEncoding encoding) => encoding switch
    {
        NSStringEncoding.UTF8 => new UTF8Encoding(false, true),
        _ => throw new ArgumentOutOfRangeException(nameof(encoding), encoding, null)
    };
}

public class NSData : NSObject
{
    internal NSData(byte[] bytes)
    {
        Bytes = bytes;
    }

    internal byte[] Bytes { get; }

    public static NSData FromArray(byte[] buffer) => new((byte[])buffer.Clone());

    public static NSData FromString(string s, NSStringEncoding encoding) => new(NSString.GetEncoding(encoding).GetBytes(s));

    public byte[] ToArray() => (byte[])Bytes.Clone();
}

public class NSNumber : NSObject
{
    internal NSNumber(bool value)
    {
        BoolValue = value;
    }

    public bool BoolValue { get; }
}

/// <summary>
/// Only a description is kept in this stub; Foundation's NSError also carries a domain, a code and
/// a user-info dictionary.
/// </summary>
public class NSError : NSObject
{
    internal NSError(string localizedDescription)
    {
        LocalizedDescription = localizedDescription;
    }

    public string LocalizedDescription { get; }
}

public class NSUrl : NSObject
{
    private NSUrl(string path)
    {
        Path = path;
    }

    internal string Path { get; }

    public static NSUrl FromFilename(string url) => new(System.IO.Path.GetFullPath(url));
}
