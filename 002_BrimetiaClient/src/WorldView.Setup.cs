using Brimetia.Shared.Client;
using Brimetia.Shared.Sim;
using Brimetia.Shared.Net;
using Godot;

namespace Brimetia.Client;

/// <summary>
/// Godot node: input (click to move), rendering tools, local prediction.
/// All gameplay (movement, combat, incarnations) is authoritative on the
/// server. The client never decides anyone's position — it only shows replies.
/// </summary>
public partial class WorldView : Node2D
{
    public override void _Ready()
    {
        // Tile layer (blocks under everything), decor above the heroes, markers above that.
        _tiles = new DungeonTiles();
        // Draws behind the parent's own drawing, under the heroes. The decor and marker layers use
        // z 1 and 2 to sit above.
        _mapLayer = new FxNode { ShowBehindParent = true, Drawer = DrawMap };
        AddChild(_mapLayer);
        // Draws nothing until _tiled is set, since the null check skips the call.
        _aboveLayer = new FxNode { ZIndex = 1, Drawer = c => _tiled?.Draw(c, above: true) };
        AddChild(_aboveLayer);
        _markers = new FxNode { ZIndex = 2, Drawer = DrawMarkers };
        AddChild(_markers);

        _heroIdle = new("hero_idle", 0.2f, 32);
        _heroWalk = new("hero_walk", 0.12f, 32);
        _melee = new("rampant_walk", 0.2f, 32, 20);
        _fast = new("fileur_walk", 0.1f, 32, 20);
        _ranged = new("cracheur_fly", 0.2f, 32, 20);
        _guardian = new("gardien_walk", 0.12f, 40, 29);
        _wolf = new("loup_walk", 0.1f, 32);
        _stalker = new("traqueur_walk", 0.12f, 32);
        _stalkerJump = new("traqueur_jump", 0.1f, 32);
        _alpha = new("alpha_walk", 0.12f, 32);
        _matriarch = new("matriarche_walk", 0.15f, 40);
        // Les bêtes d'expédition : chaque page a ses lignes de marche, de coup et de mort.
        foreach (var (kind, page, size) in new (EntityKind Kind, string Page, int Size)[]
        {
            (EntityKind.OrkScout, "fouineur", 32), (EntityKind.OrkBreaker, "briseur", 32),
            (EntityKind.OrkIronbearer, "porte_fer", 32), (EntityKind.OrkChief, "brise_roc", 48),
            (EntityKind.ElfWatcher, "guetteur", 32), (EntityKind.ElfArcher, "archer", 32),
            (EntityKind.ElfWeaver, "tisseuse", 32), (EntityKind.ElfOracle, "oracle", 32) })
        {
            // The 48 px page passes 32 as the fourth sheet argument, and 32 px pages pass nothing.
            // The walk, hurt and die sheets of one kind always share the same size and argument.
            int? feet = size == 48 ? 32 : null;
            _familyWalk[kind] = new SpriteSheet(page + "_walk", 0.12f, size, feet);
            _hurtDie[kind] = (new SpriteSheet(page + "_dmg", 0.08f, size, feet),
                new SpriteSheet(page + "_die", 0.07f, size, feet));
        }
        _rescueIdle = new SpriteSheet("rescue_idle", 0.2f, 32);
        _rescueWalk = new SpriteSheet("rescue_walk", 0.12f, 32);
        _spiritIdle = new SpriteSheet("spirit_idle", 0.15f, 32);
        _spiritWalk = new SpriteSheet("spirit_walk", 0.12f, 32);
        _golem = new SpriteSheet("golem_idle", 0.2f, 32);
        _spawnSmoke = new SpriteSheet("spawn_smoke", 0.09f, 32);
        _hurtDie[EntityKind.Player] = (new SpriteSheet("hero_dmg", 0.08f, 32),
            new SpriteSheet("hero_die", 0.05f, 32));
        foreach (var kind in new EntityKind[] {
            EntityKind.BodyPisteur, EntityKind.BodyGardien, EntityKind.BodyVeilleur, EntityKind.BodySangAncien })
        {
            // Each body kind loads a page named after its template, so kinds that share a template
            // share art.
            string page = "corps_" + BodyKinds.TemplateOf(kind);
            _bodyLooks[kind] = (new SpriteSheet(page + "_idle", 0.2f, 32),
                new SpriteSheet(page + "_walk", 0.12f, 32));
            _hurtDie[kind] = (new SpriteSheet(page + "_dmg", 0.08f, 32),
                new SpriteSheet(page + "_die", 0.05f, 32));
        }
        // Spirits and rescue bodies reuse the hero's hurt and die sheets; these are the very same
        // instances, not copies.
        _hurtDie[EntityKind.Spirit] = _hurtDie[EntityKind.Player];
        _hurtDie[EntityKind.RescueBody] = _hurtDie[EntityKind.Player];
        _hurtDie[EntityKind.MonsterMelee] = (new SpriteSheet("rampant_dmg", 0.08f, 32, 20),
            new SpriteSheet("rampant_die", 0.07f, 32, 20));
        _hurtDie[EntityKind.MonsterFast] = (new SpriteSheet("fileur_dmg", 0.08f, 32, 20),
            new SpriteSheet("fileur_die", 0.07f, 32, 20));
        _hurtDie[EntityKind.MonsterRanged] = (new SpriteSheet("cracheur_dmg", 0.08f, 32, 20),
            new SpriteSheet("cracheur_die", 0.07f, 32, 20));
        _hurtDie[EntityKind.ChaosGuardian] = (new SpriteSheet("gardien_dmg", 0.08f, 40, 29),
            new SpriteSheet("gardien_die", 0.08f, 40, 29));
        _hurtDie[EntityKind.MonsterWolf] = (new SpriteSheet("loup_dmg", 0.08f, 32),
            new SpriteSheet("loup_die", 0.08f, 32));
        _hurtDie[EntityKind.MonsterStalker] = (new SpriteSheet("traqueur_dmg", 0.08f, 32),
            new SpriteSheet("traqueur_die", 0.08f, 32));
        _hurtDie[EntityKind.MonsterAlpha] = (new SpriteSheet("alpha_dmg", 0.08f, 32),
            new SpriteSheet("alpha_die", 0.08f, 32));
        _hurtDie[EntityKind.MonsterMatriarch] = (new SpriteSheet("matriarche_dmg", 0.1f, 40),
            new SpriteSheet("matriarche_die", 0.06f, 40));
        _arrow = new ProjectileSprite("arrow");
        _etherMissile = new ProjectileSprite("ether_missile");
        _chaosMissile = new ProjectileSprite("cracheur_bolt");
        _arrowHit = new FxSheet("arrow_hit", 32);
        _etherCast = new FxSheet("ether_cast", 32);
        _etherImpact = new FxSheet("ether_impact", 32);
        _chaosImpact = new FxSheet("cracheur_impact", 32);

        // Smoothing is off, so the camera snaps to its position each frame with no lag.
        _camera = new Camera2D { Zoom = Vector2.One * Zoom, PositionSmoothingEnabled = false };
        AddChild(_camera);
        _camera.MakeCurrent();

        var canvas = new CanvasLayer();
        AddChild(canvas);
        // The HUD root ignores the mouse so clicks fall through to the world for click-to-move.
        // Only its buttons catch input.
        var hud = new Control { Theme = _theme, MouseFilter = Control.MouseFilterEnum.Ignore };
        hud.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        canvas.AddChild(hud);
        // Le HUD de chasse vit a part : en ville il se cache, la chasse le montre.
        _huntHud = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        _huntHud.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        hud.AddChild(_huntHud);
        var huntHud = _huntHud;
        _hp = new ProgressBar { MaxValue = 100, Value = 100, ShowPercentage = false,
            Position = new Vector2(Px, Px), Size = new Vector2(260, 22) };
        _hp.AddThemeStyleboxOverride("fill", new StyleBoxFlat { BgColor = new Color(0.85f, 0.25f, 0.3f) });
        huntHud.AddChild(_hp);
        _info = new Label { Position = new Vector2(Px, 42) };
        _info.AddThemeFontSizeOverride("font_size", 16);
        huntHud.AddChild(_info);
        _objective = new Label { Position = new Vector2(Px, 68), Size = new Vector2(380, 0),
            Modulate = new Color(1f, 0.88f, 0.45f) };
        _objective.AddThemeFontSizeOverride("font_size", 15);
        _objective.AddThemeConstantOverride("outline_size", 4);
        _objective.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.8f));
        _objective.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        huntHud.AddChild(_objective);

        // --- Touch device detection (explicit flag as fallback for desktop tests) ---
        bool isTouch = DisplayServer.IsTouchscreenAvailable()
                       || OS.HasFeature("mobile")
                       || OS.GetCmdlineUserArgs().Contains("--touch");
        _isTouch = isTouch;
        KeyHint.Touch = isTouch;

        // Target priority: one toggle button per option.
        var stack = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Begin };
        stack.AddThemeConstantOverride("separation", 6);
        stack.SetAnchorsPreset(Control.LayoutPreset.TopRight);
        // Anchored top-right with a negative X and growing toward the start, so the column hangs
        // inside the right edge and widens leftward.
        stack.Position = new Vector2(-Px, Px);
        stack.GrowHorizontal = Control.GrowDirection.Begin;
        stack.AddChild(new Label { Text = "Cible", HorizontalAlignment = HorizontalAlignment.Center,
            Modulate = new Color(1, 1, 1, 0.7f) });
        // The shared group makes the toggles exclusive: pressing one releases the one that was on.
        var group = new ButtonGroup();
        for (int i = 0; i < _priorityButtons.Length; i++)
        {
            // The button index doubles as the priority value, so the array length must match the
            // priority options in order. The value is declared inside the loop so each button's
            // handler keeps its own priority.
            var p = (TargetPriority)i;
            var b = new Button { Text = ShortLabel(p), ToggleMode = true, ButtonGroup = group,
                FocusMode = Control.FocusModeEnum.None,
                CustomMinimumSize = new Vector2(150, 48), TooltipText = p.Label() + " (E ou Tab : priorité suivante)" };
            b.AddThemeColorOverride("font_pressed_color", new Color(1f, 0.85f, 0.2f));
            b.AddThemeStyleboxOverride("pressed", new StyleBoxFlat
            {
                BgColor = new Color(0.35f, 0.28f, 0.08f),
                BorderColor = new Color(1f, 0.85f, 0.2f),
                BorderWidthBottom = 2, BorderWidthTop = 2, BorderWidthLeft = 2, BorderWidthRight = 2,
                CornerRadiusBottomLeft = 4, CornerRadiusBottomRight = 4,
                CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4,
            });
            b.Pressed += () => _client.SetPriority(p);
            _priorityButtons[i] = b;
            stack.AddChild(b);
        }

        var rappel = new Button { Text = "Rentrer", FocusMode = Control.FocusModeEnum.None,
            CustomMinimumSize = new Vector2(150, 40), TooltipText = "Rappel vers la ville : reste immobile quelques secondes (touche R)." };
        rappel.Pressed += () => { Sfx.Play("ui_click"); _client.Recall(); };
        stack.AddChild(new Control { CustomMinimumSize = new Vector2(0, 10) });
        stack.AddChild(rappel);
        stack.AddChild(InventoryButton());
        stack.AddChild(MapButton());
        huntHud.AddChild(stack);

        // --- Touch controls ---
        _touch = new TouchControls { Visible = isTouch };
        _touch.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        hud.AddChild(_touch);

        // --- Support buttons ---
        _healButton = new SupportButton { Accent = new Color(0.4f, 0.95f, 0.5f), Visible = false };
        _healButton.Used += () => _client.UseHeal();
        huntHud.AddChild(_healButton);
        _guardButton = new SupportButton { Accent = new Color(1f, 0.75f, 0.3f), Visible = false };
        _guardButton.Used += () => _client.UseGuard();
        huntHud.AddChild(_guardButton);
        _powerButton = new SupportButton { Accent = new Color(0.45f, 0.75f, 1f), Visible = false };
        _powerButton.Used += () => _client.UsePower();
        huntHud.AddChild(_powerButton);
        BuildPuits(huntHud);

        _help = new Label { Modulate = new Color(1, 1, 1, 0.7f) };
        _help.AddThemeFontSizeOverride("font_size", 15);
        _help.SetAnchorsPreset(Control.LayoutPreset.BottomLeft);
        _help.Position = new Vector2(Px, -36);
        hud.AddChild(_help);
        _hudRoot = hud;

        BuildCityHud(hud);

        _client.HitReceived += OnHit;
        _client.HealReceived += OnHeal;
        _client.PowerBurstReceived += OnPowerBurst;
        _client.RewardReady += OnRewardReady;
        _client.ProjectileSpawned += OnProjectileSpawned;
        _client.ProjectileEnded += OnProjectileEnded;
        _client.Died += OnOwnDeath;
        _client.Placed += OnPlaced;
        _client.SpeechReceived += OnSpeech;
        _client.DialogueReceived += OnDialogue;
        _client.PanelOpened += OnPanel;
        _client.StageChoice += OnStageChoice;
        _client.StageCleared += OnStageCleared;
        _client.RecallState += OnRecallState;
        _client.Notice += OnNotice;
        _client.WarAlert += OnWarAlert;
        _client.CrownMapReceived += OnCrownMap;
        BuildStageTransition();
        BuildRecall();
        // If the welcome arrived before this node was ready, the Placed event has already fired.
        // Replaying it by hand gives the same start state, and it comes after the handlers are
        // hooked so they are in place when it runs.
        if (_client.Welcome is { } welcome) OnPlaced(welcome);
    }

    /// <summary>
    /// Rendered scale of a mob's sprite. Big mobs (like the Matriarch) are
    /// drawn a little larger so they still read as bigger on screen.
    /// </summary>
    private static float ScaleOf(EntityKind kind) => kind switch
    {
        EntityKind.MonsterMatriarch => 3.2f,
        EntityKind.ElfOracle => 3.6f,
        _ when IsBossKind(kind) => 2.8f,  // les patrons de chasse
        _ => SpriteScale,
    };

    /// <summary>Les patrons de chasse.</summary>
    private static bool IsBossKind(EntityKind kind) => kind is EntityKind.ChaosGuardian
        or EntityKind.MonsterAlpha or EntityKind.MonsterMatriarch or EntityKind.OrkIronbearer or EntityKind.OrkChief
        or EntityKind.ElfWeaver or EntityKind.ElfOracle;

    /// <summary>How high the life bar floats over a mob's head (feet at origin).</summary>
    private static float HealthBarY(EntityKind kind) => kind switch
    {
        EntityKind.OrkChief => -60f,
        EntityKind.ElfOracle => -50f,
        EntityKind.ChaosGuardian => -48f,
        EntityKind.MonsterMatriarch => -40f,
        EntityKind.OrkIronbearer => -40f,
        EntityKind.ElfWeaver => -38f,
        EntityKind.MonsterAlpha => -32f,
        _ when IsBossKind(kind) => -24f,
        _ => -14f,
    };

    /// <summary>Picking priority over the crowd: a boss catches the tap
    /// from the top of its life bar down to its feet, whatever the stacking.</summary>
    private static bool Covers(EntityKind kind, Vector2 p, Vector2 at)
    {
        if (!IsBossKind(kind)) return false;
        // Only boss kinds claim a tap here; every other kind returns false and is left to the
        // normal crowd picking. The hit box runs from 6 px under the bar's offset up to the feet,
        // so for the OrkChief (bar at -60) a tap counts within 54 px above its feet.
        float top = -HealthBarY(kind) - 6f;   // bar
        // The widest boss gets a wider strip; every other boss uses the loot tap radius.
        float halfWidth = kind == EntityKind.OrkChief ? 2 * Px : LootTapRadius;
        // Screen Y grows downward, so "above the feet" means a smaller Y. Both bounds and the side
        // limit are strict, so a tap exactly on the feet row or on the edge is not caught.
        return at.Y < p.Y && at.Y > p.Y - top && Mathf.Abs(at.X - p.X) < halfWidth;
    }

    /// <summary>Longueur du bond, en cases.</summary>
    private static float LeapLength(EntityKind kind) => kind switch
    {
        EntityKind.MonsterAlpha => 6f,
        EntityKind.MonsterMatriarch => 8f,
        EntityKind.OrkBreaker => 3f,
        _ => 4f,                        // Traqueur, le bond sec
    };

    /// <summary>
    /// Rayon d'une nova, en cases. Plus large chez la Matriarche.
    /// </summary>
    private static float NovaRadius(EntityKind kind) => kind switch
    {
        EntityKind.MonsterMatriarch => 4f,
        _ => 3f,
    };

    private void OnRewardReady(System.Guid reward)
    {
        // Only one reward panel can be open at a time. A reward that arrives while one is showing
        // is ignored, not queued.
        if (_reward != null) return;
        Sfx.Play("chest_latch");
        Sfx.Play("chest_creak", 0.15);
        _reward = new InventoryPanel(_client, InventoryPanel.Mode.Reward,
            _client.CurrentIncarnation, reward) { Theme = _theme };
        // Closing the reward clears the slot so the next reward can open, then sends the player
        // home.
        _reward.Closed += () => { _reward = null; _client.Recall(); };
        _hudRoot.AddChild(_reward);
    }
}
