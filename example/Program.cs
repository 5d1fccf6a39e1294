// A short console host: loads the mod as the game's loader would, then plays one frame a line of
// standard input through the stand-in host (stubs/). A line holds touches as ID:STATE:X,Y, and
// "click NAME", "modal" and "pad TX,TY LX,LY" for that frame; # starts a comment.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Engine.Input;
using Game;
using SurvivalcraftDynamicMod;

// Loads DynamicControlsMod.dll from the program's own folder. The loader creates and loads every
// mod type in it, and the returned list is unloaded after the last line of input.
var mods = Game.Program.ModManager.Load(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "DynamicControlsMod.dll")));
foreach (var mod in mods) Console.WriteLine($"loaded {mod.Name} {mod.Version}, dynamic mode {(DynamicControlsMod.DynamicEnabled ? "on" : "off")}");
// At scale 1 the root's units equal pixels, so positions on input lines are both screen and widget
// coordinates, as in the tests.
var gui = new ComponentGui(new Vector2(1280, 720), 1);
var input = new ComponentInput(gui);
var screen = new SettingsControlsScreen();
var controls = gui.ControlsContainerWidget.Children;

// The list pattern needs exactly two parts, so "5" or "1,2,3" throws a FormatException.
static Vector2 Point(string text) => text.Split(',') is [var x, var y] ? new(float.Parse(x), float.Parse(y)) : throw new FormatException("not X,Y: " + text);
// Prints a control's centre in screen coordinates. A missing or hidden control prints nothing,
// because the property pattern also rejects null.
string Show(string name)
{
    var widget = controls.Find<Widget>(name, true);
    return widget is { IsVisible: true } ? $" {name} {widget.WidgetToScreen(widget.ActualSize / 2):F1}" : "";
}

for (string line; (line = Console.ReadLine()) != null;)
{
    // Comment lines play no frame, but a blank line still plays a frame with no touches.
    if (line.TrimStart().StartsWith('#')) continue;
    var words = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var touches = new List<TouchLocation>();
    var clicks = new List<ButtonWidget>();
    // These are reset on every line, so "modal" and "pad" hold only for the frame whose line names
    // them.
    gui.ModalPanelWidget = null;
    gui.MoveWidget.TouchInput = null;
    for (int i = 0; i < words.Length; i++)
    {
        // "click" and "pad" take the following words through ++i. A click looks in the GUI
        // controls first, then in the settings screen.
        if (words[i] == "modal") gui.ModalPanelWidget = new Widget();
        else if (words[i] == "click") clicks.Add(controls.Find<ButtonWidget>(words[++i], true) ?? screen.Children.Find<ButtonWidget>(words[i], true) ?? throw new ArgumentException("no button " + words[i]));
        else if (words[i] == "pad") gui.MoveWidget.TouchInput = new TouchInput { InputType = TouchInputType.Drag, TotalMove = Point(words[++i]), TotalMoveLimited = Point(words[++i]) };
        else if (words[i].Split(':') is [var id, var state, var position]) touches.Add(new(int.Parse(id), Enum.Parse<TouchLocationState>(state), Point(position)));
        else throw new FormatException("unknown word: " + words[i]);
    }
    // Frame sets IsClicked only for this frame and clears it afterwards.
    Game.Program.Frame(gui, input, screen, touches, [.. clicks]);
    var view = gui.ViewWidget.TouchInput is TouchInput t ? $"{t.InputType} move {t.Move:F1} total {t.TotalMove:F1} limited {t.TotalMoveLimited:F1}" : "none";
    var joystick = controls.Find<CanvasWidget>("DynamicJoystickOverlay", true) is { IsVisible: true }
        ? "shown" + Show("DynamicJoystickBase") + Show("DynamicJoystickKnob") + Show("DynamicJumpButton") : "hidden";
    // While the mod's flag is on, the line shows Dynamic whatever SettingsManager holds.
    var mode = DynamicControlsMod.DynamicEnabled ? "Dynamic" : SettingsManager.MoveControlMode.ToString();
    Console.WriteLine($"{mode} | label {screen.Children.Find<ButtonWidget>("MoveControlMode", true).Text} | move {input.PlayerInput.Move:F2} jump {input.PlayerInput.Jump} | view {view} | joystick {joystick}");
}
foreach (var mod in mods) mod.OnUnload();
Console.WriteLine($"unloaded, dynamic mode {(DynamicControlsMod.DynamicEnabled ? "on" : "off")}");
