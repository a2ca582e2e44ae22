/*
 * Keeps one licensing state (device id, licence token, expiry) as a single generic-password
 * keychain item, stored as camel-case UTF-8 JSON. Reads go through an in-memory cache that is
 * filled on the first load. Save and clear hold the same one-slot semaphore, write the keychain
 * first, then refresh or drop the cache. A missing or unreadable item loads as an all-null state,
 * while keychain write errors surface as InvalidOperationServiceException.
 */
using System.Text.Json;
using Foundation;
using rallezo.Services.Exceptions;
using Security;
using SecurityErrorSuccess = Security.SecStatusCode;

namespace rallezo.Services.Mac.Licensing;

public sealed class MacSecKeyChainLicensingStateStore : ILicensingStateStore
{
    private readonly string _service;
    private readonly string _account;
    private readonly JsonSerializerOptions _jsonOptions;

    /// <summary>
    /// Holds the last state that was loaded or saved. It is null before the first read and after
    /// ClearAsync, so the next GetAsync goes back to the keychain.
    /// </summary>
    private LicensingState? _cached;
    /// <summary>
    /// This one-slot semaphore serialises every keychain access and cache write across the three
    /// public methods.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public MacSecKeyChainLicensingStateStore(
        string service = "com.oltoolkit.app",
        string account = "licensing_state")
    {
        _service = service;
        _account = account;

        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
    }

    public async Task<LicensingState> GetAsync()
    {
        // Once a state is cached, reads skip the lock. The second check under the lock makes two
        // concurrent first reads load only once.
        if (_cached is not null)
            return _cached;

        await _gate.WaitAsync();

        try
        {
            if (_cached is not null)
                return _cached;

            // Missing or corrupt data becomes an all-null state, and that state is cached too.
            // Later reads then skip the keychain until a save or clear.
            var loaded = TryLoadInternal() ?? new LicensingState(null, null, null);
            _cached = loaded;
            return loaded;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(LicensingState state)
    {
        await _gate.WaitAsync();

        try
        {
            // The cache changes only after the keychain write succeeds, so if SaveInternal throws,
            // the previous cached state stays.
            SaveInternal(state);
            _cached = state;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ClearAsync()
    {
        await _gate.WaitAsync();

        try
        {
            var query = CreateBaseRecord();

            var status = SecKeyChain.Remove(query);

            // Removing an item that does not exist counts as success, so calling clear twice does
            // not throw.
            if (status != SecurityErrorSuccess.Success)
            {
                if (status != SecurityErrorSuccess.ItemNotFound)
                    throw new InvalidOperationServiceException("KeychainRemoveFailed", status.ToString());
            }

            _cached = null;
        }
        finally
        {
            _gate.Release();
        }
    }

    private LicensingState? TryLoadInternal()
    {
        var query = CreateBaseRecord();

        var record = SecKeyChain.QueryAsRecord(query, out var status);

        if (status != SecurityErrorSuccess.Success || record?.ValueData is null)
        {
            return null;
        }

        try
        {
            var json = NSString.FromData(record.ValueData, NSStringEncoding.UTF8);

            if (json is null)
                return null;
            var payload = JsonSerializer.Deserialize<LicensingStatePayload>(json.ToString(), _jsonOptions);

            if (payload is null)
                return null;

            return new LicensingState(payload.DeviceId, payload.LicenseJwt, payload.LicenseExpiresUtc);
        }
        catch
        {
            // Any decoding or JSON failure is reported as null, the same as a missing item.
            return null;
        }
    }

    private void SaveInternal(LicensingState state)
    {
        var payload = new LicensingStatePayload(
            state.DeviceId,
            state.LicenseJwt,
            state.LicenseExpiresUtc
        );

        var json = JsonSerializer.Serialize(payload, _jsonOptions);
        NSData? data;
        data = NSData.FromString(json, encoding: NSStringEncoding.UTF8);

        // definately update first
        var update = CreateBaseRecord();

        var newData = new SecRecord
        {
            ValueData = data
        };

        // The existing item is matched by service and account and updated in place. Only
        // item-not-found falls through to an add, which keeps a single item per pair.
        var updateStatus =
            SecKeyChain.Update(update, newData);

        if (updateStatus == SecurityErrorSuccess.Success)
        {
            return;
        }

        // Not found -> insert
        if (updateStatus != SecurityErrorSuccess.ItemNotFound)
            throw new InvalidOperationServiceException("KeychainUpdateFailed", updateStatus.ToString());


        // A newly added item is readable only while the device is unlocked and is bound to this
        // device.
        var add = new SecRecord(SecKind.GenericPassword)
        {
            Service = _service,
            Account = _account,
            ValueData = data,
            Accessible = SecAccessible.WhenUnlockedThisDeviceOnly
        };

        var addStatus = SecKeyChain.Add(add);
        if (addStatus != SecurityErrorSuccess.Success)
            throw new InvalidOperationServiceException("KeychainAddFailed", addStatus.ToString());
    }

    /// <summary>
    /// Load, update and remove all use this query, which matches on generic-password class, service
    /// and account.
    /// </summary>
    private SecRecord CreateBaseRecord()
    {
        return new SecRecord(SecKind.GenericPassword)
        {
            Service = _service,
            Account = _account
        };
    }

    /// <summary>
    /// This is the stored JSON shape; the camel-case keys are deviceId, licenseJwt and
    /// licenseExpiresUtc.
    /// </summary>
    private sealed record LicensingStatePayload(
        Guid? DeviceId,
        string? LicenseJwt,
        DateTime? LicenseExpiresUtc
    );
}
