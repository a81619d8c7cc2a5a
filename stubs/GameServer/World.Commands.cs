// Stand-in for the Brimetia game server: what the world answers to each client command of this part
// (inputs, priority, speech, recall, bodies). Every answer is the simplest rule the shared library allows.
using System.Numerics;
using Brimetia.Shared.Net;
using Brimetia.Shared.Sim;
using LiteNetLib;

namespace Brimetia.StandIn;

public sealed partial class World
{
    /// <summary>Entrées dans l'ordre, celles déjà vues ignorées ; même règle et même carte que la prédiction du client.</summary>
    private void OnInputs(Player p, NetPacketReader r)
    {
        int n = r.GetByte();
        for (int i = 0; i < n; i++)
        {
            var input = PlayerInput.Read(r);
            if (input.Seq <= p.LastInput) continue;
            p.LastInput = input.Seq;
            p.Position = PredictedMover.ApplyInput(p.Position, in input, p.Def.Speed, p.Def.Radius, p.Place.Map, SimConfig.Dt);
            if (input.Cast) Power(p);
            if (input.UseHeal) Heal(p);
            if (input.UseGuard) Guard(p);
        }
    }

    /// <summary>Le pouvoir éclate autour du joueur, à sa portée, frappe chaque monstre du lieu selon PowerDef.DamageAt, puis recharge.</summary>
    private void Power(Player p)
    {
        if (p.Def.Power is not { } power || p.PowerCd > 0) return;
        p.PowerCd = power.Cooldown;
        SendHere(p.Place, Message(new PowerBurstMsg { OwnerId = p.Id, X = p.Position.X, Y = p.Position.Y, Radius = power.Range }.Write),
            DeliveryMethod.ReliableOrdered);
        if (HunterOf(p)?.Hunt is not { } hunt) return;
        foreach (var m in hunt.Monsters.Where(m => Vector2.Distance(m.Position, p.Position) <= power.Range).ToList())
            Strike(hunt, p, m, power.DamageAt(Vector2.Distance(m.Position, p.Position)));
    }

    private void Heal(Player p)
    {
        if (p.Def.Heals?.FirstOrDefault() is not { } heal || p.HealCd > 0) return;
        p.HealCd = heal.Cooldown;
        var amount = heal.Fraction * p.Def.MaxHp;
        p.Hp = MathF.Min(p.Def.MaxHp, p.Hp + amount);
        SendHere(p.Place, Message(new HealMsg { TargetId = p.Id, Amount = (ushort)amount }.Write), DeliveryMethod.ReliableOrdered);
    }

    private static void Guard(Player p)
    {
        if (p.Def.Guards?.FirstOrDefault() is not { } guard || p.GuardCd > 0) return;
        p.GuardCd = guard.Cooldown;
        p.GuardTime = guard.Duration;
    }

    private static void OnSetPriority(Player p, NetPacketReader r)
    {
        var b = r.GetByte();
        if (b < TargetPriorityExt.Count) p.Priority = (TargetPriority)b;
    }

    /// <summary>Relayé à ceux du lieu à portée de bulle ; cri = surtout des capitales (SpeechRules).</summary>
    private void OnSay(Player p, NetPacketReader r)
    {
        var rules = Rules.SpeechOrDefault;
        var text = r.GetString().Trim();
        if (text.Length == 0) return;
        if (text.Length > rules.MaxLength) text = text[..rules.MaxLength];
        int letters = text.Count(char.IsLetter);
        bool shout = letters >= rules.ShoutMinLetters && text.Count(char.IsUpper) >= rules.ShoutCapsRatio * letters;
        float range = shout ? rules.ShoutBubbleRange : rules.BubbleRange;
        var speech = Message(new SpeechMsg { EntityId = p.Id, Shout = shout, Text = text }.Write);
        foreach (var o in Here(p.Place))
            if (Vector2.Distance(o.Position, p.Position) <= range) Send(o, speech, DeliveryMethod.ReliableOrdered);
    }

    /// <summary>Started, puis après CityRules.RecallSeconds : Done et un Welcome à l'arrivée de la Cité.</summary>
    private void OnRecall(Player p, NetPacketReader r)
    {
        if (p.Recalling) return;
        p.Recalling = true;
        Send(p, Message(new RecallStateMsg { Phase = RecallPhase.Started, Seconds = Rules.RecallSeconds }.Write), DeliveryMethod.ReliableOrdered);
        Later(Rules.RecallSeconds, () =>
        {
            if (p.Gone || !p.Recalling) return;
            Send(p, Message(new RecallStateMsg { Phase = RecallPhase.Done }.Write), DeliveryMethod.ReliableOrdered);
            Enter(p, City, City.Spawn);
        });
    }

    /// <summary>Le corps reste au compte, le joueur devient esprit sur place.</summary>
    private void OnLeaveBody(Player p, NetPacketReader r)
    {
        if (p.Body is null) return;
        p.Account.Worn = null;
        Enter(p, p.Place, p.Position);
    }

    private void OnChooseBody(Player p, NetPacketReader r)
    {
        var body = Guid.TryParse(r.GetString(), out var id) ? p.Account.Bodies.Find(b => b.Id == id) : null;
        if (body is null)
        {
            Notice(p, "Ce corps n'est pas à toi.");
            return;
        }
        p.Account.Worn = body;
        Enter(p, p.Place, p.Position);
    }
}
