namespace rallezo.Services.License;

/// <summary>
/// The licence held for this session; Details is null when none is held.
/// </summary>
public interface ICurrentLicense
{
    LicenseDetails? Details { get; }

    void Set(string token, DateTime worksOfflineUntilUtc, bool isOffline);

    void Clear();
}
