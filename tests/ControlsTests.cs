/*
 * Xunit tests that drive the mod through ModTest frames on a 1280x720 GUI at scale 1. They cover
 * the settings button cycling through Pad, Buttons and Dynamic and saving the choice, the joystick
 * overlay's placement and lifetime, movement from a left-half finger and the jump button, when a
 * finger is dropped, which finger reaches the view, and the pad in standard mode. Each test first
 * calls Load to set the saved mode, then plays frames in order. The mod keeps finger state from
 * one frame to the next, so the order of the Frame calls is part of each case. Touch ids default
 * to 1, and other fingers use ids 2 and 3.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Engine.Input;
using Game;
using SurvivalcraftDynamicMod;
using Xunit;
using static Engine.Input.TouchLocationState;

namespace Tests;

public class SettingsTests : ModTest
{
    [Fact]
    public void ClicksCycleThroughDynamicAndSaveIt()
    {
        // With no mode file the mod starts in standard mode, and the ModTest constructor has
        // already set Pad.
        Load(null);
        var button = Screen.Children.Find<ButtonWidget>("MoveControlMode", true);
        // The hook runs before any frame, and the test expects it to leave the label untouched.
        DynamicControls.OnSettingsUpdate(Screen);
        Assert.Null(button.Text);
        // The first click uses the host's own cycle, Pad to Buttons. The second click is expected
        // to go from Buttons to Dynamic and save "dynamic".
        Click(button);
        Assert.Equal(MoveControlMode.Buttons, SettingsManager.MoveControlMode);
        Click(button);
        Assert.Equal("Dynamic", button.Text);
        Assert.Equal("dynamic", File.ReadAllText(ModeFile));
        // Overwriting the label and running the hook again checks that the label is rewritten
        // every time while dynamic mode is on.
        button.Text = "Pad";
        DynamicControls.OnSettingsUpdate(Screen);
        Assert.Equal("Dynamic", button.Text);

        // Unloading and loading again from the same assembly checks that the saved "dynamic" is
        // read back. The next click then leaves Dynamic for Pad and saves "standard".
        Mod.OnUnload();
        Mod = Program.ModManager.Load(typeof(DynamicControlsMod).Assembly).Single();
        Assert.True(DynamicControlsMod.DynamicEnabled);
        Click(button);
        Assert.False(DynamicControlsMod.DynamicEnabled);
        Assert.Equal(MoveControlMode.Pad, SettingsManager.MoveControlMode);
        Assert.Equal("standard", File.ReadAllText(ModeFile));
    }
}

public class JoystickTests : ModTest
{
    [Fact]
    public void OverlayReplacesTheMoveControlsAndFollowsTheFinger()
    {
        Load("dynamic");
        var left = GuiPlayedOnce();
        // GuiPlayedOnce got extensions in its one frame, so this checks that nothing keeps that
        // GUI reachable once the test drops it.
        GC.Collect(); GC.WaitForPendingFinalizers();
        Assert.False(left.IsAlive);
        // These are forced visible first, so the test sees the overlay's frames hide them again.
        var hidden = new Widget[] { Control<ContainerWidget>("MovePadContainer"), Control<ContainerWidget>("MoveRectangleContainer"), Control<ContainerWidget>("MoveButtonsContainer"), Gui.MoveRoseWidget };
        foreach (var widget in hidden) widget.IsVisible = true;
        Frame(Touch(Pressed, 200, 400));
        Frame(Touch(Moved, 300, 400));
        Frame(Touch(Moved, 300, 400));
        foreach (var widget in hidden) Assert.False(widget.IsVisible);
        var crouch = Control<ButtonWidget>("CrouchButton");
        var jump = Control<ButtonWidget>("DynamicJumpButton");
        // The crouch button sits at (1280-130, 360-31) = (1150, 329) and is 62 tall, so the jump
        // button is expected at (1150, 329+62+13) = (1150, 404).
        Assert.Equal(crouch.Position + new Vector2(0, 62 + 13), jump.Position);
        Assert.Equal(new Vector2(200 - 58, 400 - 58), Control<Widget>("DynamicJoystickBase").Position);
        // The knob's expected x is 244, not the finger's 300.
        Assert.Equal(new Vector2(244 - 27.5f, 400 - 27.5f), Control<Widget>("DynamicJoystickKnob").Position);

        // With crouch at y 700 the jump button is expected at y 720-62-8 = 650, not at 700+62+13 =
        // 775.
        crouch.Position = new Vector2(crouch.Position.X, 700);
        Frame(Touch(Moved, 300, 400));
        Assert.Equal(720 - 62 - 8, jump.Position.Y);
        // A zero-size crouch button is expected to send the jump button to (1139.2-44.5, 518.4) =
        // (1094.7, 518.4).
        crouch.Size = Vector2.Zero;
        Frame(Touch(Moved, 300, 400));
        Assert.Equal(new Vector2(1280 * 0.89f - 44.5f, 720 * 0.72f), jump.Position);

        // A modal panel, and after that an unload, should each leave the overlay hidden.
        Gui.ModalPanelWidget = new Widget();
        Frame(Touch(Moved, 300, 400));
        Assert.False(Control<CanvasWidget>("DynamicJoystickOverlay").IsVisible);
        Gui.ModalPanelWidget = null;
        Mod.OnUnload();
        Frame();
        Assert.False(Control<CanvasWidget>("DynamicJoystickOverlay").IsVisible);
    }

    /// <summary>A GUI that got its overlay and was then left, as when a world is left for another.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    WeakReference GuiPlayedOnce()
    {
        // NoInlining keeps this GUI local to its own frame, so no reference outlives the return
        // and the caller's collection can reclaim it.
        var gui = new ComponentGui(new Vector2(1280, 720), 1);
        Program.Frame(gui, new ComponentInput(gui), Screen, []);
        return new WeakReference(gui);
    }

    [Fact]
    public void LeftFingerMovesAndJumpButtonJumps()
    {
        Load("dynamic");
        // Moves straight up from the press: 8.12 up gives no movement, 33.06 up gives half, and 90
        // up gives full forward Z. Releasing brings it back to 0.
        Frame(Touch(Pressed, 300, 400));
        Frame(Touch(Moved, 300, 400 - 8.12f));
        Assert.Equal(0, Input.PlayerInput.Move.Z);
        Frame(Touch(Moved, 300, 400 - 33.06f));
        Assert.Equal(0.5f, Input.PlayerInput.Move.Z, 0.001f);
        Frame(Touch(Moved, 300, 400 - 90));
        Assert.Equal(1, Input.PlayerInput.Move.Z, 0.001f);
        Frame(Touch(Released, 300, 310));
        Assert.Equal(0, Input.PlayerInput.Move.Z);
        // ComponentInput.Update clears player input every frame, so Jump is true only in the frame
        // of the click.
        Click(Control<ButtonWidget>("DynamicJumpButton"));
        Assert.True(Input.PlayerInput.Jump);
    }

    [Fact]
    public void OnlyPressesOnTheBareLeftHalfTakeTheFinger()
    {
        Load("dynamic");
        Frame();
        // These moves come with no Pressed touch before them, so no finger is taken.
        Frame(Touch(Moved, 300, 400));
        Frame(Touch(Moved, 300, 300));
        Assert.Equal(0, Input.PlayerInput.Move.Z);
        // (150,150) falls on this new button. (500,700) falls on ShortInventory, which spans x 360
        // to 920 and y 648 to 720. Neither press may take the finger.
        Gui.ControlsContainerWidget.Children.Add(new ButtonWidget { Position = new(100, 100), Size = new(100, 100) });
        foreach (var pressed in new[] { new Vector2(150, 150), new Vector2(500, 700) })
        {
            Frame(Touch(Pressed, pressed.X, pressed.Y));
            Frame(Touch(Moved, pressed.X, pressed.Y - 100));
            Assert.Equal(0, Input.PlayerInput.Move.Z);
            Frame(Touch(Released, pressed.X, pressed.Y - 100));
        }
    }

    [Fact]
    public void FingerIsDroppedAfterFourMissingFramesOrAModalPanel()
    {
        Load("dynamic");
        Frame(Touch(Pressed, 300, 400));
        // Three frames without the touch keep the finger, and the move of 100 up still gives full
        // forward.
        for (int i = 0; i < 3; i++) Frame();
        Frame(Touch(Moved, 300, 300));
        Assert.Equal(1, Input.PlayerInput.Move.Z);
        // After four missing frames the same id is treated as a new, unpressed finger.
        for (int i = 0; i < 4; i++) Frame();
        Frame(Touch(Moved, 300, 300));
        Assert.Equal(0, Input.PlayerInput.Move.Z);

        // A new finger with id 2 is pressed, then a modal panel appears in its next frame. That
        // drops the finger even after the panel is gone.
        Frame(Touch(Pressed, 300, 400, 2));
        Gui.ModalPanelWidget = new Widget();
        Frame(Touch(Moved, 300, 300, 2));
        Gui.ModalPanelWidget = null;
        Frame(Touch(Moved, 300, 300, 2));
        Assert.Equal(0, Input.PlayerInput.Move.Z);
    }
}

public class CameraTests : ModTest
{
    [Fact]
    public void OnlyTheRightFingerReachesTheView()
    {
        Load("dynamic");
        Frame(Touch(Pressed, 300, 400));
        // The left-half finger's move must not become view input.
        Frame(Touch(Moved, 400, 400));
        Assert.Null(Gui.ViewWidget.TouchInput);
        Frame(Touch(Pressed, 900, 300, 2));
        // Released 2 units from the press, the touch is expected to count as a tap.
        Frame(Touch(Released, 902, 300, 2));
        Assert.Equal(TouchInputType.Tap, Gui.ViewWidget.TouchInput?.InputType);
        Frame(Touch(Pressed, 900, 300, 3));
        // Shifts of 5 and then 50 lie on either side of SettingsManager.MinimumDragDistance, which
        // is 10. They are expected to give Move and then Drag.
        Frame(Touch(Moved, 905, 300, 3));
        Assert.Equal(TouchInputType.Move, Gui.ViewWidget.TouchInput?.InputType);
        Frame(Touch(Moved, 950, 300, 3));
        Assert.Equal(TouchInputType.Drag, Gui.ViewWidget.TouchInput?.InputType);
        Assert.Equal(50, Gui.ViewWidget.TouchInput?.TotalMoveLimited.X);
        // On a frame with no further movement, the limited total is expected to drop from 50 to
        // 40.
        Frame(Touch(Moved, 950, 300, 3));
        Assert.Equal(40, Gui.ViewWidget.TouchInput?.TotalMoveLimited.X);
        // Once the touch is a drag, coming back near the start keeps it a drag.
        Frame(Touch(Moved, 901, 300, 3));
        Assert.Equal(TouchInputType.Drag, Gui.ViewWidget.TouchInput?.InputType);
    }

    [Fact]
    public void CrouchPressAndModeOffLeaveTheViewAlone()
    {
        Load("dynamic");
        var crouch = Control<ButtonWidget>("CrouchButton");
        // The crouch button's centre on screen is (1194.5, 360). A finger pressed there belongs to
        // the button, not the view.
        var onCrouch = crouch.WidgetToScreen(crouch.ActualSize / 2);
        Frame(Touch(Pressed, onCrouch.X, onCrouch.Y));
        Frame(Touch(Moved, onCrouch.X - 30, onCrouch.Y));
        Assert.Null(Gui.ViewWidget.TouchInput);
        Frame(Touch(Pressed, 900, 300, 2));
        Frame(Touch(Moved, 950, 300, 2));
        // The mode is switched off and then on again during finger 2's drag. After that the drag
        // is expected to give the view nothing.
        DynamicControlsMod.SetMode(false);
        Frame(Touch(Moved, 960, 300, 2));
        DynamicControlsMod.SetMode(true);
        Frame(Touch(Moved, 970, 300, 2));
        Assert.Null(Gui.ViewWidget.TouchInput);
    }

    [Fact]
    public void FilterViewHitHidesTheLeftHalfOfTheViewInDynamicMode()
    {
        Load("dynamic");
        Frame();
        // 300 is left of the 640 midline and 900 is right of it. With the mode off, the left half
        // hits the view again.
        Assert.Null(DynamicControls.FilterViewHit(Gui.ViewWidget, new Vector2(300, 300), null));
        Assert.Same(Gui.ViewWidget, DynamicControls.FilterViewHit(Gui.ViewWidget, new Vector2(900, 300), null));
        DynamicControlsMod.SetMode(false);
        Assert.Same(Gui.ViewWidget, DynamicControls.FilterViewHit(Gui.ViewWidget, new Vector2(300, 300), null));
    }
}

public class PadTests : ModTest
{
    [Fact]
    public void PadAnswersTheWholeDrag()
    {
        Load("standard");
        // In standard mode the move is expected to follow the whole drag, not only its limited
        // part. When the total equals the limited part, the move is zero.
        PadDrag(new(30, 60), new(10, 10));
        Frame();
        Assert.Equal(new Vector3(0.5f, 0, -1), Input.PlayerInput.Move);
        PadDrag(new(20, -20), new(20, -20));
        Frame();
        Assert.Equal(Vector3.Zero, Input.PlayerInput.Move);
    }
}
