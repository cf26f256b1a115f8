/*
 * Immutable pairing of a prayer name with its time, held as a DateTime.
 */
namespace SelriRix.Radio.Models;

public sealed record PrayerMoment(DateTime LocalDateTime, string Name);
