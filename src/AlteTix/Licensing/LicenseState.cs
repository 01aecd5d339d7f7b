/*
 * Holds one immutable snapshot of the licence status, with its ids, dates and bilingual title and
 * message; AlteTixLicense builds these and swaps them into Current. Title and Message return
 * Arabic only when Config.Language is exactly "ar", and English otherwise. IsAllowed is the single
 * run-or-stop decision.
 */
namespace AlteTix.Licensing;

/// <summary>The state of the licence on THIS PC, as last verified with the licensing server.</summary>
public sealed class LicenseState
{
    public LicenseStatus Status { get; init; }

    /// <summary>True when the program is allowed to run: licensed, or the trial has not ended.</summary>
    public bool IsAllowed => Status is LicenseStatus.Licensed or LicenseStatus.Trial;

    /// <summary>
    /// Also true for an ended trial, so IsTrial never implies the program may run.
    /// </summary>
    public bool IsTrial => Status is LicenseStatus.Trial or LicenseStatus.TrialEnded;

    /// <summary>
    /// 0 for trials and for states with no licence.
    /// </summary>
    public long LicenceId { get; init; }
    public string KeyMasked { get; init; } = "";
    public string EmailMasked { get; init; } = "";

    public DateTime? TrialEndsUtc { get; init; }
    public DateTime? ExpiresUtc { get; init; }
    public DateTime? LastCheckUtc { get; init; }
    /// <summary>Moves left this month; <c>-1</c> when there's no limit.</summary>
    public int MovesLeft { get; init; } = -1;

    /// <summary>
    /// Rounds part days up and clamps at zero: 30 hours left gives 2, one hour gives 1, and a past
    /// end date or no date gives 0. It reads the live clock, so the value changes while a state is
    /// held.
    /// </summary>
    public int TrialDaysLeft =>
        TrialEndsUtc is { } e ? Math.Max(0, (int)Math.Ceiling((e - DateTime.UtcNow).TotalDays)) : 0;

    public string Title => AlteTixLicense.Config.Language == "ar" ? TitleAr : TitleEn;
    public string Message => AlteTixLicense.Config.Language == "ar" ? MessageAr : MessageEn;
    public string BuyUrl { get; init; } = "";
    public string TitleEn { get; init; } = "";
    public string TitleAr { get; init; } = "";
    public string MessageEn { get; init; } = "";
    public string MessageAr { get; init; } = "";

    /// <summary>What to show before the first check has finished. Never allowed to run.</summary>
    public static LicenseState Unknown { get; } = new()
    {
        Status = LicenseStatus.Unknown,
        TitleEn = "Checking licence…", TitleAr = "جارٍ التحقق من الترخيص…",
    };

    /// <summary>The ONE case where the app must ask for internet before it can run.</summary>
    internal static LicenseState NeedsInternet(bool firstRun) => new()
    {
        Status = LicenseStatus.NeedsInternet,
        TitleEn = "Internet needed",
        TitleAr = "يلزم الاتصال بالإنترنت",
        MessageEn = firstRun
            ? "The first start needs an internet connection, only once. Connect and press Retry."
            : "This PC's licence could not be confirmed. Connect to the internet once and press Retry.",
        MessageAr = firstRun
            ? "يحتاج التشغيل الأول إلى اتصال بالإنترنت لمرة واحدة فقط. اتصل ثم اضغط «إعادة المحاولة»."
            : "تعذّر تأكيد ترخيص هذا الجهاز. اتصل بالإنترنت مرة واحدة ثم اضغط «إعادة المحاولة».",
    };

    /// <summary>
    /// Error is not an allowed status, and a Failure carries no ids or dates.
    /// </summary>
    public static LicenseState Failure(string en, string ar) => new()
    {
        Status = LicenseStatus.Error, TitleEn = "Licence problem", TitleAr = "مشكلة في الترخيص",
        MessageEn = en, MessageAr = ar,
    };

    /// <summary>
    /// Only the status and the allow decision, for logs; the masked key and email are left out.
    /// </summary>
    public override string ToString() => $"{Status} (allowed={IsAllowed})";
}
