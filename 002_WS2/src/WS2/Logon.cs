/*
 * Signs a Playwright page into a printer's web interface and reports which device type it reached.
 * It returns that type string, or "-1", "-2" or "-3" as error codes. DoLogon loads the start URL
 * and answers an HTTP 401 challenge if one is reported. It then picks a login branch from the URL
 * and from markers in the page HTML, settles the device type from the title and HTML, and runs the
 * matching device login before checking that the expected main page is shown. Each login tries
 * credential slots in the order given by BuildSlotTryOrder, either through the Try...SlotsAsync
 * helpers or through inline loops, and stores the winning slot number in Globals.LoginMethod.
 * State is shared through Globals: iRType, HTTPCall, SerialNumber and LoginMethod are written
 * here, while the alert and popup flags are cleared or read around navigation steps.
 */
using OtpNet;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Playwright;

namespace WS2
{
    public static class Logon
    {
        /// <summary>
        /// On success this returns Globals.iRType ("iR-ADV", "LBP", "LBP253", or the string set by
        /// the first marker branch). It returns "-1" when the first navigation fails or Alert404 is
        /// set, "-3" for a denied login or empty HTML, and "-2" in two cases under a login manager:
        /// a popup message, or a usermode page that cannot be reached. engine is used only inside
        /// the 401 block, where page is replaced by engine.Page.
        /// </summary>
        public static async Task<string> DoLogon(IPage page, string Host, string SetCommand, PlaywrightEngine engine = null)
        {
            // html is overwritten by almost every branch, and the device-type decision reads
            // whatever the last branch left in it, so each login branch re-reads the page after
            // signing in.
            string html = "";
            // ULM is set by every login-manager branch. It then forces the "iR-ADV" type unless
            // the title is NCA, makes a popup return "-2" instead of "-3", turns a missing
            // usermode page into "-2", and lets the final step adopt a changed URL as HTTPCall.
            bool uFO = false;
            bool ULM = false;
            // GBLogin is decided from the post-redirect URL before any HTML marker is tested, so
            // the mymfp/login branch takes priority over every HTML-based login branch.
            bool GBLogin = false;
            // Both globals are cleared on every call so a previous device's type or slot cannot
            // carry over; an empty iRType later means the type is still undecided.
            Globals.iRType = "";
            Globals.LoginMethod = 0;

            // These slot-1 values also become the first entry of each slot array below; LMUser on
            // its own decides between username/password and PIN login in the 'loginmethod' branch.
            string LMUser = Globals.GetUser("LMUser");
            string LMPass = Globals.GetPassword("LMPass");
            string LMPin = Globals.GetPassword("LMPin");

            string MfpRuiUser = Globals.GetUser("MfpRuiUser");
            string MfpRuiPass = Globals.GetPassword("MfpRuiPass");

            string LBPRuiPass = Globals.GetPassword("LBPRuiPass");

            string Username = Globals.GetUser("Username");
            string Password = Globals.GetPassword("Password");

            string SMPin = Globals.GetPassword("SMPin");

            string uFOUser = Globals.GetUser("uFOUser");
            string uFOPass = Globals.GetPassword("uFOPass");
            string uFOTOTPSecret = Globals.GetPassword("uFOTOTPSecret");

            // Credential slots 2-3 and the matching try order are identical for iR-ADV and LBP01/XPT2. 
            // Slot 2/3 fields are empty unless activated in Advanced Settings, and empty slots are skipped.

            // Browser User Interface (iR-ADV)
            var mfpRuiSlots = new (string User, string Pass)[]
            {
            (MfpRuiUser, MfpRuiPass),
            (Globals.GetUser("MfpRuiUser2"), Globals.GetPassword("MfpRuiPass2")),
            (Globals.GetUser("MfpRuiUser3"), Globals.GetPassword("MfpRuiPass3"))
            };

            // Department Authentication (LBP253)
            var deptAuthSlots = new (string User, string Pass)[]
            {
            (Username, Password),
            (Globals.GetUser("Username2"), Globals.GetPassword("Password2")),
            (Globals.GetUser("Username3"), Globals.GetPassword("Password3"))
            };

            // LoginManager w/ username and password (we, LRS, Papercut, Equitrac)
            var lmFormSlots = new (string User, string Pass)[]
            {
            (LMUser, LMPass),
            (Globals.GetUser("LMUser2"), Globals.GetPassword("LMPass2")),
            (Globals.GetUser("LMUser3"), Globals.GetPassword("LMPass3"))
            };

            // LoginManager w/ pin
            var lmPinSlots = new (string User, string Pass)[]
            {
            ("", LMPin),
            ("", Globals.GetPassword("LMPin2")),
            ("", Globals.GetPassword("LMPin3"))
            };

            // wLBP / iC
            var lbpRuiSlots = new (string User, string Pass)[]
            {
            ("", LBPRuiPass),
            ("", Globals.GetPassword("LBPRuiPass2")),
            ("", Globals.GetPassword("LBPRuiPass3"))
            };

            // uniFLOW Online
            var uFOSlots = new (string User, string Pass, string OtpSecret)[]
            {
            (uFOUser, uFOPass, uFOTOTPSecret),
            (Globals.GetUser("uFOUser2"), Globals.GetPassword("uFOPass2"), Globals.GetPassword("uFOTOTPSecret2")),
            (Globals.GetUser("uFOUser3"), Globals.GetPassword("uFOPass3"), Globals.GetPassword("uFOTOTPSecret3"))
            };

            Logger.Log("Logging on ...");

            // use Selnevel port range if configured
            string startUrl = "";
            if (!Globals.UseOnlySelnevelPorts)
            {
                startUrl = Globals.HTTPStartCall + "://" + Host;
            }
            else
            {
                startUrl = Globals.HTTPStartCall + "://" + Host + ":" + Globals.StartPort;
            }

            // first page
            Logger.Log("Calling page: " + startUrl);
            // The flag is cleared before the first navigation and read only near the end, so a
            // popup raised at any point in the login sequence turns the result into "-2" or "-3".
            Globals.PopupMessage = false;

            int FirstPageTimeout = Globals.GetFirstPageTimeout();
            // A false result ends the call with "-1" before any credential is tried.
            if (!await FH.NavigateInitialAndStabilizeAsync(page, startUrl, FirstPageTimeout, 800, 800))
            {
                return "-1";
            }

            // Alert404 is read right after the first navigation and is treated the same as a
            // failed navigation.
            if (Globals.Alert404)
            {
                return "-1";
            }

            bool BasicAuth = false;

            // This block uses the login-manager username/password slots, not the device slots.
            // Each attempt clears Alert401, applies the slot through the engine, takes the
            // engine's page and reloads startUrl. The attempt fails if Alert401 is set again, the
            // HTML contains "401 unauthorized", or the URL starts with "chrome-error". If no slot
            // works, the call returns "-3".
            if (Globals.Alert401)
            {
                Logger.Log("Basic authentication detected. Trying LM credentials...");

                int basicAuthSlot = 0;
                foreach (int slot in BuildSlotTryOrder(lmFormSlots.Length))
                {
                    var (slotUser, slotPass) = lmFormSlots[slot - 1];
                    // Slot 1 is always tried even when it is empty; later slots are skipped only
                    // when both user and password are empty. The same rule appears in every slot
                    // loop in this class.
                    if (slot > 1 && string.IsNullOrEmpty(slotUser) && string.IsNullOrEmpty(slotPass))
                    {
                        continue; // Inactive LM slot (empty in Advanced Settings).
                    }

                    Logger.Log($"Trying device credential slot {slot}...");
                    Globals.Alert401 = false;
                    await engine.ApplyBasicAuthAsync(slotUser, slotPass);
                    // Every later step uses this refreshed reference, so the local page must be
                    // re-read from the engine after credentials are applied and before navigating.
                    page = engine.Page;

                    if (!await FH.NavigateInitialAndStabilizeAsync(page, startUrl, FirstPageTimeout, 800, 800))
                    {
                        return "-1";
                    }

                    string loginPageHtml = await FH.GetHTMLAsync(page, 5000, true);
                    string currentUrl = page.Url ?? "";
                    bool Login401 = Globals.Alert401
                        || loginPageHtml.Contains("401 unauthorized")
                        || currentUrl.StartsWith("chrome-error");

                    if (!Login401)
                    {
                        Logger.Log($"Login succeeded with credential slot {slot}.");
                        basicAuthSlot = slot;
                        break;
                    }

                    Logger.Log($"Login failed with credential slot {slot}.");
                }

                if (basicAuthSlot == 0)
                {
                    return "-3"; // Access denied error.
                }

                // BasicAuth makes the URL step below force "/rps/" onto actUrl.
                Globals.LoginMethod = basicAuthSlot;
                BasicAuth = true;
            }


            // HTML page source
            html = await FH.GetHTMLAsync(page, 5000, true);

            // Unauthorized
            if (html.Contains("401 unauthorized"))
            {
                // This body check runs whether or not the 401 block ran, so a page that shows 401
                // text without a reported challenge also ends the call with "-3".
                Logger.Log("Error. Unauthorized.");
                return "-3";
            }

            // actUrl is the URL after any redirects, not startUrl; HTTPCall and UrlUM are both
            // built from it.
            string actUrl = page.Url ?? "";

            // if Basic Autentication then force /rps (iR-ADV) 
            // otherwise UM web site is not accesible 
            if (BasicAuth == true && !actUrl.Contains("/rps"))
            {
                actUrl = actUrl.TrimEnd('/') + "/rps/";
            }

            // Genius Bytes login detection
            if (actUrl.Contains("mymfp/login"))
            {
                GBLogin = true;
                actUrl = actUrl.Replace("?redirectUrl=/", "");
                actUrl = actUrl.Replace("mymfp/login", "");
            }

            string UrlUM = actUrl.Replace("/rps", "");
            UrlUM += "usermode";
            Globals.HTTPCall = actUrl.Contains("/") ? actUrl.Substring(0, actUrl.LastIndexOf('/')) : actUrl;
            Logger.Log("HTTP-Call: " + Globals.HTTPCall);

            // Lexmark
            if (html.Contains("lexmark"))
            {
                Logger.Log("Lexmark device.");
                // This branch returns as soon as the login and serial read are done, so the
                // device-type decision, the popup check and the final page checks never run for
                // it.
                Globals.iRType = "Lexmark";

                // The login panel is opened once. Every slot then refills the same inputs in
                // place, with no navigation between attempts.
                await FH.ClickElementAsync(page, "#loginclickarea > span", 1000);
                await FH.WaitForElementAsync(page, "#LoginPassword > div > div.login-node-input > input", 5000);

                int basicAuthSlot = 0;
                foreach (int slot in BuildSlotTryOrder(mfpRuiSlots.Length))
                {
                    var (slotUser, slotPass) = mfpRuiSlots[slot - 1];
                    if (slot > 1 && string.IsNullOrEmpty(slotUser) && string.IsNullOrEmpty(slotPass))
                    {
                        continue; // Inactive MFP slot (empty in Advanced Settings).
                    }

                    Logger.Log($"Trying device credential slot {slot}...");
                    await FH.SetElementValueAsync(page, "#LoginPassword > div > div.login-node-input > input", slotPass, false, 1000);
                    await FH.SetElementValueAsync(page, "#LoginUsername > div > div.login-node-input > input", slotUser, false, 1000);
                    await FH.ClickElementAsync(page, "#LoginSubmit button", 1000);
                    await Task.Delay(1000);

                    html = await FH.GetHTMLAsync(page, 5000, true);
                    // A slot succeeds when the HTML read one second after submit no longer
                    // contains "failed".
                    if (!html.Contains("failed"))
                    {
                        basicAuthSlot = slot;
                        break;
                    }

                    Logger.Log($"Login failed with credential slot {slot}.");
                }

                if (basicAuthSlot == 0)
                {
                    return "-3"; // Access denied error.
                }

                Logger.Log($"Login succeeded with credential slot {basicAuthSlot}.");
                Globals.LoginMethod = basicAuthSlot;

                // The serial number is read here for every SetCommand, not only for
                // "GetActiveCertificates" as in the other branches.
                Globals.SerialNumber = await FH.GetElementValueAsync(page, "#DeviceSerialNumberLxk > div.contentBody > div > span", 2000);

                return Globals.iRType;
            }

            if (GBLogin) // Genius Bytes
            {
                ULM = true;
                Logger.Log("Genius Bytes login detected.");

                // The first form on the page (index 0) gets username and password.
                // TryGBLoginSlotsAsync judges success only by whether the URL still contains
                // mymfp/login.
                int basicAuthSlot = await TryGBLoginSlotsAsync(page, lmFormSlots, async (slotUser, slotPass) =>
                {
                    await FH.FillAndSubmitFormByIndexAndWaitAsync(page, 0, new Dictionary<string, string>
                        {
                            { "username", slotUser },
                            { "password", slotPass }
                        }, false, 15000);
                });

                actUrl = page.Url ?? "";
                if (basicAuthSlot == 0)
                {
                    return "-3"; // Access denied error.
                }

                Globals.LoginMethod = basicAuthSlot;
                // After a successful login the browser goes back to HTTPCall, which holds the
                // device root computed before login. The HTML is re-read so the device-type checks
                // see the device page instead of the login page.
                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall, 30000, null);
                html = await FH.GetHTMLAsync(page, 3000, true);
            }
            else if (html.Contains("loginmethod")) // Login Manager
            {
                Logger.Log("LoginManager detected.");

                ULM = true;

                // Only slot 1's LMUser decides the mode; if it is empty, all three PIN slots are
                // used even when later username slots are filled.
                if (!string.IsNullOrEmpty(LMUser))
                {
                    Logger.Log("Using UN/PW...");
                    // Form "pincode" is submitted with loginMethod "usernamepassword". No reset
                    // URL is passed, so a failed slot is followed directly by the next one on
                    // whatever page the failure left. A slot fails while form "pincode" still has
                    // a "username" field.
                    int lmSlot = await TryFormLoginSlotsAsync(page, lmFormSlots, async (slotUser, slotPass) =>
                    {
                        await FH.FillAndSubmitFormWithOptionsAndWaitAsync(page, "pincode", new Dictionary<string, string>
                            {
                                { "username", slotUser },
                                { "password", slotPass },
                                { "loginMethod", "usernamepassword" }
                            }, null, null, false, 15000, true, true, null);
                    }, null, "username", "pincode");
                    if (lmSlot == 0)
                    {
                        return "-3"; // Access denied error.
                    }

                    Globals.LoginMethod = lmSlot;
                }
                else
                {
                    Logger.Log("Using Pin...");
                    // The PIN variant ignores the user part of each slot and puts the PIN into
                    // "password"; a slot fails while form "pincode" still has that "password"
                    // field.
                    int lmSlot = await TryFormLoginSlotsAsync(page, lmPinSlots, async (_, slotPin) =>
                    {
                        await FH.FillAndSubmitFormWithOptionsAndWaitAsync(page, "pincode", new Dictionary<string, string>
                            {
                                { "password", slotPin },
                                { "loginMethod", "pin" }
                            }, null, null, false, 15000, true, true, null);
                    }, null, "password", "pincode");
                    if (lmSlot == 0)
                    {
                        return "-3"; // Access denied error.
                    }

                    Globals.LoginMethod = lmSlot;
                }
            }

