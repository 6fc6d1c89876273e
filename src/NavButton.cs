using UnityEngine.UIElements;

/// <summary>
/// A button that takes the player to another screen.
/// </summary>
[UxmlElement]
public partial class NavButton : Button
{
}
