/*
 * This part of the world view builds the city HUD and reacts to server messages: placement, own
 * death, notices, speech, dialogue and stage choices. It also runs scripted test sessions.
 * OnPlaced is the reset point: it clears the per-place caches, closes every open panel and swaps
 * the HUD for hunts or the city. It also re-arms the scripted actions that ReadTestArgs loaded
 * while the city HUD was built. AutoMove walks the head of _route each time it is called, and
 * OnPlaced drops that step once its target is gone from the new map. Timed text (toast, banner,
 * bubbles) is measured against _clock.
 */
using System.Collections.Generic;
using System.Linq;
using Brimetia.Shared.Client;
using Brimetia.Shared.Net;
using Brimetia.Shared.Sim;
using Godot;
using static Godot.Control;

namespace Brimetia.Client;

/// <summary>La vue du monde : interpolation entre les snapshots, rendu pixel art, caméra, interface et saisie.</summary>
public partial class WorldView : Node2D
{
    private readonly GameClient _client;
    private readonly Theme _theme;
    private Camera2D _camera;
    private FxNode _aboveLayer;
    private Lighting _lighting;
    private FxNode _markers;
    private TiledRenderer _tiled;
    private Decor.HuntDecorView _huntDecor;
    private Control _hudRoot;
    private Control _huntHud;
    private Control _cityHud;
    private FxControl _overlay;
    private TouchControls _touch;
    private SupportButton _healButton;
    private SupportButton _guardButton;
    private SupportButton _powerButton;
    private Label _info;
    private Label _help;
    private Label _objective;
    private bool _isTouch;
    private Label _place;
    private Label _body;
    private Godot.ProgressBar _hp;
    private const EntityKind NpcKind = (EntityKind)200;
    private const float InteractReach = 2.2f;
    private Label _toast;
    private Label _banner;
    private Button _action;
    private Button _talk;
    private DialoguePanel _dialogue;
    private ChatBox _chat;
    private BodyPanel _bodies;
    private HuntBoardPanel _hunts;
    private StageChoicePanel _stage;
    private InventoryPanel _furniture;
    private WorkshopPanel _workshop;
    private InventoryPanel _reward;
    private InventoryScreen _inventory;
    /// <summary>
    /// The map object within reach. While it is set, the action button interacts with it; otherwise
    /// the button builds.
    /// </summary>
    private Brimetia.Shared.Sim.MapObject _near;
    /// <summary>
    /// Deadlines on the _clock timeline. ShowToast sets this one to _clock plus the seconds it is
    /// given.
    /// </summary>
    private double _toastUntil;
    private double _bannerUntil;
    private const double FadeSeconds = 0.6;
    /// <summary>
    /// Held from OnOwnDeath until the next OnPlaced, which shows its summary as a 12-second toast
    /// and then clears it.
    /// </summary>
    private DeathReport _death;
    /// <summary>
    /// Scripted test actions filled by ReadTestArgs. Each one is null or false when its argument is
    /// absent.
    /// </summary>
    private string _sayOnArrival;
    private string _autoHunt;
    private string _autoStage;
    private double? _autoRecall;
    private bool _autoInventory;
    /// <summary>
    /// Throttle for AutoMove. Open dialogue advances at most every 0.8 s, and interactions happen
    /// at most every 1.5 s.
    /// </summary>
    private double _nextAuto;
    private bool _testRun;
    public const float Px = 16f;
    public const float Zoom = 2.25f;
    private CrownMapPanel _crownMap;
    private Vector2 _ownPx;
    private double _clock;
    private const float SpriteScale = 2f;
    private DungeonTiles _tiles;
    private FxNode _mapLayer;
    private MapData _mapDrawn;
    public VBoxContainer Menu { get; private set; }
    /// <summary>
    /// False until a welcome message has arrived.
    /// </summary>
    private bool InHunt => _client.Welcome?.InHunt ?? false;
    /// <summary>
    /// True while the chat is typing, dialogue is open, or any listed panel field is non-null.
    /// AutoMove, OpenInventory and AutoOpenInventory all hold off while it is true.
    /// </summary>
    private bool Busy => _chat.Typing || _dialogue.Open || _bodies != null || _hunts != null || _furniture != null || _workshop != null || _reward != null || _inventory != null;
    private EntityKind _ownKind;
    private SpriteSheet _heroIdle, _heroWalk, _melee, _fast, _ranged, _guardian, _wolf, _stalker, _stalkerJump, _alpha, _matriarch, _rescueIdle, _rescueWalk, _spiritIdle, _spiritWalk, _golem;
    /// <summary>
    /// Set by OnOwnDeath to the current _clock, together with the on-screen position in
    /// _ownDeathPx. OnPlaced clears it.
    /// </summary>
    private double? _ownDiedAt;
    private Vector2 _ownDeathPx;
    private const double DeathFade = 0.6;
    /// <summary>Le corps qui vient de se former : poussière, puis apparition.</summary>
    private SpriteSheet _spawnSmoke;
    /// <summary>
    /// OnPlaced sets this back to false on every placement.
    /// </summary>
    private bool _seenFirstSnapshot;
    private const double SpawnHidden = 0.25;
    private ProjectileSprite _arrow, _etherMissile, _chaosMissile;
    private FxSheet _arrowHit, _etherCast, _etherImpact, _chaosImpact;
    private double _nextStep;
    private TargetPriority? _lastPriority;
    private const double StepInterval = 0.34;
    private const double HealBurst = 0.7;
    private const double RegenSparkle = 0.9;
    private FxNode _lootGlow;
    private const float LootTapRadius = 22f;
    private Button _pickupButton;
    private PuitsLandingPanel _landing;
    private int? _nearestLoot;
    private const double LootBounce = 0.45;
    /// <summary>L'étage en cours, et si son escalier est déjà passé à l'écran.</summary>
    private (int Floor, bool Seen) _stairsSeen;
    private (int Id, System.Numerics.Vector2 At, string Name, string Rarity)? _lastPicked;
    private FxNode _recallGlow;
    private const double RecallFloodLead = 0.8;
    private const double RecallArrivalFade = 1.0;
    private const double RecallDoneTimeout = 2.5;
    private FxNode _recallFlood;
    private ShaderMaterial _recallFloodMaterial;
    private FxControl _recallBar;
    private double? _recallAt;
    private double _recallSeconds;
    private double? _recallCancelAt;
    private float _recallCancelProgress, _recallCancelRadius;
    private double? _recallDoneAt;
    private double? _recallArrivedAt;
    private bool _recallLanding;
    private bool _recallFloodSounded;
    private const float FloodCell = 2f;
    private const double FloodStart = 0.85;
    private const double FloodFullBefore = 0.35;
    private const double FloodFade = 0.8;
    private const float SlowMotion = 0.4f;
    private FxNode _stageGlow;
    private FxNode _stageFlood;
    private ShaderMaterial _floodMaterial;
    private double? _stageAt;
    private Vector2 _stageCenter;
    private double _stageSeconds;
    private double? _stagePanelAt;
    private bool _floodSounded, _peakSounded;
    /// <summary>
    /// The shader draws the world as square cells of size cell. For each cell centre, edge is the
    /// wavy radius minus its distance from center, so edge is positive inside the front. Nine
    /// ripple lobes move with time, with amplitude min(radius*0.015, 3). Coverage climbs from 0 at
    /// the front to 1 over band = radius*0.4+10, scaled by fade. A 4x4 Bayer threshold then decides
    /// which cells light. With radius 100 the band is 50, so a cell 25 px inside gets cover 0.5 and
    /// 8 of the 16 thresholds pass. A rim of 1.5 cells at the front stays opaque while fade ≥ 0.5
    /// and radius ≥ 1.
    /// </summary>
    private const string FloodShader = """
        shader_type canvas_item;
        uniform vec2 center;
        uniform float radius = 0.0;
        uniform float fade = 1.0;
        uniform float cell = 2.0;
        uniform float time = 0.0;
        uniform vec3 edge_col = vec3(1.0, 0.8, 0.4);
        uniform vec3 core_col = vec3(1.0, 0.97, 0.88);
        uniform vec3 rim_col = vec3(1.0, 0.92, 0.6);
        varying vec2 world;

        void vertex() { world = VERTEX; }

        float bayer(vec2 p) {
            float m[16] = float[16](0.0, 8.0, 2.0, 10.0, 12.0, 4.0, 14.0, 6.0, 3.0, 11.0, 1.0, 9.0, 15.0, 7.0, 13.0, 5.0);
            ivec2 q = ivec2(mod(p, 4.0));
            return (m[q.x + q.y * 4] + 0.5) / 16.0;
        }

        void fragment() {
            vec2 c = floor(world / cell);
            vec2 p = (c + 0.5) * cell;
            float d = length(p - center);
            // Bord légèrement ondulant, pour que le front ne soit pas un cercle parfait.
            float a = atan(p.y - center.y, p.x - center.x);
            float edge = radius + sin(a * 9.0 + time * 6.0) * min(radius * 0.015, 3.0) - d;
            float band = radius * 0.4 + 10.0;
            float cover = clamp(edge / band, 0.0, 1.0) * fade;
            float on = step(bayer(c), cover);
            vec3 col = mix(edge_col, core_col, clamp(edge / (band * 1.5), 0.0, 1.0));
            float rim = step(0.0, edge) * step(edge, cell * 1.5) * step(0.5, fade) * step(1.0, radius);
            COLOR = vec4(mix(col, rim_col, rim), max(on * 0.95, rim));
        }
        """;
    private PanelContainer _warPanel;
    private Label _warTitle, _warTrend, _warArenas;
    private WarGauge _warGauge;
    private WarFrontMsg _warShown;
    private (int Id, EntityKind Kind, Vector2 At)? _nearBuild;
    private const float BuildReach = 2.2f;

