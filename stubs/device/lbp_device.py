#!/usr/bin/env python3
"""Stand-in for a networked printer of the legacy "LBP" family (a device that can't be had here).

It serves, on 127.0.0.1 only, the Remote UI pages WS2's code for that family expects: the login form,
the portal page with the serial number, /cctrlset.cgi, the key list /keymanage.cgi (disp_KeyInfo) and
each key's certificate details. It keeps its state in a folder: its keys (key.pem, cert.pem) and which
one serves TLS (usage 1) and 802.1X (usage 16). The certificates are real, made with openssl.
Every page may be asked for below /rps as well, and nothing it names is missing.

Usage: lbp_device.py PORT PASSWORD STATE_FOLDER
"""
import json
import os
import secrets
import subprocess
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT, PASSWORD, STATE = int(sys.argv[1]), sys.argv[2], sys.argv[3]
MODEL, SERIAL = "LBP352", "XYZ01234"
SESSIONS = set()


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
    """Serial, validity and issuer of a key's certificate."""
    text = openssl("x509", "-in", os.path.join(STATE, str(key_id), "cert.pem"), "-noout", "-serial", "-startdate",
                   "-enddate", "-issuer", "-nameopt", "multiline")
    lines = text.splitlines()
    fields = dict(line.split("=", 1) for line in lines if "=" in line and not line.startswith(" "))
    issuer_cn = next((line.split("=", 1)[1].strip() for line in lines if line.strip().startswith("commonName")), "")

    def date(value):  # "Mar  4 05:06:07 2026 GMT" -> "3/4/2026"
        month, day, _, year = value.split()[:4]
        months = ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"]
        return "%d/%d/%s" % (months.index(month) + 1, int(day), year)

    return fields["serial"], date(fields["notBefore"]), date(fields["notAfter"]), issuer_cn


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
        url = urllib.parse.urlparse(self.path)
        path = url.path[4:] if url.path.startswith("/rps") else url.path
        return path.strip("/"), dict(urllib.parse.parse_qsl(url.query))

    def do_POST(self):
        path, _ = self.route()
        form = dict(urllib.parse.parse_qsl(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()))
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
        if path in ("", "index.html"):
            return self.reply(LOGIN)
        if not self.logged_in():
            return self.reply(LOGIN)
        if path == "cctrlset.cgi":
            return self.reply(page("Settings", "<a href='cctrlset.cgi'>Device Control</a> <a href='keymanage.cgi'>Key and Certificate Settings</a>"))
        if path == "keymanage.cgi":
            rows = "".join("<tr><td><script>disp_KeyInfo(%d,'%s',%d,1)</script></td></tr>" % (k["id"], k["name"], k["usage"])
                           for k in load_keys())
            script = ("function disp_KeyInfo(id, name, usage, n) { document.write(\"<a href=\\\"javascript:load_certdetail(\" + id + \")\\\">\" + name + \"</a>\"); }"
                      "function load_certdetail(id) { location.href = 'keydetail.cgi?KeyID=' + id; }")
            return self.reply(page("Key and Certificate Settings", "<table>%s</table>" % rows, script))
        if path == "keydetail.cgi":
            serial, start, end, issuer = certificate(int(query.get("KeyID", "0")))
            cells = ["<br>V3", "<br>" + serial, "<br>sha256WithRSAEncryption", "<br>RSA", "<br>" + start, "<br>" + end, issuer]
            return self.reply(page("Certificate Details", "<table id='PropertyListComponent'>%s</table>"
                                   % "".join("<tr><td>%s</td></tr>" % c for c in cells)))
        return self.reply(page("Error", "<p>Not found.</p>"), 404)

    def log_message(self, *args):
        pass


os.makedirs(STATE, exist_ok=True)
load_keys()
ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
