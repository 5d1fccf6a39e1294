// Stand-in for the game engine's basic types (not the real engine): only what the mod calls.
// Vector2, Vector3, Matrix and MathUtils are .NET's own, aliased in Directory.Build.props.
using System;

namespace Engine
{
    public readonly record struct Color(byte R, byte G, byte B, byte A)
    {
        public static Color White => new(255, 255, 255, 255);
    }

    public static class Log
    {
        public static void Warning(string message) => Console.Error.WriteLine("Warning: " + message);
    }

    /// <summary>Advanced by the host's frame (Game.Program.Frame).</summary>
    public static class Time
    {
        public static double FrameStartTime;
        public static int FrameIndex;
    }
}

namespace Engine.Input
{
    public enum TouchLocationState { Pressed, Moved, Released }

    public readonly record struct TouchLocation(int Id, TouchLocationState State, Vector2 Position);
}
