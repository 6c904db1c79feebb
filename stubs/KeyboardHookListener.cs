// Stand-in for the keyboard part of the MouseKeyboardActivityMonitor library (not served here):
// while Enabled, the listener raises KeyDown for each key-down message (WM_KEYDOWN) that reaches
// this process's Windows Forms message loop. Only the members that the add-in calls.
namespace MouseKeyboardActivityMonitor.WinApi
{
    /// <summary>Chooses the global hook; the stand-in has only the one kind.</summary>
    public class GlobalHooker { }
}

namespace MouseKeyboardActivityMonitor
{
    using System.Windows.Forms;
    using MouseKeyboardActivityMonitor.WinApi;

    public class KeyboardHookListener : IMessageFilter
    {
        private const int WM_KEYDOWN = 0x100;

        public KeyboardHookListener(GlobalHooker hooker) { }

        public event KeyEventHandler KeyDown;

        public bool Enabled
        {
            set
            {
                if (value) Application.AddMessageFilter(this);
                else Application.RemoveMessageFilter(this);
            }
        }

        public bool PreFilterMessage(ref Message m)
        {
            KeyEventHandler handler = KeyDown;
            if (m.Msg == WM_KEYDOWN && handler != null)
            {
                handler(this, new KeyEventArgs((Keys)(int)m.WParam));
            }
            return false;
        }
    }
}
