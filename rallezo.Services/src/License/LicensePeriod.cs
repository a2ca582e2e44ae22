namespace rallezo.Services.License;

/// <summary>
/// Billing period of a licence, read from its product code.
/// </summary>
public enum LicensePeriod
{
    Monthly,
    Annual
}
