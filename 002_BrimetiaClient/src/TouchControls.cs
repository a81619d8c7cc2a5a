using Godot;

namespace Brimetia.Client;

/// <summary>
/// Stick virtuel des écrans tactiles. Un doigt posé dans le quart bas gauche de l'écran
/// devient le centre du stick ; son écart donne la direction et l'allure de la marche.
/// Le contrôle couvre le HUD sans prendre la souris : les boutons restent cliquables.
/// </summary>
public partial class TouchControls : Control
{
    /// <summary>Écart du doigt, en pixels, qui donne la pleine vitesse.</summary>
    private const float Radius = 70f;

    private int _finger = -1;
    private Vector2 _origin, _at;

    /// <summary>Marche demandée : longueur 0 au repos, 1 au bord du stick.</summary>
    public Vector2 Move { get; private set; }

    public TouchControls() => MouseFilter = MouseFilterEnum.Ignore;

    public override void _Input(InputEvent e)
    {
        if (!Visible) return;
        switch (e)
        {
            // Only one finger drives the stick; the others stay free for the buttons.
            case InputEventScreenTouch { Pressed: true } t when _finger < 0
                && t.Position.X < Size.X / 2 && t.Position.Y > Size.Y / 2:
                _finger = t.Index;
                _origin = _at = t.Position;
                break;
            case InputEventScreenTouch { Pressed: false } t when t.Index == _finger:
                _finger = -1;
                break;
            case InputEventScreenDrag d when d.Index == _finger:
                _at = d.Position;
                break;
            default:
                return;
        }
        // Example: a finger 35 px right of where it landed gives (0.5, 0); past 70 px it stays at 1.
        Move = _finger < 0 ? Vector2.Zero : (_at - _origin).LimitLength(Radius) / Radius;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // At rest the stick waits at its default place, in the bottom-left corner.
        var center = _finger < 0 ? new Vector2(Radius + 40f, Size.Y - Radius - 40f) : _origin;
        DrawCircle(center, Radius, new Color(1, 1, 1, 0.12f));
        DrawArc(center, Radius, 0f, Mathf.Tau, 48, new Color(1, 1, 1, 0.35f), 2f);
        DrawCircle(center + Move * Radius, Radius * 0.45f, new Color(1, 1, 1, 0.4f));
    }
}
