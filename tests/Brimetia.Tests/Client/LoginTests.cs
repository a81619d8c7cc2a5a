using Brimetia.ClientHost;
using Brimetia.Tests.Server;
using static Brimetia.Tests.Client.ClientFixture;

namespace Brimetia.Tests.Client;

/// <summary>The client's login screen (jobs 1-5) and leaving the world (26-29), on the host against the stand-in server.</summary>
[Collection(ClientCollection.Name)]
public sealed class LoginTests(ClientFixture fx)
{
    /// <summary>
    /// A null password with a code makes an account from before passwords, as the claim test needs.
    /// </summary>
    private string Account(string? password = ServerFixture.Password, string? code = null)
    {
        var name = fx.Server.NewName();
        lock (fx.Stand.Sync) fx.Stand.Accounts.Add(name, password, code);
        return name;
    }

    private static void Type(string field, string text)
    {
        // "click" with a field's shown text focuses it, and a line starting with '>' types the
        // rest into it.
        Feed("click " + field);
        Feed(">" + text);
    }

    [Fact]
    public void Logging_in_with_the_form_enters_the_city()
    {
        var name = Account();
        // Only the name is given on the command line; the password is typed, then Enter sends the
        // form.
        fx.Start("--name", name);
        Type("mot de passe", ServerFixture.Password);
        Feed("Enter");
        Until(() => Shows("Corps : Pisteur"));
        Assert.Contains("La Cité · exemplaire 0", Host.Screen());
        Assert.NotNull(fx.PlayerOf(name));
    }

    [Fact]
    public void Registering_with_the_form_creates_the_account_and_enters()
    {
        var name = fx.Server.NewName();
        fx.Start();
        Feed("click Créer un compte");
        Type("3 à 24", name);
        Type("nouveau mot de passe", ServerFixture.Password);
        Type("le même", ServerFixture.Password);
        Feed("click Créer le compte");
        // Both the server's player and the HUD line are required, so the account was created and
        // the session entered the world.
        Until(() => fx.PlayerOf(name) is not null && Shows("Corps : Pisteur"));
    }

    [Fact]
    public void An_account_from_before_passwords_is_sent_to_the_code_form_and_claimed_there()
    {
        var name = Account(null, "QWERT-YUIOP");
        // --login signs in at once; the server's refusal of this account sends the screen to the
        // code form.
        fx.Start("--name", name, "--password", "nouveau-mdp", "--login");
        Until(() => Shows("[Valider le code]"));
        Assert.Contains("Ce compte date d'avant les mots de passe", Host.Screen());
        Type("ABCDE", "QWERT-YUIOP");
        // The new password comes from --password; only its repeat is typed, in the field labelled
        // "le même".
        Type("le même", "nouveau-mdp");
        Feed("click Valider le code");
        Until(() => fx.PlayerOf(name) is not null);
        // The server now holds the new password for this account.
        lock (fx.Stand.Sync) Assert.Equal("nouveau-mdp", fx.Stand.Accounts.ByName(name)!.Password);
    }

    [Fact]
    public void The_form_checks_name_password_confirmation_code_and_address_before_asking_the_server()
    {
        fx.Start("--name", "ab", "--server", "ftp://jeu");
        Assert.Contains("Connexion non chiffrée", Host.Screen());
        Feed("click Se connecter");
        // Each check holds right after one click and its frame, so it is done on the client before
        // any request.
        Assert.Contains("Nom : 3 à 24 caractères", Host.Screen());
        Type("ab", "cdef");
        Feed("click Se connecter");
        Assert.Contains("Saisis ton mot de passe.", Host.Screen());
        Type("mot de passe", "x");
        Feed("click Se connecter");
        Assert.Contains("Adresse du serveur : par exemple", Host.Screen());

        Feed("click Créer un compte");
        Type("ab", "cdef");
        Type("nouveau mot de passe", "court");
        Feed("click Créer le compte");
        Assert.Contains("Mot de passe : 8 caractères au moins.", Host.Screen());
        Type("nouveau mot de passe", "court");
        Type("le même", "autre");
        Feed("click Créer le compte");
        Assert.Contains("Les deux mots de passe sont différents.", Host.Screen());

        Feed("click J'ai un code");
        Type("ab", "cdef");
        Type("nouveau mot de passe", ServerFixture.Password);
        Type("le même", ServerFixture.Password);
        Feed("click Valider le code");
        Assert.Contains("Saisis le code donné par l'équipe.", Host.Screen());
        Feed("click ftp");
        foreach (var _ in "ftp://jeu") Feed("Backspace");
        Feed(">jeu.example");
        Assert.DoesNotContain("Connexion non chiffrée", Host.Screen());
    }

