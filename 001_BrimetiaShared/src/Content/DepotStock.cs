namespace Brimetia.Shared.Content;

/// <summary>
/// L'état d'un dépôt d'équipe : ce qui est <b>immédiatement</b>
/// utilisable au champ. Addition pure, sans effet, pour que la règle de la
/// croissance (ce qui entre dans le dépôt participe aussitôt) soit prouvée hors
/// du tour et du store.
/// </summary>
public sealed record DepotStock(double Materials = 0, double Parts = 0, double Cells = 0)
{
	/// <summary>Vrai si l'une des trois matières satisfait <paramref name="test"/> —
	/// c'est la garde de <c>faire construire</c>.</summary>
	public bool Any(System.Func<double, bool> test) =>
		test(Materials) || test(Parts) || test(Cells);
}
