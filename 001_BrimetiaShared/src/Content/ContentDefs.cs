/*
 * Loads game content from JSON and rejects invalid content before any of it is used. Parse
 * deserializes with shared options, then calls Validate, which gathers every problem into one list
 * and throws a single FormatException naming them all. Item and monster lookups by id build
 * dictionaries on first use and cache them in private fields. Recipes, hunts, incarnations and map
 * letters are found by linear search. The cached dictionaries rely on ids being unique:
 * ToDictionary throws ArgumentException on a duplicate key, and Validate is where duplicates get
 * reported.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brimetia.Shared.Content;

// Le contenu du jeu, lu en JSON et validé au chargement.
public sealed record ContentDefs(IncarnationDef[] Incarnations, MonsterDef[] Monsters, SpawnRules Spawning,
    MonsterDef[]? Bosses = null, ItemDef[]? Items = null, LootRules? Loot = null,
    StorageRules? Storage = null, CityRules? City = null, HuntDef[]? Hunts = null,
    RecipeDef[]? Recipes = null, MonsterScale? Discovery = null, PuitsDef? Puits = null,
    WarDef? War = null)
{
    /// <summary>
    /// Case-insensitive names let a JSON key "maxHp" fill MaxHp, and skipped comments let content
    /// files carry // notes. The same options are reused by Parse.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };

    /// <summary>
    /// Filled by the first call to Item or FindItem and shared by both afterwards; it is never
    /// rebuilt.
    /// </summary>
    private Dictionary<string, ItemDef>? _items;
    /// <summary>
    /// Built once from Monsters and Bosses together, so a boss and a monster share one id space.
    /// </summary>
    private Dictionary<string, MonsterDef>? _monsters;
    /// <summary>
    /// Cached result of RandomPool.
    /// </summary>
    private MonsterDef[]? _pool;

    // Rapelons la règle : quand le joueur perd son incarnation, on lui donne celle-ci. Identifiant réservé.
    public const string BaseIncarnationId = "base";

    // Sans définition de guerre, des valeurs par défaut.
    public WarDef WarRules => War ?? new WarDef();

    /// <summary>
    /// Returns the first recipe with that id, or null when Recipes is absent or has no match.
    /// </summary>
    public RecipeDef? FindRecipe(string id) => Recipes?.FirstOrDefault(r => r.Id == id);
    public HuntDef? FindHunt(string id) => Hunts?.FirstOrDefault(h => h.Id == id);

    /// <summary>
    /// Throws KeyNotFoundException when the id is missing; FindItem does the same lookup on the
    /// same cache but returns null instead.
    /// </summary>
    public ItemDef Item(string id) =>
        (_items ??= (Items ?? []).ToDictionary(i => i.Id)).TryGetValue(id, out var item)
            ? item
            : throw new KeyNotFoundException($"Objet inconnu : {id}");

    public ItemDef? FindItem(string id) =>
        (_items ??= (Items ?? []).ToDictionary(i => i.Id)).GetValueOrDefault(id);

    // Les monstres sans lettre de carte : le tirage des 'M'.
    public MonsterDef[] RandomPool =>
        _pool ??= Monsters.Where(m => m.MapMark is null).ToArray();

    /// <summary>
    /// Regular monsters are searched before bosses. A mark that is not exactly one character never
    /// matches. Validate makes letters unique, so at most one monster can match.
    /// </summary>
    public MonsterDef? MonsterByMark(char mark) =>
        Monsters.Concat(Bosses ?? []).FirstOrDefault(m => m.MapMark is { Length: 1 } s && s[0] == mark);

    /// <summary>
    /// Returns null for an unknown id, whether it is looked up among monsters or bosses.
    /// </summary>
    public MonsterDef? FindMonster(string id) =>
        (_monsters ??= Monsters.Concat(Bosses ?? []).ToDictionary(m => m.Id)).GetValueOrDefault(id);

    /// <summary>
    /// Any object this returns has already passed Validate.
    /// </summary>
    public static ContentDefs Parse(string json)
    {
        // The JSON literal null deserializes to null, which is turned into a FormatException.
        var defs = JsonSerializer.Deserialize<ContentDefs>(json, JsonOptions)
            ?? throw new FormatException("Définitions vides");
        defs.Validate();
        return defs;
    }

    /// <summary>
    /// Linear search; throws rather than returning null.
    /// </summary>
    public IncarnationDef Incarnation(string id) =>
        Incarnations.FirstOrDefault(i => i.Id == id) ?? throw new KeyNotFoundException($"Incarnation inconnue : {id}");
    /// <summary>
    /// Checks run to the end instead of stopping at the first failure, so one load reports every
    /// problem. The arrays are tested for null even though they are declared non-nullable, because
    /// the deserializer leaves them null when the JSON omits them.
    /// </summary>
    public void Validate()
    {
        var errors = new List<string>();
        // The check for the base incarnation runs only when the list is non-empty, so an empty
        // list is reported once.
        if (Incarnations == null || Incarnations.Length == 0) errors.Add("aucune incarnation");
        else if (Incarnations.All(i => i.Id != BaseIncarnationId)) errors.Add($"incarnation '{BaseIncarnationId}' manquante (fournie quand un joueur n'en a plus)");
        if (Monsters == null || Monsters.Length == 0) errors.Add("aucun monstre");
        foreach (var g in (Incarnations ?? []).GroupBy(i => i.Id).Where(g => g.Count() > 1)) errors.Add($"incarnation en double : {g.Key}");
        foreach (var g in (Monsters ?? []).GroupBy(m => m.Id).Where(g => g.Count() > 1)) errors.Add($"monstre en double : {g.Key}");
        foreach (var i in (Incarnations ?? []))
        {
            // Incarnation and monster radii must lie in ]0, 0.5[; a radius of exactly 0.5 is
            // rejected. Bosses may go up to just under 1.
            if (i.MaxHp <= 0 || i.Speed <= 0 || i.Radius <= 0 || i.Radius >= .5f) errors.Add($"incarnation {i.Id} : valeurs hors bornes");
            if (i.AutoAttack is { } a && (a.Cooldown <= 0 || a.Range <= 0)) errors.Add($"incarnation {i.Id} : attaque automatique invalide");
            if (i.Power is { } p && p.Cooldown <= 0) errors.Add($"incarnation {i.Id} : pouvoir invalide");
            // Any non-null or non-zero value among these fields is an error.
            if (i.Attacks != null || i.Reduction != 0 || i.Regen != 0 || i.Heals != null || i.Guards != null) errors.Add($"incarnation {i.Id} : attaques, réduction, régénération et soins se calculent d'après le montage");
            if (i.Weight < 0) errors.Add($"incarnation {i.Id} : poids invalide");
        }
        // Unlike incarnations, a monster may have speed 0.
        foreach (var m in Monsters ?? []) if (m.MaxHp <= 0 || m.Speed < 0 || m.Radius <= 0 || m.Radius >= .5f) errors.Add($"monstre {m.Id} : valeurs hors bornes");
        foreach (var m in (Monsters ?? []).Concat(Bosses ?? []))
        {
            // A mark must be one lowercase ASCII letter: "a" passes, while "A" and "ab" fail.
            if (m.MapMark is { } mark && (mark.Length != 1 || !char.IsAsciiLetterLower(mark[0]))) errors.Add($"monstre {m.Id} : lettre de carte invalide « {mark} »");
            // Les mêmes bornes que la réduction d'un artefact.
            if (m.Reduction is < 0 or >= 1 || m.FrontReduction is < 0 or >= 1) errors.Add($"monstre {m.Id} : réduction hors de [0, 1[");
            if (m.Ranged is { } r && (r.Count < 1 || r.Cooldown <= 0 || r.Range <= 0 || r.ProjectileSpeed <= 0)) errors.Add($"monstre {m.Id} : tir invalide");
            if (m.Leap is { } l && (l.Distance <= 0 || l.Speed <= 0 || l.Windup < 0 || l.Cooldown <= 0 || l.Recovery < 0)) errors.Add($"monstre {m.Id} : bond invalide");
        }
        // Letters are unique across monsters and bosses, which keeps MonsterByMark unambiguous.
        foreach (var g in (Monsters ?? []).Concat(Bosses ?? []).Where(m => m.MapMark is not null).GroupBy(m => m.MapMark!).Where(g => g.Count() > 1)) errors.Add($"lettre de carte « {g.Key} » partagée par plusieurs monstres");
        // This guarantees RandomPool is non-empty. It is skipped when there are no monsters at
        // all, because that case is already reported above.
        if ((Monsters ?? []).Length > 0 && (Monsters ?? []).All(m => m.MapMark is not null)) errors.Add("aucun monstre pour le tirage des 'M'");
        foreach (var b in Bosses ?? []) if (b.MaxHp <= 0 || b.Speed < 0 || b.Radius <= 0 || b.Radius >= 1) errors.Add($"boss {b.Id} : valeurs hors bornes");
        foreach (var m in (Monsters ?? []).Concat(Bosses ?? []))
            if (m.Nova is { } nv && (nv.Radius <= 0 || nv.Windup < 0 || nv.Cooldown <= 0)) errors.Add($"monstre {m.Id} : hurlement invalide");
        ValidateHunts(errors);
        if (Puits is { } pu) errors.AddRange(pu.Errors(this));
        if (War is { } w) errors.AddRange(w.Errors());
        // MaxAlive may be 0, but Interval must be positive.
        if (Spawning == null || Spawning.MaxAlive < 0 || Spawning.Interval <= 0) errors.Add("règles d'apparition invalides");
        ValidateItems(errors);
        if (errors.Count > 0) throw new FormatException("Contenu invalide : " + string.Join("; ", errors));
    }

    void ValidateHunts(List<string> errors)
    {
        var rows = Hunts ?? [];
        // GroupBy with First keeps the first of any duplicate ids, so building this map cannot
        // throw. The duplicates themselves are reported in Validate.
        var monsters = (Monsters ?? []).Concat(Bosses ?? []).GroupBy(m => m.Id).ToDictionary(g => g.Key, g => g.First());
        foreach (var g in rows.GroupBy(h => h.Id).Where(g => g.Count() > 1)) errors.Add($"chasse en double : {g.Key}");
        foreach (var h in rows)
        {
            // The discovery id is reserved and may not appear as a row.
            if (h.Id == HuntDef.Discovery) errors.Add($"la chasse de découverte n'est pas au tableau des chasses");
            if (string.IsNullOrWhiteSpace(h.Map)) errors.Add($"chasse {h.Id} : carte manquante");
            // A hunt may require either discovery or a hunt that exists in the table.
            if (h.Requires != HuntDef.Discovery && rows.All(o => o.Id != h.Requires)) errors.Add($"chasse {h.Id} : chasse requise inconnue {h.Requires}");
            if (h.Generation is { } gen)
            {
                // Les erreurs propres à la génération.
                errors.AddRange(gen.Errors(h.Id));
                // Chaque monstre prévu doit exister : un petit ou un normal, placé par lettre.
                foreach (var id in (gen.Monsters ?? new()).Keys)
                    if (monsters.GetValueOrDefault(id) is not ({ Rank: "petit" or "normal", MapMark: { Length: 1 } }))
                        errors.Add($"chasse {h.Id} : monstre prévu {id} inconnu, ou pas un petit ou un normal placé par lettre");
                // A hunt that has Generation may not also be Shared.
                if (h.Shared) errors.Add($"chasse {h.Id} : seule une chasse du tableau est générée");
            }
            // Shared hunts skip the boss and stage checks below.
            if (h.Shared) continue;
            // The boss must exist with rank "boss"; a stage, when set, must exist with rank
            // "elite".
            if (h.Boss is null || monsters.GetValueOrDefault(h.Boss) is not { Rank: "boss" }) errors.Add($"chasse {h.Id} : boss inconnu {h.Boss}");
            if (h.Stage is not null && monsters.GetValueOrDefault(h.Stage) is not { Rank: "elite" }) errors.Add($"chasse {h.Id} : élite d'étape inconnue {h.Stage}");
        }
        // Detects unlock cycles by following Requires from each hunt. The walk stops at discovery
        // or at an unknown id, which makes FirstOrDefault return null. For example, if A requires
        // B and B requires A, the walk adds A, then B, then fails to add A again, so a loop is
        // reported. Each hunt in the cycle reports it.
        foreach (var h in rows)
        {
            var seen = new HashSet<string>();
            for (HuntDef? cur = h; cur is not null && cur.Requires != HuntDef.Discovery; cur = rows.FirstOrDefault(o => o.Id == cur.Requires))
                if (!seen.Add(cur.Id)) { errors.Add($"chasse {h.Id} : boucle de déblocage"); break; }
        }
    }

    /// <summary>Tout ce qui n'a pas de sens dans les définitions d'objets, de recettes, de monstres et de ville.</summary>
    void ValidateItems(List<string> errors)
    {
        var items = Items ?? [];
        foreach (var g in items.GroupBy(i => i.Id).Where(g => g.Count() > 1)) errors.Add($"objet en double : {g.Key}");
        // First keeps the lookup map safe from duplicate ids, as in ValidateHunts.
        var byId = items.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());
        foreach (var i in items)
        {
            if (i.Weight <= 0) errors.Add($"objet {i.Id} : poids invalide");
            // Only "resource" and "artifact" are accepted kinds.
            if (i.Kind is not ("resource" or "artifact")) errors.Add($"objet {i.Id} : type inconnu {i.Kind}");
            if (i.Kind == "artifact" && (i.SlotKind == null || i.Calibre < 0)) errors.Add($"artefact {i.Id} : emplacement ou calibre invalide");
            if (i.Attack is { } a && (a.Cooldown <= 0 || a.Range <= 0 || a.ProjectileSpeed <= 0)) errors.Add($"artefact {i.Id} : attaque invalide");
            if (i.Power is { } p && (p.Cooldown <= 0 || p.Range <= 0 || p.EdgeFraction is < 0 or > 1)) errors.Add($"artefact {i.Id} : pouvoir invalide");
            if (i.Reduction is < 0 or >= 1) errors.Add($"artefact {i.Id} : réduction hors de [0, 1[");
            if (i.Regen is < 0 or > 1) errors.Add($"artefact {i.Id} : régénération hors de [0, 1]");
            // Cooldown reduction is capped at 90 %, so a value of 0.95 is rejected.
            if (i.CooldownReduction is < 0 or > .9f) errors.Add($"artefact {i.Id} : réduction des recharges hors de [0, 90 %]");
            if (i.Heal is { } h && (h.Fraction <= 0 || h.Fraction > 1 || h.Cooldown <= 0)) errors.Add($"artefact {i.Id} : soin invalide");
            if (i.Guard is { } g && (g.Reduction is <= 0 or >= 1 || g.Duration <= 0 || g.Cooldown <= 0)) errors.Add($"artefact {i.Id} : réduction temporaire invalide");
            // A resource carrying any effect field is an error.
            if (i.Kind != "artifact" && (i.Attack != null || i.Power != null || i.HpBonus != 0 || i.SpeedBonus != 0 || i.Reduction != 0 || i.RangeBonus != 0 || i.Regen != 0 || i.CooldownReduction != 0 || i.Heal != null || i.Guard is not null))
                errors.Add($"objet {i.Id} : seuls les artefacts ont des effets");
        }
        foreach (var inc in Incarnations ?? [])
        {
            if (inc.Volume < 0 || inc.Span < 0) errors.Add($"incarnation {inc.Id} : volume ou envergure invalide");
            foreach (var g in (inc.Slots ?? []).GroupBy(s => s.Id).Where(g => g.Count() > 1)) errors.Add($"incarnation {inc.Id} : emplacement en double {g.Key}");
            if (inc.OffenseSlotCount < IncarnationDef.MinOffenseSlots) errors.Add($"incarnation {inc.Id} : au moins {IncarnationDef.MinOffenseSlots} emplacements offensifs ({inc.OffenseSlotCount} actuellement)");
            // Les artefacts de départ logent dans les emplacements qui leur sont dédiés, du bon type, et
            // tiennent tous dans l'envergure. Ils sont liés.
            var total = 0;
            // An unknown or non-artifact item is skipped with continue, so it adds nothing to
            // total. For example, calibres 2 and 3 against a span of 4 give a total of 5, which
            // exceeds 4 and fails.
            foreach (var s in inc.StartingArtifacts ?? [])
            {
                var slot = inc.Slot(s.Slot);
                if (!byId.TryGetValue(s.Item, out var it) || it.Kind != "artifact") { errors.Add($"incarnation {inc.Id} : artefact de départ inconnu {s.Item}"); continue; }
                if (slot is null || slot.Kind != it.SlotKind) errors.Add($"incarnation {inc.Id} : {s.Item} incompatible avec l'emplacement {s.Slot}");
                if (!it.Bound) errors.Add($"incarnation {inc.Id} : l'artefact de départ {s.Item} doit être lié");
                total += it.Calibre;
            }
            if (total > inc.Span) errors.Add($"incarnation {inc.Id} : les artefacts de départ dépassent l'envergure");
            // Items that are unknown count as having no button.
            if ((inc.StartingArtifacts ?? []).Count(sa => byId.GetValueOrDefault(sa.Item)?.HasButton == true) > Loadout.MaxButtonArtifacts)
                errors.Add($"incarnation {inc.Id} : plus de {Loadout.MaxButtonArtifacts} artefacts de départ à bouton");
        }
        foreach (var m in (Monsters ?? []).Concat(Bosses ?? []))
        {
            if (!Ranks.Contains(m.Rank)) errors.Add($"monstre {m.Id} : rang inconnu {m.Rank}");
            foreach (var (id, chance) in m.Loot ?? new())
            {
                if (!byId.TryGetValue(id, out var it) || it.Kind != "resource") errors.Add($"monstre {m.Id} : ressource inconnue {id}");
                if (chance is < 0 or > 1) errors.Add($"monstre {m.Id} : chance hors de [0, 1] pour {id}");
            }
            // This error is added once for each monster that has loot while the loot rules are
            // missing.
            if (m.Loot is { Count: > 0 } && Loot == null) errors.Add("règles de butin manquantes");
        }
        if (Loot is { } loot)
        {
            // RankPoints must have an entry for all four ranks. Trials must be non-empty, and
            // every Trials and SpeedTiers entry must be a pair.
            foreach (var rank in Ranks) if (!loot.RankPoints.ContainsKey(rank)) errors.Add($"points de butin manquants pour le rang {rank}");
            if (loot.Trials.Length == 0 || loot.Trials.Any(t => t.Length != 2)) errors.Add("paliers d'essais invalides");
            if (loot.SpeedTiers.Any(t => t.Length != 2)) errors.Add("paliers de rapidité invalides");
        }
        if (City is { } c)
        {
            var sp = c.SpeechOrDefault;
            if (c.CopyCapacity <= 0 || c.BodyChestSlots < 0 || c.InteractRange <= 0 || c.RecallSeconds < 0) errors.Add("règles de la ville invalides");
            // Each bubble range must be at least its read range, and Burst must be at least 1.
            if (sp.MaxLength <= 0 || sp.ReadRange < 0 || sp.BubbleRange < sp.ReadRange || sp.ShoutBubbleRange < sp.ShoutReadRange || sp.MinInterval < 0 || sp.Burst < 1)
                errors.Add("règles de parole invalides");
        }
        foreach (var g in (Recipes ?? []).GroupBy(r => r.Id).Where(g => g.Count() > 1)) errors.Add($"recette en double : {g.Key}");
        foreach (var r in Recipes ?? [])
        {
            // Counts how many of Item, Body and Resource are set; the count must be exactly 1.
            if (((r.Item is null ? 0 : 1) + (r.Body is null ? 0 : 1) + (r.Resource is null ? 0 : 1)) != 1)
                errors.Add($"recette {r.Id} : un objet, un corps ou une ressource, exactement");
            if (r.Resource is { } rid && (!byId.TryGetValue(rid, out var produced) || produced.Kind != "resource")) errors.Add($"recette {r.Id} : ressource produite inconnue {r.Resource}");
            // A crafted artifact must not be bound, whereas starting artifacts must be bound.
            if (r.Item is { } iid && (!byId.TryGetValue(iid, out var artifact) || artifact.Kind != "artifact" || artifact.Bound)) errors.Add($"recette {r.Id} : artefact produit inconnu ou lié {r.Item}");
            // A crafted body must be an existing incarnation with a positive weight. The base
            // incarnation is rejected on the next line even if it has weight.
            if (r.Body is { } bid && ((Incarnations ?? []).FirstOrDefault(i => i.Id == bid) is not { Weight: > 0 })) errors.Add($"recette {r.Id} : corps produit inconnu ou sans poids {r.Body}");
            if (r.Body == BaseIncarnationId) errors.Add($"recette {r.Id} : le corps de secours ne se fabrique pas");
            if (r.Ingredients == null || r.Ingredients.Count == 0) errors.Add($"recette {r.Id} : aucun ingrédient");
            foreach (var (id, q) in r.Ingredients ?? [])
            {
                if (!byId.TryGetValue(id, out var it) || it.Kind != "resource") errors.Add($"recette {r.Id} : ressource inconnue {id}");
                if (q <= 0) errors.Add($"recette {r.Id} : quantité invalide pour {id}");
            }
            // Recipe versions start at 1.
            if (r.Version < 1) errors.Add($"recette {r.Id} : version invalide");
        }
        if (Storage is { } st)
        {
            if (st.CityChestVolume <= 0 || st.RewardWindowSeconds <= 0 || st.RewardKeepMinutes <= 0) errors.Add("règles de stockage invalides");
            // Starter chest entries may name an item of any kind, but it must exist.
            foreach (var (id, _) in st.CityChestStarter ?? new()) if (!byId.ContainsKey(id)) errors.Add($"coffre de départ : objet inconnu {id}");
        }
    }

    /// <summary>
    /// The four ranks accepted for monsters. Loot rules must give points for each of them.
    /// </summary>
    public static readonly string[] Ranks = ["petit", "normal", "elite", "boss"];
}
