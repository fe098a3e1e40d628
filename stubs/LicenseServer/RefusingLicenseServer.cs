// STAND-IN: the licence server that LicenseService.ActivateAsync posts keys to can't be had
// here. This small server takes its place and refuses every key: each POST, to any path, gets
// HTTP 200 with {"valid": false, "message": "..."}, the fields LicenseService reads into
// LicenseValidationResult. It never answers valid. License.ServerUrl in settings.json points
// LicenseService at it, e.g. "http://127.0.0.1:5199/".
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace CueTimer.Stubs.LicenseServer;

public static class RefusingLicenseServer
{
    /// <summary>Builds the server on 127.0.0.1 at the given port; the caller starts it.</summary>
    public static WebApplication Create(int port)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();

        app.MapPost("/{**path}", async (HttpRequest request) =>
        {
            var key = "";
            try
            {
                using var body = await JsonDocument.ParseAsync(request.Body);
                if (body.RootElement.TryGetProperty("licenseKey", out var k)) key = k.GetString() ?? "";
            }
            catch (JsonException) { }

            return Results.Json(new
            {
                valid = false,
                message = $"License key '{key}' was refused: this stand-in licence server accepts no key."
            });
        });

        return app;
    }
}
