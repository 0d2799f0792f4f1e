#!/usr/bin/env python3
"""Stand-in for the remote-desktop service (the real one is not rebuilt), in memory over HTTPS.

Host side (what ApiClient calls): enrollment, pairing, host revoke and sessions (consent, frames,
input, end), the host authenticated by X-Device-Id and its host secret as a Bearer token.
Operator side (the viewer, no authentication, for local tries and tests):
  POST /operator/enrollment-codes               -> {"code"}
  POST /operator/pairings/claim {"code"}         -> {"pairing_id", "device_id", "project_id"}
  POST /operator/sessions {"device_id", "permissions", "note"} -> session
  POST /operator/sessions/ID/input {"events": [...]}  queues input events
  GET  /operator/sessions/ID                     -> session with frame count and size
  GET  /operator/sessions/ID/frame               -> latest JPEG
  POST /operator/sessions/ID/end                 -> session
Settings: STUB_PAIRING_TTL (seconds a pairing code lives, default 600), STUB_POLL_DELAY (seconds a
pairing status poll waits before it answers, default 0).
"""
import json
import os
import re
import secrets
import ssl
import sys
import threading
import time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

PROJECT_ID = "prj_stub"
ALPHABET = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"
lock = threading.Lock()
enroll_codes = {}   # code -> expiry
devices = {}        # device_id -> {host_secret, public_key_spki, name, revoked}
pairings = {}       # pairing_id -> {...}
sessions = {}       # session_id -> {...}


class ApiError(Exception):
    def __init__(self, status, code, message):
        super().__init__(message)
        self.status, self.code, self.message = status, code, message


def new_code():
    return "-".join("".join(secrets.choice(ALPHABET) for _ in range(4)) for _ in range(3))


