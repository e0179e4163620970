#!/usr/bin/env python3
"""Stand-in for a networked printer of the legacy "LBP" family (a device that can't be had here).

It serves, on 127.0.0.1 only, the Remote UI pages WS2's code for that family expects: the login form,
the portal page with the serial number, /cctrlset.cgi, the key list /keymanage.cgi (disp_KeyInfo) and
each key's certificate details. It keeps its state in a folder: its keys (key.pem, cert.pem) and which
one serves TLS (usage 1) and 802.1X (usage 16); a key whose CSR waits for its certificate has usage 128. The certificates are real, made with openssl.
Every page may be asked for below /rps as well, and nothing it names is missing.

Usage: lbp_device.py PORT PASSWORD STATE_FOLDER [USER:PASSWORD]
With USER:PASSWORD the device sits behind a login manager's basic authentication.
"""
import base64
import json
import os
import secrets
import shutil
import subprocess
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT, PASSWORD, STATE = int(sys.argv[1]), sys.argv[2], sys.argv[3]
BASIC = "Basic " + base64.b64encode(sys.argv[4].encode()).decode() if len(sys.argv) > 4 else None
MODEL, SERIAL = "LBP352", "XYZ01234"
SESSIONS = set()
# The key and signature choices of the CSR form, as the Remote UI numbers them (KeyLength, SignatureAlgorithm).
KEYS = {"0": ["rsa:512"], "1": ["rsa:1024"], "2": ["rsa:2048"], "3": ["rsa:4096"], "4": ["ec", "-pkeyopt", "ec_paramgen_curve:P-256"],
        "5": ["ec", "-pkeyopt", "ec_paramgen_curve:P-384"], "6": ["ec", "-pkeyopt", "ec_paramgen_curve:P-521"]}
DIGESTS = {"1": "-sha256", "2": "-sha384", "3": "-sha512"}


def openssl(*args):
    return subprocess.run(["openssl", *args], capture_output=True, text=True, check=True).stdout


def load_keys():
    """The device's keys: a list of {id, name, usage}; the first start makes a self-signed Default Key."""
    path = os.path.join(STATE, "keys.json")
    if not os.path.exists(path):
        os.makedirs(os.path.join(STATE, "1"), exist_ok=True)
        folder = os.path.join(STATE, "1")
        openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365", "-subj", "/CN=" + MODEL,
                "-keyout", os.path.join(folder, "key.pem"), "-out", os.path.join(folder, "cert.pem"))
        save_keys([{"id": 1, "name": "Default Key", "usage": 1}])
    with open(path) as f:
        return json.load(f)


def save_keys(keys):
    with open(os.path.join(STATE, "keys.json"), "w") as f:
        json.dump(keys, f)


def certificate(key_id):
    """Serial, validity, issuer, signature algorithm and public key of a key's certificate (empty for a key whose CSR waits)."""
    if not os.path.exists(os.path.join(STATE, str(key_id), "cert.pem")):
        return "", "", "", "", "", ""
    text = openssl("x509", "-in", os.path.join(STATE, str(key_id), "cert.pem"), "-noout", "-serial", "-startdate",
                   "-enddate", "-issuer", "-nameopt", "multiline", "-text")
    lines = text.splitlines()
    fields = dict(line.split("=", 1) for line in lines if "=" in line and not line.startswith(" "))
    issuer_cn = next((line.split("=", 1)[1].strip() for line in lines if line.strip().startswith("commonName")), "")

    def date(value):  # "Mar  4 05:06:07 2026 GMT" -> "3/4/2026"
        month, day, _, year = value.split()[:4]
        months = ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"]
        return "%d/%d/%s" % (months.index(month) + 1, int(day), year)

    signature = text.split("Signature Algorithm:")[1].split()[0]
    key = ("RSA " if "rsaEncryption" in text else "ECDSA ") + text.split("Public-Key: (")[1].split(")")[0]
    return fields["serial"], date(fields["notBefore"]), date(fields["notAfter"]), issuer_cn, signature, key


def page(title, body, script=""):
    return ("<!DOCTYPE html><html><head><meta charset='utf-8'><title>Remote UI : %s : %s</title>"
            "<link rel='icon' href='data:,'><script>%s</script></head><body>%s</body></html>" % (title, MODEL, script, body))


LOGIN = page("Login", "<form name='login' method='post' action='login'>"
                      "<input type='radio' name='radio1' value='1'> System Manager Mode "
                      "<input type='password' name='password'><input type='submit' value='Log In'></form>")


