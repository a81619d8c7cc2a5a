using System.IO.Compression;
using System.Security.Cryptography;
using Brimetia.Shared.Client;
using Godot;

namespace Brimetia.Client;

/// <summary>
/// Mise à jour sur place de l'édition Windows : seuls les fichiers changés depuis le manifeste
/// installé sont téléchargés. Sans manifeste ou sans plan, le zip complet reste la réponse.
/// </summary>
public static class Updater
{
    /// <summary>Un fichier de l'édition, compressé en gzip : <c>Packed</c> octets sur le lien.</summary>
    public const string FilesPath = "api/client/windows/patch-files/";

    /// <summary>Le dossier du jeu : celui de l'exécutable, racine des chemins du manifeste.</summary>
    static string InstallDir => Path.GetDirectoryName(System.Environment.ProcessPath)!;

    /// <summary>Les données sous l'installation : le dossier des assemblies du jeu.</summary>
    static string ManifestFile => Path.Combine(Path.GetDirectoryName(typeof(Updater).Assembly.Location)!,
        PatchManifest.InstalledFileName);

    /// <summary>Null : pas de manifeste installé, pas de manifeste au serveur, ou un écart que
    /// seul le zip complet comble.</summary>
    public static async Task<PatchPlan?> PlanAsync(GameClient client)
    {
        if (!File.Exists(ManifestFile)) return null;
        var installed = PatchManifest.Parse(await File.ReadAllTextAsync(ManifestFile));
        if (installed == null) return null;
        var target = await client.GetPatchManifestAsync();
        return target == null ? null : PatchPlan.Compute(installed, target);
    }

    /// <summary>
    /// Le bouton télécharge les fichiers du plan, les vérifie tous, puis les met en place et garde
    /// le nouveau manifeste ; un second appui relance le jeu. Un échec ouvre le zip complet.
    /// </summary>
    public static void Offer(Button update, PatchPlan plan, Uri server, string fullZipUrl)
    {
        update.TooltipText = $"Télécharge {plan.Files.Count} fichier(s), {plan.DownloadBytes / 1024} Ko, et met le jeu à jour sur place.";
        bool done = false;
        update.Pressed += async () =>
        {
            if (done)
            {
                System.Diagnostics.Process.Start(System.Environment.ProcessPath!);
                update.GetTree().Quit();
                return;
            }
            update.Disabled = true;
            update.Text = "Mise à jour en cours…";
            try
            {
                await Apply(plan, server);
                done = true;
                update.Text = "Mise à jour installée : relancer le jeu";
            }
            catch (Exception x)
            {
                GD.PushWarning("Mise à jour sur place impossible : " + x.Message);
                update.Text = "Mise à jour impossible : téléchargement du zip complet";
                OS.ShellOpen(fullZipUrl);
            }
            update.Disabled = false;
        };
    }

    static async Task Apply(PatchPlan plan, Uri server)
    {
        using var http = new System.Net.Http.HttpClient { BaseAddress = server };
        // Everything is downloaded and checked before anything is written, so a failure leaves
        // the installation as it was.
        var files = new List<(PatchFile File, byte[] Bytes)>();
        foreach (var f in plan.Files)
        {
            if (!PatchPlan.IsSafePath(f.Path)) throw new InvalidDataException("chemin refusé : " + f.Path);
            var packed = await http.GetByteArrayAsync(FilesPath + f.Path + "?v=" + plan.Target.Code);
            using var output = new MemoryStream();
            using (var gzip = new GZipStream(new MemoryStream(packed), CompressionMode.Decompress))
                await gzip.CopyToAsync(output);
            var bytes = output.ToArray();
            if (bytes.Length != f.Size || !Convert.ToHexString(SHA256.HashData(bytes)).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("fichier altéré : " + f.Path);
            files.Add((f, bytes));
        }
        foreach (var (f, bytes) in files)
        {
            var path = Path.Combine(InstallDir, f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A running executable or a loaded library cannot be overwritten on Windows, but it
            // can be renamed: the old file steps aside and the new one takes its name.
            await File.WriteAllBytesAsync(path + ".new", bytes);
            if (File.Exists(path)) File.Move(path, path + ".old", true);
            File.Move(path + ".new", path);
        }
        await File.WriteAllTextAsync(ManifestFile, plan.Target.ToJson());
    }
}