            else if (html.Contains("ufologinbutton")) // uniFLOW
            {
                // NewLogin records that a password was typed on the external sign-in page. Any
                // tried slot can set it, it is not cleared between slots, and it gates the
                // security-prompt and stay-signed-in steps after the loop.
                bool NewLogin = false;
                Logger.Log("uniFLOW Online login detected.");
                ULM = true;
                uFO = true;

                int basicAuthSlot = 0;
                // The secret is kept from the winning slot only, so the one-time code is computed
                // for the account that actually signed in.
                string authenticatedOtpSecret = null;

                // The order is stored so the first tried slot can be recognized; every later slot
                // starts by reloading startUrl to bring back the login button.
                var uFoSlotOrder = BuildSlotTryOrder(uFOSlots.Length);

                foreach (int slot in uFoSlotOrder)
                {
                    var (slotUser, slotPass, slotOtpSecret) = uFOSlots[slot - 1];
                    if (slot > 1 && string.IsNullOrEmpty(slotUser) && string.IsNullOrEmpty(slotPass))
                    {
                        continue; // Inactive uniFLOW slot (empty in Advanced Settings).
                    }

                    Logger.Log($"Trying device credential slot {slot}...");

                    // back to the uniFLOW login page for every further slot
                    if (slot != uFoSlotOrder[0])
                    {
                        await FH.NavigateAndWaitAsync(page, startUrl, 30000, null); // no .rps, no ?forcereload=yes
                    }

                    // The fixed click sequence is login button, optional second language link,
                    // then submit; the pauses give the page time to change between clicks.
                    await FH.ClickElementAsync(page, "#Main > div.UfoLoginButton", 5000);
                    await Task.Delay(2000);

                    // Language English/Deutsch to English on uFO 1.1 devices
                    if (await FH.WaitForElementAsync(page, "#Main > p > a:nth-child(2)", 2000))
                    {
                        await FH.ClickElementAsync(page, "#Main > p > a:nth-child(2)", 5000);
                        await Task.Delay(2000);
                    }

                    await FH.ClickElementAsync(page, "#SubmitForm", 5000);
                    await Task.Delay(500);

                    // Detect whether uniFLOW redirected us away from the device (to the Microsoft login page).
                    bool visitedMicrosoft = false;
                    string hostAfterSubmit = "";
                    try
                    {
                        // A parse error is swallowed and leaves hostAfterSubmit empty. An empty
                        // host differs from Host, so it counts as having left the device.
                        hostAfterSubmit = new Uri(page.Url ?? "about:blank").Host ?? "";
                    }
                    catch
                    {
                    }

                    // Leaving the device host right after submit counts as reaching the external
                    // sign-in page, even when no field appears because an earlier session is still
                    // active.
                    if (!string.Equals(hostAfterSubmit, Host, StringComparison.OrdinalIgnoreCase))
                    {
                        visitedMicrosoft = true;
                    }

                    // Microsoft login page (or none if still logged in from last time)
                    if (await FH.WaitForElementAsync(page, "#i0116", 5000))
                    {
                        visitedMicrosoft = true;
                        await FH.SetElementValueAsync(page, "#i0116", slotUser, false, 5000);
                        await FH.ClickElementAsync(page, "#idSIButton9", 5000);
                        await Task.Delay(2000);
                    }

                    // password
                    if (await FH.WaitForElementAsync(page, "#i0118", 5000))
                    {
                        visitedMicrosoft = true;
                        await FH.SetElementValueAsync(page, "#i0118", slotPass, false, 5000);
                        await Task.Delay(1000);
                        await FH.ClickElementAsync(page, "#idSIButton9", 5000);
                        await Task.Delay(1500);
                        NewLogin = true;
                    }

                    // Dismiss a potential Windows Hello / passkey prompt before waiting for the next page.
                    try
                    {
                        // Escape is sent on every attempt and any error is ignored; it only
                        // matters when a browser-level prompt is open.
                        await page.Keyboard.PressAsync("Escape");
                    }
                    catch
                    {
                    }
                    await Task.Delay(500);

                    // The Microsoft login counts as failed when neither the OTP page nor the KMSI page is
                    // reached and the browser is still away from the device or still on a credential field.
                    bool reachedOtp = await FH.WaitForElementAsync(page, "#idTxtBx_SAOTCC_OTC", 500);
                    bool reachedKmsi = await FH.WaitForElementAsync(page, "#KmsiCheckboxField", 500); // no MFA, already logged in

                    string currentHost = "";
                    try
                    {
                        currentHost = new Uri(page.Url ?? "about:blank").Host ?? "";
                    }
                    catch
                    {
                    }

                    bool left = !string.Equals(currentHost, Host, StringComparison.OrdinalIgnoreCase);

                    if (left)
                    {
                        visitedMicrosoft = true;
                    }

                    // If the OTP page or the stay-signed-in page was reached, the slot is not
                    // failed. Otherwise it fails when the browser is off the device host or a
                    // credential field is still shown. Example: the browser is sent straight back
                    // to the device with no fields shown, so the slot is not failed, and it
                    // succeeds only if visitedMicrosoft was set after submit; if the host never
                    // changed, it fails with the "never reached" message.
                    bool microsoftFailed = !reachedOtp && !reachedKmsi;
                    if (microsoftFailed)
                    {
                        microsoftFailed = left
                               || await FH.WaitForElementAsync(page, "#i0118", 500)
                               || await FH.WaitForElementAsync(page, "#i0116", 500);
                    }

                    if (!microsoftFailed && visitedMicrosoft)
                    {
                        Logger.Log($"Login succeeded with credential slot {slot}.");
                        basicAuthSlot = slot;
                        authenticatedOtpSecret = slotOtpSecret;
                        break;
                    }

                    if (!visitedMicrosoft)
                    {
                        Logger.Log($"Login failed with credential slot {slot} (never reached the Microsoft login page).");
                    }
                    else
                    {
                        Logger.Log($"Login failed with credential slot {slot}.");
                    }
                }

                // LoginMethod is written before the zero check, so a run with no working slot
                // leaves 0 in it.
                Globals.LoginMethod = basicAuthSlot;

                if (basicAuthSlot == 0)
                {
                    return "-3"; // Access denied error.
                }

                // OTP authentication w/ TOTP
                if (await FH.WaitForElementAsync(page, "#idTxtBx_SAOTCC_OTC", 3000) && !string.IsNullOrEmpty(authenticatedOtpSecret))
                {
                    // The secret is Base32 text decoded to key bytes. ComputeTotp then derives the
                    // code from the current UTC time using the library's default step and digit
                    // count.
                    var totp = new Totp(Base32Encoding.ToBytes(authenticatedOtpSecret));

                    string otp = totp.ComputeTotp();
                    Logger.Log("OTP computed.");

                    await FH.SetElementValueAsync(page, "#idTxtBx_SAOTCC_OTC", otp, false, 5000);
                    await FH.ClickElementAsync(page, "#idSubmit_SAOTCC_Continue", 5000);
                }

                // Microsoft asks security questions ONLY on a brand new login
                if (NewLogin)
                {
                    // Security prompts are cleared before the stay-signed-in step because they can
                    // appear in its place.
                    await SkipMicrosoftSecurityNudgesAsync(page, Host);
                }

                // Stay logged in? (doesnt show up if session cookie no longer exists
                if (NewLogin)
                {
                    // The checkbox is ticked and then confirmed with the same button id that
                    // submits the earlier sign-in steps.
                    if (await FH.WaitForElementAsync(page, "#KmsiCheckboxField", 3000))
                    {
                        await FH.ClickElementAsync(page, "#KmsiCheckboxField", 5000);
                        await Task.Delay(1000);
                        await FH.ClickElementAsync(page, "#idSIButton9", 5000);
                    }
                }

                await Task.Delay(1000);
            }

