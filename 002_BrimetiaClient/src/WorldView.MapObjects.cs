using System;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Brimetia.Shared;
using Brimetia.Shared.Client;
using Brimetia.Shared.Content;
using Brimetia.Shared.Net;
using Brimetia.Shared.Sim;
using Godot;
using V = System.Numerics.Vector2;
using GV = Godot.Vector2;

namespace Brimetia.Client;

/// <summary>Caméra + rendu + saisie au-dessus du GameClient.</summary>
public partial class WorldView : Node2D
{
    void OnPanel(OpenPanelMsg m)
    {
        switch (m.Kind)
        {
            case PanelKind.Bodies:
                _bodies?.QueueFree();
                Sfx.Play("altar_open");
                // Spirit is true only when Welcome exists and its Spirit flag is true.
                _bodies = new BodyPanel(m, _client.Welcome?.Spirit == true, _client) { Theme = _theme };
                _bodies.Chosen += id => _client.ChooseBody(id);
                _bodies.Left += () => _client.LeaveBody();
                // vérificateur : trajet en cours — le premier corps proposé est pris d'office
                if (_route.Count > 0 && m.Bodies.Length > 0) _client.ChooseBody(m.Bodies[0].Id);
                // Clearing the field when the panel leaves the tree lets the next picker message
                // build a fresh one; a replaced panel leaves its successor in place.
                var bodies = _bodies;
                bodies.TreeExited += () => { if (_bodies == bodies) _bodies = null; };
                _hudRoot.AddChild(_bodies);
                break;
            case PanelKind.Hunts:
                _hunts?.QueueFree();
                Sfx.Play("altar_open");
                _hunts = new HuntBoardPanel(m) { Theme = _theme };
                _hunts.Chosen += id => _client.ChooseHunt(id);
                var hunts = _hunts;
                hunts.TreeExited += () => { if (_hunts == hunts) _hunts = null; };
                _hudRoot.AddChild(_hunts);
                // vérificateur : choix délibéré décalé — l'ouverture s'affiche d'abord
                if (_autoHunt is { } hunt)
                    GetTree().CreateTimer(1.5)
                        .Timeout += () => _client.ChooseHunt(hunt);
                break;
            case PanelKind.Workshop:
                // Returning before Sfx.Play means a repeated open message plays no sound and keeps
                // the existing panel.
                if (_workshop != null) return;  // un atelier déjà ouvert ne se relance pas
                Sfx.Play("ui_select");
                _workshop = new WorkshopPanel(_client, m.Title, m.Note) { Theme = _theme };
                _workshop.Closed += () => _workshop = null;
                _hudRoot.AddChild(_workshop);
                break;
            default:
                // Every other panel kind, including Mount and Deposit, opens as a city
                // inventory.
                if (_furniture != null) return;  // un coffre déjà ouvert ne se relance pas
                Sfx.Play("chest_latch");
                Sfx.Play("chest_creak", 0.15);
                // Guid.Empty and an empty title are passed as null.
                _furniture = new InventoryPanel(_client,
                    InventoryPanel.Mode.City,
                    m.Incarnation != Guid.Empty ? m.Incarnation : null, null,
                    m.Kind == PanelKind.Mount,
                    m.Title.Length > 0 ? m.Title : null,
                    m.Kind == PanelKind.Deposit,
                    m.Note)
                { Theme = _theme, BodyTemplate = BodyKinds.TemplateOf(_ownKind) };
                // Clearing the field on close is what lets the next chest message open a panel.
                _furniture.Closed += () => { Sfx.Play("chest_close"); _furniture = null; };
                _hudRoot.AddChild(_furniture);
                break;
        }
    }

