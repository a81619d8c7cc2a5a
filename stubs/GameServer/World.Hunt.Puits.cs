// Stand-in for the Brimetia game server: the Puits (job 21). Each floor is a hunt made by the shared PuitsGenerator, its
// monsters scaled by PuitsDef.Scale, the stairs in its end section, guarded on the floors whose tier asks for elites;
// reaching the open stairs gives PuitsLanding, and PuitsDecide goes one floor down or back home.
using System.Numerics;
using Brimetia.Shared.Content;
using Brimetia.Shared.Net;
using LiteNetLib;

namespace Brimetia.StandIn;

public sealed partial class World
{
    /// <summary>Par compte : l'étage le plus profond atteint.</summary>
    private readonly Dictionary<Guid, int> _best = [];

    private static PuitsDef Puits => Defs.Puits!;

    private bool PuitsOpen(Player p) => Puits.Requires == HuntDef.Discovery || Cleared(p.Account).Contains(Puits.Requires);

    private static string PuitsNote => $"Le puits s'ouvre après {Defs.FindHunt(Puits.Requires)?.Name ?? Puits.Requires}.";

    /// <summary>L'escalier du puits (interaction <c>escalier-puits</c>) : l'étage 1, ou une Notice tant que le puits est fermé.</summary>
    public void EnterPuits(Player p)
    {
        if (!PuitsOpen(p)) Notice(p, PuitsNote);
        else Descend(p, 1);
    }

    /// <summary>
    /// L'étage <paramref name="floor"/> : le lieu, les monstres à l'échelle de l'étage, l'escalier au centre de la section de
    /// fin et ses gardiens (élites et boss de la tranche, tirés parmi ceux que les chasses faites autorisent).
    /// </summary>
    private void Descend(Player p, int floor)
    {
        if (StandInContent.Puits.Generate(floor, _rng.Next()) is not { } layout)
        {
            Notice(p, "L'étage ne s'est pas levé : réessaie.");
            return;
        }
        var tier = Puits.Tier(floor);
        var scale = new MonsterScale(Puits.Scale(floor), Puits.Scale(floor));
        var hunt = OpenHunt(p, Puits.HuntFor(tier), layout, $"{Puits.Name} · étage {floor}", scale);
        hunt.Floor = floor;
        var end = layout.Sections.First(s => s.Role == PlacedSection.End);
        hunt.Stairs = new Vector2(end.X + end.Width / 2 + .5f, end.Y + end.Height / 2 + .5f);
        var cleared = Cleared(p.Account);
        var guardians = new[] { (PuitsDef.Allowed(Puits.Elites, cleared), tier.Elites), (PuitsDef.Allowed(Puits.Bosses, cleared), tier.Boss ? 1 : 0) };
        foreach (var (pool, count) in guardians)
            for (int i = 0; i < count && pool.Length > 0; i++)
                hunt.Guards.Add(Spawn(hunt, scale.Apply(Defs.FindMonster(pool[_rng.Next(pool.Length)])!), hunt.Stairs));
        Objective(hunt, $"Rejoindre l'escalier de l'étage {floor}", false);
        SendPuits(p, hunt);
    }

    private void SendPuits(Player p, Hunt hunt) => Send(p, Message(new PuitsStateMsg
    {
        Floor = hunt.Floor, Floors = Puits.Floors, Stairs = hunt.Stairs, StairsOpen = hunt.Guards.Count == 0, PickupRange = Puits.PickupRange,
    }.Write), DeliveryMethod.ReliableOrdered);

    /// <summary>À portée de ramassage de l'escalier ouvert : PuitsLanding, une fois par arrivée ; le record compte dès le palier.</summary>
    private void Land(Hunt hunt)
    {
        if (hunt.Floor == 0) return;
        foreach (var (p, h) in _hunters.Where(kv => kv.Value.Hunt == hunt && kv.Key.Place == hunt.Place))
        {
            bool there = hunt.Guards.Count == 0 && Vector2.Distance(p.Position, hunt.Stairs) <= Puits.PickupRange;
            if (there && !h.Landed)
            {
                int best = _best[p.Account.Id] = Math.Max(hunt.Floor, _best.GetValueOrDefault(p.Account.Id));
                Send(p, Message(new PuitsLandingMsg
                {
                    Floor = hunt.Floor, NextFloor = hunt.Floor + 1, Best = best,
                    Next = hunt.Floor < Puits.Floors
                        ? $"Plus bas, les monstres ont {Math.Round(Puits.Scale(hunt.Floor + 1) * 100)} % de leur force."
                        : "C'est le fond : il ne reste qu'à remonter.",
                }.Write), DeliveryMethod.ReliableOrdered);
            }
            h.Landed = there;
        }
    }

    /// <summary>Au palier seulement : Descend ouvre l'étage suivant (s'il y en a un), Ascend ramène à la Cité avec le sac.</summary>
    private void OnPuitsDecide(Player p, NetPacketReader r)
    {
        var decision = (PuitsDecision)r.GetByte();
        if (HunterOf(p) is not { Landed: true } h)
            Notice(p, "Rejoins d'abord l'escalier ouvert.");
        else if (decision == PuitsDecision.Ascend)
            Enter(p, City, City.Spawn);
        else if (h.Hunt.Floor >= Puits.Floors)
            Notice(p, "C'est le fond du puits : il ne reste qu'à remonter.");
        else
            Descend(p, h.Hunt.Floor + 1);
    }
}
