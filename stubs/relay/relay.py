#!/usr/bin/env python3
"""Stand-in for the company's server (the relay), which can't be had here.

    python3 stubs/relay/relay.py --port PORT [--state DIR]

Listens on 127.0.0.1 only. Enrollment codes and their companies come from companies.json beside
this file. It answers what Setup and the Helper ask of the real server:

  POST <any prefix>/enroll        {code, check: true} -> {ok, company}
                                  {code, hostname, os, arch, agent_type, rmm, remote}
                                  -> {ok, company, client_token, relay_url, rmm: {...}, remote: {...}}
  POST <any prefix>/remote-agent  (X-Helper-Token) {hostname, os, arch} -> {ok, remote: {...}}
  POST <any prefix>/ticket        (X-Helper-Token) the help request -> {ok, ticket}
  GET  <any prefix>/download/<agent>/<id>   a placeholder file for that agent

Client tokens, the ticket counter and the tickets themselves are kept in the state folder.
"""
import argparse
import json
import os
import secrets
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
LOCK = threading.Lock()


def load(path, default):
    try:
        with open(path, encoding="utf-8") as f:
            return json.load(f)
    except (OSError, ValueError):
        return default


def save(path, data):
    tmp = path + ".tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(data, f, indent=2)
    os.replace(tmp, path)


class Relay(BaseHTTPRequestHandler):
    companies = {}
    state = ""

    def log_message(self, fmt, *args):
        print("relay: " + fmt % args, flush=True)

    def answer(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def base(self, endpoint):
        """The address the client used, less the endpoint: the relay_url it should keep."""
        return "http://" + self.headers.get("Host", "127.0.0.1:%d" % self.server.server_port) + self.path[: -len(endpoint)]

    def tokens_path(self):
        return os.path.join(self.state, "tokens.json")

    def client(self):
        """The enrolled computer the request's token belongs to, or None."""
        token = self.headers.get("X-Helper-Token", "")
        with LOCK:
            return load(self.tokens_path(), {}).get(token) if token else None

    def remote_for(self, company):
        group = company.get("remote_group", "")
        if not group:
            return {"ok": False, "error": company["name"] + " has no remote support group yet."}
        return {"ok": True, "url": self.base_url + "/download/remote/" + group, "cert_sha256": ""}

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length)
        try:
            body = json.loads(raw.decode("utf-8"))
            if not isinstance(body, dict):
                raise ValueError("not an object")
        except ValueError:
            return self.answer(400, {"ok": False, "error": "The request wasn't valid JSON."})

        for endpoint in ("/enroll", "/remote-agent", "/ticket"):
            if self.path.endswith(endpoint):
                self.base_url = self.base(endpoint)
                return getattr(self, endpoint[1:].replace("-", "_"))(body)
        self.answer(404, {"ok": False, "error": "No such endpoint: " + self.path})

    def enroll(self, body):
        code = str(body.get("code", "")).strip().upper()
        company = self.companies.get(code)
        if company is None:
            return self.answer(404, {"ok": False, "error": "The enrollment code " + code + " isn't known. Check it with your IT contact."})
        if body.get("check") is True:
            return self.answer(200, {"ok": True, "company": company["name"]})

        token = secrets.token_hex(16)
        with LOCK:
            tokens = load(self.tokens_path(), {})
            tokens[token] = {"company": company["name"], "code": code, "hostname": body.get("hostname", "")}
            save(self.tokens_path(), tokens)
        reply = {"ok": True, "company": company["name"], "client_token": token, "relay_url": self.base_url}
        if body.get("rmm") is True:
            reply["rmm"] = {
                "ok": True, "error": "", "url": self.base_url + "/download/rmm/" + str(company["client_id"]),
                "api": company["api"], "client_id": company["client_id"], "site_id": company["site_id"],
                "agent_type": body.get("agent_type", "workstation"), "auth": secrets.token_hex(20), "insecure": False,
            }
        if body.get("remote") is True:
            reply["remote"] = self.remote_for(company)
        self.answer(200, reply)

    def refuse(self):
        self.answer(403, {"ok": False, "error": "This computer isn't registered with the support company (unknown or missing token)."})

    def remote_agent(self, body):
        client = self.client()
        if client is None:
            return self.refuse()
        company = self.companies[client["code"]]
        self.answer(200, {"ok": True, "company": company["name"], "remote": self.remote_for(company)})

    def ticket(self, body):
        client = self.client()
        if client is None:
            return self.refuse()
        with LOCK:
            counter = os.path.join(self.state, "ticket-counter")
            number = int(load(counter, 0)) + 1
            save(counter, number)
            folder = os.path.join(self.state, "tickets")
            os.makedirs(folder, exist_ok=True)
            save(os.path.join(folder, "%d.json" % number), dict(body, company=client["company"], hostname=client["hostname"]))
        self.answer(200, {"ok": True, "ticket": str(number)})

    def do_GET(self):
        parts = self.path.strip("/").split("/")
        if len(parts) >= 3 and parts[-3] == "download" and parts[-2] in ("rmm", "remote"):
            data = ("Placeholder for the %s agent download %s, served by the relay stand-in.\n" % (parts[-2], parts[-1])).encode()
            self.send_response(200)
            self.send_header("Content-Type", "application/octet-stream")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            return self.wfile.write(data)
        self.answer(404, {"ok": False, "error": "Not found"})


def main():
    p = argparse.ArgumentParser(description="Stand-in for the company's relay server")
    p.add_argument("--port", type=int, required=True)
    p.add_argument("--state", default=os.path.join(os.environ.get("IXROVO_STUBS_STATE", "/tmp/ixrovo-stubs"), "relay"))
    args = p.parse_args()
    os.makedirs(args.state, exist_ok=True)
    Relay.state = args.state
    Relay.companies = {k.upper(): v for k, v in load(os.path.join(HERE, "companies.json"), {}).items()}
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Relay)
    print("relay: listening on http://127.0.0.1:%d, state in %s" % (server.server_port, args.state), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
