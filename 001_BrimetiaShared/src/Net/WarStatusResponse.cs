namespace Brimetia.Shared.Net;

/// <summary>État du front, envoyé au client sur demande.</summary>
public sealed record WarStatusResponse(
    int Held,
    int? Contested,
    double Gauge,
    double TrendPerHour,
    double? HoursUntilFall,
    double? EpicHoursLeft,
    double GameHours,
    double ClockSpeed);
