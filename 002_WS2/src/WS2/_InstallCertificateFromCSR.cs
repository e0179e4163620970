using Microsoft.Playwright;
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Http;
using System.Reflection.Emit;
using System.Security.Policy;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using static System.Net.Mime.MediaTypeNames;

namespace WS2
{
    internal class _InstallCertificateFromCSR
    {
        public static async System.Threading.Tasks.Task<bool> InstallCertificateFromCSR(IPage page, string certFile)
        {
            string InnerHTML = "";
            string token = "";

            // The file is looked up under the certificate base folder; a missing file stops the
            // run before any page is touched.
            string fullCertPath = System.IO.Path.Combine(Globals.CertificateBasePath(), certFile);
            if (!System.IO.File.Exists(fullCertPath))
            {
                Logger.Log("Certificate file not found.");
                return false;
            }

            string certName = Globals.CreateCertName(certFile);

            Globals.WriteResult("InstallCertificateFromCSR", "checking CSR existence ...");

            // Each printer family has its own pages, upload URL, field names and multipart
            // framing, so the request body must match what that device's form sends.
            if (Globals.iRType == "iR-ADV")
            {
                // Navigate to the key/cert list
                await FH.NavigateAndWaitAsync(
                    page,
                    Globals.HTTPCall + "/cdkeycert.cgi?Flag=KeyList_Data&PageFlag=c_keyls.tpl",
                    timeoutMs: 30000);

                // Retrieve the current HTML of the page
                InnerHTML = await FH.GetInnerHTMLAsync(page, requireEntireDocument: false);

                // Check if the key with destinationKeypair exists
                if (await FH.ClickElementByHREFAsync(page, "'128'")) // = key_Id
                {
                    // Wait until the form is loaded...
                    await FH.WaitForFormAsync(page, "SUBMIT_FORM", 15000);

                    // Retrieve the KeyCertId and Token fields from the form
                    string keyCertId = await FH.GetFormFieldValueAsync(page, "SUBMIT_FORM", "KeyCertId");
                    token = await FH.GetFormFieldValueAsync(page, "SUBMIT_FORM", "Token");

                    Globals.WriteResult("InstallCertificateFromCSR", "installing certificate from CSR ...");

                    // -------------typical tulip/fuji method --------------
                    // Performing a POST to new URL, with content type "multipart-form-data", 
                    // including 6 fields (1 file + 5 text fields)
                    if (!string.IsNullOrEmpty(keyCertId) && !string.IsNullOrEmpty(token))
                    {
                        var specIrAdv = new MultipartUploadSpec
                        {
                            Url = new Uri(Globals.HTTPCall + "/cdkinstall.cgi"),
                            BoundaryValue = "---------------------------0123456789012",

                            LeadingCrlfBeforeFirstBoundary = false,
                            PrependTwoDashesToBoundaryDelimiter = true,

                            ExtraHeaders = "",

                            FilePart = new FilePartSpec
                            {
                                FormFieldName = "FileName",
                                FilePath = fullCertPath,
                                FileNameOverride = ToShortFileName(fullCertPath),
                                ContentType = "application/x-x509-ca-cert",
                            }
                        };
                        specIrAdv.Fields.Add(("StoreType", "6"));
                        specIrAdv.Fields.Add(("KeyCertId", keyCertId));
                        // Dummy is the time of day in milliseconds, e.g. 09:00:00.250 gives
                        // "32400250"; it resets at midnight, so it is not unique across days.
                        specIrAdv.Fields.Add(("Dummy", ((long)DateTime.Now.TimeOfDay.TotalMilliseconds).ToString()));
                        specIrAdv.Fields.Add(("Token", token));
                        specIrAdv.Fields.Add(("disp", ""));

                        // Call uploader
                        await PlaywrightMultipartUploader.UploadMultipartAsync(page, specIrAdv);

                        // Navigate to the key/cert list
                        await FH.NavigateAndWaitAsync(
                            page,
                            Globals.HTTPCall + "/cdkeycert.cgi?Flag=KeyList_Data&PageFlag=c_keyls.tpl",
                            timeoutMs: 30000);

                        // Retrieve the current HTML of the page
                        InnerHTML = await FH.GetInnerHTMLAsync(page, requireEntireDocument: false);

                        // Check if the key with keytype destinationKeypair exists. If yes, success; if no, failure
                        if (InnerHTML.IndexOf("'128'", StringComparison.OrdinalIgnoreCase) > 0) // = key_Id
                        {
                            // The '128' key is still listed after the first upload, so the install
                            // did not take; the same spec is re-sent with only StoreType changed
                            // to "5".
                            Logger.Log("Certificate install failed. Using 2nd method ...");

                            // SetOrReplaceField keeps the field's position in the part order, so
                            // the retry body differs from the first one only in this value.
                            SetOrReplaceField(specIrAdv, "StoreType", "5");
                            await PlaywrightMultipartUploader.UploadMultipartAsync(page, specIrAdv);

                            Globals.WriteResult("InstallCertificateFromCSR", "installing certificate from CSR ...");

                            // Navigate to the key/cert list
                            await FH.NavigateAndWaitAsync(
                                page,
                                Globals.HTTPCall + "/cdkeycert.cgi?Flag=KeyList_Data&PageFlag=c_keyls.tpl",
                                timeoutMs: 30000);

                            // Wait till the page is loaded OR till 10 sec // this is important, there can be an auto-refresh of the page!
                            await FH.StabilizePageAsync(page, 10000, true);

                            // Retrieve the current HTML of the page
                            InnerHTML = await FH.GetInnerHTMLAsync(page, requireEntireDocument: false);
                            
                            // Check if the key with keytype destinationKeypair exists. If yes, success; if no, failure
                            return InnerHTML.IndexOf("'128'", StringComparison.OrdinalIgnoreCase) <= 0;  // '128'=key_Id
                        }
                        else
                        {
                            // After the first upload, the '128' key is no longer listed, so the
                            // certificate was accepted and the common CSR check below is skipped.
                            return true;
                        }
                    }
                }
                // Reached when the key link is not found or when KeyCertId or Token is empty; in
                // either case no upload was attempted.
                return false;
            }
            else if (Globals.iRType == "Lexmark")
            {
                // click on: <a href="#certificates-type">
                await FH.ClickElementAsync(page, @"#Settings-Security-link > a > span", 5000);

                // click on: "panel-header" 
                await FH.WaitForElementAsync(page, @"#CertManagement > div > div.panel-header > span", 5000);
                await FH.ClickElementAsync(page, @"#CertManagement > div > div.panel-header > span", 5000);

                // Search for correct table entry
                if (await FH.FindTDAsync(page, certName))
                {
                    // this is the URL to upload the certificate signed from CSR
                    string UploadCSR_URL = "/webglue/uploadfile/UploadSignedCert?friendlyName=" + certName;

                    // Get CSRF token
                    var requestVerificationToken = await FH.GetCookieValueAsync(page, Globals.HTTPCall, "sessionKey");

                    // Upload code - typical tulip/fuji method (for more details, see Lexmark code)
                    Globals.WriteResult("InstallCertificateFromCSR", "installing certificate from CSR ...");
                    var specLex = new MultipartUploadSpec
                    {
                        Url = new Uri(Globals.HTTPCall + UploadCSR_URL),
                        BoundaryValue = "---------------------------0123456789012",

                        // match your capture
                        LeadingCrlfBeforeFirstBoundary = true,
                        PrependTwoDashesToBoundaryDelimiter = false,

                        // set proper headers
                        ExtraHeaders =
                            $"Referer: {Globals.HTTPCall}/\r\n" +
                            "X-Requested-With: XMLHttpRequest\r\n" +
                            $"X-Csrf-Token: {requestVerificationToken}\r\n",

                        FilePart = new FilePartSpec
                        {
                            // the capture shows name="UPLOAD_SIGNED_CERT", for 64-bit devices!
                            FormFieldName = "UPLOAD_SIGNED_CERT",
                            FilePath = fullCertPath,
                            FileNameOverride = ToShortFileName(fullCertPath),
                            ContentType = "application/x-x509-ca-cert"
                        }
                    };
                    var resultLex = await PlaywrightMultipartUploader.UploadMultipartAsync(page, specLex);
                    // The response JSON holds an empty "error" string only on success; a null or
                    // empty result falls through to the page check.
                    if (!string.IsNullOrEmpty(resultLex) && resultLex.Contains("\"error\":\"\""))
                    {
                        return true;
                    }
                    else
                    {
                        // retrieve page innerHTML
                        InnerHTML = await FH.GetInnerHTMLAsync(page, requireEntireDocument: true);
                        // The upload response may end up rendered in the page instead of being
                        // returned, so the same empty-error marker is looked for in the whole
                        // document.
                        if (!string.IsNullOrEmpty(InnerHTML) && InnerHTML.Contains("\"error\":\"\""))
                        {
                            return true;
                        }
                        else
                        {
                            // error
                            return false;
                        }
                    }
                }
                // The certificate name was not found in the certificate table, so there is no
                // pending request to attach the certificate to.
                return false;
            }
            else if (Globals.iRType == "LBP253")
            {
                // Navigate to the key/cert list
                await FH.NavigateAndWaitAsync(
                    page,
                    Globals.HTTPCall + "/m_security_key.html",
                    timeoutMs: 30000);

                // Wait till the page is loaded OR till 10 sec // this is important, there can be an auto-refresh of the page!
                await FH.StabilizePageAsync(page, 10000, true);

                // Retrieve the current HTML of the page
                InnerHTML = await FH.GetInnerHTMLAsync(page, requireEntireDocument: false);

                // we should get an Array like 
                //     var mSecSsLDModeCsrData = Array(
                //     [digit], [digit], "", "buginese", "AAA7DD8D2019760AB3D27716100CD083FFF6C1BB", new Date(1681379969000).toLocaleDateString(), "192.168.115.94", 1, ["4", "G", " 0D 2C 01 9E 2F FC 00 00 10 27 00 00 13 AA 03 00 00 04 20 06 A7 3A", "A", undefined, undefined, "C"]);

                // Locate the js function, then find the parameter; this is the CSR id
                int startId = InnerHTML.IndexOf("javascript:viewPropCsr", StringComparison.OrdinalIgnoreCase);
                // Some firmware renders the CSR link as an onclick handler instead of a
                // javascript: href, so both forms are tried.
                if (startId < 0)
                {
                    // Locate 2nd js function
                    startId = InnerHTML.IndexOf("onclick=viewPropCsr", StringComparison.OrdinalIgnoreCase);
                }

                if (startId >= 0)
                {
                    // The CSR id is the single character after the opening parenthesis, so ids of
                    // two or more characters would be cut short; csrId is not sent in the upload
                    // below.
                    startId = InnerHTML.IndexOf("(", startId, StringComparison.OrdinalIgnoreCase);
                    string csrId = InnerHTML.Substring(startId + 1, 1);

                    // *******************************************************
                    // using a POST we can simply configure once again the key to be used ...
                    // 1) Get token
                    token = await FH.GetFormFieldValueAsync(page, "mSecurityKeyCsrDelete", "iToken");

                    Globals.WriteResult("InstallCertificateFromCSR", "installing certificate from CSR ...");
                    
                    // ready for upload
                    var specLBP253 = new MultipartUploadSpec
                    {
                        Url = new Uri(Globals.HTTPCall + "/cgi/m_sec_list_csr_regist.cgi"),
                        BoundaryValue = "---------------------------0123456789012",

                        LeadingCrlfBeforeFirstBoundary = true,
                        PrependTwoDashesToBoundaryDelimiter = true,

                        ExtraHeaders = "",

                        FilePart = new FilePartSpec
                        {
                            FormFieldName = "upldCsrReg", // only for files
                            FilePath = fullCertPath,
                            FileNameOverride = ToShortFileName(fullCertPath),
                            ContentType = "application/x-x509-ca-cert"
                        }
                    };
                    // The token is read from the CSR delete form on the same page, so that form
                    // must be present or an empty token is posted.
                    specLBP253.Fields.Add(("iToken", token));
                    await PlaywrightMultipartUploader.UploadMultipartAsync(page, specLBP253);

                    // *******************************************************
                    // so what we do is waiting for the page to stabilize, search for "javascript:viewPropCsr"; exists: problem
                }
            }
            else // standard Selnevel
            {
                // Navigate to the key/cert list
                await FH.NavigateAndWaitAsync(
                    page,
                    Globals.HTTPCall + "/keymanage.cgi",
                    timeoutMs: 30000);

                // Retrieve the current HTML of the page
                InnerHTML = await FH.GetInnerHTMLAsync(page, requireEntireDocument: false);

                // Check if the key with keytype 128 exists
                int searchPos = InnerHTML.IndexOf(",128,", StringComparison.OrdinalIgnoreCase);
                // "> 0" treats a match at position 0 as not found, and a missing ",128," skips the
                // upload and counts as failure.
                if (searchPos > 0)
                {
                    // Find the first occurrence >before< searchPos toward position 0.
                    int matchPosition = InnerHTML.LastIndexOf("disp_KeyInfo", searchPos, StringComparison.OrdinalIgnoreCase);
                    if (matchPosition > 0)
                    {
                        // the 1st value should give us the KeyID
                        // disp_KeyInfo("8CAA93B7A81D6CCDB405DCF4C97298B6",0,128,512);
                        string substring = InnerHTML.Substring(matchPosition, searchPos - matchPosition);
                        string keyId = Globals.GetStringBetween(substring, "disp_KeyInfo(", ",", 1);

                        Globals.WriteResult("InstallCertificateFromCSR", "installing certificate from CSR ...");
                    
                        // ready for upload
                        var specIrStd = new MultipartUploadSpec
                        {
                            Url = new Uri(Globals.HTTPCall + "/keymanageCsrInst.cgi"),
                            BoundaryValue = "---------------------------0123456789012",

                            LeadingCrlfBeforeFirstBoundary = true,
                            PrependTwoDashesToBoundaryDelimiter = false,

                            ExtraHeaders = "",

                            FilePart = new FilePartSpec
                            {
                                FormFieldName = "CsrFile", // only for files
                                FilePath = fullCertPath,
                                FileNameOverride = ToShortFileName(fullCertPath),
                                ContentType = "application/x-x509-ca-cert"
                            }
                        };
                        // The field order and the empty StoreType value are sent exactly as
                        // listed; the device form expects all four fields with the file part.
                        specIrStd.Fields.Add(("StoreType", ""));
                        // FileName repeats the short file name used in the file part's
                        // Content-Disposition.
                        specIrStd.Fields.Add(("FileName", ToShortFileName(fullCertPath)));
                        specIrStd.Fields.Add(("Action", "SET_DETAIL_REGIST_INST"));
                        specIrStd.Fields.Add(("KeyID", keyId));

                        await PlaywrightMultipartUploader.UploadMultipartAsync(page, specIrStd);

                        // Reload the key list; the install took if no key of type 128 is listed anymore
                        await FH.NavigateAndWaitAsync(
                            page,
                            Globals.HTTPCall + "/keymanage.cgi",
                            timeoutMs: 30000);
                        await FH.StabilizePageAsync(page, 10000, true);
                        InnerHTML = await FH.GetInnerHTMLAsync(page, requireEntireDocument: false);
                        return !Globals.JSAlert && !string.IsNullOrEmpty(InnerHTML)
                            && InnerHTML.IndexOf(",128,", StringComparison.OrdinalIgnoreCase) < 0;
                    }
                }
                // No key of type 128 was found, so no upload was attempted
                return false;
            }

            // until now, we expect a "javascript:viewPropCsr", i.e. a CSR exists. After the certificate from CSR was installed,
            // it should be gone!
            await FH.StabilizePageAsync(page, 10000, true);

            InnerHTML = await FH.GetInnerHTMLAsync(page, requireEntireDocument: true);

            // A JavaScript alert raised during the upload counts as failure, even if the CSR link
            // has already gone.
            if (Globals.JSAlert)
            {
                return false;
            }

            // An empty page is counted as success, because no CSR link can be found in it.
            if (!string.IsNullOrEmpty(InnerHTML))
            {
                if (InnerHTML.Contains("javascript:viewPropCsr") || InnerHTML.Contains("onclick=viewPropCsr"))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Matches the name case-insensitively and replaces only the first match in place, keeping
        /// its position; if there is no match, the field is added at the end.
        /// </summary>
        public static void SetOrReplaceField(MultipartUploadSpec spec, string name, string value)
        {
            for (int i = 0; i < spec.Fields.Count; i++)
            {
                if (string.Equals(spec.Fields[i].Item1, name, StringComparison.OrdinalIgnoreCase))
                {
                    spec.Fields[i] = (name, value);
                    return;
                }
            }
            spec.Fields.Add((name, value));
        }

        /// <summary>
        /// Keeps the part before the first dot and the last extension, e.g.
        /// "printer.2024.signed.cer" becomes "printer.cer"; a name that starts with a dot or has no
        /// dot is returned unchanged.
        /// </summary>
        public static string ToShortFileName(string filePathOrName)
        {
            string fileName = Path.GetFileName(filePathOrName);
            int indexName = fileName.IndexOf('.');
            if (indexName > 0)
            {
                string tName = fileName.Substring(0, indexName);
                int indexTyp = fileName.LastIndexOf('.');
                if (indexTyp > indexName)
                {
                    string tTyp = fileName.Substring(indexTyp);
                    fileName = tName + tTyp;
                }
            }
            return fileName;
        }
    }
}
