namespace Brimetia.Client.Decor;
/// <summary>
/// Placement test in a zone, applied on top of the wall, mark and overlap checks in Place.
/// </summary>
public enum DecorSpot
{
	/// <summary>Le prop peut se poser n'importe où.</summary>
	Any,
	/// <summary>Sol libre sur une case de rayon autour du prop.</summary>
	Open,
	/// <summary>Sol libre sur deux cases de rayon autour du prop.</summary>
	Wide,
	/// <summary>Mur au-dessus, libre à gauche et à droite.</summary>
	AgainstWall,
}
