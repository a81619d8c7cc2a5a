using Brimetia.Shared.Net;
using Godot;

namespace Brimetia.Client;

/// <summary>
/// Carte des couronnes autour de la ville, vue de dessus, zoomable. Chaque couronne est
/// découpée en sous-zones : des anneaux concentriques coupés en secteurs.
/// </summary>
public partial class CrownDisk : Control
{
    private const string ArtPath = "res://assets/ui/carte_couronnes.png";
    private const float MaxZoom = 8f;

    // L'illustration de la carte, si elle est livrée avec le jeu.
    private static readonly Texture2D? Art = ResourceLoader.Exists(ArtPath)
        ? GD.Load<Texture2D>(ArtPath)
        : null;

    /// <summary>Rayons des couronnes sur l'œuvre, normés au diamètre de la carte : le
    /// premier est la ville, les suivants bornent chaque couronne.</summary>
    private static readonly float[] ArtRings =
        [0.0782f, 0.1048f, 0.1347f, 0.1633f, 0.196f, 0.2286f, 0.2617f, 0.2948f, 0.3302f, 0.3649f, 0.404f, 0.4448f, 0.5f];

    /// <summary>Part du rayon de la carte que pèse le disque de la cité hors illustration.</summary>
    private const float CityShare = 0.12f;

    /// <summary>Poids d'une couronne qui porte des noms contre une autre qui n'en porte
    /// pas. Sans effet sur l'œuvre, dont les rayons sont fixes.</summary>
    private const float ExplorableWeight = 4f;

    private CrownMapMsg? _map;

    public CrownMapMsg? Map
    {
        get => _map;
        set
        {
            _map = value;
            QueueRedraw();
        }
    }

    private string? _hoverId;

