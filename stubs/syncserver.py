#!/usr/bin/env python3
"""Stand-in for the sync server that SyncApp's ServerConnection talks to (Python 3 stdlib only).

Framing, both directions (ServerStreamProcessor's, see the README):
    0x02 | type (1 byte) | body length (2 bytes, big-endian) | body | 0x03
A frame that does not start with 0x02 or end with 0x03 is recorded as a framing error and the
client is closed. Types 0xF1-0xF6 and 0xFD-0xFF are sync messages (DeviceConnectionManager's
SyncMessageEnum); types below 0xF0 are device messages, carried to and from the TripTracker.

Run:
    syncserver.py serve [--port N] [--control N] [--tls DIR] [--record FILE] [--greet TYPE [BODY]]
        Listens on 127.0.0.1:port (0 picks one) and prints "port P control C" as its first line.
        Every new client first gets the greeting (default: type 0x11 with an empty body, the
        device's version request; "--greet none" sends nothing).
        --tls DIR: TLS with DIR/server.crt and DIR/server.key, made with openssl when missing
        (self-signed, CN and subjectAltName localhost) and put in a mono trust store under
        DIR/config by cert-sync; mono trusts it when XDG_CONFIG_HOME=DIR/config, and only for
        the host name localhost.
        --record FILE: appends one line for every client, message and framing error.
    syncserver.py ctl PORT COMMAND...
        Sends one command to a running server's control port and prints the answer.

Control interface: a line-based TCP port on 127.0.0.1. Each command line is answered by zero or
more lines and then "ok ..." or "error ...".
    send TYPE [BODY]   frame a message to every connected client; answers "ok <clients>"
    raw BODY           send bytes as they are (framing errors); answers "ok <clients>"
    greet TYPE [BODY] | greet none    change the greeting for later clients
    clients            answers "ok <connected clients>"
    received [FROM]    one line per recorded message from index FROM (default 0):
                       "<index> <client> <type hex> <body hex or ->", a framing error as
                       "<index> <client> error <reason>"; then "ok <count>"
    clear              forgets what was received
    close              closes every client connection
    quit               stops the server
TYPE is a number (17, 0x11) or a name: DeviceData, ReservedData, DebugData, OpenUrl,
EnableDisableStream, SetTransferDetails, NotifyIdleState, SyncAppVersion, SyncAppUpdate.
BODY is hex (spaces allowed) and "quoted text" (ASCII) in any order, e.g.
    send SetTransferDetails 01 01 00000064 "Downloading trips"
"""
import argparse
import os
import re
import socket
import ssl
import subprocess
import sys
import threading
import time

SYNC_TYPES = {'OpenUrl': 0xF1, 'EnableDisableStream': 0xF2, 'SetTransferDetails': 0xF3,
              'NotifyIdleState': 0xF4, 'SyncAppVersion': 0xF5, 'SyncAppUpdate': 0xF6,
              'DeviceData': 0xFD, 'ReservedData': 0xFE, 'DebugData': 0xFF}
NAMES = {v: k for k, v in SYNC_TYPES.items()}


def frame(mtype, body):
    return bytes([0x02, mtype]) + len(body).to_bytes(2, 'big') + body + b'\x03'


def parse_type(text):
    if text.lower() in (k.lower() for k in SYNC_TYPES):
        return next(v for k, v in SYNC_TYPES.items() if k.lower() == text.lower())
    value = int(text, 0)
    if not 0 <= value <= 255:
        raise ValueError('type out of range: ' + text)
    return value


def parse_body(text):
    body = b''
    for quoted, plain in re.findall(r'"([^"]*)"|(\S+)', text or ''):
        body += quoted.encode('ascii') if plain == '' else bytes.fromhex(plain)
    return body