    bool HandleCityInput(InputEvent e)
    {
        // Only fresh presses count; key-repeat echoes would otherwise advance dialogue or toggle
        // the map several times.
        if (e is not InputEventKey k || !k.Pressed || k.Echo) return false;
        // The dialogue check comes before Busy, so Space, E or Enter advance an open dialogue
        // instead of opening chat or interacting.
        if (_dialogue.Open && k.PhysicalKeycode is Key.Space or Key.E or Key.Enter or Key.KpEnter)
        {
            _dialogue.TryAdvance();
            return true;
        }
        // Returning false lets the event propagate, so the chat or open panel still receives the
        // key.
        if (Busy) return false;  // chat/panneaux gèrent leurs propres touches
        if (k.PhysicalKeycode is Key.Enter or Key.KpEnter)
        {
            _chat.OpenInput();
            return true;
        }
        // E goes to interaction before building. Inside a hunt zone, a nearby interactable takes
        // the key and Build runs only when nothing is in reach. Outside a zone during a hunt, E
        // can only build.
        if ((!InHunt || InZone) && k.PhysicalKeycode == Key.E && _near != null)
        {
            Interact();
            return true;
        }
        if (k.Keycode == Key.M || k.KeyLabel == Key.M)
        {
            ToggleCrownMap();
            return true;
        }
        if (InHunt && k.PhysicalKeycode == Key.E && _nearBuild != null)
        {
            Build();
            return true;
        }
        if (k.PhysicalKeycode == Key.I)
        {
            OpenInventory();
            return true;
        }
        return false;
    }

    void Interact()
    {
        if (_near is not { } o || Busy) return;
        // Case order matters: the sealed portail-chasse case must precede the general portal case,
        // or a closed portal would play the portal sound.
        Sfx.Play(o.Type switch
        {
            "porte" or "passage" => "ui_click",
            "pnj" or "gisement" or "emplacement" => "ui_select",
            "escalier-puits" => "stairs",
            // un portail scellé (chasse non éveillée) refuse sans un souffle
            "portail-chasse" when PortalOpen(o) == false => "ui_click",
            "portail-chasse" or "portail-secours" or "portail-piece" => "portal",
            "portail-front" when FrontOpen(false) => "portal",
            "portail-defense" when FrontOpen(true) => "portal",
            _ => "ui_click"
        });
        // The sound is only local feedback; the server decides what the interaction does.
        _client.Interact(o.Id);
    }

    /// <summary>Chaque trame : ce qui est à portée et le bouton d'action, la fin des avis,
    /// de la bannière et des bulles, et le panneau du front.</summary>
    void UpdateCity(double delta)
    {
        _near = NearestInteractable();
        _nearBuild = NearestBuildSlot();
        // Same priority as the button's press: a usable object first, else the build spot.
        string label = _near is { } o ? ActionLabel(o) : _nearBuild is { } b ? BuildLabel(b.Kind) : null;
        _action.Visible = label != null && !Busy;
        if (label != null) _action.Text = label;
        if (_toast.Visible && _clock >= _toastUntil) _toast.Visible = false;
        // The banner holds until _bannerUntil, then fades out over FadeSeconds.
        _banner.Modulate = _banner.Modulate with { A = Mathf.Clamp((float)((_bannerUntil - _clock) / FadeSeconds) + 1f, 0f, 1f) };
        foreach (var bubble in _bubbles) if (BubbleExpired(bubble)) _bubbles.Remove(bubble.Key);
        UpdateWarPanel();
        _overlay.QueueRedraw();
        _markers.QueueRedraw();
    }

    /// <summary>L'objet interactif le plus proche du coureur, dans le rayon d'action.</summary>
    MapObject NearestInteractable()
    {
        MapData map = _client.Map;
        if (map == null || _client.Mover == null) return null;
        // Inside a hunt but outside its zone, nothing is interactable.
        if (InHunt && !InZone) return null;
        V pos = _client.Mover.Position;
        MapObject best = null;
        // Strict < keeps the first object in list order on an exact tie. Objects at 2.2 tiles or
        // more are never picked.
        float bestDist = InteractReach;  // tuiles : toucher, sinon il faut avancer
        foreach (MapObject o in map.Objects)
        {
            if (ActionLabel(o) == null) continue;
            if (InHunt && !ZoneInteractable(o)) continue;
            float d = V.Distance(pos, o.Center);
            if (d < bestDist) { bestDist = d; best = o; }
        }
        return best;
    }

