/*
 * Requests a certificate signing request (CSR) from a device's web interface through a Playwright
 * page and ends by saving the PEM request text to a file. RequestCSR reads the signature
 * algorithm, key algorithm and timeout from WS2.ini in the application directory, then chooses one
 * of four paths by comparing Globals.iRType with three fixed strings. Each path removes an earlier
 * request when it finds one and then submits a new request whose subject fields come from the
 * '#'-separated parameter string. Three paths finish in WaitForCSRAndWriteAsync, which polls the
 * page's first text area and writes the PEM block under Globals.CertificateBasePath(). The fourth
 * path waits in WaitForLexCSRAsync and then downloads the file to that same location.
 */
using Microsoft.Playwright;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace WS2
{
    /// <summary>
    /// Holds only static methods and keeps no fields, so each RequestCSR call works from its own
    /// locals and fresh ini reads.
    /// </summary>
    internal class _RequestCSR
    {

        /// <summary>
        /// Requests a new Certificate Sign Request on a printer.
        /// Returns true if the request was successful, false otherwise.
        /// </summary>
        public static async Task<bool> RequestCSR(IPage page, string certFile, string parameter)
        {
            // The ini file is opened on every call, so edits to WS2.ini take effect on the next
            // request without a restart.
            var _init = new IniFile(Path.Combine(AppContext.BaseDirectory, "WS2.ini"));

            var sigAlg = _init.IniReadValue("CertificateRequests", "SigAlg");
            var keyAlg = _init.IniReadValue("CertificateRequests", "KeyAlg");
            // These ids start empty and each branch fills only the ones it uses; a sigAlg or
            // keyAlg matching no case leaves the id as "" in the request.
            string konidPrefix = "";
            string sigAlgId = "";
            string keyAlgId = "";
            string keytype = "";
            string token = "";
            int siglen = 0;
            // certname is derived once from certFile and used both as the requested key name and
            // as the text searched for when an old entry is found or deleted.
            var certname = Globals.CreateCertName(certFile);

            // A missing or unparsable value makes TryParse yield 0, which the next line turns into
            // 60 seconds; a negative value is kept, and WaitForCSRAndWriteAsync then returns false
            // at once.
            int.TryParse(_init.IniReadValue("CertificateRequests", "RequestTimeOut(s)"), out int RequestTimeOutSeconds);
            if (RequestTimeOutSeconds == 0) { RequestTimeOutSeconds = 60; }

            Globals.WriteResult("RequestCSR", "checking CSR existence ...");

            if (Globals.iRType == "iR-ADV")
            {
                _ = await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cdkeycert.cgi?Flag=KeyList_Data&PageFlag=c_keyls.tpl");
                // Splits keyAlg into a key type and a numeric part, e.g. "ECDSAP384" gives
                // keyAlgId "384", keytype "3" and siglen 3, while "RSA2048" gives keyAlgId "2048",
                // keytype "1" and siglen 0.
                if (keyAlg.Length >= 6 && keyAlg.Substring(0, 6) == "ECDSAP")
                {
                    keyAlgId = keyAlg.Substring(6);
                    keytype = "3";
                    siglen = 3;
                }
                else
                {
                    keyAlgId = keyAlg.Length >= 3 ? keyAlg.Substring(3) : "";
                    keytype = "1";
                    siglen = 0;
                }
                // siglen shifts the signature id by the key family, e.g. SHA384 gives "6" for an
                // RSA key and "9" for an ECDSAP key; any other sigAlg leaves sigAlgId empty.
                switch (sigAlg)
                {
                    case "SHA256": sigAlgId = (5 + siglen).ToString(); break;
                    case "SHA384": sigAlgId = (6 + siglen).ToString(); break;
                    case "SHA512": sigAlgId = (7 + siglen).ToString(); break;
                }

                var content = await FH.GetInnerHTMLAsync(page);
                // The loop repeats until no "'128'" remains in the key list, so several old
                // requests are removed one after another. If no "CertificateClick" comes before a
                // match, or the same key id is found again, the loop stops.
                var pos1 = content.IndexOf("'128'", StringComparison.OrdinalIgnoreCase);
                var deletedIds = new HashSet<string>();

                while (pos1 > 0)
                {
                    // delete old existing CSR

                    Globals.WriteResult("RequestCSR", "deleting old CSR ...");
                    // Searches backward from the marker for the nearest "CertificateClick", so the
                    // id is taken from the entry that contains this marker and not from an earlier
                    // one.
                    var pos2 = content.LastIndexOf("CertificateClick", pos1, StringComparison.OrdinalIgnoreCase);
                    if (pos2 > 0)
                    {
                        // The slice starts one character before "CertificateClick" and stops short
                        // of the marker; after splitting on commas the second field, with quotes
                        // removed, is the key id, e.g. a slice "xCertificateClick('a','42',"
                        // yields "42".
                        var temp = content.Substring(pos2 - 1, pos1 - pos2);
                        var fields = temp.Split(new char[] { ',' });
                        konidPrefix = fields.Length > 1 ? fields[1].Replace("'", "") : "";
                        konidPrefix = konidPrefix.Replace("\\", ""); // for security reasons and file deletion function
                        // HashSet.Add returns false for an id already handled, which ends the loop
                        // if a deletion leaves the same entry in the list and keeps it from
                        // repeating forever.
                        if (!deletedIds.Add(konidPrefix))
                        {
                            break;
                        }
                        // The form token is read again before each deletion because a token from
                        // the previous page is not reused here.
                        token = await FH.GetFormFieldValueAsync(page, "SUBMIT_FORM", "Token");
                        string command = "Flag=KeyDel_Data&PageFlag=c_keylb.tpl&FuncTypeFlag=&CoreNXAction=.%2Fcdkeycert.cgi&CoreNXFlag=KeyList_Data&CoreNXPage=c_keyls.tpl&CoreIncPartPg=c_keyls.tpl&disp=&Dummy=$DUMMY$&Token=$TOKEN$&KeyCertId=$ID$&DefaultId=128&CertFlag=0&KeyStatus=0&KeyUsage=0&StoreType=&DfltKeyId=$ID$&FuncPecId=&PreInstFlg=false&KeyNXAction=.%2Fcdkeycert.cgi&KeyNXFlag=KeyList_Data&KeyNXPage=c_keyls.tpl";
                        // The Dummy value is derived from the tick counter, so it changes between
                        // requests made at different times.
                        command = command.Replace("$DUMMY$", (Environment.TickCount * 100).ToString());
                        command = command.Replace("$TOKEN$", token);
                        // Replace covers both $ID$ placeholders, so KeyCertId and DfltKeyId always
                        // carry the same id.
                        command = command.Replace("$ID$", konidPrefix);

                        await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cdkeycert.cgi?" + command);
                        await FH.StabilizePageAsync(page);
                        konidPrefix = null;
                    }
                    else
                    {
                        break;
                    }
                    // The key list is read again after each deletion, so the loop ends once the
                    // page no longer contains the marker.
                    content = await FH.GetInnerHTMLAsync(page);
                    pos1 = content.IndexOf("'128'", StringComparison.OrdinalIgnoreCase);
                }

                // go to request CSR page

                _ = await FH.NavigateAndWaitAsync(page,
                    Globals.HTTPCall + "/cdkeycert.cgi?CountryName=NL&Flag=Init_Data&PageFlag=c_keymkc.tpl&CoreNXAction=&CoreNXFlag=&CoreNXPage=&KeyNXAction=&KeyNXFlag=&KeyNXPage=&disp=&Dummy=" + (Environment.TickCount * 100));

                // request cert form can be displayed with more or less columns, "CsrSubjAltSlctType" is the indicator for more columns

                _ = await FH.WaitForFormAsync(page, "SUBMIT_FORM");

                content = await FH.GetInnerHTMLAsync(page);
                // true when the form has the subject-alternative-name selector, which decides
                // whether the two extra fields are appended below.
                var devname = content.Contains("CsrSubjAltSlctType");


                // This token is read from the freshly loaded request form and belongs to the
                // request URL built next.
                token = await FH.GetFormFieldValueAsync(page, "SUBMIT_FORM", "Token");


                Globals.WriteResult("RequestCSR", "requesting CSR ...");

                string paramString = "CsrKeyName=$CERTNAME$&CsrKeyType=$KEYTYPE$&CsrKeyAlg=$SIGALG$&CsrKeyLength=$KEYALG$&CsrCountryName=$C$&CsrOrgan=$O$&CsrPrfAndCtyGov=$S$&CsrOrgUnit=$OU$&CsrLocalAuth=$L$&CsrCommonName=$CN$&CsrIssueCert=1&CountryName=$C$&Flag=CsrKeyMake_Data&PageFlag=c_keycrslb.tpl&CoreNXAction=.%2Fcdkeycert.cgi&CoreNXFlag=Init_Data&CoreNXPage=c_keymkc.tpl&KeyNXAction=.%2Fcdkeycert.cgi&KeyNXFlag=Init_Data&KeyNXPage=c_keylb.tpl&CoreIncPartPg=&disp=&Dummy=$DUMMY$&Token=$TOKEN$";
                paramString = paramString.Replace("$DUMMY$", (Environment.TickCount * 100).ToString());
                paramString = paramString.Replace("$TOKEN$", token);
                // The parameter must hold at least six '#'-separated parts, in the order
                // CN#C#S#L#O#OU; fewer parts make pars[5] or an earlier index throw
                // IndexOutOfRangeException.
                var pars = parameter.Split(new char[] { '#' });
                paramString = paramString.Replace("$KEYTYPE$", keytype);
                paramString = paramString.Replace("$SIGALG$", sigAlgId);
                paramString = paramString.Replace("$KEYALG$", keyAlgId);
                // Every user value is passed through Uri.EscapeDataString because it is spliced
                // into a query string, where '&', '=' or spaces would otherwise split or change
                // fields.
                paramString = paramString.Replace("$CERTNAME$", Uri.EscapeDataString(certname));
                paramString = paramString.Replace("$CN$", Uri.EscapeDataString(pars[0]));
                // $C$ occurs twice in the template, and Replace fills both CsrCountryName and
                // CountryName with the same country part.
                paramString = paramString.Replace("$C$", Uri.EscapeDataString(pars[1]));
                paramString = paramString.Replace("$S$", Uri.EscapeDataString(pars[2]));
                paramString = paramString.Replace("$L$", Uri.EscapeDataString(pars[3]));
                paramString = paramString.Replace("$O$", Uri.EscapeDataString(pars[4]));
                paramString = paramString.Replace("$OU$", Uri.EscapeDataString(pars[5]));
                if (devname)
                {
                    paramString += "&CsrSubjAltSlctType=$ALTTYPE$&CsrSubjAlt=$ALTNAME$"; // select a qualified subject
                    paramString = paramString.Replace("$ALTTYPE$", "2"); // type cn
                    paramString = paramString.Replace("$ALTNAME$", Uri.EscapeDataString(pars[0]));   // name cn
                }
                // The request is sent as a single GET with all fields in the query, and the result
                // is read from the page that follows.
                _ = await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cdkeycert.cgi?" + paramString);

                //wait for the created CSR
                return await WaitForCSRAndWriteAsync(page, certFile, RequestTimeOutSeconds);


            }// end iR-ADV special handling

            else if (Globals.iRType == "Lexmark")
            {
                // 1. Enter the Security Configuration dialog: 
                await FH.ClickElementAsync(page, "#Settings-Security-link > a > span");
                // The wait lets the panel header render before it is clicked on the next step.
                await FH.WaitForElementAsync(page, "#CertManagement > div > div.panel-header > span");

                // 2. Enter the Certificate Management dialog:
                await FH.ClickElementAsync(page, "#CertManagement > div > div.panel-header > span");


                //3. wait a few seconds for initializing the certificate management
                await Task.Delay(1000);
                // Same six-part layout as the other branches, so a parameter with fewer parts
                // throws here too.
                var pars = parameter.Split(new char[] { '#' });

                // The first part (CN) is reused as the common name and, prefixed with "DNS:", as
                // the subject alternative name.
                konidPrefix = pars[0];



                // --- dynamically delete certificate ---

                var certFound = await FH.FindTDAsync(page, certname);
                // Deletion runs only when an entry with certname is reported, so a first request
                // on a device skips straight to generation.
                if (certFound)
                {
                    Globals.WriteResult("RequestCSR", "deleting old CSR ...");

                    // 1) click row
                    await FH.ClickTDContainingTextAsync(page, certname);
                    // The fixed one-second pauses give the page time to react between clicks,
                    // since the next selector is clicked without waiting on a condition.
                    await Task.Delay(1000);

                    // 2) click Delete button
                    await FH.ClickElementAsync(page, "#DeleteCert");
                    await Task.Delay(1000);

                    // 3) confirm popup button
                    await FH.ClickElementAsync(page,
                        "body > div.popup > div.popup-buttonrow > button.squared.popup-button.popup2.popup-2");

                    // 4) click required button after deletion
                    await FH.WaitForElementAsync(page,
                        "button[data-popupcontent=GenerateNewCertificate]");
                }

                // --- generate new CSR ---

                Globals.WriteResult("RequestCSR", "requesting CSR ...");

                // Reached both after a deletion and on a fresh device; in the deletion case the
                // preceding wait ensured this button is present.
                await FH.ClickElementAsync(page, "button[data-popupcontent=GenerateNewCertificate]");
                await Task.Delay(1000);

                // Fill CRS input fields
                await FH.SetElementValueAsync(page, "#setting_CERT_FRIENDLY_NAME", certname);
                // Country, state and city come from parts 1, 2 and 3, organisation and unit from
                // parts 4 and 5, matching the order used by the other branches.
                await FH.SetElementValueAsync(page, "#setting_CERT_COMMON_NAME", konidPrefix);
                await FH.SetElementValueAsync(page, "#setting_CERT_ORG_NAME", pars[4]);
                await FH.SetElementValueAsync(page, "#setting_CERT_UNIT_NAME", pars[5]);
                await FH.SetElementValueAsync(page, "#setting_CERT_COUNTRY_REGION", pars[1]);
                await FH.SetElementValueAsync(page, "#setting_CERT_PROVINCE_NAME", pars[2]);
                await FH.SetElementValueAsync(page, "#setting_CERT_CITY_NAME", pars[3]);
                await FH.SetElementValueAsync(page, "#setting_CERT_SUBJECT_ALTERNATE_NAME", "DNS:" + konidPrefix);

                // Drops the first three characters of keyAlg, e.g. "RSA2048" becomes "2048", which
                // is written into the key length field.
                keyAlgId = keyAlg.Length >= 3 ? keyAlg.Substring(3) : "";
                await FH.SetElementValueAsync(page, "#setting_20078", keyAlgId);

                // Generate request
                await FH.ClickElementAsync(page, "body > div.popup-modal-container > div.popup-modal > div.popup-modal-content.setting-contents > div > button:nth-child(1) > span");

                // wait for csr appearance
                var certAppeared = await WaitForLexCSRAsync(page, certname, RequestTimeOutSeconds);
                // The result of the wait is not checked, so the flow continues to the download
                // even after a timeout.
                await Task.Delay(1000);

                // 7) show CSR via button
                await FH.ClickTDContainingTextAsync(page, certname);
                await Task.Delay(1000);

                // 8) download file
                string csrPath = Path.Combine(Globals.CertificateBasePath(), certFile);
                // The CSR is saved to the same path WaitForCSRAndWriteAsync writes in the other
                // branches, so callers find the file in one place.
                var downloaded = await Downloader.DownloadToFileWithPlaywrightAsync(page, "#downloadCsr", csrPath);
                return downloaded;

            }

            // -------------------------------------------------------------------------
            // Legacy Xerox Printers
            // -------------------------------------------------------------------------

            switch (sigAlg)
            {
                // The last two paths share these ids, e.g. SHA384 gives "2"; any other sigAlg
                // leaves sigAlgId as "".
                case "SHA256": sigAlgId = "1"; break;
                case "SHA384": sigAlgId = "2"; break;
                case "SHA512": sigAlgId = "3"; break;
            }

            // Unlike the first branch, keyAlg must match one of these exact strings, e.g.
            // "ECDSAP256" gives "4"; any other value leaves keyAlgId as "".
            switch (keyAlg)
            {
                case "RSA512": keyAlgId = "0"; break;
                case "RSA1024": keyAlgId = "1"; break;
                case "RSA2048": keyAlgId = "2"; break;
                case "RSA4096": keyAlgId = "3"; break;
                case "ECDSAP256": keyAlgId = "4"; break;
                case "ECDSAP384": keyAlgId = "5"; break;
                case "ECDSAP521": keyAlgId = "6"; break;
            }

            if (Globals.iRType == "LBP253")   // http/1.1 601 Bad Request w/ WS1
            {
                _ = await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/m_security_key.html");
                // check if generate/install buttons exist and if one or more certificate do exist
                var content = await FH.GetInnerHTMLAsync(page);
                // The search for an earlier CSR is case-insensitive and takes only the first
                // occurrence, so at most one old request is removed on this path.
                var pos1 = content.IndexOf("viewPropCsr", StringComparison.OrdinalIgnoreCase);
                if (pos1 > 0)
                {
                    // delete old existing CSR
                    Globals.WriteResult("RequestCSR", "deleting old CSR ...");
                    // Moves to the first "(" after the marker, the position from which
                    // Globals.KeyIdAfter reads the key id.
                    pos1 = content.IndexOf("(", pos1);
                    if (pos1 > 0)
                    {
                        konidPrefix = Globals.KeyIdAfter(content, pos1);

                        // The deletion form is taken by its position on the page, index 4, so this
                        // step depends on the page keeping that form order.
                        var form = await FH.GetFormNameByIndexAsync(page, 4);

                        await FH.FillAndSubmitFormWithOptionsAndWaitAsync(
                            page,
                            form,
                            new Dictionary<string, string>
                            {
                                { "i0008", konidPrefix }
                            },
                            selectValues: null,
                            scopeSelector: null,
                            clickAndWaitNav: false,
                            navTimeoutMs: 3000,
                            failSilently: true
                        );

                        // Waiting here keeps the following navigation from interrupting the
                        // deletion submit.
                        await FH.WaitForPageReadyAsync(page);
                        konidPrefix = null;
                    }
                }

                // request CSR
                Globals.WriteResult("RequestCSR", "requesting CSR ...");
                _ = await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/m_sec_generate_csr.html");
                await FH.WaitForPageReadyAsync(page);

                // These three ids are exactly the ECDSAP choices from the switch above, so the
                // checkbox is set only for elliptic-curve keys.
                if (keyAlgId == "4" || keyAlgId == "5" || keyAlgId == "6")
                {
                    await FH.SetCheckboxValueAsync(page, "#i2015B", true);            // suppress message ()"Long processing"
                }

                var pars = parameter.Split(new char[] { '#' });
                // The country part, pars[1], is not sent on this path; state, locality,
                // organisation, unit and CN take parts 2 to 5 and 0.
                await FH.FillAndSubmitFormWithOptionsAndWaitAsync(page,
                    "mSecGenerateCsr",
                    new Dictionary<string, string>
                    {
                        { "i2110", sigAlgId },
                        { "i2011", keyAlgId },
                        { "i2002", certname },
                        { "i2052", pars[2] },
                        { "i2062", pars[3] },
                        { "i2072", pars[4] },
                        { "i2082", pars[5] },
                        { "i2092", pars[0] },
                    },
                    selectValues: null,
                    scopeSelector: null,
                    clickAndWaitNav: false,
                    navTimeoutMs: 15000,
                    failSilently: true
                );

                // The page must settle before WaitForCSRAndWriteAsync starts reading the text area
                // at the end of the method.
                await FH.WaitForPageReadyAsync(page);

            }
            else
            {
                // older legacy Xerox printers

                _ = await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/keymanage.cgi");

                // step 1: check if certificates present, delete older one
                var content = await FH.GetInnerHTMLAsync(page);
                // Only the first marker is handled, and no loop follows, so a second old request
                // would remain on this path.
                var pos1 = content.IndexOf(",128,", StringComparison.OrdinalIgnoreCase);
                if (pos1 > 0)
                {
                    Globals.WriteResult("RequestCSR", "deleting old CSR ...");
                    // Searches backward from the marker so the id comes from the disp_KeyInfo call
                    // that encloses it.
                    var pos2 = content.LastIndexOf("disp_KeyInfo", pos1, StringComparison.OrdinalIgnoreCase);
                    if (pos2 > 0)
                    {
                        // Takes the text between "disp_KeyInfo(" and the next comma, i.e. the
                        // first argument of that call, as the key id.
                        konidPrefix = Globals.GetStringBetween(content.Substring(pos2, pos1 - pos2), "disp_KeyInfo(", ",");
                        _ = await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/keymanage.cgi?Action=GO_KEY_KEYDEL&KeyID=" + konidPrefix);
                        await FH.WaitForTextInInnerHtmlAsync(page, "disp_KeyInfo(");
                    }
                }

                // A fixed pause after the deletion step, which also runs when nothing was deleted.
                await Task.Delay(1000);

                // put request

                Globals.WriteResult("RequestCSR", "requesting CSR ...");
                // KeyID=0 asks for a new key, and KeyAlg and KeyLength_ECDSA are fixed at 0 while
                // KeyLength carries the id chosen by the switch above.
                string paramString = "Action=SET_NEWKEY&KeyID=0&CertPublish=1&KeyName=$CERTNAME$&SignatureAlgorithm=$SIGALG$&KeyAlg=0&KeyLength=$KEYALG$&KeyLength_ECDSA=0&CertCountry=$C$&CertState=$S$&CertLocation=$L$&CertOrg=$O$&CertOrgUnit=$OU$&CertShareName=$CN$";
                paramString = paramString.Replace("$SIGALG$", sigAlgId);
                paramString = paramString.Replace("$KEYALG$", keyAlgId);
                paramString = paramString.Replace("$CERTNAME$", Uri.EscapeDataString(certname));
                var pars = parameter.Split(new char[] { '#' });
                paramString = paramString.Replace("$CN$", Uri.EscapeDataString(pars[0]));
                paramString = paramString.Replace("$C$", Uri.EscapeDataString(pars[1]));
                paramString = paramString.Replace("$S$", Uri.EscapeDataString(pars[2]));
                paramString = paramString.Replace("$L$", Uri.EscapeDataString(pars[3]));
                paramString = paramString.Replace("$O$", Uri.EscapeDataString(pars[4]));
                paramString = paramString.Replace("$OU$", Uri.EscapeDataString(pars[5]));
                // The request is sent as a GET with the escaped subject fields in the query
                // string, as in the first branch.
                _ = await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/keymanageCsrGen.cgi?" + paramString);
                await FH.WaitForPageReadyAsync(page);
            }

            // Both remaining paths share this wait, so their success depends only on a complete
            // PEM block showing up before the timeout.
            return await WaitForCSRAndWriteAsync(page, certFile, RequestTimeOutSeconds);
        }


        /// <summary>
        /// Returns true only after a file is written; a timeout or any exception, including a
        /// failed write, yields false.
        /// </summary>
        private static async Task<bool> WaitForCSRAndWriteAsync(
            IPage page,
            string certFile,
            int requestTimeOutSeconds)
        {
            try
            {
                // The deadline is wall-clock based, e.g. 60 seconds allows about 1200 polls of 50
                // ms, minus the time each read takes.
                DateTime endTime = DateTime.Now.AddSeconds(requestTimeOutSeconds);

                while (DateTime.Now <= endTime)
                {
                    string content = await FH.GetFirstTextAreaValueAsync(page);

                    // The END marker is checked first, so a request still being filled in is
                    // skipped until it is complete.
                    if (!string.IsNullOrEmpty(content) &&
                        content.Contains("-----END CERTIFICATE REQUEST-----"))
                    {
                        int start = content.IndexOf(
                            "-----BEGIN CERTIFICATE REQUEST-----",
                            StringComparison.OrdinalIgnoreCase);

                        if (start >= 0)
                        {
                            // END is searched from the BEGIN position, so an END marker that
                            // appears before BEGIN is ignored.
                            int end = content.IndexOf(
                                "-----END CERTIFICATE REQUEST-----",
                                start,
                                StringComparison.OrdinalIgnoreCase);

                            if (end > start)
                            {
                                // finish includes the full END marker, so the saved text runs from
                                // BEGIN through END with any surrounding text in the text area
                                // dropped.
                                int finish = end + "-----END CERTIFICATE REQUEST-----".Length;

                                string csr = content.Substring(start, finish - start);

                                // WriteAllText replaces an existing file with the same name rather
                                // than adding to it.
                                File.WriteAllText(
                                    Path.Combine(Globals.CertificateBasePath(), certFile),
                                    csr);

                                return true;
                            }
                        }
                    }

                    // A short pause keeps the loop from reading the page without a break while the
                    // device builds the request.
                    await Task.Delay(50);
                }

                // timeout
                return false;
            }
            catch
            {
                return false;
            }
        }

        // waiting for appearance on printer UI
        private static async Task<bool> WaitForLexCSRAsync(
            IPage page,
            string certName,
            int requestTimeOutSeconds)
        {
            try
            {
                var endTime = DateTime.Now.AddSeconds(requestTimeOutSeconds);

                // The lookup runs before the deadline check, so at least one attempt is made even
                // when the timeout is 0.
                while (!await FH.FindTDAsync(page, certName))
                {
                    if (DateTime.Now > endTime)
                        return false;

                    // Polls every 10 ms; any exception from the lookup ends the wait with false
                    // instead of rethrowing.
                    await Task.Delay(10);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        private static async Task<string> BuildCookieHeaderAsync(IPage page, string baseUrl)
        {
            try
            {
                // Rückgabetyp: IReadOnlyList<BrowserContextCookiesResult>
                var cookies = await page.Context.CookiesAsync(new[] { baseUrl });

                if (cookies == null || cookies.Count == 0)
                    return string.Empty;

                // Produces name=value pairs separated by "; ", e.g. cookies a=1 and b=2 give "a=1;
                // b=2"; no cookies or any failure give an empty string.
                return string.Join("; ", cookies
                    .Select(c => $"{c.Name}={c.Value}"));
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
