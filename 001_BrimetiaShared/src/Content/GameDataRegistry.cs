/*
 * Builds an in-memory catalog of room situations and spells from two JSON strings, then hands out
 * rooms by id or at random and random sets of distinct spells. LoadAsync is the only way to create
 * an instance. It parses both lists, rejects either one if it is null or empty, and indexes the
 * rooms by id before constructing the registry.
 */
using System.Text.Json;
using Brimetia.Shared.Core;
using Brimetia.Shared.Data;

namespace Brimetia.Shared.Content;

public sealed record RoomGroup(string Name, RoomMonster[] Monsters);

public sealed record RoomSituation(string Id, string Decision, RoomGroup[] Groups);

public sealed class GameDataRegistry
{
    private readonly Dictionary<string, RoomSituation> _roomById;
    private readonly List<RoomSituation> _rooms;
    private readonly List<SpellDefinition> _spells;

    private GameDataRegistry(
        Dictionary<string, RoomSituation> roomById,
        List<RoomSituation> rooms,
        List<SpellDefinition> spells)
    {
        _roomById = roomById;
        _rooms = rooms;
        _spells = spells;
    }

    public IReadOnlyList<RoomSituation> Rooms => _rooms;

    public IReadOnlyList<SpellDefinition> Spells => _spells;

    public static async Task<GameDataRegistry> LoadAsync(string responsesDataJson, string spellsDataJson)
    {
        var rooms = await LoadRoomsAsync(responsesDataJson);
        var spells = await LoadSpellsAsync(spellsDataJson);

        var roomById = new Dictionary<string, RoomSituation>(StringComparer.OrdinalIgnoreCase);
        foreach (var room in rooms)
        {
            // Uses indexer assignment rather than Add, so a duplicate id (compared ignoring case)
            // overwrites the earlier entry instead of throwing; the last one wins here, while
            // _rooms keeps both.
            roomById[room.Id] = room;
        }

        return new GameDataRegistry(roomById, rooms, spells);
    }

    public RoomSituation GetRoomById(string id)
    {
        if (_roomById.TryGetValue(id, out var room))
        {
            return room;
        }

        // Unknown ids fall back to the first loaded room; loading guarantees at least one room, so
        // this index is in range.
        return _rooms[0];
    }

    public RoomSituation GetRandomSituation()
    {
        if (_rooms.Count == 0)
        {
            throw new InvalidOperationException("No room situations were loaded from room_responses.json.");
        }

        var index = CustomRandom.NextInt(0, _rooms.Count - 1);
        return _rooms[index];
    }

    public List<SpellDefinition> GeneratePlayableSpells(int requestedSpellCount)
    {
        if (_spells.Count == 0)
        {
            throw new InvalidOperationException("No spell definitions were loaded from spells_data.json.");
        }

        // Because of the clamp, zero or a negative request yields one spell, and asking for 10
        // when 4 are defined yields all 4.
        var spellCount = Math.Clamp(requestedSpellCount, 1, _spells.Count);
        var selections = new List<SpellDefinition>(spellCount);
        var usedIndexes = new HashSet<int>();

        while (selections.Count < spellCount)
        {
            var index = CustomRandom.NextInt(0, _spells.Count - 1);
            // HashSet.Add returns false for an index already drawn, so the loop draws again and
            // the result never repeats a definition.
            if (!usedIndexes.Add(index))
            {
                continue;
            }

            selections.Add(_spells[index]);
        }

        return selections;
    }

    private static async Task<List<RoomSituation>> LoadRoomsAsync(string roomResponsesJson)
    {
        var loaded = JsonSerializer.Deserialize<List<RoomSituation>>(roomResponsesJson);
        // Deserialize returns null for a JSON null literal; both that and an empty array are
        // rejected so callers can index into the list.
        if (loaded is null || loaded.Count == 0)
        {
            throw new InvalidOperationException("room_responses.json could not be loaded or is empty.");
        }

        return loaded;
    }

    private static async Task<List<SpellDefinition>> LoadSpellsAsync(string spellsDataJson)
    {
        var loaded = JsonSerializer.Deserialize<List<SpellDefinition>>(spellsDataJson);
        if (loaded is null || loaded.Count == 0)
        {
            throw new InvalidOperationException("spells_data.json could not be loaded or is empty.");
        }

        return loaded;
    }
}
