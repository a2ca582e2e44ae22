namespace rallezo.Services.License;

/// <summary>
/// Outcome of checking a licence token against the server's signing keys.
/// </summary>
public enum OnlineLicenseCheck
{
    /// <summary>Signed by a current key, in date, and bound to this device.</summary>
    Valid,

    /// <summary>Rejected by a key that was found, or by the freshly fetched keys.</summary>
    Invalid,

    /// <summary>No keys could be had to decide either way.</summary>
    Undetermined
}
