/*
 * Registers three hooks and holds the on/off state of the dynamic mode, saved as the word dynamic
 * or standard in a text file under local application data. GuiExtension builds and refreshes the
 * joystick overlay after each GUI update. InputExtension rewrites the view's touch fields before
 * each input update and the player input after it. ControlsScreenExtension inserts the dynamic
 * mode into the settings button's cycle. Private game fields are reached through references bound
 * by name in OnLoad and passed to each InputExtension.
 */
using System;
using System.Collections.Generic;
using Game;
using Engine;
using SuAPI;

namespace SurvivalcraftDynamicMod;

public sealed class DynamicControlsMod : IMod
{
    UpdateExtensionToken _guiToken, _inputToken;
    IDisposable _settingsToken;
    ModFieldRef<ComponentInput, PlayerInput> _playerInput;
    ModFieldRef<ComponentInput, ComponentGui> _componentGui;
    ModFieldRef<TouchInputWidget, int?> _viewTouchId;
    ModFieldRef<TouchInputWidget, Vector2> _viewTouchOrigin;
    ModFieldRef<TouchInputWidget, TouchInput?> _viewTouchInput;

    static bool _loaded;
    static bool _dynamicEnabled;
    static string SettingsFile => System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "survivalcraft-dynamic-controls-mode.txt");

    /// <summary>
    /// True only after OnLoad has read the file and until OnUnload starts, whatever mode was saved.
    /// </summary>
    internal static bool DynamicEnabled => _loaded && _dynamicEnabled;
    internal static void SetMode(bool enabled)
    {
        _dynamicEnabled = enabled;
        // The in-memory mode changes even if writing the file fails. Such errors are swallowed, so
        // the choice then lasts only until the next load.
        try { var path = SettingsFile; System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)); System.IO.File.WriteAllText(path, enabled ? "dynamic" : "standard"); } catch { }
    }
    public string Name => "Dynamic Joystick and Jump";
    public string Version => "1.0.3";
    public IEnumerable<string> Dependencies => [];
    public bool IsMergeLib => true;
    public bool IsEnabled { get; set; } = true;

    public void OnLoad(IModEventBus bus, IModInjector injector)
    {
        var field = Program.ModManager.ModParentField;
        _playerInput = field.BindFieldRef<ComponentInput, PlayerInput>("m_playerInput");
        _componentGui = field.BindFieldRef<ComponentInput, ComponentGui>("m_componentGui");
        _viewTouchId = field.BindFieldRef<TouchInputWidget, int?>("m_touchId");
        _viewTouchOrigin = field.BindFieldRef<TouchInputWidget, Vector2>("m_touchOrigin");
        _viewTouchInput = field.BindFieldRef<TouchInputWidget, TouchInput?>("m_touchInput");
        // A missing or unreadable file, or any content other than dynamic, starts the mod in
        // standard mode.
        try { _dynamicEnabled = System.IO.File.ReadAllText(SettingsFile).Trim() == "dynamic"; } catch { _dynamicEnabled = false; }
        _loaded = true;
        // If any registration throws, OnUnload disposes the ones already made, and then the error
        // is rethrown.
        try
        {
            _guiToken = bus.RegisterUpdateExtension<ComponentGui>(
                Name, g => new GuiExtension(g), SuAPI.EventPriority.After);
            _inputToken = bus.RegisterUpdateExtension<ComponentInput>(Name,i => new InputExtension(i, _playerInput, _componentGui, _viewTouchId, _viewTouchOrigin, _viewTouchInput),
                SuAPI.EventPriority.After);
            _settingsToken = bus.RegisterScreenExtension<SettingsControlsScreen>(
                "SettingsControls", Name, s => new ControlsScreenExtension(s), SuAPI.EventPriority.After);
        }
        catch
        {
            OnUnload();
            throw;
        }
    }

    public void OnUnload()
    {
        // Cleared first, so DynamicEnabled is false before the hooks are removed. Tokens are
        // disposed and nulled, so a repeated call skips them.
        _loaded = false;
        _settingsToken?.Dispose(); _settingsToken = null;
        _inputToken?.Dispose(); _inputToken = null;
        _guiToken?.Dispose(); _guiToken = null;
    }
}