            else if (html.Contains("lrsauth")) // LRS
            {
                Logger.Log("LRS authentication detected.");

                ULM = true;

                // The three branches that follow use the same pattern. Form "login" gets userID
                // and password and is submitted through "button-admin". A slot fails on "login
                // failed" text, a leftover userID field or an "ok" form, and each failed slot
                // reloads startUrl and waits for the login form. LoginMethod is then stored before
                // its zero check.
                int lmSlot = await TryFormLoginSlotsAsync(page, lmFormSlots, async (slotUser, slotPass) =>
                {
                    await FH.FillAndSubmitFormWithOptionsAndWaitAsync(page, "login", new Dictionary<string, string>
                        {
                            { "userID", slotUser },
                            { "password", slotPass }
                        }, null, null, false, 15000, true, false, "button-admin");
                }, resetUrl: startUrl);
                Globals.LoginMethod = lmSlot;
                if (lmSlot == 0)
                {
                    return "-3"; // Access denied error.
                }

                // after login the site is a single-page app: give it time (and a quiet
                // network) to render before reading the HTML.
                await FH.StabilizePageAsync(page, 10000, true, null);

                // Re-reading after stabilizing lets the device-type checks below run on the
                // rendered post-login page.
                html = await FH.GetHTMLAsync(page, 5000, true);
            }

