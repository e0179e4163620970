using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Playwright;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;


namespace WS2
{
    public sealed class PlaywrightEngine : IAsyncDisposable
    {
        private static Mutex _debugVisibleMutex;
        private bool _ownsDebugVisibleMutex;
        private static readonly string[] MicrosoftLoginHosts = new[]
        {
            "login.microsoftonline.com",
            "login.microsoft.com",
            "login.live.com",
            "mysignins.microsoft.com",
            "mysecurityinfo.microsoft.com",
            "account.activedirectory.windowsazure.com"
        };

        public IPlaywright PW { get; private set; }
        public IBrowser Browser { get; private set; }
        public IBrowserContext Context { get; private set; }
        public IPage Page { get; private set; }
        public bool IsVisible { get; private set; }
        public int ChromePid { get; private set; } = -1;
        public IntPtr BrowserWindowHandle { get; private set; } = IntPtr.Zero;
        public string DebugUserDataDir { get; private set; }

        public static async Task<PlaywrightEngine> StartAsync(bool visible, Form owner = null)
        {
            CleanupStaleTempProfiles();

            var engine = new PlaywrightEngine();
            bool effectiveVisible = visible;

            if (visible)
            {
                try
                {
                    _debugVisibleMutex = new Mutex(true, @"Global\WS2_Playwright_DebugVisible", out bool _ownsMutex);
                    engine._ownsDebugVisibleMutex = _ownsMutex;
                    if (!_ownsMutex)
                    {
                        effectiveVisible = false;
                    }
                }
                catch
                {
                    effectiveVisible = false;
                    engine._ownsDebugVisibleMutex = false;
                }
            }

            engine.IsVisible = effectiveVisible;

            try
            {
                engine.PW = await Playwright.CreateAsync();
                int winX = 100;
                int winY = 100;
                int appW = 1200;
                int appH = 900;

                if (effectiveVisible && owner != null)
                {
                    winX = owner.Left + owner.Width - 15;
                    winY = owner.Top;
                    appH = owner.Height;
                }

                if (effectiveVisible)
                {
                    var debugId = Guid.NewGuid().ToString("N");
                    engine.DebugUserDataDir = Path.Combine(Path.GetTempPath(), "pw-profile-" + debugId);
                    Directory.CreateDirectory(engine.DebugUserDataDir);

                    // Seed a Default/Preferences file that turns off first-run, sign-in
                    // and password manager prompts.
                    var defaultDir = Path.Combine(engine.DebugUserDataDir, "Default");
                    Directory.CreateDirectory(defaultDir);
                    File.WriteAllText(Path.Combine(defaultDir, "Preferences"),
                        @"{
                        ""credentials_enable_service"": false,
                        ""password_leak_detection_enabled"": false,
                        ""profile"": {
                            ""password_manager_enabled"": false,
                            ""password_manager_leak_detection"": false
                        },
                        ""browser"": {
                            ""has_seen_welcome_page"": true,
                            ""welcome_page_on_os_upgrade_enabled"": false
                        },
                        ""distribution"": {
                            ""skip_first_run_ui"": true,
                            ""suppress_first_run_bubble"": true,
                            ""suppress_first_run_default_browser_prompt"": true
                        },
                        ""signin"": {
                            ""allowed"": false,
                            ""allowed_on_next_startup"": false
                        }
                    }");

                    int winW = Math.Max(800, appW);
                    int winH = Math.Max(600, appH);
                    int contentHeight = Math.Max(200, winH - 134);
                    int posX = winX;
                    int posY = winY;

                    engine.Context = await engine.PW.Chromium.LaunchPersistentContextAsync(engine.DebugUserDataDir, new BrowserTypeLaunchPersistentContextOptions
                    {
                        Channel = "msedge",
                        Headless = false,
                        SlowMo = 150,
                        IgnoreHTTPSErrors = true,
                        ChromiumSandbox = true,
                        IgnoreDefaultArgs = new[] { "--enable-automation", "--no-sandbox" },
                        ViewportSize = new ViewportSize { Width = 1200, Height = contentHeight },
                        Args = new[]
                        {
                            "--disable-gpu",
                            "--no-default-browser-check",
                            "--no-first-run",
                            "--disable-first-run-ui",
                            "--disable-sync",
                            "--disable-features=" +
                                "msEdgeSetupFre," +
                                "msImportOnBoarding," +
                                "EdgeWelcomePage," +
                                "EdgeOnboarding," +
                                "PasswordLeakDetection," +
                                "PasswordManagerOnboarding," +
                                "SigninInterceptBubble," +
                                "IdentityConsistency," +
                                "DiceWebSigninInterceptionFeature," +
                                "SyncPromoAfterSigninIntercept," +
                                "SigninPromo," +
                                "ForceSignInFlow," +
                                "IdentityStatusConsistency",
                            "--suppress-message-center-popups",
                            "--disable-password-manager",
                            "--disable-save-password-bubble",
                            "--disable-infobars",
                            "--password-store=basic",
                            "--use-mock-keychain",
                            $"--window-position={posX},{posY}",
                            $"--window-size={winW},{winH}",
                            "--app=about:blank"
                        }
                    });

                    engine.Browser = engine.Context.Browser;

                    engine.Page = engine.Context.Pages.FirstOrDefault();
                    if (engine.Page == null)
                        engine.Page = await engine.Context.NewPageAsync();

                    engine.ChromePid = FindChromiumPidByUserDataDir(engine.DebugUserDataDir);
                    if (engine.ChromePid > 0)
                    {
                        engine.BrowserWindowHandle = await WaitForMainWindowHandleAsync(engine.ChromePid, 8000);
                        engine.HideFromTaskbar();
                    }
                }
                else
                {
                    var launchOptions = new BrowserTypeLaunchOptions
                    {
                        Headless = true,
                        Channel = "msedge",
                        Args = new[]
                        {
                            "--disable-gpu",
                            "--no-default-browser-check",
                            "--no-first-run",
                            "--disable-extensions",
                            "--disable-background-networking",
                            "--disable-background-timer-throttling",
                            "--disable-backgrounding-occluded-windows",
                            "--disable-renderer-backgrounding",
                            "--disable-sync",
                            "--metrics-recording-only",
                            "--mute-audio",
                            "--password-store=basic",
                            "--use-mock-keychain",
                            "--hide-scrollbars",
                            "--ignore-certificate-errors",
                            "--disable-features=PasswordLeakDetection,PasswordManagerOnboarding",
                            "--disable-password-manager",
                            "--disable-save-password-bubble",
                            "--disable-infobars",
                            "--password-store=basic",
                            "--use-mock-keychain"
                        }
                    };

                    string gate = Globals.GetUseChromiumHeadless();
                    string chromiumShell = string.Equals(gate, "0", StringComparison.Ordinal)
                        ? null
                        : Globals.GetChromiumHeadlessPath();
                    if (string.Equals(gate, "1", StringComparison.Ordinal) && chromiumShell == null)
                    {
                        throw new FileNotFoundException(
                            "UseChromiumHeadless=1, but chrome-headless-shell.exe was not found " +
                            "(.playwright\\chromium_headless_shell-* or ChromiumHeadlessPath in WS2.ini).");
                    }

                    if (chromiumShell != null)
                    {
                        launchOptions.Channel = null;
                        launchOptions.ExecutablePath = chromiumShell;
                        Logger.Log("Browser: chromium headless shell");
                    }
                    else
                    {
                        Logger.Log(string.Equals(gate, "0", StringComparison.Ordinal)
                            ? "Browser: msedge (headless, UseChromiumHeadless=0)"
                            : "Browser: msedge (headless, chrome-headless-shell.exe not found)");
                    }

                    engine.Browser = await engine.PW.Chromium.LaunchAsync(launchOptions);

                    engine.Context = await engine.Browser.NewContextAsync(new BrowserNewContextOptions
                    {
                        IgnoreHTTPSErrors = true
                    });

                    engine.Page = await engine.Context.NewPageAsync();
                }

                try
                {
                    await engine.Context.RouteAsync(url => IsMicrosoftLoginUrl(url), async route =>
                    {
                        var headers = new Dictionary<string, string>(route.Request.Headers)
                        {
                            ["accept-language"] = "en-US,en;q=0.9"
                        };
                        await route.ContinueAsync(new RouteContinueOptions { Headers = headers });
                    });
                }
                catch (Exception ex)
                {
                    Logger.Log($"Accept-Language override for Microsoft login failed: {ex.Message}");
                }

                try
                {
                    var cdp = await engine.Context.NewCDPSessionAsync(engine.Page);
                    await cdp.SendAsync("WebAuthn.enable", new Dictionary<string, object>
                    {
                        ["enableUI"] = false
                    });

                    await cdp.SendAsync("WebAuthn.addVirtualAuthenticator", new Dictionary<string, object>
                    {
                        ["options"] = new Dictionary<string, object>
                        {
                            ["protocol"] = "ctap2",
                            ["transport"] = "internal",
                            ["hasResidentKey"] = false,
                            ["hasUserVerification"] = true,
                            ["isUserVerified"] = true,
                            ["automaticPresenceSimulation"] = true
                        }
                    });
                }
                catch (Exception ex)
                {
                    Logger.Log("WebAuthn virtual authenticator setup failed: " + ex.Message);
                }

                engine.Page.Dialog += async (_, dialog) =>
                {
                    Logger.Log($"JS Dialog: {dialog.Type} - {dialog.Message}");
                    Globals.JSAlert = true;
                    await dialog.AcceptAsync();
                };

                engine.Page.Console += (_, msg) =>
                {
                    if (msg.Type != "warning" && msg.Type != "error")
                        return;

                    if (msg.Text.Contains("Failed to load resource") && msg.Text.Contains("404"))
                        return;

                    if (msg.Text.Contains("Failed to load resource") && msg.Text.Contains("401"))
                        Globals.Alert401 = true;
                };

                engine.Page.Response += (_, resp) =>
                {
                    if (resp.Status == 404)
                    {
                        var type = resp.Request.ResourceType;
                        Globals.Alert404 = true;

                        if (type == "document")
                        {
                            Logger.Log($"CRITICAL: Document 404 -> {resp.Url}");
                        }
                        else
                        {
                            if (resp.Url.IndexOf("favicon", StringComparison.OrdinalIgnoreCase) >= 0)
                                Logger.Log($"Info: 404 resource ({type}) -> {resp.Url}");
                        }
                    }
                };

                engine.Page.PageError += (_, err) =>
                {
                    Logger.Log($"PageError: {err}");
                };

                return engine;
            }
            catch (PlaywrightException zEx)
            {
                Logger.Log("Playwright initialization failed:");
                Logger.Log(zEx.ToString());
                engine.ReleaseDebugVisibleMutex();
                throw;
            }
            catch (Exception ex)
            {
                Logger.Log("Unexpected error during Playwright start:");
                Logger.Log(ex.ToString());
                engine.ReleaseDebugVisibleMutex();
                throw;
            }
        }

