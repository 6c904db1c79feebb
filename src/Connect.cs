namespace SQLMate 
{
    using System;
    using EnvDTE;
    using EnvDTE80;
    using Extensibility;
    using Microsoft.VisualStudio.CommandBars;
    using Microsoft.SqlServer.Management.UI.VSIntegration;
    using System.Windows.Forms;
    using MouseKeyboardActivityMonitor;
    using MouseKeyboardActivityMonitor.WinApi;
    using System.Text;

    #region "  Hide UI  "
    /// <summary>The object for implementing an Add-in.</summary>
    /// <seealso class='IDTExtensibility2' />

    public class Connect : IDTExtensibility2, IDTCommandTarget
    {

        private EnvDTE.AddIn _addInInstance;
        private DTE2 _applicationObject;

        private CommandBar ourCustomToolbar;
        
        [System.Runtime.InteropServices.DllImport("imm32.dll")]
        private static extern IntPtr ImmGetContext(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("Imm32.dll")]
        private static extern bool ImmReleaseContext(IntPtr hWnd, IntPtr hIMC);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [System.Runtime.InteropServices.DllImport("Imm32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool ImmGetConversionStatus(IntPtr hImc, out int lpConversion, out int lpSentence);

        [System.Runtime.InteropServices.DllImport("Imm32.dll")]
        private static extern bool ImmSetConversionStatus(IntPtr hIMC, int fdwConversion, int fdwSentence);

        private KeyboardHookListener k_keyListener;

        string cfgPath = "C:\\SQLMate\\Config.txt";
        string errLog = "C:\\SQLMate\\ErrorLog.txt";
        /// <summary>Implements the constructor for the Add-in object. Place your initialization code within this method.</summary>
        public Connect()	{ }

        /// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being loaded.</summary>
        /// <param term='application'>Root object of the host application.</param>
        /// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
        /// <param term='addInInst'>Object representing this Add-in.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref System.Array custom)
        {
            _applicationObject = (DTE2)application;
            _addInInstance = (EnvDTE.AddIn)addInInst;

            

            if(connectMode == ext_ConnectMode.ext_cm_UISetup)
            {
                object[] contextGUIDS = new object[] { };
                Commands2 commands = (Commands2)_applicationObject.Commands;
                string toolsMenuName = "Tools";

                CommandBar menuBarCommandBar = ((Microsoft.VisualStudio.CommandBars.CommandBars)_applicationObject.CommandBars)["MenuBar"];

                CommandBarControl toolsControl = menuBarCommandBar.Controls[toolsMenuName];

                CommandBarPopup sqlMatePopup = menuBarCommandBar.Controls.Add(MsoControlType.msoControlPopup, System.Type.Missing, System.Type.Missing, toolsControl.Index, true) as CommandBarPopup;
                sqlMatePopup.Caption = "SQL Mate";

                // Create a command bar on the IDE instance:
                CommandBars ctrs = (CommandBars)_applicationObject.CommandBars;
                // ChangeButtonText finds this bar by this exact name; renaming it here breaks the
                // caption update.
                this.ourCustomToolbar = ctrs.Add("SQLMate add-in Toolbar",
                    MsoBarPosition.msoBarTop, System.Type.Missing, 
                    true);

                
                try
                {

                    // Removes any command left from an earlier registration so that
                    // AddNamedCommand2 does not fail on a duplicate name.
                    // Runs from the end so that a deletion does not skip the command after it.
                    for (int i = commands.Count; i >= 1; i--)
                    {
                        if (commands.Item(i).Name == "SQLMate.Connect.SQLMate" || commands.Item(i).Name == "SQLMate.Connect.SQLMateToolWindowForm")
                        {
                            commands.Item(i).Delete();
                        }
                    }

                    // The command name passed here becomes "SQLMate.Connect.SQLMate", the full
                    // name checked in QueryStatus, Exec and OnDisconnection.
                    Command command = commands.AddNamedCommand2(_addInInstance, "SQLMate", "SQL Mate", "Executes the command for SQL Mate", true, 59, ref contextGUIDS, (int)vsCommandStatus.vsCommandStatusSupported+(int)vsCommandStatus.vsCommandStatusEnabled, (int)vsCommandStyle.vsCommandStyleText, vsCommandControlType.vsCommandControlTypeButton);

                    if ((command != null) && (sqlMatePopup != null))
                    {
                        command.AddControl(sqlMatePopup.CommandBar, 1);
                        
                        // Add a button to the newly-added CommandBar:
                        CommandBarButton button = (CommandBarButton)command.AddControl
                            (this.ourCustomToolbar, 
                            this.ourCustomToolbar.Controls.Count + 1);
                        button.Style = MsoButtonStyle.msoButtonCaption;
                        // Make the CommandBar visible:
                        this.ourCustomToolbar.Visible = true;
                    }

                    Command toolWindowCommand = commands.AddNamedCommand2(_addInInstance, "SQLMateToolWindowForm", "SQL Mate Tool Window", "Opens the SQL Mate tool window", true, 59, ref contextGUIDS, (int)vsCommandStatus.vsCommandStatusSupported+(int)vsCommandStatus.vsCommandStatusEnabled, (int)vsCommandStyle.vsCommandStyleText, vsCommandControlType.vsCommandControlTypeButton);

                    if ((toolWindowCommand != null) && (sqlMatePopup != null))
                    {
                        toolWindowCommand.AddControl(sqlMatePopup.CommandBar, 2);
                    }

                    // The stored mode survives restarts; only a missing or empty config falls back
                    // to ENG, which is then written back so the file always exists after setup.
                    string osLang = TxtRead();

                    if ( string.IsNullOrEmpty(osLang) )
                    {
                        osLang = "ENG";
                    }

                    // "R" overwrites the file, so the config always holds exactly one line with
                    // the mode.
                    TxtWrite(this.cfgPath, osLang, "R");
                    ChangeButtonText(osLang);

                    // The hook is installed only during the UI setup connect mode, so the mode is
                    // tracked only when the add-in loads that way.
                    k_keyListener = new KeyboardHookListener(new GlobalHooker());
                    k_keyListener.Enabled = true;
                    k_keyListener.KeyDown += new KeyEventHandler(k_keyListener_KeyDown);
                } 
                catch (System.Exception ex)
                {
                    // Any setup failure is appended to the error log; the add-in then loads
                    // without the hook.
                    TxtWrite(this.errLog, ex.ToString(), "A");
                }
            }
        }

        /// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
        /// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnDisconnection(ext_DisconnectMode disconnectMode, ref System.Array custom)
        {
            
            Commands2 commands = (Commands2)_applicationObject.Commands;
            // Cleanup failures are swallowed so that unloading always completes.
            try
            {
                Command toolsPopupCommand = commands.Item("SQLMate.Connect.SQLMate", -1);
                toolsPopupCommand.Delete();
                commands.Item("SQLMate.Connect.SQLMateToolWindowForm", -1).Delete();
                // Unsubscribing with a new delegate instance works because delegates with the same
                // target and method are equal.
                k_keyListener.KeyDown -= new KeyEventHandler(k_keyListener_KeyDown);
                k_keyListener.Enabled = false;
                if (this.ourCustomToolbar != null) {
                    this.ourCustomToolbar.Delete();
                }
                
            } 
            catch
            {
                
            }
        }
        
        /// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification when the collection of Add-ins has changed.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />		
        public void OnAddInsUpdate(ref System.Array custom) { }

        /// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnStartupComplete(ref System.Array custom) { }

        /// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnBeginShutdown(ref System.Array custom) { }

        /// <summary>Implements the QueryStatus method of the IDTCommandTarget interface. This is called when the command's availability is updated</summary>
        /// <param term='commandName'>The name of the command to determine state for.</param>
        /// <param term='neededText'>Text that is needed for the command.</param>
        /// <param term='status'>The state of the command in the user interface.</param>
        /// <param term='commandText'>Text requested by the neededText parameter.</param>
        /// <seealso class='IDTCommandTarget' />
        public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
        {
            // Runs whenever the IDE refreshes command state, so the button caption is re-synced
            // from the config file on each refresh.
            string defaultOSLang = "";
            if(commandName == "SQLMate.Connect.SQLMate")
            {
                DTE2 thisDTE = ServiceCache.ExtensibilityModel.DTE as DTE2;
                EnvDTE.Document doc = thisDTE.ActiveDocument;
         
                if (doc == null)
                {
                    status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
                }
                else
                {
                    // Latched (pressed look) only while a document is open.
                    status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusLatched;
                }
                //현재 언어를 Config 파일에서 읽기
                defaultOSLang = TxtRead();

                commandText = defaultOSLang;
                //버튼 캡션 변경
                ChangeButtonText(defaultOSLang);
                
                
                
            }
            else if (commandName == "SQLMate.Connect.SQLMateToolWindowForm")
            {
                status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
            }
        }

        /// <summary>Implements the Exec method of the IDTCommandTarget interface. This is called when the command is invoked.</summary>
        /// <param term='commandName'>The name of the command to execute.</param>
        /// <param term='executeOption'>Describes how the command should be run.</param>
        /// <param term='varIn'>Parameters passed from the caller to the command handler.</param>
        /// <param term='varOut'>Parameters passed from the command handler to the caller.</param>
        /// <param term='handled'>Informs the caller if the command was handled or not.</param>
        /// <seealso class='Exec' />
        public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
        {
            handled = false;
            if(executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
            {
                if(commandName == "SQLMate.Connect.SQLMate")
                {
                    //이벤트 발생 시 현재 언어를 메시지로 띄워 준다.
                    MessageBox.Show("현재 언어는 : " + TxtRead());
                    handled = true;

                }

                if (commandName == "SQLMate.Connect.SQLMateToolWindowForm")
                {
                    System.Reflection.Assembly thisAssem = System.Reflection.Assembly.GetExecutingAssembly();
                    Windows2 toolWins = (Windows2)_applicationObject.Windows;

                    object controlObject = null;
                    var progId = "SQLMate.SQLMateToolWindowForm2";

                    Window toolWin = toolWins.CreateToolWindow2(_addInInstance, thisAssem.Location, progId,
                        "MyNewToolwindow", System.Guid.NewGuid().ToString(), ref controlObject);
                    if (toolWin != null)
                    {
                        toolWin.Visible = true;
                    }
                    MessageBox.Show("Setting the height to 500 and width to 400...");
                    toolWin.Height = 500;
                    toolWin.Width = 400;
                    MessageBox.Show("Closing the tool window...");
                    
                }
            }
        }

        #endregion

        /// <summary>
        /// Reads the IME conversion mode of the IDE's active window and maps it to "ENG" or "HAN";
        /// returns "" if the lookup throws, after logging the exception.
        /// </summary>
        private string GetOSLang()
        {
            //실행 중인 VS IDE 이스턴스를 가져오기
            DTE2 thisDTE = ServiceCache.ExtensibilityModel.DTE as DTE2;
            IntPtr hWnd = thisDTE.ActiveWindow.HWnd;

            //현재 언어값을 저장할 변수
            string osLang = "ING";

            //키보드 핸들 값 가져오기
            IntPtr hIMC = ImmGetContext(hWnd);
            try
            {
                //현재 키보드 입력 상태(언어) 조회
                int conversion, sentence;
                ImmGetConversionStatus(hIMC, out conversion, out sentence);

                // Any nonzero conversion flag counts as Korean, so a mode such as full-shape
                // without native input still reads as "HAN".
                osLang = (conversion == 0) ? "ENG" : "HAN";

                return osLang;
            }
            catch (Exception ex)
            {
                TxtWrite(this.errLog, ex.ToString(), "A");
                return "";
            }
            finally
            {
                // The context from ImmGetContext must be released with the same window handle,
                // even when the lookup fails.
                ImmReleaseContext(hWnd, hIMC);
            }
        }
        /// <summary>
        /// Forces the IME of the IDE's active window to Korean ("HAN") or English (anything else).
        /// Exceptions are not caught here; they reach the caller.
        /// </summary>
        private void SetOSLang(string inputLang)
        {
            //실행중인 VS IDE 인스턴스를 가져오기
            DTE2 thisDTE = ServiceCache.ExtensibilityModel.DTE as DTE2;
            IntPtr hWnd = thisDTE.ActiveWindow.HWnd;
            
            //키보드 핸들 값 가져오기
            IntPtr hIMC = ImmGetContext(hWnd);
            try
            {

                //변경하려는 입력 방식(한 or 영) 저장
                int conv = (inputLang == "HAN") ? 1 : 0;

                //현재 키보드 입력상태(언어)를 조회 ({0:ENG, 1:HAN} 로 입력 방식 조회)
                int conversion,sentence = 0;
                // The status read here is not used; the new mode is written whatever the current
                // one is.
                ImmGetConversionStatus(hIMC, out conversion, out sentence);
                //현재 키보드 입력상태(언어)를 변경하려는 방식으로 변경
                ImmSetConversionStatus(hIMC, conv, 0);

            }
            finally
            {
                ImmReleaseContext(hWnd, hIMC);
            }
        }

        /// <summary>
        /// Global keyboard hook handler, fired for keys pressed in any application. The Hangul key
        /// flips the stored mode; any other key re-applies the stored mode if the IME state has
        /// drifted from it.
        /// </summary>
        private void k_keyListener_KeyDown(object sender, KeyEventArgs e)
        {
            //실행중인 VS IDE 인스턴스를 가져오기
            DTE2 thisDTE = ServiceCache.ExtensibilityModel.DTE as DTE2;

            //현재 설정된 입력 모드를 Config File 에서 Fetch
            string defaultOSLang = TxtRead();
            string nextOSLang = "";

            // Keys.KanaMode is the key code the Hangul toggle key arrives as on Korean keyboards.
            if (e.KeyCode == Keys.KanaMode)
            {
                //포그라운드 윈도우 핸들 값 가져오기
                IntPtr activeHwnd = GetForegroundWindow();
                //포그라운드 윈도우 핸들의 PID 값 가져오기
                uint pid = 0;
                GetWindowThreadProcessId(activeHwnd, out pid);
                //PID가 가리키는 프로세스 값 가져오기
                System.Diagnostics.Process proc = System.Diagnostics.Process.GetProcessById((int)pid);
                //실행 중인 IDE 인스턴스의 Hwnd값과 포그라운드 윈도우의 Hwnd값이 같으면 실행
                if (thisDTE.MainWindow.HWnd == activeHwnd)
                {
                    //Config File 의 값에 따라 현재 설정값 정의
                    nextOSLang = (defaultOSLang == "" || defaultOSLang == "ENG") ? "HAN" : "ENG";

                    //버튼 문자 교체
                    ChangeButtonText(nextOSLang);

                    //Config 파일에 다음설정 값을 입력
                    TxtWrite(this.cfgPath, nextOSLang, "R");
                }
            }
            else if(GetOSLang() != defaultOSLang) // KanaMode 키입력 없이 언어 변경됨을 감지
            {
                // Drift correction runs on every non-Hangul key, whatever window has focus, and
                // always targets the IDE's active window. A config read as "" never equals
                // GetOSLang's "ENG"/"HAN", so SetOSLang then runs with "" and sets English.
                SetOSLang(defaultOSLang);
            }
        }
        /// <summary>
        /// Sets the caption of the first control on the add-in toolbar, which is the SQL Mate
        /// button added during setup.
        /// </summary>
        private void ChangeButtonText(string btnText)
        {
            //실행중인 VS IDE 커맨드 바 인스턴스 가져오기
            Microsoft.VisualStudio.CommandBars.CommandBars barInstance = (Microsoft.VisualStudio.CommandBars.CommandBars)_applicationObject.CommandBars;
            //실행중인 커맨드 바의 객체 중 Name 값이 같은 바의 인스턴스 가져오기
            CommandBar cmdbarInstance = barInstance["SQLMate add-in Toolbar"];
            //커맨드 바에 로드된 인스턴스 중 첫 Index에 있는 인스턴스로 접근 (SQL Mate 버튼)
            CommandBarControl cmdbarControl = cmdbarInstance.Controls[1];
            //버튼 인스턴스의 캡션 수정
            cmdbarControl.Caption = btnText;
        }

        //파일에서 작성된 값 읽기
        private string TxtRead()
        {
            //C:\SQLMate에 Config.txt 파일이 없을 시 ""를 리턴
            string osLang = "";
            if (!System.IO.File.Exists(this.cfgPath))
            {
                osLang = "";
            }
            else
            {
                using (System.IO.StreamReader txtFile = System.IO.File.OpenText(this.cfgPath))
                {
                    osLang = txtFile.ReadLine() ?? "";
                }
            }

            return osLang;
        }
        //파일에 값 작성
        private void TxtWrite(string strFile, string inputText, string strMode = "R")
        {
            //strMode = {"R" = 덮어쓰기, "A" = 덧붙이기 };

            // The folder (C:\SQLMate) is created when missing, so neither the config nor the log write fails on it.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(strFile)));

            if(strMode == "R")
            {
                System.IO.File.WriteAllText(@strFile, inputText);
            }
            else if (strMode == "A")
            {
                // The appended log text is written in the system's default ANSI code page.
                System.IO.File.AppendAllText(@strFile, inputText, Encoding.Default); //기본 사용자 인코딩
            }

        }


    }
}