            else if (html.Contains("papercut")) // PaperCut
            {
                Logger.Log("Papercut authentication detected.");

                ULM = true;

                // Same steps and failure rules as the branch above; only the detection marker
                // differs.
                int lmSlot = await TryFormLoginSlotsAsync(page, lmFormSlots, async (slotUser, slotPass) =>
                {
                    await FH.FillAndSubmitFormWithOptionsAndWaitAsync(page, "login", new Dictionary<string, string>
                        {
                            { "userID", slotUser },
                            { "password", slotPass }
                        }, null, null, false, 15000, true, false, "button-admin");
                }, resetUrl: startUrl);
                Globals.LoginMethod = lmSlot;
                if (lmSlot == 0)
                {
                    return "-3"; // Access denied error.
                }

                // after login the site is a single-page app: give it time (and a quiet
                // network) to render before reading the HTML.
                await FH.StabilizePageAsync(page, 10000, true, null);

                html = await FH.GetHTMLAsync(page, 5000, true);
            }

            else if (html.Contains("tungsten")) // Equitrac
            {
                Logger.Log("Equitrac authentication detected.");

                ULM = true;

                // Same steps and failure rules as the two branches above; only the detection
                // marker differs.
                int lmSlot = await TryFormLoginSlotsAsync(page, lmFormSlots, async (slotUser, slotPass) =>
                {
                    await FH.FillAndSubmitFormWithOptionsAndWaitAsync(page, "login", new Dictionary<string, string>
                        {
                            { "userID", slotUser },
                            { "password", slotPass }
                        }, null, null, false, 15000, true, false, "button-admin");
                }, resetUrl: startUrl);
                Globals.LoginMethod = lmSlot;
                if (lmSlot == 0)
                {
                    return "-3"; // Access denied error.
                }

                // after login the site is a single-page app: give it time (and a quiet
                // network) to render before reading the HTML.
                await FH.StabilizePageAsync(page, 10000, true, null);

                html = await FH.GetHTMLAsync(page, 5000, true);
            }

            // title
            string title;
            // The title is read, and read once more after stabilizing if the first read throws; if
            // both reads fail, the title falls back to an empty string.
            try
            {
                title = await page.TitleAsync();
            }
            catch
            {
                // A navigation can still be in progress after the login steps:
                // stabilize again and retry once
                await FH.StabilizePageAsync(page, 10000, true, null);
                try
                {
                    title = await page.TitleAsync();
                }
                catch
                {
                    title = "";
                }
            }

            // NCA with LM
            if (ULM == true && PlatformDetector.CheckNCAPlatformTypes(title))
            {
                Logger.Log("Found NCA device with LM.");
                Globals.iRType = "";
            }

