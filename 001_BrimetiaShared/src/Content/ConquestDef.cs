namespace Brimetia.Shared.Content;

/// Conquest ruleset. An arena is opened when the waiting count reaches 3 or the
/// fill reaches 0.75, up to a cap of 6 arenas of 8 places each. An arena is closed
/// when fewer than 2 players remain. Each arena plays 30-minute rounds with 20s
/// pauses: 5 nodes, 70% direct damage, 30s reservation and a 60s death hold.
public sealed record ConquestDef(
    string Map = "arene-conquete",
    int Capacity = 8,
    int MaxArenas = 6,
    double OpenFill = 0.75,
    int OpenWaiting = 3,
    int CloseBelow = 2,
    double RoundMinutes = 30,
    double PauseSeconds = 20,
    int Nodes = 5,
    double LiveShare = 0.7,
    double ReserveSeconds = 30,
    double DeathHoldSeconds = 60,
    float NodeHp = 1500,
    float HeartHp = 5000)
{
    /// <summary>
    /// Checks run lazily, only when the result is enumerated. An empty sequence means every setting
    /// is in range, and each failing check adds one message.
    /// </summary>
    public IEnumerable<string> Errors()
    {
        if (string.IsNullOrWhiteSpace(Map)) yield return "conquête : carte manquante";
        if (Capacity < 1) yield return "conquête : au moins une place par arène";
        if (MaxArenas < 1) yield return "conquête : au moins une arène";
        // Zero is rejected, but a fill of exactly 1 is accepted.
        if (OpenFill is <= 0 or > 1) yield return "conquête : seuil d'ouverture hors de ]0, 1]";
        if (OpenWaiting < 0 || CloseBelow < 0) yield return "conquête : seuils négatifs";
        if (RoundMinutes <= 0 || PauseSeconds < 0) yield return "conquête : durée de manche invalide";
        if (Nodes < 1) yield return "conquête : au moins un nœud";
        // Both ends are accepted, so damage may be entirely direct or not direct at all.
        if (LiveShare is < 0 or > 1) yield return "conquête : part directe hors de [0, 1]";
        if (ReserveSeconds < 0 || DeathHoldSeconds < 0)
            yield return "conquête : délais de réservation négatifs";
        if (NodeHp <= 0 || HeartHp <= 0) yield return "conquête : vie des objectifs invalide";
    }
}
