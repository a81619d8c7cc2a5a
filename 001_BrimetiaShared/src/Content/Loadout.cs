namespace Brimetia.Shared.Content;

/// <summary>
/// La fiche d'UN shard (<see cref="IncarnationDef"/>) que le serveur construit
/// depuis le corps DÉTENU + les artefacts MONTÉS sur lui. C'est la MÊME forme que les vieux
/// packs : le substrat (Combat, IncarnationRequest, Snapshot, Program, le volume partagé par
/// les slots voisins) ne change pas — il ne lit que la fiche.
/// <para>
/// Une fiche de montage = le type, les stats sommées (HP/vitesse +, bruit × multiplicatif),
/// les sorts recalculés (portée +%, recharge ×, dégâts −% de réduction). Ordre des voies :
/// <c>IncarnationRequest.ProgramFor</c> lit <c>Attacks</c> s'il est là, l'auto-attaque sinon.
/// Les réponses passives (soin, garde) sont propagées (temps recalculés comme les sorts) ;
/// la réponse à bouton d'un artefact l'emporte sur celle du corps.
/// </para></summary>
public sealed record IncarnationDef(
    string Id, string Name,
    float MaxHp, float Speed, float Radius,
    AttackDef? AutoAttack = null,
    PowerDef? Power = null,
    int Volume = 0, int Span = 0,
    SlotDef[]? Slots = null,
    StartingArtifact[]? StartingArtifacts = null,
    int Weight = 0,
    AttackDef[]? Attacks = null,
    float Reduction = 0,
    float Regen = 0,
    HealDef[]? Heals = null,
    GuardDef[]? Guards = null)
{
    /// <summary>Le slot nommé, s'il existe (le serveur y monte un artefact, ou le déclenche).</summary>
    public SlotDef? Slot(string id) => (Slots ?? []).FirstOrDefault(s => s.Id == id);

    /// <summary>Canal offensif (enum connu du client comme du serveur — pas une capacité d'artefact).</summary>
    public const string OffenseKind = "offense";
    /// <summary>Plancher de bruit : <c>campaign:interference</c> laisse AU PLUS ce nombre de slots d'attaque.</summary>
    public const int MinOffenseSlots = 2;

    /// <summary>Le nombre de slots d'attaque (canal <see cref="OffenseKind"/> = 2 minimum).</summary>
    public int OffenseSlotCount => (Slots ?? []).Count(s => s.Kind == OffenseKind);

    /// <summary>Toutes les voies de tir, auto-attaque d'abord (le client liste les siennes via le career-state).</summary>
    public AttackDef[] AllAttacks => Attacks ?? (AutoAttack is { } a ? [a] : []);
}

/// <summary>
/// L'humain et ses esclaves — la fiche qui RESAIT un shard. Le <i>corps détenu</i>
/// est l'artefact à bouton d'identité : pas d'archétype de frappe intrinsèque, seulement les
/// slots dont il hérite et le <i>volume</i> versé à celui qui le porte. Les <i>suppléments</i>
/// montés sur ces slots, eux, étendent les voies (portée, recharge) et cèdent du volume.
/// </summary>
public static class Loadout
{
    /// <summary>Plafond d'interface par corps (pouvoir + soin + garde ; le hull active toujours).</summary>
    public const int MaxButtonArtifacts = 3;

    /// <summary>
    /// Message de plafond si <paramref name="item"/> (artefact à bouton) dépasserait
    /// <see cref="MaxButtonArtifacts"/> sur <paramref name="mounted"/>, sinon <c>null</c>.
    /// Partagé client (pré-check : l'Atelier grise le slot) et serveur (autorité du montage).
    /// </summary>
    public static string? ButtonLimitError(
        System.Collections.Generic.IEnumerable<ItemDef> mounted, ItemDef item) =>
        !item.HasButton ? null
        : mounted.Count(a => a.HasButton) >= MaxButtonArtifacts
            ? $"{MaxButtonArtifacts} artefacts à bouton au plus sur un corps (pouvoir, soin, garde) : retire d'abord l'un d'eux."
            : null;

    /// <summary>La fiche effective d'un montage : base + sommation des artefacts + sorts recalculés.</summary>
    public static IncarnationDef Apply(IncarnationDef body, System.Collections.Generic.IEnumerable<ItemDef> mounted)
    {
        // The input is read many times below, so it is enumerated once here.
        var list = mounted.ToList();
        // Range bonuses add before scaling. For example, 0.2 and 0.3 give ×1.5, applied to every
        // attack including the inherited one.
        var rangeFactor = 1f + list.Sum(a => a.RangeBonus);     // "ranged 2" : un bonus passif
        var attacks = list.Where(a => a.Attack != null).Select(a => a.Attack!).ToList();
        // Putting the body's attack at index 0 makes it AutoAttack below. Without one, the first
        // artifact attack takes that role.
        if (body.AutoAttack is { } primary) attacks.Insert(0, primary); // l'hérité d'abord (voie principale)
        // Réduction MULTIPLICATIVE (deux gilets ne font pas 60 %).
        var keep = list.Aggregate(1f, (k, a) => k * (1f - Math.Clamp(a.Reduction, 0f, 1f)));
        var scaled = attacks.Select(a => a with { Range = a.Range * rangeFactor }).ToArray();
        // Each artifact's cooldown reduction is clamped to [0, 0.9] and the factors are
        // multiplied, so the result stays above zero. Two artifacts at 0.5 give ×0.25. A negative
        // value counts as 0.
        var cd = list.Aggregate(1f, (k, a) => k * (1f - Math.Clamp(a.CooldownReduction, 0f, 0.9f)));
        // Only the first artifact carrying a Power is used, and it replaces the body's power,
        // tagged with that artifact's id. With none, the body's power is kept but still gets the
        // cooldown factor.
        var power = list.FirstOrDefault(a => a.Power != null) is { } g ? g.Power! with { Source = g.Id } : body.Power;
        // Reduction stacks through keep. Two 0.3 artifacts leave 0.49 of the damage, so 0.51, not
        // 0.6. Heals and guards share the power's cooldown factor and record their artifact as
        // Source.
        return body with
        {
            MaxHp = body.MaxHp + list.Sum(a => a.HpBonus),
            Speed = body.Speed * (1f + list.Sum(a => a.SpeedBonus)), // bruit sommé, amortissement multiplicatif
            Volume = body.Volume + list.Sum(a => a.VolumeBonus),
            Attacks = scaled,
            AutoAttack = scaled.FirstOrDefault(),                 // l'héritée reste la voie principale
            Power = power is { } p ? p with { Cooldown = p.Cooldown * cd } : null,
            Reduction = 1f - keep,
            Regen = list.Sum(a => a.Regen),
            Heals = list.Where(a => a.Heal != null).Select(a => a.Heal! with { Cooldown = a.Heal!.Cooldown * cd, Source = a.Id }).ToArray(),
            Guards = list.Where(a => a.Guard != null).Select(a => a.Guard! with { Cooldown = a.Guard!.Cooldown * cd, Source = a.Id }).ToArray(),
        };
    }
}
