/*
 * Installs certificates on a device's web interface through a Playwright page, picking the steps
 * by Globals.iRType. InstallCACertificate and InstallPKCS12Certificate each check that the file
 * exists, then run the variant's steps in order: clear old files from the temporary store, upload
 * by multipart POST, register the uploaded file, then clean up or verify. For one iRType value,
 * the CA path instead opens the security panel, reads the sessionKey cookie and posts straight to
 * an upload endpoint, and the PKCS12 path returns false for that value. Each step returns a bool,
 * and a false stops the chain. Every step acts on the page the step before it left loaded, so the
 * order of calls matters.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Playwright;

namespace WS2
{
    /// <summary>
    /// Holds only static members and keeps no state of its own; the shared state is the page
    /// session and the Globals values.
    /// </summary>
    internal class _InstallCertificate
    {
        /// <summary>
        /// Returns true only when the chosen upload path succeeds; any failed step ends in false.
        /// certFile is a path relative to Globals.CertificateBasePath(). For the
        /// multipart-to-webglue branch, success is judged from the upload response text; for the
        /// others, it is the result of the final temp-store cleanup after registration.
        /// </summary>
        public static async Task<bool> InstallCACertificate(IPage page, string certFile)
        {
            // check existence of certificate

            string sessionKeyCookie = "";

            // certFile is relative to Globals.CertificateBasePath(). The full path is used only
            // for the file check and upload; registration uses the shortened name of certFile.
            string fullCertPath = Path.Combine(Globals.CertificateBasePath(), certFile);
            // A missing file is logged and reported as false before any page navigation takes
            // place.
            if (!File.Exists(fullCertPath))
            {
                Logger.Log("Certificate file not found.");
                return false;
            }
            // myCertName is computed here but none of the steps below read it.
            string myCertName = Globals.CreateCertName(certFile);
            bool result = false;

            // This branch reports success straight from the upload response and has no separate
            // clean or register step.
            if (Globals.iRType == "Lexmark")
            {
                // upload stuff for lexmark
                Globals.WriteResult("InstallCACertificate", "uploading CA certificate ...");

                // The clicks open the certificate management panel. The one-second pause gives the
                // page time to set its cookies before sessionKey is read.
                await FH.ClickElementAsync(page, "#Settings-Security-link > a > span");
                await FH.WaitForElementAsync(page, "#CertManagement > div > div.panel-header > span");
                await FH.ClickElementAsync(page, "#CertManagement > div > div.panel-header > span");
                await Task.Delay(1000);

                // The sessionKey cookie value is sent back as the X-Csrf-Token header, so the
                // upload carries the same session as the browser page.
                sessionKeyCookie = await FH.GetCookieValueAsync(page, Globals.HTTPCall, "sessionKey");

                // The spec below asks the uploader for a leading CRLF and no extra two dashes on
                // the boundary delimiter, which is the reverse of the settings every other upload
                // in this file uses.
                string requestPath = "/webglue/uploadfile/UploadCASetting";
                // build upload
                var spec = new MultipartUploadSpec
                {
                    Url = new Uri(Globals.HTTPCall + requestPath),
                    BoundaryValue = "---------------------------0123456789012",
                    LeadingCrlfBeforeFirstBoundary = true,
                    PrependTwoDashesToBoundaryDelimiter = false,
                    // IMPORTANT: mimic browser headers
                    ExtraHeaders =
                        "Referer: " + Globals.HTTPCall + "/\r\n" +
                        "X-Requested-With: XMLHttpRequest\r\n" +
                        "X-Csrf-Token:" + sessionKeyCookie + "\r\n"
                };

                // file part: match browser: UPLOAD_CA_SETTING + filename + application/x-x509-ca-cert
                spec.FilePart = new FilePartSpec
                {
                    FormFieldName = "UPLOAD_CA_SETTING",
                    FilePath = fullCertPath,
                    FileNameOverride = ToShortFileName(certFile),
                    ContentType = "application/x-x509-ca-cert"
                };

                // The raw response body is kept only for the text checks on the next line.
                string myResponse = await PlaywrightMultipartUploader.UploadMultipartAsync(page, spec);

                // Success means the body holds an empty "error" value or the phrase "already
                // installed", so uploading a certificate that is already present counts as
                // success. Any other response falls through to return false at the end.
                if ((!String.IsNullOrEmpty(myResponse)  && (myResponse.Contains(@"""error"":""""")) || (myResponse.Contains("already installed"))  ))
                {
                    return true;
                }

            }
            else
            {
                // check temp cert store for old certificates                
                 Globals.WriteResult("InstallCACertificate", "checking temp CA store ...");

                // If the cleanup returns false, upload and register are skipped and the method
                // returns false.
                if (Globals.iRType == "iR-ADV")
                {
                    result = await CleanCACertADV(page);
                }
                else if (Globals.iRType == "LBP253")
                {
                    result = await _InstallCertificate.CleanCACertLBP253(page);
                }
                else
                {
                    result = await _InstallCertificate.CleanCACertLBP(page);
                }

                // upload cert

                if (result)
                {
                    // The ADV upload passes "1" as StoreType; InstallPKCS12Certificate passes "2"
                    // to the same method.
                    Globals.WriteResult("InstallCACertificate", "uploading CA certificate ...");

                    if (Globals.iRType == "iR-ADV")
                    {
                        result = await UploadCertificateADV(page, fullCertPath, "application/x-x509-ca-cert", "1");
                    }
                    else if (Globals.iRType == "LBP253")
                    {
                        result = await UploadCACertificateLBP253(page, fullCertPath);
                    }
                    else
                    {
                        result = await UploadCACertificateLBP(page, fullCertPath);
                    }
                }

                // register cert
                if (result)
                {
                    // Registration takes the shortened file name, because the device lists the
                    // uploaded file under the name that ToShortFileName produced for the upload.
                    Globals.WriteResult("InstallCACertificate", "registering CA certificate ...");

                    if (Globals.iRType == "iR-ADV")
                    {
                        result = await RegisterCACertADV(page, ToShortFileName(certFile));
                    }
                    else if (Globals.iRType == "LBP253")
                    {
                        result = await RegisterCACertLBP253(page, ToShortFileName(certFile));
                    }
                    else
                    {
                        result = await RegisterCACertLBP(page, ToShortFileName(certFile));
                    }

                    // After a successful registration the temporary store is cleared again, so the
                    // uploaded file does not linger. That cleanup's result becomes the return
                    // value.
                    if (result)
                    {
                        if (Globals.iRType == "iR-ADV")
                        {
                            result = await CleanCACertADV(page);
                        }
                        else if (Globals.iRType == "LBP253")
                        {
                            result = await CleanCACertLBP253(page);
                        }
                        else
                        {
                            result = await CleanCACertLBP(page);
                        }
                    }

                    // If registration failed, result is already false here and the second cleanup
                    // is skipped.
                    return result;
                }
            }
            // Reached when the file-check-free branches fail early: a failed cleanup or upload, or
            // an upload response in the webglue branch that matches neither success text.
            return false;

        }
        /// <summary>
        /// Installs a PKCS12 key and certificate. An existing certificate with the same generated
        /// name counts as success without any upload. Otherwise the method runs clean, upload and
        /// register, then confirms the result by checking for the name again. certPass is sent as
        /// the key password during registration.
        /// </summary>
        public static async Task<bool> InstallPKCS12Certificate(IPage page, string certFile, string certPass)
        {
            // upload certificate for SSL certificate auth
            string fullCertPath = Path.Combine(Globals.CertificateBasePath(), certFile);
            string myCertName = Globals.CreateCertName(certFile);

            if (!File.Exists(fullCertPath))
            {
                Logger.Log("Certificate file not found.");
                return false;
            }

            // Upload certificate

            bool result = false;

            // This iRType value has no PKCS12 path here and always gets false, even when the file
            // exists.
            if (Globals.iRType == "Lexmark")
            {
                return false;
            }

            
            // CheckCertificateExistence is compared with myCertName. Returning the same name is
            // read as "already installed", and any other value leads to a full install.
            Globals.WriteResult("InstallPKCS12Certificate", "checking certificate existence ...");
            //check for existing identical cert
            if (await _ActivateCertificate_PW.CheckCertificateExistence(page, myCertName) != myCertName)
            {
                // check temp cert store for old certificates
                Globals.WriteResult("InstallPKCS12Certificate", "checking temp cert store ...");

                // The PKCS12 cleanups work on the key store pages, not on the CA store pages that
                // InstallCACertificate uses.
                if (Globals.iRType == "iR-ADV")
                {
                    result = await _InstallCertificate.CleanCertADV(page);
                }
                else if (Globals.iRType == "LBP253")
                {
                    result = await _InstallCertificate.CleanCertLBP253(page);
                }
                else
                {
                    result = await _InstallCertificate.CleanCertLBP(page);
                }

                // upload cert
                if (result)
                {
                    Globals.WriteResult("InstallPKCS12Certificate", "uploading PKCS12 certificate ...");


                    // Each upload reports success only if the shortened file name then shows up in
                    // the page HTML.
                    if (Globals.iRType == "iR-ADV")
                    {
                        result = await UploadCertificateADV(page, fullCertPath, "application/x-pkcs12", "2");
                    }
                    else if (Globals.iRType == "LBP253")
                    {
                        result = await UploadCertificateLBP253(page, fullCertPath);
                    }
                    else
                    {
                        result = await UploadCertificateLBP(page, fullCertPath);
                    }

                    if (result)
                    {
                        Globals.WriteResult("InstallPKCS12Certificate", "registering PKCS12 certificate ...");

                        // The *LBP and *LBP253 registration methods also remove the temporary file
                        // afterwards. RegisterPKCS12CertADV does the same and returns false if the
                        // file is still listed.
                        if (Globals.iRType == "iR-ADV")
                        {
                            result = await RegisterPKCS12CertADV(page, ToShortFileName(certFile), myCertName, certPass);
                        }
                        else if (Globals.iRType == "LBP253")
                        {
                            result = await RegisterCertLBP253(page, ToShortFileName(certFile), myCertName, certPass);
                        }
                        else
                        {
                            result = await RegisterCertLBP(page, ToShortFileName(certFile), myCertName, certPass);
                        }

                        // Registration success alone is not enough: the certificate name must also
                        // show up in a fresh existence check.
                        if (result == true)
                        {
                            Logger.Log("verifying install ...");

                            // ensure cert has been installed
                            if (await _ActivateCertificate_PW.CheckCertificateExistence(page, myCertName) == myCertName)
                            {
                                return true;
                            }
                        }
                        // Reached when the upload succeeded but registration or the final
                        // existence check did not.
                        return false;
                    }
                }


            }
            else
            {
                // result OK. Already exists
                return true;
            }
            // Reached when the cleanup or the upload returned false.
            return false;
        }

        /// <summary>
        /// Sets a text field in spec.Fields in place, keeping its position in the list. Names match
        /// without regard to case, only the first match is changed, and the stored entry takes the
        /// casing of the name passed in. For example, with an existing ("token","a"), calling
        /// SetOrReplaceField(spec, "Token", "b") leaves a single ("Token","b").
        /// </summary>
        public static void SetOrReplaceField(MultipartUploadSpec spec, string name, string value)
        {
            // If a field with the same name exists, replace its value; else add.
            for (int i = 0; i < spec.Fields.Count; i++)
            {
                // The return after the first match means later duplicates with the same name are
                // left unchanged.
                if (string.Equals(spec.Fields[i].Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    spec.Fields[i] = (name, value);
                    return;
                }
            }
            // A new field goes on the end of the list, so it is sent after any fields that were
            // already present.
            spec.Fields.Add((name, value));
        }

        /// <summary>
        /// Reduces a path or file name to its base name plus only the last extension. For example,
        /// "dir/cdtest.01.p12" becomes "cdtest.p12" and "2.data.locE2ABt.p12" becomes "2.p12".
        /// Uploads use this for the file name they send, and callers search page HTML for the same
        /// form.
        /// </summary>
        public static string ToShortFileName(string filePathOrName)
        {
            // 1) Basename only
            string myFileName = Path.GetFileName(filePathOrName);

            // 2) Split at first dot: "cdtest" | ".01.p12"
            int firstDot = myFileName.IndexOf('.');
            // firstDot > 0 leaves names with no dot, or that start with a dot, unchanged. For
            // example, ".cert.p12" is returned as is.
            if (firstDot > 0)
            {
                string namePart = myFileName.Substring(0, firstDot);

                // Find the *last* dot that is AFTER the first dot (2.data.locE2ABt.p12 - last dot for p12).
                int lastDotAfterFirst = myFileName.LastIndexOf('.');
                // With a single dot, as in "a.p12", the last dot equals the first dot, so the name
                // is kept whole.
                if (lastDotAfterFirst > firstDot)
                {
                    string keepExtension = myFileName.Substring(lastDotAfterFirst);
                    myFileName = namePart + keepExtension;
                }
            }

            return myFileName;
        }

        /****************************** certificate installation ********************************/
        public static async Task<bool> CleanCACertADV(IPage page)
        {
            // Lists the CA files in the temporary store and deletes them one at a time until none
            // remain. It always returns true, even when an entry could not be removed.
            await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cdkeycert.cgi?Flag=CAFList_Data&PageFlag=c_crtfls.tpl&Dummy=" + Globals.GetDummy());
            await FH.WaitForPageReadyAsync(page, 15000);
            string htmTest = await FH.GetInnerHTMLAsync(page, initialDelayMs: 2000, forceRenderCheck: false);

            // Each 'file' will have a radio button with the filename in double quotes
            int iPos = htmTest.IndexOf("draw_radio(\"", System.StringComparison.OrdinalIgnoreCase);
            // iPos2 is the closing quote of the current file name; lastCert holds the name deleted
            // on the pass before.
            int iPos2 = -1;
            string lastCert = null;

            if (iPos > -1)
            {
                Logger.Log("cleaning certificates from temp store...");
            }
            // continue until there are no radio buttons left
            while (iPos > -1)
            {
                // jump ahead to get the filename. Should be 12 characters from opening pos - check for double quote
                iPos = iPos + 12;
                // draw_radio(" is 12 characters long, so after the jump iPos points at the first
                // character of the file name. The name runs up to the next double quote.
                iPos2 = htmTest.IndexOf("\"", iPos);
                if (iPos2 > iPos)
                {
                    string myCert = htmTest.Substring(iPos, iPos2 - iPos);
                    // Seeing the same name on two passes in a row means the delete did not remove
                    // it, and breaking here stops an endless loop.
                    if (myCert == lastCert)
                    {
                        break;
                    }
                    lastCert = myCert;
                    if (!string.IsNullOrEmpty(myCert))
                    {
                        // The Token is read from the current page before each delete, because
                        // every delete navigation loads a new page.
                        string myToken = await FH.GetFormFieldValueAsync(page, "SUBMIT_FORM", "Token", false);
                        string tokenString = string.IsNullOrEmpty(myToken) ? "" : ("&Token=" + myToken);
                        // delete certificate from temporary store
                        string urlParam = "FileName=#CERTFILE#&StoreType=&Flag=CAFDel_Data&PageFlag=c_crtflb.tpl&CoreNXAction=.%2Fcdkeycert.cgi&CoreNXFlag=CAFList_Data&CoreNXPage=c_crtfls.tpl&CoreIncPartPg=c_crtfls.tpl&disp=&KeyNXAction=.%2Fcdkeycert.cgi&KeyNXFlag=CAFList_Data&KeyNXPage=c_crtfls.tpl&disp=#TOKENSTRING#&Dummy=" + Globals.GetDummy();
                        // The name is URL-escaped before it goes into the query, so spaces and
                        // reserved characters in file names reach the server intact.
                        urlParam = urlParam.Replace("#CERTFILE#", System.Uri.EscapeDataString(myCert));
                        urlParam = urlParam.Replace("#TOKENSTRING#", tokenString);
                        await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cdkeycert.cgi?" + urlParam);
                        await FH.WaitForPageReadyAsync(page, 15000);

                        // after deletion, the list will refresh and we will re-check (there may be more certificates - radio buttons)

                    }
                }
                else
                {
                    // A draw_radio(" with no closing quote after it cannot give a name, so the
                    // scan stops.
                    break;
                }
                // Each pass rereads the refreshed list. The loop ends when no draw_radio("
                // entry remains on the page, or when an entry cannot be removed.
                htmTest = await FH.GetInnerHTMLAsync(page, 2000, false);
                // The search here is case-insensitive, matching the first search, so both find the
                // same marker.
                iPos = htmTest.IndexOf("draw_radio(\"", System.StringComparison.OrdinalIgnoreCase);

            }
            // The return value does not say whether any file was deleted, or whether all were.
            return true;

        }
        /// <summary>
        /// The key-store counterpart of CleanCACertADV. It opens the registry page through the
        /// page's own GoRegistryPage() script and deletes each listed file with StoreType=2 until
        /// none remain. It always returns true.
        /// </summary>
        public static async Task<bool> CleanCertADV(IPage page)
        {

            // The registry page is reached by running the page's script rather than by navigating
            // to a URL, so the page must already be one where that function is defined.
            await FH.ExecuteLocalJSAsync(page, "GoRegistryPage()");
            await FH.WaitForPageReadyAsync(page, 15000);

            string htmTest = await FH.GetInnerHTMLAsync(page, initialDelayMs: 2000, forceRenderCheck: false);

            // The first search lowercases the HTML, but the search after each delete below is
            // case-sensitive on the raw HTML.
            int iPos = htmTest.ToLower().IndexOf("draw_radio(\"");
            int iPos2 = -1;
            string lastCert = null;
            if (iPos > -1)
            {
                Logger.Log("cleaning certificates from temp store...");
            }
            // continue until there are no radio buttons left
            while (iPos > -1)
            {
                // As in CleanCACertADV, the 12 skips the draw_radio(" prefix to reach the file
                // name.
                iPos = iPos + 12;
                iPos2 = htmTest.IndexOf("\"", iPos);
                if (iPos2 > iPos)
                {
                    string myCert = htmTest.Substring(iPos, iPos2 - iPos);
                    if (myCert == lastCert)
                    {
                        break;
                    }
                    lastCert = myCert;
                    if (!string.IsNullOrEmpty(myCert))
                    {
                        string myToken = await FH.GetFormFieldValueAsync(page, "SUBMIT_FORM", "Token", false);
                        string tokenString = string.IsNullOrEmpty(myToken) ? "" : ("&Token=" + myToken);
                        string urlParam = "FileName=#CERTFILE#&StoreType=2&Flag=KeyFDel_Data&PageFlag=c_keyflb.tpl&CoreNXAction=.%2Fcdkeycert.cgi&CoreNXFlag=KeyFList_Data&CoreNXPage=c_keyflb.tpl&CoreIncPartPg=c_keyfls.tpl&disp=&KeyNXAction=.%2Fcdkeycert.cgi&KeyNXFlag=KeyFList_Data&KeyNXPage=c_keyflb.tpl&disp=#TOKENSTRING#&Dummy=" + Globals.GetDummy();
                        urlParam = urlParam.Replace("#CERTFILE#", System.Uri.EscapeDataString(myCert));
                        urlParam = urlParam.Replace("#TOKENSTRING#", tokenString);
                        await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cdkeycert.cgi?" + urlParam);
                        await FH.WaitForPageReadyAsync(page, 15000);
                    }
                }
                else
                {
                    break;
                }
                // we don't need to go back to GoRegistryPage(), because the form submission does a GoRegistryPage()
                htmTest = await FH.GetInnerHTMLAsync(page, 2000, true);
                // When this search finds nothing, the while condition ends the loop.
                iPos = htmTest.IndexOf("draw_radio(\"");
            }


            return true;
        }
        /// <summary>
        /// Clears the CA temporary store when the page shows a file entry. It ticks field i0002 in
        /// the caFileDelete form and submits it. It returns false only if that submit fails, and
        /// true when there was nothing to delete.
        /// </summary>
        public static async Task<bool> CleanCACertLBP253(IPage page)
        {

            await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/m_security_ca_regist.html");
            await FH.WaitForPageReadyAsync(page, 15000);

            // The text filedelete(1) in the rendered HTML is taken to mean a temp file is present;
            // without it nothing is submitted.
            if (((await FH.GetInnerHTMLAsync(page, 2000, true)).IndexOf("filedelete(1)") > -1))
            {
                Logger.Log("cleaning certificates from temp store...");
                // Only field i0002 is set before submitting, so this clears the single entry the
                // page offers, not a list.
                await FH.SetFormFieldValueAsync(page, "caFileDelete", "i0002", "1");
                

                // Returning the submit result lets InstallCACertificate skip the upload when the
                // delete did not go through.
                if (await FH.SubmitFormAndWaitAsync(page, "caFileDelete"))
                {
                   
                    await FH.WaitForPageReadyAsync(page, 15000);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            // No delete entry on the page counts as an already clean store.
            return true;

        }
        /// <summary>
        /// The key-store twin of CleanCACertLBP253. It uses m_security_key_regist.html and the
        /// keyFileDelete form, with the same filedelete(1) check and the same return values.
        /// </summary>
        public static async Task<bool> CleanCertLBP253(IPage page)
        {
            await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/m_security_key_regist.html");
            await FH.WaitForPageReadyAsync(page, 15000);
            if ((await FH.GetInnerHTMLAsync(page, 2000, true)).IndexOf("filedelete(1)") > -1)
            {
                Logger.Log("cleaning certificates from temp store...");

                // Only field i0002 is set before the keyFileDelete form is submitted.
                await FH.SetFormFieldValueAsync(page, "keyFileDelete", "i0002", "1");

                
                if (await FH.SubmitFormAndWaitAsync(page, "keyFileDelete"))
                {
                    
                    await FH.WaitForPageReadyAsync(page, 15000);

                    return true;
                }
                else
                {
                    return false;
                }

            }
            return true;

        }
        /// <summary>
        /// Registers an uploaded CA file by calling the page's fileRegist script with the shortened
        /// file name. Success is whether the browser then reaches m_security_ca.html within the
        /// wait.
        /// </summary>
        public static async Task<bool> RegisterCACertLBP253(IPage page, string certFile)
        {
            await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/m_security_ca_regist.html");
            await FH.WaitForPageReadyAsync(page, 15000);
            // The file name goes inside single quotes in the script text, so a name that contains
            // a quote would change the script.
            await FH.ExecuteLocalJSAsync(page, "fileRegist(1, '" + certFile + "')");
            await FH.WaitForPageReadyAsync(page, 15000);
            // The 10-second initial delay gives the registration time to finish before the URL is
            // polled every 200 ms.
            return await FH.WaitForUrlAsync(page, "m_security_ca.html", initialDelayMs: 10000, pollIntervalMs: 200);
        }
        /// <summary>
        /// Sets the key name and password for an uploaded PKCS12 file through a single GET,
        /// captures the resulting page, then deletes the temporary file. The result is whether the
        /// captured page, taken before the delete, contained certName.
        /// </summary>
        public static async Task<bool> RegisterCertLBP(IPage page, string certFile, string certName, string certPass)
        {
            // The name and password are URL-escaped, and null becomes an empty string; FileName
            // goes in as given.
            await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/keymanage.cgi?Action=SET_KEYPASSWD&FileName=" + certFile + "&KeyName=" + System.Uri.EscapeDataString(certName ?? "") + "&KeyPasswd=" + System.Uri.EscapeDataString(certPass ?? ""));
            await FH.WaitUntilUrlNotContainsAsync(page, "ACTION", initialDelayMs: 10000, pollIntervalMs: 200);
            await FH.WaitForPageReadyAsync(page, 15000);

            string htm;
            // The HTML is captured before the delete below, because the delete navigation replaces
            // the page that shows the registered name.
            htm = await FH.GetInnerHTMLAsync(page, initialDelayMs: 2000, forceRenderCheck: false);
            // This delete runs whether or not registration succeeded, so the temp store is cleared
            // either way.
            await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/keymanage.cgi?Action=GO_KEY_INSTKEYDEL&FileName=" + certFile);
            await FH.WaitUntilUrlNotContainsAsync(page, "DEL", initialDelayMs: 10000, pollIntervalMs: 200);
            await FH.WaitForPageReadyAsync(page, 15000);

            // Contains is case-sensitive, so the page must show certName with exactly the same
            // casing.
            return htm.Contains(certName);

        }
        /// <summary>
        /// Registers an uploaded key file through the mSecKeyRegSet form. Field i2002 gets the
        /// certificate name and i2012 the password. The page is captured, then the temp file is
        /// cleared through keyFileDelete. The result is whether the captured page contained
        /// certName.
        /// </summary>
        public static async Task<bool> RegisterCertLBP253(IPage page, string certFile, string certName, string certPass)
        {
            await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/m_security_key_regist.html");
            await FH.WaitForPageReadyAsync(page, 15000);
            // fileRegist opens the registration form, so the method waits for mSecKeyRegSet before
            // filling it.
            await FH.ExecuteLocalJSAsync(page, "fileRegist(1, '" + certFile + "')");
            await FH.WaitForFormAsync(page, "mSecKeyRegSet", timeoutMs: 15000);
            // The submit result is not checked; success is judged only from the page HTML captured
            // afterwards.
            await FH.SetFormFieldValueAsync(page, "mSecKeyRegSet", "i2002", certName);
            await FH.SetFormFieldValueAsync(page, "mSecKeyRegSet", "i2012", certPass);
            await FH.SubmitFormAndWaitAsync(page, "mSecKeyRegSet", timeoutMs: 15000);
            // results will always return true using error because of previous attempts and cleanup
            await FH.WaitForPageReadyAsync(page, 15000);

            string htm;
            // The HTML is captured before the cleanup navigation, which reloads the register page.
            htm = await FH.GetInnerHTMLAsync(page, initialDelayMs: 2000, forceRenderCheck: false);
            // cleanup
            await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/m_security_key_regist.html");
            await FH.WaitForPageReadyAsync(page, 15000);

            await FH.SetFormFieldValueAsync(page, "keyFileDelete", "i0002", "1");
            await FH.SubmitFormAndWaitAsync(page, "keyFileDelete");
            await FH.WaitForPageReadyAsync(page, 15000);

            // The check is case-sensitive against certName.
            return htm.Contains(certName);
        }
        /// <summary>
        /// Deletes CA files from the temporary store one by one, reading each name from the
        /// disp_InstCAInfo( calls in the page HTML. It always returns true.
        /// </summary>
        public static async Task<bool> CleanCACertLBP(IPage page)
        {
            int iPos = -1;
            int iPos2 = -1;
            string htm;
            string lastCert = null;

            await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/camanage.cgi?Action=GET_KEYREG");
            await FH.WaitForPageReadyAsync(page, 15000);

            htm = await FH.GetInnerHTMLAsync(page, initialDelayMs: 2000, forceRenderCheck: false);

            // The loop test is iPos > 0, so a marker found at index 0 does not start the loop.
            iPos = htm.IndexOf("disp_InstCAInfo");
            while (iPos > 0)
            {
                // disp_InstCAInfo is 15 characters, and the 16 also skips the opening parenthesis,
                // so iPos lands on the argument text.
                iPos = iPos + 16;
                // Math.Min keeps the start index within the string, so IndexOf does not throw when
                // the marker sits at the very end of the HTML.
                iPos2 = htm.IndexOf(")", Math.Min(iPos, htm.Length));
                if (iPos2 > iPos)
                {
                    Logger.Log("cleaning certificates from temp store...");
                    // The quotes around the argument are removed. For example, 'abc.pem' becomes
                    // abc.pem, which is then put unescaped into the delete URL.
                    string myCert = htm.Substring(iPos, iPos2 - iPos).Replace("'", "");
                    // If the same name comes back after a delete, that file was not removed and
                    // the loop ends instead of repeating.
                    if (myCert == lastCert)
                    {
                        break;
                    }
                    lastCert = myCert;
                    await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/camanage.cgi?Action=GO_CA_INSTKEYDEL&FileName=" + myCert);
                    await FH.WaitForPageReadyAsync(page, 15000);
                    await FH.WaitUntilUrlNotContainsAsync(page, myCert, initialDelayMs: 10000, pollIntervalMs: 200);
                    htm = await FH.GetInnerHTMLAsync(page, initialDelayMs: 2000, forceRenderCheck: false);
                }
                else
                {
                    // With no closing parenthesis there is no name to read; emptying htm makes the
                    // next search return -1 and ends the loop.
                    htm = "";
                }
                iPos = htm.IndexOf("disp_InstCAInfo");
            }
            return true;
        }
        /// <summary>
        /// The key-store counterpart of CleanCACertLBP. It works with keymanage.cgi and
        /// disp_InstKeyInfo entries, uses the same loop and repeat guard, and always returns true.
        /// </summary>
        public static async Task<bool> CleanCertLBP(IPage page)
        {
            int iPos = -1;
            int iPos2 = -1;
            string htm;
            string lastCert = null;

            await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/keymanage.cgi?Action=GET_KEYREG");
            await FH.WaitForPageReadyAsync(page, 15000);

            htm = await FH.GetInnerHTMLAsync(page, initialDelayMs: 2000, forceRenderCheck: false);

            // The search is done on lowercased HTML, while the Substring below reads the original
            // HTML at the same index.
            iPos = htm.ToLower().IndexOf("disp_instkeyinfo");
            while (iPos > 0)
            {
                // disp_instkeyinfo is 16 characters, and the extra 1 skips the opening
                // parenthesis, for a total of 17.
                iPos = iPos + 17;
                iPos2 = htm.IndexOf(")", Math.Min(iPos, htm.Length));
                if (iPos2 > iPos)
                {
                    Logger.Log("cleaning certificates from temp store...");
                    string myCert = htm.Substring(iPos, iPos2 - iPos).Replace("'", "");
                    if (myCert == lastCert)
                    {
                        break;
                    }
                    lastCert = myCert;
                    await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/keymanage.cgi?Action=GO_KEY_INSTKEYDEL&FileName=" + myCert);

                    await FH.WaitForPageReadyAsync(page, 15000);
                    await FH.WaitUntilUrlNotContainsAsync(page, myCert, initialDelayMs: 10000, pollIntervalMs: 200);
                    // Unlike CleanCACertLBP, this reread asks for a forced render check before the
                    // next search.
                    htm = await FH.GetInnerHTMLAsync(page, initialDelayMs: 2000, forceRenderCheck: true);
                }
                else
                {
                    htm = "";
                }
                iPos = htm.ToLower().IndexOf("disp_instkeyinfo");
            }
            return true;
        }
        /// <summary>
        /// Registers an uploaded CA file with a single GET to camanage.cgi. The result is the
        /// outcome of the URL wait that follows; the page content is not inspected.
        /// </summary>
        public static async Task<bool> RegisterCACertLBP(IPage page, string certFile)
        {
            // The file name is put into the URL unescaped, so it must already be the shortened
            // name the upload used.
            await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/camanage.cgi?Action=GO_INSTKEYREG&FileName=" + certFile);
            await FH.WaitForPageReadyAsync(page, 15000);

            // The wait is called with "ACTION" and a 10-second initial delay, polling every 200
            // ms.
            return await FH.WaitUntilUrlNotContainsAsync(page, "ACTION", initialDelayMs: 10000, pollIntervalMs: 200);
        }
        /// <summary>
        /// Posts a file to cdkinstall.cgi for the ADV variant. The content type and StoreType vary
        /// by caller ("1" for CA, "2" for PKCS12). Success is whether the shortened, lowercased
        /// file name then shows up in the page HTML. The server response is not read directly.
        /// </summary>
        public static async Task<bool> UploadCertificateADV(IPage page, string certPath, string myContentType, string myStoreType)
        {
            MultipartUploadSpec spec = new MultipartUploadSpec
            {
                Url = new Uri(Globals.HTTPCall + "/cdkinstall.cgi"),
                BoundaryValue = "---------------------------0123456789012",
                LeadingCrlfBeforeFirstBoundary = false,
                PrependTwoDashesToBoundaryDelimiter = true,
                ExtraHeaders = "",
                FilePart = new FilePartSpec
                {
                    FormFieldName = "FileName",
                    FilePath = certPath,
                    FileNameOverride = ToShortFileName(certPath),
                    ContentType = myContentType
                }
            };
            // StoreType, Dummy and an empty disp are sent as plain form fields next to the file
            // part, in the order they are added here.
            spec.Fields.Add(("StoreType", myStoreType));
            spec.Fields.Add(("Dummy", Globals.GetDummy()));
            spec.Fields.Add(("disp", ""));
            await PlaywrightMultipartUploader.UploadMultipartAsync(page, spec);
            // The page is checked after this wait, so success depends on the upload leaving the
            // browser on a page that lists the temp files.
            await FH.WaitForPageReadyAsync(page, 15000);

            // filename gets shortened so upper and lower case probably isn't required.
            return (await FH.GetInnerHTMLAsync(page, 2000, true)).IndexOf(_InstallCertificate.ToShortFileName(certPath.ToLower())) > -1;
        }
        /// <summary>
        /// Uploads a CA file for the LBP253 variant. It first loads the install page to read the
        /// iToken hidden value, then posts the file together with that token. An empty token
        /// returns false without uploading.
        /// </summary>
        public static async Task<bool> UploadCACertificateLBP253(IPage page, string certPath)
        {
            string iToken;

            await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/m_security_ca_install.html");
            await FH.WaitForPageReadyAsync(page, 15000);

            // The token has to be taken from a freshly loaded install page, which is why the
            // navigation comes first.
            iToken = await FH.GetFormFieldValueAsync(page, "mSecurityCaInstall", "iToken", false);
            // Only an exact empty string stops the upload here; any other value, including a null
            // result from the call above, goes on to the upload.
            if (iToken == "")
            {
                return false;
            }

            MultipartUploadSpec spec = new MultipartUploadSpec
            {
                Url = new Uri(Globals.HTTPCall + "/cgi/m_security_ca_install.cgi"),
                BoundaryValue = "---------------------------0123456789012",
                LeadingCrlfBeforeFirstBoundary = false,
                PrependTwoDashesToBoundaryDelimiter = true,
                ExtraHeaders = "",
                FilePart = new FilePartSpec
                {
                    FormFieldName = "upldSecCA",
                    FilePath = certPath,
                    FileNameOverride = ToShortFileName(certPath),
                    ContentType = "application/x-x509-ca-cert"
                }
            };
            // iToken is the only form field besides the file part.
            spec.Fields.Add(("iToken", iToken));
            await PlaywrightMultipartUploader.UploadMultipartAsync(page, spec);        
            await FH.WaitForPageReadyAsync(page, 15000);

            // As with the other uploads, the search uses the lowercased, shortened name and is
            // case-sensitive against the HTML.
            return (await FH.GetInnerHTMLAsync(page, 2000, true)).IndexOf(_InstallCertificate.ToShortFileName(certPath.ToLower())) > -1;

           
        }
        /// <summary>
        /// The PKCS12 counterpart of UploadCACertificateLBP253. It reads iToken from the key
        /// install page and posts to m_security_key_install.cgi under upldSecKey with the pkcs12
        /// content type.
        /// </summary>
        public static async Task<bool> UploadCertificateLBP253(IPage page, string certPath)
        {
            string iToken;

            await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/m_security_key_install.html");
            await FH.WaitForPageReadyAsync(page, 15000);

            // An empty iToken ends the upload with false.
            iToken = await FH.GetFormFieldValueAsync(page, "mSecurityKeyInstall", "iToken", false);
            if (iToken == "")
            {
                return false;
            }

            MultipartUploadSpec spec = new MultipartUploadSpec
            {
                Url = new Uri(Globals.HTTPCall + "/cgi/m_security_key_install.cgi"),
                BoundaryValue = "---------------------------0123456789012",
                LeadingCrlfBeforeFirstBoundary = false,
                PrependTwoDashesToBoundaryDelimiter = true,
                ExtraHeaders = "",
                FilePart = new FilePartSpec
                {
                    FormFieldName = "upldSecKey",
                    FilePath = certPath,
                    FileNameOverride = ToShortFileName(certPath),
                    ContentType = "application/x-pkcs12"
                }
            };
            // The token read from mSecurityKeyInstall goes back as the iToken form field.
            spec.Fields.Add(("iToken", iToken));
            await PlaywrightMultipartUploader.UploadMultipartAsync(page, spec);
            await FH.WaitForPageReadyAsync(page, 15000);

            // Success is judged only by the shortened name showing up in the page after the
            // upload.
            return ( await FH.GetInnerHTMLAsync(page, 2000, true)).IndexOf(_InstallCertificate.ToShortFileName(certPath.ToLower())) > -1;
        }
        /// <summary>
        /// Uploads a CA file to camanageinst.cgi with StoreType CERT. The shortened name is sent
        /// both as the file part name and as a separate FileName field. It then waits on the URL
        /// before checking the page for that name.
        /// </summary>
        public static async Task<bool> UploadCACertificateLBP(IPage page, string certPath)
        {
            MultipartUploadSpec spec = new MultipartUploadSpec
            {
                Url = new Uri(Globals.HTTPCall + "/camanageinst.cgi"),
                BoundaryValue = "---------------------------0123456789012",
                LeadingCrlfBeforeFirstBoundary = false,
                PrependTwoDashesToBoundaryDelimiter = true,
                ExtraHeaders = "",
                FilePart = new FilePartSpec
                {
                    FormFieldName = "KeyFile",
                    FilePath = certPath,
                    FileNameOverride = ToShortFileName(certPath),
                    ContentType = "application/x-x509-ca-cert"
                }
            };
            // The StoreType value CERT is what separates this post from the PKCS12 upload, which
            // uses PFX.
            spec.Fields.Add(("StoreType", "CERT"));
            spec.Fields.Add(("FileName", ToShortFileName(certPath)));
            // send the upload request
            await PlaywrightMultipartUploader.UploadMultipartAsync(page, spec);
            await FH.WaitForPageReadyAsync(page, 15000);
            // The wait's result is ignored; only the HTML check below decides the return value.
            await FH.WaitForUrlAsync(page, "GET_KEYREG", 10000, 200);

            // filename gets shortened so upper and lower case probably isn't required
            return (await FH.GetInnerHTMLAsync(page, 2000, true)).IndexOf(_InstallCertificate.ToShortFileName(certPath.ToLower())) > -1;
        }
        /// <summary>
        /// Uploads a PKCS12 file to keymanageinst.cgi with StoreType PFX. Apart from the endpoint,
        /// store type and content type, it works the same way as UploadCACertificateLBP.
        /// </summary>
        public static async Task<bool> UploadCertificateLBP(IPage page, string certPath)
        {
            MultipartUploadSpec spec = new MultipartUploadSpec
            {
                Url = new Uri(Globals.HTTPCall + "/keymanageinst.cgi"),
                BoundaryValue = "---------------------------0123456789012",
                LeadingCrlfBeforeFirstBoundary = false,
                PrependTwoDashesToBoundaryDelimiter = true,
                ExtraHeaders = "",
                FilePart = new FilePartSpec
                {
                    FormFieldName = "KeyFile",
                    FilePath = certPath,
                    FileNameOverride = ToShortFileName(certPath),
                    ContentType = "application/x-pkcs12"
                }
            };
            // FileName repeats the shortened name that the file part already carries.
            spec.Fields.Add(("StoreType", "PFX"));
            spec.Fields.Add(("FileName", ToShortFileName(certPath)));
            await PlaywrightMultipartUploader.UploadMultipartAsync(page, spec);
            await FH.WaitForPageReadyAsync(page, 15000);
            // After the GET_KEYREG URL wait, the page listing is searched for the shortened,
            // lowercased file name.
            await FH.WaitForUrlAsync(page, "GET_KEYREG", 10000, 200);
            return ( await FH.GetInnerHTMLAsync(page, 2000, true)).IndexOf(_InstallCertificate.ToShortFileName(certPath.ToLower())) > -1;
        }
        /// <summary>
        /// Registers an uploaded CA file with a single GET to cdkeycert.cgi using Flag=CAReg_Data.
        /// The Token is read from whatever page is currently loaded, so it relies on the page the
        /// preceding ADV upload left. Success is whether the resulting page contains certFile.
        /// </summary>
        public static async Task<bool> RegisterCACertADV(IPage page, string certFile)
        {


            // When the current page has no Token, the parameter is left out of the query entirely.
            string myToken = await FH.GetFormFieldValueAsync(page, "SUBMIT_FORM", "Token", false);
            string tokenString = string.IsNullOrEmpty(myToken) ? "" : ("&Token=" + myToken);
            string urlParam = "FileName=#CERTFILE#&StoreType=&Flag=CAReg_Data&PageFlag=c_crtflb.tpl&CoreNXAction=.%2Fcdkeycert.cgi&CoreNXFlag=CAFList_Data&CoreNXPage=c_crtfls.tpl&CoreIncPartPg=c_crtfls.tpl&disp=&KeyNXAction=.%2Fcdkeycert.cgi&KeyNXFlag=CAFList_Data&KeyNXPage=c_crtfls.tpl" + tokenString + "&Dummy=" + Globals.GetDummy();
            urlParam = urlParam.Replace("#CERTFILE#", System.Uri.EscapeDataString(certFile));
            urlParam = urlParam.Replace("#TOKENSTRING#", tokenString);

            await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cdkeycert.cgi?" + urlParam);
            await FH.StabilizePageAsync(page, timeoutMs: 10000, requireFrameworkSettle: true);
            // Contains is case-sensitive, so the listed name must match certFile exactly.
            return (await FH.GetInnerHTMLAsync(page, 2000, false)).Contains(certFile);



        }
        /// <summary>
        /// Registers an uploaded PKCS12 file with a name and password (Flag=KeyReg_Data,
        /// StoreType=2), then deletes the temporary file. It returns true only if the file was
        /// still listed after registration and is gone after the delete.
        /// </summary>
        public static async Task<bool> RegisterPKCS12CertADV(IPage page, string certFile, string certName, string certPass)
        {
            // The Token comes from the page that the preceding upload left loaded.
            string myToken = await FH.GetFormFieldValueAsync(page, "SUBMIT_FORM", "Token", false);
            string tokenString = string.IsNullOrEmpty(myToken) ? "" : ("&Token=" + myToken);
            // The name, password and file name are URL-escaped before they replace their
            // placeholders, so reserved characters in the password do not break the query.
            string urlParam = "FileName=#CERTFILE#&StoreType=2&RegKeyName=#CERTNAME#&RegPassword=#CERTPASS#&Flag=KeyReg_Data&PageFlag=c_keyflb.tpl&CoreNXAction=.%2Fcdkeycert.cgi&CoreNXFlag=InitKReg_Data&CoreNXPage=c_keypwd.tpl&KeyNXAction=.%2Fcdkeycert.cgi&KeyNXFlag=KeyFList_Data&KeyNXPage=c_keyflb.tpl&disp=" + tokenString + "&Dummy=" + Globals.GetDummy();
            urlParam = urlParam.Replace("#CERTFILE#", System.Uri.EscapeDataString(certFile));
            urlParam = urlParam.Replace("#CERTNAME#", System.Uri.EscapeDataString(certName));
            urlParam = urlParam.Replace("#CERTPASS#", System.Uri.EscapeDataString(certPass));
            urlParam = urlParam.Replace("#TOKENSTRING#", tokenString);

            await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cdkeycert.cgi?" + urlParam);
            await FH.StabilizePageAsync(page, timeoutMs: 10000, requireFrameworkSettle: true);

            // Remove the original file after install
            myToken = await FH.GetFormFieldValueAsync(page, "SUBMIT_FORM", "Token", false);
            tokenString = string.IsNullOrEmpty(myToken) ? "" : ("&Token=" + myToken);
            // If the file is no longer listed after registration, no delete is attempted and the
            // method returns false.
            if ((await FH.GetInnerHTMLAsync(page, 2000, false)).Contains(certFile))
            {
                urlParam = "FileName=#CERTFILE#&StoreType=2&Flag=KeyFDel_Data&PageFlag=c_keyflb.tpl&CoreNXAction=.%2Fcdkeycert.cgi&CoreNXFlag=KeyFList_Data&CoreNXPage=c_keyflb.tpl&CoreIncPartPg=c_keyfls.tpl&disp=#TOKENSTRING#&Dummy=" + Globals.GetDummy();
                urlParam = urlParam.Replace("#TOKENSTRING#", tokenString);
                urlParam = urlParam.Replace("#CERTFILE#", System.Uri.EscapeDataString(certFile));
                await FH.NavigateAndWaitAsync(page, Globals.HTTPCall + "/cdkeycert.cgi?" + urlParam);
                await FH.WaitForPageReadyAsync(page, 15000);

                // verify the file has been removed
                if ( !(await FH.GetInnerHTMLAsync(page, 2000, false)).Contains(certFile))
                {
                    
                    // true requires both that the registration request went through and that the
                    // temp copy was removed; InstallPKCS12Certificate then still confirms the name
                    // through CheckCertificateExistence.
                    return true;
                }
            }
            // Reached when the file was not listed after registration, or was still listed after
            // the delete.
            return false;

        }
    }
}
