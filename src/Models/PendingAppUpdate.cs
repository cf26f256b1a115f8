namespace SelriRix.Radio.Models;

/// <summary>
/// Bekleyen güncelleme durumu — başlatılmadan önceki sürüm ve zaman bilgisi.
/// </summary>
public sealed record PendingAppUpdate(
    string CommandId,
    string PreviousVersion,
    DateTimeOffset StartedAt,
    string? FailureMessage = null);