def iso(ts):
    return datetime.fromtimestamp(ts, timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")


def key_in_use(spki):
    return any(d["public_key_spki"] == spki for d in devices.values()) or any(
        p["public_key_spki"] == spki and p["status"] in ("pending", "claimed") for p in pairings.values())


def add_device(name, spki, host_secret):
    device_id = "dev_" + secrets.token_hex(8)
    devices[device_id] = {"host_secret": host_secret, "public_key_spki": spki, "name": name, "revoked": False}
    return device_id


def pairing_status(p):
    if p["status"] == "pending" and time.time() >= p["expires"]:
        p["status"] = "expired"
    return p["status"]


def snapshot(s):
    return {k: s[k] for k in ("id", "state", "device_id", "requested_permissions", "granted_permissions", "note")}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("stub: " + (fmt % args) + "\n")

    def do_GET(self):
        self.dispatch("GET")

    def do_POST(self):
        self.dispatch("POST")

    def dispatch(self, method):
        url = urlparse(self.path)
        length = int(self.headers.get("Content-Length") or 0)
        self.raw = self.rfile.read(length) if length else b""
        self.query = parse_qs(url.query)
        try:
            for pattern, verb, handler in ROUTES:
                match = re.fullmatch(pattern, url.path)
                if match and verb == method:
                    with lock:
                        result = handler(self, *match.groups())
                    if isinstance(result, bytes):
                        return self.reply(200, result, "image/jpeg")
                    return self.reply(200, json.dumps(result).encode(), "application/json")
            raise ApiError(404, "not_found", "Risorsa non trovata.")
        except ApiError as e:
            self.reply(e.status, json.dumps({"code": e.code, "message": e.message}).encode(), "application/json")

    def reply(self, status, body, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        try:
            return json.loads(self.raw or b"{}")
        except ValueError:
            raise ApiError(400, "invalid_json", "Corpo JSON non valido.")

    def bearer(self):
        value = self.headers.get("Authorization", "")
        return value[7:] if value.startswith("Bearer ") else None

    def device(self):
        device_id = self.headers.get("X-Device-Id", "")
        d = devices.get(device_id)
        token = self.bearer()
        if d is None or d["revoked"] or token is None or not secrets.compare_digest(token, d["host_secret"]):
            raise ApiError(401, "unauthorized", "Credenziali host non valide.")
        return device_id

    def host_session(self, session_id):
        s = sessions.get(session_id)
        if s is None or s["device_id"] != self.device():
            raise ApiError(404, "session_not_found", "Sessione non trovata.")
        return s

    def pairing(self, pairing_id):
        p = pairings.get(pairing_id)
        if p is None or self.bearer() != p["client_token"]:
            raise ApiError(404, "pairing_not_found", "Abbinamento non trovato.")
        return p

    # --- host side ---
    def enroll(self):
        b = self.body()
        code = (b.get("code") or "").strip().upper()
        if enroll_codes.pop(code, 0) < time.time():
            raise ApiError(400, "invalid_enrollment_code", "Codice di enrollment non valido o scaduto.")
        if key_in_use(b.get("public_key_spki")):
            enroll_codes[code] = time.time() + 600
            raise ApiError(409, "device_key_duplicate", "Chiave pubblica già registrata.")
        host_secret = secrets.token_urlsafe(32)
        return {"device_id": add_device(b.get("device_name"), b.get("public_key_spki"), host_secret),
                "host_secret": host_secret, "project_id": PROJECT_ID}

    def create_pairing(self):
        b = self.body()
        if not b.get("public_key_spki"):
            raise ApiError(400, "invalid_request", "public_key_spki mancante.")
        if key_in_use(b["public_key_spki"]):
            raise ApiError(409, "device_key_duplicate", "Chiave pubblica già registrata.")
        pairing_id = "pai_" + secrets.token_hex(8)
        p = {"pairing_id": pairing_id, "code": new_code(), "client_token": secrets.token_urlsafe(24),
             "host_secret": secrets.token_urlsafe(32), "public_key_spki": b["public_key_spki"],
             "metadata": b.get("metadata") or {}, "expires": time.time() + float(os.environ.get("STUB_PAIRING_TTL", "600")),
             "status": "pending", "device_id": None}
        pairings[pairing_id] = p
        return {k: p[k] for k in ("pairing_id", "code", "client_token", "host_secret")} | {"expires_at": iso(p["expires"])}

    def poll_pairing(self, pairing_id):
        time.sleep(float(os.environ.get("STUB_POLL_DELAY", "0")))
        p = self.pairing(pairing_id)
        claimed = pairing_status(p) == "claimed"
        return {"status": p["status"], "expires_at": iso(p["expires"]),
                "device_id": p["device_id"], "project_id": PROJECT_ID if claimed else None}

    def revoke_pairing(self, pairing_id):
        p = self.pairing(pairing_id)
        if pairing_status(p) == "claimed":
            devices[p["device_id"]]["revoked"] = True
        elif p["status"] == "pending":
            p["status"] = "cancelled"
        return {"status": p["status"]}

    def revoke_host(self):
        devices[self.device()]["revoked"] = True
        return {"revoked": True, "already_revoked": False}

    def pending_sessions(self):
        device_id = self.device()
        return [snapshot(s) for s in sessions.values() if s["device_id"] == device_id and s["state"] == "pending"]

    def get_session(self, session_id):
        return snapshot(self.host_session(session_id))

    def consent(self, session_id):
        s = self.host_session(session_id)
        if s["state"] != "pending":
            raise ApiError(409, "consent_not_pending", "La sessione non attende un consenso.")
        b = self.body()
        granted = list(b.get("granted_permissions") or [])
        if b.get("choice") == "reject":
            s["state"], s["granted_permissions"] = "rejected", []
        elif not granted or any(g not in s["requested_permissions"] for g in granted):
            raise ApiError(400, "invalid_permissions", "Permessi concessi non richiesti.")
        else:
            s["state"], s["granted_permissions"] = "active", granted
        return snapshot(s)

    def active(self, session_id):
        s = self.host_session(session_id)
        if s["state"] != "active":
            raise ApiError(409, "session_ended" if s["state"] == "ended" else "session_not_active", "Sessione non attiva.")
        return s

    def frame(self, session_id):
        s = self.active(session_id)
        if not self.raw.startswith(b"\xff\xd8"):
            raise ApiError(400, "invalid_frame", "Il frame non è un JPEG.")
        replaced = s["frame_seq"] if s["frame"] is not None and not s["frame_read"] else None
        s["dropped"] += replaced is not None
        s["frame_seq"] += 1
        s["frame"], s["frame_read"] = self.raw, False
        s["frame_size"] = [int(self.query.get(k, ["0"])[0]) for k in ("width", "height")]
        viewers = int(time.time() - s["viewer_seen"] < 10)
        return {"accepted": True, "seq": s["frame_seq"], "replaced_seq": replaced, "viewers": viewers, "dropped_frames": s["dropped"]}

    def input(self, session_id):
        s = self.active(session_id)
        start = int(self.query.get("from", ["0"])[0])
        events = [e for e in s["input"] if e["seq"] >= start]
        return {"next_seq": len(s["input"]), "events": events}

    def end(self, session_id):
        s = self.host_session(session_id)
        s["state"] = "ended"
        return snapshot(s)

    # --- operator side ---
    def op_enroll_code(self):
        code = new_code()
        enroll_codes[code] = time.time() + 600
        return {"code": code}

    def op_claim(self):
        code = (self.body().get("code") or "").strip().upper()
        for p in pairings.values():
            if p["code"] == code and pairing_status(p) == "pending":
                p["status"] = "claimed"
                p["device_id"] = add_device(p["metadata"].get("device_name"), p["public_key_spki"], p["host_secret"])
                return {"pairing_id": p["pairing_id"], "device_id": p["device_id"], "project_id": PROJECT_ID}
        raise ApiError(404, "pairing_code_invalid", "Codice di abbinamento non valido o scaduto.")

    def op_session(self):
        b = self.body()
        if b.get("device_id") not in devices or devices[b["device_id"]]["revoked"]:
            raise ApiError(404, "device_not_found", "Dispositivo non trovato.")
        session_id = "ses_" + secrets.token_hex(8)
        sessions[session_id] = {"id": session_id, "state": "pending", "device_id": b["device_id"],
                                "requested_permissions": b.get("permissions") or ["view"], "granted_permissions": [],
                                "note": b.get("note"), "frame": None, "frame_seq": 0, "frame_read": False,
                                "frame_size": [0, 0], "dropped": 0, "viewer_seen": 0, "input": []}
        return snapshot(sessions[session_id])

    def op_find(self, session_id):
        if session_id not in sessions:
            raise ApiError(404, "session_not_found", "Sessione non trovata.")
        return sessions[session_id]

    def op_input(self, session_id):
        s = self.op_find(session_id)
        for e in self.body().get("events") or []:
            s["input"].append(dict(e, seq=len(s["input"])))
        return {"next_seq": len(s["input"])}

    def op_get(self, session_id):
        s = self.op_find(session_id)
        return snapshot(s) | {"frames": s["frame_seq"], "frame_size": s["frame_size"], "dropped_frames": s["dropped"]}

    def op_frame(self, session_id):
        s = self.op_find(session_id)
        if s["frame"] is None:
            raise ApiError(404, "no_frame", "Nessun frame ricevuto.")
        s["frame_read"], s["viewer_seen"] = True, time.time()
        return s["frame"]

    def op_end(self, session_id):
        s = self.op_find(session_id)
        s["state"] = "ended"
        return snapshot(s)


ID = r"([A-Za-z0-9._:-]+)"
ROUTES = [
    (r"/v1/hosts/enroll", "POST", Handler.enroll),
    (r"/v1/pairings", "POST", Handler.create_pairing),
    (rf"/v1/pairings/{ID}", "GET", Handler.poll_pairing),
    (rf"/v1/pairings/{ID}/revoke", "POST", Handler.revoke_pairing),
    (r"/v1/host/revoke", "POST", Handler.revoke_host),
    (r"/v1/host/sessions", "GET", Handler.pending_sessions),
    (rf"/v1/host/sessions/{ID}", "GET", Handler.get_session),
    (rf"/v1/host/sessions/{ID}/consent", "POST", Handler.consent),
    (rf"/v1/host/sessions/{ID}/frames", "POST", Handler.frame),
    (rf"/v1/host/sessions/{ID}/input", "GET", Handler.input),
    (rf"/v1/host/sessions/{ID}/end", "POST", Handler.end),
    (r"/operator/enrollment-codes", "POST", Handler.op_enroll_code),
    (r"/operator/pairings/claim", "POST", Handler.op_claim),
    (r"/operator/sessions", "POST", Handler.op_session),
    (rf"/operator/sessions/{ID}", "GET", Handler.op_get),
    (rf"/operator/sessions/{ID}/input", "POST", Handler.op_input),
    (rf"/operator/sessions/{ID}/frame", "GET", Handler.op_frame),
    (rf"/operator/sessions/{ID}/end", "POST", Handler.op_end),
]

if __name__ == "__main__":
    port, cert, key = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    server = ThreadingHTTPServer(("localhost", port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print(f"stand-in service on https://localhost:{port}", flush=True)
    server.serve_forever()
