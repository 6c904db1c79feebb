using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using EnvDTE;
using Extensibility;
using SQLMate;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test loads the add-in in a new host stand-in, in a working directory of its own, where
// Connect's paths C:\SQLMate\Config.txt and C:\SQLMate\ErrorLog.txt are plain file names.
public class ConnectTests : IDisposable
{
    const string ConfigPath = "C:\\SQLMate\\Config.txt";
    const string ErrorLogPath = "C:\\SQLMate\\ErrorLog.txt";
    const vsCommandStatus SupportedEnabled = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;

    /// <summary>
    /// This field initializer runs before the constructor changes the working directory, so it
    /// holds the directory that Dispose restores.
    /// </summary>
    readonly string startDir = Environment.CurrentDirectory;
    readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own Host, Connect
    /// and temporary folder.
    /// </summary>
    readonly Host host = new Host();
    readonly Connect connect = new Connect();
    Array custom = new object[0];

    public ConnectTests()
    {
        Directory.CreateDirectory(dir);
        Environment.CurrentDirectory = dir;
    }

    public void Dispose()
    {
        // The add-in unloads while the temp folder is still current, so any file it writes on
        // unload lands in the folder that is deleted next.
        connect.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
        Environment.CurrentDirectory = startDir;
        Directory.Delete(dir, true);
    }

    void Load(Connect addIn)
    {
        addIn.OnConnection(host.Application, ext_ConnectMode.ext_cm_UISetup, host.AddInOf(addIn), ref custom);
    }

    string Stored
    {
        get { return File.ReadAllText(ConfigPath); }
        set { File.WriteAllText(ConfigPath, value); }
    }

    string Caption { get { return host.Bars["SQLMate add-in Toolbar"].Controls[1].Caption; } }

    IEnumerable<string> CommandNames { get { return host.Commands.List.Select(c => c.Name); } }

    void Press(Keys key)
    {
        // This builds a WM_KEYDOWN message with the key code in wParam, addressed to the main
        // window's handle. FilterMessage hands it to each registered message filter, and that is
        // how the add-in's key listener receives it.
        Message down = Message.Create(host.MainWindow.HWnd, 0x100 /* WM_KEYDOWN */, (IntPtr)(int)key, IntPtr.Zero);
        Application.FilterMessage(ref down);
    }

    // The IME's conversion mode, read and set through the Windows stand-in as a language switch would.
    static int Ime
    {
        get
        {
            int conversion, sentence;
            // The getter and the setter both use the context of handle zero, so a value set here
            // is the one read back.
            Native.ImmGetConversionStatus(Native.ImmGetContext(IntPtr.Zero), out conversion, out sentence);
            return conversion;
        }
        set { Native.ImmSetConversionStatus(Native.ImmGetContext(IntPtr.Zero), value, 0); }
    }

    object Query(string command, ref vsCommandStatus status)
    {
        object text = null;
        connect.QueryStatus(command, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
        return text;
    }

    // Runs the command and closes each message box that it shows; returns the boxes' texts.
    List<string> Exec(string command, ref bool handled)
    {
        List<string> texts = new List<string>();
        // A Windows Forms timer ticks on this thread while a message box's modal loop pumps
        // messages. Each tick reads and closes every form that is open at that moment, treating
        // each one as a box.
        using (Timer timer = new Timer { Interval = 50 })
        {
            timer.Tick += (sender, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
                {
                    // The box text is read by reflection from a non-public field named
                    // msgbox_text, so a form without that field fails here.
                    texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    box.Close();
                }
            };
            timer.Start();
            object varIn = null, varOut = null;
            connect.Exec(command, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
        }
        return texts;
    }

    [Fact]
    public void Setup_adds_the_menu_and_toolbar_shows_ENG_and_listens_to_keys()
    {
        Load(connect);

        BarControls menu = host.Bars["MenuBar"].Controls;
        BarControl popup = menu["SQL Mate"];
        // File, Tools and Help are at positions 1, 2 and 3. After the popup is inserted just
        // before Tools, the popup is at 2 and Tools is at 3.
        Assert.Equal(menu["Tools"].Index - 1, popup.Index);
        Assert.Equal(new[] { "SQL Mate", "SQL Mate Tool Window" }, popup.CommandBar.Controls.List.Select(c => c.Caption));
        Assert.Equal(new[] { "SQLMate.Connect.SQLMate", "SQLMate.Connect.SQLMateToolWindowForm" }, CommandNames);
        Bar toolbar = host.Bars["SQLMate add-in Toolbar"];
        Assert.True(toolbar.Visible);
        Assert.Equal("ENG", Caption);
        Assert.Equal("ENG", Stored);

        // KeyMode is the Hangul/English key. With the hook on, one press flips the stored ENG to
        // HAN.
        Press(Keys.KanaMode);
        Assert.Equal("HAN", Stored);
    }

    [Fact]
    public void Setup_creates_a_missing_config_folder()
    {
        // Connect's own paths have no folder here, so point them at one that does not exist.
        string folder = Path.Combine(dir, "SQLMate");
        foreach (string field in new[] { "cfgPath", "errLog" })
        {
            // These private fields are set before Load, so the add-in has to create the folder on
            // its first write.
            typeof(Connect).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(connect, Path.Combine(folder, field + ".txt"));
        }
        Load(connect);
        Press(Keys.KanaMode);
        Assert.Equal("HAN", File.ReadAllText(Path.Combine(folder, "cfgPath.txt")));
    }

    [Theory]
    [InlineData("", "ENG")]
    [InlineData("HAN", "HAN")]
    public void Setup_keeps_a_stored_mode_and_takes_ENG_for_an_empty_one(string stored, string mode)
    {
        // An empty Config.txt must be read as ENG and written back that way, while a stored HAN is
        // kept.
        Stored = stored;
        Load(connect);
        Assert.Equal(mode, Stored);
        Assert.Equal(mode, Caption);
    }

    [Fact]
    public void Setup_failure_is_logged_and_the_add_in_loads_without_the_hook()
    {
        Directory.CreateDirectory(ConfigPath); // Config.txt cannot be written
        Load(connect);
        Assert.Contains("Exception", File.ReadAllText(ErrorLogPath));

        Press(Keys.KanaMode);
        // Without the hook the key does nothing, so the button keeps its caption "SQL Mate" rather
        // than showing a mode.
        Assert.Equal("SQL Mate", Caption);
        // Unloading an add-in without its hook fails inside, and the failure is swallowed.
        connect.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
    }

    [Fact]
    public void Second_setup_replaces_the_commands_of_the_first()
    {
        Connect first = new Connect();
        Load(first);
        Load(connect);
        // The names are taken before the first add-in unloads. The list holds each name only once,
        // because the stub's AddNamedCommand2 throws on a name that already exists.
        string[] names = CommandNames.ToArray();
        first.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);

        // Unloading the first add-in after its commands were replaced must not log anything.
        Assert.False(File.Exists(ErrorLogPath));
        Assert.Equal(new[] { "SQLMate.Connect.SQLMate", "SQLMate.Connect.SQLMateToolWindowForm" }, names);
    }

