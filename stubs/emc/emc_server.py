#!/usr/bin/env python3
"""Stand-in for the EMC REST server (a management server that can't be had), on 127.0.0.1 only.

It serves the four calls SYNEBEX_Service's EMCOnboarding makes, with basic authentication and the
header X-Selnevel-API: 1, and keeps its device list:
  GET  api/v1/devices                    the device list (deviceId, ipv4Address, hostname)
  POST api/v1/plugin/printers/discover   body: a JSON string (IP or name); answers a task id, and the
                                         device appears in the list a moment later
  GET  api/v1/devices/details/<id>/      one device
  POST api/v1/devices/details/<id>/      replaces it (the hostname change)

Usage: emc_server.py PORT USER PASSWORD [NETWORK.json]
NETWORK.json maps the addresses discovery can reach to the host name the device reports, for
example {"127.0.0.1": "printer-old"}; a name that maps nowhere is not found.
"""
import base64
import itertools
import json
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT, USER, PASSWORD = int(sys.argv[1]), sys.argv[2], sys.argv[3]
NETWORK = json.load(open(sys.argv[4])) if len(sys.argv) > 4 else {}
DEVICES = []
TASK_IDS = itertools.count(1)
LOCK = threading.Lock()
DISCOVERY_SECONDS = 2


def discover(search):
    """Adds the device at search (an address, or a name the network knows) after a moment."""
    for address, hostname in NETWORK.items():
        if search in (address, hostname):
            with LOCK:
                if not any(d["ipv4Address"] == address for d in DEVICES):
                    DEVICES.append({"deviceId": str(len(DEVICES) + 1), "ipv4Address": address, "hostname": hostname})


class Handler(BaseHTTPRequestHandler):
    def authorized(self):
        expected = "Basic " + base64.b64encode((USER + ":" + PASSWORD).encode()).decode()
        if self.headers.get("Authorization") == expected and self.headers.get("X-Selnevel-API") == "1":
            return True
        self.reply(401, "Unauthorized")
        return False

    def reply(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        return json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"null")

    def device(self):
        parts = self.path.strip("/").split("/")
        if len(parts) == 5 and parts[:4] == ["api", "v1", "devices", "details"]:
            with LOCK:
                return next((d for d in DEVICES if d["deviceId"] == parts[4]), None)
        return None

    def do_GET(self):
        if not self.authorized():
            return
        if self.path.strip("/") == "api/v1/devices":
            with LOCK:
                return self.reply(200, DEVICES)
        device = self.device()
        return self.reply(200, device) if device else self.reply(404, "Not found")

    def do_POST(self):
        if not self.authorized():
            return
        if self.path.strip("/") == "api/v1/plugin/printers/discover":
            threading.Timer(DISCOVERY_SECONDS, discover, [self.body()]).start()
            return self.reply(200, str(next(TASK_IDS)))
        device = self.device()
        if not device:
            return self.reply(404, "Not found")
        with LOCK:
            device.update(self.body())
        return self.reply(200, device)

    def log_message(self, *args):
        pass


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