        public void HideBrowserWindow()
        {
            if (!IsVisible) return;
            if (BrowserWindowHandle == IntPtr.Zero) return;

            WinApi.ShowWindow(BrowserWindowHandle, WinApi.SW_HIDE);
        }

        public void ShowBrowserWindow()
        {
            if (!IsVisible) return;
            if (BrowserWindowHandle == IntPtr.Zero) return;

            WinApi.ShowWindow(BrowserWindowHandle, WinApi.SW_SHOW);
            WinApi.ShowWindow(BrowserWindowHandle, WinApi.SW_RESTORE);
        }

        public void MinimizeBrowserWindow()
        {
            if (!IsVisible) return;
            if (BrowserWindowHandle == IntPtr.Zero) return;
            WinApi.ShowWindow(BrowserWindowHandle, WinApi.SW_MINIMIZE);
        }

        public void RestoreBrowserWindow()
        {
            if (!IsVisible) return;
            if (BrowserWindowHandle == IntPtr.Zero) return;
            WinApi.ShowWindow(BrowserWindowHandle, WinApi.SW_RESTORE);
        }

        public void MoveBrowserNextTo(Form parent, int offsetPx = 2, int browserWidth = 1200)
        {
            if (parent == null) return;
            if (!IsVisible) return;
            if (BrowserWindowHandle == IntPtr.Zero) return;
            if (!parent.IsHandleCreated) return;

            Rectangle b = parent.Bounds;

            int x = b.Right + offsetPx;
            int y = b.Top;
            int w = browserWidth;
            int h = b.Height;

            WinApi.MoveWindow(BrowserWindowHandle, x, y, w, h, true);
        }

