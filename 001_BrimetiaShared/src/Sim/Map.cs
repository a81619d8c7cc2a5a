/*
 * Loads a Tiled JSON map into an immutable TiledMap. Parse checks the size, gathers tileset
 * references, then walks the layers: the collision tile layer becomes the Solid grid, other tile
 * layers become TileLayer entries, and objects of the interaction group become MapObject records
 * in tile units. ReadData decodes the cells of each tile layer, whether stored as a JSON array or
 * as base64 with optional zlib or gzip, and ReadProps flattens custom properties to strings.
 */
using System.IO.Compression;
using System.Numerics;
using System.Text.Json;
using Brimetia.Shared.Tiled;

namespace Brimetia.Shared.Sim;

/// <summary>Un objet de carte (calque d'interaction Tiled).</summary>
public sealed record MapObject(int Id, string Type, string Name, Vector2 Center, Vector2 Size,
    IReadOnlyDictionary<string, string> Props)
{
    public string? Prop(string key) => Props.TryGetValue(key, out var v) ? v : null;
    /// <summary>
    /// Edges are inclusive, and both the point and the box are in tile units, so a zero-size object
    /// contains only its exact center.
    /// </summary>
    public bool Contains(Vector2 p) => MathF.Abs(p.X - Center.X) <= Size.X / 2f
                                       && MathF.Abs(p.Y - Center.Y) <= Size.Y / 2f;
}

/// <summary>
/// Carte Tiled (JSON) : calques de tuiles + collisions + objets. Doit être identique côté serveur (collisions) et client (rendu).
/// </summary>
public sealed class TiledMap
{
    public const string CollisionLayer = "collisions";
    public const string InteractionLayer = "interactions";

    public int Width { get; private init; }
    public int Height { get; private init; }
    public int TileSize { get; private init; }
    public IReadOnlyDictionary<string, string> Properties { get; private init; } = new Dictionary<string, string>();
    public IReadOnlyList<TileLayer> Layers { get; private init; } = Array.Empty<TileLayer>();
    public IReadOnlyList<TilesetRef> Tilesets { get; private init; } = Array.Empty<TilesetRef>();
    public IReadOnlyList<MapObject> Objects { get; private init; } = Array.Empty<MapObject>();
    /// <summary>
    /// Holds one flag per cell, w*h long; when the map has no collision layer every flag is false,
    /// so nothing blocks.
    /// </summary>
    public bool[] Solid { get; private init; } = Array.Empty<bool>();

    public string? Property(string key) => Properties.TryGetValue(key, out var v) ? v : null;

