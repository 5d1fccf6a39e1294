/*
 * Follows one finger picked by the caller's predicate and turns its states into TouchInput values:
 * a tap on a quick, short release, and Move or Drag input while it moves. A finger is claimed only
 * on the frame it is pressed. It is forgotten on release or after more than three frames without a
 * report. LimitedOrigin trails the finger so the limited total move stays within the radius on
 * each axis.
 */
using System;
using System.Collections.Generic;
using Engine;
using Engine.Input;
using Game;

namespace SurvivalcraftDynamicMod;

/// <summary>Tracks a single touch that starts on the right half of the view.</summary>
public sealed class RightViewTouchTracker
{
    int _missingFrames;
    public int? FingerId { get; private set; }
    public Vector2 Origin { get; private set; }
    public Vector2 LastPosition { get; private set; }
    public Vector2 LimitedOrigin { get; private set; }
    public bool HasDragged { get; private set; }
    public double StartedAt { get; private set; }
    public int StartedFrame { get; private set; }

    /// <summary>
    /// Origin and the other positions are kept; they are ignored until a new finger is claimed.
    /// </summary>
    public void Reset() { FingerId = null; _missingFrames = 0; HasDragged = false; }

    /// <summary>Builds the TouchInput of the tracked touch for the current frame.</summary>
    public TouchInput? Process(IEnumerable<TouchLocation> touches, Func<Vector2, bool> isRightViewTouch, float radius, float globalScale, double time, int frame)
    {
        TouchInput? result = null;
        if (FingerId == null)
        {
            foreach (var touch in touches)
            {
                if (touch.State != TouchLocationState.Pressed || !isRightViewTouch(touch.Position)) continue;
                FingerId = touch.Id;
                Origin = LastPosition = LimitedOrigin = touch.Position;
                HasDragged = false;
                StartedAt = time;
                StartedFrame = frame;
                _missingFrames = 0;
                break;
            }
        }
        if (FingerId == null) return null;

        bool seen = false;
        foreach (var touch in touches)
        {
            if (touch.Id != FingerId.Value) continue;
            seen = true; _missingFrames = 0;
            // The press frame itself produces no input.
            if (touch.State == TouchLocationState.Pressed) break;
            if (touch.State == TouchLocationState.Released)
            {
                // A short touch that barely moved is reported as a tap.
                if (time - StartedAt <= SettingsManager.MinimumHoldDuration
                    && Vector2.Distance(touch.Position, Origin) < SettingsManager.MinimumDragDistance * globalScale)
                    result = new TouchInput { InputType = TouchInputType.Tap, Duration = (float)(time - StartedAt), DurationFrames = frame - StartedFrame, Position = touch.Position };
                // A release that is not a tap still ends tracking and returns null.
                Reset();
                break;
            }
            // Any other state gives no input for this frame.
            if (touch.State != TouchLocationState.Moved) break;
            // Once set, HasDragged stays true even if the finger returns near its origin.
            HasDragged |= Vector2.Distance(touch.Position, Origin) > SettingsManager.MinimumDragDistance * globalScale;
            result = new TouchInput
            {
                InputType = HasDragged ? TouchInputType.Drag : TouchInputType.Move,
                Duration = (float)(time - StartedAt), DurationFrames = frame - StartedFrame, Position = touch.Position,
                Move = touch.Position - LastPosition, TotalMove = touch.Position - Origin, TotalMoveLimited = touch.Position - LimitedOrigin
            };
            // The returned TotalMoveLimited is not clamped; the limited origin is only pulled
            // along afterwards, so the clamp takes effect from the next frame. With radius 40, a
            // limited origin X of 100 and a touch X of 160, 60 is returned and the origin moves to
            // 120.
            if (MathUtils.Abs(result.Value.TotalMoveLimited.X) > radius)
                LimitedOrigin = new Vector2(touch.Position.X - MathUtils.Sign(result.Value.TotalMoveLimited.X) * radius, LimitedOrigin.Y);
            if (MathUtils.Abs(result.Value.TotalMoveLimited.Y) > radius)
                LimitedOrigin = new Vector2(LimitedOrigin.X, touch.Position.Y - MathUtils.Sign(result.Value.TotalMoveLimited.Y) * radius);
            LastPosition = touch.Position;
            break;
        }
        // The fourth consecutive frame without the finger resets tracking.
        if (!seen && ++_missingFrames > 3) Reset();
        return result;
    }
}
