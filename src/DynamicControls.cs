/*
 * Replaces the on-screen movement controls with a joystick that appears wherever a finger first
 * touches the left half of the view, plus a jump button placed below the crouch button.
 * OnGuiLoaded builds the overlay widgets once per ComponentGui and stores them with the touch
 * state in a weakly keyed table. OnGuiUpdate positions and shows them each frame, while
 * ProcessInput tracks the joystick finger and writes movement and jump into the player input.
 * Drawing and input share FingerId, Origin and Thumb, where -1 means no finger is held.
 */
using System;
using Engine;
using Engine.Input;
using Game;

namespace SurvivalcraftDynamicMod;

public static class DynamicControls
{
    sealed class State
    {
        /// <summary>
        /// Id of the touch driving the joystick, or -1 when none. Origin and Thumb are raw touch
        /// positions in screen coordinates and are converted to overlay coordinates only for
        /// drawing.
        /// </summary>
        public int FingerId = -1;
        /// <summary>
        /// Consecutive ProcessInput calls in which the held finger was not reported.
        /// </summary>
        public int AbsentFrames;
        public Vector2 Origin;
        public Vector2 Thumb;
        public CanvasWidget Overlay;
        public BevelledRectangleWidget Base, Knob;
        public BevelledButtonWidget Jump;
        public ButtonWidget Crouch;
        public ContainerWidget MovePad, MoveRectangle, MoveButtons;
    }

    /// <summary>
    /// Keys are held weakly, so a state entry goes away with its GUI component instead of being
    /// kept alive by this static table.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ComponentGui, State> States = new();
    static bool Enabled => DynamicControlsMod.DynamicEnabled;

    /// <summary>
    /// While the mode is on, a point on the left half of the widget named View yields null, so that
    /// half does not count as a view hit. Any other widget, or the right half, gets the normal
    /// hit-test result.
    /// </summary>
    public static Game.Widget FilterViewHit(Game.Widget widget, Vector2 position, Func<Game.Widget, bool> predicate)
    {
        var result = widget.HitTestGlobal(position, predicate);
        if (!Enabled || widget.Name != "View") return result;
        return position.X < widget.WidgetToScreen(new Vector2(widget.ActualSize.X * 0.5f, 0)).X ? null : result;
    }

    public static void OnSettingsUpdate(Game.SettingsControlsScreen screen)
    {
        // Only the label changes; the stored move mode is left as it is.
        if (Enabled) screen.Children.Find<Game.ButtonWidget>("MoveControlMode", true).Text = "Dynamic";
    }

    public static void OnGuiLoaded(Game.ComponentGui gui)
    {
        // This runs on every GUI update, so the early return keeps the widgets from being created
        // twice.
        if (States.TryGetValue(gui, out _)) return;
        var state = new State
        {
            MovePad = gui.ControlsContainerWidget.Children.Find<Game.ContainerWidget>("MovePadContainer", true),
            MoveRectangle = gui.ControlsContainerWidget.Children.Find<Game.ContainerWidget>("MoveRectangleContainer", true),
            MoveButtons = gui.ControlsContainerWidget.Children.Find<Game.ContainerWidget>("MoveButtonsContainer", true),
            Crouch = gui.ControlsContainerWidget.Children.Find<Game.ButtonWidget>("CrouchButton", true),
            Overlay = new Game.CanvasWidget { Name = "DynamicJoystickOverlay", HorizontalAlignment = WidgetAlignment.Stretch, VerticalAlignment = WidgetAlignment.Stretch, IsHitTestVisible = false },
            Base = new Game.BevelledRectangleWidget { Name = "DynamicJoystickBase", Size = new Vector2(116, 116), RoundingRadius = 58, RoundingCount = 12, BevelSize = 1.5f, CenterColor = new Color(22, 28, 35, 92), BevelColor = new Color(185, 210, 225, 150), ShadowColor = new Color(0, 0, 0, 50), IsHitTestVisible = false },
            Knob = new Game.BevelledRectangleWidget { Name = "DynamicJoystickKnob", Size = new Vector2(55, 55), RoundingRadius = 27.5f, RoundingCount = 12, BevelSize = 2, CenterColor = new Color(170, 200, 225, 155), BevelColor = new Color(230, 240, 250, 205), ShadowColor = new Color(0, 0, 0, 90), IsHitTestVisible = false },
            Jump = new Game.BevelledButtonWidget { Name = "DynamicJumpButton", Size = new Vector2(89, 62), Text = "JUMP", Color = Color.White, BevelColor = new Color(128, 155, 188, 235), CenterColor = new Color(45, 65, 83, 215), IsAutoCheckingEnabled = false }
        };
        // The overlay is not hit-test visible and starts hidden; OnGuiUpdate decides on each
        // update whether it shows.
        state.Overlay.Children.Add(state.Base); state.Overlay.Children.Add(state.Knob); state.Overlay.Children.Add(state.Jump);
        gui.ControlsContainerWidget.Children.Add(state.Overlay);
        state.Overlay.IsVisible = false;
        States.Add(gui, state);
    }

