// Stands in for the servers LannoLin calls: the licence server (always refuses), the update feed, bug reports,
// S3-compatible storage, Google Drive, OneDrive, Dropbox and an OAuth token endpoint. Written from the callers.
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

StandInApp.Build(args).Run();

public static class StandInApp
{
    public static WebApplication Build(string[] args, Action<WebApplicationBuilder>? configure = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        configure?.Invoke(builder);
        var app = builder.Build();
        var root = Path.GetFullPath(app.Configuration["StandIns:DataFolder"] ?? Path.Combine(Path.GetTempPath(), "LannoLin.StandIns"));
        Directory.CreateDirectory(root);
        var gate = new SemaphoreSlim(1);
        string? In(params string?[] parts)
        {
            var p = Path.GetFullPath(Path.Combine([root, .. parts.Select(s => (s ?? "").TrimStart('/'))]));
            return p.StartsWith(root + Path.DirectorySeparatorChar) ? p : null;
        }

        foreach (var op in new[] { "activate", "refresh", "deactivate" })
            app.MapPost("/api/licenses/" + op, () => Results.Json(new { success = false, code = "LIC_REFUSED",
                message = "This licence server does not activate, refresh or deactivate licences." }, statusCode: 403));

        app.MapGet("/api/app/ellavan/feed", () => Serve(In("feed.json"), "application/json"));
        app.MapGet("/api/app/ellavan/releases/{name}", (string name) => Serve(In("releases", name)));
        app.MapPost("/api/app/ellavan/bug-reports", async (HttpRequest req) =>
        {
            var dir = Directory.CreateDirectory(Path.Combine(root, "bug-reports")).FullName;
            await gate.WaitAsync();
            try
            {
                var n = Directory.GetFiles(dir, "*.json").Length + 1;
                await Save(Path.Combine(dir, $"{n}.json"), req.Body);
                return Results.Ok(new { message = $"Thank you. Your report number is {n}.", number = n.ToString() });
            }
            finally { gate.Release(); }
        });

        // Replies with no ETag header, whereas Amazon S3 sends one on a successful PUT.
        app.MapPut("/{bucket}/{**key}", (string bucket, string key, HttpRequest req) => Save(In("s3", bucket, key), req.Body));
        app.MapGet("/{bucket}/{**key}", (string bucket, string key) => Serve(In("s3", bucket, key)));

        app.MapPost("/upload/drive/v3/files", async (HttpRequest req) =>
        {
            if (req.Query["uploadType"] != "multipart") return Results.BadRequest();
            var reader = new MultipartReader(HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(req.ContentType).Boundary).Value!, req.Body);
            var meta = await reader.ReadNextSectionAsync();
            var name = meta is null ? null : (await JsonDocument.ParseAsync(meta.Body)).RootElement.GetProperty("name").GetString();
            var file = await reader.ReadNextSectionAsync();
            if (file is null) return Results.BadRequest();
            var id = Guid.NewGuid().ToString("N");
            // Answers with only id and name, whereas Google Drive's upload returns a fuller file
            // resource.
            return await Save(In("drive", id), file.Body, new { id, name });
        });
        app.MapGet("/drive/v3/files/{id}", (string id, HttpRequest req) =>
            req.Query["alt"] == "media" ? Serve(In("drive", id)) : Results.BadRequest());

        app.MapMethods("/v1.0/me/drive/root:/{**path}", ["PUT", "GET"], async (string path, HttpRequest req) =>
        {
            if (!path.EndsWith(":/content")) return Results.NotFound();
            var file = In("onedrive", path[..^":/content".Length]);
            return req.Method == "PUT" ? await Save(file, req.Body, new { name = Path.GetFileName(file) }) : Serve(file);
        });

        string? DropboxPath(HttpRequest req) =>
            JsonDocument.Parse(req.Headers["Dropbox-API-Arg"].ToString()).RootElement.GetProperty("path").GetString();
        app.MapPost("/2/files/upload", (HttpRequest req) =>
            Save(In("dropbox", DropboxPath(req)), req.Body, new { path_display = DropboxPath(req) }));
        app.MapPost("/2/files/download", (HttpRequest req) => Serve(In("dropbox", DropboxPath(req))));

        app.MapPost("/oauth2/token", async (HttpRequest req) =>
        {
            var f = await req.ReadFormAsync();
            // Any non-empty code and verifier pass here and the token is random; an OAuth server
            // using PKCE checks the verifier against the challenge from the authorization request
            // and rejects unknown codes.
            return f["grant_type"] == "authorization_code" && !string.IsNullOrEmpty(f["code"]) && !string.IsNullOrEmpty(f["code_verifier"])
                ? Results.Ok(new { access_token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), token_type = "Bearer", expires_in = 3600 })
                : Results.Json(new { error = "invalid_grant" }, statusCode: 400);
        });
        return app;
    }

    private static IResult Serve(string? path, string type = "application/octet-stream") =>
        path is not null && File.Exists(path) ? Results.File(path, type) : Results.NotFound();

    private static async Task<IResult> Save(string? path, Stream body, object? answer = null)
    {
        if (path is null) return Results.BadRequest();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using (var f = File.Create(path)) await body.CopyToAsync(f);
        return answer is null ? Results.Ok() : Results.Ok(answer);
    }
}
