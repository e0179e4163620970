// Stand-in for a certificate authority's servers (servers that can't be had), on 127.0.0.1 only, signing with
// a test CA that it makes at start (its certificate is written to FOLDER/ca.pem):
//  - SCEP: GET /certsrv/mscep_admin/ shows a new one-time challenge password; GET /certsrv/mscep/mscep.dll
//    ?operation=GetCACert answers the RA certificate; ?operation=PKIOperation (POST, or GET with message=<base64>)
//    checks the signed request, decrypts the enveloped CSR, checks its challenge password (a one-time one or
//    FIXEDCHALLENGE) and answers a CertRep signed by the RA, the issued certificate enveloped for the requester.
//    Mono reads no certs-only PKCS#7 (X509Certificate2Collection.Import), so GetCACert answers the RA certificate
//    alone and the CertRep envelope holds the certificate's DER where SCEP puts a certs-only PKCS#7.
//  - REST: POST /api/token (basic authentication APIUSER:APIPASSWORD) answers {"token":"..."} and makes it the one
//    valid token; POST /api/requests[?approval=manual] (a valid bearer token or basic authentication, body: a PEM
//    CSR) issues at once or keeps the request pending; GET /api/requests/<id> answers its status (and certificate);
//    GET /api/requests/<id>/certificate the PEM certificate once issued (else 404); POST /api/requests/<id>/approve
//    or /deny (basic authentication) decides a pending request. Wrong credentials: 401 {"error":"unauthorized"}.
// Usage: dotnet CaServer.dll PORT FOLDER APIUSER APIPASSWORD [FIXEDCHALLENGE]
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

class CaServer
{
    const string MessageType = "2.16.840.1.113733.1.9.2", PkiStatus = "2.16.840.1.113733.1.9.3", FailInfo = "2.16.840.1.113733.1.9.4",
        SenderNonce = "2.16.840.1.113733.1.9.5", RecipientNonce = "2.16.840.1.113733.1.9.6", TransactionId = "2.16.840.1.113733.1.9.7",
        Data = "1.2.840.113549.1.7.1";

    static X509Certificate2 _ca, _ra;
    static string _user, _password, _fixedChallenge, _token;
    static readonly HashSet<string> Challenges = new HashSet<string>();
    static readonly List<(string Status, string Csr, string Certificate)> Requests = new List<(string, string, string)>();