    /// <summary>Contenu au format JSON de carte ?</summary>
    public static bool Looks(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("layers", out _);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static TiledMap Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var w = root.GetProperty("width").GetInt32();
        var h = root.GetProperty("height").GetInt32();
        var tile = root.GetProperty("tilewidth").GetInt32();
        // Both dimensions must lie in 1..320, so a 320×320 map passes and one 321 wide throws;
        // only tilewidth is read, so tiles are treated as square.
        if (w <= 0 || h <= 0 || w > 320 || h > 320) throw new FormatException($"Taille de carte invalide : {w}×{h}");
        if (tile <= 0) throw new FormatException("Taille de tuile invalide");

        var tilesets = new List<TilesetRef>();
        if (root.TryGetProperty("tilesets", out var tsRef))
            foreach (var t in tsRef.EnumerateArray())
            {
                // Backslashes become slashes before the file name is taken, so an image path like
                // ..\art\tiles.png keeps only tiles.png; a missing columns defaults to 1 and a
                // missing tilecount to 0.
                var image = t.TryGetProperty("image", out var im) ? im.GetString() ?? "" : "";
                tilesets.Add(new TilesetRef(
                    t.GetProperty("firstgid").GetInt32(),
                    t.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : "",
                    Path.GetFileName(image.Replace('\\', '/')),
                    t.TryGetProperty("columns", out var cl) ? cl.GetInt32() : 1,
                    t.TryGetProperty("tilecount", out var tc) ? tc.GetInt32() : 0));
            }

        var layers = new List<TileLayer>();
        var objects = new List<MapObject>();
        bool[]? solid = null;
        foreach (var layer in root.GetProperty("layers").EnumerateArray())
        {
            var type = layer.GetProperty("type").GetString() ?? "";
            var name = layer.TryGetProperty("name", out var nn) ? nn.GetString() ?? "" : "";
            // Any layer that is neither a tile layer nor the interactions object group is skipped,
            // other object groups included.
            if (type == "tilelayer")
            {
                var data = ReadData(layer, w * h);
                // The collision layer stays out of Layers, and any nonzero tile counts as solid;
                // if several layers carry this name, the last one wins.
                if (name == CollisionLayer) solid = data.Select(g => g != 0).ToArray();
                else
                {
                    var props = ReadProps(layer);
                    // The layer is marked as drawn on top only when its dessus property reads
                    // exactly true, which a boolean true also gives through ReadProps.
                    layers.Add(new TileLayer(name, data, props.TryGetValue("dessus", out var d) && d == "true"));
                }
            }
            else if (type == "objectgroup" && name == InteractionLayer)
            {
                foreach (var o in layer.GetProperty("objects").EnumerateArray())
                {
                    var px = o.GetProperty("x").GetSingle();
                    var py = o.GetProperty("y").GetSingle();
                    float ww = o.TryGetProperty("width", out var ow) ? ow.GetSingle() : 0;
                    float hh = o.TryGetProperty("height", out var oh) ? oh.GetSingle() : 0;
                    // "class" (Tiled 1.9+) où "type" selon les versions
                    var objectType = o.TryGetProperty("class", out var cl2) && cl2.GetString() is { Length: > 0 } cls
                        ? cls
                        : o.TryGetProperty("type", out var ty) ? ty.GetString() ?? "" : "";
                    // Tiled gives the top-left corner in pixels, so half the size is added and the
                    // result divided by tile: x=32, y=64, 32×16 with tile 32 gives center (1.5,
                    // 2.25) and size (1, 0.5).
                    objects.Add(new MapObject(o.GetProperty("id").GetInt32(), objectType,
                        o.TryGetProperty("name", out var on) ? on.GetString() ?? "" : "",
                        new Vector2(px + ww / 2f, py + hh / 2f) / tile, new Vector2(ww, hh) / tile,
                        ReadProps(o)));
                }
            }
        }

        return new TiledMap
        {
            Width = w, Height = h, TileSize = tile,
            Properties = ReadProps(root), Layers = layers, Tilesets = tilesets, Objects = objects,
            Solid = solid ?? new bool[w * h],
        };
    }

    private static Dictionary<string, string> ReadProps(JsonElement e)
    {
        var d = new Dictionary<string, string>();
        // A missing or non-array properties entry gives an empty dictionary, entries without a
        // name or value are skipped, and a repeated name keeps its last value.
        if (!e.TryGetProperty("properties", out var arr) || arr.ValueKind != JsonValueKind.Array) return d;
        foreach (var p in arr.EnumerateArray())
        {
            if (!p.TryGetProperty("name", out var n) || !p.TryGetProperty("value", out var v)) continue;
            // Non-string values keep their JSON text, so a number property 3 becomes "3".
            d[n.GetString() ?? ""] = v.ValueKind switch
            {
                JsonValueKind.String => v.GetString() ?? "",
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => v.GetRawText(),
            };
        }
        return d;
    }

    private static uint[] ReadData(JsonElement layer, int count)
    {
        var data = layer.GetProperty("data");
        uint[] result;
        if (data.ValueKind == JsonValueKind.Array)
        {
            result = data.EnumerateArray().Select(v => v.GetUInt32()).ToArray();
        }
        else
        {
            var raw = Convert.FromBase64String(data.GetString() ?? "");
            var comp = layer.TryGetProperty("compression", out var c) ? c.GetString() ?? "" : "";
            if (comp is "zlib" or "gzip")
            {
                using var input = new MemoryStream(raw);
                using Stream z = comp == "zlib"
                    ? new ZLibStream(input, CompressionMode.Decompress)
                    : new GZipStream(input, CompressionMode.Decompress);
                using var output = new MemoryStream();
                z.CopyTo(output);
                raw = output.ToArray();
            }
            else if (comp.Length > 0) throw new FormatException("Compression de calque non gérée : " + comp);
            // Each cell takes four bytes read with BitConverter, and bytes left over past a
            // multiple of four are dropped.
            result = new uint[raw.Length / 4];
            for (var i = 0; i < result.Length; i++) result[i] = BitConverter.ToUInt32(raw, i * 4);
        }
        // The length check runs on both the array and base64 forms before the flip bits are
        // cleared; 0x80000005, for example, later becomes tile 5.
        if (result.Length != count)
            throw new FormatException($"Calque de {result.Length} cases, attendu {count}");
        // On retire les 3 bits de rotation : une tuile = un seul identifiant
        for (var i = 0; i < result.Length; i++) result[i] &= 0x1FFFFFFF;
        return result;
    }
}