    /// <summary>
    /// Null marks an object as not interactable, so NearestInteractable skips it, e.g. maquette and
    /// repere. Example: a closed defense portal with no libelle reads "portail-defense (éteint)";
    /// an open one with no libelle falls back to "portail-defense".
    /// </summary>
    string ActionLabel(MapObject o) => o.Type switch
    {
        "porte" => o.Prop("libelle") is { Length: > 0 } lbl ? "Aller : " + lbl : "Ouvrir",
        "passage" => "Aller : " + (o.Prop("libelle") ?? o.Prop("vers") ?? "?"),
        "gisement" or "emplacement" => SiteLabel(o),
        "voie" => RailLabel(o),
        "pnj" => "Parler à " + ShortName(o.Prop("nom") ?? o.Name),
        "portail-chasse" or "escalier-puits"
            when PortalOpen(o) == false => (o.Prop("libelle") ?? o.Type) + " (fermé)",
        "portail-front" when EpicOpen => "Bataille épique",
        "portail-front" or "portail-defense" =>
            (FrontOpen(o.Type == "portail-defense") ? o.Prop("libelle") : (o.Prop("libelle") ?? o.Type) + " (éteint)") ?? o.Type,
        "montage" or "atelier" or "portail-chasse" or "escalier-puits" or "portail-piece" or "portail-noeud"
            or "portail-secours" or "coffre" or "coffre-corps" => o.Prop("libelle") ?? o.Type,
        _ => null
    };

    /// <summary>Portail lié à l'éveil d'une chasse — clé de PortalState, ou null.</summary>
    static string PortalKey(MapObject o) => o.Type switch
    {
        "escalier-puits" => "puits",
        // le portail « Découverte » est toujours ouvert
        "portail-chasse" => o.Prop("chasse") is { Length: > 0 } h and not "decouverte" ? h : null,
        _ => null
    };

    /// <summary>État publié par le serveur, ou null s'il n'a rien dit (toujours ouvert).</summary>
    bool? PortalOpen(MapObject o)
    {
        string key = PortalKey(o);
        // Null means no key, or the server has published nothing for it. Hunt portals treat null
        // as open (callers test == false), while the well glow treats it as closed (== true).
        return key != null && _client.Portals.TryGetValue(key, out PortalState st) ? st.Open : null;
    }

    /// <summary>Vrai si l'arène épique est ouverte — état diffusé par le front.</summary>
    bool EpicOpen => _client.War is { EpicHoursLeft: >= 0 } f
        && f.Arenas.Any(a => a.Id.StartsWith("epique"));

    /// <summary>Vrai si l'arène interne de ce type (défense ou attaque rivale) est en cours.</summary>
    bool FrontOpen(bool defense) => _client.War is { } f
        && f.Arenas.Any(a => a.Defense == defense);

    /// <summary>Affichage d'un PNJ : son nom court (« Varka » de « Varka, forgeronne »).</summary>
    static string ShortName(string name) => name.Split(',')[0].Trim();

    GV CameraTarget(GV own)
    {
        // cadre centré sur la porteuse ; bloqué aux bords quand la carte est plus grande qu'une vue
        float Axis(float p, float mapSize, float viewSize) => mapSize <= viewSize
            ? mapSize / 2f
            : Mathf.Clamp(p, viewSize / 2f, mapSize - viewSize / 2f);
        MapData map = _client.Map;
        if (map == null || map.Tiled == null) return own;       // monde d'essai : suit la porteuse
        // The visible world span is the viewport divided by zoom: a 1280 px viewport at zoom 2
        // shows 640 world px.
        GV view = GetViewportRect().Size / _camera.Zoom;
        GV mapSizePx = new(map.Width, map.Height);
        mapSizePx *= Px;
        // Example: with a 1000 px wide map and a 640 px view, X is clamped to [320, 680]. With a
        // 500 px map, X is always 250, centring the map.
        return new(Axis(own.X, mapSizePx.X, view.X), Axis(own.Y, mapSizePx.Y, view.Y));
    }

