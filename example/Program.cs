// Does the host's part: loads the add-in in the host stand-in at UI setup, refreshes its command,
// prints the menu bar, the toolbar and the stored mode, presses the keys named on the command line
// (names of System.Windows.Forms.Keys) and unloads the add-in.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EnvDTE;
using Extensibility;
using Stubs;

static class Program
{
    static void Main(string[] keys)
    {
        Host host = new Host();
        SQLMate.Connect connect = new SQLMate.Connect();
        Array custom = new object[0];
        connect.OnConnection(host.Application, ext_ConnectMode.ext_cm_UISetup, host.AddInOf(connect), ref custom);
        vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
        object text = null;
        connect.QueryStatus("SQLMate.Connect.SQLMate", vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);

        foreach (BarControl menu in host.Bars["MenuBar"].Controls.List)
        {
            string items = menu.CommandBar == null ? "" : string.Join(", ", menu.CommandBar.Controls.List.Select(c => c.Caption));
            Console.WriteLine("menu: " + menu.Caption + (items == "" ? "" : " > " + items));
        }
        Bar toolbar = host.Bars["SQLMate add-in Toolbar"];
        Console.WriteLine("toolbar: " + toolbar.Name + (toolbar.Visible ? " (visible)" : " (hidden)"));
        Print("loaded", toolbar);
        foreach (string key in keys)
        {
            Message down = Message.Create(host.MainWindow.HWnd, 0x100 /* WM_KEYDOWN */, (IntPtr)(int)Enum.Parse(typeof(Keys), key), IntPtr.Zero);
            Application.FilterMessage(ref down);
            Print(key, toolbar);
        }
        connect.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
    }

    static void Print(string step, Bar toolbar)
    {
        Console.WriteLine(step + ": button " + toolbar.Controls[1].Caption + ", stored mode " + File.ReadAllText("C:\\SQLMate\\Config.txt"));
    }
}