            // device type
            if (Globals.iRType == "")
            {
                // Empty HTML here returns "-3" before any classification is attempted.
                if (html == "")
                {
                    return "-3"; // Empty html source error.
                }

                // The order of these checks matters. An NCA title gives "LBP253" even under a
                // login manager. Any iR-ADV marker, uFO or ULM gives "iR-ADV". Anything else
                // becomes "LBP"; for example, a page with a non-NCA title, no markers and no login
                // manager ends up as "LBP".
                if (PlatformDetector.CheckNCAPlatformTypes(title))
                {
                    Globals.iRType = "LBP253";
                    Logger.Log("Device platform is NCAx.");
                }
                else if (html.Contains("ir-adv") || html.Contains("imageforce") || html.Contains("ipr ") || PlatformDetector.CheckXPT2(html) || uFO || ULM)
                {
                    Globals.iRType = "iR-ADV";
                }
                else
                {
                    Globals.iRType = "LBP"; // XPT1
                    Logger.Log("Device platform is XPT1.");
                }
            }

            // iR-ADV
            if (Globals.iRType == "iR-ADV")
            {
                // Only added when restricted to Selnevel ports. The same rule is repeated in the LBP
                // branch.
                if (!Globals.HTTPCall.Contains("/rps") && Globals.UseOnlySelnevelPorts)
                {
                    // /rps is essential to avoid Action Result ?forcereload=yes
                    Globals.HTTPCall += "/rps";

                    Logger.Log("New HTTP-Call: " + Globals.HTTPCall);
                }

                // iR-ADV: login form (window.login) - MFP remote UI authentication.
                if (html.Contains("window.login"))
                {
                    // "window.login" in the HTML means the device's own login form is shown.
                    // Whether form "login" has a "deptid" field then chooses between department
                    // slots and user slots.
                    Logger.Log("iR-ADV with password detected.");

                    await FH.WaitForFormAsync(page, "login", 15000);
                    bool isDepartmentAuth = await FH.FormFieldExistsAsync(page, "login", "deptid");

                    int basicAuthSlot;
                    if (!isDepartmentAuth)
                    {
                        Logger.Log("iR-ADV user authentication detected.");

                        // The same slot password fills both PASSWORD and PASSWORD_T, and
                        // domainname is fixed to "localhost". A slot fails while form "login"
                        // still has a USERNAME field.
                        basicAuthSlot = await TryDeviceAuthSlotsAsync(page, mfpRuiSlots, async (slotUser, slotPass) =>
                            await FH.FillAndSubmitFormWithOptionsAndWaitAsync(page, "login", new Dictionary<string, string>
                            {
                                { "USERNAME", slotUser },
                                { "PASSWORD", slotPass },
                                { "PASSWORD_T", slotPass },
                                { "domainname", "localhost" }
                            }, null, null, true, 15000, true, true, null), "USERNAME");
                    }
                    else
                    {
                        Logger.Log("iR-ADV department authentication detected.");

                        // In department mode the user part of each slot goes into deptid. A slot
                        // fails while form "login" still has that deptid field.
                        basicAuthSlot = await TryDeviceAuthSlotsAsync(page, deptAuthSlots, async (slotUser, slotPass) =>
                            await FH.FillAndSubmitFormWithOptionsAndWaitAsync(page, "login", new Dictionary<string, string>
                            {
                                { "deptid", slotUser },
                                { "password", slotPass }
                            }, null, null, false, 15000, true, true, null), "deptid");
                    }

                    // As in the other branches, the slot is stored before the zero check, so 0
                    // remains after a denied login.
                    Globals.LoginMethod = basicAuthSlot;

                    if (basicAuthSlot == 0)
                    {
                        return "-3"; // Access denied error.
                    }
                }

                else if (ULM == false)
                {
                    // This path means no login form was shown and no login manager ran; the device
                    // is taken as already signed in.
                    Logger.Log("Logged in iR-ADV detected.");
                }

                if (SetCommand == "GetActiveCertificates")
                {
                    // Give the signed-in page time (and a quiet network) to render before reading its serial number.
                    await FH.StabilizePageAsync(page, 10000, true, null);
                    // iR-ADV: Serial Number extraction from Device Information page
                    Globals.SerialNumber = await ExtractSerialNumberAsync(page, 2000);
                }

                // usermode
                Logger.Log("Navigating to: " + UrlUM);
                // The wait targets "#rebootModule"; the final checks further down test the HTML
                // for that name to confirm the usermode page was reached.
                await FH.NavigateAndWaitAsync(page, UrlUM, 30000, "#rebootModule");
            }

