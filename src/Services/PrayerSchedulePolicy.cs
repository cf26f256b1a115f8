/*
 * Decides whether broadcasting must be silenced around prayer times, based on the device's chosen
 * province and district and a cached schedule. Locations are compared after normalization. A cache
 * counts only when its policy version and source match, and a day counts only when all six
 * published times are present and in order. Evaluate combines these checks with the current time
 * into a status with a message and a reason code.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using SelriRix.Radio.Models;

namespace SelriRix.Radio.Services;

public static class PrayerSchedulePolicy
{
    public const int Version = 2;
    /// <summary>
    /// Each window runs from Before ahead of a time until After past it; for 13:00 that is 12:55 up
    /// to, but not including, 13:10.
    /// </summary>
    public static readonly TimeSpan Before = TimeSpan.FromMinutes(5), After = TimeSpan.FromMinutes(10);
    public static readonly string[] PublishedNames = ["İmsak", "Güneş", "Öğle", "İkindi", "Akşam", "Yatsı"];
    public static string NormalizeLocation(string? value) => string.Concat((value ?? "")
        .Trim().ToUpper(CultureInfo.GetCultureInfo("tr-TR")).Normalize(NormalizationForm.FormD)
        .Where(character => CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark))
        .Replace('İ', 'I').Replace('ı', 'I').Replace(" ", "").Normalize(NormalizationForm.FormC);
    public static bool MatchesLocation(PrayerScheduleCache cache, DeviceSettings settings) =>
        NormalizeLocation(cache.Province) == NormalizeLocation(settings.PrayerProvince) &&
        NormalizeLocation(cache.District) == NormalizeLocation(settings.PrayerDistrict);
    public static bool IsTrusted(PrayerScheduleCache cache) =>
        cache?.PolicyVersion == Version && cache.Moments?.Count > 0 &&
        cache.Source is "diyanet" or "emushaf-diyanet";
    /// <summary>
    /// A command naming a branch must name this one; a command naming none passes only when binding
    /// is not required, so (3, null, false) passes and (3, null, true) fails.
    /// </summary>
    public static bool CanApplyCommand(int? currentBranchId, int? commandBranchId, bool bindingRequired) =>
        currentBranchId is > 0 && (commandBranchId is int value ? value == currentBranchId : !bindingRequired);
    public static bool HasCompleteDay(PrayerScheduleCache? cache, DateTime day)
    {
        if (!IsTrusted(cache!)) return false;
        // Exactly one moment per published name must fall on the day, each later than the one
        // before; a time of exactly midnight fails because the cursor starts there.
        var moments = cache!.Moments!.Where(moment => moment.LocalDateTime.Date == day.Date).ToArray();
        if (moments.Length != PublishedNames.Length) return false;
        var cursor = day.Date;
        foreach (var name in PublishedNames)
        {
            var matches = moments.Where(moment => moment.Name == name).ToArray();
            if (matches.Length != 1 || matches[0].LocalDateTime <= cursor || matches[0].LocalDateTime >= day.Date.AddDays(1))
                return false;
            cursor = matches[0].LocalDateTime;
        }
        return true;
    }
    public static PrayerSilenceStatus Evaluate(DeviceSettings settings, PrayerScheduleCache? schedule, DateTime now, string? lastError = null, DateTimeOffset? lastRefreshAt = null, double? clockOffsetSeconds = null)
    {
        var hasLocation = schedule is not null && MatchesLocation(schedule, settings);
        var ready = hasLocation && HasCompleteDay(schedule, now.Date);
        // The latest day with a complete schedule; when there is none, LastOrDefault yields
        // DateTime's default, which the next line turns into null.
        DateTime? validUntil = hasLocation && IsTrusted(schedule!)
            ? schedule!.Moments.Select(moment => moment.LocalDateTime.Date).Distinct()
                .Where(day => HasCompleteDay(schedule, day)).OrderBy(d => d).LastOrDefault()
            : null;
        if (validUntil == default(DateTime)) validUntil = null;
        PrayerSilenceStatus Make(bool silenced, string message, string reason) => new(
            silenced, message, ready, schedule?.Source, validUntil, lastError,
            lastRefreshAt, reason, clockOffsetSeconds);
        // Checks run in priority order: missing location, then no complete schedule for today,
        // then an active window, then the next window.
        if (string.IsNullOrWhiteSpace(settings.PrayerProvince) || string.IsNullOrWhiteSpace(settings.PrayerDistrict))
            return Make(true, "İl ve ilçe doğrulanana kadar yayın sessiz; ezan konumunu seçin", "location_required");
        if (!ready) return Make(true, "Bugünün Diyanet vakitleri doğrulanamadı; yayın güvenli şekilde sessiz", "schedule_unavailable");
        // Sunrise itself gets no window; a "Sabah" moment one hour earlier replaces it, so a 07:00
        // sunrise silences 05:55 to 06:10.
        var moments = schedule!.Moments!.Where(moment => moment.Name != "Güneş").ToList();
        moments.AddRange(schedule.Moments.Where(moment => moment.Name == "Güneş")
            .Select(moment => new PrayerMoment(moment.LocalDateTime.AddHours(-1), "Sabah")));
        var active = moments.OrderBy(moment => moment.LocalDateTime)
            .FirstOrDefault(moment => now >= moment.LocalDateTime - Before && now < moment.LocalDateTime + After);
        if (active is not null)
            return Make(true, $"{active.Name} · {active.LocalDateTime - Before:HH:mm}–{active.LocalDateTime + After:HH:mm} sessiz", "prayer_window");
        // Only windows that start after now qualify; when none remain, the message just names the
        // district.
        var next = moments.OrderBy(moment => moment.LocalDateTime)
            .FirstOrDefault(moment => moment.LocalDateTime - Before > now);
        return Make(false, next is null ? "Diyanet vakitleri hazır · " + settings.PrayerDistrict :
            $"Sonraki sessizlik: {next.Name} {next.LocalDateTime - Before:dd.MM HH:mm} · {settings.PrayerDistrict}", "ready");
    }
}
