namespace Brimetia.Shared.Sim;

/// <summary>Habillage d'une carte en grille : graine du tirage, thème de décor (clé de DecorThemes.All),
/// seuils des raccords et zones d'ambiance. Pure data, carried in the map JSON (see <see cref="MapData.Parse"/>).</summary>
public sealed record MapDressing(int Seed, string Theme, DressingThreshold[]? Seuils, DressingZone[]? Zones);
