/*
 * Describes an item as an immutable record whose optional attack, power, heal and guard parts stay
 * null when absent, and whose numeric bonuses stay zero. Effects turns only the set parts into one
 * readable line, formatting each number through Num.
 */
using System.Globalization;

namespace Brimetia.Shared.Content;

public sealed record ItemDef(
    string Id,
    string Name,
    string Kind,
    int Weight,
    string? Rarity = null,
    string? Family = null,
    string? SlotKind = null,
    int Calibre = 0,
    int VolumeBonus = 0,
    bool Bound = false,
    AttackDef? Attack = null,
    PowerDef? Power = null,
    float HpBonus = 0f,
    float SpeedBonus = 0f,
    float Reduction = 0f,
    float RangeBonus = 0f,
    string? Summary = null,
    float Regen = 0f,
    float CooldownReduction = 0f,
    HealDef? Heal = null,
    GuardDef? Guard = null)
{
    // Tout sauf les artefacts, qu'on ne porte jamais qu'en un exemplaire.
    public bool Stackable => Kind != ItemKinds.Artifact;

    /// <summary>
    /// True when the item has at least one of three parts: a power, a heal or a guard.
    /// </summary>
    public bool HasButton => Power is not null || Heal is not null || Guard is not null;

    // Le détail lisible d'une fiche ou d'une vitrine : uniquement ce dont l'objet
    // dote, le reste est à zéro.
    public string Effects()
    {
        var parts = new List<string>();
        if (Attack is { } a) parts.Add($"tir automatique : {Num(a.Damage)} dégâts toutes les {Num(a.Cooldown)} s, portée {Num(a.Range)}");
        if (Power is { } p) parts.Add($"pouvoir {p.Name} : {Num(p.Damage)} dégâts, portée {Num(p.Range)}, recharge {Num(p.Cooldown)} s");
        if (HpBonus != 0f) parts.Add($"+{Num(HpBonus)} PV");
        if (VolumeBonus != 0) parts.Add($"+{VolumeBonus} de volume");
        // Speed, reduction, range, heal, regen, guard and cooldown values are stored as fractions
        // and multiplied by 100 for display, so 0.15 shows as 15 %.
        if (SpeedBonus != 0f) parts.Add($"+{Num(SpeedBonus * 100f)} % de vitesse");
        if (Reduction != 0f) parts.Add($"{Num(Reduction * 100f)} % de dégâts en moins");
        if (RangeBonus != 0f) parts.Add($"+{Num(RangeBonus * 100f)} % de portée des tirs automatiques");
        if (Heal is { } h) parts.Add($"bouton de soin : {Num(h.Fraction * 100f)} % des PV, recharge {Num(h.Cooldown)} s");
        if (Regen != 0f) parts.Add($"régénère {Num(Regen * 100f)} % des PV par seconde");
        if (Guard is { } g) parts.Add($"bouton de garde : {Num(g.Reduction * 100f)} % de dégâts en moins pendant {Num(g.Duration)} s, recharge {Num(g.Cooldown)} s");
        if (CooldownReduction != 0f) parts.Add($"recharges {Num(CooldownReduction * 100f)} % plus courtes");
        // Returns an empty string when no part is set.
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Rounds to two decimals, drops trailing zeros, then turns the invariant dot into a comma, so
    /// 1.256 becomes 1,26 and 3.0 becomes 3.
    /// </summary>
    public static string Num(double v) => Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',');
}