        private async Task<bool> TryRefreshWindowHandleAsync(int timeoutMs)
        {
            if (!IsVisible) return false;

            var start = DateTime.UtcNow;
            while ((DateTime.UtcNow - start).TotalMilliseconds < timeoutMs)
            {
                if (BrowserWindowHandle != IntPtr.Zero)
                    return true;

                if (ChromePid <= 0 && !string.IsNullOrWhiteSpace(DebugUserDataDir))
                {
                    ChromePid = FindChromiumPidByUserDataDir(DebugUserDataDir);
                }

                if (ChromePid > 0)
                {
                    IntPtr h = await WaitForMainWindowHandleAsync(ChromePid, 400);
                    if (h != IntPtr.Zero)
                    {
                        BrowserWindowHandle = h;
                        return true;
                    }
                }

                await Task.Delay(100);
            }

            return false;
        }

        private static int FindChromiumPidByUserDataDir(string userDataDir)
        {
            var query = "SELECT ProcessId, CommandLine, Name FROM Win32_Process WHERE Name='msedge.exe'";
            using (var searcher = new ManagementObjectSearcher(query))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    var cmd = (mo["CommandLine"] as string) ?? "";
                    if (cmd.IndexOf(userDataDir, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return Convert.ToInt32(mo["ProcessId"]);
                    }
                }
            }

            return -1;
        }

