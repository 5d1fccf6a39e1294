/*
 * Base class and load tests for the mod. Each test gets its own GUI, input component and settings
 * screen. XDG_DATA_HOME points at one temporary folder shared by the run, and the tests expect the
 * mod's mode file there. Parallel runs are off because tests share static state: SettingsManager,
 * the mod's mode flag, the loader's registrations and Time. Dispose unloads the mod so the next
 * test starts with no registrations left behind. LoadTests check a saved mode, that unloading
 * restores the built-in controls, that a failed load is undone, and that any other text loads
 * standard mode.
 */
using System;
using System.IO;
using System.Linq;
using Engine.Input;
using Game;
using SuAPI;
using SurvivalcraftDynamicMod;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>Loads the mod through the stand-in loader and plays frames on a 1280x720 GUI at scale 1, as example/ does.</summary>
public abstract class ModTest : IDisposable
{
    /// <summary>
    /// Created once for the whole run. ModeFile uses SingleOrDefault, so a second file here would
    /// make it throw.
    /// </summary>
    static readonly string DataFolder = Directory.CreateTempSubdirectory().FullName;
    protected readonly ComponentGui Gui = new(new Vector2(1280, 720), 1);
    protected readonly ComponentInput Input;
    protected readonly SettingsControlsScreen Screen = new();
    protected IMod Mod;

    protected ModTest()
    {
        // Set before each Load so the mod finds its file in this folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
        // Earlier clicks change this static, so every test starts again from Pad.
        SettingsManager.MoveControlMode = MoveControlMode.Pad;
        Input = new ComponentInput(Gui);
    }

    /// <summary>
    /// The null check covers tests that never call Load.
    /// </summary>
    public void Dispose() => Mod?.OnUnload();

    /// <summary>The mode file, which the mod names; null when there is none yet.</summary>
    protected static string ModeFile => Directory.GetFiles(DataFolder).SingleOrDefault();

    /// <summary>
    /// Both branches need ModeFile to have found a file, since File.Delete and File.WriteAllText
    /// throw on a null path.
    /// </summary>
    protected void Load(string saved)
    {
        DynamicControlsMod.SetMode(false);
        if (saved == null) File.Delete(ModeFile); else File.WriteAllText(ModeFile, saved);
        // Single also asserts that the assembly holds exactly one mod type.
        Mod = Program.ModManager.Load(typeof(DynamicControlsMod).Assembly).Single();
    }

    protected void Frame(params TouchLocation[] touches) => Program.Frame(Gui, Input, Screen, touches);
    /// <summary>
    /// The button is clicked only for this one frame, and no touches are sent.
    /// </summary>
    protected void Click(ButtonWidget button) => Program.Frame(Gui, Input, Screen, [], button);
    protected T Control<T>(string name) where T : Widget => Gui.ControlsContainerWidget.Children.Find<T>(name, true);
    protected static TouchLocation Touch(TouchLocationState state, float x, float y, int id = 1) => new(id, state, new Vector2(x, y));
    /// <summary>
    /// Program.Frame never clears MoveWidget.TouchInput, so this drag stays in place for every
    /// later frame until it is overwritten.
    /// </summary>
    protected void PadDrag(Vector2 total, Vector2 limited) => Gui.MoveWidget.TouchInput = new TouchInput { InputType = TouchInputType.Drag, TotalMove = total, TotalMoveLimited = limited };
}

public class LoadTests : ModTest
{
    [Fact]
    public void SavedDynamicModeRunsUntilUnload()
    {
        Load("dynamic");
        Frame();
        Assert.True(DynamicControlsMod.DynamicEnabled);
        Assert.False(Control<ContainerWidget>("MovePadContainer").IsVisible);

        // After unload the pad container shows again through the GUI's own update. The drag moves
        // nothing, because ComponentInput.Update resets player input and nothing sets it again.
        Mod.OnUnload();
        PadDrag(new(30, 0), new(10, 0));
        Frame();
        Assert.False(DynamicControlsMod.DynamicEnabled);
        Assert.True(Control<ContainerWidget>("MovePadContainer").IsVisible);
        Assert.Equal(0, Input.PlayerInput.Move.X);
    }

    /// <summary>
    /// Passes update registrations on to the real loader but fails the screen registration. This
    /// lets the test check that OnLoad undoes what it had already registered.
    /// </summary>
    sealed class FailingScreenBus : IModEventBus
    {
        public UpdateExtensionToken RegisterUpdateExtension<T>(string name, Func<T, UpdateExtension<T>> factory, EventPriority priority) where T : IUpdateable
            => Program.ModManager.RegisterUpdateExtension(name, factory, priority);
        public IDisposable RegisterScreenExtension<T>(string screenName, string name, Func<T, ScreenExtension<T>> factory, EventPriority priority) where T : Screen
            => throw new InvalidOperationException("no screen");
    }

    [Fact]
    public void FailedRegistrationIsUndoneAndRethrown()
    {
        DynamicControlsMod.SetMode(true);
        // OnLoad is called directly, so no Mod is stored and Dispose has nothing to unload.
        Assert.Throws<InvalidOperationException>(() => new DynamicControlsMod().OnLoad(new FailingScreenBus(), Program.ModManager));
        PadDrag(new(30, 0), new(10, 0));
        Frame();
        Assert.False(DynamicControlsMod.DynamicEnabled);
        Assert.Equal(0, Input.PlayerInput.Move.X);
        Assert.Null(Control<CanvasWidget>("DynamicJoystickOverlay"));
    }

    /// <summary>
    /// The file content "Dynamic" differs from the saved "dynamic" in case, and null means no file
    /// at all. Both are expected to load standard mode.
    /// </summary>
    [Theory]
    [InlineData("Dynamic")]
    [InlineData(null)]
    public void OtherTextOrNoFileLoadsStandardMode(string saved)
    {
        Load(saved);
        Frame();
        Assert.False(DynamicControlsMod.DynamicEnabled);
        Assert.True(Control<ContainerWidget>("MovePadContainer").IsVisible);
    }
}
