// Stands in for the vendor's web API: the accounts it keeps (profiles, devices, checkout
// transactions), held in memory for as long as the server runs.
namespace AccountServer;

public sealed class AccountStore
{
    /// <summary>A revoke lasts this long, as the app's devices page tells the user.</summary>
    private static readonly TimeSpan RevokePeriod = TimeSpan.FromDays(30);

    private readonly Lock _gate = new();
    private readonly Dictionary<Guid, UserModel> _users = [];
    private readonly Dictionary<Guid, List<UserDeviceModel>> _devices = [];
    private readonly HashSet<string> _transactions = [];
    /// <summary>The entitlement a caller's checkout of a product opened; it stays unpaid.</summary>
    private readonly Dictionary<(Guid User, Guid Product), Guid> _entitlements = [];

    /// <summary>A caller seen for the first time gets a profile from the token, not yet submitted.</summary>
    public UserModel GetUser(Caller caller)
    {
        lock (_gate)
        {
            if (!_users.TryGetValue(caller.Id, out var user))
            {
                user = new UserModel(caller.Id, caller.Name, null, null, caller.Email, null, null, false);
                _users[caller.Id] = user;
            }
            return user;
        }
    }

    public UserModel UpdateUser(Caller caller, UpdateUserRequest request)
    {
        lock (_gate)
        {
            var user = new UserModel(caller.Id, request.FirstName, request.LastName, request.Phone,
                request.Email, request.PreferredName, request.Company, true);
            _users[caller.Id] = user;
            return user;
        }
    }

    public List<UserDeviceModel> GetDevices(Caller caller, bool includeRevoked)
    {
        lock (_gate)
        {
            return DevicesOf(caller).Select(Current)
                .Where(d => includeRevoked || d.RevokedUtc is null)
                .ToList();
        }
    }

    /// <summary>Adds the device on its first licence request, else refreshes what it reports of itself.</summary>
    public UserDeviceModel SeeDevice(Caller caller, LicenseRefreshRequest request)
    {
        lock (_gate)
        {
            var devices = DevicesOf(caller);
            var now = DateTime.UtcNow;
            var index = devices.FindIndex(d => d.DeviceId == request.DeviceId);
            var known = index < 0 ? null : Current(devices[index]);
            var device = new UserDeviceModel(
                known?.Id ?? Guid.NewGuid(),
                request.DeviceId,
                request.DeviceName ?? known?.DeviceName ?? "",
                request.Platform ?? known?.Platform ?? "",
                request.AppVersion ?? known?.AppVersion ?? "",
                known?.FirstSeenUtc ?? now,
                now,
                known?.RevokedUtc);
            if (index < 0)
                devices.Add(device);
            else
                devices[index] = device;
            return device;
        }
    }

    /// <summary>Null when the caller has no device with this id.</summary>
    public UserDeviceModel? SetRevoked(Caller caller, Guid deviceId, bool revoked)
    {
        lock (_gate)
        {
            var devices = DevicesOf(caller);
            var index = devices.FindIndex(d => d.DeviceId == deviceId);
            if (index < 0)
                return null;
            var device = Current(devices[index]);
            devices[index] = device with { RevokedUtc = revoked ? device.RevokedUtc ?? DateTime.UtcNow : null };
            return devices[index];
        }
    }

    /// <summary>A checkout opens the caller's entitlement to the product, if it has none yet, awaiting payment.</summary>
    public string AddTransaction(Caller caller, Guid productId)
    {
        lock (_gate)
        {
            var id = "txn_" + Guid.NewGuid().ToString("N");
            _transactions.Add(id);
            _entitlements.TryAdd((caller.Id, productId), Guid.NewGuid());
            return id;
        }
    }

    public Guid? EntitlementOf(Caller caller, Guid productId)
    {
        lock (_gate)
        {
            return _entitlements.TryGetValue((caller.Id, productId), out var id) ? id : null;
        }
    }

    public bool HasEntitlement(Caller caller, Guid entitlementId)
    {
        lock (_gate)
        {
            return _entitlements.Any(e => e.Key.User == caller.Id && e.Value == entitlementId);
        }
    }

    public bool HasEntitlement(Guid entitlementId)
    {
        lock (_gate)
        {
            return _entitlements.ContainsValue(entitlementId);
        }
    }

    public bool HasTransaction(string id)
    {
        lock (_gate)
        {
            return _transactions.Contains(id);
        }
    }

    private List<UserDeviceModel> DevicesOf(Caller caller)
    {
        if (!_devices.TryGetValue(caller.Id, out var devices))
            _devices[caller.Id] = devices = [];
        return devices;
    }

    /// <summary>A revoke older than the revoke period has lapsed.</summary>
    private static UserDeviceModel Current(UserDeviceModel device) =>
        device.RevokedUtc is { } revoked && DateTime.UtcNow >= revoked + RevokePeriod
            ? device with { RevokedUtc = null }
            : device;
}
