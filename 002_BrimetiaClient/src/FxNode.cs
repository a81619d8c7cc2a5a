using System;
using Godot;

namespace Brimetia.Client;

/// <summary>Generic effect node: draw via the supplied action whenever redrawn.</summary>
public partial class FxNode : Node2D
{
    public Action<CanvasItem>? Drawer;
    /// <summary>
    /// Nothing draws while Drawer is null. Assigning it does not queue a redraw.
    /// </summary>
    public override void _Draw() => Drawer?.Invoke(this);
}

public partial class FxControl : Control
{
    public Action<Control>? Drawer;
    public override void _Draw() => Drawer?.Invoke(this);
}
