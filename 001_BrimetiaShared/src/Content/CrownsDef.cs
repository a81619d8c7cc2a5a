/*
 * Loads the crown configuration from JSON and checks it against the rest of the game content.
 * Parse builds the record, and ProductionRules and RailRules supply defaults when a section is
 * absent. Crown and Zone look entries up, and Errors walks crowns, production buildings and rail
 * rules in turn, yielding one readable message per problem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brimetia.Shared.Content;

/// <summary>
/// Les couronnes, les règles de la ville productrice et celles des rails.
/// </summary>
public sealed record CrownsDef(
    [property: JsonPropertyName("crowns")] CrownDef[] Crowns,
    [property: JsonPropertyName("production")] ProductionDef? Production = null,
    [property: JsonPropertyName("rails")] RailDef? Rails = null)
{
    /// <summary>
    /// When the JSON has no production section, each read builds a fresh ProductionDef, so the
    /// defaults come from that type and nothing set on the result persists between calls.
    /// </summary>
    public ProductionDef ProductionRules => Production ?? new ProductionDef();

    public RailDef RailRules => Rails ?? new RailDef();

    /// <summary>
    /// Property names match regardless of case, and JSON comments and trailing commas are accepted;
    /// a document that deserializes to null, such as the literal null, raises FormatException.
    /// </summary>
    public static CrownsDef Parse(string json) =>
        JsonSerializer.Deserialize<CrownsDef>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        }) ?? throw new FormatException("couronnes.json vide");

    /// <summary>
    /// Returns the first crown with that number, or null when none matches.
    /// </summary>
    public CrownDef? Crown(int number) => Crowns.FirstOrDefault(c => c.Number == number);

    /// <summary>
    /// Searches the sub-zones of every crown in array order and returns the first with the given
    /// id, or null.
    /// </summary>
    public CrownZoneDef? Zone(string id) => Crowns.SelectMany(c => c.Zones).FirstOrDefault(z => z.Id == id);

    /// <summary>
    /// Lazy iterator: no check runs until the caller enumerates it, and an empty sequence means
    /// every check passed; monsters, recipes and items are resolved against the given content.
    /// </summary>
    public IEnumerable<string> Errors(ContentDefs content)
    {
        // Shared across all crowns, so a sub-zone id used twice is reported even when the two
        // copies sit in different crowns.
        var ids = new HashSet<string>();
        foreach (var c in Crowns)
        {
            if (c.Number < 1) yield return $"couronne {c.Number} : numéro invalide";
            if (c.Zones.Length == 0) yield return $"couronne {c.Number} : aucune sous-zone";
            foreach (var z in c.Zones)
            {
                if (!ids.Add(z.Id)) yield return $"sous-zone {z.Id} en double";
                if (z.Sector < 1 || z.Ring < 0) yield return $"sous-zone {z.Id} : secteur ou anneau invalide";
            }
            var danger = c.DangerRules;
            foreach (var monster in danger.Monsters)
                if (content.Monsters.All(x => x.Id != monster))
                    yield return $"couronne {c.Number} : monstre inconnu {monster}";
            if (danger.Monsters.Length == 0)
                yield return $"couronne {c.Number} : aucun monstre pour les dangers résiduels";
            // Both danger arrays need at least one entry; MaxAlive values may be zero, but every
            // Interval value must be strictly positive.
            if (danger.MaxAlive.Length == 0 || danger.Interval.Length == 0 ||
                danger.MaxAlive.Any(v => v < 0) || danger.Interval.Any(v => v <= 0))
                yield return $"couronne {c.Number} : dangers résiduels invalides";
            string? workshop = c.Workshop;
            // A workshop is valid only if some recipe names it; missing recipes count as an empty
            // list.
            if (workshop != null && (content.Recipes ?? []).All(r => r.Workshop != workshop))
                yield return $"couronne {c.Number} : aucune recette pour l'atelier {workshop}";
            string? fuel = c.Fuel;
            if (fuel != null && content.FindItem(fuel) == null)
                yield return $"couronne {c.Number} : combustible inconnu {fuel}";
        }
        var p = ProductionRules;
        var kinds = new HashSet<string>();
        foreach (var b in p.Buildings ?? [])
        {
            if (!kinds.Add(b.Id)) yield return $"bâtiment {b.Id} en double";
            if (b.On is not ("gisement" or "emplacement"))
                yield return $"bâtiment {b.Id} : emplacement inconnu {b.On}";
            if (b.Cost.Count == 0) yield return $"bâtiment {b.Id} : aucun coût";
            foreach (var (item, qty) in b.Cost)
                if (content.FindItem(item) == null || qty <= 0)
                    yield return $"bâtiment {b.Id} : coût invalide {item}";
            if (b.Rate < 0 || b.Storage < 0 || b.UpkeepPerDay < 0 || b.LifeHours < 0 ||
                b.Max < 1 || b.FuelPerHour < 0)
                yield return $"bâtiment {b.Id} : valeurs invalides";
            if (b.Replaces != null && (p.Buildings ?? []).All(x => x.Id != b.Replaces))
                yield return $"bâtiment {b.Id} : remplace un bâtiment inconnu {b.Replaces}";
        }
        if (content.FindItem(p.UpkeepItem) == null)
            yield return $"pièce d'entretien inconnue {p.UpkeepItem}";
        if (p.DecayDays <= 0) yield return "durée de dégradation invalide";
        var rails = RailRules;
        foreach (var (item, qty) in rails.Cost)
            if (content.FindItem(item) == null || qty <= 0)
                yield return $"rails : coût invalide {item}";
        // WreckShare is a fraction between 0 and 1 inclusive, so 0.5 passes and 1.2 fails.
        if (rails.SegmentHours < 0 || rails.LegHours <= 0 || rails.ConvoyCapacity < 1 ||
            rails.WreckHours <= 0 || rails.WreckShare is < 0 or > 1 || rails.ConvoyHp <= 0)
            yield return "rails : valeurs invalides";
        if (rails.Departures.Length == 0) yield return "rails : aucune règle de départ";
        foreach (var t in rails.Threats)
            if (t.Loss.Concat(t.Destroy).Any(v => v < 0 || v > 1) || t.LossShare is < 0 or > 1)
                yield return $"rails : menace invalide (couronne {t.Crown})";
        foreach (var (item, _) in rails.FrontValues)
            if (content.FindItem(item) == null)
                yield return $"rails : ressource inconnue pour le dépôt du front {item}";
        // These last checks span the whole list: at least one building must be a station, and if
        // any crown sets a fuel, some building must have a positive FuelPerHour.
        if ((p.Buildings ?? []).All(b => !b.Station)) yield return "aucune gare parmi les bâtiments";
        if (Crowns.Any(c => c.Fuel != null) && (p.Buildings ?? []).All(b => b.FuelPerHour <= 0))
            yield return "une couronne demande de l'énergie, mais aucun générateur";
    }
}
