using System;
using System.Windows.Forms;

// A simple form that reports WM_HOTKEY messages via an event.
internal class HotkeyWindow : Form
{
    private const int WM_HOTKEY = 0x0312;

    public event EventHandler HotkeyPressed;

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_HOTKEY)
        {
            // With no subscribers the event is null, so the check avoids a NullReferenceException.
            if (HotkeyPressed != null)
            {
                HotkeyPressed(this, EventArgs.Empty);
            }
        }
        // Every message, hotkey or not, still reaches the base handler so normal form behavior is
        // kept.
        base.WndProc(ref m);
    }
}
