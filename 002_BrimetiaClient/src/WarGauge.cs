using Godot;

namespace Brimetia.Client;

/// <summary>
/// The rise-vs-collapse meter at the top of the command screen: 0 sits
/// in the middle, bad reads slide it left, good reads slide it right.
/// Drawn entirely in code so the reference needs no art asset.
/// </summary>
public partial class WarGauge : Control
{
    private float _value;

    public float Value
    {
        get => _value;
        set
        {
            // Clamping keeps fillEnd inside the bounds.
            _value = Mathf.Clamp(value, -100f, 100f);
            QueueRedraw();
        }
    }

    public override void _Draw()
    {
        var bounds = new Rect2(Vector2.Zero, Size);
        DrawRect(bounds, new Color(0.08f, 0.07f, 0.09f, 0.9f));

        float mid = bounds.Size.X / 2f;
        float half = bounds.Size.X / 2f;
        // Maps -100..100 across the full width: at 200 px wide, -50 gives fillEnd 50, so the bar
        // runs from 50 to the centre at 100.
        float fillEnd = mid + (_value / 100f) * half;

        // Below zero the rect starts at fillEnd so its width stays positive.
        var fill = _value < 0f
            ? new Rect2(fillEnd, 2f, mid - fillEnd, bounds.Size.Y - 4f)
            : new Rect2(mid, 2f, fillEnd - mid, bounds.Size.Y - 4f);
        // Exactly -75 reads orange; zero and above read green.
        var band = _value < -75f
            ? new Color(0.85f, 0.20f, 0.18f, 1f)
            : _value < 0f
                ? new Color(0.80f, 0.45f, 0.20f, 1f)
                : new Color(0.30f, 0.75f, 0.40f, 1f);
        DrawRect(fill, band);

        foreach (float threshold in new[] { -90f, -75f, -50f })
        {
            float x = mid + (threshold / 100f) * half;
            DrawLine(new Vector2(x, 0), new Vector2(x, bounds.Size.Y),
                new Color(1f, 1f, 1f, 0.35f), 1f);
        }
        DrawLine(new Vector2(mid, 0), new Vector2(mid, bounds.Size.Y),
            new Color(1f, 1f, 1f, 0.8f), 2f);
        DrawRect(bounds, new Color(1f, 1f, 1f, 0.4f), false, 1f);
    }
}