    static void Main(string[] args)
    {
        (_user, _password, _fixedChallenge) = (args[2], args[3], args.Length > 4 ? args[4] : null);
        RSA caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=Test Issuing CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        _ca = caRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
        RSA raKey = RSA.Create(2048);
        var raRequest = new CertificateRequest("CN=Test SCEP RA", raKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        raRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        using (X509Certificate2 ra = raRequest.Create(_ca, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1), new byte[] { 1 }))
            _ra = ra.CopyWithPrivateKey(raKey);
        File.WriteAllText(Path.Combine(args[1], "ca.pem"), _ca.ExportCertificatePem() + "\n");

        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            try { Handle(context.Request, context.Response); }
            catch (Exception e)
            {
                Console.WriteLine(e);
                try { Answer(context.Response, 400, "text/plain", Encoding.UTF8.GetBytes(e.Message)); } catch (ObjectDisposedException) { }
            }
        }
    }

    static void Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        string path = request.Url.AbsolutePath.TrimEnd('/');
        byte[] body;
        using (var buffer = new MemoryStream()) { request.InputStream.CopyTo(buffer); body = buffer.ToArray(); }
        string[] parts = path.Split('/');
        if (path == "/certsrv/mscep_admin")
        {
            string challenge = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
            lock (Challenges) Challenges.Add(challenge);
            Answer(response, 200, "text/html", Encoding.UTF8.GetBytes("<html><body><p>The enrollment challenge password is: <b> " + challenge + " </b></p></body></html>"));
        }
        else if (path == "/certsrv/mscep/mscep.dll" && request.QueryString["operation"] == "GetCACert")
            Answer(response, 200, "application/x-x509-ca-cert", _ra.RawData);
        else if (path == "/certsrv/mscep/mscep.dll" && request.QueryString["operation"] == "PKIOperation")
            Answer(response, 200, "application/x-pki-message", Scep(request.HttpMethod == "POST" ? body : Convert.FromBase64String(request.QueryString["message"])));
        else if (path == "/api/token" && request.HttpMethod == "POST")
        {
            if (!BasicAuthenticated(request)) { Unauthorized(response); return; }
            _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            Json(response, 200, "{\"token\":\"" + _token + "\"}");
        }
        else if (path == "/api/requests" && request.HttpMethod == "POST")
        {
            if (!BasicAuthenticated(request) && (_token == null || request.Headers["Authorization"] != "Bearer " + _token)) { Unauthorized(response); return; }
            string csr = Encoding.UTF8.GetString(body);
            lock (Requests)
            {
                Requests.Add(request.QueryString["approval"] == "manual" ? ("pending", csr, null) : ("issued", csr, IssuePem(csr)));
                Json(response, 200, Status(Requests.Count));
            }
        }
        else if (parts.Length >= 4 && parts[1] == "api" && parts[2] == "requests" && int.TryParse(parts[3], out int id) && id >= 1 && id <= Requests.Count)
        {
            lock (Requests)
            {
                var entry = Requests[id - 1];
                if (parts.Length == 4)
                    Json(response, 200, Status(id));
                else if (parts[4] == "certificate")
                    Answer(response, entry.Certificate == null ? 404 : 200, "application/x-pem-file", Encoding.UTF8.GetBytes(entry.Certificate ?? entry.Status));
                else if (!BasicAuthenticated(request))
                    Unauthorized(response);
                else if (entry.Status == "pending" && (parts[4] == "approve" || parts[4] == "deny"))
                {
                    Requests[id - 1] = parts[4] == "approve" ? ("issued", entry.Csr, IssuePem(entry.Csr)) : ("denied", entry.Csr, null);
                    Json(response, 200, Status(id));
                }
                else
                    Json(response, 409, Status(id));
            }
        }
        else
            Answer(response, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
    }

    /// <summary>Signs a request with the test CA: its subject and extensions, one year.</summary>
    static string Issue(CertificateRequest request)
    {
        using (X509Certificate2 certificate = request.Create(_ca, DateTimeOffset.Now.AddMinutes(-5), DateTimeOffset.Now.AddYears(1), RandomNumberGenerator.GetBytes(8)))
            return certificate.ExportCertificatePem() + "\n";
    }

    static string IssuePem(string csr) =>
        Issue(CertificateRequest.LoadSigningRequestPem(csr, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions, RSASignaturePadding.Pkcs1));

    static string Status(int id)
    {
        var entry = Requests[id - 1];
        return "{\"id\":\"" + id + "\",\"status\":\"" + entry.Status + "\"" + (entry.Certificate == null ? "" : ",\"certificate\":\"" + entry.Certificate.Replace("\n", "\\n") + "\"") + "}";
    }

    /// <summary>One SCEP PKCSReq: checks the requester's signature, decrypts the CSR, checks its challenge
    /// password and answers a CertRep (SUCCESS with the certificate, else FAILURE badRequest).</summary>
    static byte[] Scep(byte[] message)
    {
        var signed = new SignedCms();
        signed.Decode(message);
        signed.CheckSignature(true);
        SignerInfo signer = signed.SignerInfos[0];
        var envelope = new EnvelopedCms();
        envelope.Decode(signed.ContentInfo.Content);
        envelope.Decrypt(new X509Certificate2Collection(_ra));
        // Windows' (and Mono's) EnvelopedCms puts data content into an OCTET STRING before it encrypts it.
        byte[] csrDer = envelope.ContentInfo.Content[0] == 0x04 ? new AsnReader(envelope.ContentInfo.Content, AsnEncodingRules.BER).ReadOctetString() : envelope.ContentInfo.Content;
        CertificateRequest csr = CertificateRequest.LoadSigningRequest(csrDer, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions, RSASignaturePadding.Pkcs1);
        AsnEncodedData challengeAttribute = csr.OtherRequestAttributes.FirstOrDefault(a => a.Oid.Value == "1.2.840.113549.1.9.7");
        string challenge = challengeAttribute == null ? "" : ReadString(challengeAttribute.RawData);
        bool accepted;
        lock (Challenges) accepted = challenge == _fixedChallenge || Challenges.Remove(challenge);
        Console.WriteLine("SCEP request for " + csr.SubjectName.Name + (accepted ? ": issued" : ": wrong challenge password"));

        byte[] content = null;
        if (accepted)
        {
            byte[] issued = X509Certificate2.CreateFromPem(Issue(csr)).RawData;
            var reply = new EnvelopedCms(new ContentInfo(issued), envelope.ContentEncryptionAlgorithm);
            reply.Encrypt(new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, signer.Certificate));
            content = reply.Encode();
        }
        var nonce = new AsnWriter(AsnEncodingRules.DER);
        nonce.WriteOctetString(RandomNumberGenerator.GetBytes(16));
        var attributes = new List<(string, byte[])> { (MessageType, Printable("3")), (PkiStatus, Printable(accepted ? "0" : "2")),
            (TransactionId, SignedAttribute(signer, TransactionId)), (RecipientNonce, SignedAttribute(signer, SenderNonce)), (SenderNonce, nonce.Encode()) };
        if (!accepted) attributes.Add((FailInfo, Printable("2")));
        return SignedByRa(signer.DigestAlgorithm.Value, content, attributes);
    }

    /// <summary>CMS SignedData signed by the RA with the attributes given (besides content type and message digest);
    /// without content (a failure reply) it carries no eContent, which SignedCms can't sign.</summary>
    static byte[] SignedByRa(string digestOid, byte[] content, List<(string Oid, byte[] Value)> attributes)
    {
        HashAlgorithmName hash = HashAlgorithmName.FromOid(digestOid);
        var contentType = new AsnWriter(AsnEncodingRules.DER);
        contentType.WriteObjectIdentifier(Data);
        var digest = new AsnWriter(AsnEncodingRules.DER);
        digest.WriteOctetString(CryptographicOperations.HashData(hash, content ?? Array.Empty<byte>()));
        attributes.Add(("1.2.840.113549.1.9.3", contentType.Encode()));
        attributes.Add(("1.2.840.113549.1.9.4", digest.Encode()));
        var set = new AsnWriter(AsnEncodingRules.DER);
        set.PushSetOf();
        foreach (var (oid, value) in attributes)
        {
            set.PushSequence();
            set.WriteObjectIdentifier(oid);
            set.PushSetOf();
            set.WriteEncodedValue(value);
            set.PopSetOf();
            set.PopSequence();
        }
        set.PopSetOf();
        byte[] signedAttributes = set.Encode();
        var explicit0 = new Asn1Tag(TagClass.ContextSpecific, 0, true);
        var w = new AsnWriter(AsnEncodingRules.DER);
        w.PushSequence();
        w.WriteObjectIdentifier("1.2.840.113549.1.7.2");
        w.PushSequence(explicit0);
        w.PushSequence();
        w.WriteInteger(1);
        w.PushSetOf();
        w.PushSequence();
        w.WriteObjectIdentifier(digestOid);
        w.PopSequence();
        w.PopSetOf();
        w.PushSequence();
        w.WriteObjectIdentifier(Data);
        if (content != null)
        {
            w.PushSequence(explicit0);
            w.WriteOctetString(content);
            w.PopSequence(explicit0);
        }
        w.PopSequence();
        w.PushSetOf(explicit0);
        w.WriteEncodedValue(_ra.RawData);
        w.PopSetOf(explicit0);
        w.PushSetOf();
        w.PushSequence();
        w.WriteInteger(1);
        w.PushSequence();
        w.WriteEncodedValue(_ra.IssuerName.RawData);
        w.WriteInteger(_ra.SerialNumberBytes.Span);
        w.PopSequence();
        w.PushSequence();
        w.WriteObjectIdentifier(digestOid);
        w.PopSequence();
        // The signed attributes are signed as a SET OF and sent as [0] IMPLICIT.
        w.WriteEncodedValue(new byte[] { 0xA0 }.Concat(signedAttributes.Skip(1)).ToArray());
        w.PushSequence();
        w.WriteObjectIdentifier("1.2.840.113549.1.1.1");
        w.PopSequence();
        w.WriteOctetString(_ra.GetRSAPrivateKey().SignData(signedAttributes, hash, RSASignaturePadding.Pkcs1));
        w.PopSequence();
        w.PopSetOf();
        w.PopSequence();
        w.PopSequence(explicit0);
        w.PopSequence();
        return w.Encode();
    }

    static byte[] SignedAttribute(SignerInfo signer, string oid) =>
        signer.SignedAttributes.Cast<CryptographicAttributeObject>().First(a => a.Oid.Value == oid).Values[0].RawData;

    static string ReadString(byte[] der)
    {
        var reader = new AsnReader(der, AsnEncodingRules.BER);
        return reader.ReadCharacterString((UniversalTagNumber)reader.PeekTag().TagValue);
    }

    static byte[] Printable(string text)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        writer.WriteCharacterString(UniversalTagNumber.PrintableString, text);
        return writer.Encode();
    }

    static bool BasicAuthenticated(HttpListenerRequest request) =>
        request.Headers["Authorization"] == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_user + ":" + _password));

    static void Unauthorized(HttpListenerResponse response) => Json(response, 401, "{\"error\":\"unauthorized\"}");

    static void Json(HttpListenerResponse response, int status, string json) => Answer(response, status, "application/json", Encoding.UTF8.GetBytes(json));

    static void Answer(HttpListenerResponse response, int status, string type, byte[] body)
    {
        response.StatusCode = status;
        response.ContentType = type;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
        response.Close();
    }
}
