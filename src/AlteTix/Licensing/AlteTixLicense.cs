/*
 * Decides whether the program may run on this PC, keeps that answer in the static Current and
 * announces changes through Changed. StartAsync, RefreshAsync and ActivateAsync call
 * EnsureConfigured first, so Configure must run before them. StartAsync and RefreshAsync prefer a
 * saved token that still verifies for this device and this AppId, and otherwise ask the server
 * through CheckOnlineAsync and PostAsync; ActivateAsync posts a key instead. Every token the
 * server returns goes through Accept, which verifies it, saves it and turns it into a LicenseState
 * with Evaluate, and every new state passes through Set. A null from CheckOnlineAsync means the
 * server could not be reached, which callers keep apart from a negative answer.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace AlteTix.Licensing;

/// <summary>
/// The public entry point. Configure once at startup, then ask <see cref="Current"/> or
/// <see cref="StartAsync"/> wherever you need to decide whether to run.
/// </summary>
public static class AlteTixLicense
{
    /// <summary>The public key used to check the licensing server's signed answers.</summary>
    public const string AlteTixPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAETyJ2f4EYYePXta1k5OgmgEaJ6Gle" +
        "4yOlKyO4DVfH1f5gFe/0d3B6WyI2xzLBEzD7vOfegpXcHMCOljFGfmGFEA==";

    /// <summary>
    /// One client is shared by every request. A timeout past 12 seconds throws inside PostAsync and
    /// is turned into the same (false, null, null) result as having no internet.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };

    /// <summary>
    /// Starts as an empty config whose blank AppId makes EnsureConfigured throw until Configure
    /// replaces it; LicenseState.Title and Message also read Language from here.
    /// </summary>
    public static LicenseConfig Config { get; private set; } = new();

    /// <summary>The last known state. Starts as <see cref="LicenseState.Unknown"/>.</summary>
    public static LicenseState Current { get; private set; } = LicenseState.Unknown;

    /// <summary>Fires whenever the licence state changes (background re-check, activation…).</summary>
    public static event Action<LicenseState>? Changed;

    /// <summary>TEST HOOK — pretend this PC has a different id. Never set in a shipped build.</summary>
    public static string? DeviceIdOverride { get; set; }

    /// <summary>TEST HOOK — keep the saved licence somewhere else. Never set in a shipped build.</summary>
    public static string? StoreDirectoryOverride { get; set; }

    /// <summary>
    /// Stores the caller's object itself, not a copy, so later changes to its properties are seen
    /// by every later check.
    /// </summary>
    public static void Configure(LicenseConfig config)
    {
        // AppId is the only required field: it is sent as "app", passed to VerifyFor, and a blank
        // AppId is how EnsureConfigured detects that Configure never ran.
        if (string.IsNullOrWhiteSpace(config.AppId))
            throw new ArgumentException("AppId is required.");
        // Messages interpolate AppName, so a blank one falls back to AppId rather than leaving a
        // gap in the text.
        if (string.IsNullOrWhiteSpace(config.AppName))
            config.AppName = config.AppId;
        Config = config;
    }

    /// <summary>
    /// Works out the licence state for THIS PC right now: from the saved licence when it still
    /// fits, otherwise by asking the server. Needs the internet only until a licence is saved
    /// once — after that the program starts straight away, online or not.
    /// </summary>
    public static async Task<LicenseState> StartAsync(CancellationToken ct = default)
    {
        // Throws InvalidOperationException before any disk or network work when Configure has not
        // run.
        EnsureConfigured();
        // Computed once per process and cached by DeviceId, then passed to VerifyFor together with
        // AppId.
        string dev = DeviceId.Get();
        var saved = LicenseStore.Load();

        // A missing store and a token for which VerifyFor returns null both leave local null, and
        // both go to the online path at the end.
        TokenData? local = saved is null ? null : SignedToken.VerifyFor(saved.Token, Config.AppId, dev);
        if (local is not null)
        {
            // Remember the highest time we have ever seen, so winding the clock back cannot
            // un-expire anything.
            saved!.MaxSeen = Math.Max(saved.MaxSeen, UnixNow());
            // Saved even when the state below turns out not to be allowed, so the raised MaxSeen
            // is kept either way.
            LicenseStore.Save(saved);

            // fresh is false, so Evaluate judges expiry against the highest of the local clock,
            // MaxSeen and the token's Iat.
            var localState = Evaluate(local, saved, false);
            if (localState.IsAllowed)
            {
                // Set runs before the background refresh starts, so the refresh's later Set
                // replaces this state instead of being overwritten by it.
                Set(localState);
                // A valid, current licence is not paused by a failed re-check.
                if (DueForCheck(saved)) _ = Task.Run(() => RefreshAsync());
                return localState;
            }
            // The saved licence says this device cannot run any more (expired / moved /
            // revoked / suspended), so ask the server before giving up.
            var refreshed = await CheckOnlineAsync(saved.Lid, ct);
            // An answer from the server, Failure included, always replaces the local verdict; only
            // an unreachable server leaves the local expired or moved state in place.
            return Set(refreshed ?? localState);
        }

        // No usable saved token on THIS device. There is deliberately no offline trial:
        // a device that never connects gets no free run.
        var online = await CheckOnlineAsync(saved?.Lid ?? 0, ct);
        // The check above still sends the saved licence id even when its token no longer verifies,
        // and 0 when nothing is saved. With no answer, firstRun is true only when the store holds
        // nothing at all, which selects the first-start wording.
        return Set(online ?? LicenseState.NeedsInternet(firstRun: !LicenseStore.Exists()));
    }

    /// <summary>Asks the server again and updates <see cref="Current"/>. Safe to call often and
    /// safe to call offline — when there is no internet the saved licence is used.</summary>
    public static async Task<LicenseState> RefreshAsync(CancellationToken ct = default)
    {
        // Same precondition as StartAsync; the timer callback reaches this method too.
        EnsureConfigured();
        var saved = LicenseStore.Load();
        // The licence id comes from the saved record, or from Current when nothing is saved; trial
        // records and unlicensed states carry 0.
        var online = await CheckOnlineAsync(saved?.Lid ?? Current.LicenceId, ct);
        if (online is not null) return Set(online);

        // No internet. Fall back to the saved token when it still verifies for this device.
        var local = saved is null ? null : SignedToken.VerifyFor(saved.Token, Config.AppId, DeviceId.Get());
        // Returns Current unchanged, so no Changed event fires.
        if (local is null) return Current;              // nothing valid left — keep the last state
        saved!.MaxSeen = Math.Max(saved.MaxSeen, UnixNow());
        LicenseStore.Save(saved);
        // Same local path as StartAsync, but without starting another refresh.
        return Set(Evaluate(local, saved, fresh: false));
    }

    /// <summary>Re-check in the background every <see cref="LicenseConfig.CheckEvery"/>.</summary>
    public static void StartBackgroundChecks()
    {
        // Disposing the previous timer first means a second call restarts the schedule instead of
        // adding a second timer.
        _timer?.Dispose();
        // Intervals under five minutes are raised to five: a CheckEvery of 30 seconds ticks every
        // 5 minutes, while the default 6 hours is kept as it is.
        var every = Config.CheckEvery < TimeSpan.FromMinutes(5) ? TimeSpan.FromMinutes(5) : Config.CheckEvery;
        // The first tick comes after one interval, not at once. The callback drops the returned
        // task, so results arrive only through Set and Changed.
        _timer = new System.Threading.Timer(_ => _ = RefreshAsync(), null, every, every);
    }
    private static System.Threading.Timer? _timer;

    /// <summary>
    /// Activates a licence key on THIS PC and saves the answer. Needs the internet — a key
    /// cannot work offline.
    /// </summary>
    public static async Task<ActivationResult> ActivateAsync(string key, CancellationToken ct = default)
    {
        EnsureConfigured();
        // A null key becomes empty, and surrounding spaces are removed before the length test.
        key = (key ?? "").Trim();
        // Keys shorter than 20 characters are rejected with no network call, and Fail leaves
        // Current as the reported state.
        if (key.Length < 20)
            return Fail("Please enter the full licence key (it starts with CB-).",
                        "أدخل مفتاح الترخيص كاملًا (يبدأ بـ CB-).");

        // Same fields as the check request, with the key in place of the licence id.
        var body = new Dictionary<string, object?>
        {
            ["app"]   = Config.AppId,
            ["dev"]   = DeviceId.Get(),
            ["dname"] = DeviceId.Name,
            ["ver"]   = Config.AppVersion,
            ["key"]   = key,
        };

        // ok with a token means the server answered; a null error means no usable answer came back
        // at all.
        var (ok, token, error) = await PostAsync("activate", body, ct);
        if (ok && token is not null)
        {
            // Accept saves whatever verified token came back before its kind is known. A trial or
            // moved answer is therefore stored too, then reported as a failed activation with that
            // state's own message.
            var state = Accept(token);
            return state.Status == LicenseStatus.Licensed
                ? new ActivationResult(true, state,
                    $"Activated. {Config.AppName} is licensed on this PC — thank you!",
                    $"تم التفعيل. {Config.AppName} مرخّص على هذا الجهاز — شكرًا لك!")
                : new ActivationResult(false, state, state.MessageEn, state.MessageAr);
        }
        // A null error code means the server was unreachable or answered with something
        // unreadable. Any code not listed here, including the "server" default from PostAsync,
        // falls to the last arm.
        return error switch
        {
            "bad_key"     => Fail($"That key isn't valid for {Config.AppName}. Check it and try again.",
                                  $"هذا المفتاح غير صالح لـ {Config.AppName}. تحقّق منه وحاول مجددًا."),
            "move_limit"  => Fail("This key has moved to a new PC too many times this month. Contact support and it will be sorted.",
                                  "نُقل هذا المفتاح إلى جهاز جديد مرات كثيرة هذا الشهر. تواصل مع الدعم وسنحلّ الأمر."),
            "too_many"    => Fail("Too many attempts. Please wait an hour and try again.",
                                  "محاولات كثيرة جدًا. انتظر ساعة ثم حاول مجددًا."),
            null          => Fail("No internet connection. Activation needs internet once — connect and try again.",
                                  "لا يوجد اتصال بالإنترنت. يحتاج التفعيل إلى الإنترنت مرة واحدة — اتصل وحاول مجددًا."),
            _             => Fail("The licence server had a problem. Please try again in a few minutes.",
                                  "واجه خادم التراخيص مشكلة. حاول مجددًا بعد دقائق."),
        };
    }

    /// <summary>Removes the saved licence from THIS PC (it does not tell the server — the
    /// server finds out on the next check or activation). Useful after getting a new PC.</summary>
    public static void ForgetThisPc() => LicenseStore.Delete();

    // ---------------------------------------------------------------------------------------

    private static ActivationResult Fail(string en, string ar) => new(false, Current, en, ar);

    /// <summary>
    /// Each server token is verified and stored here. A token that fails VerifyFor is never
    /// written, so the earlier saved licence stays on disk.
    /// </summary>
    private static LicenseState Accept(string token)
    {
        var t = SignedToken.VerifyFor(token, Config.AppId, DeviceId.Get());
        if (t is null)
            return Set(LicenseState.Failure(
                "The licence server's answer could not be verified. Check your internet connection and try again.",
                "تعذّر التحقق من رد خادم التراخيص. تحقّق من اتصالك بالإنترنت وحاول مجددًا."));

        // Lid is kept only for licence tokens, so trials store 0 and later checks send lid 0.
        // LastCheck takes the local clock, and MaxSeen starts from the token's issue time.
        var saved = new SavedLicence
        {
            Token = token,
            Lid = t.Kind == "licence" ? t.Lid : 0,
            LastCheck = UnixNow(),
            MaxSeen = t.Iat,
        };
        LicenseStore.Save(saved);
        // fresh is true, so expiry is judged against the token's Iat alone, and a wrong local
        // clock cannot expire an answer that has just been issued.
        return Set(Evaluate(t, saved, fresh: true));
    }

    /// <summary>
    /// Turns a verified token into a state using a guarded "now". Example: with the clock set back
    /// to 1,000, MaxSeen 5,000, Iat 4,000 and Exp 4,500, "now" is 5,000, so an active licence is
    /// reported as expired.
    /// </summary>
    private static LicenseState Evaluate(TokenData t, SavedLicence s, bool fresh)
    {
        // Our own highest-seen clock for this PC, never the raw system clock alone.
        long now = fresh ? t.Iat : Math.Max(Math.Max(UnixNow(), s.MaxSeen), t.Iat);
        // A LastCheck of 0 means no check has been recorded and gives a null LastCheckUtc.
        var last = s.LastCheck > 0 ? DateTimeOffset.FromUnixTimeSeconds(s.LastCheck).UtcDateTime : (DateTime?)null;

        if (t.Kind == "licence")
        {
            // A token with no Exp never expires locally.
            DateTime? exp = t.Exp is long e ? DateTimeOffset.FromUnixTimeSeconds(e).UtcDateTime : null;
            // Only "active" can become "expired" here, and only when "now" is strictly past Exp;
            // at exactly Exp the licence still counts as active. Any other status passes through,
            // and unknown strings reach the Failure arm.
            string status = t.Status == "active" && t.Exp is long x && now > x ? "expired" : t.Status;
            return status switch
            {
                "active"    => Of(LicenseStatus.Licensed, "Licensed", "مرخّص",
                                  $"Licensed to {t.Email}. It works on this PC; to use it on a new PC, just enter the key there.",
                                  $"مرخّص لـ {t.Email}. يعمل على هذا الجهاز؛ ولاستخدامه على جهاز جديد أدخل المفتاح هناك."),
                "moved"     => Of(LicenseStatus.Moved, "Licence moved to another PC", "انتقل الترخيص إلى جهاز آخر",
                                  $"This licence is now active on another PC. Enter your key here to move it back{MovesNote(t.MovesLeft, false)}.",
                                  $"هذا الترخيص مفعّل الآن على جهاز آخر. أدخل مفتاحك هنا لنقله إلى هذا الجهاز{MovesNote(t.MovesLeft, true)}."),
                "revoked"   => Of(LicenseStatus.Revoked, "Licence revoked", "تم إلغاء الترخيص",
                                  "This licence has been revoked. If you think this is a mistake, please contact support.",
                                  "تم إلغاء هذا الترخيص. إن كنت تظن أن هذا خطأ، تواصل مع الدعم."),
                "suspended" => Of(LicenseStatus.Suspended, "Licence paused", "الترخيص موقوف مؤقتًا",
                                  "This licence is paused. Please contact support.",
                                  "هذا الترخيص موقوف مؤقتًا. تواصل مع الدعم."),
                "expired"   => Of(LicenseStatus.Expired, "Licence expired", "انتهى الترخيص",
                                  $"This {Config.AppName} licence has expired. Enter a new key to continue.",
                                  $"انتهت صلاحية ترخيص {Config.AppName}. أدخل مفتاحًا جديدًا للمتابعة."),
                _           => LicenseState.Failure("Unexpected licence answer. Please try again.",
                                                    "رد غير متوقع من خادم التراخيص. حاول مجددًا."),
            };

            // The local function captures t, exp and last, so every licence state carries the same
            // ids, dates and masked fields.
            LicenseState Of(LicenseStatus st, string te, string ta, string me, string ma) => new()
            {
                Status = st, LicenceId = t.Lid, KeyMasked = t.Key, EmailMasked = t.Email,
                ExpiresUtc = exp, MovesLeft = t.MovesLeft, LastCheckUtc = last,
                TitleEn = te, TitleAr = ta, MessageEn = me, MessageAr = ma,
            };
        }

        if (t.Kind == "trial")
        {
            var trialEnds = DateTimeOffset.FromUnixTimeSeconds(t.TrialEnds).UtcDateTime;
            // A revoked trial is tested before any dates, so it is blocked however many days
            // remain.
            if (t.Status == "revoked")
                return new LicenseState
                {
                    Status = LicenseStatus.Revoked, TrialEndsUtc = trialEnds, BuyUrl = t.Buy, LastCheckUtc = last,
                    TitleEn = "Trial blocked", TitleAr = "تم إيقاف النسخة التجريبية",
                    MessageEn = $"The {Config.AppName} trial on this PC has been blocked. Enter a licence key, or contact support.",
                    MessageAr = $"تم إيقاف النسخة التجريبية من {Config.AppName} على هذا الجهاز. أدخل مفتاح ترخيص أو تواصل مع الدعم.",
                };
            // Uses the guarded "now" with a strict less-than, so at exactly TrialEnds the trial
            // has ended.
            if (now < t.TrialEnds)
            {
                // A throwaway state is built only to reuse TrialDaysLeft, which counts from
                // DateTime.UtcNow rather than the guarded "now". For example, 30 hours left rounds
                // up to 2 days, and under 24 hours gives "last day". The Arabic wording has
                // separate forms for 1, 2, 3 to 10, and more than 10 days.
                var left = new LicenseState { Status = LicenseStatus.Trial, TrialEndsUtc = trialEnds, BuyUrl = t.Buy, LastCheckUtc = last }.TrialDaysLeft;
                return new LicenseState
                {
                    Status = LicenseStatus.Trial, TrialEndsUtc = trialEnds, BuyUrl = t.Buy, LastCheckUtc = last,
                    TitleEn = left == 1 ? "Free trial — last day" : $"Free trial — {left} days left",
                    TitleAr = left switch { 1 => "نسخة تجريبية — اليوم الأخير", 2 => "نسخة تجريبية — متبقٍ يومان", <= 10 => $"نسخة تجريبية — متبقٍ {left} أيام", _ => $"نسخة تجريبية — متبقٍ {left} يومًا" },
                    MessageEn = $"You're using the free trial of {Config.AppName}. Enter a licence key any time to keep it after the trial.",
                    MessageAr = $"أنت تستخدم النسخة التجريبية المجانية من {Config.AppName}. أدخل مفتاح ترخيص في أي وقت لتحتفظ به بعد انتهائها.",
                };
            }
            // TrialEnded is not allowed to run, but unlike Revoked it keeps the trial's end date
            // and purchase link for display.
            return new LicenseState
            {
                Status = LicenseStatus.TrialEnded, TrialEndsUtc = trialEnds, BuyUrl = t.Buy, LastCheckUtc = last,
                TitleEn = "Your free trial has ended",
                TitleAr = "انتهت النسخة التجريبية",
                MessageEn = $"Thanks for trying {Config.AppName}! Enter a licence key to keep using it.",
                MessageAr = $"شكرًا لتجربتك {Config.AppName}! أدخل مفتاح ترخيص لمواصلة استخدامه.",
            };
        }

        // Reached for any token Kind other than "licence" or "trial".
        return LicenseState.Failure("Unexpected licence answer. Please try again.", "رد غير متوقع من خادم التراخيص. حاول مجددًا.");
    }

    /// <summary>
    /// -1 means no limit and adds nothing; 3 appends " (moves left this month: 3)" in English.
    /// </summary>
    private static string MovesNote(int movesLeft, bool ar)
        => movesLeft < 0 ? "" : ar ? $" (مرات النقل المتبقية هذا الشهر: {movesLeft})" : $" (moves left this month: {movesLeft})";

    /// <summary>
    /// Current is always replaced, but Changed fires only when an identity field differs.
    /// </summary>
    private static LicenseState Set(LicenseState s)
    {
        var before = Current;
        Current = s;
        // Titles, messages, BuyUrl and LastCheckUtc are not compared, so a re-check that changes
        // only LastCheckUtc updates Current without raising an event.
        if (before.Status != s.Status || before.LicenceId != s.LicenceId
            || before.KeyMasked != s.KeyMasked || before.EmailMasked != s.EmailMasked
            || before.TrialEndsUtc != s.TrialEndsUtc || before.ExpiresUtc != s.ExpiresUtc
            || before.MovesLeft != s.MovesLeft)
        {
            // The handler runs on whichever thread called Set, which can be a timer or thread-pool
            // thread during background checks.
            try { Changed?.Invoke(s); } catch { /* a broken UI handler must not break licensing */ }
        }
        return s;
    }

    /// <summary>
    /// Depends on Configure having rejected a blank AppId, so a blank AppId here can only mean
    /// Configure was never called.
    /// </summary>
    private static void EnsureConfigured()
    {
        if (string.IsNullOrWhiteSpace(Config.AppId))
            throw new InvalidOperationException("Call AlteTixLicense.Configure(...) first.");
    }

    /// <summary>
    /// Seconds since the Unix epoch in UTC, the unit used by Iat, Exp, TrialEnds, LastCheck and
    /// MaxSeen.
    /// </summary>
    private static long UnixNow() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// With the default six hours, a check is due once more than 21,600 seconds have passed since
    /// LastCheck. It is also due when LastCheck lies more than one day (86,400 seconds) ahead of
    /// the local clock.
    /// </summary>
    private static bool DueForCheck(SavedLicence s)
    {
        long now = UnixNow();
        return now - s.LastCheck > (long)Config.CheckEvery.TotalSeconds || s.LastCheck > now + 86400; // clock went far backwards
    }

    /// <summary>Null = could not check (no internet) — NOT the same as a negative answer.</summary>
    private static async Task<LicenseState?> CheckOnlineAsync(long lid, CancellationToken ct)
    {
        // lid is 0 when no licence id is known, for example on a first run or on a trial.
        var body = new Dictionary<string, object?>
        {
            ["app"]   = Config.AppId,
            ["dev"]   = DeviceId.Get(),
            ["dname"] = DeviceId.Name,
            ["ver"]   = Config.AppVersion,
            ["lid"]   = lid,
        };
        var (ok, token, error) = await PostAsync("check", body, ct);
        // Any verified answer, a negative one such as moved or revoked included, goes through
        // Accept and replaces the saved token.
        if (ok && token is not null) return Accept(token);

        // An unknown product id is reported as a failure; any other missing answer counts as offline.
        if (error == "unknown_app")
            return LicenseState.Failure(
                $"{Config.AppName} is not available for activation right now. Please contact support.",
                $"{Config.AppName} غير متاح للتفعيل حاليًا. تواصل مع الدعم.");

        // Server error codes other than unknown_app also land here and are treated like having no
        // internet.
        return null; // offline — the caller keeps its cached state
    }

    /// <summary>POSTs JSON and returns (ok, token, errorCode). Never throws — offline is a normal state.</summary>
    internal static async Task<(bool ok, string? token, string? error)> PostAsync(
        string action, Dictionary<string, object?> body, CancellationToken ct)
    {
        // Every failure path returns (false, null, null), which callers read as offline; only a
        // parsed server answer can carry an error code.
        try
        {
            // The action travels as the query parameter "a", and the dictionary is sent as the
            // JSON body.
            using var req = new HttpRequestMessage(HttpMethod.Post, Config.ServerUrl + "?a=" + action)
            {
                Content = JsonContent.Create(body, options: Json),
            };
            // TryAddWithoutValidation keeps unusual characters in AppId or AppVersion from
            // throwing.
            req.Headers.TryAddWithoutValidation("User-Agent",
                $"AlteTix-Licensing/1 ({Config.AppId} {Config.AppVersion})");
            // The HTTP status is not checked, so an error response with a JSON body is still read:
            // a 4xx carrying {"ok":false,"error":"bad_key"} yields the code bad_key.
            using var resp = await Http.SendAsync(req, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            ApiAnswer? a;
            // A body that is not JSON, such as an HTML error page, counts as offline.
            try { a = JsonSerializer.Deserialize<ApiAnswer>(text); }
            catch { return (false, null, null); }
            if (a is null) return (false, null, null);
            // An ok answer with an empty token counts as a failure, and a missing error code
            // becomes "server".
            return a.Ok && !string.IsNullOrEmpty(a.Token) ? (true, a.Token, null) : (false, null, a.Error ?? "server");
        }
        catch { return (false, null, null); }
    }

    internal static HttpClient Client => Http;

    /// <summary>
    /// Used only when serialising request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null };

    /// <summary>
    /// Deserialize is called without options, so its case-sensitive matching relies on these
    /// attribute names matching the server's lowercase fields exactly.
    /// </summary>
    private sealed class ApiAnswer
    {
        [System.Text.Json.Serialization.JsonPropertyName("ok")]    public bool Ok { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("token")] public string? Token { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("error")] public string? Error { get; set; }
    }
}
