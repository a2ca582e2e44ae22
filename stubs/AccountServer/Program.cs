// Stands in for the vendor's web API that AppSettings.ApiBaseUrl points at: user profile, devices,
// products, licence refresh, JWKS, billing, checkout, store linking, diagnostics and library search,
// on loopback (the address is the Urls setting or --urls). Licences are always refused and nothing
// is ever paid for.
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using AccountServer;

// Its settings are read from beside the program, wherever it is started from.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddSingleton<AccountStore>();
builder.Services.AddSingleton(SignInTokens.FromConfiguration(builder.Configuration));
builder.Services.AddSingleton<LicenceKeys>();
var app = builder.Build();

var tokens = app.Services.GetRequiredService<SignInTokens>();
var diagnosticsFolder = app.Configuration["DiagnosticsFolder"] is { Length: > 0 } folder
    ? folder
    : Path.Join(Path.GetTempPath(), "rallezo-account-server", "diagnostics");
var plan = app.Configuration.GetSection("Plan");
var planName = plan["Name"] ?? "rallezo";
var planId = new Guid(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(planName)).AsSpan(0, 16));

app.MapGet("/api/.well-known/jwks.json", (LicenceKeys keys) => Results.Text(keys.JwksJson, "application/json"));

var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
{
    var caller = tokens.Read(context.HttpContext.Request.Headers.Authorization);
    if (caller is null)
        return Results.Unauthorized();
    context.HttpContext.Items[typeof(Caller)] = caller;
    return await next(context);
});

static Caller CallerOf(HttpContext http) => (Caller)http.Items[typeof(Caller)]!;

static IResult Refuse(HttpStatusCode status, string errorKey) =>
    Results.Json(ApiServiceErrors.Of(errorKey), statusCode: (int)status);

api.MapGet("/user", (HttpContext http, AccountStore store) => store.GetUser(CallerOf(http)));

api.MapPut("/user", (HttpContext http, UpdateUserRequest request, AccountStore store) =>
    store.UpdateUser(CallerOf(http), request));

api.MapGet("/user/devices", (HttpContext http, AccountStore store, bool includeRevoked = false) =>
    store.GetDevices(CallerOf(http), includeRevoked));

api.MapPost("/user/devices/{deviceId:guid}/revoke", (HttpContext http, Guid deviceId, AccountStore store) =>
    store.SetRevoked(CallerOf(http), deviceId, true) is { } device
        ? Results.Ok(device)
        : Refuse(HttpStatusCode.NotFound, "DeviceNotFound"));

api.MapPost("/user/devices/{deviceId:guid}/unrevoke", (HttpContext http, Guid deviceId, AccountStore store) =>
    store.SetRevoked(CallerOf(http), deviceId, false) is { } device
        ? Results.Ok(device)
        : Refuse(HttpStatusCode.NotFound, "DeviceNotFound"));

// The one plan, priced in the currency asked for; no caller ever holds it, though a checkout
// leaves the caller an entitlement to it that awaits payment.
api.MapGet("/products", (HttpContext http, AccountStore store, string? currencyCode) =>
    string.IsNullOrWhiteSpace(currencyCode)
        ? Refuse(HttpStatusCode.BadRequest, "CurrencyCodeRequired")
        : Results.Ok(new[]
        {
            new ProductForPurchaseModel(planId, planName, "", planName, plan["Description"] ?? "",
                HasActiveSubscription: false, HasActiveTrial: false, TrialAvailable: false,
                TrialPeriodQuantity: 0, TrialPeriodUnit: "",
                BillingPeriodQuantity: 1, BillingPeriodUnit: plan["BillingPeriodUnit"] ?? "Month",
                Price: $"{plan["Price"] ?? "0"} {currencyCode.Trim().ToUpperInvariant()}",
                CurrentEntitlementId: store.EntitlementOf(CallerOf(http), planId)),
        }));

// The device is recorded, then refused: a revoked device as revoked, any other for want of payment.
api.MapPost("/license/refresh", (HttpContext http, LicenseRefreshRequest request, AccountStore store) =>
    store.SeeDevice(CallerOf(http), request).RevokedUtc is not null
        ? Refuse(HttpStatusCode.Forbidden, "DevicePermissionRevoked")
        : Refuse(HttpStatusCode.PaymentRequired, "PaymentRequired"));

api.MapPost("/billing_management/link", (HttpContext http, ManageBillingLinkRequest request, AccountStore store) =>
    request.EntitlementId is { } id && store.HasEntitlement(CallerOf(http), id)
        ? Results.Ok(new ManageBillingLinkModel($"{http.Request.Scheme}://{http.Request.Host}/billing/{id}"))
        : Refuse(HttpStatusCode.NotFound, "SubscriptionNotFound"));

// The billing page the link opens: nothing has been paid, so there is nothing to manage.
app.MapGet("/billing/{id:guid}", (Guid id, AccountStore store) =>
    store.HasEntitlement(id)
        ? Results.Content(
            $"<!doctype html><html><body><h1>Billing {id}</h1>"
            + "<p>No payment has been taken for this plan on this server, so there are no invoices or payment details to manage.</p></body></html>",
            "text/html; charset=utf-8")
        : Results.NotFound());

