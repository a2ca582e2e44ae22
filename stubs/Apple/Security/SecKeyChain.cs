/*
 * Stands in for Security's keychain (SecKeyChain, SecRecord and their enums) for generic
 * passwords. The items are kept as JSON in keychain.json in the app's data folder; a query matches
 * on item class, service and account, each only when the query sets it.
 */
using System.Text.Json;
using Foundation;

namespace Security;

public enum SecKind
{
    GenericPassword = 1,
}

public enum SecAccessible
{
    WhenUnlockedThisDeviceOnly = 4,
}

public enum SecStatusCode
{
    Success = 0,
    Param = -50,
    IO = -36,
    DuplicateItem = -25299,
    ItemNotFound = -25300,
}

public class SecRecord : NSObject
{
    public SecRecord()
    {
    }

    public SecRecord(SecKind secKind)
    {
        Kind = secKind;
    }

    internal SecKind? Kind { get; init; }

    public string? Service { get; set; }

    public string? Account { get; set; }

    public NSData? ValueData { get; set; }

    public SecAccessible Accessible { get; set; }
}

public static class SecKeyChain
{
    private static readonly Lock Gate = new();

    /// <summary>
    /// Unlike the system keychain, the items live in this one JSON file; each call reads the whole
    /// file under Gate, and each change rewrites it through a .tmp file moved over it.
    /// </summary>
    private static string StoreFile =>
        Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "rallezo", "keychain.json");

    public static SecRecord? QueryAsRecord(SecRecord query, out SecStatusCode result)
    {
        lock (Gate)
        {
            // A missing store reads as empty, while one that can't be read or parsed gives IO, a
            // result the system keychain gives for its own failures rather than for a file.
            if (Load() is not { } items)
            {
                result = SecStatusCode.IO;
                return null;
            }

            var item = items.FirstOrDefault(i => i.Matches(query));
            result = item is null ? SecStatusCode.ItemNotFound : SecStatusCode.Success;
            return item?.ToRecord();
        }
    }

    public static SecStatusCode Add(SecRecord record)
    {
        if (record.Kind is null)
        {
            return SecStatusCode.Param;
        }

        lock (Gate)
        {
            if (Load() is not { } items)
            {
                return SecStatusCode.IO;
            }

            if (items.Any(i => i.Kind == record.Kind && i.Service == record.Service && i.Account == record.Account))
            {
                return SecStatusCode.DuplicateItem;
            }

            items.Add(new Item(record.Kind.Value, record.Service, record.Account, record.Accessible, record.ValueData?.ToArray()));
            return Save(items);
        }
    }

    /// <summary>
    /// Sets every attribute that newAttributes holds on each matching item.
    /// </summary>
    public static SecStatusCode Update(SecRecord query, SecRecord newAttributes)
    {
        lock (Gate)
        {
            if (Load() is not { } items)
            {
                return SecStatusCode.IO;
            }

            bool found = false;

            for (int i = 0; i < items.Count; i++)
            {
                if (!items[i].Matches(query))
                {
                    continue;
                }

                found = true;
                // Changing Service or Account to those of another item gives no DuplicateItem
                // here, unlike SecItemUpdate, which returns errSecDuplicateItem for such a change.
                items[i] = items[i] with
                {
                    Service = newAttributes.Service ?? items[i].Service,
                    Account = newAttributes.Account ?? items[i].Account,
                    Accessible = newAttributes.Accessible == default ? items[i].Accessible : newAttributes.Accessible,
                    ValueData = newAttributes.ValueData?.ToArray() ?? items[i].ValueData
                };
            }

            return found ? Save(items) : SecStatusCode.ItemNotFound;
        }
    }

    public static SecStatusCode Remove(SecRecord record)
    {
        lock (Gate)
        {
            if (Load() is not { } items)
            {
                return SecStatusCode.IO;
            }

            return items.RemoveAll(i => i.Matches(record)) == 0 ? SecStatusCode.ItemNotFound : Save(items);
        }
    }

    private static List<Item>? Load()
    {
        try
        {
            return File.Exists(StoreFile) ? JsonSerializer.Deserialize<List<Item>>(File.ReadAllBytes(StoreFile)) ?? [] : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static SecStatusCode Save(List<Item> items)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StoreFile)!);
            string temp = StoreFile + ".tmp";
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(items));
            File.Move(temp, StoreFile, overwrite: true);
            return SecStatusCode.Success;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return SecStatusCode.IO;
        }
    }

    private sealed record Item(SecKind Kind, string? Service, string? Account, SecAccessible Accessible, byte[]? ValueData)
    {
        public bool Matches(SecRecord query) =>
            (query.Kind is null || query.Kind == Kind)
            && (query.Service is null || query.Service == Service)
            && (query.Account is null || query.Account == Account);

        public SecRecord ToRecord() => new()
        {
            Kind = Kind,
            Service = Service,
            Account = Account,
            Accessible = Accessible,
            ValueData = ValueData is null ? null : NSData.FromArray(ValueData)
        };
    }
}
