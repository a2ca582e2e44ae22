// Stands in for the vendor's web API: the JSON bodies the app's Refit clients and services send and read.
// Refit and ASP.NET both use System.Text.Json's web defaults (camelCase out, any case in).
namespace AccountServer;

public sealed record UserModel(
    Guid Id,
    string? FirstName,
    string? LastName,
    string? Phone,
    string? Email,
    string? PreferredName,
    string? Company,
    bool ProfileSubmittedByUser);

public sealed record UpdateUserRequest(
    string? FirstName,
    string? LastName,
    string? Phone,
    string? Email,
    string? PreferredName,
    string? Company);

public sealed record UserDeviceModel(
    Guid Id,
    Guid DeviceId,
    string DeviceName,
    string Platform,
    string AppVersion,
    DateTime FirstSeenUtc,
    DateTime LastSeenUtc,
    DateTime? RevokedUtc);

public sealed record LicenseRefreshRequest(
    Guid DeviceId,
    string? DeviceName,
    string? Platform,
    string? AppVersion,
    Guid? OrganizationId);

public sealed record ProductForPurchaseModel(
    Guid ProductId,
    string Sku,
    string MicrosoftStoreId,
    string Name,
    string Description,
    bool HasActiveSubscription,
    bool HasActiveTrial,
    bool TrialAvailable,
    int TrialPeriodQuantity,
    string TrialPeriodUnit,
    int BillingPeriodQuantity,
    string BillingPeriodUnit,
    string Price,
    Guid? CurrentEntitlementId);

public sealed record CreatePaddleTransactionRequest(
    Guid ProductId,
    string? CurrencyCode,
    string? CountryCode,
    string? PostalCode);

public sealed record CreatePaddleTransactionModel(string TransactionId, string CheckoutUrl);

public sealed record ManageBillingLinkRequest(Guid? EntitlementId);

public sealed record ManageBillingLinkModel(string Url);

public sealed record PurchaseKeyTicketModel(string ServiceTicket, DateTime ExpiresUtc);

public sealed record LinkSubscriptionsRequest(string? B2BKey);

public sealed record LinkedEntitlementModel(
    string SubscriptionId,
    DateTime ValidFromUtc,
    DateTime ValidToUtc,
    bool IsTrial);

/// <summary>The error body the app reads: the first error's message becomes its error key.</summary>
public sealed record ApiServiceErrors(ApiServiceError[] Errors)
{
    public static ApiServiceErrors Of(string key) => new([new ApiServiceError(key)]);
}

public sealed record ApiServiceError(string Message);

/// <summary>The library search the app sends as JSON in the query; its names are PascalCase.</summary>
public sealed class ZinfoniaWorkSearch
{
    public string? Token { get; set; }
    public string? Composer { get; set; }
    public string? Title { get; set; }
    public int WorkID { get; set; }
    public int SearchType { get; set; }
    public string? CountryCode { get; set; }
}

/// <summary>The library search answer; the app reads it with PascalCase names, matched exactly.</summary>
public sealed class ZinfoniaWorks
{
    public string? Message { get; set; }
    public string? IP { get; set; }
    public string? Host { get; set; }
    public int Status { get; set; }
    public object[] Works { get; set; } = [];
}
