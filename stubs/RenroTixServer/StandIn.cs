// Stand-in for the RenroTix cloud service (not the real one): a small web service that answers the
// requests DriveApiClient sends, in the wire format written at the top of that file. The work
// itself is in Drive.cs.
using System.Text.Json;
using System.Text.Json.Serialization;
using RenroTix.Drive.Core.Api;

namespace RenroTixServer;

public static class StandIn
{
    private static readonly object Empty = new { };

    /// <summary>
    /// The service, listening where --urls says. Settings come from the "Server" section of
    /// appsettings.json unless handed in; a log provider handed in replaces the console.
    /// </summary>
    public static WebApplication Build(string[] args, ServerSettings? settings = null, ILoggerProvider? logs = null)
    {
        var b = WebApplication.CreateBuilder(args);
        if (logs is not null)
        {
            b.Logging.ClearProviders();
            b.Logging.AddProvider(logs);
        }
        settings ??= b.Configuration.GetSection("Server").Get<ServerSettings>() ?? new();
        if (settings.DataFolder.Length > 0)
            settings.DataFolder = Path.GetFullPath(settings.DataFolder, b.Environment.ContentRootPath);
        b.Services.AddSingleton(settings).AddSingleton<Drive>();
        b.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
            o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        });

        var app = b.Build();
        var drive = app.Services.GetRequiredService<Drive>();

        // Every refusal leaves in the one error format the client turns into ApiException.
        app.Use(async (ctx, next) =>
        {
            try { await next(); }
            catch (Refusal r)
            {
                ctx.Response.StatusCode = r.Status;
                await ctx.Response.WriteAsJsonAsync(new
                {
                    error = new
                    {
                        code = r.Code, message = r.Message,
                        fields = r.Field is null ? null : new Dictionary<string, string> { [r.Field] = r.Message },
                    },
                });
            }
        });
        // The app-state gate, then the device token, before anything but app-state and sign-in.
        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path.Value ?? "";
            if (path.StartsWith("/api/drive/", StringComparison.OrdinalIgnoreCase) && !path.EndsWith("/app-state"))
            {
                var st = drive.AppState(ctx.Request.Headers["X-Client-Version"]);
                if (!st.Enabled)
                    throw new Refusal(403, "app_disabled", st.Message.Length > 0 ? st.Message : "RenroTix Drive is turned off for now.");
                if (st.UpdateRequired)
                    throw new Refusal(426, "update_required", "Update RenroTix Drive to keep using it.");
                if (!path.StartsWith("/api/drive/login", StringComparison.OrdinalIgnoreCase) && !drive.SignedIn(Bearer(ctx)))
                    throw new Refusal(401, "unauthorized", "This device is signed out. Sign in again.");
            }
            await next();
        });

        var api = app.MapGroup("/api/drive");
        api.MapPost("login", (LoginBody body, HttpContext c) =>
            drive.Login(body.Email, body.Password, c.Request.Headers["X-Device-Name"].ToString()));
        api.MapPost("login/verify", (TicketBody body) => drive.Verify(body.Ticket, body.Code));
        api.MapPost("login/resend", (TicketBody body) => { drive.Resend(body.Ticket); return Empty; });
        api.MapPost("logout", (HttpContext c) => { drive.Logout(Bearer(c)!); return Empty; });
        api.MapGet("app-state", (HttpContext c) => drive.AppState(c.Request.Headers["X-Client-Version"]));
        api.MapGet("spaces", (HttpContext c) => new SpacesResult
        {
            App = drive.AppState(c.Request.Headers["X-Client-Version"]), Spaces = drive.Spaces(),
            ChunkMax = settings.ChunkMax, Versions = settings.Versions, Links = settings.App.Links,
        });

        var sp = api.MapGroup("spaces/{id:int}");
        sp.MapGet("list", (int id, string? path) => drive.List(id, path));
        sp.MapGet("changes", (int id, long since, int limit) => drive.Changes(id, since, limit));
        sp.MapPost("mkdir", (int id, PathBody body) => drive.Mkdir(id, body.Path));
        sp.MapPost("uploads", (int id, Drive.StartBody body) => drive.Start(id, body));
        sp.MapPut("uploads/{upload}", (int id, string upload, long offset, HttpRequest r, CancellationToken ct) =>
            drive.ChunkAsync(id, upload, offset, r.Body, ct));
        sp.MapPost("uploads/{upload}/finish", (int id, string upload) => drive.Finish(id, upload));
        sp.MapGet("download", (int id, string? path, long? version) =>
            Results.File(drive.BlobFor(id, path, version), "application/octet-stream", enableRangeProcessing: true));
        sp.MapPost("move", (int id, MoveBody body) => drive.Move(id, body.From, body.To));
        sp.MapPost("delete", (int id, PathBody body) => drive.Delete(id, body.Path));
        sp.MapGet("trash", (int id) => drive.Trash(id));
        sp.MapPost("trash/restore", (int id, PathBody body) => drive.Restore(id, body.Path));
        sp.MapPost("trash/purge", (int id, PathBody body) => { drive.Purge(id, body.Path); return Empty; });
        sp.MapGet("versions", (int id, string? path) => drive.Versions(id, path));
        sp.MapPost("versions/{version:long}/restore", (int id, long version) => drive.RestoreVersion(id, version));
        sp.MapGet("share", (int id, string? path, HttpContext c) => drive.ShareState(id, path, Site(c)));
        sp.MapPost("share", (int id, Drive.ShareBody body, HttpContext c) => drive.Share(id, body, Site(c)));

        // Where a share link leads: the item for a public link or a let-in guest, else a request
        // to the owner (?email=, ?message=).
        app.MapGet("/s/{token}", (string token, string? email, string? message) =>
        {
            var (blob, text, download) = drive.Open(token, email, message);
            return blob is null ? Results.Text(text)
                : Results.File(blob, "application/octet-stream", download ? text : null, enableRangeProcessing: true);
        });
        return app;
    }

    private static string? Bearer(HttpContext c)
    {
        var h = c.Request.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : null;
    }

    private static string Site(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

    private sealed record LoginBody(string? Email, string? Password);
    private sealed record TicketBody(string? Ticket, string? Code);
    private sealed record PathBody(string? Path);
    private sealed record MoveBody(string? From, string? To);
}
