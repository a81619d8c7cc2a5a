// Stand-in for the Brimetia game server: what an account holds (chest, a bag per body, mounted artifacts, hunt
// rewards, the body chest), in memory, with the views the inventory calls answer (protocol.md §3a).
using Brimetia.Shared.Content;
using Brimetia.Shared.Net;
using Brimetia.Shared.Sim;

namespace Brimetia.StandIn;

/// <summary>Une ligne : une ressource empilée, ou un artefact (son identifiant, quantité 1).</summary>
public sealed record Line(ItemDef Def, int Qty, Guid? ArtifactId = null)
{
    public ItemLine View() => new(Def.Id, Def.Name, Qty, Def.Weight, ArtifactId, Def.Bound, Def.SlotKind, Def.Calibre,
        Def.VolumeBonus, Def.Rarity, Effects: Def.Effects() is { Length: > 0 } e ? e : null);

    /// <summary>Une ressource en une ligne, un artefact par exemplaire.</summary>
    public static IEnumerable<Line> Of(ItemDef def, int qty) => def.Stackable
        ? [new Line(def, qty)] : Enumerable.Range(0, qty).Select(_ => new Line(def, 1, Guid.NewGuid()));
}

/// <summary>Coffre, sac d'un corps ou coffre de chasse ; un sac porte aussi des corps, à leur poids.</summary>
public sealed class Container(string kind, string name, Func<Container, int> capacity)
{
    public readonly Guid Id = Guid.NewGuid();
    public readonly string Kind = kind, Name = name;
    public readonly List<Line> Lines = [];
    public readonly List<Body> Bodies = [];

    public int Used => Lines.Sum(l => l.Def.Weight * l.Qty) + Bodies.Sum(b => Inventory.Sheet(b).Weight);
    public int Capacity => capacity(this);

    /// <summary>La ligne visée : l'artefact par son identifiant, sinon la ressource par son objet.</summary>
    public Line? Find(string? defId, Guid? artifactId)
        => Lines.Find(l => artifactId is { } id ? l.ArtifactId == id : l.ArtifactId is null && l.Def.Id == defId);

    public int Count(string defId) => Lines.Where(l => l.Def.Id == defId).Sum(l => l.Qty);

    public void Add(Line line)
    {
        int i = line.ArtifactId is null ? Lines.FindIndex(l => l.ArtifactId is null && l.Def.Id == line.Def.Id) : -1;
        if (i >= 0) Lines[i] = Lines[i] with { Qty = Lines[i].Qty + line.Qty };
        else Lines.Add(line);
    }

    /// <summary>Retire <paramref name="qty"/> exemplaires de la ligne et rend ce qui est retiré.</summary>
    public Line Take(Line line, int qty)
    {
        int i = Lines.IndexOf(line);
        if (qty >= line.Qty) Lines.RemoveAt(i);
        else Lines[i] = line with { Qty = line.Qty - qty };
        return line with { Qty = qty };
    }

    public ContainerView View() => new(Id, Kind, Name, Used, Capacity,
        [.. Lines.Select(l => l.View()), .. Bodies.Select(b => new ItemLine(Inventory.Sheet(b).Id, b.Def.Name, 1, Inventory.Sheet(b).Weight, BodyId: b.Id))]);
}

/// <summary>Un coffre de chasse : ce que l'étape a laissé, pour le corps qui chassait.</summary>
public sealed record Reward(Container Chest, Guid IncarnationId, RewardSummary Summary, DateTime ExpiresAt);

public sealed partial class Account
{
    private Inventory? _inventory;
    /// <summary>Créé au premier usage, garni du coffre de départ du contenu.</summary>
    public Inventory Inventory => _inventory ??= new Inventory();
}

public sealed partial class Body
{
    private Container? _bag;
    /// <summary>Le sac du corps : son volume, montage compris.</summary>
    public Container Bag => _bag ??= new Container("bag", "Sac", _ => Inventory.Sheet(this).Volume);
    /// <summary>Emplacement → artefact monté.</summary>
    public readonly Dictionary<string, Line> Mounted = [];
}

/// <summary>
/// Le coffre personnel et les coffres de chasse d'un compte ; les sacs et montages sont sur les corps,
/// le coffre à corps = les corps du compte ni portés ni dans un sac.
/// </summary>
public sealed class Inventory
{
    public static ContentDefs Defs => StandInContent.Defs;
    private static StorageRules Storage => Defs.Storage ?? new StorageRules(200, 600, 60);

