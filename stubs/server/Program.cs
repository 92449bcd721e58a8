// Stand-in for the program's licence and release server, which cannot be had here. It refuses
// every licence request, whatever it is sent, and serves the release record from release.json
// beside this file. Start it with: dotnet run --project stubs/server -- --urls http://localhost:5077

var app = WebApplication.Create(args);

app.MapPost("/license/{action}", (string action) =>
    Results.Json(new { error = $"The license server refused the request ({action})." }, statusCode: 403));

app.MapGet("/release", () =>
    Results.Text(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "release.json")), "application/json"));

app.Run();
