#!/usr/bin/env python3
"""Stand-in for the HTTP proxy between SyncApp and the internet (a web proxy that tunnels CONNECT
and forwards plain HTTP requests, demanding Basic, Digest (RFC 2617), NTLM or Negotiate proxy
authentication). NTLM and Negotiate tokens are those of the secur32 stand-in (PROTOCOLS.md): the
proxy makes the type-2 challenge and checks the type-3 response against its password.

    proxy.py [--port N] [--scheme none|basic|digest|ntlm|negotiate[,...]] [--user U]
             [--password P] [--realm R] [--qop auth[,auth-int]] [--algorithm MD5|MD5-sess]
             [--close] [--redirect HOST:PORT]

Targets that resolve to loopback are reached directly; any other target goes to --redirect, or
gets 502 (nothing here uses the internet). --close closes the connection after each 407 that
ends an attempt, as real proxies do. Prints "listening PORT" first, then one line per request:
METHOD TARGET SCHEME:USER CODE NOTE (e.g. "CONNECT h:7000 Basic:bob 200 ok").
"""
import argparse, base64, hashlib, ipaddress, os, re, socket, socketserver, struct, threading, time

MAGIC = b"STUBSSP\0"
PARAM = re.compile(r'([\w-]+)\s*=\s*("(?:[^"\\]|\\.)*"|[^,\s]*)')
NAMES = {"basic": "Basic", "digest": "Digest", "ntlm": "NTLM", "negotiate": "Negotiate"}
args = None
nonces = set()


def fnv1a64(data):
    h = 0xcbf29ce484222325
    for b in data:
        h = ((h ^ b) * 0x100000001b3) & 0xFFFFFFFFFFFFFFFF
    return struct.pack("<Q", h)


def md5(s):
    return hashlib.md5(s.encode("utf-8")).hexdigest()


def same_user(user):
    # A "DOMAIN\user" name is accepted for the user part.
    return user.split("\\")[-1] == args.user


def check_digest(params, method, body):
    if params.get("nonce") not in nonces or params.get("realm") != args.realm:
        return "stale nonce or realm"
    user, uri, qop = params.get("username", ""), params.get("uri", ""), params.get("qop")
    offered = [q.strip() for q in args.qop.split(",") if q.strip()]
    if (qop or offered) and qop not in offered:
        return "qop not offered"
    ha1 = md5("%s:%s:%s" % (user, args.realm, args.password))
    if args.algorithm.lower() == "md5-sess":
        ha1 = md5("%s:%s:%s" % (ha1, params["nonce"], params.get("cnonce", "")))
    ha2 = md5("%s:%s" % (method, uri))
    if qop == "auth-int":
        ha2 = md5("%s:%s:%s" % (method, uri, hashlib.md5(body).hexdigest()))
    if qop:
        want = md5(":".join([ha1, params["nonce"], params.get("nc", ""), params.get("cnonce", ""), qop, ha2]))
    else:
        want = md5("%s:%s:%s" % (ha1, params["nonce"], ha2))
    if want != params.get("response"):
        return "wrong response"
    return None if same_user(user) else "wrong user"


def check_sspi(scheme, token, state):
    """Returns (user, error, challenge token or None) for one NTLM/Negotiate message."""
    if not token.startswith(MAGIC) or len(token) < 9:
        return "-", "malformed token", None
    kind, rest = token[8], token[9:]
    if kind == 1:
        if rest.decode("ascii", "replace").lower() != scheme.lower():
            return "-", "package %r" % rest, None
        state["nonce"] = os.urandom(8)
        return "-", None, MAGIC + b"\x02" + state["nonce"]
    if kind != 3 or "nonce" not in state or len(rest) < 10:
        return "-", "unexpected message %d" % kind, None
    response, n = rest[:8], struct.unpack_from("<H", rest, 8)[0]
    user = rest[10:10 + n].decode("utf-8")
    m = struct.unpack_from("<H", rest, 10 + n)[0]
    domain = rest[12 + n:12 + n + m].decode("utf-8")
    nonce = state.pop("nonce")
    if response != fnv1a64(nonce + args.password.encode("utf-8")):
        return user, "wrong response (domain %s)" % domain, None
    return user, None if user == args.user else "wrong user", None


def target_address(host, port):
    """Only this machine is reached: a target that does not resolve to loopback goes to --redirect."""
    if args.redirect and not (host == "localhost" or host.startswith("127.") or host == "::1"):
        h, p = args.redirect.rsplit(":", 1)
        return h, int(p)
    try:
        found = [a[4][:2] for a in socket.getaddrinfo(host, port, type=socket.SOCK_STREAM)]
    except OSError:
        return None
    return next((a for a in found if ipaddress.ip_address(a[0]).is_loopback), None)


