namespace GarnoNor.Core.Configuration;

public sealed class ApiOptions
{
    /// <summary>
    /// The configuration section key used for binding. Renaming it leaves existing settings unread.
    /// </summary>
    public const string SectionName = "Api";

    /// <summary>
    /// آدرس استاندارد Hub. مسیر نسخه‌ی API را در BaseUrl قرار بده.
    /// </summary>
    // حتماً با / تمام شود
    public string BaseUrl { get; set; } = "https://hub.lessonhub.example/api/v1/";

    /// <summary>
    /// Both values are per request, the timeout in seconds.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;
    public int RetryCount { get; set; } = 3;
}
