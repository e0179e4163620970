using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Playwright;

namespace WS2
{
    public sealed class MultipartUploadSpec
    {
        public Uri Url { get; set; }

        public bool LeadingCrlfBeforeFirstBoundary { get; set; }

        public string BoundaryValue { get; set; } = "---------------------------0123456789012";

        public bool PrependTwoDashesToBoundaryDelimiter { get; set; } = true;

        public List<(string Name, string Value)> Fields { get; } = new List<(string, string)>();

        public FilePartSpec FilePart { get; set; }

        public string ExtraHeaders { get; set; } = "";
        public string RedirectBaseUrlOverride { get; set; }

        public string PostNavigationUrlFallback { get; set; }
    }

    public sealed class FilePartSpec
    {
        public string FormFieldName { get; set; }
        public string FilePath { get; set; }
        public string FileNameOverride { get; set; }
        public string ContentType { get; set; } = "application/x-x509-ca-cert";
    }

    public static class PlaywrightMultipartUploader
    {
        public static async Task<string> UploadMultipartAsync(IPage page, MultipartUploadSpec spec)
        {
            if (page == null) throw new ArgumentNullException(nameof(page));
            if (spec == null) throw new ArgumentNullException(nameof(spec));
            if (spec.Url == null) throw new ArgumentNullException(nameof(spec.Url));
            if (spec.FilePart == null) throw new ArgumentNullException(nameof(spec.FilePart));
            if (string.IsNullOrWhiteSpace(spec.FilePart.FormFieldName))
                throw new ArgumentException("FilePart.FormFieldName is required.");
            if (string.IsNullOrWhiteSpace(spec.FilePart.FilePath))
                throw new ArgumentException("FilePart.FilePath is required.");

            var bodyBytes = BuildMultipartBody(spec);
            var bodyBase64 = Convert.ToBase64String(bodyBytes);

            var headers = ParseExtraHeadersToDictionary(spec.ExtraHeaders);

            headers["Content-Type"] = "multipart/form-data; boundary=" + spec.BoundaryValue;

            var result = await page.EvaluateAsync<FetchResult>(
                @"async (args) => {
                    function b64ToU8(b64) {
                        const bin = atob(b64);
                        const len = bin.length;
                        const u8 = new Uint8Array(len);
                        for (let i = 0; i < len; i++) u8[i] = bin.charCodeAt(i);
                        return u8;
                    }

                    const url = args.url;
                    const headers = args.headers || {};
                    const bodyU8 = b64ToU8(args.bodyB64);

                    const resp = await fetch(url, {
                        method: 'POST',
                        headers,
                        body: bodyU8,
                        credentials: 'include',
                        redirect: 'follow',
                        // Browser will choose an appropriate Referer automatically.
                        referrer: document.location.href
                    });

                    let text = '';
                    try { text = await resp.text(); } catch(e) { text = ''; }

                    return { 
                        status: resp.status, 
                        ok: resp.ok, 
                        text: text, 
                        finalUrl: resp.url, 
                        redirected: resp.redirected 
                    };
                }",
                new
                {
                    url = spec.Url.ToString(),
                    bodyB64 = bodyBase64,
                    headers = headers
                });

            await NavigateToFinalUrlIfPossibleAsync(page, spec, result);

            return result?.Text ?? "";
        }

        private static async Task NavigateToFinalUrlIfPossibleAsync(IPage page, MultipartUploadSpec spec, FetchResult result)
        {
            try
            {
                var target = result?.FinalUrl;

                if (!string.IsNullOrWhiteSpace(target) && result.Redirected)
                {
                    target = NormalizeUrlWithOptionalBase(spec, target);

                    if (!string.Equals(page.Url, target, StringComparison.OrdinalIgnoreCase))
                    {
                        await page.GotoAsync(target, new PageGotoOptions
                        {
                            WaitUntil = WaitUntilState.Load,
                            Timeout = 30000
                        });
                    }
                }
                else
                {
                    await page.ReloadAsync(new PageReloadOptions
                    {
                        WaitUntil = WaitUntilState.Load,
                        Timeout = 30000
                    });
                }
            }
            catch (System.TimeoutException)
            {
            }
        }

        private static string NormalizeUrlWithOptionalBase(MultipartUploadSpec spec, string urlOrPath)
        {
            if (Uri.TryCreate(urlOrPath, UriKind.Absolute, out var abs))
                return abs.ToString();

            var baseUri = GetBaseUriForRedirects(spec);
            var combined = new Uri(baseUri, urlOrPath);
            return combined.ToString();
        }

        private static Uri GetBaseUriForRedirects(MultipartUploadSpec spec)
        {
            if (!string.IsNullOrWhiteSpace(spec.RedirectBaseUrlOverride))
            {
                var baseUrl = spec.RedirectBaseUrlOverride;
                if (!baseUrl.EndsWith("/"))
                    baseUrl += "/";
                return new Uri(baseUrl);
            }

            return spec.Url;
        }

        private sealed class FetchResult
        {
            public int Status { get; set; }
            public bool Ok { get; set; }
            public string Text { get; set; }
            public string FinalUrl { get; set; }
            public bool Redirected { get; set; }
        }

        private static byte[] BuildMultipartBody(MultipartUploadSpec spec)
        {
            var boundaryBytes = (spec.PrependTwoDashesToBoundaryDelimiter ? "--" : "") + spec.BoundaryValue;
            var enc = Encoding.ASCII;

            using var ms = new MemoryStream();

            void W(string s)
            {
                var b = enc.GetBytes(s);
                ms.Write(b, 0, b.Length);
            }

            if (spec.LeadingCrlfBeforeFirstBoundary)
                W("\r\n");

            foreach (var (name, value) in spec.Fields)
            {
                W(boundaryBytes + "\r\n");
                W("Content-Disposition: form-data; name=\"" + name + "\"\r\n\r\n");
                W((value ?? "") + "\r\n");
            }

            var fp = spec.FilePart;
            string fileName = fp.FileNameOverride ?? Path.GetFileName(fp.FilePath);

            W(boundaryBytes + "\r\n");
            W("Content-Disposition: form-data; name=\"" + fp.FormFieldName + "\"; filename=\"" + fileName + "\"\r\n");
            W("Content-Type: " + fp.ContentType + "\r\n\r\n");

            var fileBytes = File.ReadAllBytes(fp.FilePath);
            ms.Write(fileBytes, 0, fileBytes.Length);
            W("\r\n");

            W(boundaryBytes + "--\r\n");

            return ms.ToArray();
        }

        private static Dictionary<string, string> ParseExtraHeadersToDictionary(string extraHeaders)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(extraHeaders)) return dict;

            var lines = extraHeaders.Replace("\r\n", "\n").Split('\n');
            foreach (var line in lines)
            {
                var t = line?.Trim();
                if (string.IsNullOrEmpty(t)) continue;
                var idx = t.IndexOf(':');
                if (idx <= 0) continue;
                var name = t.Substring(0, idx).Trim();
                var val = t.Substring(idx + 1).Trim();
                if (name.Length == 0) continue;
                dict[name] = val;
            }
            return dict;
        }
    }
}
