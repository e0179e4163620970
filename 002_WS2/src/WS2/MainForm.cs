/*
 * Runs one certificate or TLS command against a printer's web interface through a
 * Playwright-driven browser, or, when started without parameters, offers a manual logon that reads
 * the active certificates. MainForm_Load refreshes settings and binds the log box. It then parses
 * one semicolon-separated argument: process number, login method, command, host, then values
 * specific to the command. It starts the browser engine while PortCheck probes the host, logs on
 * through Logon.DoLogon and dispatches the command to its helper. Each outcome is reported through
 * Globals.WriteResult before the application exits. _engine and _page are shared by every handler,
 * and the resize, move and minimize overrides keep the browser window parked beside the form.
 */
using System;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Playwright;
using System.Linq;
using System.Net.Http;

namespace WS2
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Null until PlaywrightEngine.StartAsync completes, and again after the form closes; every
        /// window-handling method checks for null before touching it.
        /// </summary>
        private PlaywrightEngine _engine;
        /// <summary>
        /// Re-read from _engine.Page after DoLogon, because the logon may replace the page; helpers
        /// always receive this field.
        /// </summary>
        private IPage _page;
        /// <summary>
        /// Starts true, and Load never clears it, so the first OnResize seen in Normal state snaps
        /// the form and shows the browser once; afterwards only minimizing sets it again.
        /// </summary>
        private bool _wasMinimized = true;

        public MainForm()
        {
            InitializeComponent();
            // All start-up work runs in the Load handler, so the window and LogTB exist before the
            // first log line is written.
            Load += MainForm_Load;
        }

        /// <summary>
        /// An async void event handler: each await hands control back to the message loop, so the
        /// form stays responsive while the browser starts and the command runs. In shell mode every
        /// path ends in Application.Exit.
        /// </summary>
        private async void MainForm_Load(object sender, EventArgs e)
        {
            // Refresh the settings from the ini file.
            Globals.KeepLogs = Globals.GetKeepLogs();
            Globals.UseOnlySelnevelPorts = Globals.GetUseOnlySelnevelPorts();
            Globals.RebootAfterActivation = Globals.GetRebootAfterActivation();
            Globals.Logging = Globals.GetLogging();

            // Bound before the first Logger.Log call below, so every later message reaches LogTB.
            Logger.Init(LogTB);

            // If the window is minimized, snapping and moving the browser
            // is deferred until the window is restored (see OnResize).
            if (WindowState == FormWindowState.Minimized)
            {
                _wasMinimized = true;
            }
            else
            {
                // The form is snapped first because the browser is positioned relative to the
                // form; _engine is still null here, so ShowAndMoveBrowser returns at once and the
                // browser is placed when StartAsync finishes.
                SnapToBottomLeft();
                ShowAndMoveBrowser();
            }

            GlobalExceptionHandlers.Register();

            // Read All Commandline Parameters
            string[] Args = Environment.GetCommandLineArgs();

            // No Commandline Parameter - User start.
            if (Args.Length <= 1)
            {
                // These controls are hidden in the designer and shown only for a manual start.
                LogonBT.Visible = true;
                IPTB.Visible = true;
                StartPortTB.Visible = true;

                PlaywrightEngine eng0 = null;

                try
                {
                    eng0 = await PlaywrightEngine.StartAsync(visible: true, owner: this);
                    _engine = eng0;
                    // If still in Normal state at this point, move the
                    // visible browser immediately. If Maximized, defer
                    // until the user un-maximizes (OnResize handles it).
                    if (WindowState == FormWindowState.Normal)
                    {
                        // Positioning failures are ignored; OnMove and OnResize place the browser
                        // again on the next move or restore.
                        try { _engine.MoveBrowserNextTo(this, browserWidth: 1200); } catch (Exception) { }
                    }
                    _page = _engine.Page;
                }
                catch
                {
                    // The user can still type IP/port and hit Logon — the
                    // LogonBT_Click handler checks for null _engine and
                    // surfaces an error in the log.
                }

                // Manual mode stops here; any further work happens only in LogonBT_Click.
                return;
            }

            // Commandline Parameters
            string paramString = Args[1];

            // Mask the PFX password for display in logs. The password is
            // the last parameter when a .pfx file is passed.
            string paramStringMasked;

            // Only the text after the last ';' is replaced. For example,
            // "07;1;InstallPKCS12Certificate;host;a.pfx;pw" is logged as
            // "07;1;InstallPKCS12Certificate;host;a.pfx;********"; with no ';' at all, the whole
            // string is masked.
            if (paramString.IndexOf(".pfx", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                int lastSep = paramString.LastIndexOf(";");
                paramStringMasked = lastSep >= 0
                    ? paramString.Substring(0, lastSep + 1) + "********"
                    : "********";
            }
            else
            {
                paramStringMasked = paramString;
            }


            // Special Case - Development - # at beginning
            // Sometimes not shell - user with double click start
            // #;?

            string[] args = paramString.Split(';');
            // ArgAmount is the highest valid index into args, e.g. 3 for "01;1;Cmd;host". The
            // ArgAmount >= n checks below guard every read of args[n].
            int ArgAmount = args.Length - 1;

            // If the process number starts with "#": Process should be controlled by the user.
            // No Commandline call. User initiated call. Just show the IP field.
            if (args.Length != 0 && args[0].StartsWith("#", StringComparison.Ordinal))
            {
                // Unlike a start without parameters, StartPortTB stays hidden here, so
                // LogonBT_Click uses its designer default "80" and therefore plain http.
                LogonBT.Visible = true;
                IPTB.Visible = true;
                // A failed start leaves _engine null, and LogonBT_Click then logs "Playwright is
                // not ready."
                try { _engine = await PlaywrightEngine.StartAsync(visible: true, owner: this); _page = _engine.Page; } catch { }
                return;
            }

            // First parameter is process number
            Globals.ProcessNumber = args[0];
            // For example, process number "01" gives the title "01WS2".
            this.Text = Globals.ProcessNumber + "WS2";

            // Second parameter is type of autentication method
            Globals.RequestedLoginMethod = args.Length > 1 && int.TryParse(args[1], out var parsedLoginMethod) ? parsedLoginMethod : 0;

            // RequestedLoginMethod was set just above, falling back to 0 when args[1] is missing
            // or not an integer.
            Logger.Log("Called by shell:");
            // Only the masked form is logged, so a PFX password never appears in LogTB.
            Logger.Log("  " + paramStringMasked);

            // Fewer than four fields means there is no host. The process exits without writing a
            // result, since the command field may not exist.
            if (ArgAmount < 3)
            {
                Logger.Log("Error. Missing arguments.");
                await Task.Delay(1000);
                Application.Exit();
                return;
            }

            // SetCommand is also the key under which Globals.WriteResult records every outcome
            // below.
            string SetCommand = args[2];

            // IP field contains host or IP address
            string host = "";

            // A value containing '#' is looked up in a fixed alias table. An alias not listed
            // leaves host as "", and that empty host goes on to the port check.
            if (args[3].Contains("#"))
            {
                if (args[3] == "#Lex1#")
                {
                    host = "172.19.108.81";        // NCA
                }
                if (args[3] == "#Lex2#")
                {
                    host = "172.19.109.117";       // NCA
                }
                if (args[3] == "#iF#")
                {
                    host = "172.19.108.101";       // PA 67xx
                }
                if (args[3] == "#ADV#")
                {
                    host = "192.168.0.204";        // XPT2
                }
                if (args[3] == "#1333#")
                {
                    host = "172.19.108.73";
                }
                if (args[3] == "#1440#")
                {
                    host = "172.19.109.137";
                }
                if (args[3] == "#LBP712#")
                {
                    host = "172.19.108.149";        // LBP712c
                }
            }
            else
            {
                // Any value without '#' is used verbatim as the host name or address.
                host = args[3];
            }

            // Stored globally before the port check and logon run.
            Globals.IP = host;

            // Bring up Playwright/Chromium alongside the printer probe so the
            // start-up overlaps the port check.
            PlaywrightEngine engine = null;
            // The browser is shown only when the process has a desktop to draw it on; otherwise it
            // runs headless.
            var startPageStep = IsInteractiveDesktopSession();

            // Only process "01" shows its browser when other WS2 processes are running.
            if (startPageStep && Globals.ProcessNumber != "01" && System.Diagnostics.Process.GetProcessesByName("WS2").Length != 0)
            {
                // Any process other than "01" runs headless whenever the lookup finds a process
                // named WS2.
                startPageStep = false;
            }

            // The task is started but not yet awaited. On the offline path it is never awaited and
            // the process simply exits.
            var playwrightTask = PlaywrightEngine.StartAsync(visible: startPageStep, owner: this);

            // "-1" is the probe's answer when no port responded.
            if (await PortCheck.CheckPortsAndReturnSchemeOrMinus1Async(host) == "-1")
            {
                // An offline host is reported under SetCommand, then the process waits 3 s and
                // exits.
                Globals.WriteResult(SetCommand, "Error. Offline.");
                await Task.Delay(3000);
                Application.Exit();
            }
            else
            {
                try
                {
                    // Awaiting the task rethrows any start-up exception, which the catch below
                    // turns into an error result.
                    engine = await playwrightTask;
                    _engine = engine;

                    // If still in Normal state at this point, move the
                    // visible browser immediately. If Maximized, defer
                    // until the user un-maximizes (OnResize handles it).
                    if (WindowState == FormWindowState.Normal)
                    {
                        try { _engine.MoveBrowserNextTo(this, browserWidth: 1200); } catch (Exception) { }
                    }

                    _page = _engine.Page;
                }
                catch (Exception ex)
                {
                    Logger.Log("Error. Playwright start failed:");
                    Logger.Log(ex.ToString());
                    // Reported as "Error in WS2." and, unlike the other paths, exits at once
                    // without a delay.
                    Globals.WriteResult(SetCommand, "Error in WS2.");
                    Application.Exit();
                    return;
                }

                // Now Login string -1/-2/-3 or login ok
                string logonResult = "";

                try
                {
                    // DoLogon returns the device type on success, or one of the sentinels "-1",
                    // "-2" or "-3".
                    logonResult = await Logon.DoLogon(_page, host, SetCommand, _engine);

                    // DoLogon may replace the page.
                    _page = _engine.Page;

                }
                catch (Exception ex)
                {
                    Logger.Log("Error in Login: " + ex.Message);
                    // Any exception during logon is treated as "-3", which is later written as
                    // "Error. Login failure.".
                    logonResult = "-3";
                }

                // Any other value counts as success and holds the device type. The "Debug" command
                // then writes no result at all.
                if (logonResult != "-1" && logonResult != "-2" && logonResult != "-3")
                {
                    // Here the session is started and a page is loaded

                    Logger.Log("Login successful.");
                    Logger.Log("DeviceType: " + logonResult);
                    await Task.Delay(500);

                    // Special command call - no remote printer session for testing

                    if (SetCommand == "Debug")
                    {
                        // Debug is no duty for shell.
                    }
                    else if (SetCommand == "GetActiveCertificates")
                    {
                        // logonResult is reused to hold the certificate listing. "Error" is the
                        // failure sentinel, whether the helper returns it or throws.
                        try { logonResult = await _GetActiveCertificates.GetActiveCertificates(_page); }
                        catch (Exception ex) { Logger.Log("Error in GetActiveCertificates: " + ex.Message); logonResult = "Error"; }

                        if (logonResult != "Error")
                        {
                            // For example, a listing "X" is written as "Success,X".
                            Globals.WriteResult(SetCommand, "Success," + logonResult);
                        }
                        else
                        {
                            Globals.WriteResult(SetCommand, "Error reading active certificates.");
                        }
                    }
                    else if (SetCommand == "RequestCSR")
                    {
                        // Both args[4] and args[5] are required. If args[5] is missing, RequestCSR
                        // is never called and a failure is written.
                        bool csrRequestOK = false;
                        string csrParam1 = "";
                        string csrParam2 = "";
                        if (ArgAmount >= 4)
                        {
                            csrParam1 = args[4];
                        }
                        if (ArgAmount >= 5)
                        {
                            csrParam2 = args[5];

                            try 
                            { 
                                csrRequestOK = await _RequestCSR.RequestCSR(_page, csrParam1, csrParam2); 
                            }
                            catch (Exception ex) 
                            { 
                                Logger.Log("Error in RequestCSR: " + ex.Message); 
                                csrRequestOK = false; 
                            }
                        }
                        else
                        {
                            Logger.Log("Missing CSR parameter.");
                            csrRequestOK = false;
                        }
                        if (csrRequestOK)
                        {
                            Globals.WriteResult(SetCommand, "Successfully requested CSR.");
                        }
                        else
                        {
                            Globals.WriteResult(SetCommand, "Error. Failed to request CSR.");
                        }
                    }
                    else if (SetCommand == "InstallCertificateFromCSR")
                    {
                        // When args[4] is absent, the helper is still called, with an empty
                        // certificate string.
                        bool installOK = false;
                        string cert = "";
                        if (ArgAmount >= 4)
                        {
                            cert = args[4];
                        }

                        try { installOK = await _InstallCertificateFromCSR.InstallCertificateFromCSR(_page, cert); }
                        catch (Exception ex) { Logger.Log("Error in InstallCertificateFromCSR: " + ex.Message); installOK = false; }
                        if (installOK)
                        {
                            Globals.WriteResult(SetCommand, "Successfully installed certificate from CSR.");
                        }
                        else
                        {
                            Globals.WriteResult(SetCommand, "Error installing certificate from CSR.");
                        }
                    }
                    // Set and Activate SSL certificate
                    else if (SetCommand == "ActivateSSLCertificate")
                    {
                        bool activateOK = false;
                        string parameterString = "";
                        string ssl_cert = "";
                        if (ArgAmount >= 4)
                        {
                            parameterString = args[4];
                        }

                        // The certificate name is derived from the parameter through
                        // CreateCertName, whereas ActivateExistingSSLCertificate passes args[4]
                        // unchanged.
                        ssl_cert = Globals.CreateCertName(parameterString);

                        try { activateOK = await _ActivateCertificate_PW.ActivateSSLCertificate(_page, ssl_cert); }
                        catch (Exception ex) { Logger.Log("Error in ActivateCertificateFromCSR: " + ex.Message); activateOK = false; }
                        if (activateOK)
                        {
                            Globals.WriteResult(SetCommand, "Successfully activated SSL certficate.");
                        }
                        else
                        {
                            Globals.WriteResult(SetCommand, "Error activating SSL certificate.");
                        }
                    }
                    // Set and Activate 802.1X certificate
                    else if (SetCommand == "Activate8021XCertificate")
                    {
                        bool activateOK = false;
                        string parameterString = "";
                        string x1_cert = "";
                        string authenticationMethod = "";
                        string inner_authenticationMethod = "";
                        if (ArgAmount >= 4)
                        {
                            parameterString = args[4];
                        }

                        // Derived the same way as in the SSL branch above.
                        x1_cert = Globals.CreateCertName(parameterString);

                        // The authentication method and the inner method are optional and default
                        // to "" when their fields are missing.
                        if (ArgAmount >= 5)
                        {
                            authenticationMethod = args[5];
                        }

                        if (ArgAmount >= 6)
                        {
                            inner_authenticationMethod = args[6];
                        }

                        try { activateOK = await _ActivateCertificate_PW.Activate8021XCertificate(_page, x1_cert, authenticationMethod, inner_authenticationMethod); }
                        catch (Exception ex) { Logger.Log("Error in ActivateCertificate: " + ex.Message); activateOK = false; }

                        if (activateOK)
                        {
                            Globals.WriteResult(SetCommand, "Successfully activated 802.1X certficate.");
                        }
                        else
                        {
                            // The result carries whatever Globals.LastMessage holds at this point,
                            // after the prefix "Error: ".
                            Globals.WriteResult(SetCommand, "Error: " + Globals.LastMessage);
                        }
                    }
                    // Activate existing SSL certificate
                    else if (SetCommand == "ActivateExistingSSLCertificate")
                    {
                        bool activateOK = false;
                        string ssl_certName = "";
                        if (ArgAmount >= 4)
                        {
                            ssl_certName = args[4];
                        }

                        // The same helper as ActivateSSLCertificate, but the name from args[4] is
                        // taken as it stands.
                        try { activateOK = await _ActivateCertificate_PW.ActivateSSLCertificate(_page, ssl_certName); }
                        catch (Exception ex) { Logger.Log("Error in ActivateCertificate: " + ex.Message); activateOK = false; }

                        if (activateOK)
                        {
                            Globals.WriteResult(SetCommand, "Successfully activated existing SSL certficate.");
                        }
                        else
                        {
                            Globals.WriteResult(SetCommand, "Error activating existing SSL certificate.");
                        }
                    }
                    // Activate existing 8021X certificate
                    else if (SetCommand == "ActivateExisting8021XCertificate")
                    {
                        bool activateOK = false;
                        string x1_cert = "";
                        string authenticationMethod = "";
                        string inner_authenticationMethod = "";

                        if (ArgAmount >= 4)
                        {
                            x1_cert = args[4];
                        }

                        if (ArgAmount >= 5)
                        {
                            authenticationMethod = args[5];
                        }

                        if (ArgAmount >= 6)
                        {
                            inner_authenticationMethod = args[6];
                        }

                        // Identical to Activate8021XCertificate except that the certificate name
                        // comes from args[4] without CreateCertName.
                        try { activateOK = await _ActivateCertificate_PW.Activate8021XCertificate(_page, x1_cert, authenticationMethod, inner_authenticationMethod); }
                        catch (Exception ex) { Logger.Log("Error in Activate8021XCertificate: " + ex.Message); activateOK = false; }

                        if (activateOK)
                        {
                            Globals.WriteResult(SetCommand, "Successfully activated existing 802.1X certficate.");
                        }
                        else
                        {
                            Globals.WriteResult(SetCommand, "Error: " + Globals.LastMessage);
                        }
                    }
                    // Activate SSL and 8021X certificate
                    else if (SetCommand == "ActivateSSLAnd8021XCertificate")
                    {
                        bool activateOK = false;
                        string parameterString = "";
                        string cert = "";
                        string authenticationMethod = "";
                        string inner_authenticationMethod = "";
                        if (ArgAmount >= 4)
                        {
                            parameterString = args[4];
                        }

                        cert = Globals.CreateCertName(parameterString);

                        if (ArgAmount >= 5)
                        {
                            authenticationMethod = args[5];
                        }
                        
                        if (ArgAmount >= 6)
                        {
                            inner_authenticationMethod = args[6];
                        }

                        // One call activates the derived certificate for both SSL and 802.1X.
                        try { activateOK = await _ActivateCertificate_PW.ActivateSSLAnd8021XCertificate(_page, cert, authenticationMethod, inner_authenticationMethod); }
                        catch (Exception ex) { Logger.Log("Error in ActivateSSLAnd8021XCertificate: " + ex.Message); activateOK = false; }

                        if (activateOK)
                        {
                            Globals.WriteResult(SetCommand, "Successfully activated SSL and 802.1X certficate.");
                        }
                        else
                        {
                            Globals.WriteResult(SetCommand, "Error: " + Globals.LastMessage);
                        }
                    }
                    // Enable TLS
                    else if (SetCommand == "EnableTLS")
                    {
                        bool tlsOK = false;

                        // "1" selects enabling; DisableTLS below passes "0" to the same helper.
                        try { tlsOK = await _ActivateCertificate_PW.ControlTLS(_page, "1", true); }
                        catch (Exception ex) { Logger.Log("Error in EnableTLS: " + ex.Message); tlsOK = false; }

                        if (tlsOK)
                        {
                            Globals.WriteResult(SetCommand, "Successfully enabled TLS.");
                        }
                        else
                        {
                            Globals.WriteResult(SetCommand, "Error enabling TLS.");
                        }
                    }
                    // Disable TLS
                    else if (SetCommand == "DisableTLS")
                    {
                        bool tlsOK = false;

                        try { tlsOK = await _ActivateCertificate_PW.ControlTLS(_page, "0", true); }
                        catch (Exception ex) { Logger.Log("Error in DisableTLS: " + ex.Message); tlsOK = false; }

                        if (tlsOK)
                        {
                            Globals.WriteResult(SetCommand, "Successfully disabled TLS.");
                        }
                        else
                        {
                            Globals.WriteResult(SetCommand, "Error disabling TLS.");
                        }
                    }
                    // delete unused certificates
                    else if (SetCommand == "RemoveUnusedCertificates")
                    {
                        bool delOk = false;
                        // Needs no arguments beyond the four common fields.
                        try { delOk = await _RemoveUnusedCertificates.RemoveUnusedCertificates(_page); }
                        catch (Exception ex) { Logger.Log("Error in RemoveUnusedCertificates: " + ex.Message); delOk = false; }
                        
                        if (delOk)
                        {
                            Globals.WriteResult(SetCommand, "Successfully removed unused certificates.");
                        }
                        else
                        {
                            Globals.WriteResult(SetCommand, "Error removing unused certificates.");
                        }

                    }
                    // Install CA certificate
                    else if (SetCommand == "InstallCACertificate")
                    {
                        bool installOK = false;
                        string pem = "";
                        if (ArgAmount >= 4)
                        {
                            pem = args[4];
                        }
                        // args[4] is passed as the PEM value; when it is missing, the helper
                        // receives "".
                        try { installOK = await _InstallCertificate.InstallCACertificate(_page, pem); }
                        catch (Exception ex) { Logger.Log("Error in InstallCACertificate: " + ex.Message); installOK = false; }
                        if (installOK)
                        {
                            Globals.WriteResult(SetCommand, "Successfully installed CA certificate.");
                        }
                        else
                        {
                            Globals.WriteResult(SetCommand, "Error installing CA certificate.");
                        }
                    }
                    // Install PKCS12 certificate
                    else if (SetCommand == "InstallPKCS12Certificate")
                    {
                        bool installOK = false;
                        string pkcs12 = "";
                        string password = "";
                        if (ArgAmount >= 4)
                        {
                            pkcs12 = args[4];
                        }
                        if (ArgAmount >= 5)
                        {
                            password = args[5];
                        }
                        // The password is args[5], the last field, which the masking above hides
                        // in the log only when the parameter string contains ".pfx".
                        try { installOK = await _InstallCertificate.InstallPKCS12Certificate(_page, pkcs12, password); }
                        catch (Exception ex) { Logger.Log("Error in InstallPKCS12Certificate: " + ex.Message); installOK = false; }
                        if (installOK)
                        {
                            Globals.WriteResult(SetCommand, "Successfully installed PKCS12 certificate.");
                        }
                        else
                        {
                            Globals.WriteResult(SetCommand, "Error installing PKCS12 certificate.");
                        }
                    }
                    // Unknown
                    else
                    {
                        // Unrecognised commands still get a result entry, so the caller always
                        // receives an answer.
                        Logger.Log("Unknown command: " + SetCommand);
                        Globals.WriteResult(SetCommand, "Error. Unknown command.");
                    }
                }
                // Logon failures — all three result values mean the printer
                // could not be accessed, so SetCommand always gets a failure
                // result token.
                else
                {
                    // "-3" also covers exceptions thrown by DoLogon; any value that is neither
                    // "-3" nor "-2" reaches the last branch.
                    Logger.Log("Login result: " + logonResult);
                    if (logonResult == "-3") { Globals.WriteResult(SetCommand, "Error. Login failure."); }
                    else if (logonResult == "-2") { Globals.WriteResult(SetCommand, "Error. LM login failure."); }
                    else /* -1 */ { Globals.WriteResult(SetCommand, "Error. Offline."); }
                }
                
                // Every shell path that got past the engine start ends here: a 3 s pause, then
                // exit.
                await Task.Delay(3000);
                Application.Exit();
            }
        }

        /// <summary>
        /// Drop cookies and web storage of the browser session between
        /// commands. The URL is preserved.
        /// </summary>
        private async Task ResetPlaywrightSessionAsync()
        {
            // Called before each manual logon; does nothing until the engine and page exist.
            if (_engine == null || _engine.Context == null || _page == null) return;

            // Cookies are cleared for the whole browser context; a failure is ignored and the
            // storage clear still runs.
            try { await _engine.Context.ClearCookiesAsync(); } catch { }

            try
            {
                // The script runs in the current page's origin, so only that origin's localStorage
                // and sessionStorage are cleared; the inner try blocks keep a storage error from
                // aborting the other clear.
                await _page.EvaluateAsync(@"() => {
                    try { localStorage.clear(); } catch(e) {}
                    try { sessionStorage.clear(); } catch(e) {}
                }");
            }
            catch { }
        }

        /// <summary>
        /// Minimizing hides the browser. The first restore to Normal re-snaps the form and shows
        /// the browser, while a Maximized state changes nothing. An ordinary resize in Normal state
        /// only re-parks the browser.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            if (WindowState == FormWindowState.Minimized)
            {
                _engine?.HideBrowserWindow();
                _wasMinimized = true;
                return;
            }

            if (WindowState == FormWindowState.Normal)
            {
                if (_wasMinimized)
                {
                    _wasMinimized = false;
                    // BeginInvoke needs a window handle, and queuing the work lets the restore
                    // finish before the form is moved.
                    if (this.IsHandleCreated)
                    {
                        this.BeginInvoke((Action)(() =>
                        {
                            SnapToBottomLeft();
                            ShowAndMoveBrowser();
                        }));
                    }
                    else
                    {
                        // fallback: run once the window handle exists
                        this.HandleCreated += OnHandleCreatedSnap;
                    }
                }
                else
                {
                    // normal resize/move
                    ShowAndMoveBrowser();
                }
            }
        }
        /// <summary>
        /// Unsubscribes first, so the deferred snap runs only once per restore.
        /// </summary>
        private void OnHandleCreatedSnap(object sender, EventArgs e)
        {
            this.HandleCreated -= OnHandleCreatedSnap;
            this.BeginInvoke((Action)(() =>
            {
                SnapToBottomLeft();
                ShowAndMoveBrowser();
            }));
        }

        /// <summary>
        /// Example: with a working area left of 0, bottom of 1040 and a form 635 px high, the form
        /// lands at (50, 405), with its bottom edge on the working area's bottom.
        /// </summary>
        private void SnapToBottomLeft()
        {
            // Place the window at the bottom left of the working area of its current monitor.
            var screen = Screen.FromControl(this);
            int x = screen.WorkingArea.Left + 50;
            int y = screen.WorkingArea.Bottom - this.Height;

            // Snap directly to taskbar
            this.Location = new System.Drawing.Point(x, y);
        }

        /// <summary>
        /// Shows the browser and parks it 1200 px wide beside the form. Any failure is ignored, so
        /// window handling can never break the command flow.
        /// </summary>
        private void ShowAndMoveBrowser()
        {
            if (_engine == null) return;

            try
            {
                _engine.ShowBrowserWindow();
                // Park the headed Chromium right next to the parent form.
                _engine.MoveBrowserNextTo(this, browserWidth: 1200);
            }
            catch { }
        }

        /// <summary>
        /// Because this override is async void, closing goes on once the first await yields;
        /// disposal may still be running when Application.Run returns, and Program then ends the
        /// process.
        /// </summary>
        protected override async void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (_engine != null)
            {
                try { await _engine.DisposeAsync(); } catch { }
                // Clearing these makes OnMove, OnResize and ShowAndMoveBrowser skip the disposed
                // engine.
                _engine = null;
                _page = null;
            }
        }

        /// <summary>
        /// The browser follows the form only while it is visible and the form is Normal; a
        /// Maximized form leaves it in place.
        /// </summary>
        protected override void OnMove(EventArgs e)
        {
            base.OnMove(e);
            if (_engine != null && _engine.IsVisible && WindowState == FormWindowState.Normal)
            {
                try { _engine.MoveBrowserNextTo(this, browserWidth: 1200); }
                catch (Exception) { }
            }
        }


        /// <summary>
        /// Manual logon always runs GetActiveCertificates against the typed host and records the
        /// result just as shell mode does.
        /// </summary>
        private async void LogonBT_Click(object sender, EventArgs e)
        {
            // _engine and _page are null when the browser failed to start or the form is closing.
            if (_engine == null || _page == null)
            {
                Logger.Log("Playwright is not ready.");
                return;
            }

            // Leading and trailing spaces are dropped, so a blank entry is rejected below.
            string host = IPTB.Text?.Trim();
            if (string.IsNullOrWhiteSpace(host))
            {
                Logger.Log("Please enter a host/IP.");
                return;
            }

            // These are statically stored - read to enable processing of the right kind of URL
            Globals.IP = host;
            // The scheme is chosen by substring: "443" and "8443" give https, while "80" or "8000"
            // give http.
            Globals.StartPort = StartPortTB.Text;
            if (Globals.StartPort.Contains("443"))
            {
                Globals.HTTPStartCall = "https";
            }
            else
            {
                Globals.HTTPStartCall = "http";
            }
            // Only "8000" and "8443" set this flag, and nothing here sets it back to false for
            // later clicks.
            if ((Globals.StartPort == "8000") || (Globals.StartPort == "8443"))
            {
                Globals.UseOnlySelnevelPorts = true;
            }

            // Several commands may run back-to-back in the same browser
            // session; clear the state of the previous one before logging on.
            await ResetPlaywrightSessionAsync();

            // The command is fixed; the manual path offers no other action.
            string SetCommand = "GetActiveCertificates";
            
            string logonResult = await Logon.DoLogon(_page, host, SetCommand, _engine);

            if (logonResult != "-1" && logonResult != "-2" && logonResult != "-3")
            {
                // Here the session is started and a page is loaded
                Logger.Log("Login successful.");
                Logger.Log("DeviceType: " + logonResult);
                await Task.Delay(500);

                // "Error" is the helper's failure sentinel, as in shell mode.
                string Result = await _GetActiveCertificates.GetActiveCertificates(_page);

                if (Result != "Error")
                {
                    Globals.WriteResult(SetCommand, "Success," + Result);
                    Logger.Log(Result);
                }
                else
                {
                    Globals.WriteResult(SetCommand, "Error reading active certificates.");
                    Logger.Log("Error reading active certificates.");
                }
            }
            else
            {
                // A failed manual logon is only logged; no result is written.
                Logger.Log("Login result: " + logonResult);
            }
        }

        /// <summary>
        /// Distinguishes interactive desktop sessions from non-interactive ones
        /// (Session ID 0). Plain UserInteractive is not enough because it can
        /// report true even though there's no desktop to render a browser window.
        /// </summary>
        public static bool IsInteractiveDesktopSession()
        {
            // Session 0 is the non-interactive session, so a process there can report
            // UserInteractive and still have no visible desktop.
            return Environment.UserInteractive &&
                   System.Diagnostics.Process.GetCurrentProcess().SessionId != 0;
        }


    }
}
