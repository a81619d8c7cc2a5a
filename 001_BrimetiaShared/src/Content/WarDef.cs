using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Brimetia.Shared.Content;

/// Les règles de la guerre entre guildes : couronnes, pression, points par manche, urgence,
/// alertes, bataille épique, et les règles de la conquête, de la défense et de l'épique.
public sealed record WarDef(
    int Crowns = 12,           // couronnes en jeu
    int StartHeld = 2,         // couronnes tenues par chaque guilde au départ
    double PressurePerHour = 2.8,       // pression par heure
    double TowerPressureFactor = 0.5,   // part de la pression avec tours
    double MaxPointsPerRound = 2,       // points au plus par manche
    double UrgencyBelow = -50,          // seuil d'urgence de la jauge
    double UrgencyMultiplier = 1.5,     // bonus d'urgence (au moins 1)
    double[]? Alerts = null,            // seuils d'alerte, dans ]−100, 0[
    double EpicWindowHours = 18,        // fenêtre de la bataille épique, en heures
    double EpicExpiryGauge = 50,
    double ClockSpeed = 1,              // vitesse de l'horloge
    ConquestDef? Conquest = null,   // les règles de la conquête
    DefenseDef? Defense = null,     // les règles de la défense
    EpicDef? Epic = null)           // les règles de la bataille épique
{
    /// <summary>
    /// These are the gauge's bounds. The expiry gauge must lie strictly inside them, and alert
    /// thresholds strictly between Min and 0.
    /// </summary>
    public const double Min = -100, Max = 100;

    /// <summary>
    /// A missing section falls back to its defaults, with a new instance on each read. For a live
    /// share of 0.75 and 2 points a round, 1.5 points are split across the nodes and 0.5 goes to
    /// the heart bonus.
    /// </summary>
    public ConquestDef ConquestRules => Conquest ?? new ConquestDef();
    public DefenseDef DefenseRules => Defense ?? new DefenseDef();

    public EpicDef EpicRules => Epic ?? new EpicDef();

    /// La part vive des points d'une manche de défense, par vague.
    public double WavePoints => MaxPointsPerRound * DefenseRules.LiveShare / DefenseRules.Waves;

    /// Le bonus des cœurs restés : le reste de la manche de défense, au prorata de `standing`
    /// sur les cœurs de la défense.
    public double HeartsBonus(int standing) => MaxPointsPerRound * (1 - DefenseRules.LiveShare) * standing / Math.Max(1, DefenseRules.Hearts);

    /// La part vive des points d'une manche de conquête, partagée entre les nœuds.
    public double NodePoints => MaxPointsPerRound * ConquestRules.LiveShare / ConquestRules.Nodes;

    /// La part d'une manche de conquête qui ne revient pas aux nœuds.
    public double HeartBonus => MaxPointsPerRound * (1 - ConquestRules.LiveShare);

    /// Les seuils d'alerte, triés du moins menaçant (le plus haut) au plus menaçant.
    public double[] AlertThresholds => (Alerts ?? [-50, -75, -90]).OrderDescending().ToArray();

    /// <summary>
    /// Every failed rule yields one message, lazily, with the war's own rules before the nested
    /// ones. A valid definition yields nothing.
    /// </summary>
    public IEnumerable<string> Errors()
    {
        if (Crowns < 1) yield return "guerre : au moins une couronne";
        // With the default 12 crowns, each guild may start holding 0 to 11.
        if (StartHeld < 0 || StartHeld >= Crowns) yield return "guerre : couronnes tenues au départ hors de [0, couronnes[";
        if (PressurePerHour < 0) yield return "guerre : pression négative";
        if (TowerPressureFactor is < 0 or > 1) yield return "guerre : part de pression avec tours hors de [0, 1]";
        if (MaxPointsPerRound <= 0) yield return "guerre : points par manche invalides";
        if (UrgencyMultiplier < 1) yield return "guerre : bonus d'urgence inférieur à 1";
        if (EpicWindowHours <= 0) yield return "guerre : fenêtre de la bataille épique invalide";
        if (EpicExpiryGauge <= Min || EpicExpiryGauge >= Max) yield return "guerre : jauge après expiration hors de ]−100, 100[";
        if (ClockSpeed <= 0) yield return "guerre : vitesse de l'horloge invalide";
        // Null alerts fall back to the default thresholds, which are not checked here. Both bounds
        // are exclusive, so −100 and 0 are rejected.
        foreach (var a in Alerts ?? [])
            if (a <= Min || a >= 0) yield return $"guerre : seuil d'alerte {a} hors de ]−100, 0[";
        foreach (var e in ConquestRules.Errors()) yield return e;
        foreach (var e in DefenseRules.Errors()) yield return e;
        foreach (var e in EpicRules.Errors()) yield return e;
    }
}
