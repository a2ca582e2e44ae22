// Stands in for the library catalogues File naming searches for a work's details and parts, on loopback (the address
// is the Urls setting or --urls): ArtsVision's data API under /artsvision (ApisSettings.AvBaseUrl), Daniels' Orchestral
// Music API under /daniels (ApisSettings.DanielsBaseUrl) and Zinfonia's search under /zinfonia, which the vendor's API
// asks on the program's behalf. Each searches the catalogue this program holds and answers in the shape the program reads.
using System.Text.Json;
using LibraryCatalogues;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var app = builder.Build();

// ArtsVision: GET {base}/api/getdata/?apikey=&epicId=&Composer=&Title=, answered in PascalCase.
var pascalCase = new JsonSerializerOptions { PropertyNamingPolicy = null };
app.MapGet("/artsvision/api/getdata/", (string? composer, string? title) => Results.Json(new
{
    Status = 200,
    Data = new
    {
        Works = Catalogue.Search(composer, title).Select(w => new
        {
            w.Id,
            w.Title,
            w.Composer,
            // "orch. Ravel, Maurice"
            Arranger = w.Editor is { } e ? $"{e.Role} {e.LastName}, {e.FirstName}" : null,
            Instrumentation = w.Parts.Select(p => new { p.Name, Number = p.Count, p.Detail, Work_Id = w.Id }),
        }),
    },
}, pascalCase));

// Daniels': the search terms and the work asked for come as request headers; answered in snake case.
var snakeCase = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
app.MapGet("/daniels/v3/search", (HttpRequest request) => Results.Json(
    Catalogue.Search(request.Headers["composer"], request.Headers["work"]).Select(w => new
    {
        Composer = w.ComposerFullName,
        w.ComposerFirstName,
        w.ComposerLastName,
        w.Title,
        Id = w.Id.ToString(),
    }), snakeCase));
app.MapGet("/daniels/v3/fetch", (HttpRequest request) =>
    int.TryParse(request.Headers["work"], out var id) && Catalogue.Find(id) is { } w
        ? Results.Json(new
        {
            w.Formula,
            Composer = new { FirstName = w.ComposerFirstName, LastName = w.ComposerLastName },
            // Daniels' writes who arranged or orchestrated a work after its title.
            Title = w.Editor is { } e ? $"{w.Title} ({e.Role} {e.FullName})" : w.Title,
        }, snakeCase)
        : Results.NotFound());

// Zinfonia: GET /zinfonia/search?json={search}; SearchType 20 asks for one work (WorkID) with its part lines.
app.MapGet("/zinfonia/search", (HttpContext http, string? json) =>
{
    using var search = JsonDocument.Parse(json ?? "{}");
    var asked = search.RootElement;
    string? Text(string name) => asked.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    var workId = asked.TryGetProperty("WorkID", out var idValue) && idValue.TryGetInt32(out var parsed) ? parsed : 0;
    var single = asked.TryGetProperty("SearchType", out var type) && type.TryGetInt32(out var t) && t == 20;
    var works = single ? Catalogue.Works.Where(w => w.Id == workId) : Catalogue.Search(Text("Composer"), Text("Title"));
    return Results.Json(new
    {
        Message = "",
        IP = http.Connection.RemoteIpAddress?.ToString(),
        Host = http.Request.Host.Value,
        Status = 200,
        Works = works.Select(w => new
        {
            WWorkID = w.Id,
            ComposersAll = w.ComposerFullName,
            WTitle = w.Title,
            // The editor's name and what they did: 2 arranged, 4 orchestrated.
            WEditor = w.Editor?.FullName,
            WEditorType = w.Editor is null ? null : w.Editor.Role == "orch." ? "4" : "2",
            PubName = w.Publisher,
            C1_CLastName = w.ComposerLastName,
            C1_CFirstName = w.ComposerFirstName,
            UIC = single
                ? w.Parts.Select((p, i) => new { OrderBy = $"{i:D3}", Name = p.Name, Quantity = p.Count, Family = p.Strings ? 6 : 3 })
                : null,
        }),
    }, pascalCase);
});

app.Run();
