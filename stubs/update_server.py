#!/usr/bin/env python3
"""Stand-in for the DNSto.me update service, which cannot be reached from here.

A small working replacement written from what the client sends and parses. It is an HTTP proxy:
the client reaches it through http_proxy for both http and https (CONNECT, answered with this
stand-in's own certificate), and it serves, by host name:
  <server host>       /client/register.php, /settings.php, /ducupdate.php, /notices.php,
                      /ext/host-actions.php, /ext/menu-items-json.php
  ip1./ip2.<host>     the echo service: the address the request came from
  dnsto.me            /duc/<channel>/manifest.json and its .sig, signed with this stand-in's own
                      key (not the maker's, so the client must reject it)
and the ipcast query over UDP. Accounts, notices, alerts and menu entries come from accounts.json;
registrations, recorded IP addresses and added or removed hosts are kept in <state>/state.json.

    update_server.py [--port 8880] [--udp-port 8253] [--data accounts.json] [--state DIR]
"""
import argparse
import base64
import copy
import hashlib
import hmac
import http.server
import ipaddress
import json
import os
import secrets
import socket
import socketserver
import ssl
import subprocess
import sys
import threading
from urllib.parse import parse_qs, urlsplit, unquote
from xml.sax.saxutils import escape, quoteattr

# ducapi.UpdateResult
UPDATED, NO_CHANGE, NOT_RESOLVED, DISABLED, NO_ADDRESS, NO_KEY_EXISTS, SERVER_CRYPT_ERROR = 1, 2, 5, 6, 10, 14, 13


