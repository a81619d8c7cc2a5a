using System.Text.Json;

namespace Brimetia.Shared.Client;

/// <summary>Un fichier de l'édition, par <b>chemin genre dossier</b> : c'est le
/// format même de la matière (cartes, prefabs, shaders, scripts C#), pas un patch binaire.</summary>
public sealed record PatchFile(string Path, string Sha256, long Size, long Packed);

/// <summary>L'<b>empreinte</b> d'une édition : deux positions comparées entre
/// elles disent quoi télécharger, et rien d'autre ne touche l'installation.
/// Le serveur ne fabrique RIEN de plus à cet instant : relire l'arbre en place suffit.</summary>
public sealed record PatchManifest(int Code, string Name, int Format, PatchFile[] Files)
{
	/// <summary>Le format reconnu. Un manifeste d'un autre format n'est pas « périmé », il
	/// est hors de portée : l'installeur se tait, il ne devine pas.</summary>
	public const int SupportedFormat = 1;

	/// <summary>Le nom du manifeste conservé, <b>dans les données</b>, sous l'installation :
	/// sans lui il n'y a plus de position de départ pour calculer l'écart suivant.</summary>
	public const string InstalledFileName = "update-manifest.json";

	/// <summary>
	/// Web defaults use camelCase names and read property names case-insensitively, so ToJson
	/// output parses back through Parse.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

	/// <summary>Lit un manifeste ; <c>null</c> s'il est illisible.</summary>
	public static PatchManifest? Parse(string json)
	{
		// Only malformed JSON is turned into null here; the literal "null" also deserializes to
		// null.
		try { return JsonSerializer.Deserialize<PatchManifest>(json, Json); }
		catch (JsonException) { return null; }
	}

	public string ToJson() => JsonSerializer.Serialize(this, Json);
}

/// <summary>Le <b>contrat</b> entre les deux bouts du lien : rien que donnée,
/// facturable à plus d'un pilote.</summary>
public sealed class PatchPlan
{
	/// <summary>Au-delà, le réseau a pris le relais de l'intérêt du lien : c'est
	/// l'installeur complet qui passe, sans commentaire.</summary>
	public const double MaxShareOfFull = 0.8;

	public required PatchManifest Target { get; init; }
	public required IReadOnlyList<PatchFile> Files { get; init; }

	/// <summary>Ce qui passera sur le lien, copie du socle exclue.</summary>
	public long DownloadBytes => Files.Sum(f => f.Packed);

	/// <summary>
	/// Ce qui manque pour passer de <paramref name="installed"/> à <paramref name="target"/> :
	/// un fichier absent ou d'empreinte différente. <c>null</c> quand il n'y a RIEN à comparer
	/// (pas de manifeste installé, format inconnu, le trou n'est pas celui qu'on croit, ou le
	/// lien coûte plus cher que le lot) : l'installeur complet reste la seule réponse — une
	/// édition n'est jamais un progrès RÉDUIT.
	/// </summary>
	public static PatchPlan? Compute(PatchManifest installed, PatchManifest target)
	{
		// An empty or missing target file list gives no plan, so the full installer is used.
		if (target.Format != PatchManifest.SupportedFormat || target.Files is not { Length: > 0 }) return null;
		// Un manifeste n'arrive pas toujours de confiance : un chemin qui sort de l'arbre, une
		// somme malformée, une taille négative, et l'installeur n'a RIEN à comparer d'honnête.
		if (target.Files.Any(f => !IsSafePath(f.Path) || !IsSha256(f.Sha256) || f.Size < 0 || f.Packed < 0)) return null;
		// Paths match case-insensitively, and a path listed twice keeps its last hash.
		var have = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		// A missing installed file list counts as nothing installed, so every target file ends up
		// in the plan.
		foreach (var f in installed.Files ?? []) have[f.Path] = f.Sha256;
		var changed = target.Files
			.Where(f => !have.TryGetValue(f.Path, out var sha) || !string.Equals(sha, f.Sha256, StringComparison.OrdinalIgnoreCase))
			.ToList();
		var plan = new PatchPlan { Target = target, Files = changed };
		// The full size counts every target file, including unchanged ones.
		var full = target.Files.Sum(f => f.Packed);
		// Example: with 1000 packed bytes in total, the limit is 800. Exactly 800 changed bytes
		// still yields a plan, while 801 returns null.
		return plan.DownloadBytes > full * MaxShareOfFull ? null : plan;
	}

	/// <summary>Un chemin tient sur l'arbre d'installation : relatif, sans remonter d'un cran
	/// ni emprunter une lettre de lecteur ou une deuxième racine.</summary>
	public static bool IsSafePath(string path) =>
		!string.IsNullOrWhiteSpace(path)
			&& !path.StartsWith('/')
			&& !path.Contains('\\')
			&& !path.Contains(':')
			&& path.Split('/').All(part => part.Length > 0 && part is not "." and not "..");

	/// <summary>
	/// Upper- and lower-case hex are both accepted, matching the case-insensitive hash comparison
	/// above.
	/// </summary>
	public static bool IsSha256(string? sha) =>
		sha is { Length: 64 } && sha.All(Uri.IsHexDigit);
}
