using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Base of a UI Toolkit screen. The screen is shown and hidden by enabling and disabling
/// its UIDocument's GameObject: the document builds its tree when enabled, the screen binds
/// it and is told it is shown; when disabled the tree leaves the panel and the screen is
/// told it is hidden.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public abstract class UITKScreen : MonoBehaviour
{
    /// <summary>The screen's root element, from its UIDocument.</summary>
    public VisualElement Root { get; private set; }

    /// <summary>True from <see cref="OnShown"/> until <see cref="OnHidden"/>.</summary>
    public bool IsShown { get; private set; }

    private void OnEnable()
    {
        Root = GetComponent<UIDocument>().rootVisualElement;
        OnBind(Root);
        IsShown = true;
        OnShown();
    }

    private void OnDisable()
    {
        IsShown = false;
        OnHidden();
    }

    public virtual void OnShown() { }

    public virtual void OnHidden() { }

    /// <summary>Finds the screen's elements in a freshly built tree and hooks them up.</summary>
    protected abstract void OnBind(VisualElement root);
}
