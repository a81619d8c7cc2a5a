/*
 * Drives the client's screens. It reads command-line user arguments and builds a login,
 * registration or code-claim form in code. When the form is submitted, it creates a GameClient,
 * runs the chosen account call, connects, and replaces the form with a WorldView. State shared
 * between screens lives in fields: the current screen, the world view, the client, the UDP host
 * and a logout flag. When the client raises Disconnected, the world is freed and the form returns
 * with a message. A version label always sits in a corner, and an update offer is checked from
 * both the form and the world menu.
 */
using Brimetia.Shared.Client;
using Brimetia.Shared.Net;
using Godot;

namespace Brimetia.Client;

public partial class Main : Node
{
    /// <summary>
    /// Read and written through Godot's ConfigFile under the "net" section, keys "server" and
    /// "name"; the password is never written here.
    /// </summary>
    const string SettingsPath = "user://settings.cfg";

    /// <summary>
    /// Replaced by the parsed address's UdpHost on each submit; EnterWorld passes it to
    /// ConnectAsync.
    /// </summary>
    string _host = "127.0.0.1";
    /// <summary>
    /// Disposed and recreated on every submit, so only the newest client's Disconnected reaches
    /// OnDisconnected through this field.
    /// </summary>
    GameClient? _client;
    Control? _screen;
    WorldView? _world;
    Theme? _theme;
    Label? _versionLabel;
    /// <summary>
    /// Set when the world asks to log out, so the Disconnected that follows brings back the form
    /// without an error message; OnDisconnected resets it.
    /// </summary>
    bool _loggingOut;
    /// <summary>
    /// Keys are stored without their leading dashes: "--name bob --auto" gives name=bob and
    /// auto=true, because a key followed by another key, or by nothing, gets "true".
    /// </summary>
    readonly Dictionary<string, string> _args = new();

    enum LoginMode
    {
        Login,
        Register,
        Claim,
    }

    public override void _Ready()
    {
        _theme = new Theme { DefaultFontSize = 22 };
        AddChild(new Sfx()); // tout au long du jeu : connexion comprise
        AddVersionLabel();
        // A word not starting with "--" is only used as the value of the key before it; a repeated
        // key keeps its last value.
        for (int i = 0; i < OS.GetCmdlineUserArgs().Length; i++)
        {
            var key = OS.GetCmdlineUserArgs()[i];
            if (key.StartsWith("--"))
                _args[key[2..]] = i + 1 < OS.GetCmdlineUserArgs().Length && !OS.GetCmdlineUserArgs()[i + 1].StartsWith("--")
                    ? OS.GetCmdlineUserArgs()[i + 1] : "true";
        }
        // The delay is parsed with the invariant culture, so "2.5" means two and a half seconds
        // whatever the machine's locale.
        if (_args.TryGetValue("quit-after", out var seconds)
            && double.TryParse(seconds, System.Globalization.CultureInfo.InvariantCulture, out var t))
            GetTree().CreateTimer(t).Timeout += () =>
            {
                // Captures : CI (screenshot) et vérif visuelle en local.
                if (_args.TryGetValue("screenshot", out var path))
                    GetViewport().GetTexture().GetImage().SavePng(path);
                // Quits after the optional screenshot, which is taken from the viewport when the
                // timer fires.
                GetTree().Quit();
            };
        ShowLogin();
    }

    /// <summary>
    /// In this mode the first plain login form presses its own button, and a 401 on login can lead
    /// to registration.
    /// </summary>
    bool Auto => _args.ContainsKey("auto"); // mode bot/CI

    public override void _ExitTree()
    {
        _client?.Dispose();
    }

