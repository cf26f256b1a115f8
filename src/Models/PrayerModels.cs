/*
 * Records carry a cached prayer schedule, a silence status with diagnostics, a fetched schedule
 * paired with an optional server time, and a cached province and district directory.
 */
using System;
using System.Collections.Generic;

namespace SelriRix.Radio.Models;

public sealed record PrayerScheduleCache(
    string Province,
    string District,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<PrayerMoment> Moments,
    int PolicyVersion = 0,
    string Source = "",
    string? LocationId = null,
    string? ProvinceId = null,
    double? ClockOffsetSeconds = null);

public sealed record PrayerSilenceStatus(
    bool IsSilenced,
    string Message,
    bool ScheduleReady = false,
    string? Source = null,
    DateTime? ValidUntil = null,
    string? LastError = null,
    DateTimeOffset? LastRefreshAt = null,
    string Reason = "",
    double? ClockOffsetSeconds = null);

/// <summary>
/// ServerUtc is nullable, so a fetch result can carry a schedule without any server time.
/// </summary>
public sealed record PrayerScheduleFetchResult(
    PrayerScheduleCache Schedule,
    DateTimeOffset? ServerUtc);

public sealed record LocationRow(int Id, string Name);

/// <summary>
/// District names are grouped under an integer province key, and PolicyVersion defaults to 0 when
/// not given.
/// </summary>
public sealed record LocationDirectoryCache(
    IReadOnlyList<LocationRow> Provinces,
    Dictionary<int, IReadOnlyList<string>> DistrictsByProvince,
    int PolicyVersion = 0);
