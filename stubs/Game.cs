// Stand-in for the game (not the real one): the GUI and input components, the controls settings
// screen and the host's frame, with only the members the mod calls.
using System.Collections.Generic;
using Engine;
using Engine.Input;
using SuAPI;

namespace Game;

public enum TouchInputType { Tap, Move, Drag }

public struct TouchInput
{
    public TouchInputType InputType;
    public float Duration;
    public int DurationFrames;
    public Vector2 Position, Move, TotalMove, TotalMoveLimited;
}

public class TouchInputWidget : Widget
{
    // The widget's touch state; the host's own touch handling is not part of this stand-in, and the
    // mod reaches these fields through Program.ModManager.ModParentField.
#pragma warning disable CS0169, CS0649
    int? m_touchId;
    Vector2 m_touchOrigin;
#pragma warning restore CS0169, CS0649
    TouchInput? m_touchInput;

    public float Radius { get; set; }
    /// <summary>Set by the host for the frame, as the game's touch handling would.</summary>
    public TouchInput? TouchInput { get => m_touchInput; set => m_touchInput = value; }
}

public struct PlayerInput
{
    public Vector3 Move;
    public bool Jump;
}

public interface IUpdateable
{
    void Update(float dt);
}

public enum MoveControlMode { Pad, Buttons }

public static class SettingsManager
{
    public static MoveControlMode MoveControlMode = MoveControlMode.Pad;
    public static float MinimumHoldDuration = 0.25f;
    public static float MinimumDragDistance = 10;
}

/// <summary>The in-game GUI for a screen of the given size in pixels and scale (pixels a unit).</summary>
public sealed class ComponentGui : IUpdateable
{
    readonly ContainerWidget m_movePad, m_moveButtons;

    public ComponentGui(Vector2 screenSize, float scale)
    {
        var size = screenSize / scale;
        var root = new ContainerWidget { Size = size, Scale = scale };
        ViewWidget = new TouchInputWidget { Name = "View", HorizontalAlignment = WidgetAlignment.Stretch, Radius = 40 };
        ControlsContainerWidget = new ContainerWidget { Name = "ControlsContainer", HorizontalAlignment = WidgetAlignment.Stretch };
        var moveCorner = new Vector2(40, size.Y - 240);
        m_movePad = new ContainerWidget { Name = "MovePadContainer", Position = moveCorner, Size = new(200, 200) };
        MoveWidget = new TouchInputWidget { Name = "Move", HorizontalAlignment = WidgetAlignment.Stretch, Radius = 50 };
        m_movePad.Children.Add(MoveWidget);
        m_moveButtons = new ContainerWidget { Name = "MoveButtonsContainer", Position = moveCorner, Size = new(200, 200) };
        MoveRoseWidget = new Widget { Name = "MoveRose", Position = moveCorner, Size = new(200, 200), IsVisible = false };
        root.Children.Add(ViewWidget);
        root.Children.Add(ControlsContainerWidget);
        foreach (var widget in new Widget[] {
            m_movePad, new ContainerWidget { Name = "MoveRectangleContainer", Position = moveCorner, Size = new(200, 200), IsVisible = false },
            m_moveButtons, MoveRoseWidget,
            new ButtonWidget { Name = "CrouchButton", Text = "Crouch", Position = new(size.X - 130, size.Y * 0.5f - 31), Size = new(89, 62) },
            new ShortInventoryWidget { Name = "ShortInventory", Position = new(size.X * 0.5f - 280, size.Y - 72), Size = new(560, 72) } })
            ControlsContainerWidget.Children.Add(widget);
    }

    public TouchInputWidget ViewWidget { get; }
    public ContainerWidget ControlsContainerWidget { get; }
    public TouchInputWidget MoveWidget { get; }
    public Widget MoveRoseWidget { get; }
    public Widget ModalPanelWidget { get; set; }

    /// <summary>Shows the built-in move controls of the current mode.</summary>
    public void Update(float dt)
    {
        m_movePad.IsVisible = SettingsManager.MoveControlMode == MoveControlMode.Pad;
        m_moveButtons.IsVisible = SettingsManager.MoveControlMode == MoveControlMode.Buttons;
    }
}

public sealed class ComponentInput(ComponentGui componentGui) : IUpdateable
{
    PlayerInput m_playerInput;
#pragma warning disable CS0414
    ComponentGui m_componentGui = componentGui;
#pragma warning restore CS0414

    public PlayerInput PlayerInput => m_playerInput;

    /// <summary>Starts the frame's player input afresh.</summary>
    public void Update(float dt) => m_playerInput = default;
}

public abstract class Screen : ContainerWidget
{
    public abstract void Update();
}

public sealed class SettingsControlsScreen : Screen
{
    readonly ButtonWidget m_moveControlModeButton = new() { Name = "MoveControlMode" };

    public SettingsControlsScreen()
    {
        Name = "SettingsControls";
        Children.Add(m_moveControlModeButton);
    }

    /// <summary>A click moves to the next mode; the button shows the mode's name.</summary>
    public override void Update()
    {
        if (m_moveControlModeButton.IsClicked)
            SettingsManager.MoveControlMode = SettingsManager.MoveControlMode == MoveControlMode.Pad ? MoveControlMode.Buttons : MoveControlMode.Pad;
        m_moveControlModeButton.Text = SettingsManager.MoveControlMode.ToString();
    }
}

public static class Program
{
    public const float FrameDuration = 1 / 60f;

    public static ModLoader ModManager { get; } = new();

    /// <summary>
    /// One frame of the host: time moves on, the touches are set, the given buttons are clicked for
    /// this frame, and the GUI, the input component and the screen update through the loader.
    /// </summary>
    public static void Frame(ComponentGui gui, ComponentInput input, SettingsControlsScreen screen, IReadOnlyList<TouchLocation> touches, params ButtonWidget[] clicks)
    {
        Time.FrameIndex++;
        Time.FrameStartTime += FrameDuration;
        gui.ViewWidget.Input.TouchLocations = touches;
        foreach (var button in clicks) button.IsClicked = true;
        ModManager.Update(gui, FrameDuration);
        ModManager.Update(input, FrameDuration);
        ModManager.UpdateScreen(screen);
        foreach (var button in clicks) button.IsClicked = false;
    }
}