class Handler(socketserver.BaseRequestHandler):
    def read_request(self):
        while b"\r\n\r\n" not in self.buf and b"\n\n" not in self.buf:
            data = self.request.recv(65536)
            if not data:
                return None
            self.buf += data
        head, sep, self.buf = self.buf.partition(b"\r\n\r\n" if b"\r\n\r\n" in self.buf else b"\n\n")
        lines = head.decode("latin-1").splitlines()
        headers = []
        for line in lines[1:]:
            name, _, value = line.partition(":")
            headers.append((name.strip(), value.strip()))
        length = int(next((v for n, v in headers if n.lower() == "content-length"), "0"))
        while len(self.buf) < length:
            data = self.request.recv(65536)
            if not data:
                break
            self.buf += data
        body, self.buf = self.buf[:length], self.buf[length:]
        return lines[0].split(" ", 2), headers, body, head + sep

    def authenticate(self, method, headers, body):
        """Returns (label, error, challenge header values or None when accepted)."""
        if not self.schemes or self.authed:
            return "-:-", None, None
        auth = next((v for n, v in headers if n.lower() == "proxy-authorization"), None)
        bare = ["Basic realm=\"%s\"" % args.realm if s == "Basic" else self.digest_challenge()
                if s == "Digest" else s for s in self.schemes]
        if auth is None:
            return "-:-", "challenge", bare
        scheme, _, cred = auth.partition(" ")
        scheme = NAMES.get(scheme.lower(), scheme)
        if scheme not in self.schemes:
            return scheme + ":-", "scheme not offered", bare
        user, error = "-", None
        if scheme == "Basic":
            try:
                user, _, password = base64.b64decode(cred).decode("utf-8").partition(":")
            except ValueError:
                password = None
            error = None if same_user(user) and password == args.password else "wrong user or password"
        elif scheme == "Digest":
            params = {k: v[1:-1] if v.startswith('"') else v for k, v in PARAM.findall(cred)}
            user = params.get("username", "-")
            error = check_digest(params, method, body)
        else:
            try:
                token = base64.b64decode(cred)
            except ValueError:
                token = b""
            user, error, challenge = check_sspi(scheme, token, self.state)
            if challenge:
                return scheme + ":-", "type2", [scheme + " " + base64.b64encode(challenge).decode()]
        if error:
            return "%s:%s" % (scheme, user), "refused: " + error, bare
        self.authed = scheme in ("NTLM", "Negotiate")  # connection-based schemes stay authenticated
        return "%s:%s" % (scheme, user), None, None

    def digest_challenge(self):
        nonce = os.urandom(16).hex()
        nonces.add(nonce)
        value = 'Digest realm="%s", nonce="%s", opaque="%s"' % (args.realm, nonce, os.urandom(8).hex())
        if args.qop:
            value += ', qop="%s"' % args.qop
        if args.algorithm.upper() != "MD5":
            value += ", algorithm=%s" % args.algorithm
        return value

    def send(self, code, message, headers=()):
        lines = ["HTTP/1.1 %d %s" % (code, message)] + ["%s: %s" % h for h in headers]
        self.request.sendall(("\r\n".join(lines) + "\r\n\r\n").encode("latin-1"))

    def handle(self):
        self.schemes = [NAMES[s] for s in args.scheme.lower().split(",") if s in NAMES]
        self.buf, self.state, self.authed = b"", {}, False
        while True:
            req = self.read_request()
            if req is None or len(req[0]) < 3:
                return
            (method, target, version), headers, body, head = req
            label, note, challenge = self.authenticate(method, headers, body)
            if challenge is not None:
                close = args.close and note != "type2"
                hdrs = [("Proxy-Authenticate", c) for c in challenge]
                hdrs += [("Content-Length", "0"), ("Connection", "close" if close else "keep-alive")]
                log(method, target, label, 407, note)
                self.send(407, "Proxy Authentication Required", hdrs)
                if close:
                    return
                continue
            if method == "CONNECT":
                host, _, port = target.rpartition(":")
                return self.tunnel(method, target, label, host.strip("[]"), int(port))
            m = re.match(r"http://([^/:]+|\[[^]]+\])(?::(\d+))?(/.*)?$", target)
            if not m:
                log(method, target, label, 400, "not an absolute http URI")
                return self.send(400, "Bad Request", [("Content-Length", "0"), ("Connection", "close")])
            rest = [ln for ln in head.decode("latin-1").splitlines()[1:] if ln and ln.split(":")[0].lower()
                    not in ("proxy-authorization", "proxy-connection", "connection", "keep-alive")]
            request = "\r\n".join(["%s %s %s" % (method, m.group(3) or "/", version)] + rest
                                  + ["Connection: close", "", ""]).encode("latin-1") + body
            return self.tunnel(method, target, label, m.group(1).strip("[]"), int(m.group(2) or 80), request)

    def tunnel(self, method, target, label, host, port, request=None):
        address = target_address(host, port)
        try:
            if address is None:
                raise OSError("not on this machine and no --redirect")
            upstream = socket.create_connection(address, timeout=10)
            upstream.settimeout(None)
        except OSError as e:
            log(method, target, label, 502, str(e))
            return self.send(502, "Bad Gateway", [("Content-Length", "0"), ("Connection", "close")])
        log(method, target, label, 200, "ok")
        if request is None:
            self.send(200, "Connection established")
        else:
            upstream.sendall(request)
        if self.buf:
            upstream.sendall(self.buf)

        def pump(src, dst):
            try:
                while True:
                    data = src.recv(65536)
                    if not data:
                        break
                    dst.sendall(data)
            except OSError:
                pass
            for s in (src, dst):
                try:
                    s.shutdown(socket.SHUT_RDWR)
                except OSError:
                    pass

        other = threading.Thread(target=pump, args=(self.request, upstream), daemon=True)
        other.start()
        if request is None:
            time.sleep(0.05)  # the server is far away: its first bytes never share a read with the 200
        pump(upstream, self.request)
        other.join()
        upstream.close()


lock = threading.Lock()


def log(*fields):
    with lock:
        print(" ".join(str(f) for f in fields), flush=True)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    global args
    p = argparse.ArgumentParser(description="HTTP proxy stand-in")
    p.add_argument("--port", type=int, default=3128)
    p.add_argument("--bind", default="127.0.0.1")
    p.add_argument("--scheme", default="none")
    p.add_argument("--user", default="user")
    p.add_argument("--password", default="password")
    p.add_argument("--realm", default="Proxy")
    p.add_argument("--qop", default="auth")
    p.add_argument("--algorithm", default="MD5")
    p.add_argument("--close", action="store_true")
    p.add_argument("--redirect")
    args = p.parse_args()
    server = Server((args.bind, args.port), Handler)
    log("listening", server.server_address[1])
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