    /// <summary>Le survol remonte au panneau : ligne de statut en bas de la carte.</summary>
    public event Action<string>? Hovered;
    private float _zoom = 1f;
    private Vector2 _pan = Vector2.Zero;
    private bool _framed;
    private bool _dragging;
    private string? _lastText;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        ClipContents = true;
        // Cadrée depuis les vraies dimensions, pas une fois au premier _Draw : un
        // panneau réaffiché du même Control garderait sinon l'ancien cadrage.
        Resized += () => _framed = false;
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
    }

    /// <summary>L'œuvre a servi à désigner la carte : ses rayons sont ceux du disque.</summary>
    private bool ArtGeometry => Art != null && Map != null && Map.Crowns == ArtRings.Length - 1;
    private float Radius => MathF.Min(Size.X, Size.Y) / 2f - 4f;

    /// <summary>Disque de la cité : sur l'œuvre, son rayon dessiné.</summary>
    private float CityRadius => ArtGeometry ? ArtRings[0] * 2f * Radius : Radius * CityShare;

    /// <summary>Pan nul = carte centrée.</summary>
    private Transform2D View =>
        new Transform2D(0f, new Vector2(_zoom, _zoom), 0f, Size / 2f + _pan - Size / 2f * _zoom);

    public void ZoomBy(float factor, Vector2? at = null)
    {
        Vector2 focus = at ?? (Size / 2f);
        // Finds the map point under the focus before zooming. The pan correction then brings that
        // point back under the focus, so the wheel zooms toward the cursor.
        Vector2 before = View.AffineInverse() * focus;
        _zoom = Mathf.Clamp(_zoom * factor, 1f, MaxZoom);
        _pan += focus - View * before;
        ClampPan();
        QueueRedraw();
    }

    public void ResetView() { _framed = false; QueueRedraw(); }

    private void ClampPan()
    {
        // At zoom z, the map can move by Radius·(z − 1) before its edge leaves the view. With
        // Radius 196 at zoom 3, that is 392 pixels. At zoom 1 the pan is forced to zero.
        float limit = Radius * (_zoom - 1f);
        if (_pan.Length() > limit)
            _pan = _pan.Normalized() * limit;
        if (_zoom <= 1f) _pan = Vector2.Zero;
    }

    /// <summary>Cadre ce qui mérite qu'on s'y arrête : le front, sinon toute la carte.</summary>
    private void Frame()
    {
        CrownMapMsg m = Map!;
        int focal = m.Contested > 0 ? m.Contested : m.Crowns;
        // Zooms until the outer edge of the focal crown (the contested one, else the outermost)
        // reaches 95% of Radius. With Radius 200 and outer 50, zoom is 190 / 50 = 3.8. Max(1, …)
        // keeps the divisor from reaching zero.
        _zoom = Mathf.Clamp(Radius * 0.95f / MathF.Max(1f, Ring(focal).Outer), 1f, MaxZoom);
        _pan = Vector2.Zero;
        _framed = true;
    }

    // Le front pulse : on ne redessine en continu que s'il y en a un.
    public override void _Process(double delta)
    {
        if (Map is { Contested: > 0 }) QueueRedraw();
    }

    /// <summary>Rayons d'une couronne : proportionnels à leurs poids entre la ville et
    /// le bord. Sur l'œuvre, l'anneau <c>crown</c> vit entre les rayons
    /// <c>crown - 1</c> et <c>crown</c> du PNG.</summary>
    private (float Inner, float Outer) Ring(int crown)
    {
        CrownMapMsg m = Map!;
        float Weight(int n) =>
            m.Names.Any(x => x.Number == n) ? ExplorableWeight : 1f;

        float r = Radius, city = CityRadius;
        if (ArtGeometry)
            return (ArtRings[crown - 1] * 2f * r, ArtRings[crown] * 2f * r);

        float total = 0f;
        for (int n = 1; n <= m.Crowns; n++) total += Weight(n);
        // The band between the city and the edge is shared by weight. With r 200, city 24, and
        // three crowns where only crown 2 has names, the weights are 1, 4, 1 and unit = 176 / 6 ≈
        // 29.3. Crown 2 then spans 53.3 to 170.7.
        float unit = (r - city) / total;
        float inner = city;
        for (int n = 1; n < crown; n++) inner += Weight(n) * unit;
        return (inner, inner + Weight(crown) * unit);
    }

    /// <summary>Bornes angulaires d'un secteur, tous égaux, numérotés dans le sens horaire.</summary>
    private static (float A0, float A1) Sector(int s, int sectors)
    {
        float slice = Mathf.Tau / sectors;
        // In screen coordinates y points down, so angles grow clockwise. With 4 sectors, sector 1
        // runs from west (−π) to north (−π/2), and sector 2 runs from north to east.
        float a0 = -Mathf.Pi / 2f - slice; // le secteur 1 se termine au nord
        return (a0 + (s - 1) * slice, a0 + s * slice);
    }

    /// <summary>Chaque sous-zone avec ses bornes dessinées : anneaux égaux en rayon,
    /// secteurs égaux en angle.</summary>
    private IEnumerable<(CrownZoneInfo Zone, float Inner, float Outer, float A0, float A1)> ZoneShapes()
    {
        var m = Map;
        if (m == null) yield break;
        foreach (var group in m.Zones.GroupBy(z => z.Crown))
        {
            var (inner, outer) = Ring(group.Key);
            // Sectors are numbered from 1 and rings from 0. The highest index in a crown therefore
            // gives its sector count, and the highest index plus one gives its ring count.
            int sectors = group.Max(z => z.Sector);
            int rings = group.Max(z => z.Ring) + 1;
            float ring = (outer - inner) / rings;
            foreach (var z in group)
            {
                var (a0, a1) = Sector(z.Sector, sectors);
                yield return (z, inner + z.Ring * ring, inner + (z.Ring + 1) * ring, a0, a1);
            }
        }
    }

    private void Segment(Vector2 c, float r0, float r1, float a0, float a1, Color fill, Color? line = null,
        float width = 1f)
    {
        const int steps = 16;
        // The outer arc is laid forward and the inner arc backward in the same array. This gives
        // one closed outline of 17 + 17 points for the fill and the border.
        var pts = new Vector2[(steps + 1) * 2];
        for (int i = 0; i <= steps; i++)
        {
            float a = Mathf.Lerp(a0, a1, i / (float)steps);
            pts[i] = c + Vector2.FromAngle(a) * r1;
            pts[pts.Length - 1 - i] = c + Vector2.FromAngle(a) * r0;
        }
        DrawColoredPolygon(pts, fill);
        if (line is Color l)
            DrawPolyline([.. pts, pts[0]], l, width / _zoom, true);
    }

    public override void _Draw()
    {
        Vector2 c = Size / 2f;
        float r = Radius;
        if (Map == null)
        {
            DrawCircle(c, r + 3f, new Color(0.04f, 0.03f, 0.06f));
            return;
        }
        // Framing needs a non-null Map and the current Size. That is why it waits for the first
        // draw after a map arrives or after a resize.
        if (!_framed) Frame();
        DrawSetTransformMatrix(View);
        DrawCircle(c, r + 3f, new Color(0.04f, 0.03f, 0.06f));

        float t = Time.GetTicksMsec() / 1000f;
        Font font = ThemeDB.FallbackFont;
        bool art = ArtGeometry;
        // Les textes se dessinent après la restauration de la transformation : ils
        // restent à taille constante quand la carte grossit.
        var labels = new List<(Vector2 At, string Text, int Size, Color Color)>();
        if (art)
            DrawTextureRect(Art!, new Rect2(c - new Vector2(r, r), new Vector2(r, r) * 2), false);

        for (int crown = Map.Crowns; crown >= 1; crown--)
        {
            var (inner, outer) = Ring(crown);
            Color bg = art
                // Encre translucide par-dessus l'œuvre.
                ? crown <= Map.Held ? new Color(0.35f, 0.55f, 0.9f, 0.12f)
                : crown == Map.Contested ? new Color(0.55f, 0.2f, 0.75f, 0.35f + 0.15f * Mathf.Sin(t * 2.5f))
                : new Color(0.04f, 0.02f, 0.06f, 0.62f)
                : crown <= Map.Held ? new Color(0.16f, 0.24f, 0.38f)
                : crown == Map.Contested ? new Color(0.42f, 0.16f, 0.55f, 0.75f + 0.2f * Mathf.Sin(t * 2.5f))
                : new Color(0.13f, 0.06f, 0.12f);
            Segment(c, inner, outer, 0, Mathf.Tau, bg);
            DrawArc(c, outer, 0, Mathf.Tau, 96, new Color(1, 1, 1, 0.18f), 1f / _zoom, true);
            // The crown number is written only when the band is at least 12 screen pixels thick,
            // and only for crowns without named zones, whose sub-zones speak for themselves.
            if ((outer - inner) * _zoom >= 12f && !Map.Names.Any(x => x.Number == crown))
                labels.Add((c - new Vector2(0, (inner + outer) / 2f), crown.ToString(), 11, new Color(1, 1, 1, 0.55f)));
        }

        // Sous-zones : peintes selon leur état, bordées selon qu'on y est ou qu'on les survole.
        foreach (var (z, inner, outer, a0, a1) in ZoneShapes())
        {
            bool held = z.Crown <= Map.Held;
            float share = z.LandmarkTotal == 0 ? 1f : (float)z.Landmarks / z.LandmarkTotal;
            Color bg = art
                // Carte détaillée : la zone préserve l'illustration. L'exploration reste
                // lisible par un voile court et sa couleur de progression.
                ? !held ? new Color(0.04f, 0.02f, 0.06f, 0.62f)
                : z.Discovered ? new Color(0.45f, 0.75f, 1f, 0.22f * (1f - share))
                : new Color(0.06f, 0.07f, 0.1f, 0.6f)
                // Carte du monde : l'état se lit d'abord.
                : !held ? new Color(0.13f, 0.06f, 0.12f)
                : !z.Discovered ? new Color(0.2f, 0.22f, 0.27f)
                : new Color(0.28f, 0.48f, 0.78f, 1f).Lerp(
                    new Color(0.45f, 0.75f, 1f), z.LandmarkTotal == 0 ? 1f : (float)z.Landmarks / z.LandmarkTotal);
            bool mine = z.Id == Map.Here;
            bool hover = z.Id == _hoverId;
            // Insets of 1 pixel and 0.01 radian leave a visible gap between neighbouring
            // sub-zones.
            Segment(c, inner + 1f, outer - 1f, a0 + 0.01f, a1 - 0.01f, bg,
                mine ? new Color(1f, 0.85f, 0.4f) : hover ? Colors.White : new Color(0, 0, 0, 0.5f),
                mine || hover ? 2.5f : 1f);

            // Sites de la sous-zone : un carré un peu décalé de son cœur. Rouge si l'un
            // des tiens y est plein.
            if (Map.Sites.Count(s => s.Zone == z.Id) > 0 && held)
            {
                // The 0.12 radian shift keeps the site square off the position dot, which sits at
                // the exact middle angle.
                Vector2 flag = c + Vector2.FromAngle((a0 + a1) / 2f + 0.12f) * ((inner + outer) / 2f);
                bool blocked = Map.Sites.Any(s => s.Zone == z.Id && s.Mine && s.Full);
                DrawRect(new Rect2(flag - new Vector2(3, 3), new Vector2(6, 6)),
                    blocked ? new Color(1, 0.45f, 0.35f) : new Color(1, 0.85f, 0.5f));
            }

            // Ta position : un point qui pulse au cœur de la sous-zone.
            if (mine)
            {
                Vector2 p = c + Vector2.FromAngle((a0 + a1) / 2f) * ((inner + outer) / 2f);
                DrawCircle(p, 4f + Mathf.Sin(t * 4f), new Color(1f, 0.85f, 0.4f));
            }
        }

        DrawLogistics(c, r, t);

        // La ville, au centre : l'illustration ou le disque plein.
        float city = CityRadius;
        if (art)
            labels.Add((c + new Vector2(0, city * 0.6f), "Ville", 13, new Color(1f, 0.92f, 0.7f)));
        else
        {
            DrawCircle(c, city, new Color(0.75f, 0.62f, 0.38f));
            DrawArc(c, city, 0, Mathf.Tau, 48, new Color(1f, 0.9f, 0.6f), 2f, true);
            labels.Add((c, "Ville", 13, new Color(1f, 0.92f, 0.7f)));
        }

        // Dessin verni : le texte reste à l'écran même zoomé, et lisible malgré les
        // couches colorées traversées.
        DrawSetTransformMatrix(Transform2D.Identity);
        foreach (var (at, text, size, color) in labels)
        {
            // Label positions are stored in map coordinates and go through View by hand now that
            // the transform is the identity.
            Vector2 p = View * at;
            float w = font.GetStringSize(text, fontSize: size).X;
            // The text is centred horizontally on its point and lowered by about a third of its
            // size so it sits roughly centred vertically.
            Vector2 origin = p + new Vector2(-w / 2f, size * 0.35f);
            DrawStringOutline(font, origin, text, HorizontalAlignment.Left, -1, size, 4, new Color(0, 0, 0, 0.85f));
            DrawString(font, origin, text, HorizontalAlignment.Left, -1, size, color);
        }
    }

    /// <summary>Rails, convois et épaves sur la carte — le réseau logistique.</summary>
    private void DrawLogistics(Vector2 c, float radius, float t)
    {
        var m = Map!;
        foreach (var rail in m.Rails)
        {
            // o is the non-"ville"/"front" end of the rail, and both ends are placed along its
            // zone's axis. A rail joining "ville" to "front" resolves no zone and is skipped.
            string o = rail.A is "ville" or "front" ? rail.B : rail.A;
            if (NodeAt(c, radius, rail.A, o) is not { } p || NodeAt(c, radius, rail.B, o) is not { } q) continue;
            // Posé : plein. Sinon : trait léger.
            var col = rail.Built ? new Color(0.85f, 0.8f, 0.7f, 0.9f) : new Color(0.85f, 0.8f, 0.7f, 0.35f);
            DrawLine(p, q, col, rail.Built ? 2.5f : 1.5f, true);
        }
        foreach (var v in m.Convoys)
        {
            if (NodeAt(c, radius, v.Zone, v.Zone) is not { } from) continue;
            Vector2 to = NodeAt(c, radius, v.Next, v.Zone) ?? from;
            // Progress is a percentage from 0 to 100. With no resolvable next node, the convoy
            // stays at its zone.
            Vector2 at = from.Lerp(to, v.Progress / 100f);
            DrawCircle(at, v.Mine ? 4.5f : 3f, v.Mine ? new Color(1f, 0.85f, 0.4f) : new Color(0.8f, 0.85f, 1f, 0.8f));
        }
        foreach (var wreck in m.Wrecks)
        {
            if (NodeAt(c, radius, wreck.Zone, wreck.Zone) is not { } p) continue;
            // Une croix clignotante, décalée du centre de la zone.
            p += new Vector2(-8, 6);
            var col = new Color(1f, 0.4f, 0.3f, 0.7f + 0.3f * Mathf.Sin(t * 3f));
            DrawLine(p - new Vector2(4, 4), p + new Vector2(4, 4), col, 2f);
            DrawLine(p - new Vector2(4, -4), p + new Vector2(4, -4), col, 2f);
        }
    }

    /// <summary>Centre d'un nœud du réseau sur la carte. La ville et le front n'ont pas
    /// de zone : on les place dans l'axe de la zone d'où l'on vient.</summary>
    private Vector2? NodeAt(Vector2 c, float radius, string node, string? from = null)
    {
        var zones = ZoneShapes().ToList();
        if (node is "ville" or "front")
        {
            var o = from == null ? (default, default, default, default, default) : zones.FirstOrDefault(s => s.Zone.Id == from);
            // A default tuple has a null Zone: the city or front is placed only relative to a
            // known zone.
            if (o.Zone == null) return null;
            float ang = (o.A0 + o.A1) / 2f;
            // The front sits on the outer edge of the zone's crown.
            return c + Vector2.FromAngle(ang) * (node == "ville" ? CityRadius : Ring(o.Zone.Crown).Outer);
        }
        var z = zones.FirstOrDefault(s => s.Zone.Id == node);
        if (z.Zone == null) return null;
        return c + Vector2.FromAngle((z.A0 + z.A1) / 2f) * ((z.Inner + z.Outer) / 2f);
    }

    public override void _GuiInput(InputEvent e)
    {
        switch (e)
        {
            case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp } wheelUp:
                ZoomBy(1.15f, wheelUp.Position);
                AcceptEvent();
                return;
            case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelDown } wheelDown:
                ZoomBy(1f / 1.15f, wheelDown.Position);
                AcceptEvent();
                return;
            case InputEventMagnifyGesture magnify:
                ZoomBy(magnify.Factor, magnify.Position);
                AcceptEvent();
                return;
            // Pavé tactile : deux doigts déplacent la carte.
            case InputEventPanGesture pan:
                _pan -= pan.Delta * 12f;
                ClampPan();
                QueueRedraw();
                AcceptEvent();
                return;
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } left:
                // Any left-button event ends a drag. A release stops here, so letting go after a
                // drag does not change the hover. A press falls through to the hover test.
                _dragging = false;
                if (!left.Pressed) return;
                break;
            case InputEventMouseMotion motion when motion.ButtonMask == MouseButtonMask.Left
                && (_zoom > 1f && (_dragging || motion.Relative.Length() >= 2f)):
                _dragging = true;
                _pan += motion.Relative;
                ClampPan();
                QueueRedraw();
                AcceptEvent();
                return;
        }

        if (e is not InputEventMouseMotion and not InputEventScreenTouch { Pressed: true }
            and not InputEventMouseButton { Pressed: true })
            return;
        Vector2? from = e switch
        {
            InputEventMouseMotion m => m.Position,
            InputEventScreenTouch t => t.Position,
            InputEventMouseButton b => b.Position,
            _ => null,
        };
        if (from is not Vector2 p || Map == null) return;
        Vector2 world = View.AffineInverse() * p;
        Vector2 c = Size / 2f;
        Vector2 off = world - c;
        float d = off.Length();
        float h = MathF.Atan2(off.Y, off.X);
        string text = "Survole une sous-zone pour son nom.";
        string? id = null;
        foreach (var (z, inner, outer, a0, a1) in ZoneShapes())
        {
            // Measures the angle from the sector start modulo Tau, so sectors crossing the ±π seam
            // are still hit. The point is inside when that offset is at most the sector width.
            float hh = Mathf.PosMod(h - a0, Mathf.Tau);
            if (d < inner || d > outer || hh > a1 - a0) continue;
            // There is no break: if shapes overlap, the last matching zone wins.
            id = z.Id;
            // Zone non explorée : on nomme la couronne et le secteur, pas un faux nom.
            text = z.Crown > Map.Held ? $"Couronne {z.Crown} · aux mains du Chaos"
                : !z.Discovered ? $"Couronne {z.Crown}, secteur {z.Sector} · inexplorée"
                : $"{z.Name} · points d'intérêt {z.Landmarks}/{z.LandmarkTotal}"
                  + $"{(Map.Sites.Count(s => s.Zone == z.Id) > 0 ? $" · {Map.Sites.Count(s => s.Zone == z.Id)} site(s)" : "")}"
                  + $"{(Map.Convoys.Count(cv => cv.Zone == z.Id) > 0 ? $" · {Map.Convoys.Count(cv => cv.Zone == z.Id)} convoi(s)" : "")}"
                  + $"{(Map.Wrecks.Count(w => w.Zone == z.Id) > 0 ? $" · {Map.Wrecks.Count(w => w.Zone == z.Id)} épave(s)" : "")}"
                  + $"{(z.Id == Map.Here ? " · tu es ici" : "")}";
        }
        // Entre les sous-zones (le pied d'un anneau), on nomme l'anneau.
        if (id == null)
        {
            // The ring is named only if no zone matched. Outside every ring, the default prompt
            // text stays.
            for (int cr = 1; cr <= Map.Crowns; cr++)
            {
                var (inner, outer) = Ring(cr);
                if (d >= inner && d <= outer)
                    text = cr <= Map.Held ? $"Couronne {cr} · tenue"
                        : cr == Map.Contested ? $"Couronne {cr} · front, disputée"
                        : $"Couronne {cr} · aux mains du Chaos";
            }
        }
        // Hovered fires and a redraw is queued only when the zone or the text changes, not on
        // every mouse move.
        if (id == _hoverId && text == _lastText) return;
        _hoverId = id;
        _lastText = text;
        Hovered?.Invoke(text);
        QueueRedraw();
    }
}