    public readonly Container Chest = new("chest", "Coffre personnel", _ => Storage.CityChestVolume);
    public readonly Dictionary<Guid, Reward> Rewards = [];

    public Inventory()
    {
        foreach (var (item, qty) in Storage.CityChestStarter ?? [])
            foreach (var line in Line.Of(Defs.Item(item), qty)) Chest.Add(line);
    }

    /// <summary>
    /// La fiche d'un corps : celle du contenu pour son gabarit (emplacements, volume, envergure, poids), à défaut
    /// la sienne, puis ses artefacts montés (Loadout.Apply).
    /// </summary>
    public static IncarnationDef Sheet(Body b)
        => Loadout.Apply(Defs.Incarnations.FirstOrDefault(i => i.Id == b.Def.Id) ?? b.Def, b.Mounted.Values.Select(l => l.Def));

    public static int SpanUsed(Body b) => b.Mounted.Values.Sum(l => l.Def.Calibre);

    /// <summary>Ce qu'un corps porte, pour le coffre à corps.</summary>
    public static string[] Carries(Body b) => [.. b.Mounted.Values.Select(l => l.Def.Name), .. b.Bag.Lines.Select(l => $"{l.Def.Name} ×{l.Qty}")];

    public static BodyView BodyView(Body b)
    {
        var sheet = Sheet(b);
        return new BodyView(b.Id, b.Def.Name, b.Hp, sheet.MaxHp, sheet.Weight, Carries(b), $"volume {sheet.Volume}, envergure {sheet.Span}");
    }

    /// <summary>Les corps au coffre à corps : ni portés, ni dans un sac.</summary>
    public static IEnumerable<Body> Stored(Account a) => a.Bodies.Where(b => b != a.Worn && !a.Bodies.Any(o => o.Bag.Bodies.Contains(b)));

    /// <summary>
    /// Un coffre de chasse pour le corps porté, gardé StorageRules.RewardKeepMinutes ; son identifiant est celui
    /// qu'annonce RewardReady.
    /// </summary>
    public static Guid AddReward(Account a, IEnumerable<(string Item, int Qty)> items, RewardSummary summary)
    {
        var chest = new Container("reward", "Coffre de chasse", c => c.Used);
        foreach (var (item, qty) in items)
            foreach (var line in Line.Of(Defs.Item(item), qty)) chest.Add(line);
        a.Inventory.Rewards[chest.Id] = new Reward(chest, a.Worn?.Id ?? Guid.Empty, summary, DateTime.UtcNow.AddMinutes(Storage.RewardKeepMinutes));
        return chest.Id;
    }

    /// <summary>Le contenant du compte qui porte cet identifiant : coffre, sac d'un de ses corps, coffre de chasse.</summary>
    public Container? Find(Account a, Guid id)
        => Chest.Id == id ? Chest
        : a.Bodies.Find(b => b.Bag.Id == id)?.Bag ?? Rewards.GetValueOrDefault(id)?.Chest;

    /// <summary>Vu depuis <paramref name="body"/> (null = esprit : pas de sac, pas d'emplacements).</summary>
    public InventoryResponse View(Body? body)
    {
        var sheet = body is null ? null : Sheet(body);
        return new InventoryResponse(Chest.View(), body?.Bag.View()!,
            [.. (sheet?.Slots ?? []).Select(s => new MountView(s.Id, s.Kind, body!.Mounted.GetValueOrDefault(s.Id)?.View()!))],
            body is null ? 0 : SpanUsed(body), sheet?.Span ?? 0,
            [.. Rewards.Values.Select(r => new RewardView(r.Chest.View(), r.IncarnationId, r.Summary, r.ExpiresAt))]);
    }
}

public sealed partial class World
{
    /// <summary>Le coffre d'étape d'une chasse, en récompense au compte : RewardReady annonce l'identifiant rendu.</summary>
    private Guid AddReward(Account a, Hunt hunt, (string Item, string Name, int Qty)[] items)
        => Inventory.AddReward(a, items.Select(i => (i.Item, i.Qty)),
            new RewardSummary(hunt.Def.Name, [], 0, 0, 0, 0, (Tick - hunt.Started) * SimConfig.Dt));

    /// <summary>Au sac du corps porté, si l'objet y tient ; false sinon (esprit, sac plein).</summary>
    private static bool AddToBag(Account a, string item, int qty)
    {
        var def = Inventory.Defs.Item(item);
        if (a.Worn?.Bag is not { } bag || bag.Used + def.Weight * qty > bag.Capacity) return false;
        foreach (var line in Line.Of(def, qty)) bag.Add(line);
        return true;
    }
}
