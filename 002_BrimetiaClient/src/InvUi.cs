using System.Linq;
using Brimetia.Shared.Net;
using Godot;

namespace Brimetia.Client;

/// <summary>Shared styling and layout primitives of the whole inventory overlay.</summary>
internal static class InvUi
{
	/// <summary>One grid cell, in pixels.</summary>
	public const int Cell = 60;

	/// <summary>Artwork size inside a cell, in pixels.</summary>
	public const int IconSize = 40;

	public static readonly Color Gold = new(1, 0.85f, 0.35f);
	public static readonly Color Muted = new(1, 1, 1, 0.6f);
	public static readonly Color Accent = new(0.7f, 0.85f, 1f);
	public static readonly Color Error = new(1, 0.7f, 0.6f);
	public static readonly Color Blue = new(0.45f, 0.6f, 0.8f, 0.6f);
	public static readonly Color Amber = new(0.85f, 0.6f, 0.3f, 0.6f);
	/// <summary>
	/// Tabs can overlap. A line with both an ArtifactId and a BodyId shows under Équipement and
	/// Corps. Payloads that are not ItemLine match only Tout.
	/// </summary>
	public static readonly (string Title, System.Func<GridEntry, bool> Test)[] ItemTabs =
	[
		("Tout", _ => true),
		("Équipement", e => e.Payload is ItemLine l && l.ArtifactId != null),
		("Ressources", e => e.Payload is ItemLine l && l.ArtifactId == null && l.BodyId == null),
		("Corps", e => e.Payload is ItemLine l && l.BodyId != null),
	];

	/// <summary>Framed, widened window filling its overlay.</summary>
	public static VBoxContainer Window(PanelContainer p, Color border, Color? background = null)
	{
		p.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		p.OffsetLeft = 24;
		p.OffsetRight = -24;
		p.OffsetTop = 24;
		p.OffsetBottom = -24;
		// Stop keeps clicks inside the window from reaching whatever lies behind the overlay.
		p.MouseFilter = Control.MouseFilterEnum.Stop;
		p.AddThemeStyleboxOverride("panel", new StyleBoxFlat
		{
			BgColor = background ?? new Color(0.07f, 0.07f, 0.1f, 0.97f),
			BorderColor = border,
			BorderWidthBottom = 2,
			BorderWidthTop = 2,
			BorderWidthLeft = 2,
			BorderWidthRight = 2,
			CornerRadiusBottomLeft = 6,
			CornerRadiusBottomRight = 6,
			CornerRadiusTopLeft = 6,
			CornerRadiusTopRight = 6,
			ContentMarginLeft = 18,
			ContentMarginRight = 18,
			ContentMarginTop = 12,
			ContentMarginBottom = 12
		});
		// The theme's default font size applies to every descendant of the column that sets no
		// override.
		var column = new VBoxContainer { Theme = new Theme { DefaultFontSize = 18 } };
		column.AddThemeConstantOverride("separation", 8);
		p.AddChild(column);
		return column;
	}

	/// <summary>Title row of a window, with its status label returned for messages.</summary>
	public static (HBoxContainer Row, Label Status) Header(string title, System.Action close)
	{
		var row = new HBoxContainer();
		row.AddThemeConstantOverride("separation", 12);
		var heading = new Label { Text = title };
		heading.AddThemeFontSizeOverride("font_size", 24);
		row.AddChild(heading);
		var status = new Label
		{
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			Modulate = Error,
			VerticalAlignment = VerticalAlignment.Center,
			AutowrapMode = TextServer.AutowrapMode.WordSmart
		};
		status.AddThemeFontSizeOverride("font_size", 16);
		row.AddChild(status);
		var closeButton = new Button { Text = "Fermer", CustomMinimumSize = new Vector2(120, 44), FocusMode = Control.FocusModeEnum.None };
		closeButton.Pressed += close;
		row.AddChild(closeButton);
		return (row, status);
	}

	/// <summary>Bordered box backing one grid cell.</summary>
	public static StyleBoxFlat CellStyle(Color bg, Color border, int margin = 4)
	{
		var style = new StyleBoxFlat
		{
			BgColor = bg,
			BorderColor = border,
			BorderWidthBottom = 2,
			BorderWidthTop = 2,
			BorderWidthLeft = 2,
			BorderWidthRight = 2
		};
		style.ContentMarginLeft = style.ContentMarginRight = style.ContentMarginTop = style.ContentMarginBottom = margin;
		return style;
	}

