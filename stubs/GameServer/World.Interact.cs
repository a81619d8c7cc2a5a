// Stand-in for the Brimetia game server: what the world answers to Interact, by the object's type (protocol.md §5,
// §8), and the NPC dialogues. A refusal is a Notice.
using Brimetia.Shared.Content;
using Brimetia.Shared.Net;
using LiteNetLib;

namespace Brimetia.StandIn;

public sealed partial class Player
{
    /// <summary>Le dialogue en cours : son jeton et le PNJ.</summary>
    public (int Token, string Npc)? Talk;
}

public sealed partial class World
{
    /// <summary>Les habitants, par nom d'objet <c>pnj</c> ; les sujets autres que « defaut » sont les choix offerts.</summary>
    public static readonly Dictionary<string, NpcDef> Npcs = new()
    {
        ["Varka"] = new("Varka, forgeronne", new()
        {
            ["defaut"] = ["Encore un pisteur ? Bienvenue à la forge.", "L'atelier est juste à côté du coffre."],
            ["Que fabrique-t-on ici ?"] = ["Des arcs, des fioles, et même des corps.", "Apporte les ingrédients dans ton sac, l'atelier fait le reste."],
            ["Où chasser ?"] = ["Le portail à l'est mène aux chasses.", "L'escalier au sud-est descend au puits."],
        }),
    };

    /// <summary>La maison de chaque compte, lieu personnel ; la doublure lui prête la carte de la cité.</summary>
    private readonly Dictionary<Account, Place> _houses = [];
    private int _nextToken = 1;

    partial void Extend()
    {
        Handlers[MsgType.Interact] = OnInteract;
        Handlers[MsgType.DialogueDone] = OnDialogueDone;
        Handlers[MsgType.DialogueChoose] = OnDialogueChoose;
        ExtendHunts();
    }

    partial void ExtendHunts();

    private void OnInteract(Player p, NetPacketReader r)
    {
        if (p.Place.Map.FindObject(r.GetInt()) is not { } o)
        {
            Notice(p, "Il n'y a rien ici.");
            return;
        }
        var title = o.Prop("libelle") ?? o.Name;
        switch (o.Type)
        {
            // Chez soi le coffre s'ouvre ; ailleurs on ne peut qu'y confier.
            case "coffre" when p.Place.Kind == PlaceKind.Personal: OpenPanel(p, PanelKind.Chest, title); break;
            case "coffre": OpenPanel(p, PanelKind.Deposit, title, "Ce que tu confies ici rejoint ton coffre personnel, dans ta maison."); break;
            case "montage" when p.Body is null: Notice(p, "Un esprit n'a rien à monter : investis d'abord un corps."); break;
            case "montage": OpenPanel(p, PanelKind.Mount, title); break;
            case "coffre-corps": OpenPanel(p, PanelKind.Bodies, title); break;
            case "atelier": OpenPanel(p, PanelKind.Workshop, title); break;
            case "portail-chasse": OpenPanel(p, PanelKind.Hunts, title, hunts: [.. HuntOptions(p)]); break;
            case "escalier-puits": EnterPuits(p); break;
            case "porte":
                var to = p.Place == City ? House(p.Account) : City;
                Enter(p, to, to.Spawn);
                break;
            case "pnj" when Npcs.ContainsKey(o.Name): Speak(p, o.Name, null); break;
            default: Notice(p, $"Rien à faire avec {title}."); break;
        }
    }

    private Place House(Account a)
        => _houses.TryGetValue(a, out var house) ? house
        : _houses[a] = Place.Load("maison", "Maison de " + a.Name, PlaceKind.Personal, Path.Combine(AppContext.BaseDirectory, "city.json"));

    /// <summary>OpenPanel ; le coffre à corps arrive avec ses corps.</summary>
    private void OpenPanel(Player p, PanelKind kind, string title, string note = "", HuntOption[]? hunts = null)
    {
        var bodies = kind == PanelKind.Bodies
            ? Inventory.Stored(p.Account).Select(b => new BodyOption(b.Id, b.Def.Name, b.Hp, Inventory.Sheet(b).MaxHp, Inventory.Carries(b))).ToArray()
            : [];
        Send(p, Message(new OpenPanelMsg { Kind = kind, Incarnation = p.Body?.Id ?? Guid.Empty, Title = title, Note = note, Bodies = bodies, Hunts = hunts ?? [] }.Write),
            DeliveryMethod.ReliableOrdered);
    }

    /// <summary>Un tour de dialogue : sans sujet, l'accueil et les sujets en choix ; un sujet, ses lignes seules.</summary>
    private void Speak(Player p, string npc, string? topic)
    {
        var def = Npcs[npc];
        p.Talk = (_nextToken++, npc);
        Send(p, Message(new DialogueMsg
        {
            Speaker = def.Nom, Lines = def.Lines(topic ?? "defaut"), Token = p.Talk.Value.Token,
            Choices = topic is null ? Topics(def) : [],
        }.Write), DeliveryMethod.ReliableOrdered);
    }

    private static string[] Topics(NpcDef def) => [.. def.Sujets.Keys.Where(k => k != "defaut")];

    private void OnDialogueChoose(Player p, NetPacketReader r)
    {
        int token = r.GetInt(), option = r.GetByte();
        if (p.Talk is not { } talk || talk.Token != token) return;
        var topics = Topics(Npcs[talk.Npc]);
        if (option < topics.Length) Speak(p, talk.Npc, topics[option]);
    }

    /// <summary>Les lignes d'un sujet lues : retour à l'accueil et aux sujets.</summary>
    private void OnDialogueDone(Player p, NetPacketReader r)
    {
        if (p.Talk is { } talk && talk.Token == r.GetInt()) Speak(p, talk.Npc, null);
    }
}
