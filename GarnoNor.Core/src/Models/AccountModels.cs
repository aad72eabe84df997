/*
 * Holds read-only data shapes for certificate progress, certificate issue and name replies, and
 * public app settings, all filled through System.Text.Json. CourseCertificateStatus builds all of
 * its display values from its own numbers and its attached IssuedCertificate. A certificate issued
 * by an admin overrides the progress figures, and a certificate counts as present only when it has
 * a non-blank download URL. The settings classes start with default values and empty nested
 * objects. So a field missing from the payload keeps its initializer, and callers can read missing
 * sections without null checks.
 */
using System.Text.Json.Serialization;

namespace GarnoNor.Core.Models;

public sealed class CourseCertificateStatus
{
    public long CourseId { get; init; }
    public string Title { get; init; } = string.Empty;
    public string? EnglishTitle { get; init; }
    public string? CoverUrl { get; init; }
    public int RequiredPercent { get; init; }
    public int ProgressPercent { get; init; }
    public int RemainingPercent { get; init; }
    public int DurationSeconds { get; init; }
    public int WatchedSeconds { get; init; }
    public bool Eligible { get; init; }
    public IssuedCertificate? Certificate { get; init; }
    /// <summary>
    /// The `== true` comparison makes a missing Certificate give false, where a bare
    /// null-conditional would give a nullable bool.
    /// </summary>
    public bool IssuedByAdmin => Certificate?.IssuedByAdmin == true;
    /// <summary>
    /// A certificate record with a blank DownloadUrl counts as absent, so CanIssue can still be
    /// true while Certificate is set.
    /// </summary>
    public bool HasCertificate => Certificate is not null && !string.IsNullOrWhiteSpace(Certificate.DownloadUrl);
    /// <summary>
    /// Issuing is offered only when the course is eligible and there is no downloadable
    /// certificate. For example, Eligible true with an empty DownloadUrl gives true.
    /// </summary>
    public bool CanIssue => Eligible && !HasCertificate;
    /// <summary>
    /// Admin-issued certificates always show full progress: a ProgressPercent of 40 displays as
    /// 100.
    /// </summary>
    public int DisplayProgressPercent => IssuedByAdmin ? 100 : ProgressPercent;
    public string ProgressText => IssuedByAdmin ? "صادر شده توسط مدیریت" : $"مشاهده\u200Cشده: {ProgressPercent}%";
    public string RequiredText => IssuedByAdmin ? "صدور دستی مدیریت" : $"حد لازم: {RequiredPercent}%";
    public string RemainingText
    {
        get
        {
            if (IssuedByAdmin)
            {
                return "قابل دانلود";
            }

            // Zero or negative values both give the ready label. A value of 15 gives "15% مانده".
            return RemainingPercent <= 0 ? "آماده صدور" : $"{RemainingPercent}% مانده";
        }
    }
}

public sealed class IssuedCertificate
{
    public string Number { get; init; } = string.Empty;
    public string DownloadUrl { get; init; } = string.Empty;
    public long Id { get; init; }
    public string? IssuedAt { get; init; }
    public bool IssuedByAdmin { get; init; }
}

public sealed class CertificateIssueResponse
{
    public bool Ok { get; init; }
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// Starts as an empty instance, so reading Certificate needs no null check when the reply omits
    /// it.
    /// </summary>
    public IssuedCertificate Certificate { get; init; } = new();
}

public sealed class CertificateNameResponse
{
    public bool Ok { get; init; }
    public string Message { get; init; } = string.Empty;

    public string? EnglishName { get; init; }

    /// <summary>
    /// Starts as an empty instance, so a reply without certificate data still gives a usable
    /// object.
    /// </summary>
    public CertificatesResponse Certificates { get; init; } = new();
}

public sealed class HeroSettings
{
    public string ActionType { get; init; } = "none";

    public string? ActionValue { get; init; }

    public string? ImageUrl { get; init; }

    public string? Title { get; init; }

    public string? Subtitle { get; init; }

    public string? CtaLabel { get; init; }

    /// <summary>
    /// 35 is used only when the payload omits this field.
    /// </summary>
    public int FadePercent { get; init; } = 35;
}

public sealed class ReadMoreSettings
{
    /// <summary>
    /// Both limits fall back to 600 when the payload leaves them out.
    /// </summary>
    public int CourseCharacters { get; init; } = 600;

    public int SectionCharacters { get; init; } = 600;
}

public sealed class PriceReviewCounterSettings
{
    public bool Enabled { get; init; }
    public int RemainingDays { get; init; }
    public int WarningThresholdDays { get; init; } = 7;
    public bool IsUrgent { get; init; }
}

public sealed class PublicSettings
{
    public HeroSettings Hero { get; init; } = new();

    public HeroSettings WindowsHero { get; init; } = new();

    public ReadMoreSettings ReadMore { get; init; } = new();

    public IReadOnlyList<PaymentMethod> PaymentGateways { get; init; } = Array.Empty<PaymentMethod>();

    public ContactSettings Contact { get; init; } = new();

    public string? ChatUrl { get; init; }

    public string? SupportUrl { get; init; }

    /// <summary>
    /// This is the only property in the class whose JSON name is set explicitly, regardless of any
    /// naming policy.
    /// </summary>
    [JsonPropertyName("qa_url")]
    public string? QuestionAnswerUrl { get; init; }

    /// <summary>
    /// 45 applies only when the settings payload does not send a value.
    /// </summary>
    public int WindowsOfflineDays { get; init; } = 45;

    public PriceReviewCounterSettings PriceReviewCounter { get; init; } = new();

    public ScreenCaptureGuardSettings ScreenCaptureGuard { get; init; } = new();
}

public sealed class ContactSettings
{
    public string? WebsiteUrl { get; init; }

    public string? Address { get; init; }

    public string? Email { get; init; }

    public IReadOnlyList<string> Phones { get; init; } = Array.Empty<string>();

    public string? InstagramUrl { get; init; }

    public string? TelegramUrl { get; init; }

    public string? WhatsappUrl { get; init; }

    public string? LinkedinUrl { get; init; }
}