    // ---------- dessin des objets de carte ----------
    void DrawObjects(MapData map)
    {
        float t = (float)_clock;
        if (InZone) DrawTracks(map, t);                           // spectres des autres : sous tout
        foreach (MapObject o in map.Objects)
        {
            GV p = ToPx(o.Center);
            // Guarded cases must stay above the unguarded case of the same type. For
            // portail-front, an epic arena takes precedence over an attack arena.
            switch (o.Type)
            {
                case "coffre": DrawChest(p, t, new(0.6f, 0.85f, 1f)); break;
                case "coffre-corps": DrawBodyChest(p, t); break;
                case "montage": DrawMountStation(p, t); break;
                case "atelier": DrawWorkbench(p, t); break;
                case "portail-chasse" when PortalOpen(o) == false: DrawDormantPortal(p, t); break;
                case "portail-chasse":
                {
                    (Color lightA, Color darkA) = PortalColors(o.Prop("chasse"));
                    DrawPortal(p, t, lightA, darkA); break;
                }
                case "portail-front" when EpicOpen:
                    DrawPortal(p, t, new(1f, 0.85f, 0.4f), new(0.3f, 0.18f, 0.04f)); break;
                case "portail-front" when FrontOpen(false):
                    DrawPortal(p, t, new(1f, 0.5f, 0.4f), new(0.25f, 0.06f, 0.05f)); break;
                case "portail-front": DrawDormantPortal(p, t); break;
                case "portail-defense" when FrontOpen(true):
                    DrawPortal(p, t, new(0.5f, 0.8f, 1f), new(0.06f, 0.12f, 0.25f)); break;
                case "portail-defense": DrawDormantPortal(p, t); break;
                case "escalier-puits":
                    // Unlike hunt portals, stairs with no published state get no glow, because
                    // only an explicit true lights them.
                    DrawPuitsStairsGlow(p, t, PortalOpen(o) == true); break;  // lueur dorée sous la porte
                case "portail-secours":
                    DrawPortal(p, t, new(0.45f, 0.75f, 1f), new(0.08f, 0.16f, 0.24f)); break;
                case "portail-piece":
                    DrawPortal(p, t, new(1f, 0.85f, 0.45f), new(0.22f, 0.17f, 0.06f)); break;
                case "portail-noeud":
                    DrawPortal(p, t, new(0.55f, 1f, 0.8f), new(0.05f, 0.2f, 0.16f)); break;   // émeraude : lien
                case "passage" when InHunt: DrawPassage(map, o, p, t); break;
                case "passage":
                    DrawPortal(p, t, new(1f, 0.82f, 0.45f), new(0.2f, 0.12f, 0.04f)); break;
                case "maquette": DrawCityModel(map, o, p, t); break;
                case "repere": DrawLandmark(p, t); break;
                case "gisement" or "emplacement": DrawSite(o, p, t); break;
                case "voie": DrawRailHead(o, p, t); break;
            }
        }
    }

    void DrawNpc(MapData map, int id, GV p)
    {
        // NPCs are drawn under NpcId's negative id: id -1003 is looked up as object 3.
        MapObject npc = map.FindObject(-1000 - id);
        if (npc == null) return;
        string hex = npc.Prop("teinte");
        // Only a six-character hex tint is used; anything else falls back to white.
        Color tint = hex is { Length: 6 } ? Color.FromHtml(hex.AsSpan()) : Colors.White;
        int facing = _ownPx.X < p.X ? 1 : 0;                      // PNJ tourné vers la porteuse
        // Offsetting the clock by 0.31 s per id keeps NPCs from animating in step.
        _golem.Draw(this, p, facing, _clock + id * 0.31, SpriteScale, tint);  // phase décalée par PNJ
    }