    /// <summary>
    /// A route step is "type" or "type=value". Split with a limit of 2 keeps any further '=' inside
    /// the value. The step matches the first object of that Type whose "cible" or "pnj" property,
    /// or whose Name, equals the value; a bare type matches any object of that type. For example,
    /// "pnj=Varka" finds a pnj object named Varka or whose pnj property is Varka. It returns null
    /// when the route is empty or no map is loaded.
    /// </summary>
    private Brimetia.Shared.Sim.MapObject RouteTarget()
    {
        if (_route.Count == 0 || _client.Map is not { } map) return null;
        var parts = _route.Peek().Split('=', 2);
        return map.Objects.FirstOrDefault(o => o.Type == parts[0] &&
            (parts.Length == 1 || o.Prop("cible") == parts[1] || o.Prop("pnj") == parts[1] || o.Name == parts[1]));
    }

    private System.Numerics.Vector2 AutoMove()
    {
        // During a test run, an open dialogue is advanced every 0.8 s, even while Busy would stop
        // movement below.
        if (_testRun && _dialogue.Open && _clock >= _nextAuto)
        {
            _nextAuto = _clock + 0.8;
            _dialogue.Advance();
        }
        // No movement while there is no route step, the view is busy, there is no mover or map, or
        // the step's target is not on this map.
        if (_route.Count == 0 || Busy || _client.Mover is null || _client.Map is not { } map || RouteTarget() is not { } target) return System.Numerics.Vector2.Zero;
        var from = _client.Mover.Position;
        // Within 1.6 units of the target centre the player stops and interacts, throttled to once
        // every 1.5 s.
        if (System.Numerics.Vector2.Distance(from, target.Center) < 1.6f)
        {
            if (_clock >= _nextAuto)
            {
                _nextAuto = _clock + 1.5;
                _client.Interact(target.Id);
                // Doors, portals and well stairs stay at the head of the queue and are retried.
                // OnPlaced dequeues them once the new map no longer holds a matching target.
                if (target.Type is not ("porte" or "portail-chasse" or "portail-piece" or "portail-secours" or "escalier-puits"))
                    _route.Dequeue();
            }
            return System.Numerics.Vector2.Zero;
        }
        // PathDirection may find no path; the player then stands still.
        return map.PathDirection(from, target.Center) ?? System.Numerics.Vector2.Zero;
    }

