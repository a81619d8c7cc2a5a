// Stand-in for the Brimetia game server: the inventory, reward, workshop and bodies calls (protocol.md §3), and the
// patch files of the Windows release. A refusal the panel shows is a 400 {"error": …}.
using System.IO.Compression;
using Brimetia.Shared.Client;
using Brimetia.Shared.Content;
using Brimetia.Shared.Net;

namespace Brimetia.StandIn;

public sealed partial class Http
{
    /// <summary>Updater.FilesPath du client : un fichier de l'arbre windows/, compressé en gzip.</summary>
    public const string PatchFilesPath = "api/client/windows/patch-files/";

    partial void Extend()
    {
        _routes["GET api/inventory"] = Authed(GetInventory);
        _routes["POST api/inventory/transfer"] = Authed(Transfer);
        _routes["POST api/inventory/destroy"] = Authed(Destroy);
        _routes["POST api/inventory/mount"] = Authed(Mount);
        _routes["POST api/inventory/unmount"] = Authed(Unmount);
        _routes["POST api/reward/take-all"] = Authed(TakeAll);
        _routes["POST api/reward/close"] = Authed(CloseReward);
        _routes["GET api/workshop"] = Authed((_, a) => Ok(Workshop(a, null)));
        _routes["POST api/workshop/craft"] = Authed(Craft);
        _routes["GET api/bodies"] = Authed((_, a) => Ok(Bodies(a)));
        _routes["POST api/bodies/take"] = Authed(TakeBody);
        _routes["POST api/bodies/store"] = Authed(StoreBody);
        // Les routes sont exactes : un fichier se sert une fois listé par le manifeste, que le client lit d'abord.
        var manifest = _routes["GET " + GameClient.PatchManifestPath];
        _routes["GET " + GameClient.PatchManifestPath] = r =>
        {
            var reply = manifest(r);
            foreach (var f in (reply.Json as PatchManifest)?.Files ?? [])
                _routes["GET " + PatchFilesPath + f.Path] = _ => PatchFile(f.Path);
            return reply;
        };
    }

    private static Reply Refused(string text) => Error(400, text);

    private static ContentDefs Defs => Inventory.Defs;

    // ---------- inventaire ----------

    /// <summary>Vu du corps demandé (?incarnation=), sinon du corps porté.</summary>
    private static Reply GetInventory(Request r, Account a)
        => Ok(a.Inventory.View(Guid.TryParse(r.Raw.QueryString["incarnation"], out var id) ? a.Bodies.Find(b => b.Id == id) ?? a.Worn : a.Worn));

    /// <summary>La ligne visée dans <paramref name="from"/>, et assez d'exemplaires ; sinon la raison du refus.</summary>
    private static string? Pick(Container from, string? defId, Guid? artifactId, int qty, out Line line)
    {
        line = from.Find(defId, artifactId)!;
        if (line is null)
            return from.Bodies.Any(b => Inventory.Sheet(b).Id == defId)
                ? "Un corps ne se range qu'au coffre à corps." : "Cet objet n'est plus là.";
        return qty < 1 || qty > line.Qty ? $"Trop : il n'y en a que {line.Qty}." : null;
    }

    private static string? Room(Container to, int weight)
        => to.Used + weight > to.Capacity ? $"Pas assez de place : {to.Name} à {to.Used} / {to.Capacity}, il faut {weight} de plus." : null;

    private static Reply Transfer(Request r, Account a)
    {
        var q = r.Read<TransferRequest>();
        if (a.Inventory.Find(a, q.From) is not { } from || a.Inventory.Find(a, q.To) is not { } to)
            return Refused("Contenant inconnu.");
        if (to.Kind == "reward") return Refused("Un coffre de chasse ne se remplit pas.");
        if ((Pick(from, q.DefId, q.ArtifactId, q.Quantity, out var line) ?? Room(to, line.Def.Weight * q.Quantity)) is { } refusal)
            return Refused(refusal);
        to.Add(from.Take(line, q.Quantity));
        return Ok(a.Inventory.View(a.Worn));
    }

    private static Reply Destroy(Request r, Account a)
    {
        var q = r.Read<DestroyRequest>();
        if (a.Inventory.Find(a, q.Container) is not { } from) return Refused("Contenant inconnu.");
        if (from.Kind == "reward") return Refused("Rien ne se détruit dans un coffre de chasse.");
        if (Pick(from, q.DefId, q.ArtifactId, q.Quantity, out var line) is { } refusal) return Refused(refusal);
        if (line.Def.Bound) return Refused(line.Def.Name + " est lié : il ne se détruit pas.");
        from.Take(line, q.Quantity);
        return Ok(a.Inventory.View(a.Worn));
    }