    [Fact]
    public void QueryStatus_reports_the_state_and_resyncs_the_caption_from_the_config()
    {
        Load(connect);
        Stored = "HAN";
        vsCommandStatus status = 0;
        // QueryStatus returns the stored mode as its status text and also copies it into the
        // button caption.
        Assert.Equal("HAN", Query("SQLMate.Connect.SQLMate", ref status));
        Assert.Equal(SupportedEnabled, status);
        Assert.Equal("HAN", Caption);

        host.ActiveDocument = new Stubs.Document();
        Query("SQLMate.Connect.SQLMate", ref status);
        // While a document is open, the SQL Mate command is also reported as latched.
        Assert.Equal(SupportedEnabled | vsCommandStatus.vsCommandStatusLatched, status);

        status = 0;
        Query("SQLMate.Connect.SQLMateToolWindowForm", ref status);
        Assert.Equal(SupportedEnabled, status);
    }

    [Fact]
    public void SQL_Mate_command_shows_the_stored_mode()
    {
        Load(connect);
        bool handled = false;
        Assert.Equal(new[] { "현재 언어는 : ENG" }, Exec("SQLMate.Connect.SQLMate", ref handled));
        Assert.True(handled);
    }

    [Fact]
    public void Tool_window_command_opens_the_tool_window()
    {
        Load(connect);
        bool handled = false;
        // This command shows two message boxes, and both are closed by the Exec helper.
        Assert.Equal(2, Exec("SQLMate.Connect.SQLMateToolWindowForm", ref handled).Count);

        // There must be exactly one tool window, holding the class that was created by its full
        // name, made visible and sized 400 wide by 500 high.
        Stubs.Window window = host.WindowList.List.Single();
        Assert.IsType<SQLMateToolWindowForm2>(window.Object);
        Assert.True(window.Visible);
        Assert.Equal(500, window.Height);
        Assert.Equal(400, window.Width);
    }

    [Fact]
    public void Unload_deletes_the_commands_and_toolbar_and_stops_the_keys()
    {
        Load(connect);
        connect.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);

        Assert.Empty(CommandNames);
        Assert.DoesNotContain(host.Bars.List, b => b.Name == "SQLMate add-in Toolbar");
        Press(Keys.KanaMode);
        // With the listener removed, the key leaves the stored ENG unchanged.
        Assert.Equal("ENG", Stored);
    }

    [Fact]
    public void Hangul_key_toggles_the_stored_mode_and_caption()
    {
        Load(connect);
        Press(Keys.KanaMode);
        Assert.Equal("HAN", Stored);
        Assert.Equal("HAN", Caption);
        Press(Keys.KanaMode);
        Assert.Equal("ENG", Stored);
        Assert.Equal("ENG", Caption);

        // An empty stored mode counts as not HAN, so the next press gives HAN.
        Stored = "";
        Press(Keys.KanaMode);
        Assert.Equal("HAN", Stored);
    }

    [Fact]
    public void Hangul_key_in_another_window_changes_nothing()
    {
        Load(connect);
        // The stub's window handles start above 0x10000, so handle 1 is not the main window, and
        // the key pressed while it is in front changes nothing.
        Native.SetForegroundWindow((IntPtr)1);
        Press(Keys.KanaMode);
        Assert.Equal("ENG", Stored);
        Assert.Equal("ENG", Caption);
    }

    [Fact]
    public void Other_key_sets_a_drifted_IME_to_the_stored_mode_and_leaves_a_matching_one()
    {
        Load(connect);
        Stored = "HAN";
        // With HAN stored and the IME at 0, a key that is not the toggle makes the add-in set the
        // IME to 1.
        Ime = 0;
        Press(Keys.A);
        Assert.Equal(1, Ime);

        Ime = 2; // reads HAN too
        Press(Keys.A);
        Assert.Equal(2, Ime);

        Stored = ""; // never matches, so the IME is set to English
        Press(Keys.A);
        Assert.Equal(0, Ime);
    }
}
