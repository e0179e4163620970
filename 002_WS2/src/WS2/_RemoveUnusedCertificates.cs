/*
 * Deletes key/certificate entries that are not in use from a printer's web interface by driving a
 * Playwright page. The code branches on Globals.iRType. For Lexmark it reads which certificates
 * HTTPS and 802.1X have selected, then deletes every other table row except "default". For iR-ADV,
 * LBP253 and all other models it reloads a key list page, finds the next entry marker in the HTML,
 * and submits a deletion request. It re-reads the HTML after every deletion because the list
 * changes, and every branch returns true when it finishes.
 */
using Microsoft.Playwright;
using System.Threading.Tasks;

namespace WS2
{
    class _RemoveUnusedCertificates
    {
       /// <summary>
       /// Works on the printer web server reached through Globals.HTTPCall. Progress goes to
       /// Globals.WriteResult, and skipped default keys are written to Logger.
       /// </summary>
       public static async Task<bool> RemoveUnusedCertificates(Microsoft.Playwright.IPage page)

        { string c = "";
            string d = "";
            string e = "";
            int pos = 0;
            int pos2 = 0;
            // This is advanced only when a default key is skipped, so later searches start past
            // that entry instead of finding it again.
            int searchFrom = 0;
            string[] C;
            string certName;
            string certName802;

            Globals.WriteResult("RemoveUnusedCertificates", "checking for unused certificates ...");

            // Lexmark offers different webserver dialogs
            if (Globals.iRType == "Lexmark")
            {
                // The Network settings page holds the select controls that show which certificates
                // HTTPS and 802.1X are using.
                await FH.ClickElementAsync(page, "#Settings-Network-link > a > span", 5000);
                await FH.WaitForElementAsync(page, "#setting_CERT_IP_HTTPS_SELDEVCERT", 5000);

                c = await FH.GetHTMLAsync(page, 2000);

                // Get TLS certificate name
                certName = Globals.GetLexmarkSelectedOption(c, "setting_CERT_IP_HTTPS_SELDEVCERT");

                // An empty selection becomes "default", and "default" is excluded from deletion
                // anyway.
                if (certName == "")
                {
                    certName = "default";
                }
                certName802 = Globals.GetLexmarkSelectedOption(c, "setting_SEC_8021X_SELECTED_DEVCERT");
                if (certName802 == "")
                {
                    certName802 = "default";
                }
                await FH.ClickElementAsync(page, "#Settings-Security-link > a > span", 5000);
                await FH.WaitForElementAsync(page, "#DeviceCertificates", 5000);

                c = await FH.GetInnerHTMLAsync(page, 2000);

                // The table is flattened into '|'-separated cells, and only every eighth cell is
                // read as a certificate name. If C holds rows "A" and "B", then C[0] is "A" and
                // C[8] is "B".
                C = _GetActiveCertificates.HTMLTableToArray(c, "DeviceCertificatesTable", "</table>").Split('|');

                for (int i = 0; i < C.Length; i += 8)
                {
                    string t = C[i];

                    if (t != "default" && t != certName && t != certName802)
                    {
                        Globals.WriteResult("RemoveUnusedCertificates", "deleting certificate ...");
                        // Selects a cell whose text contains the name, using jQuery :contains,
                        // which is a substring match. EscapeJs keeps quotes in the name from
                        // breaking the script string.
                        await FH.ExecuteLocalJSAsync(page, "$('td:contains(\"" + EscapeJs(t) + "\")').click()");
                        // The fixed delays between row selection, the Delete button and the
                        // confirmation popup button give the UI time to react before the next
                        // click.
                        await Task.Delay(1000);
                        await FH.ExecuteLocalJSAsync(page, "$('#DeleteCert').click()");
                        await Task.Delay(1000);
                        await FH.ExecuteLocalJSAsync(page, "$('body > div.popup > div.popup-buttonrow > button.squared.popup-button.popup2.popup-2').click()");
                        await Task.Delay(2000);
                        await FH.WaitForPageReadyAsync(page, 15000);
                    }
                }
                return true;
            }

            // iR ADV offers different webserver dialogs
            if (Globals.iRType == "iR-ADV")
            {
                // Opens the key list page that the marker searches below read.
                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cdkeycert.cgi?Flag=KeyList_Data&PageFlag=c_keyls.tpl", 30000);
                await FH.WaitForPageReadyAsync(page, 15000);

                do
                {
                    c = await FH.GetHTMLAsync(page, 2000);

                    // Looks for the call-argument ending \'0\'), falling back to \'128\'). The
                    // loop repeats while the match is past index 0.
                    pos2 = c.IndexOf(@"\'0\')", searchFrom, System.StringComparison.Ordinal);

                    if (pos2 < 0)
                    {
                        // This fallback also searches from searchFrom.
                        pos2 = c.IndexOf(@"\'128\')", searchFrom, System.StringComparison.Ordinal);
                    }
                    if (pos2 > -1)
                    {
                        Globals.WriteResult("RemoveUnusedCertificates", "deleting certificate ...");

                        // Searches backwards from the marker to find the CertificateClick call
                        // that contains it.
                        pos = c.LastIndexOf("CertificateClick", pos2, System.StringComparison.OrdinalIgnoreCase);
                        if (pos > -1)
                        {
                            // Takes the arguments from one character before the call up to just
                            // before the marker, then strips quotes and backslashes from the
                            // second comma-separated field. For example,
                            // "(CertificateClick(1,\'K7\'" splits so that S[1] is \'K7\', which
                            // becomes K7.
                            string[] S = c.Substring(pos - 1, pos2 - pos).Split(',');

                            if (S.Length > 1)
                            {
                                certName802 = S[1].Replace("'", "");
                                certName802 = certName802.Replace(@"\", "");
                            }
                            else
                            {
                                certName802 = "";
                            }

                            // Prevent 8021x Default Key is used as the Identity certificate.
                            // Because "\'0\');\">Default Key" is stored after 802.1x serial number
                            // the certificate is linked to the Default Key

                            // Furthermore it is not allows to remove an explicit default key
                            // because it is active use setting.
                            int startDefaultKey = c.IndexOf(@"\'0\');"">Default Key", pos2, System.StringComparison.Ordinal);
                            // The id is treated as linked to the Default Key when it appears after
                            // the marker and before the next Default Key marker.
                            int posCert802AtDefaultKey = c.IndexOf(certName802, pos2, System.StringComparison.Ordinal);

                            if ((posCert802AtDefaultKey > pos2) && (posCert802AtDefaultKey < startDefaultKey))
                            {
                                Logger.Log("Unused Default Key is not deletable.");
                                // Moves searchFrom past this entry so the next pass finds a later
                                // key.
                                searchFrom = c.IndexOf(@"\'0\'",  startDefaultKey + 10, System.StringComparison.Ordinal) + 50; 
                            }
                            else
                            {
                                // The Token field is read from the freshly loaded page so each
                                // deletion request carries the current value.
                                d = await FH.GetFormFieldValueAsync(page, "SUBMIT_FORM", "Token");
                                e = "Flag=KeyDel_Data&PageFlag=c_keylb.tpl&FuncTypeFlag=&CoreNXAction=.%2Fcdkeycert.cgi&CoreNXFlag=KeyList_Data&CoreNXPage=c_keyls.tpl&CoreIncPartPg=c_keyls.tpl&disp=&Dummy=$DUMMY$&Token=$TOKEN$&KeyCertId=$ID$&DefaultId=128&CertFlag=0&KeyStatus=0&KeyUsage=0&StoreType=&DfltKeyId=$ID$&FuncPecId=&PreInstFlg=false&KeyNXAction=.%2Fcdkeycert.cgi&KeyNXFlag=KeyList_Data&KeyNXPage=c_keyls.tpl";

                                e = e.Replace("$DUMMY$", Globals.GetDummy());
                                e = e.Replace("$TOKEN$", d);
                                // $ID$ appears twice in the template, so the key id fills both
                                // KeyCertId and DfltKeyId.
                                e = e.Replace("$ID$", certName802);

                                // Sends the deletion as a GET request whose response is the
                                // reloaded key list.
                                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cdkeycert.cgi?" + e, 30000);
                                await FH.WaitForPageReadyAsync(page, 15000);
                            }
                        }
                    }
                }
                while (pos2 > 0);
                return true;
            }

            if (Globals.iRType == "LBP253")
            {
                // The URL wait and ready wait make sure the key page has loaded before its HTML is
                // read.
                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/m_security_key.html", 30000);
                await FH.WaitForUrlAsync(page, "m_security_key.html", 10000, 200);
                await FH.WaitForPageReadyAsync(page, 15000);

                do
                {
                    c = await FH.GetInnerHTMLAsync(page, 2000);

                    // Delete links may appear with or without a quote before keyDelete, so both
                    // spellings are tried.
                    pos = c.IndexOf(@"=keyDelete", System.StringComparison.Ordinal);
                    if(pos == -1)
                    { 
                        pos = c.IndexOf(@"=""keyDelete", System.StringComparison.Ordinal);
                    }
                    
                    if ((pos > -1))
                    {
                        pos2 = Globals.FindXInstrRev(pos, 2, c, "viewProp(");
                        // When "Default Key" appears between the preceding viewProp( and this
                        // delete link, the link belongs to the default key. The search then moves
                        // on to the next keyDelete occurrence.
                        if ((pos2 > -1) && (c.Substring(pos2, pos - pos2).IndexOf("Default Key", System.StringComparison.Ordinal) > -1)
                           ){
                            pos2 = c.IndexOf(@"=keyDelete", pos + 1, System.StringComparison.Ordinal);
                            // If no later unquoted link exists, the quoted form is searched
                            // instead, and pos becomes -1 when neither is found.
                            if (pos2 == -1)
                            {
                                pos = c.IndexOf(@"=""keyDelete", pos + 1, System.StringComparison.Ordinal);
                            }
                            else 
                            {
                                pos = pos2;    
                            } 
                        }

                    }

                    if (pos > -1)
                    {
                        Globals.WriteResult("RemoveUnusedCertificates", "deleting certificate ...");
                        // The key id is read just after the opening parenthesis that follows the
                        // delete link.
                        pos = c.IndexOf("(", pos, System.StringComparison.Ordinal);
                        if (pos > -1)
                        { 
                            string keyUsed = Globals.KeyIdAfter(c, pos);
                            // The id goes into field i0002 of form mSecurityKeyKeyDelete, and
                            // submitting that form deletes the key and reloads the page.
                            await FH.SetFormFieldValueAsync(page, "mSecurityKeyKeyDelete", "i0002", keyUsed);
                            await FH.SubmitFormAndWaitAsync(page, "mSecurityKeyKeyDelete", 15000);
                            await FH.WaitForPageReadyAsync(page, 15000);
                        }
                    }
                }
                while (pos > 0);

                return true;

            }


            // all other printers use the same keymanage.cgi dialog
            await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/keymanage.cgi", 30000);
            await FH.WaitForPageReadyAsync(page, 15000);

            do
            {
                c = await FH.GetInnerHTMLAsync(page, 2000);

                // The fallback to ",128,1)" also starts at searchFrom.
                pos2 = c.IndexOf(",0,1)", searchFrom, System.StringComparison.Ordinal);

                if (pos2 < 0)
                {
                    pos2 = c.IndexOf(",128,1)", searchFrom, System.StringComparison.Ordinal);
                }

                if (pos2 > -1)
                {
                    Globals.WriteResult("RemoveUnusedCertificates", "deleting certificate ...");

                    // Searches backwards from the marker to the disp_KeyInfo call that owns it.
                    pos = c.LastIndexOf("disp_KeyInfo", pos2, System.StringComparison.OrdinalIgnoreCase);
                    if (pos > -1)
                    {
                        // Get key number (first argument in disp_KeyInfo).
                        // The default key always has key number 1
                        certName = Globals.GetStringBetween(c.Substring(pos, pos2 - pos), "disp_KeyInfo(", ",", 1);

                        // Don't delete default Key 
                        if (certName == "1")
                        {
                            Logger.Log("Unused Default Key is not deletable.");
                            // Stepping past this marker lets the next pass reach later keys while
                            // the default key stays listed.
                            searchFrom = pos2 + 5;
                        }
                        else
                        {
                            // The delete action is a GET with the key number, and the extra delay
                            // gives the device time before the list is re-read.
                            await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/keymanage.cgi?Action=GO_KEY_KEYDEL&KeyID=" + certName, 30000);
                            await FH.WaitForPageReadyAsync(page, 15000);
                            await Task.Delay(2000);

                        }
                    }
                }

            } while (pos2 > -1);

            return true;
        }

        /// <summary>
        /// Backslashes are escaped first so that the backslashes added by later replacements are
        /// not doubled. For example, a"b becomes a\"b, and null becomes an empty string.
        /// </summary>
        private static string EscapeJs(string value)
        {
            if (value == null)
            {
                return "";
            }

            return value
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("'", "\\'")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n");
        }
    }
}