	public static void Style(Button b, Color bg, Color border)
	{
		b.AddThemeStyleboxOverride("normal", CellStyle(bg, border));
		b.AddThemeStyleboxOverride("hover", CellStyle(bg.Lightened(0.12f), border.Lightened(0.2f)));
		b.AddThemeStyleboxOverride("pressed", CellStyle(bg.Darkened(0.2f), Gold));
		// A disabled button keeps its background, but its border is drawn at half alpha.
		b.AddThemeStyleboxOverride("disabled", CellStyle(bg, new Color(border, border.A * 0.5f)));
		// An empty focus box hides the focus ring.
		b.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
	}

	/// <summary>Panel holding a scrollable grid or list.</summary>
	public static PanelContainer Frame()
	{
		var p = new PanelContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
		p.AddThemeStyleboxOverride("panel", CellStyle(new Color(0.05f, 0.05f, 0.08f, 0.9f), new Color(0.35f, 0.45f, 0.6f, 0.45f), 10));
		return p;
	}

	/// <summary>Thin charge gauge of an artifact.</summary>
	public static ProgressBar Bar(Color fill)
	{
		// The range 0 to 1 means the value is the charge fraction.
		var b = new ProgressBar { ShowPercentage = false, MinValue = 0, MaxValue = 1, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
		b.AddThemeStyleboxOverride("background", CellStyle(new Color(0.12f, 0.12f, 0.16f, 1f), new Color(1, 1, 1, 0.2f), 0));
		b.AddThemeStyleboxOverride("fill", new StyleBoxFlat { BgColor = fill });
		return b;
	}

	/// <summary>Small text used as a hint under a title.</summary>
	public static Label Small(string text, Color? color = null, int size = 15)
	{
		var l = new Label { Text = text, Modulate = color ?? Colors.White };
		l.AddThemeFontSizeOverride("font_size", size);
		return l;
	}

	/// <summary>Plain text button of a window.</summary>
	public static Button Action(string text, System.Action pressed, int width = 130)
	{
		var b = new Button { Text = text, CustomMinimumSize = new Vector2(width, 44), FocusMode = Control.FocusModeEnum.None };
		b.AddThemeFontSizeOverride("font_size", 17);
		b.Pressed += pressed;
		return b;
	}

	/// <summary>Artwork of a definition, or null when it has none.</summary>
	public static TextureRect? Icon(string defId, int size = IconSize)
	{
		var rect = InventoryPanel.Icon(defId);
		if (rect == null) return null;
		rect.CustomMinimumSize = new Vector2(size, size);
		rect.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
		rect.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
		// Ignore lets clicks and drags fall through the artwork to the cell under it.
		rect.MouseFilter = Control.MouseFilterEnum.Ignore;
		return rect;
	}

	public static void Center(Control parent, Control child)
	{
		var box = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		box.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		box.AddChild(child);
		parent.AddChild(box);
	}

	/// <summary>First letters of the first two significant words of a name, for entries without artwork.</summary>
	public static string Initials(string name)
	{
		// Words of two letters or fewer are skipped. "Épée de feu" gives "ÉF". A name with no
		// longer word gives an empty string.
		return string.Concat(name.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
			.Where(w => w.Length > 2).Take(2).Select(w => char.ToUpperInvariant(w[0])));
	}

	/// <summary>
	/// Unknown kinds are shown as they are, and null gives an empty name.
	/// </summary>
	public static string SlotName(string kind) => kind switch
	{
		"offense" => "offensif",
		"defense" => "défensif",
		"support" => "appui",
		_ => kind ?? ""
	};

	/// <summary>
	/// Every kind other than offense and defense, support included, is green.
	/// </summary>
	public static Color SlotColor(string kind) => kind switch
	{
		"offense" => new Color(0.95f, 0.45f, 0.4f),
		"defense" => new Color(0.45f, 0.7f, 0.95f),
		_ => new Color(0.5f, 0.85f, 0.5f)
	};

	/// <summary>
	/// The artifact flag only changes the colour of rarities not listed here.
	/// </summary>
	public static Color RarityColor(string rarity, bool artifact) => rarity switch
	{
		"rare" => new Color(0.75f, 0.55f, 1f),
		"peu courante" => new Color(0.45f, 0.8f, 1f),
		_ when artifact => Gold,
		_ => new Color(0.85f, 0.85f, 0.85f)
	};

	/// <summary>Inventory identity of a stack line: definition plus tracked fields.</summary>
	public static string Key(ItemLine i) => $"{i.DefId}:{i.ArtifactId}:{i.BodyId}";

	/// <summary>Grid cell of a stack line: border from its rarity, a portrait for a body line.</summary>
	public static GridEntry Entry(ItemLine i) => new(Key(i), i.DefId, i.Name, i.Quantity,
		RarityColor(i.Rarity ?? "", i.ArtifactId != null), false, i.Bound, i.BodyId != null, i);

	/// <summary>Queues every child of a node for freeing.</summary>
	public static void Clear(Node n)
	{
		// QueueFree frees children at the end of the frame, so they still count as children until
		// then.
		foreach (Node c in n.GetChildren())
		{
			c.QueueFree();
		}
	}

	/// <summary>
	/// Payload of a drag&amp;drop between two slots of the inventory overlay: side ("bag" or an equipment slot
	/// kind) and the Key of the dragged item.
	/// </summary>
	public static Variant DragData(DragItem d) => $"inv\n{d.Side}\n{d.Key}";

	/// <summary>
	/// Returns null for anything not built by DragData, so drags from elsewhere are ignored.
	/// Splitting into at most three parts keeps any further newlines inside the Key.
	/// </summary>
	public static DragItem? FromDrag(Variant v)
	{
		if (v.VariantType != Variant.Type.String) return null;
		var parts = v.AsString().Split('\n', 3);
		return parts.Length != 3 || parts[0] != "inv" ? null : new DragItem(parts[1], parts[2]);
	}

	public sealed record DragItem(string Side, string Key);

	/// <summary>Ghost drawn under the cursor while an item is dragged: the artwork, or its initials.</summary>
	public static Control DragPreview(string defId, bool body, string name)
	{
		var root = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
		// The offset of minus half a Cell centres the ghost on the cursor (60 / 2 = 30).
		var box = new Panel { Size = new Vector2(Cell, Cell), Position = new Vector2(-30, -30), Modulate = new Color(1, 1, 1, 0.85f) };
		box.AddThemeStyleboxOverride("panel", CellStyle(new Color(0.12f, 0.12f, 0.16f, 1f), Gold));
		// Artwork comes first, then a still body portrait for bodies, and initials only when
		// neither exists.
		Control? art = (Control?)Icon(defId) ?? (body
			? new Portrait(Portrait.Look.Body, defId) { CustomMinimumSize = new Vector2(52, 52), Still = true }
			: null);
		if (art != null)
		{
			Center(box, art);
		}
		else
		{
			var initials = new Label { Text = Initials(name), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
			initials.SetAnchorsPreset(Control.LayoutPreset.FullRect);
			box.AddChild(initials);
		}
		root.AddChild(box);
		return root;
	}

	/// <summary>Single slot currently lit up as a drop target, restored once a drag ends elsewhere.</summary>
	private static Control? _dropHighlight;
	private static Color _dropHighlightWas;

	public static void HighlightDrop(Control? target)
	{
		// Without this early return, calling again on the same slot during a drag would save the
		// already-lit colour as the one to restore.
		if (_dropHighlight == target) return;
		// The previous slot may already have been freed, for example by Clear during a rebuild, so
		// it is restored only while still valid.
		if (_dropHighlight is { } was && GodotObject.IsInstanceValid(was)) was.Modulate = _dropHighlightWas;
		// Passing null ends the highlight without lighting anything new.
		if ((_dropHighlight = target) == null) return;
		_dropHighlightWas = target.Modulate;
		// Channels above 1 brighten the slot and tint it green.
		target.Modulate = new Color(0.8f, 1.25f, 0.8f, 1f);
	}
}

/// <summary>One cell of the bag grid: what it is and how to show it.</summary>
public sealed record GridEntry(string Key, string DefId, string Name, int Quantity, Color Border, bool Dim,
	bool Bound, bool Body, object Payload);
