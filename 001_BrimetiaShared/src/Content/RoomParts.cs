/*
 * Immutable records for room pieces: side connectors, positioned clue text, named point routes and
 * monster marks.
 */
namespace Brimetia.Shared.Content;

public sealed record RoomConnector(string Id, string Side, int At, int Width);
public sealed record RoomClue(int[] At, string Text);
public sealed record RoomRoute(string Name, int[][] Points, string[]? Wakes = null, string[]? Asleep = null, string? First = null);
public sealed record RoomMonster(string Mark, int[] At);
