namespace Brimetia.Shared.Tiled;

/// <summary>One tile layer, as raw GIDs. Gid 0 means "no tile here".</summary>
public sealed record TileLayer(string Name, uint[] Gids, bool Above);

/// <summary>Reference to an external .tsx tileset. No rendering, no file IO.</summary>
public sealed record TilesetRef(int FirstGid, string Name, string ImageFile, int Columns, int TileCount);
