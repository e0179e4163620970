using Microsoft.Playwright;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace WS2
{
    public static class FH
    {
        /// <summary>
        /// Waits until a form with the given name or Id appears in the DOM.
        /// </summary>
        /// <param name="page">Playwright page</param>
        /// <param name="formNameOrId">Form name or Id to wait for</param>
        /// <param name="timeoutMs">Maximum time to wait in milliseconds</param>
        /// <returns>True if the form is found, false if timed out</returns>
        public static async Task<bool> WaitForFormAsync(IPage page, string formNameOrId, int timeoutMs = 15000)
        {
            // A null page or a blank form name returns false at once, without waiting.
            if (page == null)
                return false;

            if (string.IsNullOrWhiteSpace(formNameOrId))
                return false;

            try
            {
                // Matches name or Id exactly, so the check is case-sensitive; page errors and
                // timeouts both surface as false.
                await page.WaitForFunctionAsync(
                    @"(formName) => {
                if (!document.forms) return false;

                for (let i = 0; i < document.forms.length; i++) {
                    const f = document.forms[i];
                    if (f.name === formName || f.id === formName)
                        return true;
                }

                return false;
            }",
                    arg: formNameOrId,
                    new PageWaitForFunctionOptions
                    {
                        Timeout = timeoutMs
                    });

                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns the page's own spelling of a form name; if none matches within timeoutMs the
        /// given name comes back unchanged, so the result is never null for a non-null input.
        /// </summary>
        public static async Task<string> ResolveFormNameAsync(IPage page, string formName, int timeoutMs = 15000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);

            while (true)
            {
                try
                {
                    // The match ignores case but returns the name as the page spells it, so later
                    // lookups through document.forms use the exact name.
                    var found = await page.EvaluateAsync<string>(@"(n) => {
                            n = n.toLowerCase();
                            for (const f of document.forms) if ((f.name || '').toLowerCase() === n) return f.name;
                            return null;
                        }", formName);

                    if (!string.IsNullOrEmpty(found))
                        return found;
                }
                catch { }

                // The deadline is checked after each attempt, so at least one lookup is always
                // made, even with a zero timeout.
                if (DateTime.UtcNow >= end)
                    break;

                // Wait a bit before trying again
                await Task.Delay(200);
            }

            // Timeout reached, return original formName
            return formName;
        }
        /// <summary>
        /// Waits until an element matching the CSS selector is attached to the DOM.
        /// </summary>
        /// <param name="page">Playwright IPage</param>
        /// <param name="cssSelector">CSS selector to search for</param>
        /// <param name="timeoutMs">Maximum time to wait in milliseconds</param>
        /// <returns>True if the element appears, false if timed out</returns>
        public static async Task<bool> WaitForElementAsync(IPage page, string cssSelector, int timeoutMs = 5000)
        {
            try
            {
                // Attached means present in the DOM; the element may still be hidden.
                await page.WaitForSelectorAsync(
                    cssSelector,
                    new PageWaitForSelectorOptions
                    {
                        Timeout = timeoutMs,
                        State = WaitForSelectorState.Attached
                    }
                );

                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Finds an element whose href CONTAINS the search string and simulates a click on it.
        /// </summary>
        /// <param name="page">Playwright IPage</param>
        /// <param name="searchHREF">Substring to search for inside element's href (e.g., 'mt046')</param>
        /// <returns>True if element found and clicked, false otherwise</returns>
        public static async Task<bool> ClickElementByHREFAsync(IPage page, string searchHREF)
        {
            if (page == null) return false;
            // An empty search would match every href, so it is rejected.
            if (string.IsNullOrEmpty(searchHREF)) return false;

            try
            {
                // Clicks only the first element whose href contains the text, case-sensitively, in
                // document order; href values are compared as written in the markup, not as
                // resolved addresses.
                return await page.EvaluateAsync<bool>(
                    @"(search) => {
                        var all = document.querySelectorAll('[href]');
                        for (var i = 0; i < all.length; i++) {
                            var h = all[i].getAttribute('href');
                            if (h && h.indexOf(search) >= 0) {
                                all[i].click();
                                return true;
                            }
                        }
                        return false;
                    }",
                    searchHREF
                );
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Waits until an element with the given CSS selector appears, then simulates a mouse click.
        /// The method supports fast navigation by catching exceptions during clicking.
        /// </summary>
        /// <param name="page">Playwright IPage</param>
        /// <param name="cssSelector">CSS selector of the element to click</param>
        /// <param name="timeoutMs">Maximum time to wait for the element to appear</param>
        /// <returns>True if the element exists and was clicked successfully; false if timed out</returns>
        public static async Task<bool> ClickElementAsync(IPage page, string cssSelector, int timeoutMs = 5000)
        {
            try
            {
                // Playwright's click waits until the element is visible, stable and enabled, up to
                // timeoutMs.
                await page.ClickAsync(
                    cssSelector,
                    new PageClickOptions
                    {
                        Timeout = timeoutMs
                    }
                );

                return true;
            }
            catch
            {
                // Optional: click may fail if element disappears or navigation occurs during click
                if (!await WaitForElementAsync(page, cssSelector, timeoutMs))
                    return false;

                try
                {
                    await page.EvaluateAsync(
                        @"(sel) => { const el = document.querySelector(sel); if (el) el.click(); }",
                        arg: cssSelector
                    );

                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }


        /// <summary>
        /// Waits for an element with the specified CSS selector to appear, then sets its value.
        /// Supports input, textarea, select, checkbox, and radio elements.
        /// </summary>
        /// <param name="page">Playwright IPage instance</param>
        /// <param name="cssSelector">CSS selector of the target element</param>
        /// <param name="value">Value to set (string for text/select, "true"/"false" or "on"/"off" for checkboxes/radios)</param>
        /// <param name="fireChange">Whether to fire change/input events after setting the value</param>
        /// <param name="timeoutMs">Maximum time to wait for the element to appear</param>
        /// <returns>True if the value was successfully set, false otherwise</returns>
        public static async Task<bool> SetElementValueAsync(
            IPage page,
            string cssSelector,
            string value,
            bool fireChange = false,
            int timeoutMs = 5000)
        {
            // Wait for the element to appear before manipulating
            if (!await WaitForElementAsync(page, cssSelector, timeoutMs))
                return false;

            try
            {
                // Determine the element type to adapt setting strategy
                string tagName = await page.EvaluateAsync<string>(
                    @"(sel) => {
                const el = document.querySelector(sel);
                return el ? el.tagName.toLowerCase() : '';
            }",
                    arg: cssSelector);

                // Select elements cannot be filled, so dropdowns go through option selection by
                // value; every other tag goes to FillAsync.
                if (tagName == "select")
                {
                    // Use SelectOptionAsync for dropdowns
                    await page.SelectOptionAsync(
                        cssSelector,
                        new SelectOptionValue { Value = value });
                }
                else
                {
                    // A null value clears the field. FillAsync throws for checkboxes and radio
                    // buttons, which ends in false.
                    await page.FillAsync(
                        cssSelector,
                        value ?? "",
                        new PageFillOptions
                        {
                            Timeout = timeoutMs
                        });
                }

                // Optionally fire a "change" event to trigger any JS listeners
                if (fireChange)
                {
                    // Only "change" is dispatched here; FillAsync already raises its own input
                    // events.
                    await page.EvaluateAsync(
                        @"(sel) => {
                    const el = document.querySelector(sel);
                    if (!el) return;
                    el.dispatchEvent(new Event('change', { bubbles:true }));
                }",
                        arg: cssSelector);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Fills and submits the form at a zero-based position in document.forms, then waits up to
        /// timeoutMs for the address to change; it never reports whether the login worked.
        /// </summary>
        public static async Task FillAndSubmitFormByIndexAndWaitAsync(
                IPage page,
                int formIndex,
                Dictionary<string, string> fields,
                bool jsLogin = false,
                int timeoutMs = 15000)
        {
            // Wait for <form> to exist at the specified index
            await WaitForFormByIndexAsync(page, formIndex, timeoutMs);

            var urlBefore = page.Url;

            // Fill values and trigger login, but do NOT await navigation
            await page.EvaluateAsync(@"([idx, fields, jsLogin]) => {
            const form = document.forms[idx];
            if (!form) return 'form-not-found';

            if (fields) {
              for (const k in fields)
                if (form.elements[k])
                  form.elements[k].value = fields[k];
            }

            if (jsLogin) {
              if (typeof window.login === 'function') {
                window.login();
                return 'js-login-called';
              }
              return 'login-func-not-found';
            }

            form.submit();
            return 'form-submitted';
            }",
                new object[] { formIndex, fields, jsLogin });

            // Wait for URL to change → login success
            try
            {
                // A timeout is not treated as an error; the caller has to check the resulting page
                // itself to tell success from a rejected login.
                await page.WaitForFunctionAsync(
                    "(oldUrl) => location.href !== oldUrl",
                    urlBefore,
                    new PageWaitForFunctionOptions { Timeout = timeoutMs });
            }
            catch
            {
                // Timeout means: login invalid (no URL change)
                // Do NOT throw, do NOT cancel

                // Optional fallback to wait for DOM load to avoid leftovers
                try
                {
                    // Waiting for DOMContentLoaded after the timeout gives a late reload a chance
                    // to finish before the caller reads the page.
                    await page.WaitForLoadStateAsync(LoadState.DOMContentLoaded,
                        new PageWaitForLoadStateOptions { Timeout = timeoutMs });
                }
                catch
                { }
            }
        }


        /// <summary>
        /// Fills a form found by name or Id, optionally enables fields, sets checkboxes and submits
        /// it. With waitLandingpage and Submit both true it throws OperationCanceledException on an
        /// alert or a "login failed" page and TimeoutException if no landing page is seen;
        /// otherwise it never reports failure.
        /// </summary>
        public static async Task FillAndSubmitFormWithOptionsAndWaitAsync(IPage page, string formName, Dictionary<string, string> fields, Dictionary<string, bool> checkedElements, IEnumerable<string> enableElements, bool jsLogin = false,
            int timeoutMs = 15000, bool Submit = true, bool waitLandingpage = false, string submitButtonName = null)
        {
            // The result is ignored, so if the form never appears the script below simply finds no
            // form and returns without doing anything.
            await WaitForFormAsync(page, formName, timeoutMs);
            var urlBefore = page.Url;

            if ((waitLandingpage == true) && (Submit == true))
            {

                // The load-state wait is started before the script submits the form so the
                // navigation it triggers cannot be missed between the two calls.
                var navigationTask = page.WaitForLoadStateAsync(LoadState.DOMContentLoaded,
                    new PageWaitForLoadStateOptions { Timeout = timeoutMs });

                // Order inside the script matters: fields are enabled first, since disabled
                // controls are left out of a submitted form, then checkboxes and values are set,
                // then window.login, when jsLogin is set, is preferred over the named button, and form.submit() is the
                // last resort.
                await page.EvaluateAsync(@"([formName, fields, checkedEls, enableEls, jsLogin, submitButtonName]) => {
                        const form = document.forms[formName];
                        if (!form) return;
                        if (enableEls) for (const n of enableEls) if (form.elements[n]) form.elements[n].disabled = false;
                        if (checkedEls) for (const k in checkedEls) if (form.elements[k]) form.elements[k].checked = !!checkedEls[k];
                        if (fields) for (const k in fields) if (form.elements[k]) form.elements[k].value = fields[k];
                        if (jsLogin && typeof window.login === 'function') { window.login(); return; }
                        if (submitButtonName && form.elements[submitButtonName]) { form.elements[submitButtonName].click(); return; }
                        form.submit();
                    }",
                new object[] { formName, fields, checkedElements, enableElements?.ToArray(), jsLogin, submitButtonName });

                // A timeout or closed page here is ignored; the polling loop below decides the
                // outcome by title and content.
                try
                {
                await navigationTask;
                }
                catch
                { }


                // Polls every 200 ms for up to timeoutMs, so with the default 15000 ms about 75
                // checks are made before giving up with a TimeoutException.
                var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);

                while (DateTime.UtcNow < deadline)
                {
                    // Globaler Abbruch
                    if (Globals.JSAlert)
                        throw new OperationCanceledException("JS Alert occured.");

                    // Titel des Landing‑Hosts geprüft
                    try
                    {
                        string title = await page.TitleAsync();
                        // A title containing "Portal" counts as reaching the landing page; the
                        // match is case-sensitive.
                        if (title.Contains(@"Portal"))
                            return;

                    }
                    catch
                    {
                        // ignorieren – Seite noch nicht bereit
                    }
                    // Fehlgeschlagenen Login erkennen u.a. 
                    try
                    {
                        string html = await page.ContentAsync();
                        // The page text is lower-cased first, so "Login Failed" in any casing ends
                        // the wait.
                        if (html != null && html.ToLowerInvariant().Contains("login failed"))

                        {

                            throw new OperationCanceledException("Login failed detected.");
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw; // nach oben weiterreichen
                    }
                    catch
                    {
                        // DOM kurz nicht verfügbar – ok
                    }

                    // Kurz warten
                    await Task.Delay(200);
                }
                throw new TimeoutException("Timeout: 'Landingpage not found.");

            }
            else
            {
                // Returns a status string that is not read here; it only tells a caller inspecting
                // the script which path ran.
                await page.EvaluateAsync(@"([formName, fields, checkedEls, enableEls, jsLogin, submit, submitButtonName]) => {
                    const form = document.forms[formName];
                    if (!form) return 'form-not-found';

                    if (enableEls) {
                      for (const n of enableEls) if (form.elements[n]) form.elements[n].disabled = false;
                    }

                    if (checkedEls) {
                      for (const k in checkedEls) if (form.elements[k]) form.elements[k].checked = !!checkedEls[k];
                    }

                    if (fields) {
                      for (const k in fields) if (form.elements[k]) form.elements[k].value = fields[k];
                    }

                    if (!submit) return 'no-submit';

                    if (jsLogin) {
                      if (typeof window.login === 'function') { window.login(); return 'js-login-called'; }
                      return 'login-func-not-found';
                    }

                    // Some login forms have several submit buttons (e.g. 'Admin'/'General User'
                    // login). A plain form.submit() does not tell the server which one was
                    // 'pressed', so the device silently falls back to its default (often the
                    // non-admin) login - clicking the actual button reproduces what a real user
                    // does and keeps its name/value pair in the POST body.
                    if (submitButtonName) {
                      const btn = form.elements[submitButtonName];
                      if (btn) { btn.click(); return 'button-clicked'; }
                    }

                    form.submit();
                    return 'form-submitted';
                }",
                new object[] { formName, fields, checkedElements, enableElements?.ToArray(), jsLogin, Submit, submitButtonName });

                // With Submit false the form is only filled, so there is no navigation to wait
                // for.
                if (!Submit)
                    return;

                await WaitForPostActionAsync(page, urlBefore, timeoutMs);
            }
        }
        /// <summary>
        /// Waits briefly for the page to react after a submit or script action without failing: a
        /// form posting back to the same address never changes the URL, so the load state is raced
        /// against the URL change.
        /// </summary>
        private static async Task WaitForPostActionAsync(IPage page, string urlBefore, int timeoutMs)
        {
            // Both waits are created before awaiting so they run side by side; the address check
            // compares location.href against the address read before the post action.
            var urlChangedTask = page.WaitForFunctionAsync(
                "(oldUrl) => location.href !== oldUrl",
                urlBefore,
                new PageWaitForFunctionOptions { Timeout = timeoutMs }
            );

            var domLoadedTask = page.WaitForLoadStateAsync(
                LoadState.DOMContentLoaded,
                new PageWaitForLoadStateOptions { Timeout = timeoutMs }
            );

            try
            {
                // Returns as soon as either the address changes or the DOMContentLoaded state is
                // reached, whichever comes first; neither outcome is checked, so this only bounds
                // the wait to timeoutMs and never reports failure.
                await Task.WhenAny(urlChangedTask, domLoadedTask);
            }
            catch
            {
            }

            // Observing each task's Exception marks it as observed, so whichever wait loses the
            // WhenAny race and later times out does not raise an unobserved task exception; the
            // tasks themselves are left running to their own timeout.
            urlChangedTask.ContinueWith(t => { var _ = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);

            domLoadedTask.ContinueWith(t => { var _ = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
        }




        public static async Task<bool> SubmitFormAndWaitAsync(IPage page, string formName, int timeoutMs = 15000)
        {
            // Ensure the form exists before submitting
            await WaitForFormAsync(page, formName, timeoutMs);

            bool submitted = await page.EvaluateAsync<bool>(@"(fn) => {
                    const f = document.forms[fn];
                    if (!f) return false;
                    f.submit();
                    return true;
                }", formName);

            // False only when the form is not found by name or Id; after a submit the method
            // always returns true, whatever the page does.
            if (!submitted)
                return false;

            try
            {
                var url = page.Url;
                // Only a short window of at most 800 ms is given to the address change, so
                // same-address postbacks fall through quickly to the network-idle wait below.
                await page.WaitForFunctionAsync(
                "(oldUrl) => location.href !== oldUrl",
                url,
                new PageWaitForFunctionOptions { Timeout = Math.Min(timeoutMs, 800) });
            }
            catch
            {
                // No URL change detected within short window → fall back to network idle
                try
                {
                    // Capped at 2000 ms, so after a successful submit the whole wait lasts at most
                    // about 2.8 seconds beyond the form lookup.
                    await page.WaitForLoadStateAsync(LoadState.NetworkIdle,
                        new PageWaitForLoadStateOptions { Timeout = Math.Min(timeoutMs, 2000) });
                }
                catch
                {
                    // Ignore timeout; page may already be usable
                }
            }

            return true;
        }

        public static async Task<bool> FormFieldExistsAsync(IPage page, string formName, string fieldName)
        {
            try
            {
                return await page.EvaluateAsync<bool>(@"([formName, fieldName]) => {
                        const f = document.forms[formName];
                        return !!(f && f.elements && f.elements[fieldName]);
                    }",
                    new object[] { formName, fieldName });
            }
            catch
            {
                return false;
            }
        }

        public static async Task<bool> FormExistsAsync(IPage page, string formName)
        {
            try
            {
                return await page.EvaluateAsync<bool>(@"(formName) => !!document.forms[formName]", formName);
            }
            catch
            {
                return false;
            }
        }
        private static async Task WaitForFormByIndexAsync(IPage page, int formIndex, int timeoutMs)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);

            // Polls every 200 ms; errors while the page navigates count as not ready yet.
            while (DateTime.UtcNow < end)
            {
                bool ok = false;

                try
                {
                    // Indexes are zero-based, so index 1 needs at least two forms.
                    ok = await page.EvaluateAsync<bool>(
                        "(idx) => document.forms && document.forms.length > idx",
                        formIndex
                    );
                }
                catch
                {
                    // Page not ready yet
                }

                if (ok)
                    return;

                await Task.Delay(200);
            }

            // Thrown after timeoutMs; callers that do not catch it stop before anything is filled
            // in.
            throw new TimeoutException($"Form index {formIndex} not found.");
        }


        // Generic wait: did the URL get navigated to something that contains `urlPart`?
        public static async Task<bool> WaitForUrlAsync(IPage page, string urlPart, int timeoutMs = 10000, int pollIntervalMs = 200)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            // A null or empty part matches any address at once, since every string contains the
            // empty string.
            var needle = (urlPart ?? "").ToLowerInvariant();

            while (DateTime.UtcNow < end)
            {
                // Reads the address Playwright last saw, without a browser round trip, so polling
                // is cheap.
                if ((page.Url ?? "").ToLowerInvariant().Contains(needle))
                    return true;

                await Task.Delay(pollIntervalMs);
            }
            return false;
        }

        // Optional helper: assert that we are no longer on the login page
        public static async Task<bool> WaitUntilUrlNotContainsAsync(IPage page, string forbiddenPart, int timeoutMs = 10000, int pollIntervalMs = 200)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            // A null or empty part is contained in every address, so this then always runs until
            // the timeout and returns false.
            var needle = (forbiddenPart ?? "").ToLowerInvariant();

            while (DateTime.UtcNow < end)
            {
                if (!(page.Url ?? "").ToLowerInvariant().Contains(needle))
                    return true;

                await Task.Delay(pollIntervalMs);
            }
            return false;
        }

        /// <summary>
        /// Stabilizes a Playwright page by waiting for DOM stability and optional custom conditions.
        /// </summary>
        public static async Task<bool> StabilizePageAsync(
            IPage page,
            int timeoutMs = 10000,
            bool waitForNetworkIdle = true,
            string waitForTextInHtml = null)
        {
            try
            {
                // -----------------------------
                // 1. Wait for DOM ready
                // -----------------------------
                try
                {
                    await page.WaitForLoadStateAsync(
                        LoadState.DOMContentLoaded,
                        new PageWaitForLoadStateOptions { Timeout = timeoutMs });
                }
                catch { }

                // -----------------------------
                // 2. Wait for network idle
                // -----------------------------
                if (waitForNetworkIdle)
                {
                    try
                    {
                        await page.WaitForLoadStateAsync(
                            LoadState.NetworkIdle,
                            new PageWaitForLoadStateOptions { Timeout = Math.Min(timeoutMs, 4000) });
                    }
                    catch { }
                }

                // -----------------------------
                // 3. Wait for layout stability
                // -----------------------------
                await page.WaitForFunctionAsync(@"() => {
                        if (!window.__pwLastHtml)
                        {
                            window.__pwLastHtml = document.documentElement.innerHTML;
                            window.__pwStableSince = Date.now();
                            return false;
                        }

                        const html = document.documentElement.innerHTML;

                        if (html !== window.__pwLastHtml)
                        {
                            window.__pwLastHtml = html;
                            window.__pwStableSince = Date.now();
                            return false;
                        }

                        return (Date.now() - window.__pwStableSince) > 500;
                    }",
                    null,
                    new PageWaitForFunctionOptions { Timeout = timeoutMs });

                // -----------------------------
                // 4. Optional: wait for specific text in HTML
                // -----------------------------
                if (!string.IsNullOrWhiteSpace(waitForTextInHtml))
                {
                    // The comparison lower-cases both sides, so the match ignores case.
                    await page.WaitForFunctionAsync(
                        @"(txt) => document.documentElement &&
                          document.documentElement.innerHTML &&
                          document.documentElement.innerHTML.toLowerCase().includes(txt.toLowerCase())",
                        waitForTextInHtml,
                        new PageWaitForFunctionOptions { Timeout = timeoutMs });
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Only writes anything when Globals.Logging is 2; the screenshot file name carries local
        /// time to the second, so two failures within one second share a file name.
        /// </summary>
        private static async Task LogDiagnosticsAsync(IPage page)
        {
            if (Globals.Logging != 2) return;
            Logger.Log("Navigation deadline/timeout. URL: " + page.Url);

            try
            {
                // Saved next to the application so it can be found without other settings.
                var path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"nav_fail_{DateTime.Now:yyyyMMdd_HHmmss}.png");
                await page.ScreenshotAsync(new PageScreenshotOptions
                {
                    Path = path,
                    FullPage = true
                });
                Logger.Log("Screenshot saved: " + path);


                var html = await page.ContentAsync();
                Logger.Log("HTML:\n" + html);
            }
            catch (Exception ex)
            {
                Logger.Log("Diagnostics failed: " + ex.Message);
            }
        }
        public static async Task<bool> NavigateAndWaitAsync(
            IPage page,
            string url,
            int timeoutMs = 30000,
            string selector = null)
        {
            // An empty or blank address counts as nothing to do and returns true.
            if (string.IsNullOrWhiteSpace(url))
                return true;

            // ------------------------------------------------------------
            // javascript: navigation
            // ------------------------------------------------------------
            if (url.TrimStart().StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
            {
                // Everything after the prefix runs as a script in the page, and the wait
                // afterwards never fails, so only the selector check can make this return false.
                var js = url.Trim().Substring("javascript:".Length);

                var urlBefore = page.Url;

                // execute JS (this may trigger async navigation internally)
                await page.EvaluateAsync(js);

                // wait for VERY SHORT navigation realization window using your logic
                await WaitForPostActionAsync(page, urlBefore, timeoutMs);

                // optionally wait for selector
                if (!string.IsNullOrWhiteSpace(selector))
                {
                    try
                    {
                        await page.WaitForSelectorAsync(
                            selector,
                            new PageWaitForSelectorOptions
                            {
                                Timeout = timeoutMs,
                                State = WaitForSelectorState.Attached
                            });
                    }
                    catch
                    {
                        return false;
                    }
                }

                return true;
            }

            // ------------------------------------------------------------
            // normal navigation
            // ------------------------------------------------------------
            await page.GotoAsync(url, new PageGotoOptions
            {
                Timeout = timeoutMs,
                WaitUntil = WaitUntilState.DOMContentLoaded
            });

            if (!string.IsNullOrWhiteSpace(selector))
            {
                try
                {
                    await page.WaitForSelectorAsync(
                        selector,
                        new PageWaitForSelectorOptions
                        {
                            Timeout = timeoutMs,
                            State = WaitForSelectorState.Attached
                        });
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Waits until the page body and essential DOM elements are ready.
        /// Uses Load, falling back to polling document.readyState.
        /// </summary>
        /// <param name="page">The IPage instance.</param>
        /// <param name="timeoutMs">Max time to wait in ms.</param>
        public static async Task WaitForPageReadyAsync(IPage page, int timeoutMs = 15000)
        {
            // Prefer 'Load', which ensures the whole document is loaded
            try
            {
                // Returns as soon as the load event has fired; only after a timeout is readyState
                // polled.
                await page.WaitForLoadStateAsync(
                    LoadState.Load,
                    new PageWaitForLoadStateOptions { Timeout = timeoutMs }
                );
                return;
            }
            catch { }

            // fallback: document.readyState == "complete" (even if resources still minimal)
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            // The fallback gives a second timeoutMs, so the method can take up to twice timeoutMs
            // and never reports whether the page became ready.
            while (DateTime.UtcNow < end)
            {
                try
                {
                    var state = await page.EvaluateAsync<string>("() => document.readyState");
                    if (string.Equals(state, "complete", StringComparison.OrdinalIgnoreCase))
                        break;
                }
                catch { }
                await Task.Delay(200);
            }
        }

        /// <summary>
        /// Returns the full HTML of the page, waiting until body is ready.
        /// </summary>
        public static async Task<string> GetHTMLAsync(IPage page, int timeoutMs = 2000, bool ToLower = true)
        {

            // Retry loop until content is non-empty
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            // Retries while the content comes back empty or throws during navigation; with the
            // default 2000 ms that is about ten attempts.
            while (DateTime.UtcNow < end)
            {
                try
                {
                    var html = await page.ContentAsync();
                    if (!string.IsNullOrEmpty(html))
                        return ToLower ? html.ToLowerInvariant() : html;
                }
                catch
                {
                    // ignore transient errors
                }

                await Task.Delay(200);
            }

            // If timed out, return whatever available
            try
            {
                var rawHtml = await page.ContentAsync();
                return ToLower ? (rawHtml ?? "").ToLowerInvariant() : (rawHtml ?? "");
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the body HTML of the page, waiting until body is ready.
        /// </summary>
        public static async Task<string> GetInnerHTMLAsync(IPage page, int timeoutMs = 2000, bool ToLower = true)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < end)
            {
                try
                {
                    // An absent body yields an empty string, which is treated like a not yet ready
                    // page and retried.
                    var html = await page.EvaluateAsync<string>("() => document.body ? document.body.innerHTML : ''");
                    if (!string.IsNullOrEmpty(html))
                        return ToLower ? html.ToLowerInvariant() : html;
                }
                catch
                {
                    // ignore transient errors
                }

                await Task.Delay(200);
            }

            // If timed out, return whatever available
            try
            {
                var rawHtml = await page.EvaluateAsync<string>("() => document.body ? document.body.innerHTML : ''");
                return ToLower ? (rawHtml ?? "").ToLowerInvariant() : (rawHtml ?? "");
            }
            catch
            {
                return "";
            }
        }


        /// <summary>
        /// Wartet, bis ein bestimmter Text im gesamten DOM (document.documentElement.innerHTML) vorkommt.
        /// Nutzt page.EvaluateAsync mit einer Polling-Schleife, kein WaitForFunctionAsync.
        /// </summary>
        /// <param name="page">Playwright IPage-Instanz</param>
        /// <param name="textToWaitFor">Der Text, auf den gewartet werden soll</param>
        /// <param name="timeoutMs">Maximale Zeit in Millisekunden</param>
        /// <param name="pollIntervalMs">Abfrageintervall in Millisekunden</param>
        /// <returns>True, wenn der Text innerhalb der Zeit gefunden wird, sonst false</returns>
        public static async Task<bool> WaitForTextInInnerHtmlAsync(
                IPage page,
                string textToWaitFor,
                int timeoutMs = 15000,
                int pollIntervalMs = 200)
        {
            if (page == null)
                return false;

            // A blank search text counts as found at once.
            if (string.IsNullOrWhiteSpace(textToWaitFor))
                return true; // nichts zu warten -> sofort erfolgreich

            // Uses local time, so a clock change during the wait can shorten or lengthen it.
            var endTime = DateTime.Now.AddMilliseconds(timeoutMs);

            while (DateTime.Now < endTime)
            {
                try
                {
                    // JavaScript-Code als String:
                    // document.documentElement.innerHTML liefert den gesamten HTML-Code der Seite
                    var html = await page.EvaluateAsync<string>(
                        "() => document.documentElement.innerHTML");

                    // The comparison ignores case and includes markup, so text split by tags will
                    // not match.
                    if (!string.IsNullOrEmpty(html) &&
                        html.IndexOf(textToWaitFor, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
                catch
                {
                    // Laufende Navigation ignorieren
                }

                await Task.Delay(pollIntervalMs);
            }

            return false;
        }


        /// <summary>
        /// Sets the value of a form field inside a form by form name and field name.
        /// </summary>
        /// <param name="page">Playwright page</param>
        /// <param name="formName">Name of the form containing the field</param>
        /// <param name="fieldName">Name of the field to set</param>
        /// <param name="value">Value to assign</param>
        public static async Task<bool> SetFormFieldValueAsync(IPage page, string formName, string fieldName, string value, bool useId = false)
        {
            try
            {
                // With useId set the form name is ignored and the field is looked up by Id
                // anywhere in the page. Change and input are both dispatched so page scripts see
                // the new value.
                return await page.EvaluateAsync<bool>(@"([formName, fieldName, value, useId]) => {
                        let el = null;
                        if (useId) el = document.getElementById(fieldName);
                        else {
                          const f = document.forms[formName];
                          if (f && f.elements) el = f.elements[fieldName];
                        }
                        if (!el) return false;
                        el.value = value;
                        try { el.dispatchEvent(new Event('change', { bubbles:true })); } catch(e) {}
                        try { el.dispatchEvent(new Event('input', { bubbles:true })); } catch(e) {}
                        return true;
                    }",
                        new object[] { formName, fieldName, value ?? "", useId });
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the form 'name' (or else its 'id') of the form at the given index in document.forms.
        /// </summary>
        public static async Task<string> GetFormNameByIndexAsync(IPage page, int index)
        {
            // Returns an empty string when the index is out of range or the form has neither name
            // nor Id; script errors are thrown to the caller.
            return await page.EvaluateAsync<string>(@"(idx) => {
                    if (!document.forms || document.forms.length <= idx)
                        return '';

                    var f = document.forms[idx];
                    return f.name || f.id || '';
                }", index) ?? string.Empty;
        }
        /// <summary>
        /// Reads the value of a form field inside a form by form name and field name.
        /// </summary>
        public static async Task<string> GetFormFieldValueAsync(IPage page, string formName, string fieldName, bool useId = false)
        {
            try
            {
                // Checkboxes are reported as "true" or "false" rather than their value attribute;
                // a missing field gives an empty string.
                return await page.EvaluateAsync<string>(@"([formName, fieldName, useId]) => {
                        let el = null;
                        if (useId) el = document.getElementById(fieldName);
                        else {
                          const f = document.forms[formName];
                          if (f && f.elements) el = f.elements[fieldName];
                        }
                        if (!el) return '';
                        if (el.type === 'checkbox') return el.checked ? 'true' : 'false';
                        return el.value || '';
                    }",
              new object[] { formName, fieldName, useId }) ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the first form's name in the document (if any).
        /// </summary>
        public static async Task<string> GetFirstFormNameAsync(IPage page)
        {
            try
            {
                // Reads only the name, so a form identified just by Id gives an empty string.
                return await page.EvaluateAsync<string>(@"() => {
                        if (!document.forms || document.forms.length === 0) return '';
                        return document.forms[0].name || '';
                    }") ?? "";
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Fills form fields, submits a form, and waits for navigation — all in ONE browser context.
        /// This solves ASP.NET __VIEWSTATE issues caused by cross-context login.
        /// </summary>
        public static async Task FillAndSubmitFormAndWaitAsync(
            IPage page,
            string formName,
            Dictionary<string, string> fields,
            bool jsLogin = false,
            int timeoutMs = 15000)
        {
            if (page == null) throw new ArgumentNullException(nameof(page));
            if (string.IsNullOrWhiteSpace(formName)) throw new ArgumentNullException(nameof(formName));

            // Wait until the form exists
            await WaitForFormAsync(page, formName, timeoutMs);

            // Register navigation listener
            var navTask = page.WaitForNavigationAsync(new PageWaitForNavigationOptions
            {
                Timeout = timeoutMs,
                WaitUntil = WaitUntilState.Load
            });

            // Build JS script with only simple string literals
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("(function(){");
            sb.AppendLine(" try {");
            sb.AppendLine("  var form = document.forms['" + EscapeJs(formName) + "'];");
            sb.AppendLine("  if (!form) return 'form-not-found';");

            if (fields != null)
            {
                foreach (var kv in fields)
                {
                    var key = EscapeJs(kv.Key);
                    var val = EscapeJs(kv.Value ?? "");
                    // A field is only assigned when the form has an element of that name; unknown
                    // keys are skipped without error.
                    sb.AppendLine("  if (form.elements['" + key + "']) form.elements['" + key + "'].value = '" + val + "';");
                }
            }

            if (jsLogin)
            {
                sb.AppendLine("  if (typeof login === 'function') { login(); return 'js-login-called'; }");
                sb.AppendLine("  else return 'login-func-not-found';");
            }
            else
            {
                sb.AppendLine("  form.submit();");
                sb.AppendLine("  return 'form-submitted';");
            }

            // Script errors are turned into a "js-error:" result so they take the early-return
            // path below instead of throwing.
            sb.AppendLine(" } catch(e) { return 'js-error:' + e.toString(); }");
            sb.AppendLine("})();");

            var script = sb.ToString();

            // Execute JS synchronously
            string result = await page.EvaluateAsync<string>(script);

            // Only a successful submit or login call can navigate; for any other result the
            // registered navigation wait is left to time out on its own.
            if (result != "form-submitted" && result != "js-login-called")
                return; // something went wrong on the JS side

            // Perform the actual navigation (login)
            try
            {
                // Wait for navigation in the same context
                await navTask;
            }
            catch (TimeoutException)
            {
                // Navigation may take longer → swallow silently
            }

            // IMPORTANT:
            // We do NOT check for login success here!
            // The session state is now completely consistent.
        }




        /// <summary>
        /// Searches for a <td> element that contains the given string (InnerText contains).
        /// Does not click. Does not navigate. Pure DOM read.
        /// </summary>
        /// <param name="page">The Playwright IPage</param>
        /// <param name="TextToFind">String found somewhere inside a TD's text</param>
        /// <returns>True if found, false otherwise</returns>
        public static async Task<bool> FindTDAsync(IPage page, string TextToFind)
        {
            try
            {
                // The match is case-sensitive and uses rendered text, so hidden cells may not
                // match; nested cells mean the outer cell is matched too.
                return await page.EvaluateAsync<bool>(@"(text) => {
                        const tds = document.getElementsByTagName('td');
                        for (let i=0;i<tds.length;i++){
                          const t = tds[i].innerText || '';
                          if (t.indexOf(text) >= 0) return true;
                        }
                        return false;
                    }", TextToFind ?? "");
            }
            catch
            {
                return false;
            }

        }
        /// <summary>
        /// Finds a <td> whose InnerText contains the specified substring, then clicks it via a DOM click.
        /// Returns true only if the TD was found and clicked.
        /// </summary>
        /// <param name="page">Playwright IPage instance</param>
        /// <param name="text">The substring to search for inside a TD</param>
        /// <param name="timeoutMs">Maximum wait time (in ms)</param>
        public static async Task<bool> ClickTDContainingTextAsync(IPage page, string text, int timeoutMs = 5000)
        {
            // Wait until at least one TD exists (not necessarily the matching one yet)
            if (!await WaitForElementAsync(page, "td", timeoutMs))
                return false;

            try
            {
                // Clicks the first matching cell in document order, which for nested tables is the
                // outermost one containing the text.
                return await page.EvaluateAsync<bool>(@"(text) => {
                        const tds = document.getElementsByTagName('td');
                        for (let i=0;i<tds.length;i++){
                          const t = tds[i].innerText || '';
                          if (t.indexOf(text) >= 0) { tds[i].click(); return true; }
                        }
                        return false;
                    }", text ?? "");
            }
            catch
            {
                return false;
            }
        }




        public static async Task<string> GetTextAreaValueByNameAsync(IPage page, string name)
        {
            try
            {
                return await page.EvaluateAsync<string>(@"(name) => {
                        const el = document.querySelector('textarea[name=""' + name.replace(/\\/g,'\\\\').replace(/""/g,'\\""') + '""]');
                        return el ? (el.value || '') : '';
                    }", name ?? "") ?? "";
            }
            catch { return ""; }
        }

        public static async Task<string> GetFirstTextAreaValueAsync(IPage page)
        {
            try
            {
                return await page.EvaluateAsync<string>(@"() => {
                        const el = document.querySelector('textarea');
                        return el ? (el.value || '') : '';
                    }") ?? "";
            }
            catch { return ""; }
        }



        /// <summary>
        /// Liefert den Wert eines beliebigen Elements {optional Warten auf den Selektor mit Timeout).
        /// Unterstützt input, textarea, select, div, span, label usw.
        /// - input/textarea/select -> value
        /// - sonstige Elemente -> TextContent (mit .Trim())
        /// </summary>
        /// <param name="page">Playwright IPage-Instanz</param>
        /// <param name="cssSelector">CSS-Selector des Zielelements</param>
        /// <param name="timeoutMs">Maximale Wartezeit in Millisekunden</param>
        /// <returns>Wert bzw. Text des Elements oder null, wenn nicht gefunden</returns>
        public static async Task<string> GetElementValueAsync(IPage page, string cssSelector, int timeoutMs = 5000)
        {
            // Warten, bis der Selektor existiert
            if (!await WaitForElementAsync(page, cssSelector, timeoutMs))
                return null;

            try
            {
                // Form controls report their current value, which may be empty; other elements
                // give trimmed text. Null means the element was not found or the read failed.
                return await page.EvaluateAsync<string>(
                    @"(sel) => {
                const el = document.querySelector(sel);
                if (!el) return null;

                const tag = el.tagName.toLowerCase();

                // input / textarea
                if (tag === 'input' || tag === 'textarea')
                    return el.value;

                // select
                if (tag === 'select')
                    return el.value;

                // everything else (label, div, span, etc.)
                return el.textContent?.trim() || '';
            }",
                    arg: cssSelector
                );
            }
            catch
            {
                return null;
            }
        }



        public static async Task<string> GetCookieHeaderAsync(IPage page, string url)
        {
            try
            {
                var cookies = await page.Context.CookiesAsync(new[] { url });
                // Builds a Cookie header from the cookies the browser would send to that address,
                // joined as name=value pairs with "; ".
                return string.Join("; ", cookies.Select(c => $"{c.Name}={c.Value}"));
            }
            catch
            {
                return "";
            }
        }

        public static async Task<string> GetCookieValueAsync(IPage page, string url, string cookieName)
        {
            try
            {
                var cookies = await page.Context.CookiesAsync(new[] { url });
                // Cookie names are compared case-sensitively; null means not found or the lookup
                // failed.
                var c = cookies.FirstOrDefault(x => string.Equals(x.Name, cookieName, StringComparison.Ordinal));
                return c?.Value;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sets the checked state of a checkbox inside a form by form name and field name.
        /// </summary>
        /// <param name="page">Playwright page</param>
        /// <param name="formName">Name of the form containing the checkbox</param>
        /// <param name="fieldName">Name of the checkbox</param>
        /// <param name="isChecked">True to check, false to uncheck</param>
        /// <returns>True if successful, false otherwise</returns>
        public static async Task<bool> SetCheckboxValueAsync(IPage page, string formName, string fieldName, bool isChecked, bool useId = false)
        {
            try
            {
                return await page.EvaluateAsync<bool>(
                    @"([formName, fieldName, isChecked, useId]) => {
                        let el = null;
                        if (useId) el = document.getElementById(fieldName);
                        else {
                          const f = document.forms[formName];
                          if (f && f.elements) el = f.elements[fieldName];
                        }
                        if (!el) return false;
                        if (el.type !== 'checkbox') return false;
                        el.checked = !!isChecked;
                        try { el.dispatchEvent(new Event('change', { bubbles:true })); } catch(e) {}
                        return true;
                    }",
                    new object[] { formName, fieldName, isChecked, useId });
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sets the checked state of a checkbox identified by a CSS selector.
        /// </summary>
        /// <param name="page">Playwright IPage instance</param>
        /// <param name="cssSelector">CSS selector of the checkbox element</param>
        /// <param name="isChecked">True to check, false to uncheck</param>
        /// <param name="fireChange">Whether to dispatch change/input events after setting the state</param>
        /// <param name="timeoutMs">Maximum time to wait for the element to appear</param>
        /// <returns>True if successful, false otherwise</returns>
        public static async Task<bool> SetCheckboxValueAsync(
            IPage page,
            string cssSelector,
            bool isChecked,
            bool fireChange = true,
            int timeoutMs = 5000)
        {
            // Warten bis das Element im DOM existiert
            if (!await WaitForElementAsync(page, cssSelector, timeoutMs))
                return false;

            try
            {
                // Fokus auf das Element, damit real-AsyncEvent kommen
                if (isChecked)
                {
                    // Playwright's check and uncheck act like a real click and throw if the state
                    // does not end as requested, which ends in false.
                    await page.CheckAsync(cssSelector, new PageCheckOptions
                    {
                        Timeout = timeoutMs
                    });
                }
                else
                {
                    await page.UncheckAsync(cssSelector, new PageUncheckOptions
                    {
                        Timeout = timeoutMs
                    });
                }

                // Optionales change/input Dispatch-Event, falls JS darauf reagieren muss
                if (fireChange)
                {
                    await page.EvaluateAsync(
                        @"(sel) => {
                            const el = document.querySelector(sel);
                            if (!el) return;
                            try { el.dispatchEvent(new Event('change', { bubbles:true })); } catch(e){}
                            try { el.dispatchEvent(new Event('input', { bubbles:true })); } catch(e){}
                        }",
                        arg: cssSelector
                    );
                }

                return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Gets the checked state of a checkbox by form name and field name.
        /// </summary>
        /// <param name="page">Playwright page</param>
        /// <param name="formName">Form name containing the checkbox</param>
        /// <param name="fieldName">Checkbox field name</param>
        /// <returns>True if checked, false if unchecked or not found</returns>
        public static async Task<bool> GetCheckboxValueAsync(IPage page, string formName, string fieldName, bool useId = false)
        {
            try
            {
                // A missing field or one that is not a checkbox reads as unchecked, so false
                // cannot tell the cases apart.
                return await page.EvaluateAsync<bool>(
                    @"([formName, fieldName, useId]) => {
                        let el = null;
                        if (useId) el = document.getElementById(fieldName);
                        else {
                          const f = document.forms[formName];
                          if (f && f.elements) el = f.elements[fieldName];
                        }
                        if (!el) return false;
                        if (el.type !== 'checkbox') return false;
                        return el.checked === true;
                    }",
                    new object[] { formName, fieldName, useId });
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the checked state of a checkbox by its CSS selector using Playwright's IsCheckedAsync.
        /// </summary>
        /// <param name="page">Playwright page</param>
        /// <param name="cssSelector">CSS selector of the checkbox element</param>
        /// <param name="timeoutMs">Maximum wait time for element to appear</param>
        /// <returns>True if checked, false if unchecked, not found, or timed out</returns>
        public static async Task<bool> GetCheckboxValueAsync(IPage page, string cssSelector, int timeoutMs = 5000)
        {
            // A missing element gives false, the same as an unchecked box.
            if (!await WaitForElementAsync(page, cssSelector, timeoutMs))
                return false;

            try
            {
                return await page.IsCheckedAsync(
                    cssSelector,
                    new PageIsCheckedOptions { Timeout = timeoutMs }
                );
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Executes a local javaScript in the current Playwright page DOM context.
        /// Supports embedded function definitions and multiple statements.
        /// </summary>
        /// <param name="page">Playwright IPage instance</param>
        /// <param name="JS">JavaScript string containing any number of Statements or function definitions</param>
        /// <returns>A Task representing the asynchronous execution. No return value is used.</returns>
        public static async Task ExecuteLocalJSAsync(IPage page, string JS)
        {
            try
            {
                // Any script error, not only a missing function, is logged with the whole script
                // text and then swallowed.
                await page.EvaluateAsync(JS);
            }
            catch
            {
                Logger.Log("Local JS not found: " + JS);
            }
        }


        /// <summary>
        /// Escapes quotes, backslashes and newlines so the string is safe to embed as '...' in JavaScript.
        /// </summary>
        public static string EscapeJs(string s)
        {
            if (s == null) return "";
            return s.Replace("\\", "\\\\")
                    .Replace("'", "\\'")
                    .Replace("\r", "\\r")
                    .Replace("\n", "\\n");
        }


        /// <summary>
        /// The first load of a device's start page: false when it cannot be reached; true otherwise,
        /// a 401 page included, so that the basic-auth retry can run. The page then settles.
        /// </summary>
        public static async Task<bool> NavigateInitialAndStabilizeAsync(IPage page, string url, int timeoutMs, int settleMs, int pollIntervalMs)
        {
            try
            {
                if (!await NavigateAndWaitAsync(page, url, timeoutMs)) return false;
            }
            catch (PlaywrightException ex) when (ex.Message.Contains("ERR_INVALID_AUTH_CREDENTIALS"))
            {
                // A page that asks for basic authentication: the browser gives up on it, and its error page reports
                // the 401 (late, hence the settling below); Logon retries with credentials.
                Globals.Alert401 = true;
            }
            catch (PlaywrightException)
            {
                return false;
            }
            catch (TimeoutException)
            {
                return false;
            }
            await Task.Delay(pollIntervalMs);
            await StabilizePageAsync(page, settleMs + pollIntervalMs, waitForNetworkIdle: false);
            return true;
        }

        /// <summary>The HTML as the page has it: the whole document, or only the body.</summary>
        public static async Task<string> GetInnerHTMLAsync(IPage page, bool requireEntireDocument)
        {
            return requireEntireDocument ? await GetHTMLAsync(page, ToLower: false) : await GetInnerHTMLAsync(page, ToLower: false);
        }

        /// <summary>The body HTML as the page has it, read after a delay and, if asked, once rendering settled.</summary>
        public static async Task<string> GetInnerHTMLAsync(IPage page, int initialDelayMs, bool forceRenderCheck, bool ToLower = false)
        {
            await Task.Delay(initialDelayMs);
            if (forceRenderCheck) await StabilizePageAsync(page, waitForNetworkIdle: false);
            return await GetInnerHTMLAsync(page, ToLower: ToLower);
        }

        /// <summary>Waits initialDelayMs, then polls as WaitForUrlAsync does.</summary>
        public static async Task<bool> WaitForUrlAsync(IPage page, string urlPart, int initialDelayMs, int pollIntervalMs, int timeoutMs = 10000)
        {
            await Task.Delay(initialDelayMs);
            return await WaitForUrlAsync(page, urlPart, timeoutMs, pollIntervalMs);
        }

        /// <summary>Waits initialDelayMs, then polls as WaitUntilUrlNotContainsAsync does.</summary>
        public static async Task<bool> WaitUntilUrlNotContainsAsync(IPage page, string forbiddenPart, int initialDelayMs, int pollIntervalMs, int timeoutMs = 10000)
        {
            await Task.Delay(initialDelayMs);
            return await WaitUntilUrlNotContainsAsync(page, forbiddenPart, timeoutMs, pollIntervalMs);
        }

        /// <summary>StabilizePageAsync that, when asked, also waits for the page's scripts and requests to go idle.</summary>
        public static Task<bool> StabilizePageAsync(IPage page, int timeoutMs, bool requireFrameworkSettle)
        {
            return StabilizePageAsync(page, timeoutMs, waitForNetworkIdle: requireFrameworkSettle);
        }

        /// <summary>
        /// Fills the form's fields (select values are fields too) and submits it, waiting up to
        /// navTimeoutMs for the landing page when clickAndWaitNav; with failSilently a failure is
        /// swallowed. scopeSelector: the callers name none, and the form is found by its name.
        /// </summary>
        public static async Task FillAndSubmitFormWithOptionsAndWaitAsync(IPage page, string formName, Dictionary<string, string> fields,
            Dictionary<string, string> selectValues = null, string scopeSelector = null, bool clickAndWaitNav = true, int navTimeoutMs = 15000, bool failSilently = false)
        {
            var values = new Dictionary<string, string>(fields);
            foreach (var select in selectValues ?? new Dictionary<string, string>()) values[select.Key] = select.Value;
            try
            {
                await FillAndSubmitFormWithOptionsAndWaitAsync(page, formName, values, new Dictionary<string, bool>(), new string[0],
                    timeoutMs: navTimeoutMs, waitLandingpage: clickAndWaitNav);
            }
            catch (Exception) when (failSilently)
            {
            }
        }
    }


}