    /// <summary>Un artefact du coffre (ou du sac du corps) sur un emplacement libre de son genre, dans l'envergure.</summary>
    private static Reply Mount(Request r, Account a)
    {
        var q = r.Read<MountRequest>();
        if (a.Bodies.Find(b => b.Id == q.IncarnationId) is not { } body) return Refused("Ce corps n'est pas à toi.");
        var sheet = Inventory.Sheet(body);
        if (sheet.Slot(q.Slot) is not { } slot) return Refused($"Ce corps n'a pas d'emplacement {q.Slot}.");
        var from = new[] { a.Inventory.Chest, body.Bag }.FirstOrDefault(c => c.Find(null, q.ArtifactId) is not null);
        if (from?.Find(null, q.ArtifactId) is not { } line) return Refused("Cet artefact n'est plus là.");
        if (line.Def.SlotKind != slot.Kind)
            return Refused($"{line.Def.Name} se monte sur un emplacement {line.Def.SlotKind}, pas {slot.Kind}.");
        if (body.Mounted.ContainsKey(slot.Id)) return Refused("Emplacement occupé : retire d'abord ce qui y est monté.");
        if (Inventory.SpanUsed(body) + line.Def.Calibre > sheet.Span)
            return Refused($"Envergure insuffisante : {Inventory.SpanUsed(body)} + {line.Def.Calibre} > {sheet.Span}.");
        if (Loadout.ButtonLimitError(body.Mounted.Values.Select(l => l.Def), line.Def) is { } limit) return Refused(limit);
        body.Mounted[slot.Id] = from.Take(line, 1);
        return Ok(a.Inventory.View(body));
    }

    /// <summary>L'artefact retiré revient au coffre.</summary>
    private static Reply Unmount(Request r, Account a)
    {
        var q = r.Read<UnmountRequest>();
        if (a.Bodies.Find(b => b.Id == q.IncarnationId) is not { } body) return Refused("Ce corps n'est pas à toi.");
        if (body.Mounted.GetValueOrDefault(q.Slot) is not { } line) return Refused("Rien n'est monté sur cet emplacement.");
        if (Room(a.Inventory.Chest, line.Def.Weight) is { } refusal) return Refused(refusal);
        body.Mounted.Remove(q.Slot);
        a.Inventory.Chest.Add(line);
        return Ok(a.Inventory.View(body));
    }

    // ---------- coffres de chasse ----------

    /// <summary>Tout ce qui tient dans le sac du corps porté ; le reste attend au coffre de chasse.</summary>
    private static Reply TakeAll(Request r, Account a)
    {
        var q = r.Read<TakeAllRequest>();
        if (a.Inventory.Rewards.GetValueOrDefault(q.Reward) is not { } reward) return Refused("Ce coffre de chasse est fermé.");
        if (a.Worn is not { } body) return Refused("Un esprit ne porte rien : investis un corps.");
        bool moved = false;
        foreach (var line in reward.Chest.Lines.ToList())
        {
            int n = Math.Min(line.Qty, (body.Bag.Capacity - body.Bag.Used) / line.Def.Weight);
            if (n <= 0) continue;
            body.Bag.Add(reward.Chest.Take(line, n));
            moved = true;
        }
        if (!moved && reward.Chest.Lines.Count > 0) return Refused($"Plus de place dans le sac ({body.Bag.Used} / {body.Bag.Capacity}).");
        return Ok(a.Inventory.View(body));
    }

    /// <summary>Ce qui restait s'évapore ; un coffre déjà fermé se referme sans erreur.</summary>
    private static Reply CloseReward(Request r, Account a)
    {
        a.Inventory.Rewards.Remove(r.Read<CloseRewardRequest>().Reward);
        return Ok(new { });
    }

    // ---------- atelier ----------

    private static WorkshopResponse Workshop(Account a, string? crafted)
        => new([.. (Defs.Recipes ?? []).Where(x => x.Workshop == RecipeDef.CityWorkshop).Select(x => Recipe(a, x))], a.Worn?.Bag.View()!, crafted!);

    /// <summary>Besoin et avoir du sac du corps porté ; Max = les fournées que le sac finance.</summary>
    private static RecipeView Recipe(Account a, RecipeDef x)
    {
        var bag = a.Worn?.Bag;
        var ingredients = x.Ingredients.Select(i => new IngredientView(i.Key, Defs.Item(i.Key).Name, i.Value, bag?.Count(i.Key) ?? 0)).ToArray();
        var (id, name, weight, details) = Output(x);
        int max = bag is null ? 0 : ingredients.Min(i => i.Have / i.Need);
        var blocked = bag is null ? "Un esprit ne fabrique rien : investis un corps."
            : max == 0 ? "Il manque : " + string.Join(", ", ingredients.Where(i => i.Have < i.Need).Select(i => $"{i.Need - i.Have} {i.Name}")) + "."
            : "";
        return new RecipeView(x.Id, x.Name, x.Category, x.Summary, x.Version, ingredients, id, name, weight, details, max, blocked);
    }

