/*
 * Holds the active language and turns each pair in Strings.All into the matching text, both as
 * application resources for markup and through T and F for code. Apply rewrites every resource,
 * the flow direction and the licensing library's language. It then raises Changed so LocOption
 * items and other listeners re-read their text.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;

namespace ColdPulse.App;

/// <summary>
/// The app's own string table (Arabic / English), applied as WPF resources so any
/// markup can bind to <c>{DynamicResource Key}</c> and switch flow direction live.
/// </summary>
public static class Loc
{
    /// <summary>
    /// Starts as Arabic. Apply also selects Arabic for any value other than en.
    /// </summary>
    public static string Lang { get; private set; } = "ar";

    public static bool IsArabic => Lang == "ar";

    public static FlowDirection Flow => IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    public static CultureInfo Culture => CultureInfo.GetCultureInfo(IsArabic ? "ar-AE" : "en-GB");

    /// <summary>Raised after a language switch so code-behind can refresh itself.</summary>
    public static event Action? Changed;

    public static void Apply(string lang)
    {
        Lang = lang == "en" ? "en" : "ar";
        ResourceDictionary res = Application.Current.Resources;
        foreach (var (key, (en, ar)) in Strings.All)
            res[key] = IsArabic ? ar : en;
        res["Flow"] = Flow;

        AlteTix.Licensing.AlteTixLicense.Config.Language = Lang;
        Changed?.Invoke();
    }

    /// <summary>
    /// An unknown key returns the key itself, so a missing entry shows its name instead of failing.
    /// </summary>
    public static string T(string key) => Strings.All.TryGetValue(key, out var v) ? (IsArabic ? v.Ar : v.En) : key;

    /// <summary>
    /// The format text comes from the active language, so the placeholders in both translations
    /// must match the arguments.
    /// </summary>
    public static string F(string key, params object[] args) => string.Format(T(key), args);

    /// <summary>Locale-correct number + noun, in the active language. Arabic has three number
    /// forms (1, then 2, then 3-10 separately), so "يوم" / "يومين" / "3 أيام" are produced here
    /// rather than by appending an "s" blindly.</summary>
    public static string Days(int n)
    {
        // In Arabic, 1 and 2 have their own words and 3 to 10 take the plural noun. Zero,
        // negatives and 11 upward take the singular noun, so 15 gives the number followed by the
        // singular form.
        if (IsArabic)
            return n switch
            {
                1 => "يوم واحد",
                2 => "يومين",
                >= 3 and <= 10 => $"{n} أيام",
                _ => $"{n} يوم",
            };
        // English pluralises every count except 1, so 0 gives 0 days.
        return n == 1 ? "1 day" : $"{n} days";
    }

    /// <summary>Localised date as "d MMM yyyy", optionally with the time, in the active culture.</summary>
    public static string Date(DateTime t, bool withTime)
    {
        // The Arabic pattern puts the Arabic comma before the time.
        string fmt = withTime ? (IsArabic ? "d MMM yyyy، HH:mm" : "d MMM yyyy, HH:mm") : "d MMM yyyy";
        return t.ToString(fmt, Culture);
    }
}

/// <summary>A combo item that displays the active language's text while keeping a stable value.</summary>
public sealed class LocOption : INotifyPropertyChanged
{
    private readonly Func<string> _text;

    public LocOption(object value, Func<string> text)
    {
        Value = value;
        _text = text;
        // Each option listens to the static Changed event so a combo box re-reads Text after a
        // language switch.
        Loc.Changed += () => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text)));
    }

    public object Value { get; }

    public string Text => _text();

    /// <summary>
    /// ToString returns Text so controls without a display binding still show the localised label.
    /// </summary>
    public override string ToString() => Text;

    public event PropertyChangedEventHandler? PropertyChanged;
}