class SyncServer:
    def __init__(self, record=None, greeting=(0x11, b'')):
        self.lock = threading.Lock()
        self.clients = {}
        self.next_id = 1
        self.received = []
        self.record = open(record, 'a', buffering=1) if record else None
        self.greeting = greeting
        self.tls = None
        self.stopped = threading.Event()

    def log(self, text):
        if self.record:
            self.record.write('%s %s\n' % (time.strftime('%H:%M:%S'), text))

    def describe(self, mtype, body):
        text = ''.join(chr(b) if 32 <= b < 127 else '.' for b in body)
        return '0x%02X %s len=%d %s |%s|' % (mtype, NAMES.get(mtype, ''), len(body), body.hex(' '), text)

    def serve_client(self, sock, cid):
        try:
            if self.tls:
                sock = self.tls.wrap_socket(sock, server_side=True)
            with self.lock:
                self.clients[cid] = sock
            self.log('#%d connected%s' % (cid, ' (TLS)' if self.tls else ''))
            if self.greeting:
                self.send_to(cid, sock, frame(*self.greeting))
            buf = b''
            while True:
                data = sock.recv(4096)
                if not data:
                    break
                buf += data
                while buf:
                    if buf[0] != 0x02:
                        raise ValueError('start byte 0x%02X' % buf[0])
                    if len(buf) < 5:
                        break
                    size = int.from_bytes(buf[2:4], 'big')
                    if len(buf) < size + 5:
                        break
                    if buf[size + 4] != 0x03:
                        raise ValueError('tail byte 0x%02X' % buf[size + 4])
                    mtype, body, buf = buf[1], buf[4:size + 4], buf[size + 5:]
                    with self.lock:
                        self.received.append((cid, mtype, body))
                    self.log('#%d received %s' % (cid, self.describe(mtype, body)))
        except ValueError as ex:
            with self.lock:
                self.received.append((cid, None, str(ex)))
            self.log('#%d framing error: %s' % (cid, ex))
        except (OSError, ssl.SSLError) as ex:
            self.log('#%d %s' % (cid, ex))
        finally:
            with self.lock:
                self.clients.pop(cid, None)
            try:
                sock.close()
            except OSError:
                pass
            self.log('#%d closed' % cid)

    def send_to(self, cid, sock, data):
        try:
            sock.sendall(data)
            if data[:1] == b'\x02' and len(data) >= 5:
                self.log('#%d sent %s' % (cid, self.describe(data[1], data[4:-1])))
            else:
                self.log('#%d sent raw %s' % (cid, data.hex(' ')))
            return 1
        except OSError as ex:
            self.log('#%d send failed: %s' % (cid, ex))
            return 0

    def broadcast(self, data):
        with self.lock:
            clients = list(self.clients.items())
        return sum(self.send_to(cid, sock, data) for cid, sock in clients)

    def command(self, line):
        """Runs one control command and returns the answer lines."""
        verb, _, rest = line.strip().partition(' ')
        rest = rest.strip()
        if verb == 'send':
            mtype, _, body = rest.partition(' ')
            return ['ok %d' % self.broadcast(frame(parse_type(mtype), parse_body(body)))]
        if verb == 'raw':
            return ['ok %d' % self.broadcast(parse_body(rest))]
        if verb == 'greet':
            mtype, _, body = rest.partition(' ')
            self.greeting = None if mtype == 'none' else (parse_type(mtype), parse_body(body))
            return ['ok']
        if verb == 'clients':
            with self.lock:
                return ['ok %d' % len(self.clients)]
        if verb == 'received':
            start = int(rest or 0)
            with self.lock:
                items = list(enumerate(self.received))[start:]
                count = len(self.received)
            lines = ['%d %d error %s' % (i, cid, body) if mtype is None else
                     '%d %d %02X %s' % (i, cid, mtype, body.hex() or '-') for i, (cid, mtype, body) in items]
            return lines + ['ok %d' % count]
        if verb == 'clear':
            with self.lock:
                self.received = []
            return ['ok']
        if verb == 'close':
            with self.lock:
                clients = list(self.clients.values())
            for sock in clients:
                try:
                    sock.shutdown(socket.SHUT_RDWR)
                except OSError:
                    pass
            return ['ok %d' % len(clients)]
        if verb == 'quit':
            self.stopped.set()
            return ['ok']
        return ['error unknown command: ' + verb]

    def serve_control(self, conn):
        with conn, conn.makefile('rw', buffering=1) as f:
            for line in f:
                if not line.strip():
                    continue
                try:
                    answer = self.command(line)
                except (ValueError, IndexError) as ex:
                    answer = ['error %s' % ex]
                f.write('\n'.join(answer) + '\n')
                f.flush()

    def accept_loop(self, listener, handler, numbered):
        while True:
            conn, _ = listener.accept()
            if numbered:
                with self.lock:
                    cid, self.next_id = self.next_id, self.next_id + 1
                args = (conn, cid)
            else:
                args = (conn,)
            threading.Thread(target=handler, args=args, daemon=True).start()


def make_tls(directory):
    """Makes (once) a self-signed certificate for localhost and trusts it in DIR/config's mono store."""
    crt, key = os.path.join(directory, 'server.crt'), os.path.join(directory, 'server.key')
    if not os.path.exists(crt):
        os.makedirs(directory, exist_ok=True)
        subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '3650',
                        '-keyout', key, '-out', crt, '-subj', '/CN=localhost',
                        '-addext', 'subjectAltName=DNS:localhost'],
                       check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
        env = dict(os.environ, XDG_CONFIG_HOME=os.path.join(directory, 'config'))
        subprocess.run(['cert-sync', '--user', crt], env=env, check=True, stdout=subprocess.DEVNULL)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(crt, key)
    return context


def listen(port):
    sock = socket.socket()
    sock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    sock.bind(('127.0.0.1', port))
    sock.listen(16)
    return sock


def main():
    parser = argparse.ArgumentParser(description='Sync server stand-in (see the top of this file).')
    sub = parser.add_subparsers(dest='mode', required=True)
    serve = sub.add_parser('serve')
    serve.add_argument('--port', type=int, default=0)
    serve.add_argument('--control', type=int, default=0)
    serve.add_argument('--tls', metavar='DIR')
    serve.add_argument('--record', metavar='FILE')
    serve.add_argument('--greet', nargs='+', default=['0x11'], metavar='TYPE')
    ctl = sub.add_parser('ctl')
    ctl.add_argument('port', type=int)
    ctl.add_argument('words', nargs='+')
    args = parser.parse_args()

    if args.mode == 'ctl':
        with socket.create_connection(('127.0.0.1', args.port)) as conn, conn.makefile('rw') as f:
            f.write(' '.join(args.words) + '\n')
            f.flush()
            for line in f:
                print(line, end='')
                if line.startswith(('ok', 'error')):
                    return 0 if line.startswith('ok') else 1
        return 1

    greeting = None if args.greet[0] == 'none' else (parse_type(args.greet[0]), parse_body(' '.join(args.greet[1:])))
    server = SyncServer(args.record, greeting)
    if args.tls:
        server.tls = make_tls(args.tls)
    listener, control = listen(args.port), listen(args.control)
    threading.Thread(target=server.accept_loop, args=(listener, server.serve_client, True), daemon=True).start()
    threading.Thread(target=server.accept_loop, args=(control, server.serve_control, False), daemon=True).start()
    print('port %d control %d' % (listener.getsockname()[1], control.getsockname()[1]), flush=True)
    server.log('listening on 127.0.0.1:%d%s' % (listener.getsockname()[1], ' (TLS)' if args.tls else ''))
    server.stopped.wait()
    return 0


if __name__ == '__main__':
    sys.exit(main())
