using System;
using System.Net.Http;
using System.Threading.Tasks;
using WS2;

/// <summary>
/// Utilidades de descarga directa vía HttpClient con headers personalizados.
/// </summary>
public static class Downloader
{
    /// <summary>
    /// Descarga un archivo desde una URL aplicando cookie opcional y lo guarda en disco.
    /// </summary>
    /// <param name="url">URL a obtener.</param>
    /// <param name="fileName">Ruta del archivo de destino.</param>
    /// <param name="cookieHeader">Cookie que se envía en la cabecera.</param>
    /// <param name="timeoutMs">Timeout en milisegundos.</param>
    /// <returns>true si se guardó el archivo, false si falla.</returns>
    public static async Task<bool> DownloadToFileAsync(string url, string fileName, string cookieHeader, int timeoutMs = 30000)
    {
        try
        {
            // A new handler and client per call, so the timeout and cookie never leak between
            // downloads.
            using (var handler = new HttpClientHandler())
            using (var client = new HttpClient(handler))
            {
                client.Timeout = TimeSpan.FromMilliseconds(timeoutMs);
                using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    if (!string.IsNullOrWhiteSpace(cookieHeader))
                    {
                        // Added without validation so a raw cookie string is sent as is; blank or
                        // null values send no header.
                        req.Headers.TryAddWithoutValidation("Cookie", cookieHeader);
                    }

                    // Any exception from sending, reading or writing lands in the catch below, so
                    // callers only ever see false.
                    using (var resp = await client.SendAsync(req))
                    {
                        if (!resp.IsSuccessStatusCode)
                        {
                            Logger.Log("Error downloading file: " + (int)resp.StatusCode + " - " + resp.ReasonPhrase);
                            return false;
                        }
                        // The whole body is buffered in memory before writing, so file size is
                        // bounded by available memory.
                        var bytes = await resp.Content.ReadAsByteArrayAsync();
                        // GetFullPath turns a bare file name into an absolute path, so the folder
                        // to create is taken from that full path.
                        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(fileName)) ?? ".");
                        System.IO.File.WriteAllBytes(fileName, bytes);
                        return true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Log("Error downloading file: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Descarga usando Playwright clicando un selector; la descarga puede producirse en cualquier pestaña del contexto.
    /// </summary>
    public static async Task<bool> DownloadToFileWithPlaywrightAsync(Microsoft.Playwright.IPage page, string clickSelector, string targetFile, int timeoutMs = 30000)
    {
        var context = page.Context;
        var downloadSource = new TaskCompletionSource<Microsoft.Playwright.IDownload>();

        // TrySetResult keeps only the first download; later ones from other pages are ignored.
        EventHandler<Microsoft.Playwright.IDownload> onDownload = (s, d) => downloadSource.TrySetResult(d);
        // Pages opened by the click, such as popups, are hooked as they appear.
        EventHandler<Microsoft.Playwright.IPage> onNewPage = (s, p) => p.Download += onDownload;

        // engancharse a páginas existentes y futuras
        foreach (var p in context.Pages)
        {
            p.Download += onDownload;
        }
        context.Page += onNewPage;

        try
        {
            await page.ClickAsync(clickSelector);
            // The timeout only limits waiting for the download to start, not the click or the
            // save.
            var completed = await Task.WhenAny(downloadSource.Task, Task.Delay(timeoutMs));
            if (completed != downloadSource.Task)
            {
                Logger.Log("Error downloading file with Playwright: no download started within " + timeoutMs + " ms.");
                return false;
            }

            var download = await downloadSource.Task;
            // A non-empty failure string means the browser reported the download as failed.
            var failure = await download.FailureAsync();
            if (!string.IsNullOrEmpty(failure))
            {
                Logger.Log("Error downloading file with Playwright: " + failure);
                return false;
            }

            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(targetFile)) ?? ".");
            await download.SaveAsAsync(targetFile);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Log("Error downloading file with Playwright: " + ex.Message);
            return false;
        }
        finally
        {
            context.Page -= onNewPage;
            // Only pages still in the context are unhooked; errors while detaching are swallowed
            // so cleanup never throws.
            foreach (var p in context.Pages)
            {
                try { p.Download -= onDownload; } catch { }
            }
        }
    }
}
