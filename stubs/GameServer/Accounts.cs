// Stand-in for the Brimetia game server: accounts, sessions and bodies, in memory only.
using Brimetia.Shared.Content;

namespace Brimetia.StandIn;

public sealed partial class Account
{
    public Guid Id = Guid.NewGuid();
    public required string Name;
    /// <summary>Null : compte d'avant les mots de passe, réclamé avec <see cref="ClaimCode"/>.</summary>
    public string? Password;
    public string? ClaimCode;
    public readonly List<Body> Bodies = [];
    /// <summary>Le corps porté ; null = esprit.</summary>
    public Body? Worn;
}

public sealed partial class Body(IncarnationDef def)
{
    public Guid Id = Guid.NewGuid();
    public readonly IncarnationDef Def = def;
    public float Hp = def.MaxHp;
}

/// <summary>Les corps de la doublure : un seul gabarit, et l'esprit.</summary>
public static class StandInBodies
{
    public static readonly IncarnationDef Pisteur = new("pisteur", "Pisteur", MaxHp: 100, Speed: 4f, Radius: 0.35f,
        AutoAttack: new AttackDef(Range: 5f, Cooldown: 0.8f, Damage: 10f, ProjectileSpeed: 12f),
        Power: new PowerDef("onde", "Onde de choc", Damage: 30f, Range: 3f, Cooldown: 4f) { Source = "onde" },
        Heals: [new HealDef(Fraction: 0.3f, Cooldown: 8f) { Source = "fiole-soin" }],
        Guards: [new GuardDef(Reduction: 0.5f, Duration: 4f, Cooldown: 12f) { Source = "fiole-garde" }]);

    public static readonly IncarnationDef Spirit = new("esprit", "Esprit", MaxHp: 1, Speed: 5f, Radius: 0.3f);
}

public sealed class Accounts
{
    private readonly Dictionary<string, Account> _byName = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Account> _byToken = [];

    public Account? ByName(string? name) => name is not null && _byName.TryGetValue(name, out var a) ? a : null;
    public Account? ByToken(string? token) => token is not null && _byToken.TryGetValue(token, out var a) ? a : null;

    /// <summary>Un compte neuf porte un premier corps.</summary>
    public Account Add(string name, string? password, string? claimCode = null)
    {
        var a = new Account { Name = name, Password = password, ClaimCode = claimCode };
        a.Bodies.Add(a.Worn = new Body(StandInBodies.Pisteur));
        return _byName[name] = a;
    }

    public string Open(Account a)
    {
        var token = Guid.NewGuid().ToString("N");
        _byToken[token] = a;
        return token;
    }

    public void Close(string token) => _byToken.Remove(token);
}