        public void HideFromTaskbar()
        {
            if (BrowserWindowHandle == IntPtr.Zero) return;

            int ex = WinApi.GetWindowLong(BrowserWindowHandle, WinApi.GWL_EXSTYLE);
            ex &= ~WinApi.WS_EX_APPWINDOW;
            ex |= WinApi.WS_EX_TOOLWINDOW;

            WinApi.SetWindowLong(BrowserWindowHandle, WinApi.GWL_EXSTYLE, ex);
        }

        private static async Task<IntPtr> WaitForMainWindowHandleAsync(int pid, int timeoutMs = 5000)
        {
            var start = DateTime.UtcNow;
            while ((DateTime.UtcNow - start).TotalMilliseconds < timeoutMs)
            {
                try
                {
                    var p = Process.GetProcessById(pid);
                    p.Refresh();
                    if (p.MainWindowHandle != IntPtr.Zero)
                        return p.MainWindowHandle;
                }
                catch { }

                await Task.Delay(100);
            }

            return IntPtr.Zero;
        }

        private void ReleaseDebugVisibleMutex()
        {
            try
            {
                if (_ownsDebugVisibleMutex && _debugVisibleMutex != null)
                {
                    _debugVisibleMutex.ReleaseMutex();
                    _debugVisibleMutex.Dispose();
                    _debugVisibleMutex = null;
                    _ownsDebugVisibleMutex = false;
                }
            }
            catch { }
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                if (Context != null)
                    await Context.CloseAsync();
            }
            catch { }

            try
            {
                if (!IsVisible && Browser != null)
                    await Browser.CloseAsync();
            }
            catch { }

            try
            {
                (PW as IDisposable)?.Dispose();
            }
            catch { }

            TryDeleteProfileDirectory(DebugUserDataDir);

            ReleaseDebugVisibleMutex();
        }

        private static void CleanupStaleTempProfiles()
        {
            string tempRoot;
            try
            {
                tempRoot = Path.GetTempPath();
            }
            catch { return; }

            DateTime cutoff = DateTime.Now.AddHours(-6);
            CleanupPattern(tempRoot, "pw-profile-", cutoff);
            CleanupPattern(tempRoot, "playwright_chromiumdev_profile-", cutoff);
        }

        private static void CleanupPattern(string tempRoot, string prefix, DateTime cutoff)
        {
            string[] dirs;
            try
            {
                dirs = Directory.GetDirectories(tempRoot, prefix + "*");
            }
            catch { return; }

            foreach (var dir in dirs)
            {
                try
                {
                    var info = new DirectoryInfo(dir);
                    if (info.LastWriteTime > cutoff)
                        continue;

                    TryDeleteProfileDirectory(dir);
                }
                catch { }
            }
        }

        private static void TryDeleteProfileDirectory(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) return;
            if (!Directory.Exists(dir)) return;
            try
            {
                foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    try { File.SetAttributes(file, FileAttributes.Normal); } catch { }
                }
                Directory.Delete(dir, true);
            }
            catch { }
        }

        private static bool IsMicrosoftLoginUrl(string url)
        {
            try
            {
                string host = new Uri(url).Host;
                foreach (var h in MicrosoftLoginHosts)
                {
                    if (host.Equals(h, StringComparison.OrdinalIgnoreCase) ||
                        host.EndsWith("." + h, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        public async Task ApplyBasicAuthAsync(string username, string password)
        {
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                return;

            string encoded = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(username + ":" + password));

            {
                try { await Page.UnrouteAsync("**/*"); } catch { }
                // Credentials are only sent to the host of the first top-level navigation.
                string authHost = null;
                await Page.RouteAsync("**/*", async route =>
                {
                    string host = null;
                    try
                    {
                        host = new Uri(route.Request.Url).Host;
                        if (authHost == null && route.Request.IsNavigationRequest && route.Request.Frame == Page.MainFrame)
                            authHost = host;
                    }
                    catch { }

                    if (string.IsNullOrEmpty(host) || !string.Equals(host, authHost, StringComparison.OrdinalIgnoreCase))
                    {
                        await route.ContinueAsync();
                        return;
                    }

                    var headers = new Dictionary<string, string>(route.Request.Headers)
                    {
                        ["Authorization"] = "Basic " + encoded
                    };
                    await route.ContinueAsync(new RouteContinueOptions { Headers = headers });
                });
            }
        }

        internal static class WinApi
        {
            public const int SW_HIDE = 0;
            public const int SW_SHOW = 5;
            public const int SW_MINIMIZE = 6;
            public const int SW_RESTORE = 9;

            public const int GWL_EXSTYLE = -20;
            public const int WS_EX_TOOLWINDOW = 0x00000080;
            public const int WS_EX_APPWINDOW = 0x00040000;

            [DllImport("user32.dll")]
            public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

            [DllImport("user32.dll", SetLastError = true)]
            public static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

            [DllImport("user32.dll")]
            public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

            [DllImport("user32.dll")]
            public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        }
    }
}
