/*
 * Builds an ASP.NET Core minimal-API app around one HubState singleton loaded from seed.json
 * beside the executable, listening on localhost:5080 unless a urls setting is given. Routes added
 * through the user group pass an endpoint filter that answers 401 unless HubState.IsAuthenticated
 * accepts the bearer token; settings, courses, articles, the Windows version and the Bale sign-in
 * steps stay open. Many responses go through Send, which writes snake_case JSON and sets an ETag
 * from the body's SHA-256, so a matching If-None-Match gets 304; Page clamps the page number into
 * range and slices the list. The browser pages /bale/approve and /gateway advance the sign-in and
 * payment flows in HubState, and the /media routes return generated bytes, with range requests on
 * for lesson and intro video. Errors are JSON objects carrying message and code.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarnoNor.Core.Models;

namespace GarnoNor.HubStub;

public sealed record PollRequest(string PollToken);
public sealed record CodeRequest(string Code);
public sealed record QualityRequest(string? Quality);
public sealed record PayRequest(string? PaymentMethod, long? InstallmentId);
public sealed record NameRequest(string? EnglishName);
public sealed record RestoreRequest(OfflineRecoveryManifest Manifest, string FileSha256);

/// <summary>
/// Builds the stand-in hub: routes under /api/v1, the Bale approve page, the payment gateway page
/// and the media files. Tests build it with --urls http://127.0.0.1:0 and read HubState.
/// </summary>
public static class HubStubServer
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls("http://localhost:5080");
        }

        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        builder.Services.AddSingleton(new HubState(Path.Combine(AppContext.BaseDirectory, "seed.json")));
        var app = builder.Build();
        var state = app.Services.GetRequiredService<HubState>();
        var api = app.MapGroup("/api/v1");
        var user = api.MapGroup("").AddEndpointFilter(async (context, next) =>
            state.IsAuthenticated(context.HttpContext) ? await next(context) : Error(401, "ابتدا وارد حساب کاربری شوید.", "unauthenticated"));

        api.MapGet("settings", (HttpContext c) => Send(c, state.Seed["settings"]));
        api.MapGet("courses", (HttpContext c) => Send(c, new JsonArray(state.Courses.Select(course => (JsonNode)Summary(course)).ToArray())));
        api.MapGet("courses/{id:long}", (HttpContext c, long id) =>
            state.Course(id) is { } course ? Send(c, state.Detail(course, state.IsAuthenticated(c))) : Error(404, "دوره پیدا نشد."));
        api.MapGet("articles", (HttpContext c, int? page, int? per_page) =>
            Send(c, Page(state.Articles.Select(article => { var copy = article.DeepClone().AsObject(); copy.Remove("body"); return (JsonNode)copy; }), page, per_page ?? 12)));
        api.MapGet("articles/{id:long}", (HttpContext c, long id) =>
            state.Articles.FirstOrDefault(a => (long)a["id"]! == id) is { } article ? Send(c, Absolute(c, article, "attachments", "download_url")) : Error(404, "مقاله پیدا نشد."));
        api.MapGet("app/windows/version", (HttpContext c) =>
        {
            var version = (string)state.Seed["windows_version"]!["latest_version"]!;
            return Send(c, new WindowsVersionResponse
            {
                LatestVersion = version,
                DownloadUrl = $"{Host(c)}/media/packages/GarnoNor-{version}.zip",
                IsForced = (bool)state.Seed["windows_version"]!["is_forced"]!,
                ReleaseNotes = (string?)state.Seed["windows_version"]!["release_notes"],
                Sha256 = Convert.ToHexString(SHA256.HashData(HubState.Bytes("package:" + version, 200_000))).ToLowerInvariant()
            });
        });

        api.MapPost("auth/bale/start", (HttpContext c) =>
        {
            var token = state.StartSignIn();
            return Results.Json(new BaleStartResponse(true, "برای ورود، درخواست را در بله تأیید کنید.", $"{Host(c)}/bale/approve?token={token}", 300, token), Json);
        });
        api.MapPost("auth/bale/poll", (PollRequest body) => state.SignInStatus(body.PollToken) is { } status
            ? Results.Json(new BalePollResponse(true, status, status == "approved", 300), Json)
            : Error(404, "درخواست ورود پیدا نشد."));
        api.MapPost("auth/bale/session", (PollRequest body) => state.CompleteSignIn(body.PollToken) is { } token
            ? Results.Json(new StoredSession(token, state.User), Json)
            : Error(409, "ورود هنوز در بله تأیید نشده است.", "not_approved"));
        app.MapGet("/bale/approve", (string token) => state.ApproveSignIn(token)
            ? Results.Content("<html><body dir=\"rtl\"><p>ورود تأیید شد. به برنامه برگردید.</p></body></html>", "text/html; charset=utf-8")
            : Results.NotFound());

        user.MapGet("my/courses", (HttpContext c) => Send(c, new JsonArray(state.Courses.Where(HubState.UserHasCourse).Select(course =>
        {
            var summary = Summary(course);
            summary["access"] = new JsonObject { ["status"] = "active", ["type"] = "full", ["percent"] = 100 };
            return (JsonNode)summary;
        }).ToArray())));
        user.MapGet("bookmarks", (HttpContext c) => Send(c, state.BookmarkPage()));
        user.MapPost("files/{id:long}/bookmark", (long id) => state.FindFile(id) is null
            ? Error(404, "فایل پیدا نشد.")
            : Results.Json(new { bookmarked = state.ToggleBookmark(id) }, Json));
        user.MapGet("files/{id:long}/playback", (HttpContext c, long id) =>
        {
            if (state.FindFile(id) is not (JsonObject course, _, JsonObject file)) return Error(404, "فایل پیدا نشد.");
            if (!HubState.Accessible(course, file, true)) return Error(403, "برای مشاهده این جلسه باید دوره را تهیه کنید.", "forbidden");
            var text = (string)file["file_type"]! == "text";
            return Send(c, new PlaybackResponse
            {
                Type = (string)file["file_type"]!,
                Title = (string)file["title"]!,
                StreamUrl = text ? null : $"{Host(c)}/media/lessons/{id}",
                Content = text ? $"<p>متن {(string)file["title"]!}</p>" : null,
                ResumeSeconds = text ? 0 : 30,
                DurationSeconds = (int)file["duration_seconds"]!
            });
        });
        user.MapPost("lessons/{id:long}/download", (HttpContext c, long id, QualityRequest body) =>
        {
            if (state.FindFile(id) is not (JsonObject course, _, JsonObject file)) return Error(404, "فایل پیدا نشد.");
            return HubState.Accessible(course, file, true)
                ? Results.Json(state.Authorization(id, $"{Host(c)}/media/lessons/{id}?quality={Uri.EscapeDataString(body.Quality ?? "1080p")}"), Json)
                : Error(403, "دانلود این جلسه برای حساب شما مجاز نیست.", "forbidden");
        });

        user.MapGet("me/certificates", (HttpContext c) => Send(c, state.Certificates(Host(c))));
        user.MapPut("me/certificate-name", (HttpContext c, NameRequest body) =>
        {
            var name = body.EnglishName?.Trim();
            if (string.IsNullOrEmpty(name) || !name.All(ch => char.IsAsciiLetter(ch) || ch is ' ' or '.' or '\'' or '-'))
                return Error(422, "نام انگلیسی معتبر نیست.", "invalid_name");
            state.Seed["user"]!["english_name"] = name;
            return Results.Json(new JsonObject { ["ok"] = true, ["message"] = "نام انگلیسی ذخیره شد.", ["english_name"] = name, ["certificates"] = state.Certificates(Host(c)) }, Json);
        });
        user.MapPost("me/certificates/{courseId:long}/issue", (HttpContext c, long courseId) =>
            state.IssueCertificate(courseId, Host(c)) is { } error ? Error(422, error, "not_eligible")
                : Results.Json(new JsonObject { ["ok"] = true, ["message"] = "گواهی‌نامه صادر شد.", ["certificate"] = state.Certificate(courseId)!["certificate"]!.DeepClone() }, Json));

        user.MapGet("installments", (HttpContext c) => Send(c, Page(state.Plans, 1, 50)));
        user.MapGet("orders", (HttpContext c, int? page) => Send(c, Page(state.Orders, page, 10)));
        user.MapGet("orders/{id:long}", (HttpContext c, long id) => state.Order(id) is { } order ? Send(c, order) : Error(404, "سفارش پیدا نشد."));
        user.MapPost("orders/{id:long}/pay", (HttpContext c, long id, PayRequest body) =>
            state.StartPayment(id, body.PaymentMethod ?? "zibal", body.InstallmentId, Host(c)) is var (response, error) && error is null
                ? Results.Json(response, Json)
                : Error(422, error!, "not_payable"));
        app.MapGet("/gateway/{paymentId:long}", (HttpContext c, long paymentId) =>
            state.FinishPayment(paymentId) is { } paid
                ? Results.Redirect($"{Host(c)}/gateway/return?payment={(paid ? "success" : "failed")}&payment_id={paymentId}")
                : Results.NotFound());
        app.MapGet("/gateway/return", (string payment) => Results.Content($"<html><body dir=\"rtl\"><p>نتیجه پرداخت: {payment}</p></body></html>", "text/html; charset=utf-8"));

        user.MapGet("messages", (HttpContext c, int? page) =>
        {
            var result = Page(state.Messages.OrderByDescending(m => (long)m["id"]!).Select(m => (JsonNode)Absolute(c, m, null, "media_url")), page, 10);
            result["unread_count"] = state.UnreadCount;
            result["latest_id"] = state.Messages.Max(m => (long)m["id"]!);
            return Send(c, result);
        });
        user.MapGet("messages/unread-count", (HttpContext c) => Send(c, new UnreadCountResponse { UnreadCount = state.UnreadCount }));
        user.MapGet("messages/{id:long}", (HttpContext c, long id) =>
        {
            if (state.Messages.FirstOrDefault(m => (long)m["id"]! == id) is not { } message) return Error(404, "پیام پیدا نشد.");
            message["is_read"] = true;
            var copy = Absolute(c, message, null, "media_url");
            copy["unread_count"] = state.UnreadCount;
            return Send(c, copy);
        });
        user.MapPost("messages/read-all", () =>
        {
            foreach (var message in state.Messages) message["is_read"] = true;
            return Results.Json(new OperationResponse(true, "همه پیام‌ها خوانده شد."), Json);
        });

        user.MapPost("offline-recovery/enroll", (OfflineRecoveryManifest manifest) => state.FindFile(manifest.LessonId) is (JsonObject course, _, JsonObject file) && HubState.Accessible(course, file, true)
            ? Results.Json(state.Sign(manifest), Json)
            : Error(403, "این جلسه برای حساب شما قابل ثبت نیست.", "forbidden"));
        user.MapPost("offline-recovery/sessions", () => Results.Json(state.StartRecovery(), Json));
        user.MapPost("offline-recovery/sessions/{id}/verify", (string id, CodeRequest body) => state.VerifyRecovery(id, body.Code)
            ? Results.Json(new OfflineRecoveryOperationResponse { Ok = true, Message = "هویت شما تأیید شد." }, Json)
            : Error(422, "کد تأیید نادرست یا منقضی است.", "invalid_code"));
        user.MapPost("offline-recovery/sessions/{id}/restore", (HttpContext c, string id, RestoreRequest body) => state.Restore(id, body, $"{Host(c)}/media/lessons/{body.Manifest.LessonId}") is var (authorization, error) && error is null
            ? Results.Json(authorization, Json)
            : Error(422, error!, "restore_refused"));

        app.MapGet("/media/lessons/{id:long}", (long id) => Results.File(HubState.LessonBytes(id), "application/octet-stream", enableRangeProcessing: true));
        app.MapGet("/media/packages/GarnoNor-{version}.zip", (string version) => Results.File(HubState.Bytes("package:" + version, 200_000), "application/zip"));
        app.MapGet("/media/images/{name}", () => Results.File(HubState.BlankPng, "image/png"));
        app.MapGet("/media/intro/{name}", (string name) => Results.File(HubState.Bytes("intro:" + name, 65_536), "video/mp4", enableRangeProcessing: true));
        app.MapGet("/media/{kind}/{name}.pdf", (string kind, string name) => Results.File(HubState.Bytes(kind + name, 4096), "application/pdf"));
        return app;
    }

    private static string Host(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}";

    private static IResult Error(int status, string message, string? code = null) => Results.Json(new { message, code }, Json, statusCode: status);

    /// <summary>
    /// JSON with an ETag; a matching If-None-Match gets 304 and no body.
    /// </summary>
    private static IResult Send(HttpContext context, object? value)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        var tag = "\"" + Convert.ToHexString(SHA256.HashData(body))[..16] + "\"";
        context.Response.Headers.ETag = tag;
        return context.Request.Headers.IfNoneMatch.ToString() == tag ? Results.StatusCode(304) : Results.Bytes(body, "application/json");
    }

    /// <summary>
    /// A copy whose links (in the item, or in each entry of one of its lists) are absolute, as the
    /// client opens them in the browser.
    /// </summary>
    private static JsonObject Absolute(HttpContext context, JsonObject item, string? list, string field)
    {
        var copy = item.DeepClone().AsObject();
        foreach (var entry in list is null ? [copy] : copy[list]!.AsArray().Select(node => node!.AsObject()))
        {
            if ((string?)entry[field] is { } path && path.StartsWith('/')) entry[field] = Host(context) + path;
        }

        return copy;
    }

    private static JsonObject Summary(JsonObject course)
    {
        var copy = course.DeepClone().AsObject();
        copy.Remove("sections");
        copy.Remove("description");
        copy.Remove("owned_by_user");
        return copy;
    }

    private static JsonObject Page(IEnumerable<JsonNode> items, int? page, int perPage)
    {
        var all = items.ToList();
        var last = Math.Max(1, (int)Math.Ceiling(all.Count / (double)perPage));
        var current = Math.Clamp(page ?? 1, 1, last);
        return new JsonObject
        {
            ["current_page"] = current,
            ["last_page"] = last,
            ["total"] = all.Count,
            ["data"] = new JsonArray(all.Skip((current - 1) * perPage).Take(perPage).Select(item => item.DeepClone()).ToArray())
        };
    }
}
