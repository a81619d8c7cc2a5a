using Godot;

namespace Brimetia.Client;

public partial class WorldView : Node2D
{
}
