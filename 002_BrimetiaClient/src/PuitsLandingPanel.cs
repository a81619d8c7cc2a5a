/*
 * Builds a bottom-centred landing panel where the player picks between going one floor deeper and
 * climbing back up with the bag, and can also open the bag or dismiss the panel. The constructor
 * only stores the message and floor count, and the controls are built in `_Ready`. Only the two
 * big choices raise `Decided` before the panel frees itself. "Stay" frees it silently, and "Bag"
 * raises `Inventory` while leaving it open.
 */
using Godot;
using Brimetia.Shared.Net;

namespace Brimetia.Client;

// Palier : descendre d'un étage de plus, ou remonter avec le sac.
public partial class PuitsLandingPanel : PanelContainer
{
	readonly PuitsLandingMsg _msg;
	readonly int _floors;

	public event System.Action<PuitsDecision>? Decided;
	public event System.Action? Inventory;

	public PuitsLandingPanel(PuitsLandingMsg msg, int floors)
	{
		_msg = msg;
		_floors = floors;
	}

	public override void _Ready()
	{
		AnchorLeft = 0.5f;
		AnchorRight = 0.5f;
		AnchorTop = 1f;
		AnchorBottom = 1f;
		// Top and bottom offsets are both -60 and the panel grows toward Begin, so it expands
		// upward from 60 px above the bottom edge as content is added.
		GrowVertical = GrowDirection.Begin;
		// Left and right offsets of ±330 around the centre anchor make the panel 660 px wide.
		OffsetLeft = -330;
		OffsetRight = 330;
		OffsetTop = -60;
		OffsetBottom = -60;
		MouseFilter = MouseFilterEnum.Stop;
		AddThemeStyleboxOverride("panel", DialoguePanel.PanelStyle());

		var box = new VBoxContainer();
		box.AddThemeConstantOverride("separation", 10);
		AddChild(box);

		box.AddChild(new Label
		{
			Text = $"Palier · étage {_msg.Floor}",
			ThemeTypeVariation = "HeaderMedium",
		});
		// The hint line is added only when the message carries non-empty text.
		if (_msg.Next.Length > 0)
			box.AddChild(new Label
			{
				Text = _msg.Next,
				AutowrapMode = TextServer.AutowrapMode.WordSmart,
				Modulate = new Color(0.85f, 0.9f, 1f, 1f),
			});
		box.AddChild(new Label
		{
			Text = $"Record : étage {_msg.Best}/{_floors}. Pas de soin au palier, " +
				"et la mort détruit le sac et tout ce que tu as ramassé.",
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			Modulate = new Color(1, 1, 1, 0.8f),
		});

		var rows = new HBoxContainer();
		rows.AddThemeConstantOverride("separation", 12);
		var descend = Big($"Descendre à l'étage {_msg.NextFloor}");
		descend.AddThemeColorOverride("font_color", new Color(1f, 0.7f, 0.5f, 1f));
		descend.Pressed += () => Decide(PuitsDecision.Descend);
		var lift = Big("Remonter avec ton sac");
		lift.Pressed += () => Decide(PuitsDecision.Ascend);
		KeyHint.Bind(descend, Key.Key1);
		KeyHint.Bind(lift, Key.Key2);
		rows.AddChild(descend);
		rows.AddChild(lift);
		box.AddChild(rows);

		var utils = new HBoxContainer();
		utils.AddThemeConstantOverride("separation", 12);
		var bag = new Button
		{
			Text = "Sac",
			FocusMode = FocusModeEnum.None,
			CustomMinimumSize = new Vector2(0, 48),
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
		};
		bag.Pressed += () => Inventory?.Invoke();
		var stay = new Button
		{
			Text = "Rester",
			FocusMode = FocusModeEnum.None,
			CustomMinimumSize = new Vector2(0, 48),
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
		};
		// Closes without raising `Decided`, so listeners get no choice.
		stay.Pressed += () => { Sfx.Play("ui_select"); QueueFree(); };
		KeyHint.Bind(bag, Key.I);
		KeyHint.Bind(stay, Key.Escape);
		utils.AddChild(bag);
		utils.AddChild(stay);
		box.AddChild(utils);
	}

	// Les choix « grand geste » du palier : boutons hauts.
	static Button Big(string text) => new()
	{
		Text = text,
		FocusMode = FocusModeEnum.None,
		CustomMinimumSize = new Vector2(0, 56),
		SizeFlagsHorizontal = SizeFlags.ExpandFill,
	};

	void Decide(PuitsDecision d)
	{
		// Descending plays "stairs" and ascending plays "chest_latch".
		Sfx.Play(d == PuitsDecision.Descend ? "stairs" : "chest_latch");
		Decided?.Invoke(d);
		QueueFree();
	}
}
