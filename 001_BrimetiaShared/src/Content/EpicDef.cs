namespace Brimetia.Shared.Content;

/// <summary>
/// La bataille épique : une rafale d'arènes indépendantes, gagnée au
/// premier camp à <see cref="WinsNeeded"/> arènes remportées (deux sur trois par
/// défaut). Un <b>objectif commun</b> par camp (noyau endommagé puis centrale),
/// un <b>élite</b> d'arène partagé qui muscle l'IA de tout le camp, et — la règle
/// que le produit a choisie — une <b>reprise contre l'adversité</b> : une arène
/// où le camp sort <em>battu</em> par l'objectif reste rejouable.
///
/// <para>Tout est une donnée ici, validable, gardée par test. Les marqueurs de
/// configuration, eux, vivent sur la carte : un minimum de 2, un objectif par
/// camp, des élites surnuméraires non atteignables (ils ne sont jamais requis
/// pour gagner) — voir la documentation carte.</para>
/// </summary>
public sealed record EpicDef(
	string[]? Maps = null,
	int WinsNeeded = 2,
	int Capacity = 12,
	double RoundMinutes = 30,
	double PauseSeconds = 20,
	int Nodes = 5,
	float NodeHp = 3000,
	float HeartHp = 12000,
	int Elites = 3,
	float EliteHpMultiplier = 4)
{
	/// <summary>Les arènes termes de l'épopée : des cartes guerrières neutres, sans
	/// sol ni météo liés à un biome, ce qui qualifie le réglage aux
	/// <em>cartes neutres</em> promises.</summary>
	public string[] ArenaMaps => Maps ?? ["arene-epique-1", "arene-epique-2", "arene-epique-3"];

	/// <summary>
	/// Errors are yielded one at a time as they are found, so an empty sequence means the settings
	/// pass.
	/// </summary>
	public System.Collections.Generic.IEnumerable<string> Errors()
	{
		if (ArenaMaps.Length < 1 || System.Linq.Enumerable.Any(ArenaMaps, string.IsNullOrWhiteSpace))
			yield return "bataille épique : cartes manquantes";
		// A WinsNeeded above the arena count could never be reached; with the three default maps,
		// 2 means two out of three.
		if (WinsNeeded < 1 || WinsNeeded > ArenaMaps.Length)
			yield return "bataille épique : victoires demandées hors de [1, nombre d'arènes]";
		if (Capacity < 1)
			yield return "bataille épique : au moins une place par arène";
		// A zero pause is allowed, but a round must last some time.
		if (RoundMinutes <= 0 || PauseSeconds < 0)
			yield return "bataille épique : durée de manche invalide";
		if (Nodes < 1 || NodeHp <= 0 || HeartHp <= 0)
			yield return "bataille épique : objectifs invalides";
		// Zero elites is valid, because elites are never required to win.
		if (Elites < 0 || EliteHpMultiplier <= 0)
			yield return "bataille épique : élites invalides";
	}
}