    void DrawChest(GV at, float t, Color glow)
    {
        Rect2 r = new(at.X - 11.2f, at.Y - 7.2f, 22.4f, 12.8f);
        DrawRect(r.Grow(1), new(0.12f, 0.08f, 0.05f));
        DrawRect(r, new(0.45f, 0.3f, 0.16f));
        DrawRect(new(r.Position, new(r.Size.X, 4.8f)), new(0.55f, 0.37f, 0.2f));  // couvercle
        DrawLine(new(r.Position.X, r.Position.Y + 4.8f), new(r.End.X, r.Position.Y + 4.8f),
            new(0.25f, 0.25f, 0.28f), 2f);
        DrawRect(new(at.X - 2, at.Y - 3.2f, 4, 5), new(0.85f, 0.75f, 0.35f));      // serrure
        // The outline alpha swings between 0.10 and 0.40.
        Color gc = glow; gc.A = 0.25f + 0.15f * Mathf.Sin(t * 2);
        DrawRect(r.Grow(2f), gc, false, 1f);
    }

    /// <summary>Dépouille : coffre-maniquin bleuté.</summary>
    void DrawBodyChest(GV at, float t)
    {
        Rect2 r = new(at.X - 8.8f, at.Y - 12.8f, 17.6f, 22.4f);
        DrawRect(r.Grow(1), new(0.1f, 0.1f, 0.12f));
        DrawRect(r, new(0.42f, 0.42f, 0.48f));                    // métal mat
        DrawRect(r.Grow(-3), new(0.32f, 0.32f, 0.38f));
        DrawLine(r.Position + new GV(r.Size.X / 2, 4), new(r.Position.X + r.Size.X / 2, r.End.Y - 4),
            new(0.6f, 0.85f, 1f, 0.5f + 0.3f * Mathf.Sin(t * 2.4f)), 1.5f);   // trait de veille
        DrawRect(r.Grow(2), new(0.6f, 0.85f, 1f, 0.2f + 0.12f * Mathf.Sin(t * 2f)), false, 1f);
    }

    void DrawWorkbench(GV at, float t)
    {
        Rect2 r = new(at.X - 16, at.Y - 8, 32, 16);
        DrawRect(r.Grow(2), new(1f, 0.6f, 0.25f, 0.18f + 0.12f * Mathf.Sin(t * 2.2f)), false, 1.5f);
        DrawCircle(at + new GV(0, -1.6f), 2.5f, new(1f, 0.7f, 0.3f, 0.5f + 0.3f * Mathf.Sin(t * 3.1f)));
    }

    void DrawMountStation(GV at, float t)
    {
        Rect2 r = new(at.X - 12, at.Y - 4.8f, 24, 5.6f);
        DrawRect(r.Grow(1), new(0.12f, 0.08f, 0.05f));
        DrawRect(r, new(0.5f, 0.34f, 0.18f));
        DrawRect(new(r.Position.X + 2, r.End.Y, 3, 6.4f), new(0.35f, 0.23f, 0.12f));
        DrawRect(new(r.End.X - 5, r.End.Y, 3, 6.4f), new(0.35f, 0.23f, 0.12f));
        DrawRect(new(at.X - 5, r.Position.Y - 5, 10, 5), new(0.3f, 0.3f, 0.34f));  // poignée
        DrawRect(r.Grow(2), new(1f, 0.8f, 0.45f, 0.18f + 0.1f * Mathf.Sin(t * 2)), false, 1f);
    }

    void DrawPortal(GV p, float t, Color light, Color dark)
    {
        // Pulse runs 0 to 1, so the dark disc radius breathes between 0.9 and 1.0 tile.
        float pulse = 0.5f + 0.5f * Mathf.Sin(t * 2.6f);
        DrawCircle(p + new GV(0, 3), 18.4f, new(0.18f, 0.15f, 0.22f));   // socle sombre
        DrawArc(p + new GV(0, 3), 18.4f, 0, Mathf.Tau, 40, new(0.45f, 0.4f, 0.5f), 2f);
        DrawCircle(p, Px * (0.9f + 0.1f * pulse), dark);          // disque sombre pulsant
        // points d'énergie qui tournent dans la porte
        for (int i = 0; i < 10; i++)
        {
            // Even and odd dots turn in opposite directions, starting Tau/10 apart.
            float a = t * (i % 2 == 0 ? 1.4f : -1.1f) + i * Mathf.Tau / 10f;
            float r = Px * (0.25f + 0.06f * (i % 3));
            // Orbit radii come out at 0.5, 0.62 or 0.74 tile from the centre, cycling with i % 3.
            GV q = p + GV.FromAngle(a) * (r * 2);
            DrawCircle(q, 1.6f, new(light.R, light.G, light.B, 0.85f));
        }
    }

