/*
 * Reads which device certificates are bound to TLS and to IEEE 802.1X, by driving a device's web
 * UI through a Playwright page. The scraping path is chosen by Globals.iRType: Lexmark, LBP253,
 * iR-ADV, or any other value for a keymanage.cgi list. Each path lists certificates, opens detail
 * views, and fills name, serial, start date, end date and issuer for both slots. A later match
 * overwrites an earlier one. The helper methods cut values out of raw HTML and script text and
 * normalize dates to YYYY-MM-DD.
 */
using Microsoft.Playwright;
using System;
using System.Threading.Tasks;

namespace WS2
{
    internal class _GetActiveCertificates
    {
        /// <summary>
        /// Returns
        /// "TLS:name#serial#start#end#issuer|802.1X:name#serial#start#end#issuer|deviceType|serialNumber|loginMethod".
        /// The page is left wherever the last navigation put it.
        /// </summary>
        public static async Task<string> GetActiveCertificates(IPage page)
        {
            string certNameTLS = "";
            string certSerialTLS = "";
            string certEndDateTLS = "";
            string certStartDateTLS = "";
            string certIssuerTLS = "";

            string certName802 = "";
            string certSerial802 = "";
            string certEndDate802 = "";
            string certStartDate802 = "";
            string certIssuer802 = "";

            Globals.WriteResult("GetActiveCertificates", "reading certificate list ...");

            string DeviceType = "";
            // The title is read before any branch navigates, so it comes from the page the caller
            // left open.
            DeviceType = await GetDeviceTypeAsync(page);

            if (Globals.iRType == "Lexmark")
            {
                if (DeviceType == "")
                {
                    DeviceType = "Lexmark";
                }

                // The network settings page holds the names selected for HTTPS and 802.1X; the
                // security page visited next holds the certificate table.
                await FH.ClickElementAsync(page, "#Settings-Network-link > a > span", 5000);
                await FH.WaitForElementAsync(page, "#\\38 021x > div > div.panel-header > span", 10000);

                var html = await FH.GetHTMLAsync(page);

                // An empty selection is treated as the certificate named "default", so that row is
                // still matched in the table.
                certNameTLS = Globals.GetLexmarkSelectedOption(html, "setting_CERT_IP_HTTPS_SELDEVCERT");
                if (certNameTLS == "")
                {
                    certNameTLS = "default";
                }

                certName802 = Globals.GetLexmarkSelectedOption(html, "setting_SEC_8021X_SELECTED_DEVCERT");
                if (certName802 == "")
                {
                    certName802 = "default";
                }

                await FH.ClickElementAsync(page, "#Settings-Security-link > a > span", 5000);
                await FH.WaitForElementAsync(page, "#ManageCATable > div > div.tableButtonRow > span:nth-child(1) > button > span", 15000);

                html = await FH.GetHTMLAsync(page);
                // Cells come back joined by '|'. Each table row is taken as 8 cells: name at i,
                // issuer CN at i+2, start at i+3, end at i+4.
                string[] SplitVar = HTMLTableToArray(html, "DeviceCertificatesTable", "</table>").Split('|');

                // CertCounter is the 1-based row number used in the nth-child selector. For
                // example, cells 8 to 15 give CertCounter 2, which selects tr:nth-child(2).
                int CertCounter = 0;
                int i = 0;
                while (i <= SplitVar.Length - 1)
                {
                    CertCounter += 1;

                    // Both checks are independent. When TLS and 802.1X use the same certificate,
                    // the row is opened twice and both slots are filled.
                    if (SplitVar[i] == certNameTLS)
                    {
                        certIssuerTLS = "CN=" + SplitVar[i + 2];
                        certStartDateTLS = ConvertLexDateToIntDate(SplitVar[i + 3]);
                        certEndDateTLS = ConvertLexDateToIntDate(SplitVar[i + 4]);

                        // Clicking the row's second cell shows the detail panel; its HTML supplies
                        // the serial number.
                        await FH.ClickElementAsync(page, "#DeviceCertificatesTable > div > div.tableHolder > table > tbody > tr:nth-child(" + CertCounter + ") > td:nth-child(2)");
                        await FH.WaitForElementAsync(page, "#downloadCert > span", 5000);

                        html = await FH.GetHTMLAsync(page);
                        certSerialTLS = ExtractLexmarkSerialNumber(html);
                    }

                    if (SplitVar[i] == certName802)
                    {
                        certIssuer802 = "CN=" + SplitVar[i + 2];
                        certStartDate802 = ConvertLexDateToIntDate(SplitVar[i + 3]);
                        certEndDate802 = ConvertLexDateToIntDate(SplitVar[i + 4]);

                        await FH.ClickElementAsync(page, "#DeviceCertificatesTable > div > div.tableHolder > table > tbody > tr:nth-child(" + CertCounter + ") > td:nth-child(2)");
                        await FH.WaitForElementAsync(page, "#downloadCert > span", 5000);

                        html = await FH.GetHTMLAsync(page);
                        certSerial802 = ExtractLexmarkSerialNumber(html);
                    }

                    i += 8;
                }
            }
            else if (Globals.iRType == "LBP253")
            {
                // Each "viewProp(" occurrence on this page starts one certificate entry.
                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/m_security_key.html");

                string html = await FH.GetInnerHTMLAsync(page);

                // CertCounter is a character offset into html here, not a count.
                int CertCounter = html.IndexOf("viewProp(", StringComparison.OrdinalIgnoreCase);
                string CertTypeString = "";
                int i = 0;
                while (CertCounter >= 0)
                {
                    int Pos2 = html.IndexOf("viewProp(", CertCounter + 1, StringComparison.OrdinalIgnoreCase);
                    // The last entry has no following marker, so its row runs to the end of the
                    // page.
                    int RowEnd = Pos2 > CertCounter ? Pos2 : html.Length;
                    if (RowEnd > CertCounter)
                    {
                        string row = html.Substring(CertCounter, RowEnd - CertCounter);
                        row = row.Replace("<br>", "").Replace("<BR>", "");

                        i = 0;
                        // The number inside the first parentheses is the entry's index. A failed
                        // parse leaves 0. The index is submitted below as form field i0004 to open
                        // that entry's properties.
                        int.TryParse(Globals.GetStringBetween(row, "(", ")", 1), out i);
                        // The bracketed cell text, such as the usage list, decides below which
                        // slots this entry fills.
                        CertTypeString = Globals.GetStringBetween(row, "<td>[", "]</td>", 1);
                    }

                    string formName = await FH.GetFormNameByIndexAsync(page, 1);

                    await FH.FillAndSubmitFormWithOptionsAndWaitAsync(
                        page,
                        formName,
                        new System.Collections.Generic.Dictionary<string, string> { { "i0004", i.ToString() } }
                    );

                    await FH.StabilizePageAsync(page);

                    string Html2 = await FH.GetInnerHTMLAsync(page);

                    // A type containing SSL or TLS fills the TLS slot. A type containing IEEE
                    // 802.1X fills the 802.1X slot. Both can apply to one entry.
                    if (CertTypeString.IndexOf("SSL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        CertTypeString.IndexOf("TLS", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // The name comes from the list page html captured before the loop, not
                        // from the property page.
                        certNameTLS = Globals.GetStringBetween(html, ">", "<", CertCounter + 1);

                        // Property cells: 1 is the serial, 4 the start date, 5 the end date. The
                        // issuer is cell 6 on NCA40 and cell 3 otherwise. Length checks leave a
                        // field empty when the table is shorter.
                        var SplitVar = HTMLTableToArray(Html2, "PropertyListComponent", "</table>").Split('|');

                        certSerialTLS = SplitVar.Length > 1 ? SplitVar[1] : "";
                        certStartDateTLS = SplitVar.Length > 4 ? ConvertLBPDateToIntDate(SplitVar[4]) : "";
                        certEndDateTLS = SplitVar.Length > 5 ? ConvertLBPDateToIntDate(SplitVar[5]) : "";

                        if (Globals.SelnevelPlatform == "NCA40")
                        {
                            certIssuerTLS = SplitVar.Length > 6 ? SplitVar[6] : "";
                        }
                        else
                        {
                            certIssuerTLS = SplitVar.Length > 3 ? SplitVar[3] : "";
                        }
                    }

                    if (CertTypeString.IndexOf("IEEE 802.1X", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        certName802 = Globals.GetStringBetween(html, ">", "<", CertCounter + 1);

                        var SplitVar = HTMLTableToArray(Html2, "PropertyListComponent", "</table>").Split('|');

                        certSerial802 = SplitVar.Length > 1 ? SplitVar[1] : "";
                        certStartDate802 = SplitVar.Length > 4 ? ConvertLBPDateToIntDate(SplitVar[4]) : "";
                        certEndDate802 = SplitVar.Length > 5 ? ConvertLBPDateToIntDate(SplitVar[5]) : "";

                        if (Globals.SelnevelPlatform == "NCA40")
                        {
                            certIssuer802 = SplitVar.Length > 6 ? SplitVar[6] : "";
                        }
                        else
                        {
                            certIssuer802 = SplitVar.Length > 3 ? SplitVar[3] : "";
                        }
                    }

                    // Returning to the list lets the next iteration submit the list form again.
                    // Offsets still refer to the html read once before the loop.
                    await GoBackIfPossibleAsync(page);

                    // The loop ends after the last marker, because Pos2 is -1 when no later
                    // "viewProp(" exists.
                    CertCounter = Pos2 >= 0 ? Pos2 : -1;
                }
            }
            else if (Globals.iRType == "iR-ADV")
            {
                Logger.Log(Globals.HTTPCall);

                // The key list is requested with Dummy taken from Globals.GetDummy() in the query
                // string.
                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cdkeycert.cgi?Flag=KeyList_Data&PageFlag=c_keyls.tpl&Dummy=" + Globals.GetDummy());

                string CertTypeString = await FH.GetHTMLAsync(page);

                // The search uses the backslash-escaped form of the call as it appears in the page
                // source.
                int i = CertTypeString.IndexOf("javascript:CertificateClick(\\", StringComparison.OrdinalIgnoreCase);
                while (i >= 0)
                {
                    int certNameStart = CertTypeString.IndexOf(">", i, StringComparison.OrdinalIgnoreCase);
                    if (certNameStart > i)
                    {
                        // certAttributes is the text from the marker up to just before the next
                        // '>'. With backslashes removed, it becomes the navigation target for the
                        // detail view.
                        string certAttributes = CertTypeString.Substring(i, certNameStart - i - 1);

                        // Argument 2 is the text used to find the display name; argument 3 is a
                        // usage bitmask.
                        string certAttribute1 = ExtractCertClickArgument(certAttributes, 2);

                        int certType = 0;
                        int.TryParse(ExtractCertClickArgument(certAttributes, 3), out certType);

                        // When argument 3 is missing or not numeric, the mask is read from the
                        // Draw_UseApp(...) call that follows the marker.
                        if (certType == 0)
                        {
                            int DrawPos = CertTypeString.IndexOf("Draw_UseApp", i, StringComparison.OrdinalIgnoreCase);
                            if (DrawPos > i)
                            {
                                int.TryParse(Globals.GetStringBetween(CertTypeString, "(", ")", DrawPos), out certType);
                            }
                        }

                        // Bit 1 marks TLS and bit 16 marks 802.1X. For example, mask 17 fills both
                        // slots, mask 16 fills only 802.1X, and mask 2 skips the entry.
                        if ((certType & 1) == 1 || (certType & 16) == 16)
                        {
                            // The display name is the text between the '>' and '<' that follow the
                            // first occurrence of argument 2 after the link.
                            int namePos = CertTypeString.IndexOf(certAttribute1, certNameStart, StringComparison.OrdinalIgnoreCase);
                            if (namePos > 0)
                            {
                                i = CertTypeString.IndexOf(">", namePos, StringComparison.OrdinalIgnoreCase);
                                if (i > 0)
                                {
                                    certNameStart = CertTypeString.IndexOf("<", i, StringComparison.OrdinalIgnoreCase);
                                    if (certNameStart > i)
                                    {
                                        string certName = CertTypeString.Substring(i + 1, certNameStart - i - 1);

                                        certAttributes = certAttributes.Replace("\\", "");

                                        // Waits up to 30000 ms for the detail page's input field
                                        // before reading it.
                                        await FH.NavigateAndWaitAsync(
                                            page,
                                            certAttributes,
                                            30000,
                                            "#contents > div.ContentOperation > fieldset > input"
                                        );

                                        string Html2 = await FH.GetHTMLAsync(page);

                                        if ((certType & 1) == 1)
                                        {
                                            certNameTLS = certName;
                                            certSerialTLS = ExtractCertSerialNumber(Html2);
                                            certEndDateTLS = ExtractCertEndDate(Html2);
                                            certStartDateTLS = ExtractCertStartDate(Html2);
                                            certIssuerTLS = ExtractCertIssuer(Html2);
                                        }

                                        if ((certType & 16) == 16)
                                        {
                                            certName802 = certName;
                                            certSerial802 = ExtractCertSerialNumber(Html2);
                                            certEndDate802 = ExtractCertEndDate(Html2);
                                            certStartDate802 = ExtractCertStartDate(Html2);
                                            certIssuer802 = ExtractCertIssuer(Html2);
                                        }

                                        await GoBackIfPossibleAsync(page);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // For skipped entries, i first moves to the next unescaped
                            // CertificateClick occurrence before the shared advance below.
                            i = CertTypeString.IndexOf("javascript:CertificateClick", i + 1, StringComparison.OrdinalIgnoreCase);
                        }
                    }

                    // After each entry, i moves past the next unescaped occurrence and then to the
                    // next escaped marker. The loop ends when no escaped marker is found.
                    i = CertTypeString.IndexOf("javascript:CertificateClick", i + 1, StringComparison.OrdinalIgnoreCase);
                    i = CertTypeString.IndexOf("javascript:CertificateClick(\\", i + 1, StringComparison.OrdinalIgnoreCase);

                    // Yields between entries so other queued continuations can run.
                    await Task.Yield();
                }
            }
            else
            {
                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/keymanage.cgi");

                string CertTypeString = await FH.GetInnerHTMLAsync(page);

                int i = CertTypeString.IndexOf(">disp_KeyInfo", StringComparison.OrdinalIgnoreCase);
                while (i >= 0)
                {
                    // Arguments inside disp_KeyInfo(...) split on commas: 0 is the key name passed
                    // to load_certdetail, 1 is the display name, and 2 is the usage bitmask.
                    string L2 = Globals.GetStringBetween(CertTypeString, "(", ")", i + 1);
                    var SplitVar = L2.Split(',');

                    string certName = SplitVar.Length > 0 ? SplitVar[0] : "";
                    string jsCall = "javascript:load_certdetail('" + certName + "')";

                    await FH.ExecuteLocalJSAsync(page, jsCall);
                    await FH.StabilizePageAsync(page);

                    var html = await FH.GetHTMLAsync(page);
                    // The detail table is read before the mask check, so it is fetched even for
                    // entries that fill neither slot.
                    var SplitVar2 = HTMLTableToArray(html, "PropertyListComponent", "</table>").Split('|');

                    if (SplitVar.Length > 2)
                    {
                        int certType = 0;
                        int.TryParse(SplitVar[2], out certType);

                        // Same bit meanings as the iR-ADV path: bit 1 for TLS, bit 16 for 802.1X.
                        if ((certType & 1) == 1)
                        {
                            certNameTLS = SplitVar[1].Replace("&nbsp;", " ").Replace("'", "");
                            certIssuerTLS = SplitVar2.Length > 6 ? SplitVar2[6].Trim() : "";
                            // Detail cells hold markup; ExtractLBP312Date keeps only the text
                            // after the last '>'. It is used this way for the serial and
                            // issuer-free fields as well as the dates.
                            certSerialTLS = SplitVar2.Length > 1 ? ExtractLBP312Date(SplitVar2[1]) : "";
                            certStartDateTLS = SplitVar2.Length > 4 ? ConvertLBPDateToIntDate(ExtractLBP312Date(SplitVar2[4])) : "";
                            certEndDateTLS = SplitVar2.Length > 5 ? ConvertLBPDateToIntDate(ExtractLBP312Date(SplitVar2[5])) : "";
                        }

                        if ((certType & 16) == 16)
                        {
                            certName802 = SplitVar[1].Replace("&nbsp;", " ").Replace("'", "");
                            certIssuer802 = SplitVar2.Length > 6 ? SplitVar2[6].Trim() : "";
                            certSerial802 = SplitVar2.Length > 1 ? ExtractLBP312Date(SplitVar2[1]) : "";
                            certStartDate802 = SplitVar2.Length > 4 ? ConvertLBPDateToIntDate(ExtractLBP312Date(SplitVar2[4])) : "";
                            certEndDate802 = SplitVar2.Length > 5 ? ConvertLBPDateToIntDate(ExtractLBP312Date(SplitVar2[5])) : "";
                        }
                    }

                    await GoBackIfPossibleAsync(page);

                    // Searching continues in the list HTML read before the loop, not in the page
                    // shown after going back.
                    i = CertTypeString.IndexOf(">disp_KeyInfo", i + 1, StringComparison.OrdinalIgnoreCase);
                }
            }

            // Empty names become "-", so both name fields are non-empty. The other fields can stay
            // empty.
            if (certNameTLS == "")
            {
                certNameTLS = "-";
            }

            if (certName802 == "")
            {
                certName802 = "-";
            }

            string ReturnValue = "TLS:" + certNameTLS + "#" + certSerialTLS + "#" +
                                 certStartDateTLS + "#" + certEndDateTLS + "#" +
                                 certIssuerTLS + "|802.1X:" + certName802 + "#" +
                                 certSerial802 + "#" + certStartDate802 + "#" +
                                 certEndDate802 + "#" + certIssuer802;

            // Line breaks picked up from scraped HTML are removed so the result stays on one line.
            ReturnValue = ReturnValue.Replace("\r", "").Replace("\n", "");

            // Empty values still add their '|' separator, so the result always has five
            // '|'-separated parts.
            if (DeviceType != "")
            {
                ReturnValue = ReturnValue + "|" + DeviceType;
            }
            else
            {
                ReturnValue += "|";
            }

            // A null or empty serial number gives an empty field.
            if (Globals.SerialNumber != "" && Globals.SerialNumber != null)
            {
                ReturnValue = ReturnValue + "|" + Globals.SerialNumber;
            }
            else
            {
                ReturnValue += "|";
            }

            ReturnValue = ReturnValue + "|" + Globals.LoginMethod.ToString();

            return ReturnValue;
        }

        /// <summary>
        /// Steps back in the browser history and waits for load. A null response skips the
        /// readiness wait. Any exception is swallowed, so callers carry on from whatever page is
        /// current.
        /// </summary>
        private static async Task GoBackIfPossibleAsync(IPage page)
        {
            try
            {
                var response = await page.GoBackAsync(new PageGoBackOptions
                {
                    WaitUntil = WaitUntilState.Load
                });

                if (response != null)
                {
                    await FH.WaitForPageReadyAsync(page, 15000);
                }
            }
            catch
            {
                // ignore go-back errors
            }
        }

        /// <summary>
        /// Takes the text in the first parentheses, strips backslashes and single quotes, splits on
        /// commas and returns the trimmed 1-based argument. For example,
        /// CertificateClick(\'a\',\'Key1\',\'17\') with argNo 2 gives "Key1". Missing parentheses
        /// or an out-of-range argNo give "".
        /// </summary>
        public static string ExtractCertClickArgument(string certClickArgument, int argNo)
        {
            int Pos1 = certClickArgument.IndexOf("(");
            if (Pos1 >= 0)
            {
                int Pos2 = certClickArgument.IndexOf(")", Pos1 + 1);
                if (Pos2 > Pos1)
                {
                    string[] Args = certClickArgument.Substring(Pos1 + 1, Pos2 - Pos1 - 1).Replace("\\", "").Replace("'", "").Split(',');
                    if ((argNo - 1) >= 0 && (argNo - 1) < Args.Length)
                    {
                        return Args[argNo - 1].Trim();
                    }
                }
            }
            return "";
        }

        // Converts a date in the format YYYYMMDD to "YYYY-MM-DD"
        public static string ExtractCertEndDate(string htm)
        {
            int i = htm.IndexOf("DFormatAfter", StringComparison.OrdinalIgnoreCase);
            if (i >= 0)
            {
                i = htm.IndexOf("(", i);
                if (i >= 0)
                {
                    // At most 9 characters after the '(' are read, so a quoted 8-digit date fits.
                    // For example, ("20340115") becomes "20340115 after trimming, 20340115 once
                    // quotes are stripped, and then "2034-01-15".
                    string dateStr = htm.Substring(i + 1, Math.Min(9, htm.Length - i - 1)).Trim();
                    dateStr = dateStr.Replace("\"", ""); // remove quotes if present
                    // Values that do not start with "20" get it prefixed, and the result is cut to
                    // 8 characters before formatting.
                    if (!dateStr.StartsWith("20"))
                        dateStr = "20" + dateStr;
                    dateStr = dateStr.Substring(0, Math.Min(8, dateStr.Length));
                    return dateStr.Substring(0, 4) + "-" + dateStr.Substring(4, 2) + "-" + dateStr.Substring(6, 2);
                }
            }
            return "";
        }

        // Converts a date in the format YYYYMMDD to "YYYY-MM-DD"
        public static string ExtractCertStartDate(string htm)
        {
            // Same parsing as ExtractCertEndDate, anchored on DFormatBefore.
            int i = htm.IndexOf("DFormatBefore", StringComparison.OrdinalIgnoreCase);
            if (i >= 0)
            {
                i = htm.IndexOf("(", i);
                if (i >= 0)
                {
                    string dateStr = htm.Substring(i + 1, Math.Min(9, htm.Length - i - 1)).Trim();
                    dateStr = dateStr.Replace("\"", ""); // remove quotes if present
                    if (!dateStr.StartsWith("20"))
                        dateStr = "20" + dateStr;
                    dateStr = dateStr.Substring(0, Math.Min(8, dateStr.Length));
                    return dateStr.Substring(0, 4) + "-" + dateStr.Substring(4, 2) + "-" + dateStr.Substring(6, 2);
                }
            }
            return "";
        }

        /// <summary>
        /// Returns the text inside the parentheses of the first document.writeln(" call after
        /// Draw_DateMsgAfter();, with double quotes removed and trimmed. The value ends at the
        /// first ')'.
        /// </summary>
        public static string ExtractCertIssuer(string htm)
        {
            int i = htm.IndexOf("Draw_DateMsgAfter();", StringComparison.OrdinalIgnoreCase);
            if (i >= 0)
            {
                i = htm.IndexOf("document.writeln(\"", i, StringComparison.OrdinalIgnoreCase);
                if (i >= 0)
                {
                    int start = htm.IndexOf("(", i);
                    int end = htm.IndexOf(")", start + 1);
                    if (start >= 0 && end > start)
                    {
                        return htm.Substring(start + 1, end - start - 1).Replace("\"", "").Trim();
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Same extraction as ExtractCertIssuer, anchored on Draw_VersionMsg instead.
        /// </summary>
        public static string ExtractCertSerialNumber(string htm)
        {
            int i = htm.IndexOf("Draw_VersionMsg", StringComparison.OrdinalIgnoreCase);
            if (i >= 0)
            {
                i = htm.IndexOf("document.writeln(\"", i, StringComparison.OrdinalIgnoreCase);
                if (i >= 0)
                {
                    int start = htm.IndexOf("(", i);
                    int end = htm.IndexOf(")", start + 1);
                    if (start >= 0 && end > start)
                    {
                        return htm.Substring(start + 1, end - start - 1).Replace("\"", "").Trim();
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Replaces &amp;nbsp; with spaces, then cuts the HTML from the first StartWith to the
        /// first EndWith after it, matching case-insensitively. Each cell text is joined with '|',
        /// for example &lt;td&gt;a&lt;/td&gt;&lt;td&gt;b&lt;/td&gt; gives "a|b". Only cells opened
        /// by a bare &lt;td&gt; are found. No match gives "".
        /// </summary>
        public static string HTMLTableToArray(string HTM, string StartWith, string EndWith)
        {
            string returnval = "";

            HTM = HTM.Replace("&nbsp;", " ");

            int start1 = HTM.ToLowerInvariant().IndexOf(StartWith.ToLowerInvariant());

            if (start1 >= 0)
            {
                int end1 = HTM.ToLowerInvariant().IndexOf(EndWith.ToLowerInvariant(), start1);

                if (end1 > start1)
                {
                    HTM = HTM.Substring(start1, end1 - start1);

                    int start2 = HTM.ToLowerInvariant().IndexOf("<td>");

                    while (start2 >= 0)
                    {
                        returnval = returnval + Globals.GetStringBetween(HTM, "<td>", "</td>", start2 + 1) + "|";
                        start2 = HTM.ToLowerInvariant().IndexOf("<td>", start2 + 1);
                    }
                }
            }

            if (returnval.Length > 0)
            {
                // Drops the trailing '|' added after the last cell.
                returnval = returnval.Substring(0, returnval.Length - 1);
            }

            return returnval;
        }

        public static string ConvertLexDateToIntDate(string LexDate)
        {
            try
            {
                int pos1 = LexDate.IndexOf(":");
                if (pos1 >= 0)
                {
                    // The text before the hour digits is joined to 5 characters starting 7 after
                    // the colon, which drops the time. For example, "Jan 15 10:30:00 2025 GMT"
                    // gives "Jan 15 2025 ", and that parses to 2025-01-15. Parsing uses the
                    // current culture. No colon, or any exception, gives "".
                    DateTime SaveDateTime = DateTime.Parse(
                        LexDate.Substring(0, pos1 - 2) + LexDate.Substring(pos1 + 7, 5)
                    );
                    return SaveDateTime.Year.ToString() + "-" +
                           SaveDateTime.Month.ToString("00") + "-" +
                           SaveDateTime.Day.ToString("00");
                }
            }
            catch
            {
            }

            return "";
        }


        public static string ExtractLexmarkSerialNumber(string HTM)
        {
            int showindex = HTM.IndexOf("Serial Number:", StringComparison.OrdinalIgnoreCase);

            if (showindex >= 0)
            {
                // 15 skips the 14-character label plus one following character.
                showindex += 15;
                int enterindex = HTM.IndexOf('\n', showindex);

                if (enterindex > showindex)
                {
                    // The character just before the newline is dropped as well, before trimming.
                    return HTM.Substring(showindex, enterindex - showindex - 1).Trim();
                }
            }
            return "";
        }

        /// <summary>
        /// Accepts "M/D YYYY", "YYYY M/D" or "M/D/YYYY", tried in that order, and returns
        /// YYYY-MM-DD. For example, "2/18/2028" gives "2028-02-18" and "2025 12/4" gives
        /// "2025-12-04". Blank or unmatched input gives "".
        /// </summary>
        public static string ConvertLBPDateToIntDate(string LBPDate)
        {
            if (string.IsNullOrWhiteSpace(LBPDate))
                return string.Empty;

            string raw = LBPDate.Trim();

            int day;
            int month;
            int year;

            // Handles format: month/day year
            var compactMonthDayYear = System.Text.RegularExpressions.Regex.Match(
                raw,
                @"^(\d{1,2})\s*/\s*(\d{1,2})\s+(\d{4})$"
            );

            if (compactMonthDayYear.Success)
            {
                // The regex limits each group to digits of bounded length, so these int.Parse
                // calls cannot fail.
                month = int.Parse(compactMonthDayYear.Groups[1].Value);
                day = int.Parse(compactMonthDayYear.Groups[2].Value);
                year = int.Parse(compactMonthDayYear.Groups[3].Value);
            }
            else
            {
                // Handles same-device variant: "2025 12/4"
                var compactYearMonthDay = System.Text.RegularExpressions.Regex.Match(
                    raw,
                    @"^(\d{4})\s+(\d{1,2})\s*/\s*(\d{1,2})$"
                );

                if (compactYearMonthDay.Success)
                {
                    year = int.Parse(compactYearMonthDay.Groups[1].Value);
                    month = int.Parse(compactYearMonthDay.Groups[2].Value);
                    day = int.Parse(compactYearMonthDay.Groups[3].Value);
                }
                else
                {
                    // Handles format: "2/18/2028"
                    var slashMonthDayYear = System.Text.RegularExpressions.Regex.Match(
                        raw,
                        @"^(\d{1,2})\s*/\s*(\d{1,2})\s*/\s*(\d{4})$"
                    );

                    if (!slashMonthDayYear.Success)
                        return string.Empty;

                    month = int.Parse(slashMonthDayYear.Groups[1].Value);
                    day = int.Parse(slashMonthDayYear.Groups[2].Value);
                    year = int.Parse(slashMonthDayYear.Groups[3].Value);
                }
            }

            string iso = string.Format(
                "{0}-{1:D2}-{2:D2}",
                year,
                month,
                day
            );

            DateTime parsed;
            // Rebuilding and parsing the date rejects impossible ones, such as month 2 day 30 or
            // month 13, and returns "" for them.
            if (!DateTime.TryParse(iso, out parsed))
                return string.Empty;

            return string.Format(
                "{0:D4}-{1:D2}-{2:D2}",
                year,
                month,
                day
            );
        }

        public static string ExtractLBP312Date(string TData)
        {
            // Returns the trimmed text after the last '>'. A value with no '>' at all, even plain
            // text, returns "".
            int mpos = TData.LastIndexOf(">");

            if (mpos >= 0)
            {
                return TData.Substring(mpos + 1).Trim();
            }

            return "";
        }

        public static async Task<string> GetDeviceTypeAsync(IPage page)
        {
            // Only a containment test against these names is made; the whole cleaned title text is
            // returned, not the matched name.
            string TypeList = "iR-ADV,imageFORCE,iPR,LBP,MF,i-SENSYS,iR,Lexmark";
            string[] TypeSplit = TypeList.Split(',');

            string PageTitle = await page.TitleAsync();

            // Uses the text after the last ':' in the title, or the whole title if there is none.
            // For example, "Remote UI: iR-ADV C5535" gives "iR-ADV C5535".
            int TitlePos = PageTitle.LastIndexOf(":");
            string DevStr;

            if (TitlePos >= 0)
            {
                TitlePos++;
                DevStr = PageTitle.Substring(TitlePos);
            }
            else
            {
                DevStr = PageTitle;
            }

            DevStr = DevStr.Replace("&nbsp;", "");
            DevStr = DevStr.Replace('\u00A0'.ToString(), " ");
            DevStr = DevStr.Trim();

            for (int i = 0; i <= TypeSplit.Length - 1; i++)
            {
                if (DevStr.IndexOf(TypeSplit[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return DevStr;
                }
            }

            // Titles naming none of the listed types give "", which the Lexmark path replaces with
            // "Lexmark".
            return "";
        }
    }
}
