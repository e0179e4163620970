using System;
using System.Net;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace AlvaBex
{
    /// <summary>
    /// Status mails over SMTP with the settings of MailClient.ini: [Mail] Server, Port (25), UseSSL,
    /// From, To (comma-separated); [Credentials] UserName and the encrypted Password.
    /// </summary>
    internal static class MailSender
    {
        public static bool Send(string iniPath, string hostName, string cn, string serial, string warningLevel, string message, out string error)
        {
            error = "";
            try
            {
                using (var mail = new MailMessage())
                using (var client = new SmtpClient(IniHelper.GetINISetting(iniPath, "Mail", "Server", ""), int.Parse(IniHelper.GetINISetting(iniPath, "Mail", "Port", "25"))))
                {
                    mail.From = new MailAddress(IniHelper.GetINISetting(iniPath, "Mail", "From", ""));
                    mail.To.Add(IniHelper.GetINISetting(iniPath, "Mail", "To", ""));
                    mail.Subject = "SYNEBEX " + warningLevel + ": " + cn;
                    mail.Body = "Level: " + warningLevel + "\nHost name: " + hostName + "\nCommon name: " + cn + "\nSerial number: " + serial + "\n\n" + message;
                    client.EnableSsl = IniHelper.GetINISetting(iniPath, "Mail", "UseSSL", "0") == "1";
                    string user = IniHelper.GetINISetting(iniPath, "Credentials", "UserName", "");
                    if (user != "")
                    {
                        client.Credentials = new NetworkCredential(user, Encryption.DecryptS(IniHelper.GetINISetting(iniPath, "Credentials", "Password", ""), "ENCRYPTION_KEY_PLACEHOLDER"));
                    }
                    client.Send(mail);
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>Keeps letters, digits and . + - _ for the mail's fields.</summary>
        public static string CleanUp(string text)
        {
            return Regex.Replace(text ?? "", "[^A-Za-z0-9.+_-]", "");
        }
    }
}
