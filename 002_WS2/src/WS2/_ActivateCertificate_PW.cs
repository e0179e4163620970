/*
 * Drives a device's web interface through a Playwright page so that a named certificate becomes
 * the one used for HTTPS, for IEEE 802.1X, or for both, and then optionally restarts the device.
 * The three public Activate methods run a fixed chain. CheckCertificateExistence resolves the name
 * to use, falling back to names whose date suffix is one or two days older. Then ControlTLS turns
 * HTTPS off, a Select method makes the certificate the default, ControlTLS turns HTTPS back on,
 * ControlEAPTLS configures EAP-TLS and DeviceRestart reboots. Every step branches on
 * Globals.iRType and judges success by re-reading page HTML or form fields through the FH helpers.
 * Globals.IsPlatform305 and Globals.ReenableIPPSPrinting are set by earlier steps and read by
 * later ones, so the disable call must run before selection and before the enable call.
 */
using Microsoft.Playwright;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WS2
{
    /// <summary>
    /// Holds no state of its own; all shared device state lives in Globals. Each method leaves the
    /// page on whatever screen its last step loaded, so a following call must navigate for itself
    /// rather than rely on the current page.
    /// </summary>
    class _ActivateCertificate_PW
    {

        /// <summary>
        /// Returns true only when every step reports success, including the restart when
        /// Globals.RebootAfterActivation is on. A false at any step ends the chain without undoing
        /// earlier steps, so HTTPS can stay disabled if selecting the certificate fails.
        /// </summary>
        public static async Task<bool> ActivateSSLCertificate(IPage page, string certName)
        {
            bool bResult = false;
            Globals.WriteResult("ActivateSSLCertificate", "checking certificate existence ...");

            //Does certificate exist ?
            string usedCertName = await CheckCertificateExistence(page, certName);
            // An empty string is the not-found result of CheckCertificateExistence; bResult then
            // stays false and the method returns false without touching TLS.
            if (usedCertName != "")
            {
                // A different name means a fallback with an earlier date suffix was found; it is
                // logged, and usedCertName rather than certName is passed to every later step.
                if (usedCertName != certName)
                    Logger.Log("Certificate '" + certName + "' not found. Using older certificate '" + usedCertName + "'.");

                bResult = true;
            }

            if (bResult)
            {
                Globals.WriteResult("ActivateSSLCertificate", "disabling TLS ...");

                //Disable HTTPS
                bResult = await ControlTLS(page, "0");
                if (bResult)
                {
                    // Selection runs while HTTPS is off. On one route the preceding
                    // ControlTLS("0") call also sets Globals.IsPlatform305, which decides which
                    // pages SelectSSLCertificate parses.
                    Globals.WriteResult("ActivateSSLCertificate", "selecting SSL certificate ...");

                    //Select the certificate which is to be used for SSL communication
                    bResult = await SelectSSLCertificate(page, usedCertName);
                    if (bResult)
                    {
                        // The enable call also restores IPP over SSL when the disable call
                        // switched it off and recorded that in Globals.ReenableIPPSPrinting.
                        Globals.WriteResult("ActivateSSLCertificate", "enabling TLS ...");
                        //	Enable HTTPS
                        bResult = await ControlTLS(page, "1");

                        if (bResult)
                        {
                            // With restarts on, the result depends on DeviceRestart's own success
                            // check, so a failed restart returns false even though the certificate
                            // is already active.
                            if (Globals.RebootAfterActivation)
                            {
                                Globals.WriteResult("ActivateSSLCertificate", "restarting device ...");
                                // Restart the device
                                bResult = await DeviceRestart(page);
                                if (bResult)
                                {
                                    return true;
                                }
                            }
                            else
                            {
                                Globals.WriteResult("ActivateSSLCertificate", "Device restart is switched off!");
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same pattern as ActivateSSLCertificate without touching HTTPS. It resolves the name,
        /// makes it the 802.1X certificate and enables EAP-TLS, with certLogin as the identity and
        /// certRadius as the authentication server name. It then optionally restarts and returns
        /// false at the first failing step.
        /// </summary>
        public static async Task<bool> Activate8021XCertificate(IPage page, string certName, string certLogin, string certRadius)
        {
            bool bResult = false;

            Globals.WriteResult("Activate8021XCertificate", "checking certificate existence ...");
            //Does certificate exist ?
            string usedCertName = await CheckCertificateExistence(page, certName);
            if (usedCertName != "")
            {
                if (usedCertName != certName)
                    Logger.Log("Certificate '" + certName + "' not found. Using older certificate '" + usedCertName + "'.");

                bResult = true;
            }

            if (bResult)
            {
                Globals.WriteResult("Activate8021XCertificate", "selecting 802.1X certificate ...");
                // Lets the page settle through FH.StabilizePageAsync after the existence check
                // before the selection step starts navigating or clicking.
                await FH.StabilizePageAsync(page);

                //Select the certificate which is to be used for IEEE802.1x communication
                bResult = await Select8021XCertificate(page, usedCertName);

                if (bResult)
                {
                    // ControlEAPTLS also gets the resolved name, because on the dropdown-based
                    // route Select8021XCertificate returns true without doing anything and the
                    // certificate is chosen inside ControlEAPTLS.
                    Globals.WriteResult("Activate8021XCertificate", "enabling EAP-TLS ...");
                    //Enable EAP-TLS
                    bResult = await ControlEAPTLS(page, true, certLogin, certRadius, usedCertName);
                    if (bResult)
                    {
                        if (Globals.RebootAfterActivation)
                        {
                            Globals.WriteResult("Activate8021XCertificate", "restarting device ...");
                            //Restart Device
                            bResult = await DeviceRestart(page);
                            if (bResult)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            Globals.WriteResult("Activate8021XCertificate", "Device restart is switched off!");
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the HTTPS chain of ActivateSSLCertificate and then the 802.1X chain of
        /// Activate8021XCertificate on the same resolved name, with at most one restart at the end.
        /// A failure in the 802.1X part returns false but leaves the HTTPS changes in place.
        /// </summary>
        public static async Task<bool> ActivateSSLAnd8021XCertificate(IPage page, string certName, string certLogin, string certRadius)
        {
            bool bResult = false;
            Globals.WriteResult("ActivateSSLAnd8021XCertificate", "checking certificate existence ...");

            //Does certificate exist ?
            string usedCertName = await CheckCertificateExistence(page, certName);
            if (usedCertName != "")
            {
                if (usedCertName != certName)
                    Logger.Log("Certificate '" + certName + "' not found. Using older certificate '" + usedCertName + "'.");

                bResult = true;
            }

            if (bResult)
            {
                Globals.WriteResult("ActivateSSLAnd8021XCertificate", "disabling TLS ...");

                //Disable HTTPS
                bResult = await ControlTLS(page, "0");
                if (bResult)
                {
                    Globals.WriteResult("ActivateSSLAnd8021XCertificate", "selecting SSL certificate ...");

                    //Select the certificate which is to be used for SSL communication
                    bResult = await SelectSSLCertificate(page, usedCertName);
                    if (bResult)
                    {
                        Globals.WriteResult("ActivateSSLAnd8021XCertificate", "enabling TLS ...");

                        //Enable HTTPS
                        bResult = await ControlTLS(page, "1");

                        if (bResult)
                        {
                            // The 802.1X steps start only after HTTPS has been switched back on,
                            // and they use the same usedCertName, so one certificate ends up
                            // serving both roles.
                            Globals.WriteResult("ActivateSSLAnd8021XCertificate", "selecting 802.1X certificate ...");

                            //Select the certificate which is to be used for IEEE802.1x communication
                            bResult = await Select8021XCertificate(page, usedCertName);

                            if (bResult)
                            {
                                Globals.WriteResult("ActivateSSLAnd8021XCertificate", "enabling EAP-TLS ...");

                                //Enable EAP-TLS
                                bResult = await ControlEAPTLS(page, true, certLogin, certRadius, usedCertName);
                                if (bResult)
                                {
                                    // With restarts off the method returns true as soon as EAP-TLS
                                    // is confirmed; otherwise DeviceRestart decides the result.
                                    if (Globals.RebootAfterActivation)
                                    {
                                        Globals.WriteResult("ActivateSSLAnd8021XCertificate", "restarting device ...");

                                        // Restart the device
                                        bResult = await DeviceRestart(page);
                                        if (bResult)
                                        {
                                            return true;
                                        }
                                    }
                                    else
                                    {
                                        Globals.WriteResult("ActivateSSLAnd8021XCertificate", "Device restart is switched off!");
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Triggers a reboot by the route for the current device type and returns true only when
        /// that route's success marker is seen. Device types not matched by name fall to the final
        /// else branch. The device may drop the connection while restarting, so each route judges
        /// success from whatever the page holds after its waits.
        /// </summary>
        public static async Task<bool> DeviceRestart(IPage page)
        {
            string responseHtml = "";

            // This route calls the page's reboot_click() script, which brings up SUBMIT_FORM. Its
            // Token field, when present, is appended as the only query parameter of
            // nauthreboot.cgi.
            if (Globals.iRType == "iR-ADV")
            {
                await FH.ExecuteLocalJSAsync(page, "reboot_click()");
                await FH.WaitForFormAsync(page, "SUBMIT_FORM");

                string token = await FH.GetFormFieldValueAsync(page, "SUBMIT_FORM", "Token");
                // An empty or missing token yields no query string at all rather than a bare
                // "?Token=".
                string param = string.IsNullOrEmpty(token) ? "" : "?Token=" + token;

                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/nauthreboot.cgi" + param);
                // The device may go down before returning 200, so this can timeout - that's expected
                await FH.WaitForPageReadyAsync(page, 15000);

                responseHtml = await FH.GetInnerHTMLAsync(page);

                // Success text is matched in English, German and French only; a page in any other
                // language returns false even if the device does restart.
                if (responseHtml.Contains("has been restarted") || responseHtml.Contains("wurde neu gestartet") || responseHtml.Contains("été redémarré"))
                {
                    return true;
                }
            }
            else if (Globals.iRType == "Lexmark")
            {
                // Main view
                await FH.ClickElementAsync(page, "#Status-link > a > span");

                // Reboot button
                await FH.WaitForElementAsync(page, "#Irs > div > div.ir-alerts-container > div.ir-header-button > button > span");
                // Clicks the reboot button in the alerts header after waiting for it to exist. The
                // confirmation popup is only looked for when this click reports success.
                bool bResult = await FH.ClickElementAsync(page, "#Irs > div > div.ir-alerts-container > div.ir-header-button > button > span");
                if (bResult)
                {
                    // Dialog requesting confirmation
                    await Task.Delay(2000);
                    // The two-second delay gives the confirmation popup time to appear. True is
                    // returned as soon as the confirm button click succeeds, with no further check
                    // that the device actually restarts.
                    bResult = await FH.ClickElementAsync(page, "body > div.popup > div.popup-buttonrow > button.squared.popup-button.popup2.popup-2");
                    if (bResult)
                    {
                        return true;
                    }
                }
            }
            else if (Globals.iRType == "LBP253")
            {
                // These three platform values use a direct form submit. The same list makes
                // ControlTLS skip the disable step on them unless force is set.
                if (Globals.SelnevelPlatform == "NCA33" || Globals.SelnevelPlatform == "NCA34" || Globals.SelnevelPlatform == "NCA40")
                {
                    await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/restart_device.html");
                    await FH.WaitForTextInInnerHtmlAsync(page, "restart_device.cgi");

                    // Rewrites the first form's action to the restart CGI and submits it inside
                    // the page. The result of waiting for a URL containing "executed" is returned
                    // directly.
                    await page.EvaluateAsync(@"() => {
                                document.forms[0].action = '/cgi/restart_device.cgi';
                                document.forms[0].submit();
                            }");

                    return await FH.WaitForUrlAsync(page, "executed");
                }
                else
                {
                    // Platforms outside the list restart through service mode: log in on
                    // servicemode.html first, then submit the separate reboot form.
                    await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/servicemode.html");
                    await FH.WaitForPageReadyAsync(page);

                    // The prefix joins a fixed marker with the first eight characters of
                    // Globals.ConvertXToIntDate's output for the current local time. Substring
                    // throws if that output is shorter than eight characters.
                    string prefix = "*28*" + Globals.ConvertXToIntDate(DateTime.Now.ToString(), "").Substring(0, 8);
                    string smUsername = Globals.GetUser("Username");
                    string smPassword = Globals.GetPassword("Password");
                    string smPin = Globals.GetPassword("SMPin");

                    // Field val takes the computed prefix, val2 the stored SMPin secret, and val3
                    // and val4 the stored user name and password.
                    await FH.FillAndSubmitFormAndWaitAsync(page, "fname", new Dictionary<string, string>
                            {
                                { "val", prefix }, { "val2", smPin }, { "val3", smUsername }, { "val4", smPassword }
                            });
                    await FH.WaitForPageReadyAsync(page);

                    // The reboot form freboot is submitted only after the page reached by the
                    // service-mode login has finished loading.
                    await FH.SubmitFormAndWaitAsync(page, "freboot");
                    await FH.WaitForPageReadyAsync(page);

                    responseHtml = await FH.GetInnerHTMLAsync(page, 2000, true);

                    // Reaching a page that contains "login" also counts as success, alongside the
                    // English, German and French restart messages.
                    if (responseHtml.Contains("rebooting") || responseHtml.Contains("login") ||
                        responseHtml.Contains("restarting") || responseHtml.Contains("neu gestartet") || responseHtml.Contains("été redémarré"))
                    {
                        return true;
                    }
                }
            }
            else
            {
                // The default route is a single GET to dsdevctrl.cgi with CONTROL=HARD_RESET.
                // Success means the returned HTML contains the text "mainmessage".
                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/dsdevctrl.cgi?CONTROL=HARD_RESET");
                await FH.StabilizePageAsync(page);

                responseHtml = await FH.GetInnerHTMLAsync(page, 2000, true);

                if (responseHtml.Contains("mainmessage"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Makes certName the HTTPS certificate and returns true only after re-reading the device
        /// and finding it selected. Where the device already shows it as selected, most routes
        /// return true without changing anything. Parsing depends on exact HTML and
        /// backslash-escaped JavaScript fragments in each device's pages, so small changes to those
        /// pages make the method return false.
        /// </summary>
        public static async Task<bool> SelectSSLCertificate(IPage page, string certName)
        {
            int iPos = 0;
            string certID = "";
            string parseScript = "";
            string htm = "";

            // This route works by CSS selectors in the settings panels. It verifies by reading the
            // selected option of the certificate dropdown back from the panel HTML and comparing
            // it case-insensitively with certName.
            if (Globals.iRType == "Lexmark")
            {
                // Click "Settings"
                await FH.ClickElementAsync(page, "#Settings-Network-link > a > span");

                // Left side: click "Network/Ports"
                await FH.WaitForElementAsync(page, "#BasicNetwork > div > div.panel-header > div");
                await FH.ClickElementAsync(page, "#BasicNetwork > div > div.panel-header > div");

                // Right side: click "HTTP/FTP Settings"
                await FH.WaitForElementAsync(page, "#HttpFtp > div > div.panel-header > div");
                await FH.ClickElementAsync(page, "#HttpFtp > div > div.panel-header > div");
                await Task.Delay(1000);

                // Check "HTTPS Enabled" (disable to avoid HTTP error message XEROX ENERGY STAR)
                if (!Globals.HTTPCall.Contains("https"))
                {
                    // The checkbox is ticked only when Globals.HTTPCall does not contain "https",
                    // that is when the tool itself talks plain HTTP to the device.
                    await FH.SetCheckboxValueAsync(page, "#setting_25461", true);
                }

                // Enter certificate name
                await FH.SetElementValueAsync(page, "#setting_CERT_IP_HTTPS_SELDEVCERT", certName);
                // The pauses around the field change let the panel register the value before Save
                // is clicked.
                await Task.Delay(1000);

                // Save
                await FH.ClickElementAsync(page, "#HttpFtp > div > div.panel-contents.setting-contents > div > div > button.squared.setting-save");
				await FH.StabilizePageAsync(page);

				// Did it work?
				htm = await FH.GetInnerHTMLAsync(page);
                // Only the dropdown is checked; the HTTPS checkbox state is not part of the
                // success test.
                if (string.Equals(Globals.GetLexmarkSelectedOption(htm, "setting_CERT_IP_HTTPS_SELDEVCERT"), certName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            else if (Globals.iRType == "iR-ADV")
            {
                // IsPlatform305 is set by ControlTLS("0") or ControlEAPTLS when the newer
                // NetworkSettings pages exist. While it is false, the cdkeycert.cgi route below is
                // used.
                if (Globals.IsPlatform305)
                {
                    // The newer pages live under the host without the "/rps" segment, so that
                    // segment is removed from Globals.HTTPCall. Globals.GetDummy supplies the
                    // Dummy parameter sent with each request.
                    await FH.NavigateAndWaitAsync(page, Globals.HTTPCall.Replace("/rps", "") + "/NetworkSettings/page/?Flag=Init_Data&PageFlag=c_sslm.tpl&FuncTypeFlag=TLSSetting_Page&Dummy=" + Globals.GetDummy());
                    await FH.WaitForPageReadyAsync(page);

                    // GoDefaultKeyPage() is a page script that opens the default-key list; that
                    // list is the HTML parsed below.
                    await FH.ExecuteLocalJSAsync(page, "GoDefaultKeyPage()");
					await FH.StabilizePageAsync(page);

					htm = await FH.GetInnerHTMLAsync(page);

					// Math.Max(..., 0) turns not-found (-1) into 0, and every later test uses pos
					// > 0, so a match at index 0 is treated as absent too.
					int pos = Math.Max(htm.IndexOf(">" + certName + "<", StringComparison.OrdinalIgnoreCase), 0);
					// The entries use escaped JavaScript quotes, so the number before the name
					// follows the three characters comma, backslash, apostrophe, and adding 3
					// skips them. If that sequence is missing, -1 + 3 = 2 fails the iPos >= 3
					// test.
					iPos = pos > 0 ? htm.LastIndexOf(",\\'", pos, StringComparison.Ordinal) : -1;
					iPos += 3;
					// The text between the separator and the name goes through Globals.ValInt. Bit
					// 0x1 set means the certificate is already in the selected state, and nothing
					// is changed.
					if (pos > 0 && iPos >= 3 && (Globals.ValInt(htm.Substring(iPos, pos - iPos)) & 0x1) == 0x1)
						return true;

					// Entries whose number is 0 or 16 (bit 0x1 clear) are the candidates, with the
					// 0 form tried first. They pair with 1 and 17, the same values with bit 0x1
					// set, which the final check looks for.
					pos = Math.Max(htm.IndexOf("0\\');\">" + certName + "<", StringComparison.OrdinalIgnoreCase), 0);
					if (pos == 0)
						pos = Math.Max(htm.IndexOf("16\\');\">" + certName + "<", StringComparison.OrdinalIgnoreCase), 0);
					if (pos > 0)
					{
						// The key id follows the eight-character sequence \'1\',\' (a 1 and an
						// empty start wrapped in escaped quotes), so adding 8 lands on the id's
						// first character.
						iPos = htm.LastIndexOf("\\'1\\',\\'", pos, StringComparison.Ordinal);
						iPos += 8;
						certID = htm.Substring(iPos, pos - iPos);
						// certID is cut at its first backslash, the escaped closing quote. If
						// there is no backslash, or one at index 0, it is kept whole.
						pos = Math.Max(certID.IndexOf("\\", StringComparison.Ordinal), 0);
						certID = pos > 0 ? certID.Substring(0, pos) : certID;
						// The id at the start of a line marks the script call that belongs to this
						// key. The nearest "(" before it and the next ")" after it bound the
						// argument list reused in DefaultKeyExec(...).
						iPos = Math.Max(htm.IndexOf("\n" + certID, StringComparison.Ordinal), 0);
						if (iPos > 0)
						{
							iPos = htm.LastIndexOf("(", iPos, StringComparison.Ordinal);
							pos = (iPos >= 0) ? Math.Max(htm.IndexOf(")", iPos, StringComparison.Ordinal), 0) : 0;
							// If either parenthesis is not found, the script passed on is an empty
							// string.
							parseScript = (iPos >= 0 && pos >= iPos) ? "javascript:DefaultKeyExec" + htm.Substring(iPos, pos - iPos + 1) + ";" : "";
							await FH.ExecuteLocalJSAsync(page, parseScript);
							await FH.WaitForPageReadyAsync(page);

							htm = await FH.GetInnerHTMLAsync(page);
							// After DefaultKeyExec the entry is expected to carry 1 or 17, the
							// earlier values with bit 0x1 now set.
							pos = Math.Max(htm.IndexOf("1\\');\">" + certName + "<", StringComparison.OrdinalIgnoreCase), 0);
							if (pos == 0)
								pos = Math.Max(htm.IndexOf("17\\');\">" + certName + "<", StringComparison.OrdinalIgnoreCase), 0);
							iPos = pos > 0 ? htm.LastIndexOf(",\\'", pos, StringComparison.Ordinal) : -1;
							iPos += 3;
							// Here exactly three characters after the separator are parsed, not
							// the whole span up to the name.
							if (pos > 0 && iPos >= 3 && (Globals.ValInt(htm.Substring(iPos, 3)) & 0x1) == 0x1)
								return true;
						}
					}
					// Every other outcome on the newer platform is a failure; this path never
					// falls through to the shared false at the end of the method.
					return false;
				}
				else
				{
                    //Check Current SSL Certificate
                    await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cdkeycert.cgi?Flag=KeyList_Data&PageFlag=c_ssls.tpl&disp=&Dummy=" + Globals.GetDummy());
                    // This older route reads the key list of c_ssls.tpl from cdkeycert.cgi
                    // directly.
                    await FH.WaitForPageReadyAsync(page);

                    htm = await FH.GetInnerHTMLAsync(page);

                    // Same parse as the newer route: bit 0x1 of the number in front of the name
                    // means the certificate is already selected.
                    int pos = Math.Max(htm.IndexOf(">" + certName + "<", StringComparison.OrdinalIgnoreCase), 0);
                    iPos = pos > 0 ? htm.LastIndexOf(",\\'", pos, StringComparison.Ordinal) : -1;
                    iPos += 3;
                    if (pos > 0 && iPos >= 3 && (Globals.ValInt(htm.Substring(iPos, pos - iPos)) & 0x1) == 0x1)
                        return true;

                    // This runs only when the certificate is not yet the SSL default. If the name
                    // is missing from the key list, there is no key to select.
                    pos = Math.Max(htm.IndexOf(">" + certName + "<", StringComparison.OrdinalIgnoreCase), 0);
                    if (pos > 0)
                    {
                        // Finds the escaped \'1\',\' sequence nearest before the name; the key id
                        // starts 8 characters later and ends at the next backslash.
                        iPos = htm.LastIndexOf("\\'1\\',\\'", pos, StringComparison.Ordinal);
                        iPos += 8;
                    }
                    else
                        return false;
                    certID = htm.Substring(iPos, pos - iPos);
                    pos = Math.Max(certID.IndexOf("\\", StringComparison.Ordinal), 0);
                    certID = pos > 0 ? certID.Substring(0, pos) : certID;
                    // The key-list form is sent as a GET. #CertKey# fills both KeyCertId and
                    // DfltKeyId, and DefaultId=1 matches the 0x1 bit tested before and after the
                    // request.
                    string urlParams = "Flag=KeyDflt_Data&PageFlag=c_keyb.tpl&FuncTypeFlag=&CoreNXAction=.%2Fcdkeycert.cgi&CoreNXFlag=KeyList_Data&CoreNXPage=c_ssls.tpl&CoreIncPartPg=c_ssls.tpl&disp=&Dummy=" + Globals.GetDummy() + "&KeyCertId=#CertKey#&DefaultId=1&CertFlag=1&KeyStatus=0&KeyUsage=0&StoreType=&DfltKeyId=#CertKey#&FuncPecId=0&KeyNXAction=.%2Fcdkeycert.cgi&KeyNXFlag=KeyList_Data&KeyNXPage=c_ssls.tpl";
                    urlParams = urlParams.Replace("#CertKey#", certID);
                    await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cdkeycert.cgi?" + urlParams);
                    await FH.StabilizePageAsync(page);

                    htm = await FH.GetInnerHTMLAsync(page);

                    // The device's reply is read again, and the same bit test on the name's entry
                    // decides the result.
                    pos = Math.Max(htm.IndexOf(">" + certName + "<", StringComparison.OrdinalIgnoreCase), 0);
                    iPos = pos > 0 ? htm.LastIndexOf(",\\'", pos, StringComparison.Ordinal) : -1;
                    iPos += 3;
                    if (pos > 0 && iPos >= 3 && (Globals.ValInt(htm.Substring(iPos, pos - iPos)) & 0x1) == 0x1)
                        return true;

                    return false;
                }
            }
            else if (Globals.iRType == "LBP253")
            {
                // This route uses the ssl_edit page. In it the certificate's row is followed by
                // either a keyRegist(n) or a viewProp(n) call, where n is read as a single
                // character.
                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/m_network_ssl_edit.html");
                await FH.WaitForUrlAsync(page, "ssl_edit.html");
                await FH.WaitForPageReadyAsync(page);

                htm = await FH.GetInnerHTMLAsync(page);

                iPos = htm.IndexOf(">" + certName + "<", StringComparison.OrdinalIgnoreCase);
                if (iPos > 0)
                {
                    // The search starts at the name, so the first keyRegist( call after that row
                    // is used.
                    iPos = htm.IndexOf("keyRegist(", iPos);
                }
                if (iPos > 0)
                {
                    // "keyRegist(" is 10 characters, so adding 10 reaches the argument. Only one
                    // character is read, so the id must be a single digit.
                    iPos += 10;
                    certID = htm.Substring(iPos, 1);
                    await FH.ExecuteLocalJSAsync(page, "keyRegist(" + certID + ")");
                }
                else
                {
                    iPos = htm.IndexOf(">" + certName + "<", StringComparison.OrdinalIgnoreCase);
                    if (iPos > 0)
                    {
                        iPos = htm.IndexOf("viewProp(", iPos);
                    }
                    if (iPos > 0)
                    {
                        // "viewProp(" is 9 characters. The digit becomes a radio button id: 64
                        // plus the digit as a character, so 3 gives 67, 'C', and the selector
                        // #2100C. The edit form is then submitted.
                        certID = htm.Substring(iPos + 9, 1);
                        await FH.ClickElementAsync(page, "#2100" + Convert.ToChar(64 + Globals.ValInt(certID)));
                        await FH.SubmitFormAndWaitAsync(page, "mNetworkSslEdit");
                    }
                }

                // The printer may return success (200) then reboot very fast - wait for URL if possible
                await FH.WaitForUrlAsync(page, "ssl.html");
                await FH.WaitForPageReadyAsync(page);

                // Reloads the edit page to verify the choice instead of trusting the submit
                // response.
                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/m_network_ssl_edit.html");
                await FH.WaitForUrlAsync(page, "ssl_edit.html");
                await FH.WaitForPageReadyAsync(page);

                htm = await FH.GetInnerHTMLAsync(page);

                iPos = htm.IndexOf(">" + certName + "<", StringComparison.OrdinalIgnoreCase);
                if (iPos > 0)
                {
                    // After the name the row shows a bracketed tag. The three characters after "["
                    // must read ssl or tls, compared in lower case, for success.
                    iPos = htm.IndexOf("[", iPos);
                }
                htm = htm.Substring(iPos + 1, 3);
                if (htm.ToLower() == "ssl" || htm.ToLower() == "tls")
                {
                    return true;
                }
            }
            else
            {
                //Check Current SSL Certificate
                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/keymanage.cgi");
                // The default route lists keys on keymanage.cgi as quoted names followed by flag
                // numbers.
                await FH.WaitForPageReadyAsync(page);

                htm = await FH.GetInnerHTMLAsync(page);

                // ",1" right after the quoted name is taken to mean the key is already in SSL use.
                if (htm.IndexOf("'" + certName + "',1", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                //Select Certificate
                int pos = htm.IndexOf("'" + certName + "',", StringComparison.OrdinalIgnoreCase);
                if (pos > 0)
                {
                    iPos = htm.LastIndexOf("disp_KeyInfo", pos, StringComparison.OrdinalIgnoreCase);
                    if (iPos > 0)
                    {
                        string KeyID = Globals.GetStringBetween(htm.Substring(iPos, pos - iPos), "disp_KeyInfo(", ",", 1);

                        // GO_KEYSETUSE_SSL with that KeyID assigns the key. Waiting for
                        // "disp_KeyInfo(" makes sure the key list has reloaded before it is read.
                        await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/netssl.cgi?Action=GO_KEYSETUSE_SSL&KeyID=" + KeyID);
                        await FH.WaitForTextInInnerHtmlAsync(page, "disp_KeyInfo(");

                        htm = await FH.GetInnerHTMLAsync(page);
                        // Verification only requires the name to appear anywhere on the reloaded
                        // page.
                        if (htm.IndexOf(certName, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Counterpart of SelectSSLCertificate for the 802.1X role. The numbered key-list route
        /// uses flag bit 0x10 and DefaultId=16 where the SSL code uses 0x1 and 1, and the other
        /// routes use their own 802.1X pages and CGI actions.
        /// </summary>
        public static async Task<bool> Select8021XCertificate(IPage page, string certName)
        {
            int iPos = 0;
            string certID = "";
            string htm = "";

            // On the dropdown-based route, ControlEAPTLS chooses the certificate when it saves the
            // 802.1X panel, so nothing is done here.
            if (Globals.iRType == "Lexmark")
            {
                // Certificate set during EAP-TLS activation
                return true;
            }
            else if (Globals.iRType == "iR-ADV")
            {
                //d_ieeek.tpl [disp_KeyInfo(Type = 1, Token = 16, KeyID = KEY4, CertName = 786808, CertType = 0)]
                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cdkeycert.cgi?Flag=KeyList_Data&PageFlag=c_ssls.tpl&disp=&Dummy=" + Globals.GetDummy());
                // SUBMIT_FORM must exist before its Token is read. The token is appended as
                // &Token=... to the selection request, or left out when empty.
                await FH.WaitForFormAsync(page, "SUBMIT_FORM");

                htm = await FH.GetInnerHTMLAsync(page);

                string postData = await FH.GetFormFieldValueAsync(page, "SUBMIT_FORM", "Token");
                postData = string.IsNullOrEmpty(postData) ? "" : "&Token=" + postData;

                int pos = Math.Max(htm.IndexOf(">" + certName + "<", StringComparison.OrdinalIgnoreCase), 0);
                iPos = pos > 0 ? htm.LastIndexOf(",\\'", pos, StringComparison.Ordinal) : -1;
                iPos += 3;
                // Bit 0x10 of the number in front of the name means the certificate is already
                // selected for 802.1X. For example 17 is 0x11, so it has both 0x1 and 0x10 set.
                if (pos > 0 && iPos >= 3 && (Globals.ValInt(htm.Substring(iPos, pos - iPos)) & 0x10) == 0x10)
                    return true;

                pos = Math.Max(htm.IndexOf(">" + certName + "<", StringComparison.OrdinalIgnoreCase), 0);
                if (pos > 0)
                {
                    iPos = htm.LastIndexOf("\\'1\\',\\'", pos, StringComparison.Ordinal);
                    iPos += 8;
                }
                else
                    return false;
                // Same escaped-quote parse as in SelectSSLCertificate: the id starts 8 characters
                // after \'1\',\' and ends at the first backslash.
                certID = htm.Substring(iPos, pos - iPos);
                pos = Math.Max(certID.IndexOf("\\", StringComparison.Ordinal), 0);
                certID = pos > 0 ? certID.Substring(0, pos) : certID;

                // Besides DefaultId=16, which matches bit 0x10, the query carries the IEEE form's
                // 802.1X, TTLS and PEAP fields and returns to c_ieeek.tpl. The token string goes
                // last.
                string urlParams = "Ieee8021xUse=0&TlsUse=0&AutuSrvConf=&AutuSrvName=&TtlsUse=0&TtlsMschapv2Use=1&TtlsPapUse=0&PeapUse=0&Flag=KeyDflt_Data&PageFlag=c_keyb.tpl&FuncTypeFlag=Main_Page&CoreNXAction=.%2Fcdkeycert.cgi&CoreNXFlag=KeyList_Data&CoreNXPage=c_ieeek.tpl&CoreIncPartPg=c_ieeek.tpl&disp=&Dummy=" + Globals.GetDummy() + "&KeyCertId=#CertKey#&DefaultId=16&CertFlag=1&KeyStatus=0&KeyUsage=0&StoreType=&DfltKeyId=#CertKey#&FuncPecId=0&KeyNXAction=.%2Fcdkeycert.cgi&KeyNXFlag=KeyList_Data&KeyNXPage=c_ieeek.tpl" + postData;
                urlParams = urlParams.Replace("#CertKey#", certID);
                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cdkeycert.cgi?" + urlParams);
                await FH.StabilizePageAsync(page);

                htm = await FH.GetInnerHTMLAsync(page);

                pos = Math.Max(htm.IndexOf(">" + certName + "<", StringComparison.OrdinalIgnoreCase), 0);
                iPos = pos > 0 ? htm.LastIndexOf(",\\'", pos, StringComparison.Ordinal) : -1;
                iPos += 3;
                // The reply is parsed the same way, and the 0x10 bit decides the result.
                if (pos > 0 && iPos >= 3 && (Globals.ValInt(htm.Substring(iPos, pos - iPos)) & 0x10) == 0x10)
                    return true;
            }
            else if (Globals.iRType == "LBP253")
            {
                // Same keyRegist and viewProp parsing as the SSL route, on the 802.1X key edit
                // page and its form.
                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/m_network_ieee802_edit_key.html");
                await FH.WaitForUrlAsync(page, "m_network_ieee802_edit_key.html");
                await FH.WaitForPageReadyAsync(page);

                htm = await FH.GetInnerHTMLAsync(page);

                iPos = htm.IndexOf(">" + certName + "<", StringComparison.OrdinalIgnoreCase);
                if (iPos > 0)
                {
                    iPos = htm.IndexOf("keyRegist(", iPos);
                }
                if (iPos > 0)
                {
                    iPos += 10;
                    certID = htm.Substring(iPos, 1);
                    await FH.ExecuteLocalJSAsync(page, "keyRegist(" + certID + ")");
                }
                else
                {
                    iPos = htm.IndexOf(">" + certName + "<", StringComparison.OrdinalIgnoreCase);
                    if (iPos > 0)
                    {
                        iPos = htm.IndexOf("viewProp(", iPos);
                    }
                    if (iPos > 0)
                    {
                        certID = htm.Substring(iPos + 9, 1);
                        // For example, viewProp(2 gives 64 + 2 = 66, 'B', and the selector #2100B.
                        await FH.ClickElementAsync(page, "#2100" + Convert.ToChar(64 + Globals.ValInt(certID)));
                        await FH.SubmitFormAndWaitAsync(page, "mNetworkIeee802EditKey");
                    }
                }

                // The printer may return success (200) then restarting - wait until the URL is correct
                await FH.WaitForUrlAsync(page, "edit.html");
                await FH.WaitForPageReadyAsync(page);

                htm = await FH.GetInnerHTMLAsync(page);

                // Success only needs the name to appear on the page reached after the URL wait.
                if (htm.IndexOf(certName, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            else
            {
                //Check Current IEEE Certificate
                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/keymanage.cgi");
                // Same key list as the SSL default route.
                await FH.WaitForPageReadyAsync(page);

                htm = await FH.GetInnerHTMLAsync(page);

                // ",16" right after the quoted name means the key is already in 802.1X use on this
                // page.
                if (htm.IndexOf("'" + certName + "',16", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                //Select Certificate
                int pos = htm.IndexOf("'" + certName + "',", StringComparison.OrdinalIgnoreCase);
                if (pos > 0)
                {
                    iPos = htm.LastIndexOf("disp_KeyInfo", pos, StringComparison.OrdinalIgnoreCase);
                    if (iPos > 0)
                    {
                        string KeyID = Globals.GetStringBetween(htm.Substring(iPos, pos - iPos), "disp_KeyInfo(", ",", 1);

                        // GO_KEYSETUSE_IEEE assigns the key found through disp_KeyInfo, and the
                        // page is then checked for the name as in the SSL route.
                        await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/ieee802xedit.cgi?Action=GO_KEYSETUSE_IEEE&KeyID=" + KeyID);
                        await FH.WaitForTextInInnerHtmlAsync(page, "disp_KeyInfo(");

                        htm = await FH.GetInnerHTMLAsync(page);
                        if (htm.IndexOf(certName, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Switches 802.1X with EAP-TLS on or off and returns true when the state read back matches
        /// enable. When enabling it sets certLogin as the identity. When certRadius is not empty it
        /// also turns on server certificate checks with that server name. Only the dropdown-based
        /// route reads certName, which selects the certificate as part of this step.
        /// </summary>
        public static async Task<bool> ControlEAPTLS(IPage page, bool enable, string certLogin, string certRadius, string certName)
        {
            if (Globals.iRType == "iR-ADV")
            {
                Logger.Log("Checking platform ...");

                //Check for new (3.x) platform
                string url = Globals.HTTPCall.Replace("/rps", "") + "/NetworkSettings/page/";
                await FH.NavigateAndWaitAsync(page, url);

                await FH.WaitForPageReadyAsync(page);
                // A 404 on the NetworkSettings page marks the older platform. Otherwise
                // IsPlatform305 is set to true, which this method's reload and
                // SelectSSLCertificate both depend on. Nothing in this file ever sets it back to
                // false.
                if ((await FH.GetHTMLAsync(page)).Contains("HTTP 404"))
                {
                    Logger.Log("Platform < 305.");
                    await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cdieee8021x.cgi?Flag=Init_Data&PageFlag=c_ieee.tpl&FuncTypeFlag=Main_Page&Dummy=" + Globals.GetDummy());
                }
                else
                {
                    Logger.Log("Platform => 305.");
                    Globals.IsPlatform305 = true;
                    await FH.NavigateAndWaitAsync(page, Globals.HTTPCall.Replace("/rps", "") + "/NetworkSettings/page/?Flag=Init_Data&PageFlag=c_ieee.tpl&FuncTypeFlag=Main_Page&Dummy=" + Globals.GetDummy());
                }
                await FH.WaitForPageReadyAsync(page);

                // PROP_FORM's master checkbox follows enable; identity, TLS and server fields are
                // only filled when enabling.
                await FH.SetCheckboxValueAsync(page, "PROP_FORM", "Ieee8021xUse", enable);

                if (enable)
                {
                    await FH.SetFormFieldValueAsync(page, "PROP_FORM", "Identity", certLogin);
                    await FH.SetCheckboxValueAsync(page, "PROP_FORM", "TlsUse", enable);

                    if (!string.IsNullOrEmpty(certRadius))
                    {
                        await FH.SetCheckboxValueAsync(page, "PROP_FORM", "AuthServerCertVerify", true);
                        await FH.SetCheckboxValueAsync(page, "PROP_FORM", "AuthServerConf", true);
                        await FH.SetFormFieldValueAsync(page, "PROP_FORM", "AuthServerName", certRadius);
                    }
                }

                await Task.Delay(1000);
                // ok_click() is the page's submit script. The delays before and after give the
                // page scripts and the device time to apply the change.
                await FH.ExecuteLocalJSAsync(page, "ok_click()");

				// Wait for system to respond and evaluate data
				await Task.Delay(1000);
				await FH.WaitForPageReadyAsync(page);

                // Reloads the same platform-specific page so the saved state, not the edited form,
                // is read.
                if (!Globals.IsPlatform305)
                {
                    await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cdieee8021x.cgi?Flag=Init_Data&PageFlag=c_ieee.tpl&FuncTypeFlag=Main_Page&Dummy=" + Globals.GetDummy());
                }
                else
                {
                    await FH.NavigateAndWaitAsync(page, Globals.HTTPCall.Replace("/rps", "") + "/NetworkSettings/page/?Flag=Init_Data&PageFlag=c_ieee.tpl&FuncTypeFlag=Main_Page&Dummy=" + Globals.GetDummy());
                }
                await FH.WaitForPageReadyAsync(page);

                string propIeee8021xUse = await FH.GetFormFieldValueAsync(page, "PROP_FORM", "Ieee8021xUse");
                // The field's string value "true" or "false" is compared with enable; any other
                // value returns false.
                if (propIeee8021xUse == "true" & enable || propIeee8021xUse == "false" && !enable)
                {
                    return true;
                }
            }
            else if (Globals.iRType == "Lexmark")
            {
                // Click "Settings"
                await FH.ClickElementAsync(page, "#Settings-Network-link > a > span");

                // Left side: click "Network/Ports"
                await FH.WaitForElementAsync(page, "#BasicNetwork > div > div.panel-header > div");
                await FH.ClickElementAsync(page, "#BasicNetwork > div > div.panel-header > div");

                // Right side: click "802.1x"
                await FH.WaitForElementAsync(page, "#\\38 021x > div > div.panel-header > span");
                // The panel section is opened by its header, and the one-second pause lets its
                // fields render before they are filled.
                await FH.ClickElementAsync(page, "#\\38 021x > div > div.panel-header > span");				
				await Task.Delay(1000);

				// Enter identity
				await FH.WaitForElementAsync(page, "#setting_25385");
                // Identity, certificate, Enabled and Certificate Validation are all set in this
                // one panel, so on this route the 802.1X certificate is chosen here.
                await FH.SetElementValueAsync(page, "#setting_25385", certLogin);

                // Select 802.1x certificate
                await FH.SetElementValueAsync(page, "#setting_SEC_8021X_SELECTED_DEVCERT", certName);

                // Check "Enabled"
                await FH.SetCheckboxValueAsync(page, "#setting_25384", true);

                // Check "Certificate Validation"
                await FH.SetCheckboxValueAsync(page, "#setting_25392", true);
				await Task.Delay(1000);

				// Save is clicked after a further pause so that the field changes register.
				await FH.ClickElementAsync(page, "#\\38 021x > div > div.panel-contents.setting-contents > div > div > button.squared.setting-save > span");
				await FH.StabilizePageAsync(page);

				// Verify that all worked
				string htm = await FH.GetInnerHTMLAsync(page);
                string certName802 = Globals.GetLexmarkSelectedOption(htm, "setting_SEC_8021X_SELECTED_DEVCERT");
                bool bEnabled = await FH.GetCheckboxValueAsync(page, "#setting_25384");

                // Both the selected certificate (compared case-insensitively) and the Enabled
                // checkbox must match what was requested.
                if (string.Equals(certName802, certName, StringComparison.OrdinalIgnoreCase) && bEnabled == enable)
                {
                    return true;
                }
            }
            else if (Globals.iRType == "LBP253")
            {
                //Enable Certificate Verification
                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/m_network_ieee802_edit.html");
                await FH.WaitForPageReadyAsync(page);

                // i2000B is the master checkbox. The page scripts allcheck(), tlscheck() and
                // verrifycertcheck() run after their related checkboxes change, each followed by a
                // one-second delay.
                await FH.SetCheckboxValueAsync(page, "mNetworkIeee802Edit", "i2000B", enable);

                if (enable)
                {
                    await FH.ExecuteLocalJSAsync(page, "allcheck()");
                    await Task.Delay(1000);
                    await FH.SetFormFieldValueAsync(page, "mNetworkIeee802Edit", "i2012", certLogin);

                    //Enable IEEE TLS
                    await FH.SetCheckboxValueAsync(page, "mNetworkIeee802Edit", "i2020B", true);
                    await FH.ExecuteLocalJSAsync(page, "tlscheck()");
                    await Task.Delay(1000);

                    if (!string.IsNullOrEmpty(certRadius))
                    {
                        await FH.SetCheckboxValueAsync(page, "mNetworkIeee802Edit", "i2130B", true);
                        await FH.ExecuteLocalJSAsync(page, "verrifycertcheck()");
                        await Task.Delay(1000);
                        await FH.SetFormFieldValueAsync(page, "mNetworkIeee802Edit", "i2142", certRadius);
                    }
                }
                // One submit saves all 802.1X fields of mNetworkIeee802Edit.
                await FH.SubmitFormAndWaitAsync(page, "mNetworkIeee802Edit");

                // Wait for printer to restart services
                await FH.WaitForPageReadyAsync(page);

                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/m_network_ieee802_edit.html");
                await FH.WaitForPageReadyAsync(page);

                // Only i2000B is compared with enable on the reloaded page; TLS and server fields
                // are not rechecked.
                if (await FH.GetCheckboxValueAsync(page, "mNetworkIeee802Edit", "i2000B", false) == enable)
                {
                    return true;
                }
            }
            else
            {
                // A GET with $ENABLE$ set to 1 or 0 and $LOGIN$ replaced by certLogin exactly as
                // given. TLS is always requested on, and TTLS and PEAP off.
                string urlParams = "Action=SET_IEEE&IEEE802XUse=$ENABLE$&TLSUse=1&TTLSUse=0&TTLSPro=0&PEAPUse=0&TTLSUseId=0&dispIEEEUse=on&XLoginName=$LOGIN$&dispTLSUse=on&ttlsProtocol=0";
                string enableStr = enable ? "1" : "0";
                urlParams = urlParams.Replace("$ENABLE$", enableStr);
                urlParams = urlParams.Replace("$LOGIN$", certLogin);

                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/ieee802xedit.cgi?" + urlParams);
                await FH.WaitForPageReadyAsync(page);
                // The bare ieee802xedit.cgi page is loaded again, and its dispIEEEUse checkbox in
                // config_data must equal enable.
                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/ieee802xedit.cgi");

                //Compare actual with predicted configuration
                bool dispIEEEUse = await FH.GetCheckboxValueAsync(page, "config_data", "dispIEEEUse");
                if (dispIEEEUse == enable)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Turns HTTPS for the remote UI on with "1" or off with "0". The string is inserted
        /// directly into query strings, so only these two values give meaningful requests. force
        /// only affects the platform-list shortcut.
        /// </summary>
        public static async Task<bool> ControlTLS(IPage page, string enable, bool force = false)
        {
            string urlParams = "";
            string htm = "";

            if (Globals.iRType == "Lexmark")
            {
                // Xerox sets "enable=1" - without configuring a certificate
                return true;
            }
            else if (Globals.iRType == "iR-ADV")
            {
                // On the numbered key-list route the disable call also detects the platform. On
                // newer platforms it records IsPlatform305 and returns true without disabling
                // anything.
                if (enable == "0")
                {
                    Logger.Log("Checkin platform ...");

                    //Check for new (3.x) platform
                    string url = Globals.HTTPCall.Replace("/rps", "") + "/NetworkSettings/page/?";
                    await FH.NavigateAndWaitAsync(page, url);
                    await FH.WaitForPageReadyAsync(page);

                    if ((await FH.GetHTMLAsync(page)).Contains("HTTP 404"))
                    {
                        Logger.Log("Platform < 305. => Checking IPPS printing...");
                        //Check if IPPS is active
                        await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cdntcp.cgi?Flag=Init_Data&PageFlag=c_nipp.tpl&FuncTypeFlag=Ipp_Page&Dummy=" + Globals.GetDummy());
                        await FH.WaitForPageReadyAsync(page);

                        // IPP over SSL counts as active only when both IPP_ON and IppSslUse read
                        // "1".
                        string ippOn = await FH.GetFormFieldValueAsync(page, "SUBMIT_FORM", "IPP_ON");
                        string ippUseSsl = await FH.GetFormFieldValueAsync(page, "SUBMIT_FORM", "IppSslUse");

                        // When it is active, Globals.ReenableIPPSPrinting is set so the later
                        // enable call restores it. The request keeps IPP on and resends the
                        // current auth settings and token with IppSslUse=0.
                        if (ippOn == "1" && ippUseSsl == "1")
                        {
                            //Disable IPPS by disabling IPP
                            Globals.ReenableIPPSPrinting = true;

                            Logger.Log("Disabling IPPS printing ...");

                            string ippToken = await FH.GetFormFieldValueAsync(page, "SUBMIT_FORM", "TOKEN");
                            string ippUseAuth = await FH.GetFormFieldValueAsync(page, "SUBMIT_FORM", "IppAuthUse");
                            string ippUser = await FH.GetFormFieldValueAsync(page, "SUBMIT_FORM", "IppAuthUsrName");

                            // The password fields are sent empty, and #IPPUSEAUTH#, #IPPUSER# and
                            // #TOKEN# are filled from the form just read.
                            urlParams = "IPP_ON=1&IppAuthUse=#IPPUSEAUTH#&IppAuthUsrName=#IPPUSER#&IppAuthPasswd=&IppAuthPasswd_Chk=0&IppSslUse=0&Flag=Exec_Data&PageFlag=c_d_body.tpl&FuncTypeFlag=Ipp_Page&CoreNXAction=.%2Fcdntcp.cgi&CoreNXPage=c_nipp.tpl&disp=&Dummy=" + Globals.GetDummy() + "&Token=#TOKEN#";
                            urlParams = urlParams.Replace("#IPPUSEAUTH#", ippUseAuth);
                            urlParams = urlParams.Replace("#IPPUSER#", ippUser);
                            urlParams = urlParams.Replace("#TOKEN#", ippToken);

                            await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cdntcp.cgi?" + urlParams);
                            await FH.WaitForPageReadyAsync(page);

                            await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cdntcp.cgi?Flag=Init_Data&PageFlag=c_nipp.tpl&FuncTypeFlag=Ipp_Page&Dummy=" + Globals.GetDummy());
                            await FH.WaitForPageReadyAsync(page);

                            // Reloads the IPP page and requires IppSslUse to read "0"; otherwise
                            // the whole disable call fails.
                            if (await FH.GetFormFieldValueAsync(page, "SUBMIT_FORM", "IppSslUse") == "0")
                            {
                                Logger.Log("Successfully disabled IPPS printing.");
                            }
                            else
                            {
                                Logger.Log("Could not disable IPPS printing.");
                                return false;
                            }
                        }
                        else
                        {
                            Logger.Log("IPPS printing is off.");
                        }
                    }
                    else
                    {
                        Logger.Log("Platform >= 305.");
                        Globals.IsPlatform305 = true;
                        return true;
                    }
                }

                //It seems that we have to disable HTTPS usage for IPP before we can activate here
                //If so, we must re-enable it
                if (enable == "1" && Globals.ReenableIPPSPrinting)
                {
                    // Runs only on an enable call after an earlier disable switched IPPS off. It
                    // sends the same request with IppSslUse=1 and a freshly read token.
                    Logger.Log("Reenabling IPP printing...");

                    await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cdntcp.cgi?Flag=Init_Data&PageFlag=c_nipp.tpl&FuncTypeFlag=Ipp_Page&Dummy=" + Globals.GetDummy());
                    await FH.WaitForPageReadyAsync(page);

                    string ippToken = await FH.GetFormFieldValueAsync(page, "SUBMIT_FORM", "TOKEN");
                    string ippUseAuth = await FH.GetFormFieldValueAsync(page, "SUBMIT_FORM", "IppAuthUse");
                    string ippUser = await FH.GetFormFieldValueAsync(page, "SUBMIT_FORM", "IppAuthUsrName");

                    urlParams = "IPP_ON=1&IppAuthUse=#IPPUSEAUTH#&IppAuthUsrName=#IPPUSER#&IppAuthPasswd=&IppAuthPasswd_Chk=0&IppSslUse=1&Flag=Exec_Data&PageFlag=c_d_body.tpl&FuncTypeFlag=Ipp_Page&CoreNXAction=.%2Fcdntcp.cgi&CoreNXPage=c_nipp.tpl&disp=&Dummy=" + Globals.GetDummy() + "&Token=#TOKEN#";
                    urlParams = urlParams.Replace("#IPPUSEAUTH#", ippUseAuth);
                    urlParams = urlParams.Replace("#IPPUSER#", ippUser);
                    urlParams = urlParams.Replace("#TOKEN#", ippToken);

                    await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cdntcp.cgi?" + urlParams);
                    await FH.WaitForPageReadyAsync(page);

                    await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cdntcp.cgi?Flag=Init_Data&PageFlag=c_nipp.tpl&FuncTypeFlag=Ipp_Page&Dummy=" + Globals.GetDummy());
                    await FH.WaitForPageReadyAsync(page);

                    // ippToken is reused here to hold the IPP_ON value.
                    ippToken = await FH.GetFormFieldValueAsync(page, "SUBMIT_FORM", "IPP_ON");
                    string ippSslUse = await FH.GetFormFieldValueAsync(page, "SUBMIT_FORM", "IppSslUse");

                    if (ippToken == "1" && ippSslUse == "1")
                    {
                        Logger.Log("Successfully reenabled IPPS printing.");
                    }
                    else
                    {
                        Logger.Log("Could not reenable IPPS printing.");
                        return false;
                    }
                }

                // Blocks the thread for one second before the remote UI settings page is loaded.
                System.Threading.Thread.Sleep(1000);

                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cadinf1.cgi?Flag=Init_Data&PageFlag=c_cfrui.tpl&FuncTypeFlag=SetRui_Page");
                await FH.WaitForPageReadyAsync(page);

                // The Token, if any, becomes part of the disp parameter below.
                string token = await FH.GetFormFieldValueAsync(page, "SUBMIT_FORM", "Token");
                string tokenString = string.IsNullOrEmpty(token) ? "" : "&Token=" + token;

                // disp= is followed by the token string, so with a token abc the query reads
                // disp=&Token=abc&Dummy=..., and with no token disp=&Dummy=.... #Enable# takes the
                // enable argument as is.
                urlParams = "RuiSSL=#Enable#&RefPrint=&Flag=Exec_Data&FuncTypeFlag=SetRui_Page&PageFlag=c_d_body.tpl&CoreNXAction=.%2Fcadinf1.cgi&CoreNXFlag=Init_Data&CoreNXPage=c_cfrui.tpl&disp=#TOKENSTRING#&Dummy=" + Globals.GetDummy();
                urlParams = urlParams.Replace("#Enable#", enable);
                urlParams = urlParams.Replace("#TOKENSTRING#", tokenString);

                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cadinf1.cgi?" + urlParams);
                await FH.WaitForPageReadyAsync(page);

                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cadinf1.cgi?Flag=Init_Data&PageFlag=c_cfrui.tpl&FuncTypeFlag=SetRui_Page");
                await FH.WaitForPageReadyAsync(page);

                string RuiSSL = await FH.GetFormFieldValueAsync(page, "SUBMIT_FORM", "RuiSSL");

                // The RuiSSL field read back must equal the enable string exactly.
                if (RuiSSL == enable)
                {
                    return true;
                }
            }
            else if (Globals.iRType == "LBP253")
            {
                // On the three listed platforms, a disable request without force returns true
                // without any change. Enabling, or a forced disable, always goes through the form.
                if (new string[3] { "NCA33", "NCA34", "NCA40" }.Contains(Globals.SelnevelPlatform) && enable == "0" && !force)
                {
                    Logger.Log("Platform >= NCA3.3.");
                    return true;
                }
                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/m_security_rui_edit.html");
                await FH.WaitForPageReadyAsync(page);

                // i2010B is checked for "1" and unchecked for anything else; null means no form
                // name is given to FH.
                await FH.SetCheckboxValueAsync(page, null, "i2010B", enable == "1");

                await FH.ExecuteLocalJSAsync(page, "allcheck()");
                await FH.SubmitFormAndWaitAsync(page, "mSecurityRuiEdit");

                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/m_security_rui_edit.html");
                await FH.WaitForPageReadyAsync(page);

                // The checkbox is read from a fresh load of the page, not from the submitted form.
                bool isChecked = await FH.GetCheckboxValueAsync(page, null, "i2010B", true);

                if ((enable == "1") == isChecked)
                {
                    return true;
                }
            }
            else
            {
                // The secured remote UI setting is sent as a GET to secruiedit.cgi, with the
                // access password feature off and empty password fields.
                urlParams = "Action=SET_RUISECU&UseRemoteUiSsl=#ENABLE#&RemoteAccessPasswordUse=0&SetPassword=0&disp_UseRemoteUiSsl=on&Password=&Confirmpass=";
                urlParams = urlParams.Replace("#ENABLE#", enable);

                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/secruiedit.cgi?" + urlParams);
                // Waits for the input in the result page's operation fieldset before the HTML is
                // read.
                await FH.WaitForElementAsync(page, "#contents > div.ContentModule > div.ContentOperation > fieldset > input");

                htm = await FH.GetInnerHTMLAsync(page, 2000, true);
                if (htm.Contains("disp_onoff(\"1\");") && enable == "1")
                {
                    return true;
                }
                // The page reports the state as a disp_onoff("n") call; the result is true when n
                // equals enable.
                if (htm.Contains("disp_onoff(\"" + enable + "\");"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the name of a certificate present on the device, or an empty string if none is
        /// found. It tries certName first, then the name with its date suffix one day earlier, then
        /// two days earlier. Matching is case-insensitive, so callers may get back a name that
        /// differs from certName.
        /// </summary>
        public static async Task<string> CheckCertificateExistence(IPage page, string certName)
        {
            string certName1 = "";
            string certName2 = "";

            if (Globals.iRType == "iR-ADV")
            {
                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cdkeycert.cgi?Flag=KeyList_Data&PageFlag=c_keyls.tpl&Dummy=" + Globals.GetDummy());
            }
            else if (Globals.iRType == "Lexmark")
            {
                // Main view
                await FH.ClickElementAsync(page, "#Settings-Security-link > a > span");
                // The dropdown-based route opens the certificate management panel and searches its
                // table cells with FH.FindTDAsync. It returns from inside its branch.
                await FH.WaitForElementAsync(page, "#CertManagement > div > div.panel-header > span");
                await FH.ClickElementAsync(page, "#CertManagement > div > div.panel-header > span");
                if (await FH.FindTDAsync(page, certName))
                {
                    return certName;
                }
                certName1 = CalcCertName(certName, 1);
                if (await FH.FindTDAsync(page, certName1))
                {
                    return certName1;
                }
                certName2 = CalcCertName(certName, 2);
                if (await FH.FindTDAsync(page, certName2))
                {
                    return certName2;
                }
                return "";
            }
            else if (Globals.iRType == "LBP253")
            {
                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/m_security_key.html");
            }
            else
            {
                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/keymanage.cgi");
            }

            // The other routes only navigate in their branch and share this HTML search.
            await FH.WaitForPageReadyAsync(page);

            string responseHtml = await FH.GetInnerHTMLAsync(page);

            // Either a text node ">name<" or a quoted script argument ",'name'," counts as
            // present.
            if (responseHtml.IndexOf(">" + certName + "<", StringComparison.OrdinalIgnoreCase) >= 0 || responseHtml.IndexOf(",'" + certName + "',", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return certName;
            }
            // When certName has no parseable date suffix, CalcCertName returns an empty string.
            certName1 = CalcCertName(certName, 1);
            if (responseHtml.IndexOf(">" + certName1 + "<", StringComparison.OrdinalIgnoreCase) >= 0 || responseHtml.IndexOf(",'" + certName1 + "',", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return certName1;
            }
            certName2 = CalcCertName(certName, 2);
            if (responseHtml.IndexOf(">" + certName2 + "<", StringComparison.OrdinalIgnoreCase) >= 0 || responseHtml.IndexOf(",'" + certName2 + "',", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return certName2;
            }
            return "";
        }

        /// <summary>
        /// Treats the text after the last "_" as a yymmdd date and subtracts the given number of
        /// days with DateTime arithmetic. It rebuilds the name with the same prefix, so month, year
        /// and leap-day boundaries roll over correctly. Any failure returns an empty string.
        /// </summary>
        private static string CalcCertName(string certName, int subtract)
        {
            try
            {
                string certNameLeft = "";
                string certNameRight = "";
                // Without "_", both parts stay empty, the Substring calls below throw, and the
                // catch returns an empty string.
                int pos = certName.LastIndexOf('_');
                if (pos >= 0)
                {
                    certNameLeft = certName.Substring(0, pos + 1);
                    certNameRight = certName.Substring(pos + 1);
                }
                // Only the first six characters after "_" are read, as 20yy-mm-dd; any further
                // characters are dropped from the result.
                DateTime date = DateTime.Parse("20" + certNameRight.Substring(0, 2) + "-" + certNameRight.Substring(2, 2) + "-" + certNameRight.Substring(4, 2));
                date = date.AddDays(-subtract);
                // The year is written back as two digits, so the output suffix keeps the yymmdd
                // form.
                return certNameLeft + (date.Year % 100).ToString("00") + date.Month.ToString("00") + date.Day.ToString("00");
            }
            catch { return ""; }
        }
    }
}