            // LBP
            else if (Globals.iRType.Contains("LBP"))
            {
                // Each LBP253 slot submits whichever login form is first on the page, opens
                // m_system_edit.html whether or not the submit threw, and counts as successful if
                // that page has no "login.html" reference. After a failure it returns to HTTPCall
                // for the next slot.
                if (Globals.iRType == "LBP253")
                {
                    int basicAuthSlot = 0;
                    foreach (int slot in BuildSlotTryOrder(deptAuthSlots.Length))
                    {
                        var (slotUser, slotPass) = deptAuthSlots[slot - 1];
                        if (slot > 1 && string.IsNullOrEmpty(slotUser) && string.IsNullOrEmpty(slotPass))
                        {
                            continue; // Inactive department auth slot (empty in Advanced Settings).
                        }

                        Logger.Log($"Trying device credential slot {slot}...");
                        // The first form name is read again for each slot, because the page is
                        // reloaded after every failure and may show either form.
                        string firstFormName = await FH.GetFirstFormNameAsync(page);
                        try
                        {
                            if (firstFormName != "deptloginFrm")
                            {

                                // The two text fields are also passed again as a name list, and
                                // the two boolean entries are set to true and false before submit.
                                await FH.FillAndSubmitFormWithOptionsAndWaitAsync(page, "loginFrm", new Dictionary<string, string>
                                    {
                                        { "i0014", slotUser },
                                        { "i0016", slotPass }
                                    }, new Dictionary<string, bool>
                                    {
                                        { "i0012A", true },
                                        { "i0017A", false }
                                    }, new[] { "i0014", "i0016" }, false, 15000, true, true, null);
                            }
                            else
                            {
                                await FH.FillAndSubmitFormWithOptionsAndWaitAsync(page, "deptloginFrm", new Dictionary<string, string>
                                    {
                                        { "i0023", slotUser },
                                        { "i0025", slotPass }
                                    }, null, null, false, 15000, true, true, null);
                            }

                            // On NCA X devices, fetch serial number from portal page immediately after login
                            if (SetCommand == "GetActiveCertificates")
                            {
                                Globals.SerialNumber = await ExtractSerialNumberAsync(page, 2000);
                            }
                        }
                        catch (TimeoutException)
                        {
                            Logger.Log("Login failed (landing page not reached).");
                        }
                        catch (OperationCanceledException ex)
                        {
                            Logger.Log("Login failed (" + ex.Message + ")");
                        }
                        finally
                        {
                            // JSAlert is cleared on every path so the flag never carries into the
                            // next slot's submit.
                            Globals.JSAlert = false;
                        }
                        await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/m_system_edit.html", 30000, null); // main page after login (workaround: XPT1 should be ?forcereload=yes)

                        // detect reaching main page (not redirected to login page)
                        string currentHtml = await FH.GetHTMLAsync(page, 3000, true);
                        // The HTML of a successful attempt is kept in html for the popup and page
                        // checks that follow.
                        if (!currentHtml.Contains("login.html"))
                        {
                            html = currentHtml;
                            basicAuthSlot = slot;
                            Logger.Log($"Login succeeded with credential slot {slot}.");
                            break;
                        }

                        Logger.Log($"Login failed with credential slot {slot}.");
                        await FH.NavigateAndWaitAsync(page, Globals.HTTPCall, 30000, null);
                    }

                    if (basicAuthSlot == 0)
                    {
                        return "-3"; // Access denied error.
                    }

                    Globals.LoginMethod = basicAuthSlot;
                }
                else
                {
                    if (!Globals.HTTPCall.Contains("/rps") && Globals.UseOnlySelnevelPorts)
                    {
                        // /rps is essential to avoid Action Result ?forcereload=yes
                        Globals.HTTPCall += "/rps";

                        Logger.Log("New HTTP-Call: " + Globals.HTTPCall);
                    }

                    int basicAuthSlot = 0;
                    // wLBP/iC slots carry only a password, so the skip rule here tests just the
                    // password.
                    foreach (int slot in BuildSlotTryOrder(lbpRuiSlots.Length))
                    {
                        var (_, slotPass) = lbpRuiSlots[slot - 1];
                        if (slot > 1 && string.IsNullOrEmpty(slotPass))
                        {
                            continue; // Inactive wLBP slot (empty in Advanced Settings).
                        }

                        Logger.Log($"Trying device credential slot {slot}...");

                        try
                        {
                            // The form name is resolved at run time. All three password field
                            // names get the slot password and "radio1" is set, so whichever of
                            // those fields the form has is filled.
                            string loginFormName = await FH.ResolveFormNameAsync(page, "login", 15000);

                            await FH.FillAndSubmitFormWithOptionsAndWaitAsync(page, loginFormName, new Dictionary<string, string>
                                {
                                    { "password", slotPass },
                                    { "admin_Password", slotPass },
                                    { "admin_password", slotPass }
                                }, new Dictionary<string, bool>
                                {
                                    { "radio1", true }
                                }, new[] { "password", "admin_Password", "admin_password" }, false, 15000, true, true, null);

                            // On iC devices, fetch serial number from portal page immediately after login
                            if (SetCommand == "GetActiveCertificates")
                            {
                                Globals.SerialNumber = await ExtractSerialNumberAsync(page, 2000);
                            }
                        }
                        catch (TimeoutException)
                        {
                            Logger.Log("Login failed (landing page not reached).");
                        }
                        catch (OperationCanceledException ex)
                        {
                            Logger.Log("Login failed (" + ex.Message + ")");
                        }
                        finally
                        {
                            Globals.JSAlert = false;
                        }
                        await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cctrlset.cgi", 30000, null); // main page after login!

                        // detect reaching main page (not redirected to login page)
                        string currentHtml = await FH.GetHTMLAsync(page, 3000, true);
                        // Success needs all three: the URL contains "cctrlset.cgi", no login form
                        // is found when resolved with a zero timeout, and the HTML contains
                        // "cctrlset.cgi".
                        bool urlStillOnLoginPage = (page.Url ?? "").ToLowerInvariant().Contains("cctrlset.cgi");
                        bool formStillVisible = await FH.FormExistsAsync(page, await FH.ResolveFormNameAsync(page, "login", 0));
                        bool formGone = !formStillVisible;
                        if (urlStillOnLoginPage && formGone && currentHtml.Contains("cctrlset.cgi"))
                        {
                            html = currentHtml;
                            basicAuthSlot = slot;
                            Logger.Log($"Login succeeded with credential slot {slot}.");
                            break;
                        }

                        Logger.Log($"Login failed with credential slot {slot}.");
                        // back to the login page for the next slot
                        await FH.NavigateAndWaitAsync(page, Globals.HTTPCall, 30000, "form[name='login' i]");
                    }

                    if (basicAuthSlot == 0)
                    {
                        return "-3"; // Access denied error.
                    }

                    Globals.LoginMethod = basicAuthSlot;
                }

                // A one-second pause after either LBP login, before the HTML is read again below.
                await Task.Delay(1000);
            }

            // HTML page source
            html = await FH.GetHTMLAsync(page, 5000, true);

            // Popup message
            if (Globals.PopupMessage)
            {
                // A popup seen at any point ends the call here, before any final page check: "-2"
                // under a login manager and "-3" otherwise.
                if (ULM == true)
                {
                    return "-2";
                }

                return "-3";
            }

            // ESC / ENTER
            try
            {
                // Escape then Enter closes a dialog left open by the login steps; a failed key
                // press is ignored.
                await page.Keyboard.PressAsync("Escape");
                await page.Keyboard.PressAsync("Enter");
            }
            catch
            {
            }

            // LBP
            if (Globals.iRType.Contains("LBP"))
            {
                // Contingency plan for Wireless Module-connected devices: fetch serial number from portal_top.html if it wasn't obtained on landing page
                if (SetCommand == "GetActiveCertificates" && string.IsNullOrEmpty(Globals.SerialNumber))
                {
                    // Fallback serial read on the current page after stabilizing. For LBP253 only,
                    // portal_top.html is tried as well if the read still found nothing.
                    await FH.StabilizePageAsync(page, 10000, true, null);
                    Globals.SerialNumber = await ExtractSerialNumberAsync(page, 2000);
                    if (string.IsNullOrEmpty(Globals.SerialNumber) && Globals.iRType == "LBP253")
                    {
                        await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/portal_top.html", 30000, null);
                        Globals.SerialNumber = await ExtractSerialNumberAsync(page, 2000);
                    }
                }

                // NCA X: after login navigate to /m_system_edit.html (equalize with LBP01/XPT2)
                if (Globals.iRType == "LBP253")
                {
                    // The LBP253 final check: m_system_edit.html must not reference "login.html",
                    // otherwise the result is "-3". The type is returned without the iR-ADV checks
                    // below.
                    await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/m_system_edit.html", 30000, null);
                    html = await FH.GetHTMLAsync(page, 3000, true);
                    if (html.Contains("login.html"))
                    {
                        return "-3"; // Access denied error.
                    }
                    return Globals.iRType;
                }

                // LBP01/XPT2
                if (!html.Contains("cctrlset.cgi"))
                {
                    // For other LBP types the HTML must reference "cctrlset.cgi". If it does not,
                    // one navigation to that page is tried, and a second miss returns "-3".
                    await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cctrlset.cgi", 30000, null);
                    html = await FH.GetHTMLAsync(page, 3000, true);
                    if (!html.Contains("cctrlset.cgi"))
                    {
                        return "-3"; // Access denied error.
                    }
                }

                return Globals.iRType;
            }