api.MapPost("/paddle/transactions", (HttpContext http, CreatePaddleTransactionRequest request, AccountStore store) =>
{
    if (request.ProductId != planId)
        return Refuse(HttpStatusCode.NotFound, "ProductNotFound");
    var id = store.AddTransaction(CallerOf(http), request.ProductId);
    return Results.Ok(new CreatePaddleTransactionModel(id, $"{http.Request.Scheme}://{http.Request.Host}/checkout/{id}"));
});

// The page the browser opens: payment is not taken here, so it only offers to go back cancelled.
app.MapGet("/checkout/{id}", (string id, string? returnBase, AccountStore store) =>
{
    if (!store.HasTransaction(id))
        return Results.NotFound();
    var back = returnBase is null
        ? ""
        : $"<p><a href=\"{WebUtility.HtmlEncode($"{returnBase.TrimEnd('/')}/checkout/cancel?txn={Uri.EscapeDataString(id)}&reason=PaymentUnavailable")}\">Back to rallezo</a></p>";
    return Results.Content(
        $"<!doctype html><html><body><h1>Checkout {WebUtility.HtmlEncode(id)}</h1>"
        + $"<p>Payment is not available on this server; this checkout cannot be completed.</p>{back}</body></html>",
        "text/html; charset=utf-8");
});

api.MapPost("/microsoft_store/purchase-key-ticket", () =>
    new PurchaseKeyTicketModel(Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)),
        DateTime.UtcNow.AddHours(1)));

// No store purchase is known here, so linking links nothing.
api.MapPost("/microsoft_store/subscriptions/link", (LinkSubscriptionsRequest request) =>
    Array.Empty<LinkedEntitlementModel>());

// Each report goes into its own folder: the form fields as report.json, each file under its part name.
api.MapPost("/send_diagnostics", async (HttpContext http) =>
{
    // A report carries a copy of the app's database, which may pass the default size limits.
    http.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = null;
    if (!http.Request.HasFormContentType)
        return Refuse(HttpStatusCode.BadRequest, "FormExpected");
    var form = await http.Request.ReadFormAsync(new FormOptions { MultipartBodyLengthLimit = long.MaxValue });
    var caller = CallerOf(http);
    var received = DateTime.UtcNow;
    var folder = Path.Join(diagnosticsFolder, $"{received:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");
    Directory.CreateDirectory(folder);

    var fields = form.ToDictionary(f => f.Key, f => f.Value.ToString());
    await File.WriteAllTextAsync(Path.Join(folder, "report.json"), JsonSerializer.Serialize(
        new { receivedUtc = received, userId = caller.Id, email = caller.Email, fields },
        new JsonSerializerOptions { WriteIndented = true }));

    foreach (var file in form.Files)
    {
        var partFolder = Path.Join(folder, Path.GetFileName(file.Name));
        Directory.CreateDirectory(partFolder);
        await using var target = File.Create(Path.Join(partFolder, Path.GetFileName(file.FileName)));
        await file.CopyToAsync(target);
    }
    app.Logger.LogInformation("Diagnostics from {User} kept in {Folder}", caller.Email, folder);
    return Results.Ok(new { id = Path.GetFileName(folder) });
});

// The search is handed on to Zinfonia where the ZinfoniaUrl setting names it (the library catalogues' stand-in);
// without one no catalogue is held here, so a search, or a look-up by work id, finds no work.
var zinfoniaUrl = app.Configuration["ZinfoniaUrl"];
api.MapGet("/search_zinfonia", async (HttpContext http, string? json) =>
{
    if (!string.IsNullOrEmpty(zinfoniaUrl))
    {
        using var zinfonia = new HttpClient();
        var answer = await zinfonia.GetAsync($"{zinfoniaUrl}?json={Uri.EscapeDataString(json ?? "")}");
        return Results.Content(await answer.Content.ReadAsStringAsync(), "application/json", statusCode: (int)answer.StatusCode);
    }

    ZinfoniaWorkSearch? search = null;
    try
    {
        search = json is null ? null : JsonSerializer.Deserialize<ZinfoniaWorkSearch>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
    }
    catch (JsonException)
    {
    }
    if (search is null)
        return Refuse(HttpStatusCode.BadRequest, "SearchExpected");

    var asked = search.WorkID != 0
        ? $"work {search.WorkID}"
        : string.Join(" ", new[] { search.Composer, search.Title }.Where(s => !string.IsNullOrWhiteSpace(s)));
    return Results.Json(new ZinfoniaWorks
    {
        Message = $"No works found for {asked}.",
        IP = http.Connection.RemoteIpAddress?.ToString(),
        Host = http.Request.Host.Value,
        Status = 200,
    }, new JsonSerializerOptions { PropertyNamingPolicy = null });
});

app.Run();