    /// <summary>Maquette : ville miniature — remparts, tours, habitations, donjon, et de
    /// fines traînées lumineuses orientées vers les passages.</summary>
    void DrawCityModel(MapData map, MapObject o, GV p, float t)
    {
        // socle
        GV size = new(o.Size.X, o.Size.Y);
        size *= Px;
        Rect2 tray = new(p - size / 2, size);
        DrawRect(tray.Grow(1), new(0.12f, 0.1f, 0.1f));
        DrawRect(tray, new(0.42f, 0.38f, 0.36f));
        DrawRect(tray.Grow(-2), new(0.3f, 0.42f, 0.24f));

        // la ville miniature : enceinte ronde tuilée + donjon, dessinés au centre
        GV k = p + new GV(0, -1);
        // The town ring radius is 40% of the tray's smaller side, so it fits either orientation.
        float r = MathF.Min(size.X, size.Y) * 0.4f;

        // traînées lumineuses vers chaque passage
        float cyc = 0.5f + 0.5f * Mathf.Sin(t * 2.2f);
        foreach (var obj in map.Objects)
        {
            if (obj.Type != "passage") continue;
            GV dir = (ToPx(obj.Center) - k).Normalized();
            // Each trail starts at the ring's rim and runs 17.6 px outward toward its passage.
            GV from = k + dir * r, to = k + dir * (r + 17.6f);
            DrawLine(from, to, new(1, 0.82f, 0.45f, 0.35f + 0.35f * cyc), 1.5f);
            DrawCircle(to, 1.6f, new(1, 0.85f, 0.5f, 0.6f + 0.3f * cyc));
        }

        // dalle de pierre + remparts + donjon
        DrawCircle(k, r, new(0.55f, 0.5f, 0.45f));
        DrawCircle(k, r - 2, new(0.36f, 0.32f, 0.3f));
        for (int i = 0; i < 6; i++)
        {
            GV a = k + GV.FromAngle(i * Mathf.Tau / 6) * r;
            DrawCircle(a, 2.2f, new(0.62f, 0.56f, 0.5f));
            DrawCircle(a + new GV(0, -1), 1.3f, new(0.7f, 0.25f, 0.2f));     // toits tuilés
        }
        for (int i = 0; i < 8; i++)                                          // habitations radiales
        {
            // All houses share the 0.4 rad offset, so their ring sits turned against the six
            // towers.
            GV h = k + GV.FromAngle(i * Mathf.Tau / 8 + 0.4f) * r * 0.55f;
            DrawRect(new(h - new GV(2, 1.5f), new(4, 3)), i % 2 == 0 ? new(0.68f, 0.24f, 0.18f) : new(0.55f, 0.2f, 0.16f));
        }
        DrawRect(new(k - new GV(2, 3), new(4, 5)), new(0.6f, 0.56f, 0.52f));  // donjon
        DrawColoredPolygon(new[] { k + new GV(-3, -3), k + new GV(3, -3), k + new GV(0, -8) }, new(0.75f, 0.26f, 0.2f));

        DrawRect(tray.Grow(2), new(1, 0.85f, 0.5f, 0.12f + 0.08f * cyc), false, 1f); // lueur d'échelle
    }