            // iR-ADV
            if (!html.Contains("rebootModule") && !html.Contains("javascript:go_nextpage"))
            {
                // /usermode
                Logger.Log("Navigating to: " + UrlUM);
                // For iR-ADV, the page must contain "rebootModule" or "javascript:go_nextpage". If
                // it does not, UrlUM is loaded once more and, if still missing, the URL, title and
                // HTML start are logged before returning.
                await FH.NavigateAndWaitAsync(page, UrlUM, 30000, "#rebootModule");

                html = await FH.GetHTMLAsync(page, 5000, true);
                if (!html.Contains("rebootModule") && !html.Contains("javascript:go_nextpage"))
                {
                    // all changes on device Web Browser (newer iR-ADV devices)
                    string diagUrl = page.Url ?? "";
                    string diagTitle = await page.TitleAsync();
                    Logger.Log("DIAG: url=" + diagUrl + " title=" + diagTitle);
                    // Math.Min keeps Substring in range when the HTML is shorter than 800
                    // characters.
                    Logger.Log("DIAG: html[0..800]=" + html.Substring(0, Math.Min(800, html.Length)));
                    if (ULM == false)
                    {
                        return "-3"; // Access denied error.
                    }

                    return "-2"; // Admin Web Tool implemented on device (fallback).
                }
            }
            else
            {
                // URL changed in ULM (e.g. added mymfp -> update HTTPCall)
                if (ULM == true)
                {
                    string actUrlNew = page.Url ?? "";
                    string actUStrimmed = actUrlNew.Contains("/") ? actUrlNew.Substring(0, actUrlNew.LastIndexOf('/')) : actUrlNew;
                    if (actUStrimmed != Globals.HTTPCall)
                    {
                        Globals.HTTPCall = actUStrimmed;
                        Logger.Log("New HTTP-Call: " + Globals.HTTPCall);
                    }
                }

                return Globals.iRType;
            }

            return "-3"; // Access denied error.
        }

