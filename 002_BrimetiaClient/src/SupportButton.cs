/*
 * Draws a round support-item button and turns left clicks inside its circle into a Used event. The
 * owner sets the item through SetItem, positions the button with PlaceAt and keeps Cooldown,
 * FullCooldown and Active up to date. _Process advances a private clock and requests a redraw
 * while visible. _Draw reads those values to paint the body, icon, cooldown sector, ring and
 * hotkey tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimetia.Shared.Sim;
using Godot;

namespace Brimetia.Client;

/// <summary>Pentagon support-item button: item icon over a cooldown wash, hotkey corner tag.</summary>
public partial class SupportButton : Control
{
    public string Item { get; private set; } = "";
    public float Cooldown { get; set; }       // seconds remaining (0 = ready)
    public float FullCooldown { get; set; } = 1; // for the wash ratio
    public event Action? Used;
    /// <summary>Buff timer remaining (0 = inactive). When > 0, ring glows in Accent.</summary>
    public float Active { get; set; }
    public string Key { get; set; } = "";
    public Color Accent { get; init; } = Colors.White;
    public float Radius { get; set; } = 36;
    public string Fallback { get; set; } = ""; // text when no icon art
    Texture2D? _icon;
    /// <summary>
    /// _pressedAt starts well in the past, so the press shrink in _Draw stays at zero until the
    /// first press.
    /// </summary>
    double _clock, _pressedAt = -10;

    public SupportButton()
    {
        MouseFilter = MouseFilterEnum.Stop;
        FocusMode = FocusModeEnum.None;
    }

    public void SetItem(string item, string tooltip)
    {
        TooltipText = tooltip;
        // Passing the same item again skips reloading and rescaling the texture, but the tooltip
        // above is still refreshed.
        if (item == Item) { return; }
        Item = item;
        _icon = null;
        string path = $"res://assets/icons/{item}.png";
        if (item.Length > 0 && ResourceLoader.Exists(path))
        {
            var img = GD.Load<Texture2D>(path).GetImage();
            // The icon is upscaled by a whole number to about 1.1 times the radius. With Radius 36
            // and 16-pixel art, 39 / 16 = 2 gives a 32-pixel icon. Art already larger than that
            // target keeps scale 1 and is never shrunk.
            int scale = Mathf.Max(1, (int)(Radius * 1.1f) / Mathf.Max(img.GetWidth(), img.GetHeight()));
            img.Resize(img.GetWidth() * scale, img.GetHeight() * scale, Image.Interpolation.Nearest);
            _icon = ImageTexture.CreateFromImage(img);
        }
        QueueRedraw();
    }

    public void PlaceAt(Vector2 center)
    {
        // The control becomes a square of side 2·Radius centred on the point, so hit testing and
        // drawing can treat Size / 2 as the centre.
        Size = new Vector2(Radius, Radius) * 2;
        Position = center - Size / 2;
    }

    public void Press()
    {
        _pressedAt = _clock;
        Used?.Invoke();
        // Used fires on every press, ready or not. While Cooldown is above zero, an error sound
        // also plays.
        if (Cooldown > 0) { Sfx.Play("ui_error", 0); }
    }

    public override void _GuiInput(InputEvent e)
    {
        // Only left presses within Radius of the centre count, so clicks in the square's corners
        // pass through untouched.
        if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left
            && mb.Position.DistanceTo(Size / 2) <= Radius)
        {
            Press();
            AcceptEvent();
        }
    }

    public override void _Process(double delta)
    {
        _clock += delta;
        // Redrawing every frame keeps the press shrink and the active pulse animating, since both
        // depend on _clock.
        if (Visible) { QueueRedraw(); }
    }

    public override void _Draw()
    {
        var c = Size / 2;
        bool ready = Cooldown <= 0;
        // After a press this value falls from 1 to 0 over 0.15 s, shrinking the drawn radius by up
        // to 8 percent.
        float press = Mathf.Clamp(1 - (float)(_clock - _pressedAt) / 0.15f, 0, 1);
        float r = Radius * (1 - 0.08f * press);

        // Body: filled circle, tinted by the accent when ready.
        DrawCircle(c, r, ready ? new Color(Accent, 0.35f) : new Color(0.25f, 0.25f, 0.3f, 0.5f));
        if (_icon is not null)
        {
            DrawTexture(_icon, c - _icon.GetSize() / 2, ready ? Colors.White : new Color(1, 1, 1, 0.45f));
        }
        else if (Fallback.Length > 0 && ready)
        {
            DrawString(ThemeDB.FallbackFont, c + new Vector2(-r, 6), Fallback,
                HorizontalAlignment.Center, r * 2, 16, Colors.White);
        }

        // Cooldown wash: clockwise sector shrink + remaining seconds.
        if (!ready)
        {
            // The 0.01 floor on FullCooldown avoids dividing by zero.
            float frac = Mathf.Clamp(Cooldown / Mathf.Max(0.01f, FullCooldown), 0, 1);
            var pts = new List<Vector2> { c };
            // The dark sector starts at the top and sweeps clockwise, since screen y points down,
            // by the remaining fraction. For example, frac 0.5 gives 16 segments over half a turn.
            // The minimum of 2 steps keeps a valid polygon for tiny fractions.
            int steps = Mathf.Max(2, (int)(32 * frac));
            for (int i = 0; i <= steps; i++)
            {
                float a = -Mathf.Pi / 2 + Mathf.Tau * frac * i / steps;
                pts.Add(c + Vector2.FromAngle(a) * r);
            }
            if (pts.Count >= 3) { DrawColoredPolygon(pts.ToArray(), new Color(0, 0, 0, 0.45f)); }
            // Below 10 s one decimal is shown (3.24 shows as 3.2); otherwise the value is rounded
            // up (12.3 shows as 13).
            DrawString(ThemeDB.FallbackFont, c + new Vector2(-r, 7),
                Cooldown < 10 ? $"{Cooldown:F1}" : $"{Mathf.CeilToInt(Cooldown)}",
                HorizontalAlignment.Center, r * 2, 20, Colors.White);
        }

        // Ring: pulse while active.
        float pulse = Active > 0 ? 0.6f + 0.3f * Mathf.Sin((float)_clock * 6) : 0.5f;
        DrawArc(c, r, 0f, Mathf.Tau, 48, Active > 0 ? new Color(Accent, pulse) : new Color(1, 1, 1, ready ? 0.7f : 0.35f),
            Active > 0 ? 4 : 2);

        // Hotkey corner tag.
        if (Key.Length > 0)
        {
            // The tag sits toward the bottom-right of the circle.
            var tag = c + new Vector2(r * 0.7f, r * 0.7f);
            DrawCircle(tag, 11, new Color(0, 0, 0, 0.75f));
            DrawString(ThemeDB.FallbackFont, tag + new Vector2(-11, 5), Key,
                HorizontalAlignment.Center, 22, 14, Colors.White);
        }
    }
}