class Handler(BaseHTTPRequestHandler):
    def logged_in(self):
        cookie = self.headers.get("Cookie", "")
        return any(part.strip() == "session=" + s for s in SESSIONS for part in cookie.split(";"))

    def reply(self, html, code=200, headers=()):
        data = html.encode()
        self.send_response(code)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        for header in headers:
            self.send_header(*header)
        self.end_headers()
        self.wfile.write(data)

    def route(self):
        """The path below an optional /rps and the query; None when basic authentication fails (answered 401)."""
        if BASIC and self.headers.get("Authorization") != BASIC:
            self.reply("<html><body><h1>401 Unauthorized</h1></body></html>", 401, [("WWW-Authenticate", 'Basic realm="Login Manager"')])
            return None, None
        url = urllib.parse.urlparse(self.path)
        path = url.path[4:] if url.path.startswith("/rps") else url.path
        return path.strip("/"), dict(urllib.parse.parse_qsl(url.query))

    def key_list(self):
        rows = "".join("<tr><td><script>disp_KeyInfo(%d,'%s',%d,1)</script>%s</td></tr>" % (
            k["id"], k["name"], k["usage"], "<a href='javascript:viewPropCsr(%d)'>CSR</a>" % k["id"] if k["usage"] == 128 else "")
            for k in load_keys())
        script = ("function disp_KeyInfo(id, name, usage, n) { document.write(\"<a href=\\\"javascript:load_certdetail(\" + id + \")\\\">\" + name + \"</a>\"); }"
                  "function load_certdetail(id) { location.href = 'keydetail.cgi?KeyID=' + id; }"
                  "function viewPropCsr(id) { location.href = 'keydetail.cgi?KeyID=' + id; }")
        return self.reply(page("Key and Certificate Settings", "<table>%s</table>" % rows, script))

    def new_key(self, query):
        """Makes a key of the asked kind and its CSR; the key waits (usage 128) for the certificate signed for it."""
        keys = load_keys()
        key_id = max(k["id"] for k in keys) + 1
        folder = os.path.join(STATE, str(key_id))
        shutil.rmtree(folder, ignore_errors=True)  # what a deleted key left
        os.makedirs(folder)
        subject = "".join("/%s=%s" % (name, query[field]) for name, field in
                          [("C", "CertCountry"), ("ST", "CertState"), ("L", "CertLocation"), ("O", "CertOrg"),
                           ("OU", "CertOrgUnit"), ("CN", "CertShareName")] if query.get(field))
        openssl("req", "-new", "-newkey", *KEYS.get(query.get("KeyLength"), KEYS["2"]), DIGESTS.get(query.get("SignatureAlgorithm"), "-sha256"),
                "-nodes", "-subj", subject or "/CN=" + MODEL,
                "-keyout", os.path.join(folder, "key.pem"), "-out", os.path.join(folder, "csr.pem"))
        keys.append({"id": key_id, "name": query.get("KeyName", "Key%d" % key_id), "usage": 128})
        save_keys(keys)
        with open(os.path.join(folder, "csr.pem")) as f:
            return self.reply(page("Key and Certificate Settings", "<textarea name='csr' rows='20' cols='70'>%s</textarea>" % f.read()))

    def install_certificate(self, body):
        """The multipart upload of the certificate signed for a pending CSR (its delimiters lack the leading --)."""
        boundary = self.headers["Content-Type"].split("boundary=")[1].strip('"').encode()
        fields = {}
        for part in body.split(boundary)[1:]:
            head, _, value = part.partition(b"\r\n\r\n")
            if b"name=" in head:
                name = head.split(b'name="')[1].split(b'"')[0].decode()
                fields[name] = value.rsplit(b"\r\n", 1)[0].rstrip(b"-")
        key_id = int(fields["KeyID"])
        folder = os.path.join(STATE, str(key_id))
        with open(os.path.join(folder, "upload.pem"), "wb") as f:
            f.write(fields["CsrFile"])
        key_public = openssl("pkey", "-in", os.path.join(folder, "key.pem"), "-pubout")
        upload = os.path.join(folder, "upload.pem")
        try:
            cert_public = openssl("x509", "-in", upload, "-noout", "-pubkey")
        except subprocess.CalledProcessError:  # a DER certificate
            openssl("x509", "-inform", "der", "-in", upload, "-out", upload)
            cert_public = openssl("x509", "-in", upload, "-noout", "-pubkey")
        keys = load_keys()
        if key_public == cert_public:
            os.replace(os.path.join(folder, "upload.pem"), os.path.join(folder, "cert.pem"))
            for key in keys:
                if key["id"] == key_id:
                    key["usage"] = 0
            save_keys(keys)
        return self.key_list()

    def redirect(self, location):
        self.send_response(303)
        self.send_header("Location", location)
        self.send_header("Content-Length", "0")
        self.end_headers()

    def temp_store(self, kind):
        folder = os.path.join(STATE, kind + "_temp")
        os.makedirs(folder, exist_ok=True)
        return folder

    def temp_list(self, cgi, kind, function):
        names = sorted(os.listdir(self.temp_store(kind)))
        rows = "".join("<tr><td><script>%s('%s')</script>%s</td></tr>" % (function, n, n) for n in names)
        return self.reply(page("Temporary Store", "<table>%s</table>" % rows, "function %s(name) {}" % function))

    def upload(self, body, kind, cgi):
        """A standard multipart upload into the temporary store; then the store's list."""
        boundary = b"--" + self.headers["Content-Type"].split("boundary=")[1].strip('"').encode()
        fields = {}
        for part in body.split(boundary)[1:]:
            head, _, value = part.partition(b"\r\n\r\n")
            if b'name="' in head:
                fields[head.split(b'name="')[1].split(b'"')[0].decode()] = value[:-2] if value.endswith(b"\r\n") else value
        name = os.path.basename(fields["FileName"].decode())
        with open(os.path.join(self.temp_store(kind), name), "wb") as f:
            f.write(fields["KeyFile"])
        return self.redirect("/%s?Action=GET_KEYREG&FileName=%s" % (cgi, urllib.parse.quote(name)))

    def register_pkcs12(self, query):
        """Makes a key of the uploaded PKCS#12 file, opened with its password."""
        source = os.path.join(self.temp_store("key"), os.path.basename(query.get("FileName", "")))
        keys = load_keys()
        key_id = max(k["id"] for k in keys) + 1
        folder = os.path.join(STATE, str(key_id))
        shutil.rmtree(folder, ignore_errors=True)
        os.makedirs(folder)
        password = "pass:" + query.get("KeyPasswd", "")
        try:
            openssl("pkcs12", "-in", source, "-passin", password, "-nokeys", "-clcerts", "-out", os.path.join(folder, "cert.pem"))
            openssl("pkcs12", "-in", source, "-passin", password, "-nocerts", "-nodes", "-out", os.path.join(folder, "key.pem"))
        except subprocess.CalledProcessError:
            shutil.rmtree(folder)
            return self.reply(page("Key and Certificate Settings", "<p>The password is wrong.</p>"))
        keys.append({"id": key_id, "name": query.get("KeyName", "Key%d" % key_id), "usage": 0})
        save_keys(keys)
        return self.redirect("/keymanage.cgi")

    def do_POST(self):
        path, _ = self.route()
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if path is None:
            return None
        if path == "keymanageCsrInst.cgi" and self.logged_in():
            return self.install_certificate(body)
        if path == "camanageinst.cgi" and self.logged_in():
            return self.upload(body, "ca", "camanage.cgi")
        if path == "keymanageinst.cgi" and self.logged_in():
            return self.upload(body, "key", "keymanage.cgi")
        form = dict(urllib.parse.parse_qsl(body.decode()))
        if path == "login":
            if form.get("password") == PASSWORD:
                session = secrets.token_hex(8)
                SESSIONS.add(session)
                return self.reply(page("Portal", "<table><tr><th>Serial Number</th><td>%s (%s)</td></tr></table>"
                                       "<a href='cctrlset.cgi'>Settings</a>" % (MODEL, SERIAL)),
                                  headers=[("Set-Cookie", "session=%s; Path=/" % session)])
            return self.reply(page("Login", "<p>Login failed.</p>") .replace("<body>", "<body>" + LOGIN.split("<body>")[1].split("</body>")[0]))
        return self.reply(page("Error", "<p>Not found.</p>"), 404)

    def do_GET(self):
        path, query = self.route()
        if path is None:
            return None
        if path in ("", "index.html"):
            return self.reply(LOGIN)
        if not self.logged_in():
            return self.reply(LOGIN)
        if path == "cctrlset.cgi":
            return self.reply(page("Settings", "<a href='cctrlset.cgi'>Device Control</a> <a href='keymanage.cgi'>Key and Certificate Settings</a>"))
        if path == "camanage.cgi":
            action, name = query.get("Action"), os.path.basename(query.get("FileName", ""))
            if action == "GO_CA_INSTKEYDEL":
                os.remove(os.path.join(self.temp_store("ca"), name))
                return self.redirect("/camanage.cgi?Action=GET_KEYREG")
            if action == "GO_INSTKEYREG":
                os.makedirs(os.path.join(STATE, "ca"), exist_ok=True)
                shutil.copy(os.path.join(self.temp_store("ca"), name), os.path.join(STATE, "ca", name))
                return self.redirect("/camanage.cgi")
            if action == "GET_KEYREG":
                return self.temp_list("camanage.cgi", "ca", "disp_InstCAInfo")
            names = sorted(os.listdir(os.path.join(STATE, "ca"))) if os.path.isdir(os.path.join(STATE, "ca")) else []
            return self.reply(page("CA Certificate Settings", "<ul>%s</ul>" % "".join("<li>%s</li>" % n for n in names)))
        if path == "keymanage.cgi" and query.get("Action") in ("GET_KEYREG", "GO_KEY_INSTKEYDEL", "SET_KEYPASSWD"):
            if query["Action"] == "GO_KEY_INSTKEYDEL":
                os.remove(os.path.join(self.temp_store("key"), os.path.basename(query.get("FileName", ""))))
                return self.redirect("/keymanage.cgi?Action=GET_KEYREG")
            if query["Action"] == "SET_KEYPASSWD":
                return self.register_pkcs12(query)
            return self.temp_list("keymanage.cgi", "key", "disp_InstKeyInfo")
        if path == "keymanage.cgi":
            if query.get("Action") == "GO_KEY_KEYDEL":
                save_keys([k for k in load_keys() if str(k["id"]) != query.get("KeyID")])
            return self.key_list()
        if path == "keymanageCsrGen.cgi" and query.get("Action") == "SET_NEWKEY":
            return self.new_key(query)
        if path == "secruiedit.cgi":
            if query.get("Action") == "SET_RUISECU":
                with open(os.path.join(STATE, "tls"), "w") as f:
                    f.write(query.get("UseRemoteUiSsl", "0"))
            state = open(os.path.join(STATE, "tls")).read() if os.path.exists(os.path.join(STATE, "tls")) else "1"
            return self.reply(page("TLS Settings", "<div id='contents'><div class='ContentModule'><div class='ContentOperation'>"
                                   "<fieldset><input type='button' value='Edit'></fieldset></div></div></div>",
                                   "function disp_onoff(v) {} disp_onoff(\"%s\");" % state).replace("</head><body>", "</head><body><script>disp_onoff(\"%s\");</script>" % state))
        if path == "netssl.cgi" and query.get("Action") == "GO_KEYSETUSE_SSL":
            keys = load_keys()
            for key in keys:
                key["usage"] = (key["usage"] | 1) if str(key["id"]) == query.get("KeyID") else (key["usage"] & ~1)
            save_keys(keys)
            return self.key_list()
        if path == "ieee802xedit.cgi":
            if query.get("Action") == "GO_KEYSETUSE_IEEE":
                keys = load_keys()
                for key in keys:
                    key["usage"] = (key["usage"] | 16) if str(key["id"]) == query.get("KeyID") else (key["usage"] & ~16)
                save_keys(keys)
                return self.key_list()
            if query.get("Action") == "SET_IEEE":
                with open(os.path.join(STATE, "ieee8021x.json"), "w") as f:
                    json.dump({"use": query.get("IEEE802XUse"), "tls": query.get("TLSUse"), "login": query.get("XLoginName")}, f)
            path_8021x = os.path.join(STATE, "ieee8021x.json")
            use = json.load(open(path_8021x))["use"] == "1" if os.path.exists(path_8021x) else False
            return self.reply(page("IEEE 802.1X Settings", "<form name='config_data'><input type='checkbox' name='dispIEEEUse'%s> Use IEEE 802.1X</form>"
                                   % (" checked" if use else "")))
        if path == "dsdevctrl.cgi" and query.get("CONTROL") == "HARD_RESET":
            with open(os.path.join(STATE, "restarts"), "a") as f:
                f.write("restart\n")
            return self.reply(page("Device Control", "<p class='mainmessage'>The device is restarting.</p>"))
        if path == "keydetail.cgi":
            serial, start, end, issuer, signature, key = certificate(int(query.get("KeyID", "0")))
            cells = ["<br>V3", "<br>" + serial, "<br>" + signature, "<br>" + key, "<br>" + start, "<br>" + end, issuer]
            return self.reply(page("Certificate Details", "<table id='PropertyListComponent'>%s</table>"
                                   % "".join("<tr><td>%s</td></tr>" % c for c in cells)))
        return self.reply(page("Error", "<p>Not found.</p>"), 404)

    def log_message(self, *args):
        pass


os.makedirs(STATE, exist_ok=True)
load_keys()
ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