    [Fact]
    public void A_refusal_from_the_server_is_shown_as_it_is_and_the_button_comes_back()
    {
        var name = Account();
        fx.Start("--name", name, "--password", "pas-le-bon", "--login");
        // The server's message shows as sent, and the sign-in button is back and no longer
        // disabled.
        Until(() => Shows("Nom ou mot de passe inconnu.") && Shows("[Se connecter]") && !Shows("(disabled)"));
        Assert.Null(fx.PlayerOf(name));
    }

    [Fact]
    public void Changing_account_closes_the_session_and_shows_the_login_screen_without_an_error()
    {
        var p = fx.InCity();
        Feed("click Changer de compte");
        Until(() => Shows("[Se connecter]") && fx.PlayerOf(p.Account.Name) is null);
        Assert.DoesNotContain("Connexion au jeu", Host.Screen());
        // Changing account leaves the server's player marked Gone, not just hidden from the city.
        lock (fx.Stand.Sync) Assert.True(p.Gone);
    }

    [Fact]
    public void A_lost_connection_brings_back_the_login_screen_with_the_reason()
    {
        var p = fx.InCity();
        // The reason string travels in the disconnect's payload and shows in brackets on the login
        // screen.
        lock (fx.Stand.Sync) p.Peer.Disconnect(fx.World.Message(w => w.Put("Serveur redémarré.")));
        Until(() => Shows("Connexion au jeu perdue (Serveur redémarré.). Reconnecte-toi."));
        Assert.Contains("[Se connecter]", Host.Screen());
    }

    [Fact]
    public void A_connection_that_never_comes_up_is_shown_as_refused()
    {
        // A second fixture whose World is stopped; the client, started directly on the host, must
        // end on ConnectionFailed within 12 s.
        using var silent = new ServerFixture();
        silent.Server.World.Stop();
        Host.Start("--server", silent.Url, "--name", "muet", "--password", ServerFixture.Password, "--auto");
        Until(() => Shows("Connexion au jeu refusée : ConnectionFailed"), 12);
    }

    [Fact]
    public void On_Windows_a_newer_release_is_announced_in_the_corner()
    {
        File.WriteAllText(Path.Combine(fx.Server.ReleaseDir, "release.json"), """{"code":8,"name":"0.8"}""");
        File.WriteAllText(Path.Combine(fx.Server.ReleaseDir, "chaosward-windows.zip"), "zip");
        Directory.CreateDirectory(Path.Combine(fx.Server.ReleaseDir, "windows"));
        File.WriteAllText(Path.Combine(fx.Server.ReleaseDir, "windows", "jeu.pck"), "contenu");
        // The host reports Windows only while this variable is set; finally clears it so later
        // tests see the default.
        Environment.SetEnvironmentVariable("GODOT_STANDIN_OS_NAME", "Windows");
        try
        {
            fx.InCity();
            Until(() => Shows("version de développement · 0.8 disponible"));
        }
        finally { Environment.SetEnvironmentVariable("GODOT_STANDIN_OS_NAME", null); }
    }

    [Fact]
    public void The_server_the_name_and_the_volume_are_kept_for_the_next_start()
    {
        var p = fx.InCity();
        // One click lowers the volume from 100 % to 60 %.
        Feed("click Son : 100 %");
        // The restart gives neither server nor name, so both must come from the saved settings, as
        // the volume does.
        Host.Start("--password", ServerFixture.Password, "--login");
        Until(() => Shows("[Son : 60 %]") && fx.PlayerOf(p.Account.Name) is not null);
        // The settings file must not hold the password.
        Assert.DoesNotContain(ServerFixture.Password, File.ReadAllText(Path.Combine(fx.UserDir, "settings.cfg")));
    }
}
