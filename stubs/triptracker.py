#!/usr/bin/env python3
"""Stand-in for TripTracker devices on USB (the HID trip logger SyncApp serves), reached by the
program through the kernel32/hid/setupapi stand-in stubs/hidstack.c.

Start:  python3 stubs/triptracker.py           reads commands on stdin, answers on stdout
        python3 stubs/triptracker.py --daemon  no stdin; commands only over the control socket
        python3 stubs/triptracker.py CMD ...   sends one command to the running emulator, prints
                                               the answer (exit status 1 on "err")
Devices live in DIR = $TRIPTRACKER_DIR (default /tmp/triptracker-<uid>); the control socket is
DIR/control (a unix socket taking the same command lines). At start it prints "ok ready".

Commands (one a line; answer "ok ..." or "err <reason>"; DEV is a device's path or serial):
  plug [SERIAL [VID PID [INLEN OUTLEN]]]  plug a device in; answers "ok <device path>".
        SERIAL: 8 characters (default random hex); VID PID hex (default 248d 0000);
        report lengths with the report id byte (default 65 65)
  unplug DEV             pull it out
  send DEV CHANNEL HEX   send bytes on channel 0-3 (0 control, 1 data, 2 reserved, 3 debug),
                         as many input reports as needed (INLEN-2 payload bytes each)
  msg DEV TYPE [HEX]     send the framed control message 02 'U' TYPE LEN BODY (TYPE as 17 or 0x11)
  rts DEV                send the ready-to-send handshake (a report with header byte 0)
  stall DEV on|off       while on, the device drops output reports untaken (host writes time out)
  received DEV           "ok" and every output report received so far, in hex, space separated
  list                   "ok" and the plugged devices' paths, space separated
  quit                   unplug all and exit (also on end of stdin)

Reports: byte 0 report id (0), byte 1 header (channel in bits 7-6, payload length in bits 5-0),
then the payload. The device takes the control channel's framed messages 02 'U' type len body;
it answers the reset (type 0x10) with a handshake after 0.1 s and a version request (type 17) with a type-17
frame of 23 bytes: 16-byte serial number (MD5 of SERIAL), product id 0, hardware revision 1,
firmware 1.2, parameter version 3, aiding data version 42 (2 bytes big-endian).

Per device: DIR/<serial>.dev holds the device path, then "vid pid version inlen outlen"; DIR/
<serial>.sock is a unix stream socket the HID stand-in connects to for each read/write handle.
On it the host sends one byte (1 read, 2 write, 3 both) and gets 'H'. Then the host sends output
reports as 'W' + sequence number (4 bytes) + OUTLEN bytes; the device answers each report it
takes with 'A' + its sequence number, and sends input reports as 'I' + INLEN bytes on every connection opened for reading.
Closing the connections is the unplug.
"""
import hashlib
import os
import random
import socket
import sys
import threading

DIR = os.environ.get('TRIPTRACKER_DIR') or '/tmp/triptracker-%d' % os.getuid()
HID_GUID = '{4d1e55b2-f16f-11cf-88cb-001111000030}'
devices = {}
devices_lock = threading.Lock()


class Device:
    def __init__(self, serial, vid, pid, inlen, outlen):
        self.serial, self.inlen, self.outlen = serial, inlen, outlen
        self.path = '\\\\?\\hid#vid_%04x&pid_%04x#6&%s&0&0000#%s' % (vid, pid, serial, HID_GUID)
        self.conns = []             # [socket, access, send lock]
        self.received = []
        self.stalled = False
        self.frame = bytearray()
        self.lock = threading.RLock()
        base = os.path.join(DIR, serial)
        self.sockpath = base + '.sock'
        self.listener = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
        self.listener.bind(self.sockpath)
        self.listener.listen(16)
        threading.Thread(target=self.accept, daemon=True).start()
        with open(base + '.tmp', 'w') as f:
            f.write('%s\n%d %d 1 %d %d\n' % (self.path, vid, pid, inlen, outlen))
        os.rename(base + '.tmp', base + '.dev')

    def accept(self):
        while True:
            try:
                s, _ = self.listener.accept()
            except OSError:
                return
            hello = s.recv(1)
            if not hello:
                s.close()
                continue
            conn = [s, hello[0], threading.Lock()]
            with self.lock:
                self.conns.append(conn)
            s.sendall(b'H')
            threading.Thread(target=self.read, args=(conn,), daemon=True).start()

    def read(self, conn):
        buf = b''
        while True:
            try:
                data = conn[0].recv(4096)
            except OSError:
                data = b''
            if not data:
                return self.drop(conn)
            buf += data
            while len(buf) >= 5 + self.outlen:
                self.take(conn, buf[1:5], buf[5:5 + self.outlen])
                buf = buf[5 + self.outlen:]

    def drop(self, conn):
        with self.lock:
            if conn in self.conns:
                self.conns.remove(conn)
        try:
            conn[0].shutdown(socket.SHUT_RDWR)
        except OSError:
            pass
        conn[0].close()

    def put(self, conn, data):
        try:
            with conn[2]:
                conn[0].sendall(data)
        except OSError:
            self.drop(conn)

    def take(self, conn, seq, report):
        with self.lock:
            if self.stalled:
                return
            self.received.append(report)
            self.put(conn, b'A' + seq)
            if report[1] >> 6 == 0 and report[1] & 0x3f:
                self.frame += report[2:2 + (report[1] & 0x3f)]
                self.parse()

    def parse(self):
        f = self.frame
        while f:
            if f[0] != 0x02 or (len(f) > 1 and f[1] != 0x55):
                del f[0]
                continue
            if len(f) < 4 or len(f) < 4 + f[3]:
                return
            kind, body = f[2], bytes(f[4:4 + f[3]])
            del f[:4 + f[3]]
            if kind == 0x10:       # restarts, then sends a handshake
                f.clear()
                threading.Timer(0.1, self.send_report, [bytes(self.inlen)]).start()
            elif kind == 17:
                self.send_msg(17, self.version())

    def version(self):
        return hashlib.md5(self.serial.encode()).digest() + bytes([0, 1, 1, 2, 3]) + (42).to_bytes(2, 'big')

    def send_report(self, report):
        with self.lock:
            conns = [c for c in self.conns if c[1] & 1]
        for c in conns:
            self.put(c, b'I' + report)

    def send(self, channel, data):
        n = self.inlen - 2
        for i in range(0, len(data), n):
            chunk = data[i:i + n]
            self.send_report(bytes([0, channel << 6 | len(chunk)]) + chunk + bytes(n - len(chunk)))

    def send_msg(self, kind, body):
        self.send(0, bytes([2, 0x55, kind, len(body)]) + body)

    def unplug(self):
        os.unlink(os.path.join(DIR, self.serial + '.dev'))
        try:
            self.listener.shutdown(socket.SHUT_RDWR)
        except OSError:
            pass
        self.listener.close()
        with self.lock:
            conns = list(self.conns)
        for c in conns:
            self.drop(c)
        os.unlink(self.sockpath)