sealed class GuiExtension : UpdateExtension<ComponentGui>
{
    bool _disabled;
    public GuiExtension(ComponentGui host) : base(host) { }
    public override void AfterUpdate(float dt, InvocationResult result)
    {
        // Waits until the controls container exists. After the first failure, the extension stays
        // off for this GUI and logs once.
        if (_disabled || Host.ControlsContainerWidget == null) return;
        // OnGuiLoaded returns at once after its first success, so the overlay is created on the
        // first usable update.
        try { DynamicControls.OnGuiLoaded(Host); DynamicControls.OnGuiUpdate(Host); }
        catch (Exception e) { _disabled = true; Engine.Log.Warning("[DynamicControls] GUI extension failed: " + e); }
    }
}

sealed class InputExtension : UpdateExtension<ComponentInput>
{
    readonly ModFieldRef<ComponentInput, PlayerInput> _input;
    readonly ModFieldRef<ComponentInput, ComponentGui> _gui;
    readonly ModFieldRef<TouchInputWidget, int?> _viewTouchId;
    readonly ModFieldRef<TouchInputWidget, Vector2> _viewTouchOrigin;
    readonly ModFieldRef<TouchInputWidget, TouchInput?> _viewTouchInput;
    /// <summary>
    /// Each input component gets its own tracker, so the camera finger is tracked per component.
    /// </summary>
    readonly RightViewTouchTracker _rightTouch = new();
    bool _warned;

    public InputExtension(ComponentInput host, ModFieldRef<ComponentInput, PlayerInput> input,
        ModFieldRef<ComponentInput, ComponentGui> gui, ModFieldRef<TouchInputWidget, int?> viewTouchId,
        ModFieldRef<TouchInputWidget, Vector2> viewTouchOrigin, ModFieldRef<TouchInputWidget, TouchInput?> viewTouchInput) : base(host)
    {
        _input = input; _gui = gui; _viewTouchId = viewTouchId; _viewTouchOrigin = viewTouchOrigin; _viewTouchInput = viewTouchInput;
    }
    public override void Update(float dt)
    {
        // In dynamic mode the view only follows a touch that started on its
        // right half, so the movement finger cannot take over the camera.
        if (DynamicControlsMod.DynamicEnabled)
        {
            try
            {
                var gui = _gui.Invoke(Host); var view = gui?.ViewWidget;
                if (view != null)
                {
                    // A touch is eligible if it starts at or right of the view's horizontal
                    // midpoint and hits the view itself, not a child widget over it.
                    float eligibleX = view.WidgetToScreen(new Vector2(view.ActualSize.X * .5f, 0)).X;
                    var rightTouch = _rightTouch.Process(view.Input.TouchLocations, p => p.X >= eligibleX && view.HitTestGlobal(p, null) == view,
                        view.Radius, view.GlobalScale, Time.FrameStartTime, Time.FrameIndex);
                    // The view's touch id and input are overwritten on every update, with null
                    // when nothing is tracked, so the view only follows the tracked finger. The
                    // origin is written only while a finger is held.
                    _viewTouchId.Invoke(view) = _rightTouch.FingerId;
                    if (_rightTouch.FingerId.HasValue) _viewTouchOrigin.Invoke(view) = _rightTouch.Origin;
                    _viewTouchInput.Invoke(view) = rightTouch;
                }
                else _rightTouch.Reset();
            }
            catch (Exception e) { if (!_warned) Engine.Log.Warning("[DynamicControls] Right-finger isolation failed: " + e); _warned = true; }
        }
        else _rightTouch.Reset();
        // The view fields are already written when base.Update is called.
        base.Update(dt);
    }
    public override void AfterUpdate(float dt, InvocationResult result)
    {
        try
        {
            var gui = _gui.Invoke(Host);
            if (gui == null) return;
            ref var input = ref _input.Invoke(Host);
            // In dynamic mode the joystick replaces the pad correction, which runs only in pad
            // mode with dynamic off.
            if (DynamicControlsMod.DynamicEnabled) DynamicControls.ProcessInput(ref input, gui);
            else if (SettingsManager.MoveControlMode == MoveControlMode.Pad) CorrectPadOrigin(ref input, gui);
        }
        catch (Exception e) { if (!_warned) Engine.Log.Warning("[DynamicControls] Input extension failed: " + e); _warned = true; }
    }
    /// <summary>
    /// Turns an offset into a signed axis value with a dead zone of 20% of r and full output at r.
    /// For r of 100, 60 gives (60 - 20) / 80 = 0.5, and -150 gives -1.
    /// </summary>
    static float Axis(float v, float r)
    {
        float a = MathUtils.Abs(v);
        return MathUtils.Sign(v) * MathUtils.Clamp((a - .2f * r) / (.8f * r), 0, 1);
    }