    private static (string Id, string Name, int Weight, string Details) Output(RecipeDef x)
    {
        if (x.Body is { } body)
        {
            var def = Defs.Incarnation(body);
            return (def.Id, def.Name, def.Weight, $"un corps : {def.MaxHp} PV, volume {def.Volume}, envergure {def.Span}");
        }
        var item = Defs.Item(x.Item ?? x.Resource!);
        return (item.Id, item.Name, item.Weight, item.Effects());
    }

    /// <summary>Consomme les ingrédients du sac et y met ce qui est fait (un corps fabriqué se porte au sac).</summary>
    private static Reply Craft(Request r, Account a)
    {
        var q = r.Read<CraftRequest>();
        if (Defs.FindRecipe(q.RecipeId) is not { } x) return Refused("Recette inconnue.");
        if (x.Version != q.Version) return Refused("Cette recette vient de changer : la liste est rechargée.");
        var recipe = Recipe(a, x);
        if (recipe.Blocked.Length > 0) return Refused(recipe.Blocked);
        if (q.Quantity < 1 || q.Quantity > recipe.Max) return Refused($"Ingrédients pour {recipe.Max} au plus.");
        var bag = a.Worn!.Bag;
        int freed = x.Ingredients.Sum(i => Defs.Item(i.Key).Weight * i.Value * q.Quantity);
        if (Room(bag, recipe.OutputWeight * q.Quantity - freed) is { } refusal) return Refused(refusal);
        foreach (var (item, need) in x.Ingredients) bag.Take(bag.Find(item, null)!, need * q.Quantity);
        for (int n = 0; n < q.Quantity && x.Body is not null; n++)
        {
            var body = new Body(Defs.Incarnation(x.Body));
            a.Bodies.Add(body);
            bag.Bodies.Add(body);
        }
        if (x.Body is null)
            foreach (var line in Line.Of(Defs.Item(recipe.OutputId), q.Quantity)) bag.Add(line);
        return Ok(Workshop(a, q.Quantity > 1 ? $"{q.Quantity} × {recipe.OutputName}" : recipe.OutputName));
    }

    // ---------- coffre à corps ----------

    private static BodiesResponse Bodies(Account a) => new(
        [.. Inventory.Stored(a).Select(Inventory.BodyView)], [.. (a.Worn?.Bag.Bodies ?? []).Select(Inventory.BodyView)],
        World.Rules.BodyChestSlots, a.Worn?.Bag.Used ?? 0, a.Worn?.Bag.Capacity ?? 0);

    private static Reply TakeBody(Request r, Account a)
    {
        var q = r.Read<BodyMoveRequest>();
        if (a.Worn is not { } worn) return Refused("Un esprit ne porte rien : investis un corps.");
        if (Inventory.Stored(a).FirstOrDefault(b => b.Id == q.BodyId) is not { } body) return Refused("Ce corps n'est pas dans ton coffre à corps.");
        if (Room(worn.Bag, Inventory.Sheet(body).Weight) is { } refusal) return Refused(refusal);
        worn.Bag.Bodies.Add(body);
        return Ok(Bodies(a));
    }

    private static Reply StoreBody(Request r, Account a)
    {
        var q = r.Read<BodyMoveRequest>();
        if (a.Worn?.Bag.Bodies.Find(b => b.Id == q.BodyId) is not { } body) return Refused("Tu ne portes pas ce corps.");
        if (Inventory.Stored(a).Count() >= World.Rules.BodyChestSlots) return Refused("Ton coffre à corps est plein.");
        a.Worn.Bag.Bodies.Remove(body);
        return Ok(Bodies(a));
    }

    // ---------- fichiers du correctif ----------

    private Reply PatchFile(string path)
    {
        var file = Path.Combine(ReleaseDir ?? "", "windows", path);
        if (ReleaseDir is null || !File.Exists(file)) return Error(404, "Introuvable : " + path);
        return new Reply(200, File: Packed(File.ReadAllBytes(file)));
    }

    /// <summary>Un fichier tel qu'il passe sur le lien : en gzip.</summary>
    private static byte[] Packed(byte[] bytes)
    {
        using var packed = new MemoryStream();
        using (var gzip = new GZipStream(packed, CompressionLevel.Optimal, leaveOpen: true)) gzip.Write(bytes);
        return packed.ToArray();
    }
}