        // Skips Microsoft security prompts shown after a new login ("Skip for now", "Ask later", ...).
        // Stops when the browser is back on the device, when the KMSI checkbox shows up, after three
        // skipped prompts, or when no prompt appeared for 8 seconds.
        private static readonly System.Text.RegularExpressions.Regex MicrosoftSkipText = new System.Text.RegularExpressions.Regex(
            @"^\s*(Skip for now|Skip|Not now|Ask later|Maybe later|Vorerst überspringen|Jetzt überspringen|Überspringen|Nicht jetzt|Später fragen|Später)\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// Each pass checks the host, probes for the stay-signed-in checkbox for 300 ms, looks for
        /// a skip control, then pauses 500 ms. After each skip the 8-second deadline starts again.
        /// The name pattern is case-insensitive and anchored at the start, and \b rejects partial
        /// words, so "Skip for now" matches but "Skipper" does not.
        /// </summary>
        private static async Task SkipMicrosoftSecurityNudgesAsync(IPage page, string deviceHost)
        {
            int skipped = 0;
            var deadline = DateTime.UtcNow.AddSeconds(8);
            while (DateTime.UtcNow < deadline)
            {
                string currentHost = "";
                try
                {
                    currentHost = new Uri(page.Url ?? "about:blank").Host ?? "";
                }
                catch
                {
                }

                // Being back on the device host means the external prompts are finished.
                if (string.Equals(currentHost, deviceHost, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (await FH.WaitForElementAsync(page, "#KmsiCheckboxField", 300))
                {
                    return;
                }

                try
                {
                    // The id or any link or button whose accessible name matches the pattern is
                    // taken, and First picks a single element from that union.
                    ILocator skip = page.Locator("#btnAskLater")
                        .Or(page.GetByRole(AriaRole.Link, new PageGetByRoleOptions { NameRegex = MicrosoftSkipText }))
                        .Or(page.GetByRole(AriaRole.Button, new PageGetByRoleOptions { NameRegex = MicrosoftSkipText }))
                        .First;

                    // IsVisibleAsync reports the current state without waiting, so a prompt that
                    // is not yet shown is simply caught on a later pass.
                    if (await skip.IsVisibleAsync())
                    {
                        string title = "";
                        try
                        {
                            title = await page.TitleAsync();
                        }
                        catch
                        {
                        }

                        Logger.Log("Microsoft security prompt detected (title: '" + title + "', url: " + page.Url + ") - skipping.");
                        await skip.ClickAsync(new LocatorClickOptions { Timeout = 5000 });
                        await Task.Delay(2000);
                        // At most three prompts are skipped per call, so a page that keeps
                        // offering the same prompt cannot hold the loop indefinitely.
                        if (++skipped >= 3)
                        {
                            return;
                        }

                        deadline = DateTime.UtcNow.AddSeconds(8); // keep watching for another prompt
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    // A failed lookup or click is logged, and the loop keeps polling until the
                    // deadline.
                    Logger.Log("Skipping Microsoft security prompt failed: " + ex.Message);
                }

                await Task.Delay(500);
            }

            // KMSI never showed: identify the page in the log.
            try
            {
                string title = await page.TitleAsync();
                // Reached only when the deadline runs out. The body text is collapsed to single
                // spaces and cut to 400 characters for the log.
                string snippet = await page.EvaluateAsync<string>("() => (document.body ? document.body.innerText : '')");
                snippet = System.Text.RegularExpressions.Regex.Replace(snippet ?? "", @"\s+", " ");
                if (snippet.Length > 400)
                {
                    snippet = snippet.Substring(0, 400);
                }

                Logger.Log("Unknown Microsoft login page after MFA (title: '" + title + "', url: " + page.Url + "): " + snippet);
            }
            catch
            {
            }
        }

        // Extracts the Serial Number shown in the device Information page
        // Shared for iR-ADV and LBP.
        public static async Task<string> ExtractSerialNumberAsync(IPage page, int timeoutMs = 2000)
        {
            // Any timeout or lookup error returns null, so callers can test string.IsNullOrEmpty
            // and move on to a fallback.
            try
            {
                await page.WaitForSelectorAsync("th:has-text('Serial')", new PageWaitForSelectorOptions
                {
                    Timeout = (float)timeoutMs,
                    State = WaitForSelectorState.Visible
                });

                // The cell is taken either as the element right after the "Serial" header or from
                // a later sibling row, and First uses the first match.
                string serialText = await page.Locator("th:has-text('Serial') + td, th:has-text('Serial') ~ tr td").First.InnerTextAsync();
                // Only a parenthesized run of capital letters and digits is captured; for example,
                // "Model (AB12345)" gives "AB12345", while text without parentheses returns null.
                var match = System.Text.RegularExpressions.Regex.Match(serialText, @"\(([A-Z0-9]+)\)");
                return match.Success ? match.Groups[1].Value : null;
            }
            catch
            {
                return null;
            }
        }

        // Form-based device auth: tries the slots in BuildSlotTryOrder order and returns the first
        // successful slot (0 if none). The login failed while the form still has stillOnLoginFieldName.
        private static async Task<int> TryDeviceAuthSlotsAsync(IPage page, (string User, string Pass)[] slots, Func<string, string, Task> submitAsync, string stillOnLoginFieldName)
        {
            // JSAlert is cleared before and after each submit. A cancellation counts as a failed
            // slot, and any other exception leaves the method.
            foreach (int slot in BuildSlotTryOrder(slots.Length))
            {
                var (slotUser, slotPass) = slots[slot - 1];
                if (slot > 1 && string.IsNullOrEmpty(slotUser) && string.IsNullOrEmpty(slotPass))
                {
                    continue; // Inactive credential slot (empty in Advanced Settings).
                }

                Logger.Log($"Trying device credential slot {slot}...");
                Globals.JSAlert = false;

                bool stillOnLoginPage;
                try
                {
                    await submitAsync(slotUser, slotPass);

                    // The slot succeeds when form "login" no longer has the given field, meaning
                    // the page moved past the login form.
                    stillOnLoginPage = await FH.FormFieldExistsAsync(page, "login", stillOnLoginFieldName);
                }
                catch (OperationCanceledException)
                {
                    Logger.Log("Login failed (JS alert).");
                    stillOnLoginPage = true;
                }
                finally
                {
                    Globals.JSAlert = false;
                }

                if (!stillOnLoginPage)
                {
                    Logger.Log($"Login succeeded with credential slot {slot}.");
                    return slot;
                }

                Logger.Log($"Login failed with credential slot {slot}.");
                // After a failure the method waits up to 15 seconds for the login form, so the
                // next slot is submitted on a fresh form.
                await FH.WaitForFormAsync(page, "login", 15000);
            }

            return 0;
        }

        // Form-based login: tries the slots in BuildSlotTryOrder order; inactive slots are skipped.
        // resetUrl: navigate back to this URL after a failed login.
        // formName / stillOnLoginFieldName: the login failed while this form still has this field.
        private static async Task<int> TryFormLoginSlotsAsync(IPage page, (string User, string Pass)[] slots, Func<string, string, Task> submitAsync, string resetUrl, string stillOnLoginFieldName = "userID", string formName = "login")
        {
            var order = BuildSlotTryOrder(slots.Length);
            // Index-based loop over the same try order that the other helpers use.
            for (int i = 0; i < order.Count; i++)
            {
                int slot = order[i];
                var (slotUser, slotPass) = slots[slot - 1];
                if (slot > 1 && string.IsNullOrEmpty(slotUser) && string.IsNullOrEmpty(slotPass))
                {
                    continue; // Inactive credential slot (empty in Advanced Settings).
                }

                Logger.Log($"Trying device credential slot {slot}...");
                try
                {
                    // Timeouts and cancellations from the submit are caught below, so the HTML
                    // checks still decide the slot.
                    await submitAsync(slotUser, slotPass);
                }
                catch (TimeoutException)
                {
                    // The slot counts as failed rather than the exception ending the flow.
                    Logger.Log("Login failed (landing page not reached).");
                }
                catch (OperationCanceledException ex)
                {
                    Logger.Log("Login failed (" + ex.Message + ")");
                }
                finally
                {
                    Globals.JSAlert = false;
                }

                // A slot fails on the first of three checks that holds, tested in order: "login
                // failed" text in the HTML, the given field still in formName, or a form named
                // "ok". The field check is skipped when stillOnLoginFieldName is empty.
                bool failed = (await FH.GetHTMLAsync(page, 5000, true)).Contains("login failed");
                if (!failed && !string.IsNullOrEmpty(stillOnLoginFieldName))
                {
                    failed = await FH.FormFieldExistsAsync(page, formName, stillOnLoginFieldName);
                }
                if (!failed)
                {
                    // an "ok" form means an error page is shown
                    failed = await FH.FormExistsAsync(page, "ok");
                }
                if (!failed)
                {

                    Logger.Log($"Login succeeded with credential slot {slot}.");
                    return slot;
                }

                Logger.Log($"Login failed with credential slot {slot}.");
                // The reset waits for a form named "login" whatever formName is; with a null
                // resetUrl, as in the login-manager calls, no navigation happens.
                if (!string.IsNullOrEmpty(resetUrl))
                {
                    await FH.NavigateAndWaitAsync(page, resetUrl, 30000, "form[name='login']");
                }
            }

            return 0;
        }

        // Genius Bytes login: success once the browser has left the mymfp/login page.
        private static async Task<int> TryGBLoginSlotsAsync(IPage page, (string User, string Pass)[] slots, Func<string, string, Task> submitAsync)
        {
            // No exception handling and no reset navigation happen here: an exception from
            // submitAsync leaves this method, and the next slot is submitted on the page where the
            // failed one ended.
            foreach (int slot in BuildSlotTryOrder(slots.Length))
            {
                var (slotUser, slotPass) = slots[slot - 1];
                if (slot > 1 && string.IsNullOrEmpty(slotUser) && string.IsNullOrEmpty(slotPass))
                {
                    continue; // Inactive credential slot (empty in Advanced Settings).
                }

                Logger.Log($"Trying device credential slot {slot}...");
                await submitAsync(slotUser, slotPass);

                string currentUrl = page.Url ?? "";
                if (!currentUrl.Contains("mymfp/login"))
                {
                    Logger.Log($"Login succeeded with credential slot {slot}.");
                    return slot;
                }

                Logger.Log($"Login failed with credential slot {slot}.");
            }

            return 0;
        }

        /// <summary>
        /// Returns every slot number from 1 to slotCount once, starting at
        /// Globals.RequestedLoginMethod when it is within range and at 1 otherwise. Example:
        /// slotCount 3 and RequestedLoginMethod 2 give [2, 3, 1]; RequestedLoginMethod 0 or 5 give
        /// [1, 2, 3]; slotCount 0 gives an empty list.
        /// </summary>
        private static List<int> BuildSlotTryOrder(int slotCount)
        {
            List<int> slotOrder = new List<int>();

            int start = 1; // Default: 1st
            if (Globals.RequestedLoginMethod >= 1 && Globals.RequestedLoginMethod <= slotCount)
            {
                start = Globals.RequestedLoginMethod;
            }

            for (int offset = 0; offset < slotCount; offset++)
            {
                // The modulo wraps the count back to slot 1. With start 3 and slotCount 3, offsets
                // 0, 1 and 2 give ((2+0)%3)+1 = 3, ((2+1)%3)+1 = 1 and ((2+2)%3)+1 = 2.
                int slot = ((start - 1 + offset) % slotCount) + 1;
                slotOrder.Add(slot);
            }

            return slotOrder;
        }

    }
}