    /// <summary>
    /// Rebuilds the whole form on each call; switching mode or showing an error calls it again
    /// instead of editing the current screen. The settings file is reloaded each time, and
    /// command-line values win over saved ones.
    /// </summary>
    void ShowLogin(string? error = null, LoginMode mode = LoginMode.Login)
    {
        var cfg = new ConfigFile();
        cfg.Load(SettingsPath);
        var box = NewScreen("Chaosward", "Brimetia, la cité éternelle au milieu du Chaos");
        var server = new LineEdit
        {
            Text = _args.GetValueOrDefault("server") ?? (string)cfg.GetValue("net", "server", "127.0.0.1:8080"),
            PlaceholderText = "jeu.example ou adresse:port",
        };
        var name = new LineEdit
        {
            Text = _args.GetValueOrDefault("name") ?? (string)cfg.GetValue("net", "name", ""),
            PlaceholderText = "3 à 24 caractères (lettres, chiffres, - ou _)",
        };
        var code = new LineEdit { PlaceholderText = "ABCDE-FGHJK" };
        var password = new LineEdit
        {
            Text = _args.GetValueOrDefault("password") ?? "",
            Secret = true,
            PlaceholderText = mode == LoginMode.Login ? "mot de passe" : "nouveau mot de passe (8 caractères au moins)",
        };
        var confirm = new LineEdit { Secret = true, PlaceholderText = "le même mot de passe" };
        var status = Note(error ?? "", new Color(1, 0.6f, 0.6f));
        // With no error, the status line stays hidden until SetStatus writes to it.
        status.Visible = error != null;
        var button = new Button
        {
            Text = mode switch
            {
                LoginMode.Register => "Créer le compte",
                LoginMode.Claim => "Valider le code",
                _ => "Se connecter",
            },
        };
        box.AddChild(Labeled("Serveur", server));
        box.AddChild(Labeled("Nom", name));
        if (mode == LoginMode.Claim)
            box.AddChild(Labeled("Code", code));
        box.AddChild(Labeled("Mot de passe", password));
        if (mode != LoginMode.Login)
            box.AddChild(Labeled("Confirmer", confirm));
        // The explanatory note only appears on a claim form opened without an error; when an error
        // is passed, the status line carries the message instead.
        if (mode == LoginMode.Claim && error == null)
            box.AddChild(Note("Compte d'avant les mots de passe, ou mot de passe oublié : "
                + "demande un code à l'équipe. Il ne sert qu'une fois.", new Color(0.75f, 0.75f, 0.85f)));
        // Tenter une vraie connexion à un serveur non chiffré enverrait le mot de passe en clair ;
        // on le dit plutôt que de le refuser.
        var clear = Note("Connexion non chiffrée avec cette adresse : "
            + "choisis un mot de passe propre à Brimetia.", new Color(1, 0.85f, 0.5f));
        // The warning shows whenever the text does not parse to an encrypted address, including
        // text that does not parse at all.
        void OnServerEdited(string text) => clear.Visible = !(ServerAddress.Parse(text)?.Encrypted ?? false);
        OnServerEdited(server.Text);
        server.TextChanged += OnServerEdited;
        box.AddChild(clear);
        box.AddChild(status);
        box.AddChild(button);
        var links = new HBoxContainer();
        links.AddThemeConstantOverride("separation", 16);
        if (mode != LoginMode.Login)
            LinkTo("J'ai déjà un compte", LoginMode.Login);
        if (mode != LoginMode.Register)
            LinkTo("Créer un compte", LoginMode.Register);
        if (mode != LoginMode.Claim)
            LinkTo("J'ai un code", LoginMode.Claim);
        box.AddChild(links);

        // Checks run in order and stop at the first failure: name, then password rules and
        // confirmation outside login mode, then an empty password, then an empty code in claim
        // mode. In login mode the password is only checked for emptiness.
        button.Pressed += async () =>
        {
            var accountName = name.Text.Trim();
            var pass = password.Text;
            if (!AccountRules.ValidName(accountName))
            {
                SetStatus("Nom : 3 à 24 caractères (lettres, chiffres, - ou _).");
                return;
            }
            if (mode != LoginMode.Login && !AccountRules.ValidPassword(pass))
            {
                SetStatus("Mot de passe : 8 caractères au moins.");
                return;
            }
            if (mode != LoginMode.Login && pass != confirm.Text)
            {
                SetStatus("Les deux mots de passe sont différents.");
                return;
            }
            if (pass.Length == 0)
            {
                SetStatus("Saisis ton mot de passe.");
                return;
            }
            if (mode == LoginMode.Claim && code.Text.Trim().Length == 0)
            {
                SetStatus("Saisis le code donné par l'équipe.");
                return;
            }
            // Disabled while the attempt runs; each failure path below enables it again, while
            // success replaces the screen.
            button.Disabled = true;
            Sfx.Play("ui_click");
            SetStatus("Connexion…");
            try
            {
                if (ServerAddress.Parse(server.Text) is not { } target)
                {
                    SetStatus("Adresse du serveur : par exemple jeu.example, ou 203.0.113.10:8080.");
                    button.Disabled = false;
                    return;
                }
                _host = target.UdpHost;
                // Saved as soon as the address parses and before any network call, so a failed
                // login still remembers the server and name.
                cfg.SetValue("net", "server", server.Text.Trim());
                cfg.SetValue("net", "name", accountName);
                cfg.Save(SettingsPath);
                // Any previous client is disposed before the new one is wired to OnDisconnected.
                _client?.Dispose();
                _client = new GameClient(target.Http.ToString());
                _client.Disconnected += OnDisconnected;
                switch (mode)
                {
                    case LoginMode.Claim:
                        await _client.ClaimAsync(accountName, code.Text.Trim(), pass);
                        break;
                    case LoginMode.Register:
                        await _client.RegisterAsync(accountName, pass);
                        break;
                    default:
                        // For the CI bot, a 401 on login in auto mode, with a password given on
                        // the command line, registers the account with that password; other
                        // failures go to the outer handlers.
                        try
                        {
                            await _client.LoginAsync(accountName, pass);
                        }
                        catch (AccountRefused r) when (r.Status == 401 && Auto
                                                       && _args.ContainsKey("password"))
                        {
                            // Bot de CI : premier passage avec le mot de passe imposé,
                            // il crée le compte s'il n'existe pas encore.
                            await _client.RegisterAsync(accountName, pass);
                        }
                        break;
                }
                // Connection errors from EnterWorld also land in the handlers below.
                await EnterWorld();
            }
            catch (AccountRefused r) when (r.Status == 403 && mode == LoginMode.Login)
            {
                // Un compte d'avant les mots de passe : on y entre avec un code.
                ShowLogin("Ce compte date d'avant les mots de passe : "
                          + "saisis le code donné par l'équipe et choisis ton mot de passe.",
                    LoginMode.Claim);
            }
            catch (Exception ex)
            {
                // AccountRefused messages are shown as they are, and others get a prefix. A 403 on
                // plain login is caught earlier and reopens the form in claim mode.
                SetStatus(ex is AccountRefused ? ex.Message : "Échec : " + ex.Message);
                button.Disabled = false;
            }
        };
        // In register and claim modes, Enter in the password field does nothing because the
        // confirmation comes next; Enter in the confirmation always submits.
        password.TextSubmitted += _ => { if (mode == LoginMode.Login) button.EmitSignal(Button.SignalName.Pressed); };
        confirm.TextSubmitted += _ => button.EmitSignal(Button.SignalName.Pressed);
        // Only the first plain login form without an error presses itself, so a failed automatic
        // login stops at the form instead of retrying. The deferred call runs after the handlers
        // above are attached.
        if ((Auto || _args.ContainsKey("login")) && error == null && mode == LoginMode.Login)
            button.CallDeferred(GodotObject.MethodName.EmitSignal, Button.SignalName.Pressed);

        // Not awaited. Before the first submit _client is still null, so the check returns at
        // once; after a disconnect the previous client is still held and is used for the lookup.
        OfferUpdateAsync(box);

        void SetStatus(string text)
        {
            status.Text = text;
            // An empty text hides the line.
            status.Visible = text.Length > 0;
        }

        void LinkTo(string text, LoginMode target)
        {
            var link = new LinkButton { Text = text, Underline = LinkButton.UnderlineMode.OnHover };
            link.Pressed += () =>
            {
                Sfx.Play("ui_click");
                // Each link rebuilds the form in its target mode, with no error.
                ShowLogin(null, target);
            };
            links.AddChild(link);
        }
    }