    /// <summary>Couleurs des portails par chasse.</summary>
    static (Color light, Color dark) PortalColors(string hunt) => hunt switch
    {
        "faille-hurlements" => (new(0.75f, 0.45f, 1f), new(0.16f, 0.04f, 0.24f)),
        "forges-effondrees" => (new(1f, 0.62f, 0.25f), new(0.26f, 0.09f, 0.03f)),
        "sanctuaire-sans-aube" => (new(0.45f, 0.6f, 1f), new(0.05f, 0.08f, 0.24f)),
        "boyaux-partages" => (new(0.5f, 0.95f, 0.55f), new(0.04f, 0.18f, 0.08f)),
        _ => (new(0.45f, 0.25f, 0.6f), new(0.14f, 0.04f, 0.2f))
    };

    /// <summary>Portail scellé côté serveur : dormant, d'un gris froid, lentes lucioles.</summary>
    void DrawDormantPortal(GV p, float t)
    {
        DrawCircle(p + new GV(0, 3), 18.4f, new(0.16f, 0.15f, 0.18f));          // socle froid
        DrawArc(p + new GV(0, 3), 18.4f, 0, Mathf.Tau, 40, new(0.36f, 0.35f, 0.4f), 2f);
        DrawCircle(p, 14.4f, new(0.1f, 0.1f, 0.12f));                            // disque éteint
        DrawArc(p, 14.4f, 0, Mathf.Tau, 40, new(0.3f, 0.3f, 0.34f), 1f);         // liseré
        for (int i = 0; i < 3; i++)                                              // lucioles lentes
        {
            // At 0.15 rad/s the fireflies need about 42 s for a full turn.
            float a = i * Mathf.Tau / 3 + t * 0.15f;
            DrawCircle(p + GV.FromAngle(a) * (Px * 0.45f), 1.2f, new(0.5f, 0.5f, 0.55f, 0.35f + 0.15f * Mathf.Sin(t * 1.3f + i)));
        }
    }

    /// <summary>Lueur de la porte du Puits quand le passage est ouvert : un halo doré posé
    /// devant l'escalier — invisible sinon.</summary>
    void DrawPuitsStairsGlow(GV p, float t, bool open)
    {
        // A closed passage draws nothing at all.
        if (!open) return;
        float cyc = 0.5f + 0.5f * Mathf.Sin(t * 2.2f);
        Rect2 r = new(p.X - 2 * Px + 2, p.Y - 2 * Px + 2, 3 * Px + 12, 3 * Px + 14);  // empreinte du pavé
        DrawRect(r, new(1, 0.82f, 0.4f, 0.08f + 0.06f * cyc));
        DrawRect(r, new(1, 0.82f, 0.4f, 0.35f + 0.25f * cyc), false, 1.5f);
    }

    /// <summary>Flèche flottante au-dessus de la cible + anneau pulsant à ses pieds.</summary>
    void DrawMarkers(CanvasItem c)
    {
        MapObject o = _near;
        if (o == null) return;
        float t = (float)_clock;
        GV at = ToPx(o.Center);
        Color color = new(1f, 0.85f, 0.35f);
        // The 0.5 vertical scale flattens the ring into an ellipse about 28.8 px wide and 14.4 px
        // tall at the target's feet.
        c.DrawSetTransform(at + new GV(0, 4), 0, new GV(1f, 0.5f));
        c.DrawArc(GV.Zero, 14.4f, 0, Mathf.Tau, 32, color with { A = 0.6f + 0.3f * Mathf.Sin(t * 5) }, 1.5f);
        // Reset the transform before the arrow, or it would be squashed and offset too.
        c.DrawSetTransform(GV.Zero, 0, GV.One);
        // The arrow bobs 2 px around a point 25.6 px above the target.
        GV pos = at + new GV(0, -25.6f + 2 * Mathf.Sin(t * 4));            // balancement doux
        c.DrawColoredPolygon(new[] { pos + new GV(-4, -5), pos + new GV(4, -5), pos + new GV(0, 1) }, color); // flèche
    }

    /// <summary>
    /// World pixels to screen pixels through the current canvas (camera) transform.
    /// </summary>
    GV ToScreen(GV worldPx) => GetViewport().GetCanvasTransform() * worldPx;
}