    /// <summary>
    /// Le parcours scripté des essais, lu comme Main lit ses arguments (« --clé valeur ») :
    /// --route "porte,pnj=Varka,passage=ville" (étapes séparées par des virgules), --say "texte",
    /// --hunt id, --stage boss|coffre, --recall secondes, --inventory. Il suffit de l'un d'eux
    /// pour faire un essai.
    /// </summary>
    private void ReadTestArgs()
    {
        // Each "--key" takes the next argument as its value, or "true" when the next argument is
        // another key or there is none. A repeated key keeps its last value. For example,
        // ["--recall", "5", "--inventory"] gives recall "5" and inventory "true".
        var args = OS.GetCmdlineUserArgs();
        var found = new Dictionary<string, string>();
        for (int i = 0; i < args.Length; i++)
            if (args[i].StartsWith("--"))
                found[args[i][2..]] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[i + 1] : "true";
        if (found.TryGetValue("route", out var route))
            foreach (var step in route.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
                _route.Enqueue(step);
        _sayOnArrival = found.GetValueOrDefault("say");
        _autoHunt = found.GetValueOrDefault("hunt");
        _autoStage = found.GetValueOrDefault("stage");
        // Parsed with the invariant culture, so "2.5" means two and a half seconds. An unparseable
        // value leaves _autoRecall null.
        if (found.TryGetValue("recall", out var recall)
            && double.TryParse(recall, System.Globalization.CultureInfo.InvariantCulture, out var seconds))
            _autoRecall = seconds;
        _autoInventory = found.ContainsKey("inventory");
        // Any recognised key marks a test run, even one whose value failed to parse.
        _testRun = new[] { "route", "say", "hunt", "stage", "recall", "inventory" }.Any(found.ContainsKey);
    }

    private static bool IsPlayerKind(EntityKind k) => BodyKinds.IsBody(k) || k is EntityKind.RescueBody or EntityKind.Spirit;

    /// <summary>
    /// Gives a map object a negative id below -1000; object 7 gets -1007.
    /// </summary>
    private static int NpcId(Brimetia.Shared.Sim.MapObject o) => -1000 - o.Id;

    private void BuildCityHud(Control root)
    {
        _cityHud = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _cityHud.SetAnchorsPreset(LayoutPreset.FullRect);
        root.AddChild(_cityHud);
        // The overlay is moved to index 0 among root's children, so it draws behind every other
        // HUD control.
        _overlay = new FxControl { MouseFilter = MouseFilterEnum.Ignore, Drawer = DrawOverlay };
        _overlay.SetAnchorsPreset(LayoutPreset.FullRect);
        root.AddChild(_overlay);
        root.MoveChild(_overlay, 0);
        // OffsetRight -284 ends the left column before the top-right menu, which starts at -260
        // with a minimum width of 244.
        var left = new VBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            AnchorRight = 1,
            OffsetLeft = Px,
            OffsetTop = 12,
            OffsetRight = -284,
        };
        _place = new Label { Modulate = new Color(1f, 0.92f, 0.7f) };
        _place.AddThemeColorOverride("font_outline_color", Colors.Black);
        _place.AddThemeConstantOverride("outline_size", 5);
        left.AddChild(_place);
        _body = new Label { Modulate = new Color(0.8f, 0.88f, 1f) };
        _body.AddThemeFontSizeOverride("font_size", 17);
        _body.AddThemeColorOverride("font_outline_color", Colors.Black);
        _body.AddThemeConstantOverride("outline_size", 4);
        left.AddChild(_body);
        _cityHud.AddChild(left);
        BuildWarPanel(_cityHud);
        var menu = new VBoxContainer();
        menu.SetAnchorsPreset(LayoutPreset.TopRight);
        menu.Position = new Vector2(-260, 12);
        menu.CustomMinimumSize = new Vector2(244, 0);
        var logout = new Button { Text = "Changer de compte", FocusMode = FocusModeEnum.None };
        logout.Pressed += () => { Sfx.Play("ui_click"); LogoutRequested?.Invoke(); };
        menu.AddChild(logout);
        var sound = new Button { Text = SoundLabel(Sfx.Volume), FocusMode = FocusModeEnum.None };
        // Each press steps to the next volume level, relabels the button and plays a click at the
        // new volume.
        sound.Pressed += () =>
        {
            Sfx.Volume = Sfx.NextVolume(Sfx.Volume);
            sound.Text = SoundLabel(Sfx.Volume);
            Sfx.Play("ui_select");
        };
        menu.AddChild(sound);
        menu.AddChild(InventoryButton());
        menu.AddChild(MapButton());
        _cityHud.AddChild(menu);
        Menu = menu;
        _banner = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Modulate = new Color(1f, 0.92f, 0.7f),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _banner.AddThemeFontSizeOverride("font_size", 34);
        _banner.AddThemeColorOverride("font_outline_color", Colors.Black);
        _banner.AddThemeConstantOverride("outline_size", 8);
        _banner.SetAnchorsPreset(LayoutPreset.CenterTop);
        _banner.Position = new Vector2(-400, 120);
        _banner.Size = new Vector2(800, 0);
        root.AddChild(_banner);
        _toast = new Label
        {
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            HorizontalAlignment = HorizontalAlignment.Center,
            Modulate = new Color(1f, 0.8f, 0.65f),
            Visible = false,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _toast.AddThemeColorOverride("font_outline_color", Colors.Black);
        _toast.AddThemeConstantOverride("outline_size", 5);
        _toast.SetAnchorsPreset(LayoutPreset.CenterTop);
        _toast.Position = new Vector2(-380, 176);
        _toast.Size = new Vector2(760, 0);
        root.AddChild(_toast);
        _chat = new ChatBox();
        _chat.Submitted += text => _client.Say(text);
        root.AddChild(_chat);
        _action = new Button { Visible = false, CustomMinimumSize = new Vector2(260, 72), FocusMode = FocusModeEnum.None };
        _action.SetAnchorsPreset(LayoutPreset.BottomRight);
        _action.GrowHorizontal = GrowDirection.Begin;
        _action.OffsetLeft = -290;
        _action.OffsetTop = -110;
        _action.OffsetRight = -30;
        _action.OffsetBottom = -38;
        // One button serves two uses: interacting with _near when something is in reach, otherwise
        // building.
        _action.Pressed += () =>
        {
            if (_near is not null) Interact();
            else Build();
        };
        root.AddChild(_action);
        // Only visible on touch screens.
        _talk = new Button { Text = "Parler", Visible = _isTouch, CustomMinimumSize = new Vector2(140, 56), FocusMode = FocusModeEnum.None };
        _talk.SetAnchorsPreset(LayoutPreset.BottomRight);
        _talk.Position = new Vector2(-170, -190);
        _talk.Pressed += () => _chat.OpenInput();
        root.AddChild(_talk);
        ReadTestArgs();
        _dialogue = new DialoguePanel();
        // A token of 0 finishes the dialogue without reporting anything to the server.
        _dialogue.Finished += token => { if (token != 0) _client.DialogueDone(token); };
        _dialogue.Chose += (token, option) => _client.ChooseDialogue(token, option);
        root.AddChild(_dialogue);
    }

    /// <summary>
    /// Volumes at or below 0.001 count as muted; otherwise the label shows a rounded percentage, so
    /// 0.75 gives "Son : 75 %".
    /// </summary>
    private static string SoundLabel(float volume) => volume <= 0.001f ? "Son : coupé" : $"Son : {Mathf.RoundToInt(volume * 100)} %";

    /// <summary>Un avis bref, affiché quelques secondes.</summary>
    private void ShowToast(string text, double seconds, Color? color = null)
    {
        _toast.Text = text;
        // The default colour is the same one the toast starts with in BuildCityHud.
        _toast.Modulate = color ?? new Color(1f, 0.8f, 0.65f);
        _toastUntil = _clock + seconds;
        _toast.Visible = true;
    }

    private void OnPlaced(WelcomeMsg w)
    {
        // Every per-place cache and open panel is dropped, because entity ids and objects from the
        // previous place no longer apply.
        _motion.Clear();
        _lastSeen.Clear();
        _dying.Clear();
        _hurtAt.Clear();
        _attackFacing.Clear();
        _spawnedAt.Clear();
        _effects.Clear();
        _floating.Clear();
        _bubbles.Clear();
        _seenFirstSnapshot = false;
        _ownDiedAt = null;
        ResetStageTransition();
        ResetPuits();
        _dialogue.Dismiss();
        _bodies?.QueueFree();
        _bodies = null;
        _hunts?.QueueFree();
        _hunts = null;
        _stage?.QueueFree();
        _stage = null;
        _furniture?.QueueFree();
        _furniture = null;
        _workshop?.QueueFree();
        _workshop = null;
        _reward?.QueueFree();
        _reward = null;
        _inventory?.QueueFree();
        _inventory = null;
        _chat.CloseInput();
        _fadeFrom = _clock;
        // A recall landing sets the fade start ten seconds before the clock's origin instead of
        // now.
        if (RecallLanding(w)) _fadeFrom = -10;
        _lighting?.QueueFree();
        _lighting = null;
        // Lighting is rebuilt only in hunts, and only when the map JSON parses; otherwise there is
        // no lighting node.
        if (w.InHunt && MapData.Parse(w.MapJson) is { } map)
        {
            _lighting = new Lighting(Px) { ZIndex = 1 };
            AddChild(_lighting);
            _lighting.SetMap(map);
        }
        _huntHud.Visible = w.InHunt;
        _cityHud.Visible = !w.InHunt;
        _touch.QueueRedraw();
        _help.Text = _isTouch ? ""
            : w.InHunt ? "ZQSD/WASD : se déplacer · 1, 2, 3 : artefacts à bouton · E ou Tab : cible suivante (E : passage, à côté) · Espace : ramasser · R : rentrer · I : inventaire · M : carte · Entrée : parler"
            : "ZQSD/WASD : se déplacer · E : utiliser, parler à un golem · Espace : réplique suivante · I : inventaire · M : carte · Entrée : parler (MAJUSCULES : crier) · Échap : fermer";
        _place.Text = PlaceLabel(w);
        _body.Text = w.Spirit ? "Esprit sans corps : choisis un corps au coffre à corps" : w.Rescue ? "Corps de secours" : "Corps : " + w.BodyName;
        _banner.Text = PlaceLabel(w);
        _bannerUntil = _clock + 3;
        Sfx.Play(w.InHunt ? "portal" : "stairs");
        // Completes a route step whose target vanished with the old place, such as a door just
        // passed.
        if (_route.Count > 0 && RouteTarget() is null) _route.Dequeue();
        // These timers are armed again on every placement, so the scripted line is said after each
        // arrival and recall fires in each hunt.
        if (_sayOnArrival is { } say) GetTree().CreateTimer(1, true).Timeout += () => _client.Say(say);
        if (w.InHunt && _autoRecall is { } recallAt) GetTree().CreateTimer(recallAt, true).Timeout += () => _client.Recall();
        if (_autoInventory) AutoOpenInventory();
        // A death received earlier is reported only once the new body is placed.
        if (_death is { } fallen)
        {
            ShowToast(DeathSummary(fallen), 12);
            _death = null;
        }
    }

    /// <summary>
    /// Only public places show their copy number.
    /// </summary>
    private static string PlaceLabel(WelcomeMsg w) => w.Place == PlaceKind.Public ? $"{w.PlaceName} · exemplaire {w.Copy}" : w.PlaceName;

    private void OnOwnDeath(DeathReport report)
    {
        _death = report;
        _ownDiedAt = _clock;
        _ownDeathPx = _ownPx;
        Sfx.Play("own_die");
    }

    /// <summary>
    /// With no destroyed items, the list reads "rien".
    /// </summary>
    private static string DeathSummary(DeathReport d) =>
        $"Corps perdu ({d.Cause}) · survie {d.SurvivedSeconds:F0} s · {d.Kills} monstres tués · {d.DamageDealt} dégâts infligés, {d.DamageTaken} reçus · " +
        $"détruit avec le corps : {(d.DestroyedItems.Length > 0 ? string.Join(", ", d.DestroyedItems) : "rien")}";

    /// <summary>Un service qui refuse une demande du joueur : la place le dit au lieu de l'ignorer.</summary>
    private void OnNotice(string text) => ShowToast(text, 6);

    private void OnSpeech(SpeechMsg m)
    {
        // An empty message shows its bubble for 3 s. Otherwise the bubble lasts 4 s plus one
        // second per 12 characters, so 24 characters give 6 s.
        _bubbles[m.EntityId] = (m.Text, m.Shout, _clock + (m.Text.Length == 0 ? 3 : 4 + m.Text.Length / 12.0));
        // Empty speech gets a bubble but no chat line.
        if (m.Text.Length == 0) return;
        var own = _client.Welcome?.YourEntityId == m.EntityId;
        var name = own ? "Toi" : _client.Names.GetValueOrDefault(m.EntityId, "Quelqu'un");
        _chat.Add(name, m.Text, m.Shout, own ? new Color(0.8f, 0.9f, 1f) : m.Shout ? new Color(1f, 0.75f, 0.6f) : Colors.White);
    }

    private void OnDialogue(DialogueMsg m) => _dialogue.Show(m);

    /// <summary>Le serveur propose un choix d'étape : le panneau s'ouvre, puis renvoie la décision.</summary>
    private void OnStageChoice(StageChoiceMsg m)
    {
        _stage?.QueueFree();
        Sfx.Play("chest_creak");
        _stage = new StageChoicePanel(m) { Theme = _theme };
        _stage.Decided += d => _client.DecideStage(d);
        var stage = _stage;
        // The field is cleared only if it still holds this panel, so an older panel leaving the
        // tree late cannot clear a newer one.
        stage.TreeExited += () => { if (_stage == stage) _stage = null; };
        _hudRoot.AddChild(_stage);
        RevealStagePanel(_stage);
        // The scripted choice comes after 2.5 s. "boss" picks FaceBoss and any
        // other value picks TakeChest.
        if (_autoStage is { } auto) GetTree().CreateTimer(2.5, true).Timeout += () =>
        {
            _client.DecideStage(auto == "boss" ? StageDecision.FaceBoss : StageDecision.TakeChest);
            _stage?.QueueFree();
        };
    }

    /// <summary>
    /// Each button is kept in _inventoryButtons while it is in the tree, so SyncSpiritUi can hide
    /// or show it later.
    /// </summary>
    private Button InventoryButton()
    {
        var button = new Button
        {
            Text = _isTouch ? "Sac" : "Inventaire (I)",
            FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(150, 48),
            TooltipText = "Voir le sac, le corps et ses artefacts montés (touche I).",
        };
        button.Pressed += OpenInventory;
        // L'esprit erre sans sac ni artefact : le bouton n'a pas lieu d'être.
        button.Visible = _client.Welcome?.Spirit != true;
        _inventoryButtons.Add(button);
        button.TreeExiting += () => _inventoryButtons.Remove(button);
        return button;
    }

    /// <summary>
    /// Retries every second while the view is busy. It stops once the busy state comes from the
    /// inventory itself.
    /// </summary>
    private void AutoOpenInventory() => GetTree().CreateTimer(1, true).Timeout += () =>
    {
        if (Busy) { if (_inventory is null) AutoOpenInventory(); return; }
        OpenInventory();
    };

    private void OpenInventory()
    {
        // Does nothing while busy, before any welcome, or for a spirit.
        if (Busy || _client.Welcome is not { Spirit: false } welcome) return;
        var look = welcome.Rescue ? Portrait.Look.Rescue : Portrait.Look.Body;
        var name = welcome.Rescue ? "Corps de secours" : welcome.BodyName;
        _inventory = new InventoryScreen(_client, _client.CurrentIncarnation, name, look, BodyKinds.TemplateOf(_ownKind)) { Theme = _theme };
        // Clearing the field on close lets Busy turn false again.
        _inventory.Closed += () => _inventory = null;
        _hudRoot.AddChild(_inventory);
    }

    /// <summary>L'esprit erre sans sac : les boutons tenant à l'inventaire se masquent.</summary>
    private void SyncSpiritUi()
    {
        var spirit = _client.Welcome?.Spirit == true;
        foreach (var button in _inventoryButtons) button.Visible = !spirit;
        if (spirit && _inventory is not null) { _inventory.QueueFree(); _inventory = null; }
    }
}