    /// <summary>Une ligne de texte pour l'écran de connexion.</summary>
    static Label Note(string text, Color color)
    {
        // Wraps long text at word boundaries in a smaller 16-point font.
        var label = new Label
        {
            Text = text,
            Modulate = color,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        label.AddThemeFontSizeOverride("font_size", 16);
        return label;
    }

    async Task EnterWorld()
    {
        // Without a client there is nothing to connect, so the form is shown again.
        if (_client == null) { ShowLogin(); return; }
        await _client.ConnectAsync(_host);
        StartGame();
    }

    /// <summary>Le code de build de ce jeu-ci (le point du numéro de version), 0 s'il ne peut pas l'être.</summary>
    static int OwnVersionCode()
        => int.TryParse(((string)ProjectSettings.GetSetting("application/config/version", "")).Split('.').Last(), out var code) ? code : 0;

    /// <summary>La version en coin d'écran, en permanence : repérer un poste obsolète d'un coup d'œil.</summary>
    void AddVersionLabel()
    {
        // Layer 100 draws the label above the form and the world view, which are added straight to
        // this node; MouseFilter Ignore lets clicks pass through.
        var layer = new CanvasLayer { Layer = 100 };
        AddChild(layer);
        _versionLabel = new Label
        {
            Text = OwnVersionText(),
            Modulate = new Color(1, 1, 1, 0.5f),
            HorizontalAlignment = HorizontalAlignment.Right,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _versionLabel.AddThemeFontSizeOverride("font_size", 13);
        _versionLabel.AddThemeColorOverride("font_outline_color", Colors.Black);
        _versionLabel.AddThemeConstantOverride("outline_size", 3);
        _versionLabel.SetAnchorsPreset(Control.LayoutPreset.BottomRight);
        _versionLabel.GrowHorizontal = Control.GrowDirection.Begin;
        _versionLabel.GrowVertical = Control.GrowDirection.Begin;
        // With bottom-right anchors these offsets give a box 492 wide and 20 tall, 8 px from the
        // right edge and 4 from the bottom; the Begin growth lets longer text extend left and up.
        _versionLabel.OffsetLeft = -500; _versionLabel.OffsetTop = -24;
        _versionLabel.OffsetRight = -8; _versionLabel.OffsetBottom = -4;
        _versionLabel.VerticalAlignment = VerticalAlignment.Bottom;
        layer.AddChild(_versionLabel);
    }

    static string OwnVersionText()
    {
        var code = OwnVersionCode();
        // A version "1.2.37" gives code 37 and the text "v1.2.37"; an empty or non-numeric last
        // part gives 0 and the development text.
        return code > 0 ? "v" + (string)ProjectSettings.GetSetting("application/config/version", "") : "version de développement";
    }

    /// <summary>
    /// Signale une version plus récente que celle qui tourne, avec de quoi l'installer :
    /// un bouton dans le conteneur donné et le coin d'écran (repérable d'un coup d'œil).
    /// </summary>
    async Task OfferUpdateAsync(VBoxContainer box)
    {
        // Only Android and Windows are looked up; other platforms return before any request.
        var platform = OS.GetName() switch { "Android" => "android", "Windows" => "windows", _ => null };
        var own = OwnVersionCode();
        if (platform == null || _client == null) return;
        var release = await _client.GetReleaseAsync(platform);
        // Offered only when the release code is strictly greater than the build's own; a
        // development build (0) counts any positive code as newer.
        if (release == null || release.Code <= own) return;
        if (_versionLabel != null && GodotObject.IsInstanceValid(_versionLabel))
        {
            _versionLabel.Text = OwnVersionText() + " · " + release.Name + " disponible";
            _versionLabel.Modulate = new Color(0.7f, 1f, 0.75f, 0.8f);
        }
        // A Windows development build gets only the corner label, not a button.
        if (platform == "windows" && own == 0) return;
        // The awaits let the screen be replaced in the meantime, so the container is checked again
        // after each await before anything is added.
        if (!GodotObject.IsInstanceValid(box)) return;  // la connexion a abouti entre-temps
        var update = new Button
        {
            Text = own == 0
                ? "Installer la version officielle " + release.Name
                : "Mettre à jour : version " + release.Name + " disponible",
            TooltipText = platform == "windows"
                ? "Télécharge le zip : remplacer ce dossier du jeu par celui du nouveau zip."
                : "",
            Modulate = new Color(0.7f, 1f, 0.75f),
        };
        var serverUrl = _client.DownloadUrl(platform, release);
        PatchPlan? plan;
        // On Windows, a plan from Updater.PlanAsync hands the button to Updater.Offer; otherwise
        // the button opens the download URL through the system.
        if (platform == "windows" && (plan = await Updater.PlanAsync(_client)) != null)
        {
            if (!GodotObject.IsInstanceValid(box)) return;
            Updater.Offer(update, plan, _client.ServerAddress, serverUrl);
            box.AddChild(update);
        }
        else
        {
            if (!GodotObject.IsInstanceValid(box)) return;
            update.Pressed += () => OS.ShellOpen(serverUrl);
            box.AddChild(update);
        }
    }

    void StartGame()
    {
        ClearScreen();
        _world?.QueueFree();
        // Any previous world view is freed first; _client and _theme are expected to be set by the
        // time a connection succeeds.
        _world = new WorldView(_client!, _theme!);
        _world.LogoutRequested += () =>
        {
            // The flag is set before Leave, so a Disconnected raised from here is treated as a
            // logout.
            _loggingOut = true;
            _client?.Leave();
            _client?.LogoutAsync(); // fire and forget
        };
        AddChild(_world);
        // The update check runs again, this time adding its button to the world's menu.
        OfferUpdateAsync(_world.Menu);
    }

    void OnDisconnected(string reason)
    {
        // The world view exists as soon as ConnectAsync returns; only a Welcome (a map) tells a lost
        // game from a refused connection.
        var inGame = _client?.Map != null;
        // The world view is dropped in every case, since the form replaces it.
        _world?.QueueFree();
        _world = null;
        // No message after a logout, "lost" when a map had arrived, and "refused" otherwise.
        var message = _loggingOut ? null
            : inGame ? "Connexion au jeu perdue (" + reason + "). Reconnecte-toi."
            : "Connexion au jeu refusée : " + reason;
        _loggingOut = false;
        ShowLogin(message);
    }

    /// <summary>
    /// Clears the previous screen, then builds a full-screen panel with a centred 560-px column, a
    /// title and a subtitle; the caller fills the returned column.
    /// </summary>
    VBoxContainer NewScreen(string title, string subtitle)
    {
        ClearScreen();
        var root = new PanelContainer { Theme = _theme };
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        var center = new CenterContainer();
        root.AddChild(center);
        var box = new VBoxContainer { CustomMinimumSize = new Vector2(560, 0) };
        box.AddThemeConstantOverride("separation", 12);
        center.AddChild(box);
        box.AddChild(new Label { Text = title, ThemeTypeVariation = "HeaderLarge" });
        box.AddChild(new Label { Text = subtitle, Modulate = new Color(0.75f, 0.75f, 0.85f) });
        _screen = root;
        AddChild(root);
        return box;
    }

    void ClearScreen()
    {
        // QueueFree frees the old screen at the end of the frame, so it may still exist briefly.
        _screen?.QueueFree();
        _screen = null;
    }

    static Control Labeled(string label, Control field)
    {
        var row = new HBoxContainer();
        row.AddChild(new Label { Text = label, CustomMinimumSize = new Vector2(160, 0) });
        // The field takes the width left after the fixed 160-px label.
        field.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(field);
        return row;
    }
}