    public static void OnGuiUpdate(Game.ComponentGui gui)
    {
        if (!States.TryGetValue(gui, out var state)) return;
        // The controls appear only when the mode is on, the controls container is visible and no
        // modal panel is open.
        bool show = Enabled && gui.ControlsContainerWidget.IsVisible && gui.ModalPanelWidget == null;
        // The built-in pad, rectangle, button and rose controls are hidden on every update while
        // the mode is on. With the mode off, this code leaves their visibility alone.
        if (Enabled)
        {
            state.MovePad.IsVisible = false;
            state.MoveRectangle.IsVisible = false;
            state.MoveButtons.IsVisible = false;
            gui.MoveRoseWidget.IsVisible = false;
        }
        state.Overlay.IsVisible = show;
        state.Jump.IsVisible = show;
        state.Base.IsVisible = show && state.FingerId >= 0;
        state.Knob.IsVisible = show && state.FingerId >= 0;
        // Hiding the controls also releases the finger, so the joystick does not come back with a
        // stale origin.
        if (!show) { state.FingerId = -1; return; }
        // Jump is centred 13 units below the crouch button's bottom edge. If crouch is missing or
        // has no width yet, it falls back to 89% across and 72% down the view.
        Vector2 jumpCenter = state.Crouch != null && state.Crouch.ActualSize.X > 0
            ? state.Crouch.WidgetToScreen(new Vector2(state.Crouch.ActualSize.X * 0.5f, state.Crouch.ActualSize.Y + 13))
            : gui.ViewWidget.WidgetToScreen(new Vector2(gui.ViewWidget.ActualSize.X * 0.89f, gui.ViewWidget.ActualSize.Y * 0.72f));
        var jumpPosition = state.Overlay.ScreenToWidget(jumpCenter);
        jumpPosition.X -= state.Jump.Size.X * 0.5f;
        // Keeps the button at least 8 units above the overlay's bottom and 4 from each side. For a
        // 1000 by 600 overlay and the 89 by 62 button, Y is capped at 530 and X is clamped to
        // 4..907.
        jumpPosition.Y = MathUtils.Min(jumpPosition.Y, MathUtils.Max(0, state.Overlay.ActualSize.Y - state.Jump.Size.Y - 8));
        jumpPosition.X = MathUtils.Clamp(jumpPosition.X, 4, MathUtils.Max(4, state.Overlay.ActualSize.X - state.Jump.Size.X - 4));
        state.Overlay.SetWidgetPosition(state.Jump, jumpPosition);
        if (state.FingerId >= 0)
        {
            Vector2 origin = state.Overlay.ScreenToWidget(state.Origin);
            Vector2 thumb = state.Overlay.ScreenToWidget(state.Thumb);
            // The knob is limited to 44 units from the centre for drawing only. A drag of (66, 88)
            // has length 110, so it is scaled by 0.4 to (26.4, 35.2).
            Vector2 delta = thumb - origin; float length = delta.Length(); float radius = 44;
            if (length > radius) thumb = origin + delta * (radius / length);
            state.Overlay.SetWidgetPosition(state.Base, origin - state.Base.Size * 0.5f);
            state.Overlay.SetWidgetPosition(state.Knob, thumb - state.Knob.Size * 0.5f);
        }
    }

    public static void ProcessInput(ref Game.PlayerInput playerInput, Game.ComponentGui gui)
    {
        if (!Enabled || !States.TryGetValue(gui, out var state)) return;
        // A modal panel or hidden controls drop the finger, so movement stops instead of
        // continuing an old drag.
        if (gui.ModalPanelWidget != null || !gui.ControlsContainerWidget.IsVisible) { state.FingerId = -1; return; }
        bool seen = false;
        foreach (var touch in gui.ViewWidget.Input.TouchLocations)
        {
            // Only a fresh press inside the movement area can claim the joystick, and only while
            // no finger holds it.
            if (touch.State == TouchLocationState.Pressed && state.FingerId < 0 && IsMovementTouch(gui, touch.Position))
            {
                state.FingerId = touch.Id; state.Origin = touch.Position; state.Thumb = touch.Position; state.AbsentFrames = 0; seen = true;
            }
            else if (touch.Id == state.FingerId && state.FingerId >= 0)
            {
                if (touch.State == TouchLocationState.Released) { state.FingerId = -1; seen = true; }
                else { state.Thumb = touch.Position; seen = true; state.AbsentFrames = 0; }
            }
        }
        // An unreported finger is kept for three calls and dropped on the fourth, so a lost
        // release does not leave the player moving.
        if (state.FingerId >= 0 && !seen && ++state.AbsentFrames > 3) state.FingerId = -1;

        if (state.FingerId >= 0)
        {
            // The radius is half the base's 116-unit size, scaled to screen units. The dead zone
            // is 14% of it, and full speed is reached at the radius. At scale 1, r is 58, and a
            // 33.06-unit drag gives (33.06 - 8.12) / 49.88 = 0.5.
            Vector2 d = state.Thumb - state.Origin; float l = d.Length(); float r = 58 * gui.ViewWidget.GlobalScale;
            float speed = MathUtils.Clamp((l - .14f * r) / (.86f * r), 0, 1);
            // Screen Y grows downward, so dragging up gives positive Z. Inside the dead zone the
            // existing move value is left unchanged.
            if (l > 0 && speed > 0) { playerInput.Move.X = d.X / l * speed; playerInput.Move.Z = -d.Y / l * speed; }
        }
        if (state.Jump != null && state.Jump.IsClicked) playerInput.Jump = true;
    }

    static bool IsMovementTouch(ComponentGui gui, Vector2 point)
    {
        Vector2 min = gui.ViewWidget.WidgetToScreen(Vector2.Zero);
        Vector2 max = gui.ViewWidget.WidgetToScreen(gui.ViewWidget.ActualSize);
        // Accepts only points in the view's left half, with the midpoint itself excluded; the
        // camera rule in InputExtension takes X at or beyond the midpoint.
        if (point.X < min.X || point.X >= (min.X + max.X) * .5f || point.Y < min.Y || point.Y > max.Y) return false;
        // Walks from the hit widget up through its parents, so a touch on or inside a button, a
        // clickable widget or the short inventory does not start the joystick.
        for (var hit = gui.ViewWidget.HitTestGlobal(point, null); hit != null; hit = hit.ParentWidget)
            if (hit is ButtonWidget or ClickableWidget or Game.ShortInventoryWidget) return false;
        return true;
    }
}
