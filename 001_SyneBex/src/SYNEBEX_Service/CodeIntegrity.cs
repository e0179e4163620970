using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

namespace SYNEBEX_Service
{
    internal static class CodeIntegrity
    {
        // "Disabled" turns the hash whitelist check off.
        public static string CodeIntegrityVerification { get; set; } = "";

        // Authenticode thumbprint of the certificate released binaries are signed with.
        // Checked by CheckCodeSigning.
        public const string Thumbprint = "E48A00FE6E9ED7AAAAA03C3C0E1C8657FF9C5B5A";

        // SHA1 hashes of the released builds, separated by '#'. Checked by CheckCodeIntegrity.
        private const string Hashes = "47D79537360C7901FB8E61B7BBDB98E61D9976A8#01A45AA7922CDDF9014747E6393DA5AEB11ACB95";

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

        // TRUE when the file's Authenticode signature and its certificate chain verify.
        private static bool VerifyAuthenticode(string fileName)
        {
            Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            WinTrustFileInfo fileInfo = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)), pcwszFilePath = fileName };
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                Marshal.StructureToPtr(fileInfo, pFile, false);
                WinTrustData data = new WinTrustData
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                    dwUIChoice = 2,          // WTD_UI_NONE
                    fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                    dwUnionChoice = 1,       // WTD_CHOICE_FILE
                    pFile = pFile
                };
                return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
            }
            finally
            {
                Marshal.DestroyStructure(pFile, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(pFile);
            }
        }

        /// <summary>
        /// The SHA1 of a whole file as an upper-case hex string (no dashes).
        /// </summary>
        public static string GetFileHash(string fileName)
        {
            using (SHA1 mySHA1 = SHA1.Create())
            {
                using (FileStream fStream = File.OpenRead(fileName))
                {
                    // BitConverter gives "AB-CD-..." so removing the dashes yields 40 hex
                    // characters.
                    return BitConverter.ToString(mySHA1.ComputeHash(fStream)).Replace("-", "").ToUpper();
                }
            }
        }


        private static readonly System.Collections.Generic.HashSet<string> Verified = new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Returns TRUE when the file's hash matches one of the whitelisted <b>Hashes</b>,
        /// or when code integrity verification is <b>Disabled</b>. Unless silent, a failure is shown to the user.
        /// </summary>
        public static bool CheckCodeIntegrity(string fileName, bool silent = true, bool verifyOnce = false)
        {
            // Only the exact string "Disabled" turns the check off; comparison is case-sensitive.
            if (CodeIntegrityVerification == "Disabled") return true;
            // With verifyOnce a file that passed once in this run is not hashed again.
            if (verifyOnce && Verified.Contains(fileName)) return true;

            bool result = false;

            string hash = GetFileHash(fileName);

            // Each '#'-separated entry is one accepted 40-character SHA1.
            string[] hashesArray = Hashes.Split('#');
            foreach (string lHash in hashesArray)
                if (hash.Contains(lHash.ToUpper())) result = true;
            if (result) Verified.Add(fileName);

            if (!silent && !result)
            {
                // The message says the program will end, but ending it is left to the caller.
                System.Windows.Forms.MessageBox.Show(
                  "ERROR! Code integrity verification failed!" +
                  "\r\nFile: " + Path.GetFileName(fileName) +
                  "\r\nPlease check your SYNEBEX package files. The program will end now.",
                  "SYNEBEX", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            }

            return result;
        }

        /// <summary>
        /// Returns TRUE when <i>fileName</i> is Authenticode-signed with the certificate whose
        /// thumbprint is <b>Thumbprint</b>.
        /// </summary>
        public static bool CheckCodeSigning(string fileName)
        {
            try
            {
                if (!VerifyAuthenticode(fileName)) return false;
                // This throws when the file is unsigned, and the catch turns that into false.
                X509Certificate cert = X509Certificate.CreateFromSignedFile(fileName);
                X509Certificate2 fileCert = new X509Certificate2(cert);
                // Thumbprints are compared ignoring case, because hex case differs between
                // sources.
                return string.Equals(fileCert.Thumbprint, Thumbprint, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
