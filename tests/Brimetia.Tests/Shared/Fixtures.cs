using Brimetia.Shared.Content;

namespace Brimetia.Tests.Shared;

/// <summary>Small hand-written content and rooms shared by the Shared tests.</summary>
static class Fixtures
{
    /// <summary>
    /// Only rat lacks a map mark. Chef is h1's stage elite, and h2 unlocks after h1. The bound arc
    /// (calibre 2) fits span 4.
    /// </summary>
    public const string ContentJson = """
    {
      "incarnations": [
        {"id": "base", "name": "Base", "maxHp": 100, "speed": 4, "radius": 0.3, "volume": 10, "span": 4,
         "slots": [{"id": "o1", "kind": "offense"}, {"id": "o2", "kind": "offense"}, {"id": "s", "kind": "support"}],
         "startingArtifacts": [{"item": "arc", "slot": "o1"}]}
      ],
      "monsters": [
        {"id": "rat", "name": "Rat", "kind": 1, "maxHp": 10, "speed": 2, "radius": 0.3, "aggroRange": 5, "meleeDamage": 1, "meleeCooldown": 1},
        {"id": "loup", "name": "Loup", "kind": 7, "maxHp": 30, "speed": 3, "radius": 0.4, "aggroRange": 6, "meleeDamage": 4, "meleeCooldown": 1, "mapMark": "a", "loot": {"bois": 0.5}},
        {"id": "souris", "name": "Souris", "kind": 2, "maxHp": 5, "speed": 4, "radius": 0.2, "aggroRange": 5, "meleeDamage": 1, "meleeCooldown": 1, "rank": "petit", "mapMark": "b", "family": "meute"},
        {"id": "chef", "name": "Chef", "kind": 9, "maxHp": 90, "speed": 3, "radius": 0.45, "aggroRange": 7, "meleeDamage": 8, "meleeCooldown": 1, "rank": "elite", "mapMark": "e"}
      ],
      "bosses": [
        {"id": "roi", "name": "Roi", "kind": 4, "maxHp": 500, "speed": 2, "radius": 0.8, "aggroRange": 8, "meleeDamage": 10, "meleeCooldown": 2, "rank": "boss", "mapMark": "z"}
      ],
      "spawning": {"maxAlive": 5, "interval": 2, "minDistanceFromPlayers": 3},
      "items": [
        {"id": "bois", "name": "Bois", "kind": "resource", "weight": 1},
        {"id": "arc", "name": "Arc", "kind": "artifact", "weight": 2, "slotKind": "offense", "calibre": 2, "bound": true,
         "attack": {"range": 6, "cooldown": 1.5, "damage": 5, "projectileSpeed": 10}},
        {"id": "fiole", "name": "Fiole", "kind": "artifact", "weight": 1, "slotKind": "support", "calibre": 1, "heal": {"fraction": 0.3, "cooldown": 20}}
      ],
      "loot": {"rankPoints": {"petit": 1, "normal": 2, "elite": 5, "boss": 20}, "trials": [[1, 2]], "speedTiers": []},
      "hunts": [
        {"id": "h1", "name": "Chasse", "map": "m1", "boss": "roi", "stage": "chef"},
        {"id": "h2", "name": "Suite", "map": "m2", "boss": "roi", "requires": "h1"}
      ],
      "recipes": [{"id": "r1", "name": "Fiole", "ingredients": {"bois": 3}, "item": "fiole"}]
    }
    """;

    /// <summary>
    /// Parsed once. Tests derive variants with `with` instead of changing this instance.
    /// </summary>
    public static readonly ContentDefs Defs = ContentDefs.Parse(ContentJson);

    /// <summary>A valid 15×9 combat room: openings west and east (rows 3-5), a wolf at (7, 7).</summary>
    public static readonly string[] CombatRows =
    [
        "###############",
        "#.............#",
        "#.............#",
        "...............",
        "...............",
        "...............",
        "#.............#",
        "#.............#",
        "###############",
    ];

    /// <summary>A 7×7 dead end opening east (rows 2-4).</summary>
    public static readonly string[] ImpasseRows =
    [
        "#######",
        "#.....#",
        "#......",
        "#......",
        "#......",
        "#.....#",
        "#######",
    ];

    /// <summary>
    /// The connectors start at row 3 and span 3 rows, matching the openings. The route crosses row
    /// 4 edge to edge, and mark "a" (loup in the content fixture) is placed at (7, 7).
    /// </summary>
    public static RoomDef Combat(string id = "c1", string hunt = "h1") => new(id, "Salle", hunt, "combat", "d", CombatRows,
        [new RoomConnector("w", "ouest", 3, 3), new RoomConnector("e", "est", 3, 3)], [7, 2], [],
        [new RoomRoute("r1", [[0, 4], [14, 4]], Wakes: ["g1"])],
        [new RoomSituation("s1", "d", [new RoomGroup("g1", [new RoomMonster("a", [7, 7])])])]);

    /// <summary>
    /// Its one connector starts at row 2 and spans 3 rows, matching the eastern opening.
    /// </summary>
    public static RoomDef Impasse(string id, string kind = "impasse", string hunt = "h1") => new(id, "Fond", hunt, kind, "d", ImpasseRows,
        [new RoomConnector("e", "est", 2, 3)], [2, 3], [], [], [new RoomSituation("vide", "d", [])], Goal: [1, 3]);
}
