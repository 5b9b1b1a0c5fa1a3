// Stand-in licence and update server on 127.0.0.1: activation is always refused; the update answer is
// worked out from the package files in its folder, named <app>-<platform>-<version>.<ext>, which it serves.
// Usage: LicenseServer <port> <folder>
var folder = Path.GetFullPath(args[1]);
var app = WebApplication.Create();
app.Urls.Add($"http://127.0.0.1:{args[0]}");

app.MapPost("/activate", () => Results.Text("This licence key is not valid.", statusCode: 403));

// The newest version for the platform, or an empty answer when the folder has none.
app.MapGet("/update", (string platform, HttpRequest request) =>
{
    var newest = Directory.GetFiles(folder)
        .Select(file => (file, parts: Path.GetFileNameWithoutExtension(file).Split('-')))
        .Where(p => p.parts.Length > 2 && p.parts[^2] == platform && Version.TryParse(p.parts[^1], out _))
        .MaxBy(p => Version.Parse(p.parts[^1]));
    return newest.file is null ? Results.Json(new { })
        : Results.Json(new { version = newest.parts[^1], url = $"{request.Scheme}://{request.Host}/files/{Path.GetFileName(newest.file)}" });
});

app.MapGet("/files/{name}", (string name) => Results.File(Path.Combine(folder, Path.GetFileName(name)), "application/octet-stream"));

app.Run();