def find(name):
    with devices_lock:
        for d in devices.values():
            if name.lower() in (d.serial.lower(), d.path.lower()):
                return d
    raise KeyError('no device ' + name)


def command(line):
    w = line.split()
    if not w:
        return 'err empty command'
    try:
        c = w[0]
        if c == 'plug':
            serial = w[1] if len(w) > 1 else '%08x' % random.getrandbits(32)
            if len(serial) != 8 or serial in devices:
                return 'err serial must be 8 characters and not plugged in'
            vid, pid = (int(w[2], 16), int(w[3], 16)) if len(w) > 3 else (0x248d, 0)
            inlen, outlen = (int(w[4]), int(w[5])) if len(w) > 5 else (65, 65)
            d = Device(serial, vid, pid, inlen, outlen)
            with devices_lock:
                devices[serial] = d
            return 'ok ' + d.path
        if c == 'list':
            with devices_lock:
                return ' '.join(['ok'] + [d.path for d in devices.values()])
        if c not in ('unplug', 'send', 'msg', 'rts', 'stall', 'received'):
            return 'err unknown command ' + c
        d = find(w[1])
        if c == 'unplug':
            with devices_lock:
                del devices[d.serial]
            d.unplug()
        elif c == 'send':
            d.send(int(w[2]), bytes.fromhex(''.join(w[3:])))
        elif c == 'msg':
            d.send_msg(int(w[2], 0), bytes.fromhex(''.join(w[3:])))
        elif c == 'rts':
            d.send_report(bytes(d.inlen))
        elif c == 'stall':
            d.stalled = w[2] == 'on'
        elif c == 'received':
            with d.lock:
                return ' '.join(['ok'] + [r.hex() for r in d.received])
        return 'ok'
    except (KeyError, IndexError, ValueError, OSError) as e:
        return 'err %s' % e


def serve_control(listener):
    def client(s):
        with s, s.makefile('rw') as f:
            for line in f:
                if line.strip() == 'quit':
                    os._exit(shutdown())
                f.write(command(line) + '\n')
                f.flush()
    while True:
        s, _ = listener.accept()
        threading.Thread(target=client, args=(s,), daemon=True).start()


def shutdown():
    with devices_lock:
        ds = list(devices.values())
        devices.clear()
    for d in ds:
        d.unplug()
    try:
        os.unlink(os.path.join(DIR, 'control'))
    except OSError:
        pass
    return 0


def main():
    control = os.path.join(DIR, 'control')
    if len(sys.argv) > 1 and sys.argv[1] != '--daemon':
        s = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
        s.connect(control)
        s.sendall((' '.join(sys.argv[1:]) + '\n').encode())
        answer = s.makefile().readline().strip() if sys.argv[1] != 'quit' else 'ok'
        print(answer)
        return 0 if answer.startswith('ok') else 1
    os.makedirs(DIR, exist_ok=True)
    for name in os.listdir(DIR):      # what an earlier run left behind
        if name.endswith(('.dev', '.sock', '.tmp')) or name == 'control':
            os.unlink(os.path.join(DIR, name))
    listener = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
    listener.bind(control)
    listener.listen(4)
    threading.Thread(target=serve_control, args=(listener,), daemon=True).start()
    print('ok ready', flush=True)
    if sys.argv[1:] == ['--daemon']:
        threading.Event().wait()
    for line in sys.stdin:
        if line.strip() == 'quit':
            break
        print(command(line), flush=True)
    return shutdown()


if __name__ == '__main__':
    sys.exit(main())