    // Adds the difference between the full and the limited pad movement, so
    // the pad responds to the whole drag instead of the clamped one.
    static void CorrectPadOrigin(ref PlayerInput input, ComponentGui gui)
    {
        if (gui.MoveWidget == null || !gui.MoveWidget.TouchInput.HasValue) return;
        var touch = gui.MoveWidget.TouchInput.Value;
        if (touch.InputType != TouchInputType.Move && touch.InputType != TouchInputType.Drag) return;
        float r = gui.MoveWidget.Radius;
        // Axis divides by r, so a zero or negative radius is skipped.
        if (r <= 0) return;
        // Moves are transformed into view coordinates and then scaled by the view's global scale
        // before being compared with the pad radius. With r of 100, a total of 90 and a limited 60
        // add 0.875 - 0.5 = 0.375.
        var total = Vector2.TransformNormal(touch.TotalMove, gui.ViewWidget.InvertedGlobalTransform);
        var limited = Vector2.TransformNormal(touch.TotalMoveLimited, gui.ViewWidget.InvertedGlobalTransform);
        float scale = gui.ViewWidget.GlobalScale;
        input.Move.X += Axis(total.X * scale, r) - Axis(limited.X * scale, r);
        input.Move.Z += Axis(-total.Y * scale, r) - Axis(-limited.Y * scale, r);
    }
}

sealed class ControlsScreenExtension : ScreenExtension<SettingsControlsScreen>
{
    bool _clicked;
    MoveControlMode _previous;
    public ControlsScreenExtension(SettingsControlsScreen host) : base(host) { }

    public override void Update()
    {
        var button = Host.Children.Find<ButtonWidget>("MoveControlMode", true);
        // The click and the previous mode are captured before base.Update, so AfterUpdate can see
        // what the screen's own handling changed.
        _clicked = button != null && button.IsClicked;
        _previous = SettingsManager.MoveControlMode;
        base.Update();
    }

    public override void AfterUpdate(InvocationResult result)
    {
        if (_clicked)
        {
            if (DynamicControlsMod.DynamicEnabled)
            {
                // From Dynamic, the tap returns to the pad.
                DynamicControlsMod.SetMode(false);
                // The stored mode is forced to pad, so leaving dynamic mode always lands on the
                // pad.
                SettingsManager.MoveControlMode = MoveControlMode.Pad;
            }
            else if (_previous == MoveControlMode.Buttons
                     && SettingsManager.MoveControlMode == MoveControlMode.Pad)
            {
                // The screen has just cycled from the buttons back to the pad;
                // Dynamic comes in between.
                DynamicControlsMod.SetMode(true);
            }
        }
        // While dynamic is on, the label is reset after every update, replacing whatever text the
        // screen set.
        if (DynamicControlsMod.DynamicEnabled)
            Host.Children.Find<ButtonWidget>("MoveControlMode", true).Text = "Dynamic";
    }
}