class Service:
    def __init__(self, data, server_host, state_file):
        self.state_file = state_file
        saved = {"accounts": data["accounts"], "clients": {}, "ips": {}}
        if os.path.exists(state_file):
            with open(state_file) as f:
                saved = json.load(f)
        self.data = data
        self.server_host = server_host
        self.accounts = {a["username"].lower(): a for a in saved["accounts"]}
        self.clients = {cid: (key, self.accounts[user]) for cid, (key, user) in saved["clients"].items()}
        self.ips = saved["ips"]   # host full name -> last IP sent
        self.lock = threading.Lock()

    def save(self):
        # Called with the lock held.
        with open(self.state_file, "w") as f:
            json.dump({"accounts": list(self.accounts.values()), "ips": self.ips,
                       "clients": {cid: (key, a["username"].lower()) for cid, (key, a) in self.clients.items()}}, f)

    # -- authentication -------------------------------------------------------------------------
    def client(self, query):
        client_id = (query.get("username") or query.get("email") or [""])[0]
        return client_id, self.clients.get(client_id)

    @staticmethod
    def signed(key, path_and_query):
        # The client signs the path and query it sends, before "&pass=" is appended.
        cut = path_and_query.rfind("&pass=")
        if cut < 0:
            return False
        digest = hmac.new(key.encode("ascii"), path_and_query[:cut].encode("ascii"), hashlib.sha1).digest()
        expected = "HMAC{" + base64.b64encode(digest).decode("ascii").lower() + "}"
        return hmac.compare_digest(unquote(path_and_query[cut + 6:]), expected)

    def authorised(self, query, path_and_query):
        _, client = self.client(query)
        return client if client and self.signed(client[0], path_and_query) else None

    # -- endpoints ------------------------------------------------------------------------------
    def register(self, query):
        account = self.accounts.get((query.get("email") or [""])[0].lower())
        if account is None or account["password"] != (query.get("pass") or [""])[0]:
            return "<response><error>Invalid username or password</error></response>"
        if account.get("banned"):
            return "<response><error>banned</error></response>"
        client_id, key = secrets.token_hex(6), secrets.token_hex(16)
        with self.lock:
            self.clients[client_id] = (key, account)
            self.save()
        log("register: %s -> client %s" % (account["username"], client_id))
        return "<response><client><id>%s</id><key>%s</key></client></response>" % (client_id, key)

    def settings(self, account):
        domains = [d for d in account["domains"] if d["hosts"]]
        if not domains:
            return "No Hosts"
        out = ['<settings enhanced="%s">' % ("true" if account.get("enhanced") else "false")]
        for domain in domains:
            out.append("<domain name=%s type=%s>" % (quoteattr(domain["name"]), quoteattr(domain.get("type", "free"))))
            for host in domain["hosts"]:
                attrs = "name=%s wildcard=%s" % (quoteattr(host["name"]), quoteattr(str(bool(host.get("wildcard"))).lower()))
                if host.get("group"):
                    attrs += " group=%s" % quoteattr(host["group"])
                out.append("<host %s/>" % attrs)
            out.append("</domain>")
        out.append("</settings>")
        return "".join(out)

    def update(self, account, query):
        ip = (query.get("ip") or [""])[0]
        try:
            ipaddress.ip_address(ip)
        except ValueError:
            ip = None
        hosts = {}
        for domain in account["domains"]:
            for host in domain["hosts"]:
                hosts[host["name"] + "." + domain["name"]] = host
        lines = []
        for name in query.get("h[]", []):
            host = hosts.get(name.split("@")[0].lower())
            lines.append("%s:%d" % (name, self.record([host] if host else [], [name.split("@")[0].lower()], ip)))
        for group in query.get("g[]", []):
            members = [(n, h) for n, h in hosts.items() if h.get("group") == group]
            lines.append("%s:%d" % (group, self.record([h for _, h in members], [n for n, _ in members], ip)))
        return "\n".join(lines) + "\n"

    def record(self, hosts, names, ip):
        if not hosts:
            return NOT_RESOLVED
        if any(h.get("disabled") for h in hosts):
            return DISABLED
        if ip is None:
            return NO_ADDRESS
        with self.lock:
            changed = any(self.ips.get(n) != ip for n in names)
            for n in names:
                self.ips[n] = ip
            self.save()
        log("ducupdate: %s -> %s (%s)" % (", ".join(names), ip, "changed" if changed else "unchanged"))
        return UPDATED if changed else NO_CHANGE

    def notices(self, query):
        last_notice = int((query.get("lastnotice") or ["0"])[0] or 0)
        last_alert = int((query.get("lastalert") or ["0"])[0] or 0)
        # The client escapes '&' itself before parsing, so the text goes out as it is.
        out = ["<notices>"]
        for kind, last in (("notice", last_notice), ("alert", last_alert)):
            for item in self.data[kind + "s"]:
                if item["id"] > last:
                    out.append('<%s id="%d" title=%s link=%s>%s</%s>' % (kind, item["id"], quoteattr(item["title"]), quoteattr(item["link"]), item["text"], kind))
        out.append("</notices>")
        return "".join(out)

    def host_action(self, account, query):
        action = (query.get("action") or [""])[0]
        if action == "domlist":
            return "<domains>%s</domains>" % "".join("<domain>%s</domain>" % escape(d["name"]) for d in account["domains"])
        host_name = (query.get("host") or [""])[0].lower()
        domain = next((d for d in account["domains"] if d["name"] == (query.get("domain") or [""])[0].lower()), None)
        if domain is None:
            return "<result><error>No such domain in this account.</error></result>"
        with self.lock:
            existing = next((h for h in domain["hosts"] if h["name"] == host_name), None)
            if action == "hostadd":
                if not host_name or not all(c.isalnum() or c == "-" for c in host_name):
                    return "<result><error>Invalid host name.</error></result>"
                if existing:
                    return "<result><error>The host %s.%s already exists.</error></result>" % (escape(host_name), escape(domain["name"]))
                domain["hosts"].append({"name": host_name})
            elif action == "hostdelete":
                if not existing:
                    return "<result><error>The host %s.%s does not exist.</error></result>" % (escape(host_name), escape(domain["name"]))
                domain["hosts"].remove(existing)
            else:
                return "<result><error>Unknown action.</error></result>"
            self.save()
        log("%s: %s.%s" % (action, host_name, domain["name"]))
        return "<result><ok/></result>"

    def menu(self):
        return json.dumps(self.data["menu"])


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.0"
    tls_host = None   # set on the handler that serves a CONNECT tunnel

    def log_message(self, fmt, *args):
        pass

    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0]
        self.send_response(200, "Connection established")
        self.end_headers()
        try:
            tunnel = self.server.tls.wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError) as e:
            log("tls: %s" % e)
            return
        handler = type("TunnelHandler", (Handler,), {"tls_host": host})
        handler(tunnel, self.client_address, self.server)
        self.close_connection = True

    def do_GET(self):
        url = urlsplit(self.path)
        host = (self.tls_host or url.hostname or "").lower()
        path_and_query = url.path + ("?" + url.query if url.query else "")
        query = parse_qs(url.query, keep_blank_values=True)
        service = self.server.service
        try:
            if host in ("ip1." + service.server_host, "ip2." + service.server_host):
                return self.reply(self.client_address[0])
            if host == "dnsto.me" and url.path.endswith("/manifest.json"):
                return self.reply(self.server.manifest, "application/json")
            if host == "dnsto.me" and url.path.endswith("/manifest.json.sig"):
                return self.reply(self.server.signature, "application/octet-stream")
            if host != service.server_host:
                return self.reply("no such host", status=502)
            if url.path == "/client/register.php":
                return self.reply(service.register(query), "text/xml")
            if url.path == "/ext/menu-items-json.php":
                return self.reply(service.menu(), "application/json")
            client = service.authorised(query, path_and_query)
            if url.path == "/settings.php":
                return self.reply(service.settings(client[1]) if client else "Bad Password", "text/xml")
            if url.path == "/ducupdate.php":
                if client:
                    return self.reply(service.update(client[1], query))
                code = NO_KEY_EXISTS if service.client(query)[1] is None else SERVER_CRYPT_ERROR
                names = query.get("h[]", []) + query.get("g[]", [])
                return self.reply("".join("%s:%d\n" % (n, code) for n in names))
            if not client:
                return self.reply("<result><error>Bad Password</error></result>", "text/xml")
            if url.path == "/notices.php":
                return self.reply(service.notices(query), "text/xml")
            if url.path == "/ext/host-actions.php":
                return self.reply(service.host_action(client[1], query), "text/xml")
            self.reply("not found", status=404)
        except Exception as e:
            log("error: %r" % e)
            self.reply("server error", status=500)

    def reply(self, body, content_type="text/plain", status=200):
        data = body if isinstance(body, bytes) else body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


