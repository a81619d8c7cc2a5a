/*
 * Builds a full-screen hunt board from an OpenPanelMsg once the node enters the tree. It shows a
 * title (or a default one when empty), an optional note, then a scrolling list with one block per
 * hunt: name, families and boss, optional summary, and a launch button that is disabled for locked
 * hunts. Pressing an open hunt's button plays a sound, raises Chosen with that hunt's id and frees
 * the panel without the click sound. The close button and Escape free it with a click.
 */
using System;
using Brimetia.Shared.Net;
using Godot;

namespace Brimetia.Client;

/// <summary>Tableau des chasses.</summary>
public partial class HuntBoardPanel : PanelContainer
{
	/// <summary>
	/// Read only in _Ready. Its Title, Note and Hunts are used with no null checks.
	/// </summary>
	private readonly OpenPanelMsg _msg;
	/// <summary>
	/// Raised with the chosen hunt's id just before the panel queues itself for freeing.
	/// </summary>
	public event Action<string> Chosen;

	public HuntBoardPanel(OpenPanelMsg msg)
	{
		_msg = msg;
	}

	public override void _Ready()
	{
		AnchorLeft = 0;
		AnchorRight = 1;
		AnchorTop = 0;
		AnchorBottom = 1;
		// These offsets inset the stretched panel 24 px from the sides and the bottom, and 96 px
		// from the top.
		OffsetLeft = 24;
		OffsetRight = -24;
		OffsetTop = 96;
		OffsetBottom = -24;
		// Stop keeps clicks from reaching whatever lies under the board.
		MouseFilter = MouseFilterEnum.Stop;
		AddThemeStyleboxOverride("panel", DialoguePanel.PanelStyle());

		var box = new VBoxContainer();
		box.AddThemeConstantOverride("separation", 10);
		AddChild(box);

		box.AddChild(
			new Label
			{
				Text = _msg.Title.Length > 0 ? _msg.Title : "Tableau des chasses",
				ThemeTypeVariation = "HeaderMedium",
			}
		);

		if (_msg.Note.Length > 0)
			box.AddChild(
				new Label
				{
					Text = _msg.Note,
					AutowrapMode = TextServer.AutowrapMode.WordSmart,
					Modulate = new Color(0.8f, 0.85f, 0.95f),
				}
			);

		var scroll = new ScrollContainer
		{
			SizeFlagsVertical = SizeFlags.ExpandFill,
			HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
		};
		box.AddChild(scroll);

		var list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
		list.AddThemeConstantOverride("separation", 12);
		scroll.AddChild(list);

		// Counts only open hunts, because bind++ runs only when hunt.Open is true. With hunts
		// locked, open, open, the second and third hunts get indices 0 and 1.
		int bind = 0;
		foreach (var hunt in _msg.Hunts)
		{
			var col = new VBoxContainer();
			col.AddThemeConstantOverride("separation", 4);
			var title = new Label
			{
				Text = hunt.Name + (hunt.Cleared ? "  ✓" : ""),
				Modulate = hunt.Open
					? new Color(1f, 0.92f, 0.7f)
					: new Color(1f, 1f, 1f, 0.55f),
			};
			title.AddThemeFontSizeOverride("font_size", 22);
			col.AddChild(title);

			// For example, families "loups" and boss "X" give "loups · boss : X". An empty boss
			// leaves only the families.
			string compo = hunt.Families + (hunt.Boss.Length > 0 ? " · boss : " + hunt.Boss : "");
			col.AddChild(
				new Label
				{
					Text = compo,
					AutowrapMode = TextServer.AutowrapMode.WordSmart,
					Modulate = new Color(0.75f, 0.85f, 1f, hunt.Open ? 1f : 0.55f),
				}
			);
			if (hunt.Summary.Length > 0)
				col.AddChild(
					new Label
					{
						Text = hunt.Summary,
						AutowrapMode = TextServer.AutowrapMode.WordSmart,
						Modulate = new Color(1f, 1f, 1f, hunt.Open ? 0.85f : 0.45f),
					}
				);

			var go = new Button
			{
				Text = hunt.Open ? "Partir · " + hunt.Note : "Verrouillée · " + hunt.Note,
				Disabled = !hunt.Open,
				FocusMode = FocusModeEnum.None,
				CustomMinimumSize = new Vector2(0, 52),
				AutowrapMode = TextServer.AutowrapMode.WordSmart,
			};
			// Each Pressed lambda captures the id of its own hunt.
			string id = hunt.Id;
			go.Pressed += () =>
			{
				Sfx.Play("portal");
				Chosen?.Invoke(id);
				// The close is silent because the portal sound has already played.
				Close(true);
			};
			if (hunt.Open && KeyHint.Number(bind++) is { } k)
				KeyHint.Bind(go, k);
			col.AddChild(go);
			list.AddChild(col);
			list.AddChild(new HSeparator());
		}

		// Adds a placeholder so an empty list doesn't leave the scroll area blank.
		if (_msg.Hunts.Length == 0)
			list.AddChild(new Label { Text = "Aucune chasse n'est affichée pour l'instant." });

		var close = new Button
		{
			Text = "Fermer",
			FocusMode = FocusModeEnum.None,
			CustomMinimumSize = new Vector2(0, 48),
		};
		close.Pressed += () => Close();
		box.AddChild(close);
	}

	public void Close(bool silent = false)
	{
		if (!silent)
			Sfx.Play("ui_click");
		QueueFree();
	}

	public override void _UnhandledInput(InputEvent e)
	{
		// Echo is ignored so a held Escape is handled once. Marking it handled keeps other nodes
		// from reacting to the same key.
		if (e is InputEventKey k && k.Pressed && !k.Echo && k.PhysicalKeycode == Key.Escape)
		{
			Close();
			GetViewport().SetInputAsHandled();
		}
	}
}
