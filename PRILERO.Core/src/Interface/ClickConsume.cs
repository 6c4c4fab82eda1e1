namespace PRILERO.Core.Interface;

// Swallows the button state left over from a click that confirmed a two-step action, so the
// same click is not read a second time by whatever the pointer lands on next.
public sealed class ClickConsume
{
    /// <summary>
    /// -1 is idle; any other value counts the released frames still to swallow.
    /// </summary>
    private int after = -1;

    // Frames kept watched after the button comes back up.
    public const int FramesAfterRelease = 2;

    public bool Armed => after >= 0;

    // Start suppressing.
    public void Arm()
    {
        after = FramesAfterRelease;
    }

    // Called once per rendered frame. Returns true while this frame's button state still
    // belongs to the consumed click and must be ignored.
    public bool Frame(bool held)
    {
        if (after < 0)
        {
            return false;
        }
        if (held)
        {
            // The button is still down: keep suppressing and restart the count.
            after = FramesAfterRelease;
            return true;
        }
        // With FramesAfterRelease 2, two released frames are swallowed and the third is read
        // normally.
        if (after == 0)
        {
            after = -1;
            return false;
        }
        after--;
        return true;
    }

    public void Cancel()
    {
        after = -1;
    }
}