class Proxy(socketserver.ThreadingMixIn, http.server.HTTPServer):
    daemon_threads = True
    allow_reuse_address = True


def ipcast(sock):
    # Answers the ipcast query (a DNS-style question) with one A record: the sender's address.
    while True:
        query, sender = sock.recvfrom(512)
        if len(query) < 12:
            continue
        answer = (query[:2] + b"\x81\x80" + query[4:6] + b"\x00\x01\x00\x00\x00\x00" + query[12:]
                  + b"\xc0\x0c\x00\x01\x00\x01\x00\x00\x00\x3c\x00\x04" + socket.inet_aton(sender[0]))
        sock.sendto(answer, sender)


def make_credentials(state, names):
    # A certificate for the served host names and a key that signs the manifest, made once; its
    # subject is unique, since trust stores find certificates by subject.
    os.makedirs(state, exist_ok=True)
    cert, key = os.path.join(state, "cert.pem"), os.path.join(state, "key.pem")
    if not os.path.exists(cert):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365",
                        "-keyout", key, "-out", cert, "-subj", "/CN=DNSto.me DUC update server stand-in " + secrets.token_hex(4),
                        "-addext", "subjectAltName=" + ",".join("DNS:" + n for n in names)],
                       check=True, capture_output=True)
    return cert, key


def log(text):
    print("[stand-in] " + text, flush=True)


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    parser = argparse.ArgumentParser(description="Stand-in for the DNSto.me update service.")
    parser.add_argument("--port", type=int, default=8880)
    parser.add_argument("--udp-port", type=int, default=8253)
    parser.add_argument("--data", default=os.path.join(here, "accounts.json"))
    parser.add_argument("--state", default=os.path.join(here, ".state"))
    parser.add_argument("--server-host", default="dynupdate.service.example")
    args = parser.parse_args()

    with open(args.data) as f:
        data = json.load(f)
    cert, key = make_credentials(args.state, [args.server_host, "dnsto.me"])

    release = data["release"]
    manifest = json.dumps({"schemaVersion": 1, "product": "TalroVexDUC", "channel": release["channel"],
                           "version": release["version"], "downloadPageUrl": "https://dnsto.me/download"}).encode("utf-8")
    signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", key], input=manifest,
                               check=True, capture_output=True).stdout

    server = Proxy(("127.0.0.1", args.port), Handler)
    server.service = Service(copy.deepcopy(data), args.server_host, os.path.join(args.state, "state.json"))
    server.manifest, server.signature = manifest, signature
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(cert, key)

    udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    udp.bind(("127.0.0.1", args.udp_port))
    threading.Thread(target=ipcast, args=(udp,), daemon=True).start()

    log("proxy on 127.0.0.1:%d, ipcast on udp 127.0.0.1:%d, certificate %s" % (args.port, args.udp_port, cert))
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    sys.exit(main())
