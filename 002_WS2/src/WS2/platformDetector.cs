/*
 * Classifies a printer by searching its HTML for model tokens, drawn from built-in comma-separated
 * lists plus optional operator lists read once from WS2.ini. CheckNCAPlatformTypes and CheckXPT2
 * both load the extra lists lazily under a lock, then match by case-insensitive substring through
 * ContainsAnyToken. CheckNCAPlatformTypes also records the sub-platform in
 * Globals.SelnevelPlatform, where later matches override earlier ones. ReloadAdditionalPlatforms
 * clears the loaded flag, so the next check reads the ini file again.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Linq;

namespace WS2
{
    /// <summary>
    /// Detects SW platform (NCA, NCA40, XPT2, …) from printer HTML responses.
    /// </summary>
    public static class PlatformDetector
    {
        // -------------------------------------------------------------
        //  Additional platforms from WS2.ini  (operator-maintained list)
        // -------------------------------------------------------------
        //
        // Per-platform keys live in the [Platforms] or [Settings]
        // section as either:
        //
        //     Additional_NCA_platforms=LBP350
        //     Additional_NCA40_platforms=CX12,C2000
        //
        // or, with a space after "Additional":
        //
        //     Additional NCA_platforms=LBP350
        //     Additional NCA40_platforms=CX12,C2000
        //
        // Each value may hold one or more comma-separated model names. The
        // matching logic only adds to the existing built-in lists for the
        // same platform — WS2.ini cannot remove a built-in model.
        //
        // The ini file is read at most once per process (gated by a lock)
        // on the first detection call. Any IO/parse error is swallowed so a
        // corrupt or missing ini never breaks platform detection.

        private static readonly object _addLock = new object();
        /// <summary>
        /// Guarded by _addLock; true once a load has been attempted, whether it succeeded or not.
        /// </summary>
        private static bool _additionalLoaded = false;
        /// <summary>
        /// Each list holds the raw comma-separated value from WS2.ini, and "" means no additions
        /// for that platform.
        /// </summary>
        private static string _addNca = "";
        private static string _addNca33 = "";
        private static string _addNca34 = "";
        private static string _addNca40 = "";
        private static string _addXpt2 = "";

        /// <summary>
        /// Drop the cached additional-platform lists so the next detection
        /// call re-reads WS2.ini.
        /// </summary>
        public static void ReloadAdditionalPlatforms()
        {
            // Only the flag is cleared; the old lists stay in use until the next detection call
            // reloads them.
            lock (_addLock) { _additionalLoaded = false; }
        }

        /// <summary>
        /// Read the Additional_&lt;platform&gt;_platforms keys from WS2.ini the
        /// first time the detector runs. Tolerant of any missing file or
        /// malformed entry — a failure simply leaves the additional
        /// list empty so built-in detection still works.
        /// </summary>
        private static void EnsureAdditionalPlatformsLoaded()
        {
            // The lock keeps concurrent first calls from reading the ini file twice or seeing
            // half-filled lists.
            lock (_addLock)
            {
                if (_additionalLoaded) return;
                // Set before reading, so a missing or broken file is not retried on every call
                // until ReloadAdditionalPlatforms.
                _additionalLoaded = true;

                // Clearing first means a reload with a missing file leaves every list empty rather
                // than keeping the previous entries.
                _addNca = "";
                _addNca33 = "";
                _addNca34 = "";
                _addNca40 = "";
                _addXpt2 = "";

                try
                {
                    string iniPath = System.IO.Path.Combine(
                        AppContext.BaseDirectory, "WS2.ini");
                    // The file is looked for next to the executable, not in the working directory;
                    // without it, only the built-in lists apply.
                    if (!System.IO.File.Exists(iniPath)) return;

                    IniFile ini = new IniFile(iniPath);

                    // If one read throws, the lists after it stay "".
                    _addNca = ReadAdditional(ini, "NCA");
                    _addNca33 = ReadAdditional(ini, "NCA33");
                    _addNca34 = ReadAdditional(ini, "NCA34");
                    _addNca40 = ReadAdditional(ini, "NCA40");
                    _addXpt2 = ReadAdditional(ini, "XPT2");

                    LogAdditional("NCA", _addNca);
                    LogAdditional("NCA33", _addNca33);
                    LogAdditional("NCA34", _addNca34);
                    LogAdditional("NCA40", _addNca40);
                    LogAdditional("XPT2", _addXpt2);
                }
                catch (Exception ex)
                {
                    // Intentionally tolerant: a broken additional-platform
                    // setting must never break the built-in platform
                    // detection.
                    try { Logger.Log("Could not read additional platforms from WS2.ini: " + ex.Message); }
                    catch { }
                }
            }
        }

        // Tries each candidate section and key spelling.
        private static string ReadAdditional(IniFile ini, string platform)
        {
            // Two key spellings: with and without the underscore after
            // "Additional".
            string[] keys = new string[]
            {
                "Additional_" + platform + "_platforms",
                "Additional " + platform + "_platforms"
            };

            // Two sections in case the keys were placed under [Settings].
            string[] sections = new string[] { "Platforms", "Settings" };

            // The first non-blank value wins. [Platforms] is checked before [Settings], and the
            // underscore spelling before the space spelling, so a key in both sections is taken
            // from [Platforms].
            foreach (string section in sections)
            {
                foreach (string key in keys)
                {
                    string value = ini.IniReadValue(section, key, 8192);
                    // A value of only spaces counts as missing, and the search moves on to the
                    // next key.
                    if (!string.IsNullOrEmpty(value) && value.Trim().Length > 0)
                    {
                        return value.Trim();
                    }
                }
            }

            return "";
        }

        private static void LogAdditional(string platform, string value)
        {
            // Nothing is logged for platforms without additions.
            if (string.IsNullOrEmpty(value)) return;
            try { Logger.Log("Additional " + platform + " platforms from WS2.ini: " + value); }
            catch { }
        }

        /// <summary>
        /// Returns true when any comma-separated token of <paramref name="tokenLists"/>
        /// appears in <paramref name="html"/>. Empty or null lists are skipped.
        /// </summary>
        private static bool ContainsAnyToken(string html, params string[] tokenLists)
        {
            // An empty page never matches, even when token lists exist.
            if (string.IsNullOrEmpty(html)) return false;
            foreach (string list in tokenLists)
            {
                if (string.IsNullOrEmpty(list)) continue;
                // Tokens are trimmed and empty ones skipped, so "AB1, ,CD2" yields the tokens
                // "AB1" and "CD2".
                foreach (string raw in list.Split(','))
                {
                    string token = raw.Trim();
                    if (token.Length == 0) continue;
                    // A plain substring test ignoring case: the token "ab1" matches "AB12"
                    // anywhere in the page.
                    if (html.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true if the printer is any NCA-family model. As a side
        /// effect, sets Globals.SelnevelPlatform to NCA33, NCA34 or NCA40 when
        /// the model is on one of those lists.
        /// </summary>
        public static bool CheckNCAPlatformTypes(string html)
        {
            // The additional lists must be loaded before any of them is passed to
            // ContainsAnyToken.
            EnsureAdditionalPlatformsLoaded();

            // Built-in detection list — the operator can extend each
            // platform via Additional_<NCA|NCA33|NCA34|NCA40>_platforms in
            // WS2.ini (see header note above).
            // Comma separated, substring-matched against the printer HTML
            // body.
            string systemFwVersions =
                "LBP161,LBP211,LBP214,LBP215,LBP226,LBP228,LBP251,LBP252,LBP253,LBP1238,LBP1440" +
                ",635C,645C,647C,653C,674C,735C,1127C" +
                ",C1325,iR1435,iR1643,iR2224" +
                ",MF41,MF42,MF44,MF51,MF72" +
                ",MF1238,MF74,1333C,MF1440" +
                ",MF5900,MF6100" +
                ",imageFORCE 1440,imageFORCE C1333";

            // Lookup: NCA
            bool NCA = ContainsAnyToken(html, systemFwVersions, _addNca, _addNca33, _addNca34, _addNca40);

            // NCA 3.3
            string systemFwVersionsNCA33 =
                "1127C,LBP1238,MF1238,MF440,645C,MF742,MF745,LBP226,LBP227,LBP228," +
                "LBP664,iR1643";
            // The return value comes only from the NCA lookup above, which uses the built-in list
            // plus all four additional lists. This branch does not return, so a later NCA34 or
            // NCA40 match replaces "NCA33". When no sub-list matches, SelnevelPlatform keeps
            // whatever value it already had.
            if (ContainsAnyToken(html, systemFwVersionsNCA33, _addNca33))
                Globals.SelnevelPlatform = "NCA33";

            // NCA 3.4
            string systemFwVersionsNCA34 = "iR1643i II,iR2224,1333C";
            // Returning here gives NCA34 priority over NCA40: a page matching both lists is
            // recorded as NCA34.
            if (ContainsAnyToken(html, systemFwVersionsNCA34, _addNca34))
            {
                Globals.SelnevelPlatform = "NCA34";
                return NCA;
            }

            // NCA40
            string systemFwVersionsNCA40 =
                "LBP1440,MF1440,imageFORCE 1440,imageFORCE C1333" +
                ",LBP647C,LBP674C";
            // Reached only without an NCA34 match; overrides an NCA33 result set above.
            if (ContainsAnyToken(html, systemFwVersionsNCA40, _addNca40))
            {
                Globals.SelnevelPlatform = "NCA40";
                return NCA;
            }

            return NCA;
        }

        /// <returns>True if the printer is an XPT2 device.</returns>
        public static bool CheckXPT2(string html)
        {
            // Loads the additional lists even when CheckNCAPlatformTypes was never called.
            EnsureAdditionalPlatformsLoaded();

            string systemFwVersions = "1533,1538,1861,1871,2425,2725,2730,2745,2925,2930,2945,C3326";

            // True when any built-in or additional XPT2 token appears anywhere in the page,
            // ignoring case.
            return ContainsAnyToken(html, systemFwVersions, _addXpt2);
        }

    }
}
