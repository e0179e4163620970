using System.IO;
using System.Linq;
using Xunit;

namespace SYNEBEX_Service.Tests
{
    /// <summary>The certificate commands SYNEBEX_Service runs itself with openssl, through device workflows.</summary>
    public class CertificateCommandTests
    {
        const string Device = "INSERT INTO LCMDevices (HostName, CommonName, SerialNumber, CommandFile, Auto, Status, LastContact) VALUES ";
        const string Requirements = "[SSLCertificateRequirements]\nIssuedBy=x\n[SSLCertificateRequest]\nC=DE\nO=Example\nKeyAlg=RSA2048\n";

        [Fact]
        public void SharedKey_GenerateCsr_SignJalnolio_ConvertToPkcs12AndDer()
        {
            using (var installation = new ServiceInstallation("[SANs]\nAppendSANs=1\n"))
            {
                installation.CreateCa();
                string certs = Path.Combine(installation.Folder, "LCMCertificates");
                string lcm = Path.Combine(installation.Folder, "LCMCommands");
                File.WriteAllText(Path.Combine(lcm, "Sign.mlc"), "[SSLWorkflow]\nElements=3\n1=GenerateCSR\n2=SignJALNOLIO\n3=end\n" + Requirements);
                File.WriteAllText(Path.Combine(lcm, "Pfx.mlc"), "[SSLWorkflow]\nElements=3\n1=ConvertToPKCS12\n2=end\n" + Requirements);
                File.WriteAllText(Path.Combine(lcm, "Der.mlc"), "[SSLWorkflow]\nElements=2\n1=ConvertToDER\n2=end\n" + Requirements);
                // PEM certificates for the conversions, signed for the shared key.
                string ca = Path.Combine(installation.Folder, "CA_JALNOLIO");
                foreach (string name in new[] { "pfx", "der" })
                {
                    installation.OpenSsl(ca, "req -new -key certificate-key2048.pem -subj /CN=" + name + ".example.local -out " + name + ".csr");
                    installation.OpenSsl(ca, "x509 -req -in " + name + ".csr -CA ca-root.pem -CAkey ca-key.pem -CAcreateserial -passin pass:KEY_PASSWORD_PLACEHOLDER -out " + Path.Combine(certs, name + ".cer"));
                }
                installation.Sql(Device + "('sign', 'sign.example.local', 'S1', 'Sign', 1, 0, datetime('now', 'localtime')), ('pfx', 'pfx.example.local', 'S2', 'Pfx', 1, 0, datetime('now', 'localtime')), ('der', 'der.example.local', 'S3', 'Der', 1, 0, datetime('now', 'localtime'))");

                Assert.Equal(0, installation.Run(120));
                Assert.True(installation.Devices().All(d => (long)d["Status"] == 7), installation.Log);

                string signed = installation.OpenSsl(certs, "x509 -inform der -in sign.cer -noout -subject -issuer -ext subjectAltName");
                Assert.Contains("CN = sign.example.local", signed);
                Assert.Contains("CN = JALNOLIO-CA", signed);
                Assert.Contains("DNS:sign.example.local", signed);
                installation.OpenSsl(certs, "x509 -inform der -in sign.cer -out sign.pem");
                Assert.Contains("sign.pem: OK", installation.OpenSsl(certs, "verify -CAfile ../CA_JALNOLIO/ca-root.pem sign.pem"));
                Assert.False(File.Exists(Path.Combine(certs, "sign.csr")));

                Assert.Contains("CN = pfx.example.local", installation.OpenSsl(certs, "pkcs12 -in pfx.pfx -passin pass:KEY_PASSWORD_PLACEHOLDER -nokeys -legacy"));
                Assert.Contains("CN = der.example.local", installation.OpenSsl(certs, "x509 -inform der -in der.cer -noout -subject"));
            }
        }

        [Fact]
        public void SingleKeys_GenerateCsrWithSans_ConvertCsrToDer()
        {
            using (var installation = new ServiceInstallation("[Settings]\nGenerateCSRWithSingleKeys=1\n[SANs]\nAppendSANs=3\nAutoGenerateShortName=1\nAppendIPAddressFromHostNameField=1\n"))
            {
                installation.CreateCa();
                File.WriteAllText(Path.Combine(installation.Folder, "LCMCommands", "Csr.mlc"), "[SSLWorkflow]\nElements=3\n1=GenerateCSR-x\n2=ConvertCSRToDER-x\n3=end\n" + Requirements);
                installation.Sql(Device + "('10.0.0.7', 'prn7.example.local', 'S1', 'Csr', 1, 0, datetime('now', 'localtime'))");

                Assert.Equal(0, installation.Run(120));
                string certs = Path.Combine(installation.Folder, "LCMCertificates");
                string csr = installation.OpenSsl(certs, "req -inform der -in prn7_x.csr -noout -subject -text");
                Assert.Contains("CN = prn7.example.local", csr);
                Assert.Contains("O = Example", csr);
                Assert.Contains("DNS:prn7.example.local, IP Address:10.0.0.7, DNS:prn7", csr);
                Assert.Contains("writing RSA key", installation.OpenSsl(certs, "rsa -in prn7_x.ppk -passin pass:KEY_PASSWORD_PLACEHOLDER -out key.pem"));
            }
        }
    }
}
