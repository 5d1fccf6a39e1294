// Stand-in for the game's widget system (not the real one): a tree of widgets with positions,
// sizes, scales, transforms and hit tests, and only the members the mod calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Engine;
using Engine.Input;

namespace Game;

public enum WidgetAlignment { Near, Stretch }

/// <summary>The frame's touches, set by the host's frame and shared by every widget.</summary>
public sealed class WidgetInput
{
    public IReadOnlyList<TouchLocation> TouchLocations { get; set; } = [];
}

public class Widget
{
    static readonly WidgetInput s_input = new();

    public string Name { get; set; }
    public bool IsVisible { get; set; } = true;
    public bool IsHitTestVisible { get; set; } = true;
    public WidgetAlignment HorizontalAlignment { get; set; }
    public WidgetAlignment VerticalAlignment { get; set; }
    /// <summary>Zero means no size of its own: a stretched widget then takes its parent's.</summary>
    public Vector2 Size { get; set; }
    /// <summary>The top left corner in the parent's units.</summary>
    public Vector2 Position { get; set; }
    /// <summary>The parent's units to one of this widget's.</summary>
    public float Scale { get; set; } = 1;
    public Widget ParentWidget { get; internal set; }
    public WidgetInput Input => s_input;

    public Vector2 ActualSize => Size == Vector2.Zero && HorizontalAlignment == WidgetAlignment.Stretch && ParentWidget != null ? ParentWidget.ActualSize : Size;
    public float GlobalScale => Scale * (ParentWidget?.GlobalScale ?? 1);
    Matrix GlobalTransform => Matrix.CreateScale(Scale) * Matrix.CreateTranslation(Position) * (ParentWidget?.GlobalTransform ?? Matrix.Identity);
    public Matrix InvertedGlobalTransform => Matrix.Invert(GlobalTransform, out var inverted) ? inverted : Matrix.Identity;
    public Vector2 WidgetToScreen(Vector2 point) => Vector2.Transform(point, GlobalTransform);
    public Vector2 ScreenToWidget(Vector2 point) => Vector2.Transform(point, InvertedGlobalTransform);

    /// <summary>The topmost visible widget of the whole tree under a screen point.</summary>
    public Widget HitTestGlobal(Vector2 point, Func<Widget, bool> predicate)
    {
        var root = this;
        while (root.ParentWidget != null) root = root.ParentWidget;
        return root.HitTest(point, predicate);
    }

    internal virtual Widget HitTest(Vector2 point, Func<Widget, bool> predicate)
    {
        var p = ScreenToWidget(point);
        bool inside = p.X >= 0 && p.Y >= 0 && p.X < ActualSize.X && p.Y < ActualSize.Y;
        return IsVisible && IsHitTestVisible && inside && (predicate == null || predicate(this)) ? this : null;
    }
}

public sealed class WidgetsList(ContainerWidget owner) : Collection<Widget>
{
    protected override void InsertItem(int index, Widget item)
    {
        item.ParentWidget = owner;
        base.InsertItem(index, item);
    }

    /// <summary>The first widget of the type and name in the list, or with recursive in the whole subtree.</summary>
    public T Find<T>(string name, bool recursive) where T : Widget
    {
        foreach (var widget in this)
        {
            if (widget is T match && widget.Name == name) return match;
            if (recursive && widget is ContainerWidget container && container.Children.Find<T>(name, true) is T found) return found;
        }
        return null;
    }
}

/// <summary>A container is no hit target of its own; its children are, the last added on top.</summary>
public class ContainerWidget : Widget
{
    public ContainerWidget() => Children = new WidgetsList(this);
    public WidgetsList Children { get; }

    internal override Widget HitTest(Vector2 point, Func<Widget, bool> predicate)
    {
        for (int i = Children.Count - 1; IsVisible && i >= 0; i--)
            if (Children[i].HitTest(point, predicate) is Widget hit) return hit;
        return null;
    }
}

public class CanvasWidget : ContainerWidget
{
    public void SetWidgetPosition(Widget widget, Vector2 position) => widget.Position = position;
}

public class ButtonWidget : Widget
{
    public string Text { get; set; }
    /// <summary>True for the frame in which the button is clicked; set by the host's frame.</summary>
    public bool IsClicked { get; set; }
}

public class BevelledButtonWidget : ButtonWidget
{
    public Color Color { get; set; }
    public Color BevelColor { get; set; }
    public Color CenterColor { get; set; }
    public bool IsAutoCheckingEnabled { get; set; }
}

public class BevelledRectangleWidget : Widget
{
    public float RoundingRadius { get; set; }
    public int RoundingCount { get; set; }
    public float BevelSize { get; set; }
    public Color CenterColor { get; set; }
    public Color BevelColor { get; set; }
    public Color ShadowColor { get; set; }
}

public class ClickableWidget : Widget { }

public class ShortInventoryWidget : Widget { }
