// Stand-in for the Brimetia game server: the small content it ships (content/), read once with the shared parsers.
using Brimetia.Shared.Content;

namespace Brimetia.StandIn;

/// <summary>
/// content.json (ContentDefs : incarnations, monstres, objets, butin, chasses, recettes, puits, guerre),
/// couronnes.json (CrownsDef), rooms/ (les salles des chasses générées et du puits) et la carte de l'arène.
/// </summary>
public static class StandInContent
{
    public static readonly string Dir = Path.Combine(AppContext.BaseDirectory, "content");

    public static readonly ContentDefs Defs = ContentDefs.Parse(File.ReadAllText(Path.Combine(Dir, "content.json")));

    public static readonly List<RoomDef> Rooms = Load();

    public static readonly CrownsDef Crowns = CrownsDef.Parse(File.ReadAllText(Path.Combine(Dir, "couronnes.json")));

    public static readonly PuitsGenerator Puits = new(Defs.Puits!, Rooms, Defs);

    /// <summary>Les salles, validées comme le veut la bibliothèque partagée.</summary>
    private static List<RoomDef> Load()
    {
        var rooms = RoomDef.LoadAll(Path.Combine(Dir, "rooms")).ToList();
        var errors = rooms.SelectMany(r => r.Validate(Defs)).ToList();
        if (errors.Count > 0) throw new FormatException("Salles invalides : " + string.Join("; ", errors));
        return rooms;
    }
}
