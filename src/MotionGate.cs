/*
 * Decides whether a motion percentage should fire. It fires only when the reading reaches the
 * threshold and at least minimumSeconds have passed since the last trigger. In one-per-motion
 * mode, the gate must also have been re-armed by a calm spell.
 */
namespace TrackPixel;

public sealed class MotionGate
{
    public bool WaitingForCalm => !armed;

    public void Recorded(DateTimeOffset time) => last = time;

    public void Reset()
    {
        armed = true;
        calmSince = null;
    }

    public bool Observe(double percent, DateTimeOffset time, double threshold, double minimumSeconds,
        bool onePerMotion, double quietSeconds)
    {
        // With threshold 10, readings under 5 that last quietSeconds re-arm the gate, and any
        // reading of 5 or more restarts that wait.
        if (percent < threshold * .5)
        {
            calmSince ??= time;
            if ((time - calmSince.Value).TotalSeconds >= quietSeconds) armed = true;
        }
        else calmSince = null;
        if (percent < threshold || (time - last).TotalSeconds < minimumSeconds ||
            (onePerMotion && !armed)) return false;
        last = time;
        armed = false;
        calmSince = null;
        return true;
    }

    private bool armed = true;
    private DateTimeOffset last = DateTimeOffset.MinValue;
    private DateTimeOffset? calmSince;
}
