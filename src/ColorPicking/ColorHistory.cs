/*
 * Holds one pending color until Finish returns it once and closes the history, after which Confirm
 * is ignored and Finish returns null; Reject clears the pending color.
 */
namespace Talnozo.ColorPicking;

internal sealed class ColorHistory
{
    private ScreenColor? candidate;
    private bool closed;

    internal void Confirm(ScreenColor color)
    {
        if (!closed)
        {
            candidate = color;
        }
    }

    internal void Reject()
    {
        candidate = null;
    }

    internal ScreenColor? Finish()
    {
        if (closed)
        {
            return null;
        }

        closed = true;
        var value = candidate;
        candidate = null;
        return value;
    }
}
