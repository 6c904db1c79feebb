// Stand-in for the SSMS host (not rebuilt here): the part of its Visual Studio automation model
// that the add-in calls, kept in plain classes. The add-in sees them through Stand, a proxy for
// the interop interface, which forwards each call by name to the plain class.
namespace Microsoft.SqlServer.Management.UI.VSIntegration
{
    /// <summary>The running IDE, set by the host when it starts.</summary>
    public static class ServiceCache
    {
        public static EnvDTE80.DTE2 ExtensibilityModel { get; set; }
    }
}

namespace Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Messaging;
    using System.Runtime.Remoting.Proxies;
    using Microsoft.SqlServer.Management.UI.VSIntegration;
    using Microsoft.VisualStudio.CommandBars;

    /// <summary>Hands an interop interface's calls to a plain class, by member name.</summary>
    public class Stand : RealProxy, IRemotingTypeInfo
    {
        private readonly object target;

        private Stand(object target, Type type) : base(type) { this.target = target; }

        public static T Wrap<T>(object target) { return (T)new Stand(target, typeof(T)).GetTransparentProxy(); }

        private static object Unwrap(object o)
        {
            Stand stand = RemotingServices.IsTransparentProxy(o) ? RemotingServices.GetRealProxy(o) as Stand : null;
            return stand != null ? stand.target : o;
        }

        public string TypeName { get; set; }

        public bool CanCastTo(Type fromType, object o) { return fromType.IsInterface; }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            object[] args = call.Args.Select(a => a == Type.Missing ? null : Unwrap(a)).ToArray();
            try
            {
                MethodInfo method = target.GetType().GetMethod(call.MethodName);
                if (method == null) throw new NotImplementedException(call.MethodName);
                object ret = method.Invoke(target, args);
                Type type = ((MethodInfo)call.MethodBase).ReturnType;
                if (ret != null && type.IsInterface && !RemotingServices.IsTransparentProxy(ret))
                {
                    ret = new Stand(ret, type).GetTransparentProxy();
                }
                return new ReturnMessage(ret, args, args.Length, call.LogicalCallContext, call);
            }
            catch (Exception e)
            {
                return new ReturnMessage(e is TargetInvocationException ? e.InnerException : e, call);
            }
        }
    }

    /// <summary>The user32.dll and imm32.dll calls of the native stand-in (winapi.c).</summary>
    public static class Native
    {
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("imm32.dll")]
        public static extern IntPtr ImmGetContext(IntPtr hWnd);

        [DllImport("imm32.dll")]
        public static extern bool ImmGetConversionStatus(IntPtr hIMC, out int conversion, out int sentence);

        [DllImport("imm32.dll")]
        public static extern bool ImmSetConversionStatus(IntPtr hIMC, int conversion, int sentence);
    }

    /// <summary>The IDE (DTE2). Starting it sets ServiceCache and activates the main window.</summary>
    public class Host
    {
        public readonly EnvDTE80.DTE2 Application;
        public readonly BarList Bars = new BarList();
        public readonly WindowList WindowList;

        public Host()
        {
            WindowList = new WindowList(this);
            Application = Stand.Wrap<EnvDTE80.DTE2>(this);
            BarControls menuBar = Bars.Add("MenuBar", null, null, null).Controls;
            foreach (string menu in new[] { "File", "Tools", "Help" })
            {
                menuBar.Add(MsoControlType.msoControlPopup, null, null, null, null).Caption = menu;
            }
            MainWindow = new Window(this, null);
            ServiceCache.ExtensibilityModel = Application;
            MainWindow.Activate();
        }

        /// <summary>The add-in object that the host hands to OnConnection for a loaded add-in.</summary>
        public EnvDTE.AddIn AddInOf(object addIn) { return Stand.Wrap<EnvDTE.AddIn>(new AddIn(addIn.GetType().FullName)); }

        public CommandList Commands { get; } = new CommandList();
        public object CommandBars { get { return Stand.Wrap<CommandBars>(Bars); } }
        public object Windows { get { return Stand.Wrap<EnvDTE80.Windows2>(WindowList); } }
        public Document ActiveDocument { get; set; }
        public Window ActiveWindow { get; internal set; }
        public Window MainWindow { get; private set; }
        public Host DTE { get { return this; } }
    }

    public class AddIn
    {
        public AddIn(string progID) { ProgID = progID; }
        public string ProgID { get; private set; }
    }

    /// <summary>An open document; the host's ActiveDocument is one while a document is open.</summary>
    public class Document { }

    public class CommandList
    {
        public readonly List<Command> List = new List<Command>();

        public int Count { get { return List.Count; } }

        /// <summary>A command by its 1-based index or by its full name.</summary>
        public Command Item(object index, int ID)
        {
            Command command = index is int ? List[(int)index - 1] : List.Find(c => c.Name == (string)index);
            if (command == null) throw new ArgumentException("No command " + index);
            return command;
        }

        /// <summary>
        /// Only the ProgID, the name and the button text are used here; the tooltip, bitmap,
        /// context GUIDs, status and style arguments are ignored, whereas Visual Studio applies
        /// them to the new command.
        /// </summary>
        public Command AddNamedCommand2(AddIn AddInInstance, string Name, string ButtonText, string Tooltip,
            bool MSOButton, object Bitmap, ref object[] ContextUIGUIDs, int vsCommandStatusValue,
            int CommandStyleFlags, object ControlType)
        {
            string name = AddInInstance.ProgID + "." + Name;
            if (List.Exists(c => c.Name == name)) throw new ArgumentException("The command " + name + " exists");
            Command command = new Command(this, name, ButtonText);
            List.Add(command);
            return command;
        }
    }

    public class Command
    {
        private readonly CommandList owner;
        private readonly string buttonText;

        public Command(CommandList owner, string name, string buttonText)
        {
            this.owner = owner;
            Name = name;
            this.buttonText = buttonText;
        }

        public string Name { get; private set; }

        public void Delete() { owner.List.Remove(this); }

        /// <summary>Puts the command's button at a 1-based position of a command bar.</summary>
        public object AddControl(object Owner, int Position)
        {
            BarControl button = new BarControl { Caption = buttonText };
            ((Bar)Owner).Controls.Insert(Position, button);
            return Stand.Wrap<CommandBarControl>(button);
        }
    }

    public class BarList
    {
        public readonly List<Bar> List = new List<Bar>();

        /// <summary>
        /// This stub looks a bar up by name only, whereas Office command bars also accept a 1-based
        /// index.
        /// </summary>
        public Bar this[object index]
        {
            get
            {
                Bar bar = List.Find(b => b.Name == (string)index);
                if (bar == null) throw new ArgumentException("No command bar " + index);
                return bar;
            }
        }

        /// <summary>
        /// Position, MenuBar and Temporary are ignored here, so every bar is a plain toolbar that
        /// stays until Delete, and it starts with Visible false.
        /// </summary>
        public Bar Add(object Name, object Position, object MenuBar, object Temporary)
        {
            Bar bar = new Bar(this, (string)Name);
            List.Add(bar);
            return bar;
        }
    }

    public class Bar
    {
        private readonly BarList owner;

        public Bar(BarList owner, string name)
        {
            this.owner = owner;
            Name = name;
        }

        public string Name { get; private set; }
        public BarControls Controls { get; } = new BarControls();
        public bool Visible { get; set; }

        public void Delete() { owner.List.Remove(this); }
    }

    public class BarControls
    {
        public readonly List<BarControl> List = new List<BarControl>();

        public int Count { get { return List.Count; } }

        /// <summary>A control by its 1-based index or by its caption.</summary>
        public BarControl this[object index]
        {
            get
            {
                BarControl control = index is int ? List[(int)index - 1] : List.Find(c => c.Caption == (string)index);
                if (control == null) throw new ArgumentException("No control " + index);
                return control;
            }
        }

        /// <summary>Adds a control before the 1-based position Before, or at the end.</summary>
        public BarControl Add(object Type, object Id, object Parameter, object Before, object Temporary)
        {
            BarControl control = new BarControl();
            if (MsoControlType.msoControlPopup.Equals(Type)) control.CommandBar = new Bar(null, "");
            Insert(Before is int ? (int)Before : Count + 1, control);
            return control;
        }

        public void Insert(int position, BarControl control)
        {
            control.Parent = this;
            List.Insert(Math.Min(position, Count + 1) - 1, control);
        }
    }

    /// <summary>A button or popup on a command bar.</summary>
    public class BarControl
    {
        public BarControls Parent;

        public string Caption { get; set; }
        public int Index { get { return Parent.List.IndexOf(this) + 1; } }
        public Bar CommandBar { get; set; }
        public MsoButtonStyle Style { get; set; }
    }

    public class WindowList
    {
        private readonly Host host;
        public readonly List<Window> List = new List<Window>();

        public WindowList(Host host) { this.host = host; }

        /// <summary>A tool window holding a new instance of the named class from the named assembly.</summary>
        public Window CreateToolWindow2(AddIn Addin, string Assembly, string Class, string Caption,
            string GuidPosition, ref object ControlObject)
        {
            ControlObject = System.Reflection.Assembly.LoadFrom(Assembly).CreateInstance(Class, false);
            Window window = new Window(host, ControlObject);
            List.Add(window);
            return window;
        }
    }

    public class Window
    {
        private static int lastHWnd = 0x10000;
        private readonly Host host;

        public Window(Host host, object hosted)
        {
            this.host = host;
            Object = hosted;
            HWnd = (IntPtr)(++lastHWnd);
        }

        public IntPtr HWnd { get; private set; }
        public object Object { get; private set; }
        public bool Visible { get; set; }
        public int Height { get; set; }
        public int Width { get; set; }

        /// <summary>Makes this the host's active window and the foreground window.</summary>
        public void Activate()
        {
            host.ActiveWindow = this;
            Native.SetForegroundWindow(HWnd);
        }
    }
}
