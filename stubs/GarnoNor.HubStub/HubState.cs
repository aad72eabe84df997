/*
 * Holds the imitation hub's data in memory. The constructor parses the seed JSON file once, and
 * the course, article, message, order and plan lists read straight from that object, so toggled
 * bookmarks, issued certificates, read flags and payment statuses change it for the life of the
 * process. Sign-in runs on poll tokens that move from pending (five minutes) to approved through
 * ApproveSignIn and then to used through CompleteSignIn, which issues the bearer token that
 * IsAuthenticated checks. StartPayment files the order, payment and optional installment under an
 * increasing id, and FinishPayment removes that entry and marks it paid or failed by GatewayPays.
 * Offline recovery goes StartRecovery, VerifyRecovery with the six-digit code, then Restore, which
 * checks the HMAC signature that Sign produced, the file hash and access before returning a key
 * and IV derived from the lesson id.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using GarnoNor.Core.Models;

namespace GarnoNor.HubStub;

/// <summary>
/// The stand-in hub's in-memory state, loaded from the seed file. Changes last for the process.
/// Tests read LastRecoveryCode and set GatewayPays in-process; nothing else switches them.
/// </summary>
public sealed class HubState
{
    public static readonly byte[] BlankPng = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");
    private static readonly byte[] Secret = Encoding.UTF8.GetBytes("garnonor-hub-stub-signing-key");
    private readonly object sync = new();
    private readonly ConcurrentDictionary<string, (string Status, DateTimeOffset ExpiresAt)> signIns = new();
    private readonly ConcurrentDictionary<string, bool> tokens = new();
    private readonly ConcurrentDictionary<string, (string Code, bool Verified, DateTimeOffset ExpiresAt)> recoveries = new();
    private readonly ConcurrentDictionary<long, (JsonObject Order, JsonObject Payment, JsonObject? Installment)> payments = new();
    private long nextPaymentId = 100;

    public HubState(string seedPath)
    {
        Seed = JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject();
    }

    public JsonObject Seed { get; }
    public string? LastRecoveryCode { get; private set; }
    public bool GatewayPays { get; set; }
    public IEnumerable<JsonObject> Courses => Seed["courses"]!.AsArray().Select(node => node!.AsObject());
    public IEnumerable<JsonObject> Articles => Seed["articles"]!.AsArray().Select(node => node!.AsObject());
    public IEnumerable<JsonObject> Messages => Seed["messages"]!.AsArray().Select(node => node!.AsObject());
    public IEnumerable<JsonObject> Orders => Seed["orders"]!.AsArray().Select(node => node!.AsObject());
    public IEnumerable<JsonObject> Plans => Seed["installment_plans"]!.AsArray().Select(node => node!.AsObject());
    public int UnreadCount => Messages.Count(message => !(bool)message["is_read"]!);
    public UserProfile User => new((long)Seed["user"]!["id"]!, (string)Seed["user"]!["name"]!, (string?)Seed["user"]!["english_name"]);

    public static bool UserHasCourse(JsonObject course) => (long)course["price"]! == 0 || (bool)course["owned_by_user"]!;

    public static bool Accessible(JsonObject course, JsonObject file, bool authenticated) =>
        (bool)file["is_free"]! || (authenticated && UserHasCourse(course));

    public static byte[] LessonBytes(long lessonId) => Bytes("lesson:" + lessonId, 524_288 + (int)lessonId * 4099);

    /// <summary>
    /// Deterministic bytes of the given length, generated from the seed text.
    /// </summary>
    public static byte[] Bytes(string seed, int length)
    {
        var block = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        var bytes = new byte[length];
        for (var index = 0; index < length; index++)
        {
            bytes[index] = (byte)(block[index % 32] ^ (index * 31) ^ (index >> 8));
        }

        return bytes;
    }

    public bool IsAuthenticated(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && tokens.ContainsKey(header[7..]);
    }

    public string StartSignIn()
    {
        var token = Guid.NewGuid().ToString("N");
        signIns[token] = ("pending", DateTimeOffset.UtcNow.AddMinutes(5));
        return token;
    }

    public string? SignInStatus(string pollToken) => signIns.TryGetValue(pollToken, out var entry)
        ? entry.ExpiresAt < DateTimeOffset.UtcNow && entry.Status == "pending" ? "expired" : entry.Status
        : null;

    public bool ApproveSignIn(string pollToken)
    {
        if (SignInStatus(pollToken) != "pending") return false;
        signIns[pollToken] = ("approved", signIns[pollToken].ExpiresAt);
        return true;
    }

    public string? CompleteSignIn(string pollToken)
    {
        if (SignInStatus(pollToken) != "approved") return null;
        signIns[pollToken] = ("used", DateTimeOffset.UtcNow);
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        tokens[token] = true;
        return token;
    }

    public JsonObject? Course(long id) => Courses.FirstOrDefault(course => (long)course["id"]! == id);

    /// <summary>
    /// The course as this caller sees it: ownership and each file's access filled in.
    /// </summary>
    public JsonObject Detail(JsonObject course, bool authenticated)
    {
        var copy = course.DeepClone().AsObject();
        var owned = authenticated && UserHasCourse(course);
        copy.Remove("owned_by_user");
        copy["is_owned"] = owned;
        foreach (var section in copy["sections"]!.AsArray())
        {
            section!["is_owned"] = owned;
            foreach (var file in section["videos"]!.AsArray())
            {
                file!["accessible"] = Accessible(course, file.AsObject(), authenticated);
            }
        }

        return copy;
    }

    public (JsonObject Course, JsonObject Section, JsonObject File)? FindFile(long fileId)
    {
        foreach (var course in Courses)
            foreach (var section in course["sections"]!.AsArray())
                foreach (var file in section!["videos"]!.AsArray())
                    if ((long)file!["id"]! == fileId) return (course, section.AsObject(), file.AsObject());
        return null;
    }

    public JsonObject BookmarkPage()
    {
        var ids = Seed["bookmarks"]!.AsArray().Select(node => (long)node!).ToList();
        var data = ids.Select(id => FindFile(id)!.Value).Select(found => (JsonNode)new JsonObject
        {
            ["id"] = (long)found.File["id"]!,
            ["video_id"] = (long)found.File["id"]!,
            ["title"] = (string)found.File["title"]!,
            ["course"] = new JsonObject { ["id"] = (long)found.Course["id"]!, ["title"] = (string)found.Course["title"]! },
            ["class"] = new JsonObject { ["id"] = (long)found.Section["id"]!, ["title"] = (string)found.Section["title"]! }
        });
        return new JsonObject { ["ids"] = new JsonArray(ids.Select(id => (JsonNode)id).ToArray()), ["data"] = new JsonArray(data.ToArray()) };
    }

    public bool ToggleBookmark(long fileId)
    {
        lock (sync)
        {
            var bookmarks = Seed["bookmarks"]!.AsArray();
            var existing = bookmarks.FirstOrDefault(node => (long)node! == fileId);
            if (existing is null) bookmarks.Add(fileId);
            else bookmarks.Remove(existing);
            return existing is null;
        }
    }

    public DownloadAuthorization Authorization(long lessonId, string downloadUrl) => new()
    {
        Ok = true,
        LessonId = lessonId,
        DownloadUrl = downloadUrl,
        EncryptionKey = Convert.ToBase64String(HMACSHA256.HashData(Secret, Encoding.UTF8.GetBytes("key:" + lessonId))),
        Iv = Convert.ToBase64String(HMACSHA256.HashData(Secret, Encoding.UTF8.GetBytes("iv:" + lessonId))[..16]),
        ExpiresAt = DateTimeOffset.UtcNow.AddHours(1),
        OfflineValidUntil = DateTimeOffset.UtcNow.AddDays(45),
        MaxOfflineDays = 45
    };

    public JsonObject? Certificate(long courseId) => Seed["certificates"]!.AsArray().FirstOrDefault(node => (long)node!["course_id"]! == courseId)?.AsObject();

    public JsonObject Certificates(string host) => new()
    {
        ["requires_english_name"] = Seed["user"]!["english_name"] is null,
        ["english_name"] = Seed["user"]!["english_name"]?.DeepClone(),
        ["default_required_percent"] = 80,
        ["courses"] = Seed["certificates"]!.DeepClone()
    };

    /// <summary>
    /// Issues the course's certificate once the English name is set and the course is eligible;
    /// returns the refusal otherwise.
    /// </summary>
    public string? IssueCertificate(long courseId, string host)
    {
        var status = Certificate(courseId);
        if (status is null) return "دوره‌ای با این شناسه در گواهی‌نامه‌های شما نیست.";
        if (Seed["user"]!["english_name"] is null) return "ابتدا نام انگلیسی خود را ثبت کنید.";
        if (!(bool)status["eligible"]!) return "حد لازم مشاهده برای صدور گواهی‌نامه هنوز کامل نشده است.";
        status["certificate"] ??= new JsonObject
        {
            ["id"] = courseId,
            ["number"] = $"GN-{courseId}-{User.Id}",
            ["download_url"] = $"{host}/media/certificates/{courseId}.pdf",
            ["issued_at"] = DateTimeOffset.UtcNow.ToString("O"),
            ["issued_by_admin"] = false
        };
        return null;
    }

    public JsonObject? Order(long id)
    {
        var order = Orders.FirstOrDefault(item => (long)item["id"]! == id)?.DeepClone().AsObject();
        if (order is not null && Plans.FirstOrDefault(plan => (long)plan["order_id"]! == id) is { } plan)
        {
            order["installment_plan"] = plan.DeepClone();
        }

        return order;
    }

    public (PaymentResponse? Response, string? Error) StartPayment(long orderId, string gateway, long? installmentId, string host)
    {
        var order = Orders.FirstOrDefault(item => (long)item["id"]! == orderId);
        if (order is null) return (null, "سفارش پیدا نشد.");
        JsonObject? installment = null;
        long amount;
        if (installmentId is { } partId)
        {
            installment = Plans.Where(plan => (long)plan["order_id"]! == orderId)
                .SelectMany(plan => plan["installments"]!.AsArray()).FirstOrDefault(part => (long)part!["id"]! == partId)?.AsObject();
            if (installment is null || (string)installment["status"]! is not ("pending" or "overdue") || (int)installment["number"]! <= 1)
                return (null, "این قسط قابل پرداخت نیست.");
            amount = (long)installment["amount"]!;
        }
        else
        {
            if ((string)order["status"]! != "pending") return (null, "این سفارش در انتظار پرداخت نیست.");
            amount = (long)order["payable_amount"]!;
        }

        var paymentId = Interlocked.Increment(ref nextPaymentId);
        var payment = new JsonObject { ["id"] = paymentId, ["gateway"] = gateway, ["status"] = "redirected", ["amount"] = amount, ["created_at"] = DateTimeOffset.UtcNow.ToString("O") };
        lock (sync) order["payments"]!.AsArray().Add(payment);
        payments[paymentId] = (order, payment, installment);
        return (new PaymentResponse { Ok = true, PaymentUrl = $"{host}/gateway/{paymentId}", GatewayPayableAmount = amount }, null);
    }

    /// <summary>
    /// The gateway's answer: unpaid unless a test switched GatewayPays on.
    /// </summary>
    public bool? FinishPayment(long paymentId)
    {
        if (!payments.TryRemove(paymentId, out var entry)) return null;
        lock (sync)
        {
            entry.Payment["status"] = GatewayPays ? "paid" : "failed";
            if (GatewayPays && entry.Installment is not null)
            {
                entry.Installment["status"] = "paid";
                entry.Installment["paid_at_jalali"] = "1404/09/20";
            }
            else if (GatewayPays)
            {
                entry.Order["status"] = "paid";
            }
        }

        return GatewayPays;
    }

    public OfflineRecoveryManifest Sign(OfflineRecoveryManifest manifest)
    {
        var recoveryId = manifest.RecoveryId ?? Guid.NewGuid().ToString("N");
        var registeredAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return new OfflineRecoveryManifest
        {
            Version = manifest.Version, RecoveryId = recoveryId, LessonId = manifest.LessonId, CourseId = manifest.CourseId,
            Quality = manifest.Quality, FileSha256 = manifest.FileSha256.ToLowerInvariant(), EncryptedFileSize = manifest.EncryptedFileSize,
            ContainerVersion = manifest.ContainerVersion, RegisteredAt = registeredAt, Signature = Signature(manifest, recoveryId, registeredAt)
        };
    }

    public OfflineRecoverySessionResponse StartRecovery()
    {
        var id = Guid.NewGuid().ToString("N");
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        recoveries[id] = (code, false, DateTimeOffset.UtcNow.AddMinutes(10));
        LastRecoveryCode = code;
        Console.WriteLine($"[hub-stub] offline recovery code for session {id}: {code}");
        return new OfflineRecoverySessionResponse { Ok = true, SessionId = id, OtpRequired = true, ExpiresAt = recoveries[id].ExpiresAt, Message = "کد تأیید شش‌رقمی برای شما ارسال شد.", OtpExpiresIn = 600 };
    }

    public bool VerifyRecovery(string sessionId, string code)
    {
        if (!recoveries.TryGetValue(sessionId, out var entry) || entry.ExpiresAt < DateTimeOffset.UtcNow || entry.Code != code) return false;
        recoveries[sessionId] = entry with { Verified = true };
        return true;
    }

    public (DownloadAuthorization? Authorization, string? Error) Restore(string sessionId, RestoreRequest request, string downloadUrl)
    {
        if (!recoveries.TryGetValue(sessionId, out var entry) || !entry.Verified || entry.ExpiresAt < DateTimeOffset.UtcNow)
            return (null, "نشست بازیابی تأیید نشده یا منقضی است.");
        var manifest = request.Manifest;
        if (manifest.Signature is null || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(manifest.Signature), Encoding.ASCII.GetBytes(Signature(manifest))))
            return (null, "امضای پشتیبان بازیابی معتبر نیست.");
        if (!string.Equals(request.FileSha256, manifest.FileSha256, StringComparison.OrdinalIgnoreCase))
            return (null, "فایل با پشتیبان ثبت‌شده مطابقت ندارد.");
        if (FindFile(manifest.LessonId) is not (JsonObject course, _, JsonObject file) || !Accessible(course, file, true))
            return (null, "دسترسی به این جلسه برقرار نیست.");
        return (Authorization(manifest.LessonId, downloadUrl), null);
    }

    /// <summary>
    /// The HMAC of the manifest fields; Sign passes the recovery id and time it assigns.
    /// </summary>
    private static string Signature(OfflineRecoveryManifest manifest, string? recoveryId = null, long? registeredAt = null) => Convert.ToHexString(HMACSHA256.HashData(Secret, Encoding.UTF8.GetBytes(
        $"{manifest.Version}|{recoveryId ?? manifest.RecoveryId}|{manifest.LessonId}|{manifest.CourseId}|{manifest.Quality}|{manifest.FileSha256.ToLowerInvariant()}|{manifest.EncryptedFileSize}|{manifest.ContainerVersion}|{registeredAt ?? manifest.RegisteredAt}"))).ToLowerInvariant();
}
